namespace Lorralor.Assemble.Model.Communication.Oblerio
{
    /// <summary>
    /// Bit n-1 of the raw word stands for pin n.
    /// </summary>
    [System.Flags]
    public enum PinFlags : ushort
    {
        None = 0,
        Pin1 = 0x1,
        Pin2 = 0x2,
        Pin3 = 0x4,
        Pin4 = 0x8,
        Pin5 = 0x10,
        Pin6 = 0x20,
        Pin7 = 0x40,
        Pin8 = 0x80,
        Pin9 = 0x100,
        Pin10 = 0x200,
        Pin11 = 0x400,
        Pin12 = 0x800,
        Pin13 = 0x1000,
        Pin14 = 0x2000,
        Pin15 = 0x4000,
        Pin16 = 0x8000,
    }
}
