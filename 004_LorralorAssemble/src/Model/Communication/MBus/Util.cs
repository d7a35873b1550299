/*
 * Static helpers for M-Bus data that share no state. They turn a packed manufacturer code into
 * three letters and split a p- or s-prefixed meter address into its type and number. They also
 * convert between hex text and byte arrays.
 */
using System;




using Lorralor.Assemble.Model.Common;

using Lorralor.Assemble.Model.Compatibility;



namespace Lorralor.Assemble.Model.Communication.MBus {
    /// <summary>

    /// Summary description for Util.

    /// </summary>

    public class Util {

        public const int ADDR_TYPE_UNDEFINED = 0;

        public const int ADDR_TYPE_PRIMARY = 1;

        public const int ADDR_TYPE_SECONDARY = 2;

        public Util() {

        }



        /// <summary>
        /// Each 5-bit group plus 64 becomes one letter, with the lowest group as the last
        /// character. Bit 15 is never read. Example: groups 1, 2 and 3 give "ABC".
        /// </summary>
        public static string VendorID(short id) {

            char[] result = { (char)0, (char)0, (char)((id & 0x1F) + 64) };

            id >>= 5;

            result[1] = (char)((id & 0x1F) + 64);

            id >>= 5;

            result[0] = (char)((id & 0x1F) + 64);

            return new string(result);

        }



        /// <summary>

        /// the address type (primary or secondary) is predetermined in the prefix of the address string (pXX / s08XXXXXXXX)

        /// 

        /// p for primary 

        /// s for secondary

        /// 

        /// </summary>

        /// <param name="meterAddr"></param>

        /// <returns></returns>

        public static int GetAddrType(string meterAddr) {

            if (meterAddr != null) {

                // An empty string throws IndexOutOfRangeException here. Any first character other
                // than lower-case p or s gives ADDR_TYPE_UNDEFINED.
                if (meterAddr[0] == 'p') {

                    return ADDR_TYPE_PRIMARY;

                }

                if (meterAddr[0] == 's') {

                    return ADDR_TYPE_SECONDARY;

                }

            }

            return ADDR_TYPE_UNDEFINED;

        }



        public static int GetAddress(string meterAddr) {

            if (meterAddr != null) {

                int type = GetAddrType(meterAddr);

                if (type == ADDR_TYPE_PRIMARY) {

                    // The rest of the string is parsed as decimal, so "p12" gives 12. Non-digits
                    // make Convert throw FormatException.
                    return Convert.ToInt32(meterAddr.Substring(1));

                }

                if (type == ADDR_TYPE_SECONDARY) {

                    // Parsed as a decimal long and masked to 32 bits. The unchecked cast turns
                    // values above int.MaxValue negative, so "s4294967295" gives -1.
                    return (int)(0xffffFFFFL & (long)Convert.ToInt64(meterAddr.Substring(1)));

                }

            }

            return 0;

        }



        public static byte[] CreateByteArrayFromString(string hexString) {

            byte[] return_value = null;

            // Odd-length input returns null, and empty input gives an empty array. Example: "0A1b"
            // gives {0x0A, 0x1B}.
            if (hexString.Length % 2 == 0) {

                return_value = new byte[hexString.Length / 2];

                // alle Zeichen der Zeichenkette,

                // einzeln aus dem Eingabestring holen

                string tmp;

                int idx = 0;

                try {

                    for (int i = 0; i < hexString.Length; i = i + 2) {

                        // nehme je 2 zeichen,

                        // wandle sie um in ein byte,

                        tmp = hexString.Substring(i, 2);

                        return_value[idx] = Convert.ToByte(tmp, 16);

                        idx++;

                    }

                }

                catch (Exception p) {

                    // 	wenn keine gültige Hex-Zahl enthalten ist

                    LogMfc.Debug(p.Message);

                    // A single pair that is not hex makes the whole result null.
                    return null;

                }

            }

            return (return_value);

        }



        public static string ComposeHexStringFromByteArray(byte[] data) {

            byte[] helpb = new byte[data.Length];

            for (int cnt2 = 0; cnt2 < data.Length; cnt2++) {

                // Reverses the bytes so the last one is formatted first; for example, {0x78, 0x56,
                // 0x34, 0x12} is passed on as 12 34 56 78.
                helpb[cnt2] = data[data.Length - 1 - cnt2]; // swap the bytes

            }

            return ConvertMfc.Bytes2HexString(helpb);

        }

    }

}
