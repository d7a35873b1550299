namespace Lorralor.Assemble.Model.Common
{
    /// <summary>
    /// HasValue (0xFF) is kept apart from the reasons starting at 0, and String is the last reason.
    /// </summary>
    public enum NullReasons : byte
    {
        HasValue = 0xFF,
        Initial = 0,
        NoInputSensor,
        NoInputResult,
        NoOutputResult,
        MissingArguments,
        OutOfRange,
        CommunicationError,
        ConversionError,
        OutOfOrder,
        ConfigError,
        String,
    }
}
