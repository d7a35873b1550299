using System;
using System.Linq;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Serializer;


namespace Lorralor.Assemble.Model.Ports
{
    /// <summary>
    /// Table of scale points kept sorted by X when filled through InsertNew; the conversions scan
    /// neighbouring pairs and rely on that order.
    /// </summary>
    public class ScaleValueList : ISerializableList
    {
        #region Members
        /// <summary>
        /// Array of ScaleValues
        /// </summary>
        public ScaleValue[] Values;

        /// <summary>
        /// lower border for conversion, used for faster conversion
        /// </summary>
        private ScaleValue m_scale1;
        /// <summary>
        /// upper border for conversion, used for faster conversion
        /// </summary>
        private ScaleValue m_scale2;
        /// <summary>
        /// Result of last Conversion, used if new value lies in borders of m_scale1 and m_scale2
        /// </summary>
        private double m_result;
        #endregion

        #region Constructor

        public ScaleValueList()
        {
            // Starts empty, so every conversion returns a null value until at least two points
            // exist.
            this.Values = new ScaleValue[0];
        }

        #endregion

        #region Interface

        /// <summary>
        /// Underlying array object
        /// </summary>
        public Array Array
        {
            get { return this.Values; }
        }

        /// <summary>
        /// Number of values in array
        /// </summary>
        public uint Count
        {
            get { return (uint)Values.Length; }
        }

        /// <summary>
        /// Determines whether any value with given x-value exists in List or not.
        /// </summary>
        /// <param name="x">x-value to search for.</param>
        /// <returns>True whether value has been found else false.</returns>
        public bool Contains(double x)
        {
            for (int i = 0; i < this.Count; i++)
            {
                if (Values[i].X == x)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Inserts new value in array. The value is inserted at position that the list remains
        /// sorted regarding to the x-values.
        /// </summary>
        /// <param name="newScaleValue">new scale value</param>
        public void InsertNew(ScaleValue newScaleValue)
        {
            // start bounds the copy of smaller points; end is the new length.
            int start = Values.Length, end = Values.Length + 1;
            int i = 0;
            ScaleValue[] result = new ScaleValue[Values.Length + 1];
            // Copies points while the new X is strictly greater, so an equal X is placed before
            // the existing one. Duplicates are allowed.
            while (i < start && newScaleValue.X > Values[i].X)
            {
                result[i] = Values[i];
                i++;
            }
            // Example: X values 1, 5, 9 plus 5 gives 1, 5(new), 5, 9.
            result[i] = newScaleValue;
            i++;
            for (; i < end; i++)
                result[i] = Values[i - 1];
            Values = result;
            // The cached range may point at a stale neighbour pair, so it is cleared after every
            // change.
            m_scale1 = null;
            m_scale2 = null;
        }

        /// <summary>
        /// Removes value from list.
        /// </summary>
        /// <param name="iRemove">Index of Value which should be deleted.</param>
        public void RemoveAt(int iRemove)
        {
            // An index out of range is ignored silently rather than throwing.
            if (iRemove >= Values.Length || iRemove < 0)
                return;

            ScaleValue[] result = new ScaleValue[Values.Length - 1];
            for (int i = 0; i < iRemove; i++)
                result[i] = Values[i];
            int end = result.Length;
            for (int i = iRemove; i < end; i++)
                result[i] = Values[i + 1];
            Values = result;
            m_scale1 = null;
            m_scale2 = null;
        }

        /// <summary>
        /// Create new table.
        /// </summary>
        /// <param name="iLength">Length of new table.</param>
        public void Create(int iLength)
        {
            Values = new ScaleValue[iLength];
            for (int i = 0; i < iLength; i++)
                Values[i] = new ScaleValue(Double.MaxValue, Double.MaxValue);
            m_scale1 = null;
            m_scale2 = null;
        }

        /// <summary>
        /// Converts the input with (linear) interpolation.
        /// </summary>
        /// <param name="dInput">Input</param>
        /// <param name="iDecimalPlaces">iDecimalPlaces</param>
        /// <returns>Interpolated Value for dIn</returns>
        public DoubleN ConvertLine(double dInput, byte iDecimalPlaces)
        {
            // Reuses the cached pair while the input lies inside it, and only rescans otherwise.
            // The input must lie between the first and last X, or the result is
            // NullReasons.Standard.
            if (m_scale1 == null || m_scale1.X > dInput || m_scale2.X < dInput)
                if (!FindRange(dInput))
                    return NullReasons.Standard;
            // Example: points (0,0) and (10,100) with input 2.5 give 25.
            return MathMfc.ConvertLinear(dInput, m_scale1.X, m_scale2.X,
                m_scale1.Y, m_scale2.Y, iDecimalPlaces);
        }

        /// <summary>
        /// Converts the input with (linear) interpolation.
        /// </summary>
        /// <param name="dInput">Input</param>
        /// <returns>Interpolated Value for dIn</returns>
        public DoubleN ConvertLine(double dInput)
        {
            if (m_scale1 == null || m_scale1.X > dInput || m_scale2.X < dInput)
                if (!FindRange(dInput))
                    return NullReasons.Standard;
            return MathMfc.ConvertLinear(dInput, m_scale1.X, m_scale2.X,
                m_scale1.Y, m_scale2.Y);
        }

        /// <summary>
        /// Takes the next x-value which is left and converts with y-value.
        /// </summary>
        /// <param name="dInput">Input</param>
        /// <param name="iDecimalPlaces">iDecimalPlaces</param>
        /// <returns>Converted Value with right border for dIn</returns>
        public DoubleN ConvertValue(double dInput, byte iDecimalPlaces)
        {
            // Strict comparisons here, so an input that equals a border always rescans and takes
            // the Y of the lower point found.
            if (m_scale1 == null || m_scale1.X >= dInput || m_scale2.X <= dInput)
            {
                if (!FindRange(dInput))
                    return NullReasons.Standard;
            }
            // Step conversion: the result is the left point's Y, rounded, and is stored in
            // m_result. Example: points (0,10) and (5,20) with input 3 give 10.
            m_result = MathMfc.Round(m_scale1.Y, iDecimalPlaces);
            return m_result;
        }

        /// <summary>
        /// Find Range within dIn lies. Sets scale1 to lower value and scale2 to upper value.
        /// </summary>
        /// <param name="dIn">Input Value</param>
        /// <returns>true if found, false else</returns>
        private bool FindRange(double dIn)
        {
            int end = Values.Length - 1;
            // Walks adjacent pairs from the left and stops at the first pair that holds dIn, so at
            // a shared border the left pair wins. Fewer than two points means no match.
            for (int i = 0; i <= end - 1; i++)
                if (Values[i].X <= dIn && Values[i + 1].X >= dIn)
                {
                    m_scale1 = Values[i];
                    m_scale2 = Values[i + 1];
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Converts the y-input back into x-value with (linear) interpolation.
        /// </summary>
        /// <param name="dInput">Y-Input.</param>
        /// <param name="iDecimalPlaces">Rounding of output values to number of decimal places.</param>
        /// <returns>Interpolated Value for dIn</returns>
        public double? ConvertLineY(double dInput, byte iDecimalPlaces)
        {
            // Inverse conversion searches Y, so it only works when Y rises along the table. Unlike
            // the forward path, it returns null.
            if (m_scale1 == null || m_scale1.Y > dInput || m_scale2.Y < dInput)
                if (!FindRangeY(dInput))
                    return null;

            // Swaps the axes: Y becomes the input axis and X the output.
            return MathMfc.ConvertLinear(dInput, m_scale1.Y, m_scale2.Y,
                m_scale1.X, m_scale2.X, iDecimalPlaces);
        }


        /// <summary>
        /// Find Range within dIn lies. Sets scale1 to lower value and scale2 to upper value.
        /// </summary>
        /// <param name="dIn">Input Value</param>
        /// <returns>true if found, false else</returns>
        private bool FindRangeY(double dIn)
        {
            int end = Values.Length - 1;
            // First pair whose Y values hold dIn from below to above; pairs where Y falls are
            // never matched.
            for (int i = 0; i <= end - 1; i++)
                if (Values[i].Y <= dIn && Values[i + 1].Y >= dIn)
                {
                    m_scale1 = Values[i];
                    m_scale2 = Values[i + 1];
                    return true;
                }
            return false;
        }


        /// <summary>
        /// Determines whether a Point is within the area of a polygon or not.
        /// Point and Values need to be passed as double.
        /// </summary>
        /// <param name="pointX"></param>
        /// <param name="pointY"></param>
        /// <returns></returns>
        public bool IsInPolygon(double pointX, double pointY)
        {
            // auxiliary function
            var crossProduct = Values.Skip(1).Select((x, i) => (x.X - Values[i].X) * (pointY - Values[i].Y) - (x.Y - Values[i].Y) * (pointX - Values[i].X));

            // Each cross product gives the side of one edge, between consecutive points, on which
            // the point lies. The closing edge from the last point back to the first is tested
            // after the loop.
            var enumerator = crossProduct.GetEnumerator();

            // point lies on a border line
            if (crossProduct.Any(cp => cp == 0))
                return true;

            // Read after the first MoveNext, so this is the first product.
            enumerator.MoveNext();
            double firstCorner = enumerator.Current;

            //loop over all corners on polygon
            do
            {
                //if signs differ, point is not in polygon
                if (enumerator.Current * firstCorner < 0)
                    return false;

                firstCorner = enumerator.Current;
            }
            while (enumerator.MoveNext());

            if (Values.Length > 0)
            {
                var last = Values[Values.Length - 1];
                double closing = (Values[0].X - last.X) * (pointY - last.Y) - (Values[0].Y - last.Y) * (pointX - last.X);
                if (closing * firstCorner < 0)
                    return false;
            }

            return true;
        }

        public void GetMinMax(out double dMinX, out double dMaxX, out double dMinY, out double dMaxY)
        {
            // Starts from Int32 limits, not Double limits. An empty table returns these starting
            // values unchanged.
            dMinX = Int32.MaxValue;
            dMaxX = Int32.MinValue;
            dMinY = Int32.MaxValue;
            dMaxY = Int32.MinValue;
            for (int i = 0; i < Values.Length; i++)
            {
                if (Values[i].X < dMinX)
                    dMinX = Values[i].X;
                if (Values[i].X > dMaxX)
                    dMaxX = Values[i].X;
                if (Values[i].Y < dMinY)
                    dMinY = Values[i].Y;
                if (Values[i].Y > dMaxY)
                    dMaxY = Values[i].Y;
            }
        }

        #endregion
    }
}
