/*
 * Static lookups turn a TemperaturePortType into a configuration code, a resolution factor and an
 * upper reading limit, and judge whether a reading is usable for that type. CheckSensorValueByType
 * calls GetMaxValueForType, so the two must cover the same types. A type missing from a switch
 * falls through to a default of 0, or ConfigError in the check. No state is kept between calls.
 */
using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Torvonix;

namespace Lorralor.Assemble.Model.Communication.Oblerio
{
	/// <summary>
	/// Oblerio IO-Helper class
	/// </summary>
	public class OblerioRTDHelper
	{
		/// <summary>
		/// Get Config From a given port type
		/// </summary>
		/// <param name="type">Port Type</param>
		public static int GetConfigNumberForType(TemperaturePortType type)
		{
			// Codes 0 through 10 are each given to one type; an unlisted type also gets 0, the
			// same code as Pt100.
			switch (type)
			{
				case TemperaturePortType.Pt100:
					return 0;
				case TemperaturePortType.Ni100:
					return 1;
				case TemperaturePortType.Pt1000T200850:
					return 2;
				case TemperaturePortType.Pt500:
					return 3;
				case TemperaturePortType.Pt200:
					return 4;
				case TemperaturePortType.Ni1000T60250:
					return 5;
				case TemperaturePortType.Ni120:
					return 6;
				case TemperaturePortType.Ni1000T60250LS:
					return 7;
				case TemperaturePortType.Ni1000T50150:
					return 8;
				case TemperaturePortType.Ni1000T50150LS:
					return 9;
				case TemperaturePortType.PT1000:
					return 10;
			}

			return 0;
		}
		/// <summary>
		/// Gets the resolution by port type
		/// </summary>
		/// <param name="type">The port type.</param>
		/// <returns>Resolution value</returns>
		public static int GetResolutionByType(TemperaturePortType type)
		{
			// Types fall into two groups, 10 or 100. The 100 group is the same three types that
			// GetMaxValueForType limits at 15000.
			switch (type)
			{
				case TemperaturePortType.Pt100:
				case TemperaturePortType.Pt1000T200850:
				case TemperaturePortType.Pt500:
				case TemperaturePortType.Pt200:
				case TemperaturePortType.Ni100:
				case TemperaturePortType.Ni1000T60250:
				case TemperaturePortType.Ni120:
				case TemperaturePortType.Ni1000T60250LS:
					return 10;

				case TemperaturePortType.PT1000:
				case TemperaturePortType.Ni1000T50150:
				case TemperaturePortType.Ni1000T50150LS:
					return 100;
			}
			return 0;
		}
		/// <summary>
		/// Checks the sensor value by type.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="value">The value.</param>
		public static NullReasons CheckSensorValueByType(TemperaturePortType type, DoubleN value)
		{
			switch (type)
			{
				case TemperaturePortType.Ni120:
				case TemperaturePortType.Ni1000T50150:
				case TemperaturePortType.Ni1000T60250:
				case TemperaturePortType.Ni1000T50150LS:
				case TemperaturePortType.Ni1000T60250LS:
				case TemperaturePortType.Ni100:
				case TemperaturePortType.Pt200:
				case TemperaturePortType.Pt500:
				case TemperaturePortType.Pt100:
				case TemperaturePortType.Pt1000T200850:
				case TemperaturePortType.PT1000:
					// A missing reading passes on its own null reason unchanged instead of a new
					// one.
					if (!value.HasValue)
					{
						return value.NullReason;
					}
					else if (value.Value >= GetMaxValueForType(type) || value == 15000)
					{
						// Reached when the reading meets or exceeds the type's limit, or equals
						// 15000 for any type. For Pt100 the limit is 8500, so 8500 lands here
						// while 8499.9 returns HasValue.
						return NullReasons.NoInputSensor;
					}
					else
					{
						return NullReasons.HasValue;
					}
			}

			// Types outside the list are reported as a configuration error, whatever the value.
			return NullReasons.ConfigError;
		}
		/// <summary>
		/// Gets the maximum value for type.
		/// </summary>
		/// <param name="type">The type.</param>
		public static double GetMaxValueForType(TemperaturePortType type)
		{
			// Unlisted types get 0. CheckSensorValueByType never asks for them, since it returns
			// ConfigError before this lookup.
			switch (type)
			{
				case TemperaturePortType.PT1000:
				case TemperaturePortType.Ni1000T50150:
				case TemperaturePortType.Ni1000T50150LS:
					return 15000;
				case TemperaturePortType.Ni1000T60250:
				case TemperaturePortType.Ni1000T60250LS:
				case TemperaturePortType.Ni100:
					return 2500;
				case TemperaturePortType.Ni120:
					return 2600;
				case TemperaturePortType.Pt200:
				case TemperaturePortType.Pt500:
				case TemperaturePortType.Pt100:
				case TemperaturePortType.Pt1000T200850:
					return 8500;
			}
			return 0;
		}
	}
}
