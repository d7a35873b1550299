/*
 * Provides shared conversion helpers: a firmware-versus-schema compatibility check, version-string
 * digit extraction, color packing into 24-bit and 16-bit integers, conversions between DateTime
 * ticks, Unix seconds and JavaScript milliseconds, a hand-written Base64 encoder and decoder, and
 * digit-by-digit decimal and hexadecimal parsers that report failure instead of throwing.
 * CheckFirmwareCompatiblity depends on GetVersionNumber to split the firmware string. The Base64
 * encoder and decoder share the two static characters for values 62 and 63, so the two directions
 * stay in step. DelayValue records when a value came in and when it is due out, and its
 * constructor advances a last-input tick counter owned by the caller.
 */
using System;
using System.Drawing;
using Lorralor.Assemble.Util;

namespace Lorralor.Assemble.Model.Common {
    public static class ConvertExt {
        /// <summary>
        /// Milliseconds from DateTime's year-1 origin to 1970-01-01, built with an unspecified
        /// Kind; Date2JSTime subtracts it and JSTime2Date adds it back, so the two are exact
        /// inverses at millisecond resolution.
        /// </summary>
        private static readonly long UnixTimeDelta = (new DateTime(1970, 1, 1)).Ticks / TimeSpan.TicksPerMillisecond;
        /// <summary>
        /// These two fields are read by both MapByte2Base64Char and MapBase64Char2Byte, so they
        /// decide how values 62 and 63 are written and read back; they are not readonly, and
        /// changing either one at runtime changes both directions at once.
        /// </summary>
        private static char Base64Append0 = '+';
        private static char Base64Append1 = '/';

        #region Switch method
        public static bool CheckFirmwareCompatiblity(int schemaVersion, string firmwareVersion) {
            if (!string.IsNullOrEmpty(firmwareVersion)) {
                int major;
                int v1;
                int v2;
                int v3;
                // GetVersionNumber's four outputs land in major, v1, v2 and v3 in that order;
                // passing true drops everything before the first SymbolUtil.SPACE, so the string
                // must hold a prefix followed by the version.
                GetVersionNumber(firmwareVersion, out major, out v1, out v2, out v3, true);
                var isIncompatible = false;
                if (schemaVersion == 29) {
                    if (major < 5 || (major == 5 && v1 < 2)) {
                        isIncompatible = true;
                    }
                }
                if (schemaVersion == 28) {
                    if (major < 5 || (major == 5 && v1 < 1) || (major == 5 && v1 == 1 && v2 < 1)) {
                        isIncompatible = true;
                    }
                }
                if (schemaVersion == 27) {
                    if (major < 5 || (major == 5 && v1 < 1)) {
                        isIncompatible = true;
                    }
                }
                if (schemaVersion == 26) {
                    if (major < 5 || (major == 5 && v1 == 0 && v2 < 2)) {
                        isIncompatible = true;
                    }
                }
                if (schemaVersion == 25) {
                    if (major < 5 || (major == 5 && v1 == 0 && v2 < 1)) {
                        isIncompatible = true;
                    }
                }
                if (schemaVersion == 24 && major < 5) {
                    isIncompatible = true;
                }
                if (schemaVersion == 23) {
                    // && binds tighter than ||, so this reads as major < 4 or (major < 5 and v1 <
                    // 2): firmware 4.1 is incompatible, 4.2 is accepted, and any major of 5 or
                    // more passes.
                    if (major < 4 || major < 5 && v1 < 2) {
                        isIncompatible = true;
                    }
                }
                if (schemaVersion == 22) {
                    if (major < 4 || major < 5 && v1 < 2) {
                        isIncompatible = true;
                    }
                }
                if (schemaVersion == 21) {
                    if (major < 4 || major < 5 && v1 < 1) {
                        isIncompatible = true;
                    }
                }
                if (schemaVersion == 20 && major < 4) {
                    isIncompatible = true;
                }
                if (schemaVersion == 19 && major < 4) {
                    isIncompatible = true;
                }
                if (schemaVersion == 18 && major < 4) {
                    isIncompatible = true;
                }
                if (schemaVersion == 17) {
                    if (major < 3 || (major == 3 && v1 < 3)) {
                        isIncompatible = true;
                    }
                }
                if (schemaVersion == 16) {
                    if (major < 3 || (major == 3 && v1 < 2)) {
                        isIncompatible = true;
                    }
                }
                if (schemaVersion == 15 && major < 3) {
                    isIncompatible = true;
                }
                if (schemaVersion == 14) {
                    if (major < 2 || (major == 2 && v1 < 9)) {
                        isIncompatible = true;
                    }
                }
                if (schemaVersion == 13) {
                    if (major < 2 || (major == 2 && v1 < 8)) {
                        isIncompatible = true;
                    }
                }
                if (schemaVersion == 12) {
                    if (major < 2 || (major == 2 && v1 < 7)) {
                        isIncompatible = true;
                    }
                }
                return isIncompatible;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Each of the four parts is one character, taken from positions 0, 2, 4 and 6, and the
        /// characters between them are skipped without being checked. A string shorter than seven
        /// characters makes Substring throw, and a non-digit makes Convert.ToInt32 throw. The
        /// trimmed version text is returned.
        /// </summary>
        public static string GetVersionNumber(string lastConnectedMFVersion, out int v1, out int v2, out int v3, out int v4, bool isVersionWithController) {
            var withoutType = lastConnectedMFVersion;
            if (isVersionWithController) {
                // IndexOf returns -1 when the separator is absent, and Substring(-1) then throws,
                // so callers that pass true must supply a prefixed string.
                withoutType = lastConnectedMFVersion.Substring(lastConnectedMFVersion.IndexOf(SymbolUtil.SPACE)).Trim();
            }
            v1 = Convert.ToInt32(withoutType.Substring(0, 1));
            v2 = Convert.ToInt32(withoutType.Substring(2, 1));
            v3 = Convert.ToInt32(withoutType.Substring(4, 1));
            v4 = Convert.ToInt32(withoutType.Substring(6, 1));
            return withoutType;
        }
        #endregion Switch method

        #region Convert method
        public static uint Color2UInt(Color color) {
            // Packs the color as 0x00RRGGBB and drops alpha; for example, red 255, green 128 and
            // blue 0 give 0xFF8000.
            return ((uint)(color.R) << 16) | ((uint)(color.G) << 8) | (color.B);
        }

        public static Color UIntToColor(uint color) {
            // The byte casts keep only the low eight bits of each shift, so the top byte is
            // ignored, and the three-argument FromArgb returns an opaque color.
            var red = (byte)(color >> 16);
            var green = (byte)(color >> 8);
            var blue = (byte)(color >> 0);
            return Color.FromArgb(red, green, blue);
        }

        public static ushort Color2Ushort(Color color) {
            // Packs 5-6-5 with blue in the top five bits and red in the low five, keeping only the
            // high bits of each channel; red 255, green 255 and blue 0 give 31 | 63 << 5 = 0x07FF.
            return (ushort)((color.B >> 3) << 11 | (color.G >> 2) << 5 | (color.R >> 3));
        }

        public static Color Ushort2Color(ushort color) {
            // A ushort has 16 bits, so shifting right by 11 leaves exactly the five blue bits and
            // no mask is needed.
            var blue = color >> 11;
            var green = (color >> 5) & 0x3f;//0x3f = 0b00111111 此步骤为突出中间的6位并保存到green中
            // Each channel is scaled back to 0-255 with integer math, max * 255 / max, so 31 maps
            // to 255 and 16 maps to 131; 0x07FF comes back as red 255, green 255 and blue 0.
            var red = (color & 0x1f) * 255 / 31;
            green = green * 255 / 63;//根据每个通道的二进制位数，求出8位模式下的大小
            blue = blue * 255 / 31;
            return Color.FromArgb(red, green, blue);
        }
        #endregion basic convert between different unit

        #region Time convert
        public static string Ticks2String(long lTicks) {
            var dt = new DateTime(lTicks);
            // Writes day, month, year, hour, minute, second and millisecond in that order,
            // separated by SymbolUtil constants; the numbers are written without zero padding.
            return dt.Day + SymbolUtil.HYPHEN + dt.Month + SymbolUtil.HYPHEN + dt.Year + SymbolUtil.SPACE + dt.Hour + SymbolUtil.COLON + dt.Minute + SymbolUtil.COLON + dt.Second + SymbolUtil.DOT + dt.Millisecond;
        }

        public static int Date2UnixTime(DateTime target) {
            // The epoch takes the target's Kind and no UTC conversion is made, so a local time
            // yields seconds counted on the local clock. Convert.ToInt32 rounds the double to the
            // nearest integer and throws OverflowException past the int range.
            var start = new DateTime(1970, 1, 1, 0, 0, 0, target.Kind);
            return Convert.ToInt32((target - start).TotalSeconds);
        }

        public static DateTime UnixTime2Date(int unixTimestamp) {
            // The result is always UTC, so only a UTC input to Date2UnixTime round-trips
            // unchanged.
            var start = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return start.AddSeconds(unixTimestamp);
        }

        public static long Date2JSTime(DateTime target) {
            // Ticks are truncated to whole milliseconds and Kind is ignored; 1970-01-01 00:00:01
            // gives 1000.
            return target.Ticks / TimeSpan.TicksPerMillisecond - UnixTimeDelta;
        }

        public static long Date2JSTime(long targetTicks) {
            return targetTicks / TimeSpan.TicksPerMillisecond - UnixTimeDelta;
        }

        public static DateTime JSTime2Date(long jsTimestamp) {
            // The result has an unspecified Kind, and negative timestamps reach back toward year
            // 1.
            return new DateTime((UnixTimeDelta + jsTimestamp) * TimeSpan.TicksPerMillisecond);
        }
        #endregion

        #region String convert

        /// <summary>
        /// convert bytes array to Base64 string
        /// </summary>
        public static string ToBase64(byte[] data, int pLength) {
            // The length is clamped first: a null array counts as zero bytes, and a length beyond
            // the array is cut to the array's length, so the loop never reads past the data.
            if (data == null)
                pLength = 0;
            else if (data.Length < pLength )
                pLength = data.Length;
            if (pLength == 0)
                return string.Empty;
            int nMod3, lenDiv3,i;
            // When the length is not a multiple of 3, nMod3 becomes the number of '=' characters
            // needed. For 4 bytes it is 1 and becomes 2, lenDiv3 = 3 / 3 + 1 = 2, and the output
            // is 8 characters.
            nMod3 = pLength % 3;//若能整除3，等于0
            if (nMod3 > 0)
                nMod3 = 3 - nMod3;//若需要补齐字符，nMod3设为补齐字符的个数
            lenDiv3 = ((pLength - 1) / 3) + 1;
            char[] chars = new char[lenDiv3 * 4];
            for (i = 0; i < lenDiv3; i++)
            {
                // Only the last group can carry padding, and two padding characters always imply
                // one, so bHasEqual2 true means bHasEqual1 is true too.
                bool bLastCharGrp = i == lenDiv3 - 1;
                bool bHasEqual2 = false;
                bool bHasEqual1 = false;
                if (bLastCharGrp)
                {
                    bHasEqual2 = nMod3 == 2;
                    bHasEqual1 = nMod3 > 0;
                }
                int pos3 = i * 3;
                byte byteTmp = data[pos3];
                // Three input bytes become four 6-bit values: the top six bits of byte 0; its low
                // two bits plus the top four of byte 1; the low four of byte 1 plus the top two of
                // byte 2; and the low six of byte 2. Bytes past the end are read as 0 and never
                // indexed. For example, 77, 97, 110 give 19, 22, 5, 46, which is "TWFu".
                byte b1 = (byte)((byteTmp & 0xfc) >> 2), b2;
                b2 = (byte)((byteTmp & 3) << 4);
                byte b3 = bHasEqual2 ? (byte)0 : data[pos3 + 1];
                byte b4 = (byte)((b3 & 0xf0) >> 4);
                b4 += b2;
                b2 = (byte)((b3 & 0xf) << 2);
                byte b5 = bHasEqual1 ? (byte)0 : data[pos3 + 2];
                byte b6 = (byte)((b5 & 0xc0) >> 6);
                b6 += b2;
                byte b7 = (byte)(b5 & 0x3f);
                int pos4 = i * 4;
                chars[pos4] = MapByte2Base64Char(b1);
                chars[pos4 + 1] = MapByte2Base64Char(b4);
                chars[pos4 + 2] = bHasEqual2 ? '=' : MapByte2Base64Char(b6);
                chars[pos4 + 3] = bHasEqual1 ? '=' : MapByte2Base64Char(b7);
            }
            return new string(chars);
        }

        public static string ToDecimalString(this byte[] data) {
            // data.Length is read before the three-argument overload sees the array, so this
            // overload needs a non-null array.
            return ConvertExt.ToDecimalString(data, 0, data.Length);
        }

        public static string ToDecimalString(this byte[] data, int length) {
            return ConvertExt.ToDecimalString(data, 0, length);
        }

        public static string ToDecimalString(byte[] data, int pos, int length) {
            // A null array is treated as length 0 and returns an empty string before any indexing.
            length = data == null ? 0 : length;
            if (length == 0) {
                return string.Empty;
            }
            var dataString = string.Empty;
            // length is turned into an exclusive end index and capped at the array length; pos 2
            // and length 3 on a 4-byte array print bytes 2 and 3. Each byte is followed by
            // SymbolUtil.SPACE, including the last one.
            if (pos + length > data.Length) {
                length = data.Length;
            } else {
                length = pos + length;
            }
            for (int i = pos; i < length; i++)
            {
                dataString = dataString + data[i].ToString() + SymbolUtil.SPACE;
            }
            return dataString;
        }

        /// <summary>
        /// convert byte to base64 char
        /// </summary>
        static char MapByte2Base64Char(byte c) {
            char ret;
            // Values 0-25 map to 'A'-'Z', 26-51 to 'a'-'z', 52-61 to '0'-'9', 62 to Base64Append0,
            // and anything else to Base64Append1; the encoder only passes 6-bit values.
            if (c < 26)
                ret = (char)(c + 65);
            else if (c < 52)
                ret = (char)(c - 26 + 97);
            else if (c < 62)
                ret = (char)(c - 52 + 48);
            else if (c == 62)
                ret = Base64Append0;
            else
                ret = Base64Append1;
            return ret;
        }

        /// <summary>
        /// convert Base64 string to byte array
        /// </summary>
        public static byte[] FromBase64(this string s) {
            // A null or empty string decodes to an empty array.
            int len = s == null ? 0 : s.Length;
            if (len == 0) {
                return new byte[0];
            }
            int tmp = 0;
            // Padding is counted from the last two characters, and the output size is groups * 3
            // minus the padding; "TWE=" has one group and one '=' and decodes to 2 bytes. The
            // input length must be a multiple of four, otherwise the last group indexes past the
            // end of the string and throws.
            if (len > 2 && s[len - 2] == '=') {
                tmp = 2;
            } else if (len > 1 && s[len - 1] == '=') {
                tmp = 1;
            }
            var nDiv4 = ((len - 1) / 4) + 1;
            var bytes = new byte[(nDiv4 * 3) - tmp];
            for (int i = 0; i < nDiv4; i++) {
                bool bLastCharGrp = i == nDiv4 - 1;
                bool bHasEqual2 = false;
                bool bHasEqual1 = false;
                if (bLastCharGrp) {
                    bHasEqual2 = tmp == 2;
                    bHasEqual1 = tmp > 0;
                }
                int pos4 = i * 4;
                // A '=' falls through to the final branch of MapBase64Char2Byte and decodes as 63,
                // but only into bytes that the padding flags leave unwritten.
                byte value1 = MapBase64Char2Byte(s[pos4]);
                byte value2 = MapBase64Char2Byte(s[pos4 + 1]);
                byte value3 = MapBase64Char2Byte(s[pos4 + 2]);
                byte value4 = MapBase64Char2Byte(s[pos4 + 3]);
                // This is the reverse of the encoder's split: byte 0 is value1 shifted left 2 plus
                // bits 4-5 of value2, byte 1 is the low four bits of value2 plus bits 2-5 of
                // value3, and byte 2 is the low two bits of value3 plus value4. The byte casts
                // drop bits shifted out the top, and "TWFu" decodes to 77, 97, 110.
                var b1 = (byte)(value1 << 2);
                var b2 = (byte)((value2 & 0x30) >> 4);
                b2 += b1;
                b1 = (byte)((value2 & 0xF) << 4);
                var b3 = (byte)((value3 & 0x3c) >> 2);
                b3 += b1;
                b1 = (byte)((value3 & 0x3) << 6);
                var b4 = value4;
                b4 += b1;
                int pos3 = i * 3;
                bytes[pos3] = b2;
                if (!bHasEqual2)
                    bytes[pos3 + 1] = b3;
                if (!bHasEqual1)
                    bytes[pos3 + 2] = b4;
            }
            return bytes;
        }

        static byte MapBase64Char2Byte(char c) {
            byte ret;
            // Any character that is not a letter, a digit or Base64Append0 becomes 63, so invalid
            // input is mapped rather than rejected.
            if (c >= 'A' && c <= 'Z')
                ret = (byte)(c - 65);
            else if (c >= 'a' && c <= 'z')
                ret = (byte)(c - 97 + 26);
            else if (c >= '0' && c <= '9')
                ret = (byte)(c - 48 + 52);
            else if (c == Base64Append0)
                ret = 62;
            else
                ret = 63;
            return ret;
        }

        #endregion //String convert

        /// <summary>
        /// A non-digit sets the result to false, but the loop keeps going and skips it, so "1a2"
        /// returns false with result 12. An empty string returns true with 0, no sign is accepted,
        /// and a null string throws inside the try and returns false.
        /// </summary>
        public static bool TryParseInt(string s, out int result) {
            var isConvertOK = true;//是否可以转换为整数
            result = 0;
            try {
                for (int i = 0; i < s.Length; i++) {
                    if (s[i] < '0' || s[i] > '9') {
                        isConvertOK = false;
                    } else {
                        result = result * 10;
                        result = result + (s[i] - '0');
                    }
                }
            }
            catch {
                isConvertOK = false;
            }
            return isConvertOK;
        }

        public static bool TryParseUshort(string s, out ushort result) {
            var isConvertOK = true;
            result = 0;
            try {
                for (int i = 0; i < s.Length; i++) {
                    if (s[i] < '0' || s[i] > '9') {
                        isConvertOK = false;
                    } else {
                        // checked makes overflow throw, and the catch turns that into false. For
                        // "65536" the multiply stores 65530, then adding 6 throws, so the method
                        // returns false with result left at 65530.
                        result = checked((ushort)(result * 10));
                        result = checked((ushort)(result + (ushort)(s[i] - '0')));
                    }
                }
            }
            catch {
                isConvertOK = false;
            }
            return isConvertOK;
        }

        public static bool TryParseByte(string s, out byte result) {
            var isConvertOK = true;
            result = 0;
            try {
                for (int i = 0; i < s.Length; i++) {
                    if (s[i] < '0' || s[i] > '9') {
                        isConvertOK = false;
                    } else {
                        // For "256" the multiply gives 250, then adding 6 overflows a byte and
                        // throws, so the method returns false with result left at 250.
                        result = checked((byte)(result * 10));
                        result = checked((byte)(result + (byte)(s[i] - '0')));
                    }
                }
            }
            catch {
                isConvertOK = false;
            }
            return isConvertOK;
        }

        /// <summary>
        /// Parses only s[pos] to s[pos + len - 1]; an index past the end throws inside the try and
        /// returns false. len 0 returns true with 0, and the string passed by ref is never
        /// reassigned.
        /// </summary>
        public static bool TryParseByte(ref string s, int pos, int len, out byte result) {
            var isConvertOK = true;
            result = 0;
            try {
                for (int i = 0; i < len; i++) {
                    var realpos = pos + i;
                    if (s[realpos] < '0' || s[realpos] > '9') {
                        isConvertOK = false;
                    } else {
                        result = checked((byte)(result * 10));
                        result = checked((byte)(result + (byte)(s[realpos] - '0')));
                    }
                }
            }
            catch {
                isConvertOK = false;
            }
            return isConvertOK;
        }

        public static bool TryParseHexByte(string s, int pos, out byte result) {
            var isConvertOK = true;
            // Reads two hex digits at pos and pos + 1, so "7f" gives 7 * 16 + 15 = 127. An invalid
            // character counts as 0 and clears the flag. There is no try here, so pos + 1 past the
            // end throws to the caller.
            result = (byte)(ascii2Hex(s[pos], ref isConvertOK) * 16 + (byte)(ascii2Hex(s[pos + 1], ref isConvertOK)));
            return isConvertOK;
        }

        public static bool IsNotHexChar(char x) {
            // Only uppercase A-F count as hex here, so ascii2Hex uppercases the character before
            // calling this.
            return (x < '0' || x > '9') && (x < 'A' || x > 'F');
        }

        private static int ascii2Hex(char c, ref bool convertOk) {
            var x = char.ToUpper(c);
            if (IsNotHexChar(x)) {
                convertOk = false;
                return 0;
            }
            if (x > '9') {
                return x - 'A' + 10;
            }
            return x - '0';
        }

        /// <summary>
        /// Unlike the UInt and ULong versions, the input is not uppercased first, so lowercase a-f
        /// make this return false. Invalid characters are skipped in the same way as in
        /// TryParseInt.
        /// </summary>
        public static bool TryParseHexInt(string s, out int result) {
            var isConvertOK = true;
            result = 0;
            try {
                for (int i = 0; i < s.Length; i++) {
                    if (!((s[i] >= '0' && s[i] <= '9') || (s[i] >= 'A' && s[i] <= 'F')))
                        isConvertOK = false;
                    else {
                        result = result * 16;
                        if (s[i] > '9') {
                            result = result + (byte)(s[i] - 'A' + 10);
                        } else {
                            result = result + (byte)(s[i] - '0');
                        }
                    }
                }
            }
            catch {
                isConvertOK = false;
            }
            return isConvertOK;
        }

        public static bool TryParseHexUInt(this string sIn, out uint result) {
            var isConvertOK = true;
            // The invariant-culture uppercase lets "1a" parse as 26. It runs before the try, so a
            // null input throws NullReferenceException instead of returning false.
            var s = sIn.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            result = 0;
            try {
                for (int i = 0; i < s.Length; i++) {
                    if (!((s[i] >= '0' && s[i] <= '9') || (s[i] >= 'A' && s[i] <= 'F')))
                        isConvertOK = false;
                    else {
                        result = result * 16;
                        if (s[i] > '9') {
                            result = result + (byte)(s[i] - 'A' + 10);
                        } else {
                            result = result + (byte)(s[i] - '0');
                        }
                    }
                }
            }
            catch {
                isConvertOK = false;
            }
            return isConvertOK;
        }

        public static bool TryParseHexULong(string sIn, out ulong result) {
            var isConvertOk = true;
            // As in TryParseHexUInt, a null input throws from ToUpper before the try, and
            // lowercase digits are accepted.
            var s = sIn.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            result = 0;
            try {
                for (int i = 0; i < s.Length; i++) {
                    if (!((s[i] >= '0' && s[i] <= '9') || (s[i] >= 'A' && s[i] <= 'F'))) {
                        isConvertOk = false;
                    } else {
                        result = result * 16;
                        if (s[i] > '9') {
                            result = result + (byte)(s[i] - 'A' + 10);
                        } else {
                            result = result + (byte)(s[i] - '0');
                        }
                    }
                }
            }
            catch {
                isConvertOk = false;
            }
            return isConvertOk;
        }

        /// <summary>
        /// Follows the same rules as TryParseInt but accumulates into a long; non-digits are
        /// skipped and make the result false.
        /// </summary>
        public static bool TryParseLong(string s, out long result) {
            var isConvertOK = true;
            result = 0L;
            try {
                for (int i = 0; i < s.Length; i++) {
                    if (s[i] < '0' || s[i] > '9') {
                        isConvertOK = false;
                    } else {
                        result = result * 10;
                        result = result + (s[i] - '0');
                    }
                }
            }
            catch {
                isConvertOK = false;
            }
            return isConvertOK;
        }
    }

    /// <summary>
    /// Holds a value with its input time TicksIn and its output time TicksOut = TicksIn +
    /// DelayTicks. Min and Max start inverted, at double.MaxValue and double.MinValue.
    /// </summary>
    [Serializable]
    public class DelayValue {
        public long TicksIn;
        public double Min = double.MaxValue;
        public double Max = double.MinValue;
        private long _deltaTicks;
        private long _delayTicks;
        private long _ticksOut;
        public DoubleN Value;
        public long AvgTicks;
        public double AvgWeight;

        public DelayValue(DoubleN value, long delay, ref long lLastInputTicks, long lastModifiedTicks) {
            // TicksIn is the later of the caller's last input time and lastModifiedTicks, so input
            // times never move backward. With last 100 and modified 150, TicksIn is 150, the delta
            // is 50, and the caller's counter becomes 150. With last 200 and modified 150, TicksIn
            // is 200 and the delta is 0.
            if (lLastInputTicks > lastModifiedTicks) {
                TicksIn = lLastInputTicks;
            } else {
                TicksIn = lastModifiedTicks;
            }
            _deltaTicks = TicksIn - lLastInputTicks;
            // The delta is taken before this write-back; the next DelayValue built with the same
            // variable then measures its gap from this one.
            lLastInputTicks = TicksIn;
            Value = value;
            // This assignment goes through the setter after TicksIn is assigned, so TicksOut is
            // computed from the final input time.
            DelayTicks = delay;
        }

        public long DeltaTicks {
            get { return _deltaTicks; }
        }

        public long DelayTicks {
            get {
                return _delayTicks;
            }
            // Only setting DelayTicks recomputes TicksOut; assigning the public TicksIn field
            // later leaves TicksOut at its old value.
            set {
                _delayTicks = value;
                _ticksOut = TicksIn + _delayTicks;
            }
        }

        public long TicksOut {
            get {
                return _ticksOut;
            }
        }
    }
}
