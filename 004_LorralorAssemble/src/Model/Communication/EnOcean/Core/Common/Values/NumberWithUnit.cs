/*
 * Pairs a double reading with an EnoceanPortConnectorUnits unit, and the display text is the
 * number followed by the unit name taken from UnitNames.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Common.Values
{
    using System;
    using Lorralor.Assemble.Model.Ports.Extensions;

    public class NumberWithUnit : Value
    {
        /// <summary>
        /// DisplayValue indexes this array by (Byte)unit, so its order must follow the numeric
        /// values of those enum members, and a unit whose value is 7 or higher throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static string[] UnitNames = 
		{
			EnoceanPortConnectorUnits.No2.ToString(),
			EnoceanPortConnectorUnits.Percent.ToString(),
			EnoceanPortConnectorUnits.Volume.ToString(),
			EnoceanPortConnectorUnits.Speed.ToString(),
			EnoceanPortConnectorUnits.Light.ToString(),
			EnoceanPortConnectorUnits.Voltage.ToString(),
			EnoceanPortConnectorUnits.Current.ToString()
		};
		/// <summary>
		/// The current <see cref="Unit"/>.
		/// </summary>
		private EnoceanPortConnectorUnits unit;
		/// <summary>
		/// The current <see cref="Number"/>.
		/// </summary>
		private double number;

		public NumberWithUnit(EnoceanPortConnectorUnits unit, double value)
		{
			this.unit = unit;
            this.number = value;
		}
		/// <summary>
		/// Number
		/// </summary>
		public double Number
		{
			get
			{
				return number;
			}
		}
		/// <summary>
		/// Unit
		/// </summary>
		public EnoceanPortConnectorUnits Unit
		{
			get
			{
				return unit;
			}
		}
		/// <summary>
		/// Boxed value.
		/// </summary>
		public Object Value
		{
			get
			{
				// Only the number is boxed; the unit is left out of Value.
				return number;
			}
		}

        public String DisplayValue
        {
            get
            {
                // For example, 21.5 with the unit at index 1 gives "21.5 Percent"; the number uses
                // the current culture, so the decimal separator can differ.
                return number.ToString() + " " + UnitNames[(Byte)unit];
            }
        }
        public override String ToString()
        {
            return DisplayValue;
        }
    }
}
