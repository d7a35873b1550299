using System;
using System.Globalization;
using System.Text;

namespace Lorralor.Assemble.Model.Compatibility
{
    public static class ConvertMfc
    {
        /// <summary>
        /// Two lower-case hex digits per byte, no separators (the form of the GUID strings).
        /// </summary>
        public static string Bytes2HexString(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        public static byte[] HexString2Bytes(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            HexString2Bytes(hex, bytes, 0);
            return bytes;
        }

        /// <summary>
        /// Writes the bytes of hex into bytes from offset on; a null or empty text writes nothing.
        /// </summary>
        public static void HexString2Bytes(string hex, byte[] bytes, int offset)
        {
            for (int i = 0; hex != null && i + 1 < hex.Length && offset + i / 2 < bytes.Length; i += 2)
                bytes[offset + i / 2] = byte.Parse(hex.Substring(i, 2), NumberStyles.HexNumber);
        }

        /// <summary>
        /// UCS2 text of the modem: four hex digits per character.
        /// </summary>
        public static string UnicodeStr2HexStr(string text)
        {
            StringBuilder sb = new StringBuilder(text.Length * 4);
            foreach (char c in text)
                sb.Append(((int)c).ToString("X4"));
            return sb.ToString();
        }

        public static string HexStr2UnicodeStr(string hex)
        {
            StringBuilder sb = new StringBuilder(hex.Length / 4);
            for (int i = 0; i + 3 < hex.Length; i += 4)
                sb.Append((char)int.Parse(hex.Substring(i, 4), NumberStyles.HexNumber));
            return sb.ToString();
        }

        /// <summary>
        /// Digits only, without the international prefix ("+49 170/123" and "0049170123" give
        /// "49170123"); the modem puts the "+" in front when sending.
        /// </summary>
        public static string FormatPhoneNumber(string number)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in number)
                if (char.IsDigit(c))
                    sb.Append(c);
            string digits = sb.ToString();
            return digits.StartsWith("00") ? digits.Substring(2) : digits;
        }

        public static bool TryParseDouble(string s, out double result)
        {
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Accepts a decimal point or a decimal comma and surrounding white space.
        /// </summary>
        public static bool TryParseAnyDouble(string s, out double result)
        {
            result = 0;
            return s != null && TryParseDouble(s.Trim().Replace(',', '.'), out result);
        }
    }
}
