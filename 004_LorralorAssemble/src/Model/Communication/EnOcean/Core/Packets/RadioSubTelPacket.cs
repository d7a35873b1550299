/*
 * Radio packet whose optional data extends the 7 base bytes with a 2-byte value and then 3 bytes
 * per sub-telegram: tick, dBm and status. FillOptionalData and ParseOptionalData use the same
 * offsets, so the sub-telegram list and nextSa survive a fill followed by a parse.
 */
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Utils;
using System;
using System.Collections.Generic;
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    public class RadioSubTelPacket : RadioPacket
    {
        private short nextSa;

        private IList<SubTel> subTels;

        public RadioSubTelPacket(EnoceanId senderId, byte subTelNum, EnoceanId destinationId, byte dBm, byte securityLevel, IList<SubTel> subTels) : base(senderId, subTelNum, destinationId, dBm, securityLevel)
        {
            this.subTels = subTels;
            // Ticks / 10000 gives milliseconds. The cast to short keeps only the low 16 bits, so
            // the value repeats every 65536 ms.
            this.nextSa = (short)(DateTime.Now.Ticks / 10000L);
        }

        public virtual IList<SubTel> SubTels
        {
            get
            {
                return this.subTels;
            }
            set
            {
                this.subTels = value;
            }
        }

        protected internal override void FillOptionalData()
        {
            base.FillOptionalData();
            // ParseOptionalData expects the 2-byte value at offset 7 and the entries from 9, so
            // two sub-telegrams make 7 + 2 + 6 = 15 bytes.
            ByteArray byteArray = new ByteArray(this.Payload.OptionalData);
            byteArray.AddShort(this.nextSa);
            foreach (SubTel current in this.subTels)
            {
                byteArray.AddByte(current.Tick);
                byteArray.AddByte(current.GetdBm());
                byteArray.AddByte(current.Status);
            }
            this.Payload.OptionalData = byteArray.Array;
        }

        protected internal override void ParseOptionalData()
        {
            base.ParseOptionalData();
            // Offsets 7 and 8 hold the value written by AddShort in FillOptionalData.
            this.nextSa = this.Payload.GetOptionalShort(7);
            // A fresh list replaces any earlier one, so parsing never appends to a list passed to
            // the constructor.
            this.subTels = new List<SubTel>();
            // Entries start at offset 9 and take 3 bytes each. The loop's own increment plus the
            // two inside advance by 3. An entry is read only while all 3 of its bytes are
            // present, so an entry ending exactly at the array end is kept.
            for (int i = 9; i + 3 <= this.Payload.OptionalData.Length; i++)
            {
                SubTel subTel = new SubTel
                {
                    Tick = this.Payload.OptionalData[i]
                };
                i++;
                subTel.SetdBm(this.Payload.OptionalData[i]);
                i++;
                subTel.Status = this.Payload.OptionalData[i];
                this.subTels.Add(subTel);
            }
        }
    }
}
