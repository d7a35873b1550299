using System.Linq;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.EnOcean.common;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
    /// <summary>
    /// Turns A5-02 temperature telegrams into a single temperature port value, chosen by the device
    /// type.
    /// </summary>
    public class TemperatureParser_A502 : RadioPacket4BSParser_A5
    {
        #region DeviceTypes enum

        public enum DeviceTypes : byte
        {
            /// <summary>
            /// Bereich: -40°C … 0°C
            /// </summary>
            Range_M40_0_01 = 0x01,
            /// <summary>
            /// Bereich: -30°C … +10°C
            /// </summary>
            Range_M30_10_02 = 0x02,
            /// <summary>
            /// Bereich: -20°C … +20°C
            /// </summary>
            Range_M20_20_03 = 0x03,
            /// <summary>
            /// Bereich: -10°C … +30°C
            /// </summary>
            Range_M10_30_04 = 0x04,
            /// <summary>
            /// Bereich: 0°C … +40°C
            /// </summary>
            Range_0_40_05 = 0x05,
            /// <summary>
            /// Bereich: +10°C … +50°C
            /// </summary>
            Range_10_50_06 = 0x06,
            /// <summary>
            /// Bereich: +20°C … +60°C
            /// </summary>
            Range_20_60_07 = 0x07,
            /// <summary>
            /// Bereich: +30°C … +70°C
            /// </summary>
            Range_30_70_08 = 0x08,
            /// <summary>
            /// Bereich: +40°C … +80°C
            /// </summary>
            Range_40_80_09 = 0x09,
            /// <summary>
            /// Bereich: +50°C … +90°C
            /// </summary>
            Range_50_90_0A = 0x0A,
            /// <summary>
            /// Bereich: +60°C … +100°C
            /// </summary>
            Range_60_100_0B = 0x0B,
            /// <summary>
            /// Bereich: -60°C … +20°C
            /// </summary>
            Range_M60_20_10 = 0x10,
            /// <summary>
            /// Bereich: -50°C … +30°C
            /// </summary>
            Range_M50_30_11 = 0x11,
            /// <summary>
            /// Bereich: -40°C … +40°C
            /// </summary>
            Range_M40_40_12 = 0x12,
            /// <summary>
            /// Bereich: -30°C … +50°C
            /// </summary>
            Range_M30_50_13 = 0x13,
            /// <summary>
            /// Bereich: -20°C … +60°C
            /// </summary>
            Range_M20_60_14 = 0x14,
            /// <summary>
            /// Bereich: -10°C … +70°C
            /// </summary>
            Range_M10_70_15 = 0x15,
            /// <summary>
            /// Bereich: 0°C … +80°C
            /// </summary>
            Range_0_80_16 = 0x16,
            /// <summary>
            /// Bereich: +10°C … +90°C
            /// </summary>
            Range_10_90_17 = 0x17,
            /// <summary>
            /// Bereich: +20°C … +100°C
            /// </summary>
            Range_20_100_18 = 0x18,
            /// <summary>
            /// Bereich: +30°C … +110°C
            /// </summary>
            Range_30_110_19 = 0x19,
            /// <summary>
            /// Bereich: +40°C … +120°C
            /// </summary>
            Range_40_120_1A = 0x1A,
            /// <summary>
            /// Bereich: +50°C … +130°C
            /// </summary>
            Range_50_130_1B = 0x1B,
            /// <summary>
            /// Bereich: -10°C bis 41°C (10Bit Auflösung)
            /// </summary>
            Range_M10_41_20 = 0x20,
            /// <summary>
            /// Bereich: -40°C bis 62°C (10Bit Auflösung)
            /// </summary>
            Range_M40_62_30 = 0x30
        }

        #endregion

        private DeviceTypes deviceType;

        private PortConnector temperature;
        public TemperatureParser_A502(DeviceTypes deviceType, PortConnector temperature)
            : base(RadioPacket4BSParser_A5.FunctionTypes.Temperature_02)
        {
            this.temperature = temperature;
            this.deviceType = deviceType;
        }

        public override byte DeviceType
        {
            get { return (byte)this.deviceType; }
        }
        public override common.AnswerPacket ParsePacket(IParseData4 packet)
        {
            switch (deviceType)
            {
                case DeviceTypes.Range_M10_41_20:
                case DeviceTypes.Range_M40_62_30:
                    // Max and Min are passed in reverse order, so a larger raw value yields a
                    // lower temperature; the 10-bit value joins the low two bits of Db2 with Db1.
                    this.temperature.Value = MathMfc.RangeValue(packet.Db1 + (packet.Db2 & 0x3) * 256, temperature.Max, temperature.Min, 0, SCALE_10BIT, (int)this.temperature.DecimalPlaces);
                    break;
                // Every 8-bit range type lands here; only Db1 is used and it is scaled over 0..255
                // with the same inverted order.
                default:
                    // With a -40..0 port, raw 0 gives 0 °C and raw 255 gives -40 °C.
                    this.temperature.Value = MathMfc.RangeValue(packet.Db1, temperature.Max, temperature.Min, 0, 255, (int)this.temperature.DecimalPlaces);
                    break;
            }
            return null;
        }

    }
}
