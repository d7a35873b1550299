namespace Lorralor.Assemble.Model.PHOENIX
{
    /// <summary>
    /// Status byte bits of the COM module; Ok is no bit set.
    /// </summary>
    [System.Flags]
    public enum ComStatusbits : byte
    {
        None = 0,
        Error = 0x1,
        TxBufNotEmpty = 0x2,
        RxBufNotEmpty = 0x4,
        Ok = None,
    }
}
