namespace Lorralor.Assemble.Model.Connect
{
    /// <summary>
    /// Boolean is 0 ("0 = Bool" in RoomiPortMfc, where Double stands for it). 2 is skipped: a stored 2 is
    /// the old Number and is read as Number. The rest in the order the code first names them.
    /// </summary>
    public enum PortConnectorValueTypes : byte
    {
        Boolean = 0,
        Number,
        TimeRange = 3,
        String,
        LinkOnly,
        DoubleGE0,
        Alphanumeric,
        Integer,
        Bool = Boolean,
        Double = Boolean,
        UShort = 9,
        ByteEnum_2,
        Analog,
        Signal,
        Byte,
        Unsigned,
        FixedString,
        Float,
        Natural,
        Logic,
        ZeroTerminatedString,
        DefaultValue,
        Volume,
        Universal,
        NumberInt,
        Digital,
        Luefter,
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
