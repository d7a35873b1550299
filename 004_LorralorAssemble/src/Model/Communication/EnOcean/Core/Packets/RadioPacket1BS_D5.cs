/*
 * One-byte telegram of type Radio1BS_D5 whose data flag lives in bit 3 of Db0.
 */
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Ports.Extensions;
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    public class RadioPacket1BS_D5 : RadioPacket1BS
    {
        public RadioPacket1BS_D5(ESP3RawPacket rawPacket) : base(rawPacket)
        {
        }

        public RadioPacket1BS_D5(EnoceanId senderId, EnoceanId destinationId) : base(senderId, EnoceanRadioTypes.Radio1BS_D5, destinationId)
        {
            // Packets built for sending are data telegrams, so bit 3 of Db0 is set when filled.
            base.IsData = true;
        }

        protected internal override void ParseData()
        {
            base.ParseData();
            // Payload byte 1 is the first user-data byte, right after the radio type at byte 0.
            base.Db0 = this.Payload.Data[1];
            base.IsData = Bits.IsBitSet(base.Db0, 3);
        }

        protected internal override void FillData()
        {
            // IsData is written into bit 3 before Db0 becomes the one-byte user data. UserData
            // must be set before base.FillData, which sizes the payload from it.
            base.Db0 = Bits.SetBit(base.Db0, 3, base.IsData);
            base.UserData = new byte[]
            {
                base.Db0
            };
            base.FillData();
        }
    }
}
