using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.DundH
{
    /// <summary>
    /// Prüfsumme der D+H Befehle (CRC-8, Polynom x^8 + x^2 + x + 1, Startwert 0).
    /// </summary>
    public static class Crc8
    {
        public static byte ComputeChecksum(byte[] bytes)
        {
            CRC8 crc = new CRC8();
            crc.Update(bytes, 0, bytes.Length);
            return crc.Value;
        }
    }
}
