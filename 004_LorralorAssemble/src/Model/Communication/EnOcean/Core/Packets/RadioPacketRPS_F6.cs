/*
 * RPS telegram of type RadioRPS_F6 whose one user-data byte maps straight to Db0 with no bit
 * changes.
 */
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Ports.Extensions;
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    public class RadioPacketRPS_F6 : RadioPacketRPS
    {
        public RadioPacketRPS_F6(ESP3RawPacket rawPacket) : base(rawPacket)
        {
        }

        public RadioPacketRPS_F6(EnoceanId senderId, EnoceanId destinationId) : base(senderId, EnoceanRadioTypes.RadioRPS_F6, destinationId)
        {
        }

        protected internal override void ParseData()
        {
            base.ParseData();
            // Byte 1 is the first user-data byte after the radio type; the base has already copied
            // it into UserData too.
            base.Db0 = this.Payload.Data[1];
        }

        protected internal override void FillData()
        {
            // UserData is replaced before base.FillData sizes the payload from it.
            base.UserData = new byte[]
            {
                base.Db0
            };
            base.FillData();
        }
    }
}
