/*
 * Turns raw packets read from the link into typed packet objects. CreateFrom picks a path by the
 * raw packet's runtime type. EVC raw packets are dispatched on their header packet type. ESP3 raw
 * packets are dispatched on their header packet type and, for radio packets, also on the first
 * data byte. Every method is static, so the parameterless instance carries no state.
 */
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets;
using Lorralor.Assemble.Model.Communication.EnOcean.common;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core
{
    public class PacketFactory
    {
        public PacketFactory()
        {
        }

        private static IBasicPacket _CreateFrom(ESP3RawPacket esp3)
        {
            switch (esp3.Header.PacketType)
            {
                case ESP3PacketTypes.RADIO:
                    return CreateRadioPacket(esp3);
                case ESP3PacketTypes.RESPONSE:
                    return new ResponsePacket(esp3);
                case ESP3PacketTypes.EVENT:
                    return new EventPacket(esp3);
                default:
                    // Response and event packets are built directly from the raw packet. Any other
                    // header type becomes an UnknownPacket that is given none of the raw data.
                    return new UnknownPacket();
            }
        }

        private static RadioPacket CreateRadioPacket(ESP3RawPacket esp3)
        {
            // Data[0] selects the radio subtype, so a RADIO packet needs a non-empty Data array.
            // Unlisted values still yield a plain RadioPacket rather than null.
            switch ((EnoceanRadioTypes)esp3.Payload.Data[0])
            {
                case EnoceanRadioTypes.Radio1BS_D5:
                    return new RadioPacket1BS_D5(esp3);
                case EnoceanRadioTypes.RadioRPS_F6:
                    return new RadioPacketRPS_F6(esp3);
                case EnoceanRadioTypes.Radio4BS_A5:
                    return new RadioPacket4BS(esp3);
                case EnoceanRadioTypes.RadioVLD_D2:
                    return new RadioPacketVLD_D2(esp3);
                case EnoceanRadioTypes.RadioUTI_D4:
                    return new UniversalTeachIn(esp3);
                default:
                    return new RadioPacket(esp3);
            }
        }

        private static IBasicPacket _CreateFrom(EVCRawPacket esp3)
        {
            switch (esp3.Header.PacketType)
            {
                // UNKNOWN is handled here, and every other value goes on to CreateEvcPacket, where
                // unmapped types fall through to a generic EVCPacket.
                case EVCPacketTypes.UNKNOWN:
                    return new UnknownPacket();
            }

            return CreateEvcPacket(esp3);
        }

        private static IBasicPacket CreateEvcPacket(EVCRawPacket esp3)
        {
            switch (esp3.Header.PacketType)
            {
                case EVCPacketTypes.EVC_1BS:
                case EVCPacketTypes.EVC_1BS_ALT:
                    return new EVCPacket1BS(esp3);
                case EVCPacketTypes.EVC_4BS:
                case EVCPacketTypes.EVC_4BS_ALT:
                    return new EVCPacket4BS(esp3);
                // The RPS pair builds an EVCPacket1BS, the same class as the 1BS pair.
                // EVC_TEACHEDIN builds the same EVCSmackPacket as EVC_SMACK.
                case EVCPacketTypes.EVC_RPS:
                case EVCPacketTypes.EVC_RPS_ALT:
                    return new EVCPacket1BS(esp3);
                case EVCPacketTypes.EVC_RESPONSE:
                    return new EVCResponsePacket(esp3);
                case EVCPacketTypes.EVC_SMACK:
                    return new EVCSmackPacket(esp3);
                case EVCPacketTypes.EVC_TEACHEDIN:
                    return new EVCSmackPacket(esp3);
                case EVCPacketTypes.EVC_TEACHIN:
                    return new EVCTeachinPacket(esp3);
                case EVCPacketTypes.EVC_VLD:
                    return new EVCPacketVLD_D2(esp3);
                default:
                    break;
            }

            return new EVCPacket(esp3);
        }

        public static IBasicPacket CreateFrom(IRawPacket _rawPacket)
        {
            // The EVC test comes first, so an object matching both types takes the EVC path. Any
            // other type, and a null argument, returns null.
            if ((_rawPacket is EVCRawPacket))
            {
                return _CreateFrom(_rawPacket as EVCRawPacket);
            }
            else if ((_rawPacket is ESP3RawPacket))
            {
                return _CreateFrom(_rawPacket as ESP3RawPacket);
            }
            else
            {
                return null;
            }
        }

    }
}
