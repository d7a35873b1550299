using System;

using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication.EnOcean.common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
    /// <summary>
    /// Environmental Applications. Weather station
    /// EEP description: http://tools.enocean-alliance.org/EEPViewer/view/A5-13-01/html
    /// </summary>
    public class EnvironmentParser_A513 : RadioPacket4BSParser_A5
    {
        public const double MAX_DAWN = 999.0;
        public const double MIN_TEMP = -40.0;
        public const double MAX_TEMP = 80.0;
        public const double MAX_WIND = 70.0;
        public const double MAX_KLX = 150.0;
        public const double MIN_90 = -90;
        public const double MAX_90 = 90.0;
        public const double MAX_GRAD = 359.0;
        public const double MIN_180 = -180.0;
        public const double MAX_180 = 180.0;
        public const int MAX_RADI = 2000;

        /// <summary>
        /// Identifiers are the telegram kinds read from the top four bits of Db0; they differ from
        /// DeviceTypes at the last entry (0x07 here, 0x10 there).
        /// </summary>
        public enum Identifiers : byte
        {
            /// <summary>
            /// Outside temperature, wind speed, dawn sensor, rain detection, day or night
            /// Outputs: Dawn sensor, Temperature, Wind speed, Day/Night, Day/Night, Rain indicator
            /// </summary>
            Weather_01 = 0x01,
            /// <summary>
            /// Illuminance, three channels for orientation and cloud detection
            /// Outputs: Sun west, Sun south,Sun east
            /// </summary>
            SunIntensity_02 = 0x02,
            /// <summary>
            /// This telegram always latches (set) the date information of a weather station
            /// </summary>
            Date_03 = 0x03,
            /// <summary>
            /// This telegram always latches (set) the time information of a weather station
            /// </summary>
            Time_04 = 0x04,
            /// <summary>
            /// Direction of a weather station
            /// Outputs: Sun elevation, Sun azimuth
            /// </summary>
            Direction_05 = 0x05,
            /// <summary>
            /// Geographical position of a weather station
            /// Outputs: Longitude, Latitude
            /// </summary>
            GeoPosition_06 = 0x06,
            /// <summary>
            /// Current sun position
            /// Outputs: Sun azimuth, Sun elevation,Day/NigthNight, Solar radiation
            /// </summary>
            SunPosition_07 = 0x07,
        }

        public enum DeviceTypes : byte
        {
            /// <summary>
            /// Outside temperature, wind speed, dawn sensor, rain detection, day or night
            /// Outputs: Dawn sensor, Temperature, Wind speed, Day/Night, Day/Night, Rain indicator
            /// </summary>
            Weather_01 = 0x01,
            /// <summary>
            /// Illuminance, three channels for orientation and cloud detection
            /// Outputs: Sun west, Sun south,Sun east
            /// </summary>
            SunIntensity_02 = 0x02,
            /// <summary>
            /// This telegram always latches (set) the date information of a weather station
            /// </summary>
            Date_03 = 0x03,
            /// <summary>
            /// This telegram always latches (set) the time information of a weather station
            /// </summary>
            Time_04 = 0x04,
            /// <summary>
            /// Direction of a weather station
            /// Outputs: Sun elevation, Sun azimuth
            /// </summary>
            Direction_05 = 0x05,
            /// <summary>
            /// Geographical position of a weather station
            /// Outputs: Longitude, Latitude
            /// </summary>
            GeoPosition_06 = 0x06,
            /// <summary>
            /// Current sun position
            /// Outputs: Sun azimuth, Sun elevation,Day/NigthNight, Solar radiation
            /// </summary>
            SunPosition_10 = 0x10,
        }

        private DeviceTypes deviceType;
        private PortConnector id;
        private PortConnector dawn;
        private PortConnector temperature;
        private PortConnector windSpeed;
        private PortConnector dayNight;
        private PortConnector labelingRain;
        private PortConnector sunWest;
        private PortConnector sunSouth;
        private PortConnector sunEast;
        private PortConnector sunElevation;
        private PortConnector sunAzimuth;
        private PortConnector longitude;
        private PortConnector latitude;
        private PortConnector solarRadiation;

        /// <summary>
        /// Outputs are assigned by their EnoceanType, not by position, so multi may list them in
        /// any order and any subset. Unmatched outputs are dropped, and a later duplicate type
        /// replaces an earlier one. Every element must be an EnoceanPortConnector or the cast
        /// throws.
        /// </summary>
        public EnvironmentParser_A513(DeviceTypes deviceType, PortConnector id, PortConnector[] multi)
            : base(FunctionTypes.Environment_13)
        {
            this.deviceType = deviceType;
            this.id = id;
            for (int i = 0; i < multi.Length; i++)
            {
                EnoceanPortConnector source = (EnoceanPortConnector)multi[i];
                switch (source.EnoceanType)
                {
                    case EnoceanPortConnectorTypes.Dawn: this.dawn = source; break;
                    case EnoceanPortConnectorTypes.Temperature: this.temperature = source; break;
                    case EnoceanPortConnectorTypes.WindSpeed: this.windSpeed = source; break;
                    case EnoceanPortConnectorTypes.DayNights: this.dayNight = source; break;
                    case EnoceanPortConnectorTypes.Rainings: this.labelingRain = source; break;
                    case EnoceanPortConnectorTypes.SunWest: this.sunWest = source; break;
                    case EnoceanPortConnectorTypes.SunEast: this.sunEast = source; break;
                    case EnoceanPortConnectorTypes.SunSouth: this.sunSouth = source; break;
                    case EnoceanPortConnectorTypes.SunElevation: this.sunElevation = source; break;
                    case EnoceanPortConnectorTypes.SunAzimuth: this.sunAzimuth = source; break;
                    case EnoceanPortConnectorTypes.Longitude: this.longitude = source; break;
                    case EnoceanPortConnectorTypes.Latitude: this.latitude = source; break;
                    case EnoceanPortConnectorTypes.SolarRadiation: this.solarRadiation = source; break;
                    default: break;
                }
            }
        }



        public override byte DeviceType
        {
            get { return (byte)deviceType; }
        }

        /// <summary>
        /// The telegram kind comes from Db0 rather than from the configured device type, so one
        /// parser decodes every kind a station sends. Unknown identifiers, and Date_03 and Time_04,
        /// leave all outputs unchanged.
        /// </summary>
        public override AnswerPacket ParsePacket(IParseData4 radioPacket4BS)
        {
            byte identifier = Bits.Get4pos7(radioPacket4BS.Db0);
            if (Enum.IsDefined(typeof(Identifiers), identifier))
            {
                Identifiers sunParse = (Identifiers)identifier;
                switch (sunParse)
                {
                    case Identifiers.Weather_01:
                        if (dawn != null)
                        {
                            // Each byte 0..255 is mapped linearly onto the output's own Min..Max,
                            // so the output's configuration sets the engineering range.
                            dawn.Value = MathMfc.RangeValue(radioPacket4BS.Db3, dawn.Min, dawn.Max, 0, 255, (int)dawn.DecimalPlaces);
                        }
                        if (temperature != null)
                        {
                            temperature.Value = MathMfc.RangeValue(radioPacket4BS.Db2, temperature.Min, temperature.Max, 0, 255, (int)temperature.DecimalPlaces);
                        }
                        if (windSpeed != null)
                        {
                            windSpeed.Value = MathMfc.RangeValue(radioPacket4BS.Db1, windSpeed.Min, windSpeed.Max, 0, 255, (int)windSpeed.DecimalPlaces);
                        }
                        if (dayNight != null)
                        {
                            // Only bits 2 and 1 of Db0 are flags here; the upper nibble holds the
                            // identifier.
                            dayNight.Value = Bits.IsBitSet(radioPacket4BS.Db0, 2) ? dayNight.Max : dayNight.Min;
                        }
                        if (labelingRain != null)
                        {
                            labelingRain.Value = Bits.IsBitSet(radioPacket4BS.Db0, 1) ? labelingRain.Max : labelingRain.Min;
                        }
                        break;
                    case Identifiers.SunIntensity_02:
                        if (sunWest != null)
                        {
                            sunWest.Value = MathMfc.RangeValue(radioPacket4BS.Db3, sunWest.Min, sunWest.Max, 0, 255, (int)sunWest.DecimalPlaces);
                        }
                        if (sunSouth != null)
                        {
                            sunSouth.Value = MathMfc.RangeValue(radioPacket4BS.Db2, sunSouth.Min, sunSouth.Max, 0, 255, (int)sunSouth.DecimalPlaces);
                        }
                        if (sunEast != null)
                        {
                            sunEast.Value = MathMfc.RangeValue(radioPacket4BS.Db1, sunEast.Min, sunEast.Max, 0, 255, (int)sunEast.DecimalPlaces);
                        }
                        break;
                    case Identifiers.Direction_05:
                        if (sunElevation != null)
                        {
                            // Elevation is the raw byte shifted by the output's Min, so with Min
                            // -90, byte 0 reads -90 and byte 180 reads 90.
                            sunElevation.Value = radioPacket4BS.Db3 + sunElevation.Min;
                        }
                        if (sunAzimuth != null)
                        {
                            // Bit 0 of Db2 is the ninth bit of azimuth, giving 0..511; for example
                            // Db2 bit 0 set with Db1 = 103 gives 359.
                            sunAzimuth.Value = radioPacket4BS.Db1 + (Bits.IsBitSet(radioPacket4BS.Db2, 0) ? 256 : 0);
                        }
                        break;
                    case Identifiers.GeoPosition_06:
                        if (longitude != null)
                        {
                            // Longitude takes 12 bits, the low nibble of Db3 above Db1: a nibble
                            // of 0x0F with Db1 0xFF gives 4095, which maps onto Max.
                            int tmpLon = ((radioPacket4BS.Db3 & 15) * 256) + radioPacket4BS.Db1;
                            longitude.Value = MathMfc.RangeValue(tmpLon, longitude.Min, longitude.Max, 0, 4095, (int)longitude.DecimalPlaces);
                        }
                        if (latitude != null)
                        {
                            // Latitude takes 12 bits, the high nibble of Db3 above Db2, and shares
                            // Db3 with longitude.
                            int tmpLat = (radioPacket4BS.Db3 >> 4) * 256 + radioPacket4BS.Db2;
                            latitude.Value = MathMfc.RangeValue(tmpLat, latitude.Min, latitude.Max, 0, 4095, (int)latitude.DecimalPlaces);
                        }
                        break;
                    case Identifiers.SunPosition_07:
                        // The sunElevation output receives the 7-bit value from Db3 >> 1 in this
                        // telegram. Bit 0 of Db3 is the day/night flag read
                        // below.
                        if (sunElevation != null)
                        {
                            double tmpSunAzimuth = radioPacket4BS.Db3 >> 1;
                            // Values above the output's Max are reported as missing instead of
                            // being clamped.
                            if (tmpSunAzimuth > sunElevation.Max)
                            {
                                sunElevation.Value = (DoubleN)NullReasons.Missing;
                            }
                            else sunElevation.Value = tmpSunAzimuth;
                        }
                        if (dayNight != null)
                        {
                            dayNight.Value = Bits.IsBitSet(radioPacket4BS.Db3, 0) ? dayNight.Max : dayNight.Min;
                        }
                        if (sunAzimuth != null)
                        {
                            double tmpSunElevation = radioPacket4BS.Db2;
                            if (tmpSunElevation > sunAzimuth.Max)
                            {
                                sunAzimuth.Value = (DoubleN)NullReasons.Missing;
                            }
                            else sunAzimuth.Value = tmpSunElevation;
                        }
                        if (solarRadiation != null)
                        {
                            // Radiation is 11 bits: Db1 shifted left by three plus the low three
                            // bits of Db0. For example Db1 = 250 and Db0 low bits 0 give 2000.
                            int tmpSolarRadiation = (radioPacket4BS.Db1 << 3) + (radioPacket4BS.Db0 & 0x7);
                            if (tmpSolarRadiation > solarRadiation.Max)
                            {
                                solarRadiation.Value = (DoubleN)NullReasons.Missing;
                            }
                            else solarRadiation.Value = tmpSolarRadiation;
                        }
                        break;
                    default: break;
                }
            }

            return null;
        }

    }
}
