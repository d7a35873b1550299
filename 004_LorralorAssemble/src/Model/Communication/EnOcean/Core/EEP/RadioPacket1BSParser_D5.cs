/*
 * Base class for D5 one-byte telegram parsers. The IParseBase overload forwards only IParseData1
 * packets whose IsData flag is set to the subclass's typed ParsePacket, and returns null for
 * everything else. FunctionType reports the function code given to the constructor.
 */
using Lorralor.Assemble.Model.Communication.EnOcean.common;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
    public abstract class RadioPacket1BSParser_D5 : EEPParser
    {
        public enum FunctionTypes : byte
        {
            ContactSwitch_00 = 0x00
        }

        FunctionTypes functionType;

        public abstract AnswerPacket ParsePacket(IParseData1 packet);

        public RadioPacket1BSParser_D5(FunctionTypes functionType) : base(EnoceanRadioTypes.Radio1BS_D5)
        {
            this.functionType = functionType;
        }

        public override byte FunctionType => (byte)functionType;

        public override AnswerPacket ParsePacket(IParseBase packet)
        {
            if (packet is IParseData1)
            {
                IParseData1 parse4 = (IParseData1)packet;
                if (parse4.IsData)
                {
                    return ParsePacket(parse4);
                }
            }
            return null;
        }
    }
}
