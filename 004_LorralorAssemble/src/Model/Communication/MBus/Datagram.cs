/*
 * Decodes a raw byte frame into a reading made of flags, a unit, a prefix and a signed, scaled
 * four-digit value. The constructor runs DecodeInput once, so every public field is set when it
 * returns, and Timestamp records when the decode happened. Each digit is built from the low
 * nibbles of a byte pair and matched against seven-segment patterns. Bit 3 of the odd bytes
 * carries the sign and the scale factors. RealValue applies the prefix to Value as a power of ten.
 */
using System;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.MBus
{

    public class Datagram
    {

        /// <summary>
        /// Must hold at least 13 bytes, because DecodeUnit reads index 12.
        /// </summary>
        private byte[] raw;

        public bool Auto;

        public bool AC;

        public bool TrueRms;

        public bool RS232;

        public bool Diode;

        public bool Hold;

        public bool Delta;

        public bool Beep;

        public bool Overload;

        public Prefixes Prefix;

        public Units Unit;

        public double Value;

        public DateTime Timestamp;

        public Datagram(byte[] input)
        {

            raw = input;
            DecodeInput();
            Timestamp = System.DateTime.Now;

        }

        /// <summary>
        /// The order matters. DecodeOverload must run before DecodeValue, which reads Overload.
        /// DecodePrefix must run before the log line, because RealValue depends on Prefix.
        /// </summary>
        protected void DecodeInput()
        {

            DecodeBits();
            DecodeUnit();
            DecodeOverload();
            DecodeValue();
            DecodePrefix();

            LogMfc.Debug(RealValue + "  " + Value + "  " + PrefixName + Unit);


        }


        /// <summary>
        /// Returns Value scaled by the prefix. For example, Value 4.7 with a Prefix whose numeric
        /// value is 3 gives 4700.
        /// </summary>
        public double AskValue()
        {
            return RealValue;


        }

        protected void DecodeValue()
        {


            // An overload reading leaves Value at 0 and skips digit decoding, so only Overload
            // tells it apart from a real zero.
            if (Overload == true)
            {
                Value = 0;
                return;
            }


            // Each digit byte takes the low nibble of raw[odd] as its high nibble and the low
            // nibble of raw[even] as its low nibble, and the byte cast drops the rest. Example:
            // raw[1]=0x08 and raw[2]=0x05 give 0x85, which DecodeNumber masks to 0x05, digit 1,
            // while that same 0x08 bit negates the result in GetFactor. Digits 1,2,3,4 with bit 3
            // of raw[5] set give 1234 × 0.01 = 12.34.
            Value = ((1000 * DecodeNumber((byte)((raw[1] << 4) | (raw[2] & 0x0F)))) +
                    	(100 * DecodeNumber((byte)((raw[3] << 4) | (raw[4] & 0x0F)))) +
                    	(10 * DecodeNumber((byte)((raw[5] << 4) | (raw[6] & 0x0F)))) +
                    	DecodeNumber((byte)((raw[7] << 4) | (raw[8] & 0x0F))))
                    	* (GetFactor());
        }

        /// <summary>
        /// Masking with 0x7F removes the bit that GetFactor reads and leaves the seven segment
        /// bits. A pattern missing from the table is logged and counted as 0.
        /// </summary>
        protected byte DecodeNumber(byte number)
        {


            number &= 0x7F; //	7-Segment-Zahl*/
            switch (number)
            {
                case 0x7D:
                    return 0;
                case 0x05:
                    return 1;
                case 0x5B:
                    return 2;
                case 0x1F:
                    return 3;
                case 0x27:
                    return 4;
                case 0x3E:
                    return 5;
                case 0x7E:
                    return 6;
                case 0x15:
                    return 7;
                case 0x7F:
                    return 8;
                case 0x3F:
                    return 9;
                default:
                    LogMfc.Debug("Unknown Char : " + number.ToString("x2"));
                    return 0;
            }
        }

        /// <summary>
        /// The flags multiply together, so with bit 3 set in both raw[1] and raw[7] the factor is
        /// -0.1. With no flag set the factor is 1.
        /// </summary>
        protected double GetFactor()
        {
            double factor = 1.0;

            if ((raw[1] & 0x08) == 0x08)
            {
                factor *= -1.0;
            }

            if ((raw[3] & 0x08) == 0x08)
            { /*	bitPowerOfThousand	*/
                factor *= 0.001;
            }

            if ((raw[5] & 0x08) == 0x08)
            {/*	bitPowerOfHundred	*/
                factor *= 0.01;
            }

            if ((raw[7] & 0x08) == 0x08)
            { /*	bitPowerOfTen	*/
                factor *= 0.1;
            }

            return factor;
        }

        /// <summary>
        /// The flags sit in bits 0 to 3 of byte 0 and in bytes 9 to 11. Each flag is true only when
        /// its single bit is set.
        /// </summary>
        protected void DecodeBits()
        {
            RS232 = GetBit(0, 0);
            Auto = GetBit(0, 1);
            TrueRms = GetBit(0, 2);
            AC = GetBit(0, 3);
            Diode = GetBit(9, 0);
            Beep = GetBit(10, 0);
            Hold = GetBit(11, 0);
            Delta = GetBit(11, 1);
        }

        /// <summary>
        /// Tests bit _bit of raw[_byte], where bit 0 is the least significant. For example,
        /// GetBit(11, 1) on a byte value of 0x02 is true.
        /// </summary>
        protected bool GetBit(byte _byte, byte _bit)
        {
            byte bitMask = (byte)(1 << _bit);
            return ((raw[_byte] & bitMask) == bitMask);

        }

        /// <summary>
        /// Bits are tested in the order shown and the first set bit wins, so a frame with both the
        /// Ohm and Volt bits reports OHM. When no bit matches, Unit keeps its current value, which
        /// for a new Datagram is the enum's default.
        /// </summary>
        protected void DecodeUnit()
        {
            /** nF	*/
            if (GetBit(11, 3))
            {
                Unit = Units.FARAD;
                return;
            }
            /** Ohm	*/
            if (GetBit(11, 2))
            {
                Unit = Units.OHM;
                return;
            }

            /** A	*/
            if (GetBit(12, 3))
            {
                Unit = Units.AMPERE;
                return;
            }

            /** Hz	*/
            if (GetBit(12, 1))
            {
                Unit = Units.HERTZ;
                return;
            }

            // V
            if (GetBit(12, 2))
            {
                Unit = Units.VOLT;
                return;
            }

            /** %	*/
            if (GetBit(10, 2))
            {
                Unit = Units.PERCENTAGE;
                return;
            }

            LogMfc.Debug("Datagram.DecodeUnit : raw input does not contain valid Unit");
        }

        /// <summary>
        /// Bits are tested in the order shown and the first set bit wins. Unlike DecodeUnit, a
        /// frame with no match sets None explicitly.
        /// </summary>
        protected void DecodePrefix()
        {
            //  Nano	*/

            if (GetBit(9, 2))
            {
                Prefix = Prefixes.Nano;
                return;
            }

            /** Mikro	*/
            if (GetBit(9, 3))
            {
                Prefix = Prefixes.Micro;
                return;
            }

            /** Milli	*/
            if (GetBit(10, 3))
            {
                Prefix = Prefixes.Milli;
                return;
            }

            /** Kilo	*/
            if (GetBit(9, 1))
            {
                Prefix = Prefixes.Kilo;
                return;
            }

            /** Mega	*/
            if (GetBit(10, 1))
            {
                Prefix = Prefixes.Mega;
                return;
            }

            Prefix = Prefixes.None;
        }

        protected void DecodeOverload()
        {
            // Only the segment nibbles of digits two and three, bytes 3 to 6, are compared, and
            // all four must match. raw[3] and raw[5] are masked to three bits so their scale bit
            // is ignored.
            Overload = (((raw[3] & 0x07) == 0x07) && // O
                                   ((raw[4] & 0x0F) == 0x0D) && // L
                                   ((raw[5] & 0x07) == 0x06) && // F
                                   ((raw[6] & 0x0F) == 0x08)); // L
        }

        public override string ToString()
        {
            return "Value " + Value.ToString();
        }

        /// <summary>
        /// Any unit not listed here returns "?".
        /// </summary>
        public static string GetUnitName(Units unit)
        {
            switch (unit)
            {
                case Units.AMPERE: return "A";
                case Units.FARAD: return "F";
                case Units.DEGREE_CELSIUS: return "\u00b0C";
                case Units.HERTZ: return "Hz";
                case Units.OHM: return "\u03A9";
                case Units.PERCENTAGE: return "%";
                case Units.VOLT: return "V";
                default: return "?";
            }
        }


        /// <summary>
        /// None maps to an empty string, so text such as the log line in DecodeInput shows no
        /// prefix.
        /// </summary>
        public string PrefixName
        {
            get
            {


                switch (Prefix)
                {
                    case Prefixes.None:
                        return string.Empty;
                    case Prefixes.Nano:
                        return "n";
                    case Prefixes.Micro:
                        return "\u00b5";
                    case Prefixes.Milli:
                        return "m";
                    case Prefixes.Kilo:
                        return "k";
                    case Prefixes.Mega:
                        return "M";
                    default:
                        return "?";
                }


            }
        }

        /// <summary>
        /// Uses the numeric value of Prefix as the exponent of ten, so the result depends entirely
        /// on the numbers assigned in Prefixes.
        /// </summary>
        public double GetPrefixFactor()
        {
            return Math.Pow(10, (double)Prefix);
        }

        public double RealValue
        {
            get
            {
                return Value * GetPrefixFactor();
            }
        }



    }

}
