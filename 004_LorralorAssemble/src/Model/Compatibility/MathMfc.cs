using System;

namespace Lorralor.Assemble.Model.Compatibility
{
    public static class MathMfc
    {
        // Serialized numbers: an info byte (bit 3 = negative, bits 0-2 = decimal places) and an
        // unsigned mantissa, value = mantissa / 10^places. Places 7 (RawBits) carries the IEEE bits
        // of a value that has no exact short decimal form (NaN, infinity, very large or fine).
        private const byte Negative = 8;
        private const byte RawBits = 7;
        private static readonly double[] Pow10 = { 1, 10, 100, 1000, 10000, 100000, 1000000 };

        public static byte ConvertDouble2ULong(double value, out ulong ulValue)
        {
            double abs = Math.Abs(value);
            for (byte places = 0; places < RawBits; places++)
            {
                double m = Math.Round(abs * Pow10[places]);
                if (m < 9007199254740992.0 && m / Pow10[places] == abs)
                {
                    ulValue = (ulong)m;
                    return (byte)(value < 0 ? Negative | places : places);
                }
            }
            ulValue = (ulong)BitConverter.DoubleToInt64Bits(value);
            return RawBits;
        }

        public static double ConvertULong2Double(ulong ulValue, byte info)
        {
            int places = info & 7;
            if (places == RawBits)
                return BitConverter.Int64BitsToDouble((long)ulValue);
            double value = ulValue / Pow10[places];
            return (info & Negative) != 0 ? -value : value;
        }

        public static byte ConvertFloat2Int(float value, out int mantissa)
        {
            float abs = Math.Abs(value);
            for (byte places = 0; places < RawBits; places++)
            {
                double m = Math.Round(abs * Pow10[places]);
                if (m <= int.MaxValue && (float)(m / Pow10[places]) == abs)
                {
                    mantissa = (int)m;
                    return (byte)(value < 0 ? Negative | places : places);
                }
            }
            mantissa = BitConverter.ToInt32(BitConverter.GetBytes(value), 0);
            return RawBits;
        }

        public static float ConvertInt2Float(int mantissa, byte info)
        {
            int places = info & 7;
            if (places == RawBits)
                return BitConverter.ToSingle(BitConverter.GetBytes(mantissa), 0);
            float value = (float)((uint)mantissa / Pow10[places]);
            return (info & Negative) != 0 ? -value : value;
        }

        public static double Round(double value, int decimalPlaces)
        {
            return Math.Round(value, Math.Max(0, Math.Min(15, decimalPlaces)), MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Maps value from x1..x2 onto y1..y2.
        /// </summary>
        public static double ConvertLinear(double value, double x1, double x2, double y1, double y2)
        {
            return y1 + (value - x1) * (y2 - y1) / (x2 - x1);
        }

        public static double ConvertLinear(double value, double x1, double x2, double y1, double y2, int decimalPlaces)
        {
            return Round(ConvertLinear(value, x1, x2, y1, y2), decimalPlaces);
        }

        /// <summary>
        /// Maps value from rangeMin..rangeMax onto scaleMin..scaleMax and keeps the result inside
        /// the scale (EnOcean/SMI raw values to engineering values and back).
        /// </summary>
        public static double RangeValue(double value, double scaleMin, double scaleMax, double rangeMin, double rangeMax)
        {
            double result = ConvertLinear(value, rangeMin, rangeMax, scaleMin, scaleMax);
            return Math.Max(Math.Min(scaleMin, scaleMax), Math.Min(Math.Max(scaleMin, scaleMax), result));
        }

        public static double RangeValue(double value, double scaleMin, double scaleMax, double rangeMin, double rangeMax, int decimalPlaces)
        {
            return Round(RangeValue(value, scaleMin, scaleMax, rangeMin, rangeMax), decimalPlaces);
        }

        /// <summary>
        /// Sine of an angle in degrees.
        /// </summary>
        public static double Sinus(int phi)
        {
            return Math.Sin(phi * Math.PI / 180.0);
        }
    }
}
