/*
 * Byte-sized result categories that combine as flags.
 */
namespace Lorralor.Assemble.Model.Common
{
    [System.FlagsAttribute]
    public enum ResultTypes : byte
    {
        NONE = 1,
        INFO = 2,
        WARNING = 4,
        ERROR = 8,
        ALARM = 16,
        PORTMESSAGE = 32,
        TRACE = 64,
        /// <summary>
        /// Equals 2+4+8+16 = 30, INFO through ALARM.
        /// </summary>
        MESSAGES = INFO | WARNING | ERROR | ALARM,
        /// <summary>
        /// Zero here, while NONE is 1.
        /// </summary>
        ALL = 0,
        SUMMARY = 255
    }
}
