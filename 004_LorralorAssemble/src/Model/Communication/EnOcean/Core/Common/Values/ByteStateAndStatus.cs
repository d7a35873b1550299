namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Common.Values
{
    using System;

    /// <summary>
    /// Byte codes for switch and button states; OFF and PRESSED share 0x30, so a byte alone cannot
    /// tell those two apart.
    /// </summary>
    public class ByteStateAndStatus
    {
        /// <summary>
        /// "On"-State for on/off-switches. </summary>
        public const byte ON = 0x10;
        /// <summary>
        /// "Off"-State for on/off-switches. </summary>
        public const byte OFF = 0x30;
        /// <summary>
        /// "Pressed"-State for buttons. </summary>
        public const byte PRESSED = 0x30;
        /// <summary>
        /// "Released"-State for buttons. </summary>
        public const byte RELEASED = 0x20;
        /// <summary>
        /// "Error"-Status. Prepared for possible errors when converting from <see
        /// cref="OnOffState"/> or <see cref="ButtonState"/> to byte. Otherwise not supported
        /// yet. </summary>
        public const byte ERROR = 0xFE;

        /// <summary>
        /// Case-sensitive exact match; any other text, including null and lowercase names, gives
        /// ERROR.
        /// </summary>
        public static byte GetByteForOnOff(String stateOrStatus)
        {
            if (stateOrStatus == "ON")
            {
                return ON;
            }
            if (stateOrStatus == "OFF")
            {
                return OFF;
            }
            if (stateOrStatus == "PRESSED")
            {
                return PRESSED;
            }
            if (stateOrStatus == "RELEASED")
            {
                return RELEASED;
            }
            return ERROR;
        }
    }
}
