/*
 * Base class for F6 repeated-switch parsers. The IParseBase overload hands any IParseData0 packet
 * straight to the subclass's typed ParsePacket, with no IsData check of the kind the A5 and D5
 * bases make, and returns null for other packet kinds.
 */
using Lorralor.Assemble.Model.Communication.EnOcean.common;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
    public abstract class RadioPacketRPSParser_F6 : EEPParser
    {
        public enum FunctionTypes : byte
        {
            Rocker2_02 = 0x02,
            Rocker4_03 = 0x03,
            KeyCard_04 = 0x04,
            Leakage_05 = 0x05,
            WindowHandle_10 = 0x10
        }

        FunctionTypes functionType;

        public abstract AnswerPacket ParsePacket(IParseData0 packet);

        public RadioPacketRPSParser_F6(FunctionTypes functionType) : base(EnoceanRadioTypes.RadioRPS_F6)
        {
            this.functionType = functionType;
        }

        /// <summary>
        /// Yields the byte code passed to the constructor; e.g. Leakage_05 gives 0x05.
        /// </summary>
        public override byte FunctionType => (byte)functionType;

        public override AnswerPacket ParsePacket(IParseBase packet)
        {
            if (packet is IParseData0)
            {
                IParseData0 parse0 = (IParseData0)packet;
                return ParsePacket(parse0);
            }
            return null;
        }
    }
}
