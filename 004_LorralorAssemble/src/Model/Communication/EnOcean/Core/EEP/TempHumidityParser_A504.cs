/*
 * Decodes 4BS sensor telegrams into port values for three device variants chosen at construction.
 * The constructor keeps the humidity port and one or two ports from multiOutputs. ParsePacket then
 * switches on the stored variant. It scales raw data bytes through MathMfc.RangeValue against each
 * port's Min, Max and DecimalPlaces, and writes the results straight into the ports.
 */
using System.Linq;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets;
using Lorralor.Assemble.Model.Communication.EnOcean.common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
    public class TempHumidityParser_A504 : RadioPacket4BSParser_A5
    {
        #region DeviceTypes enum

        public enum DeviceTypes : byte
        {
            /// <summary>
            /// Bereich: 0°C bis +40°C; Rel. Luftfeuchte: 0% bis 100%
            /// </summary>
            Range_0_40_01 = 0x01,
            /// <summary>
            /// Bereich: -20°C bis +60°C; Rel. Luftfeuchte: 0% bis 100%
            /// </summary>
            Range_M20_60_02 = 0x02,
            /// <summary>
            /// Bereich: -20°C bis +60°C; Rel. Luftfeuchte: 0% bis 100% (mit optionalem Kanal Speicher)
            /// </summary>
            Range_M20_60_10BIT_03 = 0x03
        }

        #endregion

        private DeviceTypes deviceType;

        private PortConnector humidity;
        private PortConnector multiOutput;
        private PortConnector kanalSpeicher;
        public const double TEMP1_SCALE_MAX = 40.0;
        public const double TEMP2_SCALE_MIN = -20.0;
        public const double TEMP2_SCALE_MAX = 60.0;

        public TempHumidityParser_A504(DeviceTypes deviceType, PortConnector humidity, PortConnector[] multiOutputs)
            : base(RadioPacket4BSParser_A5.FunctionTypes.TempHumid_04)
        {
            this.humidity = humidity;
            // multiOutputs must hold at least one entry, and two for Range_M20_60_10BIT_03.
            // kanalSpeicher stays null for the other variants, which never read it.
            this.multiOutput = multiOutputs[0];
            this.deviceType = deviceType;
            if (deviceType == DeviceTypes.Range_M20_60_10BIT_03)
                this.kanalSpeicher = multiOutputs[1];
        }

        public override byte DeviceType
        {
            get { return (byte)this.deviceType; }
        }

        public override common.AnswerPacket ParsePacket(IParseData4 packet)
        {
            switch (this.deviceType)
            {
                case DeviceTypes.Range_0_40_01:
                case DeviceTypes.Range_M20_60_02:
                    // Variants 01 and 02 publish Db1 only when bit 1 of Db0 is set. Otherwise the
                    // port is set to DoubleN.Null rather than keeping an old reading.
                    if (Bits.IsBitSet(packet.Db0, 1))
                        this.multiOutput.Value = MathMfc.RangeValue(packet.Db1, multiOutput.Min, multiOutput.Max, 0, 250, (int)this.multiOutput.DecimalPlaces);
                    else
                        this.multiOutput.Value = DoubleN.Null;
                    // Humidity is scaled over the raw span 0..250 here, but over 0..255 from Db3
                    // for variant 03.
                    this.humidity.Value = MathMfc.RangeValue(packet.Db2, humidity.Min, humidity.Max, 0, 250, (int)humidity.DecimalPlaces);
                    break;

                case DeviceTypes.Range_M20_60_10BIT_03:
                    this.humidity.Value = MathMfc.RangeValue(packet.Db3, humidity.Min, humidity.Max, 0, 255, (int)humidity.DecimalPlaces);
                    // Db1 is the low byte and the two low bits of Db2 add 256 or more: Db1 = 52
                    // and Db2 = 6 give 52 + (6 & 3) * 256 = 564, which is scaled over
                    // 0..SCALE_10BIT.
                    this.multiOutput.Value = MathMfc.RangeValue(packet.Db1 + (packet.Db2 & 0x3) * 256, multiOutput.Min, multiOutput.Max, 0, SCALE_10BIT, (int)multiOutput.DecimalPlaces);
                    // Bit 0 of Db0 sets kanalSpeicher to its Max when set and to its Min when
                    // clear.
                    this.kanalSpeicher.Value = Bits.IsBitSet(packet.Db0, 0) ? this.kanalSpeicher.Max : this.kanalSpeicher.Min;
                    break;
            }
            // The result is always null, so callers see decoded values only through the ports.
            return null;
        }

    }
}
