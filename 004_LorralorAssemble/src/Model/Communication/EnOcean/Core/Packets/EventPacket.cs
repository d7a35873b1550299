/*
 * Decodes and encodes an ESP3 event: the first data byte is the event code and any further bytes
 * are kept as EventData. Optional data is always written empty and is ignored on parse.
 */
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Utils;
using System;
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    public class EventPacket : ESP3BasicPacket
    {
        public enum EventCodes : byte
        {
            SA_RECLAIM_NOT_SUCCESSFUL = 1,
            SA_CONFIRM_LEARN,
            SA_LEARN_ACK,
            CO_READY,
            CO_EVENT_SECUREDEVICES,
            CO_DUTYCYCLE_LIMIT,
            CO_TRANSMIT_FAILED,
            Other = 255
        }

        public EventPacket.EventCodes EventCode;

        protected internal byte[] EventData;

        public EventPacket(ESP3RawPacket rawPacket) : base(rawPacket)
        {
        }

        protected internal override void ParseData()
        {
            // Codes 1 to 7 map to their names; 0 and any byte from 8 upward become Other.
            if (Enum.IsDefined(typeof(EventPacket.EventCodes), this.Payload.Data[0]))
            {
                this.EventCode = (EventPacket.EventCodes)this.Payload.Data[0];
            }
            else
            {
                this.EventCode = EventPacket.EventCodes.Other;
            }
            // With only the code byte present, EventData is left untouched, so it stays at its
            // previous value, which is null for a fresh packet.
            if (this.Payload.Data.Length > 1)
            {
                this.EventData = ArrayExt.CopyFromByteArray(this.Payload.Data, 1, this.Payload.Data.Length - 1);
            }
        }

        protected internal override void FillData()
        {
            // Allocates one byte for the code plus the event data, if any; three data bytes give a
            // 4-byte payload.
            ByteArray byteArray = new ByteArray(1 + ((this.EventData == null) ? 0 : this.EventData.Length));
            byteArray.AddByte((byte)this.EventCode);
            if (this.EventData != null)
            {
                byteArray.AddBytes(this.EventData);
            }
            this.Payload.Data = byteArray.Array;
        }

        /// <summary>
        /// True only for SA_RECLAIM_NOT_SUCCESSFUL; every other code, including Other, counts as
        /// unsupported.
        /// </summary>
        public virtual bool EventCodeSupported
        {
            get
            {
                return this.EventCode == EventPacket.EventCodes.SA_RECLAIM_NOT_SUCCESSFUL;
            }
        }

        protected internal override void FillOptionalData()
        {
            this.Payload.OptionalData = new byte[0];
        }

        protected internal override void ParseOptionalData()
        {
        }
    }
}
