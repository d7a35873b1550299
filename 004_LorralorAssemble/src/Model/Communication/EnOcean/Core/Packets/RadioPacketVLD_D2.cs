/*
 * Radio telegram of type RadioVLD_D2 whose user data has no fixed length; the base ParseData
 * leaves it all in UserData and nothing else is decoded.
 */
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Communication.EnOcean.common;
using Lorralor.Assemble.Model.Ports.Extensions;
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    public class RadioPacketVLD_D2 : RadioPacket, IParseDataVLD, IParseBase, IBasicPacket
    {
        public RadioPacketVLD_D2(ESP3RawPacket rawPacket) : base(rawPacket)
        {
        }

        public RadioPacketVLD_D2(EnoceanId senderId, EnoceanId destinationId) : base(senderId, destinationId)
        {
            this.RadioType = EnoceanRadioTypes.RadioVLD_D2;
        }

        protected internal override void ParseData()
        {
            base.ParseData();
        }
    }
}
