namespace Lorralor.Assemble.Model.Compatibility
{
    /// <summary>
    /// CRC-8 of EnOcean ESP3 (polynomial x^8 + x^2 + x + 1, start value 0).
    /// </summary>
    public class CRC8
    {
        public byte Value;

        public void Update(byte b)
        {
            int crc = Value ^ b;
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1;
            Value = (byte)crc;
        }

        public void Update(byte[] data, int offset, int length)
        {
            for (int i = offset; i < offset + length; i++)
                Update(data[i]);
        }
    }
}
