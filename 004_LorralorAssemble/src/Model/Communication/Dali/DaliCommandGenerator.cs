/*
 * Builds DALI frames and converts between percentages, DALI levels and port addresses, keeping no
 * state of its own. Create puts the protocol marker in DaliHigh. It packs a selector bit, six
 * address bits and an address-type bit into DaliMid, and puts a level, command number or offset
 * command into DaliLow. The two private predicates decide the two flag bits. The address helpers
 * translate port numbering to bus addresses by fixed offsets.
 */
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Oblerio;
using System;
using Lorralor.Assemble.Model.Common;

namespace Lorralor.Assemble.Model.Communication.Dali
{
    public static class DaliCommandGenerator
    {
        /// <summary>
        /// Maps a percentage onto a logarithmic level, log10(percent × 10) × 84.33 + 1, truncated
        /// by the byte cast: 50 gives 2.699 × 84.33 + 1 ≈ 228.6 → 228, and 1 gives 85.33 → 85.
        /// </summary>
        public static byte GetDaliValue(byte valuePercent)
        {
            double floatvalue = System.Math.Log10((double)valuePercent * 10) * 84.33333333333333d + 1d;
            return (byte)floatvalue;
        }

        /// <summary>
        /// Uses the exponential form 10^(level / 84.33) / 10, truncated, so 254 gives about 102.8 →
        /// 102 and 85 gives about 1.02 → 1.
        /// </summary>
        public static byte GetPercentageValue(byte valueDali)
        {
            double floatvalue = System.Math.Pow(10, (double)valueDali / 84.33333333333333d) / 10d;
            return (byte)floatvalue; ;
        }

        public static DaliCommand Create(DaliProtocolTypes protocol, DaliCommandNumber commandType, DaliPortType type, byte address)
        {
            return Create(protocol, commandType, type, address, 0);
        }

        /// <summary>
        /// Reads the port's ConfigType as a DaliPortType. Broadcast ports always get 0xFF;
        /// individual and actor ports subtract 2, groups 66 and scenes 82, so group port 70 becomes
        /// 4 and scene port 85 becomes 3. Any other type returns the address unchanged.
        /// </summary>
        public static byte GetDaliAdressFromMAdress(BasicPortBaseMfc port, byte address)
        {
            switch ((DaliPortType)port.ConfigType)
            {
                case DaliPortType.Broadcast:
                    address = 0xff;
                    break;
                case DaliPortType.Individual:
                case DaliPortType.Actor:
                    address = (byte)(address - (byte)2);
                    break;
                case DaliPortType.Group:
                    address = (byte)((byte)(address - (byte)66));
                    break;
                case DaliPortType.Scene:

                    address = (byte)((byte)(address - (byte)82));
                    break;
            }
            return address;
        }

        public static byte GetMAdressFromDaliActorAdress(byte address)
        {
            // Undoes only the actor offset of GetDaliAdressFromMAdress, so bus address 4 maps back
            // to 6.
            return (byte)((byte)(address + (byte)2));

        }

        public static DaliCommand Create(DaliProtocolTypes protocol, DaliCommandNumber commandType, DaliPortType type, byte address, byte valuePercent)
        {
            DaliCommand command = new DaliCommand();
            command.ProtocolType = protocol;
            if (protocol == DaliProtocolTypes.eDALI25Bit)
            {
                command.DaliHigh = 0x04;
            }
            else
            {
                command.DaliHigh = 0x00;
            }
            // DaliMid starts at zero on a new command, so only the bits set here appear: bit 0 is
            // the selector from IsCommand2BitSet and bit 7 the address-type flag.
            command.DaliMid = Bits.SetBit(command.DaliMid, 0, IsCommand2BitSet(commandType));
            command.DaliMid = Bits.SetBit(command.DaliMid, 7, IsAddressTypeSet(type));
            // Copies address bits 0–5 into DaliMid bits 1–6, dropping address bits 6 and 7; an
            // individual Off to address 5 gives 0b00001011 = 0x0B.
            for (int bit = 0; bit < 6; bit++)
            {
                bool setbit = Bits.IsBitSet(address, bit);
                command.DaliMid = Bits.SetBit(command.DaliMid, bit + 1, setbit);
            }
            byte daliValue = GetDaliValue(valuePercent);
            switch (commandType)
            {
                case DaliCommandNumber.DirectArcPower:
                    command.DaliLow = daliValue;
                    break;
                case DaliCommandNumber.Off:
                case DaliCommandNumber.Up:
                case DaliCommandNumber.Down:
                case DaliCommandNumber.StepUp:
                case DaliCommandNumber.StepDown:
                case DaliCommandNumber.RecallMaxLevel:
                case DaliCommandNumber.StepDownAndOff:
                case DaliCommandNumber.OnAndStepUp:
                case DaliCommandNumber.QueryStatus:
                case DaliCommandNumber.QueryLampFailure:
                case DaliCommandNumber.QueryActualLevel:
                    command.DaliLow = (byte)commandType;
                    break;
                case DaliCommandNumber.AddToGroup0:
                case DaliCommandNumber.RemoveFromGroup0:
                    // The percentage parameter is added to the command number as an offset, so an
                    // operand of 3 adds 3 to the command byte.
                    command.DaliLow = (byte)((byte)commandType + valuePercent);
                    break;
                case DaliCommandNumber.GoToScene0:
                    // Overwrites all of DaliMid with 0xFF, discarding the address and flag bits
                    // set above, and carries the address as an offset in DaliLow.
                    command.DaliMid = 0xff;
                    command.DaliLow = (byte)((byte)commandType + address);
                    break;
                default:
                    command.DaliLow = (byte)commandType;
                    break;
            }
            return command;
        }


        /// <summary>
        /// True for broadcast, group and scene ports, stored by Create in DaliMid bit 7;
        /// individual, actor and unknown types give false.
        /// </summary>
        private static bool IsAddressTypeSet(DaliPortType c)
        {
            switch (c)
            {
                case DaliPortType.Broadcast:
                case DaliPortType.Group:
                case DaliPortType.Scene:
                    return true;
                case DaliPortType.Actor:
                    return false;
                case DaliPortType.Individual:
                    return false;
                default:
                    return false;
            }

        }

        /// <summary>
        /// Only DirectArcPower returns false; every other command, listed or not, sets DaliMid bit
        /// 0.
        /// </summary>
        private static bool IsCommand2BitSet(DaliCommandNumber c)
        {
            switch (c)
            {
                case DaliCommandNumber.DirectArcPower:
                    return false;
                case DaliCommandNumber.Off:
                case DaliCommandNumber.RecallMaxLevel:
                case DaliCommandNumber.QueryActualLevel:
                    return true;
                default:
                    return true;
            }


        }

    }
}
