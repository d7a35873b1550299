/*
 * Decodes and encodes an EVC reply whose payload carries a return code, a sender ID, an
 * optional-data state and a packet type. ParseData either treats a two-byte data length as an
 * error reply or reads fixed offsets through the Set* helpers. Those helpers replace any byte that
 * the matching enum lacks with a fallback value instead of failing. FillData writes the same
 * offsets back, so a parsed packet can be filled again in the same layout.
 */
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using System;
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    public class EVCResponsePacket : EVCBasicPacket
    {
        /// <summary>
        /// Values have gaps, and SetReturnCode stores any byte not listed here as Unknown, so bytes
        /// such as 87 or 100 read back as Unknown.
        /// </summary>
        public enum ReturnCodes : byte
        {
            Unknown = 0,
            OK = 88,
            Error = 255,
            Broadcasted = 89,
            ErrorCrc = 254,
            ErrorMsg = 253
        }

        private EVCResponsePacket.ReturnCodes returnCode;

        /// <summary>
        /// Benoetigt takes the value 1 by position and 2 is not defined, so SetOptionalDataState
        /// turns a state byte of 2 into NichtVerfuegbar.
        /// </summary>
        public enum OptionalDataState : byte
        {
            NichtVerfuegbar = 0,
            Benoetigt,
            Verfuegbar = 3
        }

        private EVCResponsePacket.OptionalDataState optionalDataState;

        /// <summary>
        /// Holds the packet type named in payload byte 6; bytes outside EVCPacketTypes become
        /// UNKNOWN.
        /// </summary>
        private EVCPacketTypes optDataPkg;

        private EnoceanId senderId;

        public EVCResponsePacket(EVCRawPacket rawPacket) : base(rawPacket)
        {
        }

        public EnoceanId SenderId
        {
            get
            {
                return this.senderId;
            }
            set
            {
                this.senderId = value;
            }
        }

        private void SetReturnCode(byte c)
        {
            if (Enum.IsDefined(typeof(EVCResponsePacket.ReturnCodes), c))
            {
                this.returnCode = (EVCResponsePacket.ReturnCodes)c;
                return;
            }
            this.returnCode = EVCResponsePacket.ReturnCodes.Unknown;
        }

        private void SetOptionalDataState(byte c)
        {
            if (Enum.IsDefined(typeof(EVCResponsePacket.OptionalDataState), c))
            {
                this.optionalDataState = (EVCResponsePacket.OptionalDataState)c;
                return;
            }
            this.optionalDataState = EVCResponsePacket.OptionalDataState.NichtVerfuegbar;
        }

        private void SetOptDataPkg(byte c)
        {
            if (Enum.IsDefined(typeof(EVCPacketTypes), c))
            {
                this.optDataPkg = (EVCPacketTypes)c;
                return;
            }
            this.optDataPkg = EVCPacketTypes.UNKNOWN;
        }

        public virtual EVCResponsePacket.ReturnCodes ReturnCode
        {
            get
            {
                return this.returnCode;
            }
        }

        /// <summary>
        /// Writes into the existing payload array without allocating, so the array must already
        /// hold at least 9 bytes. The code goes at 0 and the sender ID starts at 1, taking four
        /// bytes because the next field sits at 5. The state goes at 5, the packet type at 6, and
        /// zeros at 7 and 8.
        /// </summary>
        protected internal override void FillData()
        {
            this.Payload.Data[0] = (byte)this.ReturnCode;
            this.SenderId.ToBytes().CopyTo(this.Payload.Data, 1);
            this.Payload.Data[5] = (byte)this.optionalDataState;
            this.Payload.Data[6] = (byte)this.optDataPkg;
            this.Payload.Data[7] = 0;
            this.Payload.Data[8] = 0;
        }

        /// <summary>
        /// Offsets mirror FillData; bytes 7 and 8 are not read back.
        /// </summary>
        protected internal override void ParseData()
        {
            // A data length of 2 marks an error reply. The sender, state and packet type are reset
            // so that no values from an earlier parse remain, and only the return code tells which
            // error occurred.
            if (this.Header.DataLength == 2)
            {
                // ErrorCrc is chosen only when the first eight payload bytes equal this fixed byte
                // sequence; any other content gives ErrorMsg.
                if (this.Payload.Data[0] == 114 && this.Payload.Data[1] == 114 && this.Payload.Data[2] == 111 && this.Payload.Data[3] == 114 && this.Payload.Data[4] == 32 && this.Payload.Data[5] == 67 && this.Payload.Data[6] == 82 && this.Payload.Data[7] == 67)
                {
                    this.returnCode = EVCResponsePacket.ReturnCodes.ErrorCrc;
                }
                else
                {
                    this.returnCode = EVCResponsePacket.ReturnCodes.ErrorMsg;
                }
                this.SenderId = EnoceanId.Empty;
                this.optionalDataState = EVCResponsePacket.OptionalDataState.NichtVerfuegbar;
                this.optDataPkg = EVCPacketTypes.UNKNOWN;
                return;
            }
            // Normal reply: each byte is checked against its enum, so an unknown return code or
            // state never throws but is stored as Unknown or NichtVerfuegbar.
            this.SetReturnCode(this.Payload.Data[0]);
            this.SenderId = EnoceanId.FromByteArray(this.Payload.Data, 1);
            this.SetOptionalDataState(this.Payload.Data[5]);
            this.SetOptDataPkg(this.Payload.Data[6]);
        }

        public override string ToString()
        {
            return base.GetType().Name + ce.zs(1204829701) + this.returnCode.ToString() + ce.zs(1204829738) + this.SenderId.ToString() + ce.zs(1204830169) + this.optionalDataState.ToString() + ce.zs(1204830152) + this.optDataPkg.ToString() + ce.zs(1204826401);
        }
    }
}
