/*
 * Enumerations for EnOcean connection kinds, teach-in progress, button, contact and on/off states,
 * and the ESP3 and EVC packet type codes.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean
{
    public enum ConnectionTypes
    {
        ESP3 = 0,
        EVC = 1,
    }

    public enum TeachInStates
    {
        None = 0,
        Active = 1,
        Success = 2,
        Failure = 3,
        SuccessButDifferentType = 4,
    }
}

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Common.Values
{
    public enum ButtonState
    {
        PRESSED = 0,
        RELEASED = 1,
    }

    public enum ContactState
    {
        OPEN = 0,
        CLOSED = 1,
    }

    /// <summary>
    /// ON is 0 and OFF is 1, so a raw byte must be compared against these members rather than
    /// treated as a bool.
    /// </summary>
    public enum OnOffState : byte
    {
        ON = 0,
        OFF = 1,
    }
}

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    /// <summary>
    /// Codes 8 and 9 have no member.
    /// </summary>
    public enum ESP3PacketTypes : byte
    {
        UNKNOWN = 0,
        RADIO = 1,
        RESPONSE = 2,
        RADIO_SUB_TEL = 3,
        EVENT = 4,
        COMMON_COMMAND = 5,
        SMART_ACK_COMMAND = 6,
        REMOTE_MANAGE = 7,
        RADIO_ADVANCED = 10,
    }

    /// <summary>
    /// Several codes share a value: EVC_4BS_ALT and EVC_TEACH07 are both 7. ToString on 7 may
    /// therefore give either name, and a switch cannot use both as case labels.
    /// </summary>
    public enum EVCPacketTypes : byte
    {
        UNKNOWN = 0,
        EVC_RESPONSE = 107,
        EVC_SMACK = 108,
        EVC_RPS = 246,
        EVC_RPS_ALT = 5,
        EVC_1BS = 213,
        EVC_1BS_ALT = 6,
        EVC_4BS = 165,
        EVC_4BS_ALT = 7,
        EVC_MSC = 209,
        EVC_VLD = 210,
        EVC_TEACHEDIN = 15,
        EVC_TEACHIN = 255,
        EVC_TEACH07 = 7,
        EVC_UTI = 212,
    }
}

namespace Lorralor.Assemble.Model.Communication.EnOcean.Packet
{
}

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Utils.Hardware
{
}

namespace Lorralor.Assemble.Model.Communication.EnOcean.EEP
{
}

namespace Lorralor.Assemble.Model.Drawing
{
}

namespace Lorralor.Assemble.Model.Ports.Values
{
}

namespace Lorralor.Assemble.Model.Extensions
{
}
