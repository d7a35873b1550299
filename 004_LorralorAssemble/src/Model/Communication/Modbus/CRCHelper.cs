using System;

namespace Lorralor.Assemble.Model.Communication.Modbus
{
    /// <summary>
    /// Modbus RTU CRC-16 (polynomial 0xA001, start 0xFFFF); the two CRC bytes follow the frame low byte first.
    /// </summary>
    public static class CRCHelper
    {
        /// <summary>
        /// CRC over the first length bytes of message, as {low byte, high byte}.
        /// </summary>
        public static byte[] CreateCRC(ref byte[] message, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= message[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 1) != 0)
                        crc = (ushort)((crc >> 1) ^ 0xA001);
                    else
                        crc = (ushort)(crc >> 1);
                }
            }
            return new byte[] { (byte)(crc & 0xFF), (byte)(crc >> 8) };
        }

        /// <summary>
        /// True if the last two of the first message_length bytes are the CRC of the bytes before them.
        /// </summary>
        public static bool CheckCRC(ref byte[] message, int message_length)
        {
            if (message == null || message_length < 3 || message_length > message.Length)
                return false;
            byte[] crc = CreateCRC(ref message, message_length - 2);
            return message[message_length - 2] == crc[0] && message[message_length - 1] == crc[1];
        }
    }
}
