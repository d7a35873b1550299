using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Communication.EnOcean.common;
using Lorralor.Assemble.Model.Ports.Extensions;
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    /// <summary>
    /// Radio telegram with a single data byte Db0 and none of the data-flag handling of the 1BS
    /// classes. This class does not move Db0 to or from the payload; RadioPacketRPS_F6 does that.
    /// ToString here appends Db0 to the base text.
    /// </summary>
    public class RadioPacketRPS : RadioPacket, IParseData0, IParseBase, IBasicPacket
    {
        private byte db0;

        public RadioPacketRPS(ESP3RawPacket rawPacket) : base(rawPacket)
        {
        }

        public RadioPacketRPS(EnoceanId senderId, EnoceanRadioTypes radioType, EnoceanId destinationId) : base(senderId, destinationId)
        {
            this.RadioType = radioType;
        }

        public byte Db0
        {
            get
            {
                return this.db0;
            }
            set
            {
                this.db0 = value;
            }
        }

        public override string ToString()
        {
            return base.ToString() + string.Format(ce.zs(1204830030), this.Db0);
        }
    }
}
