using System;
using System.Text;

namespace Lorralor.Assemble.Model.Common
{
    public static class ArrayExt
    {
        private static uint[] _crc32Table;

        public static byte[] AddByteArrays(this byte[] first, byte[] second)
        {
            byte[] result = new byte[first.Length + second.Length];
            Array.Copy(first, result, first.Length);
            Array.Copy(second, 0, result, first.Length, second.Length);
            return result;
        }

        public static byte[] CopyFromByteArray(this byte[] data, int pos, int length)
        {
            byte[] result = new byte[length];
            Array.Copy(data, pos, result, 0, length);
            return result;
        }

        /// <summary>
        /// Drops the first byte of the first length bytes; the last of them keeps its old value.
        /// </summary>
        public static void ShiftLeft(this byte[] buffer, int length)
        {
            Array.Copy(buffer, 1, buffer, 0, length - 1);
        }

        /// <summary>
        /// Array of entryType holding the given elements.
        /// </summary>
        public static Array Cast(object[] array, Type entryType)
        {
            Array result = Array.CreateInstance(entryType, array.Length);
            Array.Copy(array, result, array.Length);
            return result;
        }

        public static void Bytes2HexString(byte[] data, int pos, int length, StringBuilder sb)
        {
            for (int i = pos; i < pos + length; i++)
                sb.Append(data[i].ToString("X2"));
        }

        public static byte[] ConvertUshortToByteArray(ushort value)
        {
            return new byte[] { (byte)value, (byte)(value >> 8) };
        }

        public static byte[] ConvertUintToByteArray(uint value)
        {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        /// <summary>
        /// Modbus CRC-16 (polynomial 0xA001, start 0xFFFF) of the first length bytes.
        /// </summary>
        private static ushort ComputeCrc16(byte[] data, int length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return (ushort)crc;
        }

        /// <summary>
        /// True if the last two of the first length bytes are the Modbus CRC (low byte first).
        /// </summary>
        public static bool CheckCRC(ref byte[] data, int length)
        {
            ushort crc = ComputeCrc16(data, length - 2);
            return data[length - 2] == (byte)crc && data[length - 1] == (byte)(crc >> 8);
        }

        /// <summary>
        /// SMI frames over the Modbus line end in the Modbus CRC of the bytes before it.
        /// </summary>
        public static void ComputeCrc16SMI(byte[] frame)
        {
            ushort crc = ComputeCrc16(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
        }

        public static bool CheckCrc16SMI(byte[] frame)
        {
            return frame.Length > 2 && CheckCRC(ref frame, frame.Length);
        }

        /// <summary>
        /// CRC-32 (IEEE 802.3, as zip) of blockSize bytes from offset.
        /// </summary>
        public static uint ComputeCrc32(this byte[] data, int offset, int blockSize)
        {
            if (_crc32Table == null)
            {
                uint[] table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                        c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
                _crc32Table = table;
            }
            uint crc = 0xFFFFFFFF;
            for (int i = offset; i < offset + blockSize; i++)
                crc = _crc32Table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFF;
        }
    }
}
