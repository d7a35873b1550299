/*
 * Base class for D2 variable-length telegram parsers. IParseDataVLD packets go to the subclass's
 * typed ParsePacket without a data check. Any other packet is logged with its radio type and
 * sender id before null is returned.
 */
using Lorralor.Assemble.Model.Communication.EnOcean.common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{

    public abstract class RadioPacketVLDParser_D2 : EEPParser
    {
        /// <summary>
        /// Each value is the function byte code reported by FunctionType; e.g. StandardValve_A0
        /// yields 0xA0.
        /// </summary>
        public enum FunctionTypes : byte
        {
            RoomControlPanel_00 = 0x00,
            SwitchDimmer_01 = 0x01,
            TempIllOccSmoke_02 = 0x02,
            LightBlindControl_03 = 0x03,
            Co2HumTempDayAuto_04 = 0x04,
            RoomTempFanStatus_10 = 0x10,
            RoomOperatingPanel_11 = 0x11,
            FanControl_20 = 0x20,
            FloorHeatingMeter_30 = 0x30,
            MeterReadingGateway_31 = 0x31,
            StandardValve_A0 = 0xA0
        }

        FunctionTypes functionType;

        public abstract AnswerPacket ParsePacket(IParseDataVLD packet);

        public RadioPacketVLDParser_D2(FunctionTypes functionType) : base(EnoceanRadioTypes.RadioVLD_D2)
        {
            this.functionType = functionType;
        }

        public override byte FunctionType => (byte)functionType;

        public override AnswerPacket ParsePacket(IParseBase packet)
        {
            if (packet is IParseDataVLD)
            {
                IParseDataVLD vldParse = (IParseDataVLD)packet;
                return ParsePacket(vldParse);
            }
            // Reads packet.RadioType and packet.SenderId, so a null packet throws here instead of
            // returning null.
            LogMfc.Debug("Unsupported " + packet.RadioType.ToString()+" from " + packet.SenderId.ToString());
            return null;
        }
    }
}
