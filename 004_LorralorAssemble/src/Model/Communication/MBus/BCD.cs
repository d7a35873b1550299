using System;
using Lorralor.Assemble.Model.Common;

namespace Lorralor.Assemble.Model.Communication.MBus
{
    /// <summary>
    /// Packed BCD with two digits per byte. The byte order depends on the constructor: the string
    /// form puts the most significant digits first, and the integer form puts them last.
    /// </summary>
    public class BCD
    {
        #region Public Fields

        public byte[] Value;

        #endregion Public Fields

        #region Public Constructors

        /// <summary>
        /// Created new BCD Class from a string array
        /// </summary>
        /// <param name="bcdString">String to convert into a BCD Array</param>
        public BCD(string bcdString)
        {
            // must be not null, not empty count must be an even number of digits
            var isValidBCDString = (!bcdString.IsNullOrEmpty()) && ((bcdString.Length & 1) == 0);

            // Any character other than 0 to 9 rejects the whole string, so signs, spaces and
            // decimal points are not accepted.
            for (int i = 0; i < bcdString.Length; i++)
            {
                if (bcdString[i] < '0' || bcdString[i] > '9')
                {
                    isValidBCDString = false;
                    break;
                }
            }

            if (isValidBCDString)
            {
                Value = new byte[bcdString.Length / 2];

                var byteIndex = 0;

                for (int i = 0; i < Value.Length; i++)
                {
                    var h = bcdString[byteIndex] - 0x30;
                    byteIndex++;
                    var l = bcdString[byteIndex] - 0x30;
                    byteIndex++;

                    // The first character goes into the high nibble. For example, "1234" becomes
                    // {0x12, 0x34}.
                    Value[i] = (byte)((h << 4) | l);
                }
            }
            else
            {
                throw new ArgumentException("The string \"" + bcdString + "\" can not be converted to a BCD.");
            }
        }

        /// <summary>
        /// Creates a new BCD from an Integer
        /// </summary>
        /// <param name="integer">Integer to convert into a BCD Array</param>
        public BCD(int integer)
        {
            //Calculate Length
            int tmpInteger = integer;
            int length = 0;
            // Zero and negative numbers count as 0 digits, so they produce an empty array.
            while (tmpInteger > 0)
            {
                tmpInteger = tmpInteger / 10;
                length++;
            }

            // An odd digit count is padded to fill whole bytes. For example, 123 becomes {0x23,
            // 0x01}.
            if (length % 2 != 0)
                length = length + 1;

            Value = new byte[length / 2];

            //Convert to BCD
            for (int i = 0; i < (length / 2); i++)
            {
                int digit = (integer % 10);
                integer = integer / 10;
                Value[i] = (byte)digit;
                digit = (integer % 10);
                integer = integer / 10;
                // The least significant digit pair goes into Value[0]. For example, 1234 becomes
                // {0x34, 0x12}.
                Value[i] = (byte)(Value[i] | (digit << 4));
            }
        }

        /// <summary>
        /// Creates a new BCD from an array (Direct access)
        /// </summary>
        /// <param name="bcd">array to be set as the bcd</param>
        public BCD(byte[] bcd)
        {
            // The array is stored as given, with no digit check and no copy.
            Value = bcd;
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// Returns the BCD bytes
        /// </summary>
        /// <returns>byte[]</returns>
        public byte[] GetByteString()
        {
            return Value;
        }

        /// <summary>
        /// Returns this BCD as string
        /// </summary>
        /// <returns>string</returns>
        public override string ToString()
        {
            char[] bcdChars = new char[this.GetDigits()];
            //Swap bytes
            int buffer;
            int index = 0;

            // Reads from the last byte, so it round-trips the integer constructor: {0x34, 0x12}
            // gives "1234". A string-built value comes back with its byte pairs reversed, so
            // "1234" gives "3412".
            for (int i = Value.Length - 1; i >= 0; i--)
            {
                // Shift out the low nibble
                buffer = Value[i] >> 4;
                bcdChars[index++] = ((char)((buffer & 0xF) + 0x30));
                buffer = Value[i];
                bcdChars[index++] = ((char)((buffer & 0xF) + 0x30));
            }

            return new string(bcdChars);
        }

        /// <summary>
        /// Returns the digits of this BCD
        /// </summary>
        /// <returns>int number of digits of this BCD</returns>
        public int GetDigits()
        {
            return Value.Length * 2;
        }

        /// <summary>
        /// Returns integer representation of the BCD
        /// </summary>
        /// <returns>int</returns>
        public int ToInteger()
        {
            int dec = 0, mult = 1, i;
            int d;

            // Four bytes are eight digits, at most 99999999, which always fits in an int.
            if (Value.Length > 4) throw new ArgumentOutOfRangeException();

            for (i = 0; i < Value.Length; i++)
            {
                var buffer = Value[i];

                // Reads Value[0] as the least significant byte, the layout the integer constructor
                // produces.
                d = (buffer & 0xF) * mult;
                dec = dec + d;
                mult = mult * 10;

                d = ((buffer >> 4) & 0xF) * mult;
                dec = dec + d;
                mult = mult * 10;
            }
            return dec;
        }

        /// <summary>
        /// Returns integer representation of the BCD
        /// </summary>
        /// <returns>int</returns>
        public long ToLong()
        {
            int i;
            long dec = 0, mult = 1;
            long d;

            // Nine bytes are eighteen digits, which always fits in a long.
            if (Value.Length > 9) throw new ArgumentOutOfRangeException();

            for (i = 0; i < Value.Length; i++)
            {
                var buffer = Value[i];

                d = (buffer & 0xF) * mult;
                dec = dec + d;
                mult = mult * 10;

                d = ((buffer >> 4) & 0xF) * mult;
                dec = dec + d;
                mult = mult * 10;
            }

            return dec;
        }

        /// <summary>
        /// Returns 'Parse'[double] version of the ToInteger
        /// </summary>
        /// <returns></returns>
        public double DoubleValue()
        {
            try
            {
                // Returns 0.0 for more than four bytes, so 0 cannot be told apart from an
                // overflow.
                return ToInteger();
            }
            catch (Exception)
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Returns 'Parse'[Single] version of the ToInteger
        /// </summary>
        /// <returns></returns>
        public float FloatValue()
        {
            try
            {
                return ToInteger();
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns 'Parse'[Integer] version of the ToInteger
        /// </summary>
        /// <returns></returns>
        public int IntValue()
        {
            try
            {
                return ToInteger();
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns 'Parse'[Long] version
        /// </summary>
        /// <returns></returns>
        public long LongValue()
        {
            try
            {
                return ToLong();
            }
            catch (Exception)
            {
                return 0;
            }
        }

        #endregion Public Methods
    }
}
