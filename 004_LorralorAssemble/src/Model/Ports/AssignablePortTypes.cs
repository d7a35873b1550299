namespace Lorralor.Assemble.Model.Ports
{
    /// <summary>
    /// Flags (callers test HasFlag), in the order resolveTypeEnumValue of BasicPortBaseMfc returns them.
    /// </summary>
    [System.Flags]
    public enum AssignablePortTypes : uint
    {
        None = 0,
        DI = 0x1,
        DO = 0x2,
        AI420mA = 0x4,
        AI010V = 0x8,
        AIPWM = 0x10,
        AO420mA = 0x20,
        AO010V = 0x40,
        AOPWM = 0x80,
        RTD = 0x100,
        Resistence = 0x200,
        Phase = 0x400,
        Impuls = 0x800,
        Thermo = 0x1000,
        WMZ = 0x2000,
        PID010V = 0x4000,
        CPUPID = 0x8000,
        CPUPID010V = 0x10000,
        PowerMeasure = 0x20000,
        PowerMeasureNL = 0x40000,
        DundH = 0x80000,
        Nayax = 0x100000,
        Bacnet = 0x200000,
        Custom = 0x400000,
        Codesys = 0x800000,
        Dali = 0x1000000,
        Encoean = 0x2000000,
        KNX = 0x4000000,
        MBus = 0x8000000,
        Modbus = 0x10000000,
        OPC = 0x20000000,
        SNMP = 0x40000000,
        SMI = 0x80000000,
    }
}
