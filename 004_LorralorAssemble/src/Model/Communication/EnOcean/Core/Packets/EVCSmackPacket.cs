/*
 * Decodes and encodes an EVC smack reply holding a packet type, a filter channel, a sender ID, a
 * state and the header argument. ParseData reads one of two payload layouts, chosen by the header
 * packet type. Values are stored through private setters, so outside code can only read them.
 * FillData writes back only the layout used for types other than 15.
 */
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using System;
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    public class EVCSmackPacket : EVCBasicPacket
    {
        /// <summary>
        /// Ja and Nein take 0 and 1. New is also assigned directly when a type 15 packet is parsed,
        /// and any other byte not listed becomes Unknown.
        /// </summary>
        public enum SmackStates : byte
        {
            Ja,
            Nein,
            New = 241,
            Unknown = 255
        }

        private EVCSmackPacket.SmackStates smackState;

        private EVCPacketTypes orgSent;

        private EnoceanId senderId;

        private byte filterChannel;

        private byte arg;

        public EVCSmackPacket(EVCRawPacket rawPacket) : base(rawPacket)
        {
        }

        public EVCPacketTypes OrgSent
        {
            get
            {
                return this.orgSent;
            }
        }

        private void SetOrgSent(EVCPacketTypes c)
        {
            this.orgSent = c;
        }

        public EnoceanId SenderId
        {
            get
            {
                return this.senderId;
            }
        }

        private void SetSenderId(EnoceanId c)
        {
            this.senderId = c;
        }

        public byte FilterChannel
        {
            get
            {
                return this.filterChannel;
            }
        }

        private void SetFilterChannel(byte c)
        {
            this.filterChannel = c;
        }

        public byte Argument
        {
            get
            {
                return this.arg;
            }
        }

        private void SetArgument(byte c)
        {
            this.arg = c;
        }

        private void SetSmackState(byte c)
        {
            if (Enum.IsDefined(typeof(EVCSmackPacket.SmackStates), c))
            {
                this.smackState = (EVCSmackPacket.SmackStates)c;
                return;
            }
            this.smackState = EVCSmackPacket.SmackStates.Unknown;
        }

        /// <summary>
        /// Bytes not in EVCPacketTypes are stored as the type with value 0 rather than rejected.
        /// </summary>
        private void SetOrgSent(byte c)
        {
            if (Enum.IsDefined(typeof(EVCPacketTypes), c))
            {
                this.SetOrgSent((EVCPacketTypes)c);
                return;
            }
            this.SetOrgSent((EVCPacketTypes)0);
        }

        public virtual EVCSmackPacket.SmackStates SmackState
        {
            get
            {
                return this.smackState;
            }
        }

        /// <summary>
        /// Writes into the existing payload array, which must hold at least 9 bytes. Bytes 6 and 7
        /// are always 1. A New state left by a type 15 parse is written out as 241.
        /// </summary>
        protected internal override void FillData()
        {
            this.Payload.Data[0] = (byte)this.OrgSent;
            this.Payload.Data[1] = this.FilterChannel;
            this.SenderId.ToBytes().CopyTo(this.Payload.Data, 2);
            this.Payload.Data[6] = 1;
            this.Payload.Data[7] = 1;
            this.Payload.Data[8] = (byte)this.smackState;
        }

        protected internal override void ParseData()
        {
            // Argument comes from the header, not the payload, and is read before either branch
            // runs.
            this.SetArgument(this.Header.Argument);
            // Type 15 swaps the first two bytes, putting the channel first and then the packet
            // type. It takes the sender from the last four bytes whatever the payload length, and
            // marks the state New instead of reading it.
            if (this.Header.Packettype == 15)
            {
                this.SetFilterChannel(this.Payload.Data[0]);
                this.SetOrgSent(this.Payload.Data[1]);
                this.smackState = EVCSmackPacket.SmackStates.New;
                this.SetSenderId(EnoceanId.FromByteArray(this.Payload.Data, this.Payload.Data.Length - 4));
                return;
            }
            // Other types use the FillData layout: packet type at 0, channel at 1, sender from 2
            // and state at 8.
            this.SetOrgSent(this.Payload.Data[0]);
            this.SetFilterChannel(this.Payload.Data[1]);
            this.SetSenderId(EnoceanId.FromByteArray(this.Payload.Data, 2));
            this.SetSmackState(this.Payload.Data[8]);
        }

        public override string ToString()
        {
            return base.GetType().Name + ce.zs(1204830200) + this.smackState.ToString() + ce.zs(1204829738) + this.SenderId.ToString() + ce.zs(1204830189) + this.FilterChannel.ToString() + ce.zs(1204830152) + this.OrgSent.ToString() + ce.zs(1204830110) + this.Argument.ToString(ce.zs(1204820404));
        }
    }
}
