/*
 * Holds the single data byte Db0 of a one-byte radio telegram and a flag telling whether it is a
 * data telegram. This class moves neither value to or from the payload. That happens in subclass
 * overrides such as the D5 variant, while ToString here appends both values to the base text.
 */
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Communication.EnOcean.common;
using Lorralor.Assemble.Model.Ports.Extensions;
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    public class RadioPacket1BS : RadioPacket, IParseData1, IParseData0, IParseBase, IBasicPacket
    {
        private byte db0;

        private bool isData;

        public RadioPacket1BS(ESP3RawPacket rawPacket) : base(rawPacket)
        {
        }

        public RadioPacket1BS(EnoceanId senderId, EnoceanRadioTypes radioType, EnoceanId destinationId) : base(senderId, destinationId)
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

        public bool IsData
        {
            get
            {
                return this.isData;
            }
            // Only subclasses may set IsData; outside code can only read it.
            protected set
            {
                this.isData = value;
            }
        }

        public override string ToString()
        {
            return base.ToString() + string.Format(ce.zs(1204830132), this.Db0, this.IsData);
        }
    }
}
