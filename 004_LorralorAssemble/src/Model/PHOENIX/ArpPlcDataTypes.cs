namespace Lorralor.Assemble.Model.PHOENIX
{
    /// <summary>
    /// In the order of the switch in ArpPlcIoContext.
    /// </summary>
    public enum ArpPlcDataTypes
    {
        BOOL,
        INT,
        UINT,
        WORD,
        SINT,
        REAL,
        DWORD,
        TIME,
        UDINT,
        LWORD,
        ULINT,
        DINT,
        LINT,
        LTIME,
        LDATE,
        LTOD,
        LDT,
        BYTE,
        USINT,
    }
}
