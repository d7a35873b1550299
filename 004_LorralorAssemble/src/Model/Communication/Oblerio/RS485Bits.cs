namespace Lorralor.Assemble.Model.Communication.Oblerio
{
    /// <summary>
    /// Bit positions 0, 1 and 2.
    /// </summary>
    public enum RS485Bits
    {
        zero,
        one,
        two,
    }
}
