namespace Lorralor.Assemble.Model.Communication.Phoenix
{
    /// <summary>
    /// Bit n-1 of the raw value stands for pin n.
    /// </summary>
    [System.Flags]
    public enum DigitalPins : uint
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
        Pin17 = 0x10000,
        Pin18 = 0x20000,
        Pin19 = 0x40000,
        Pin20 = 0x80000,
        Pin21 = 0x100000,
        Pin22 = 0x200000,
        Pin23 = 0x400000,
        Pin24 = 0x800000,
        Pin25 = 0x1000000,
        Pin26 = 0x2000000,
        Pin27 = 0x4000000,
        Pin28 = 0x8000000,
        Pin29 = 0x10000000,
        Pin30 = 0x20000000,
        Pin31 = 0x40000000,
        Pin32 = 0x80000000,
    }
}
