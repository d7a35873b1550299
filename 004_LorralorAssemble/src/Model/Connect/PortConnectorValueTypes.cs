namespace Lorralor.Assemble.Model.Connect
{
    /// <summary>
    /// Boolean is 0 ("0 = Bool" in RoomiPortMfc, where Double stands for it); String is 12, the type whose text
    /// the app keeps (Communication, Connection); 2 is free: a stored 2 is the old Number and is read as Number.
    /// The rest in the order the code first names them.
    /// </summary>
    public enum PortConnectorValueTypes : byte
    {
        Boolean = 0,
        Number,
        TimeRange = 3,
        String = 12,
        LinkOnly = 4,
        DoubleGE0,
        Alphanumeric,
        Integer,
        Bool = Boolean,
        Double = Boolean,
        UShort = 8,
        ByteEnum_2,
        Analog,
        Signal,
        Byte = 13,
        Unsigned,
        FixedString,
        Float,
        Logic = Boolean,
        Natural = Float + 2,
        ZeroTerminatedString,
        DefaultValue,
        Volume,
        Universal,
        NumberInt,
        Digital = Boolean,
        Luefter = NumberInt + 2,
        Int,
        Analogue,
        DoubleVal,
        BoolMax,
        OutputForceBinary,
        Word,
        Humidity,
        SignalStrength,
        Counter,
        Duration,
        DIGITAL,
        DOUBLE,
        State,
    }
}
