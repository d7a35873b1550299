/*
 * A basic ESP3 packet built with all-zero constructor arguments whose parse and fill overrides do
 * nothing, so any data it carries is neither decoded nor written back.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    using Lorralor.Assemble.Model.Communication.EnOcean.Packet;

    public class UnknownPacket : ESP3BasicPacket
    {
        public UnknownPacket()
            : base(0, 0, 0)
        {
        }

        protected internal override void ParseData() 
        {
            // do nothing
        }

        protected internal override void ParseOptionalData()
        {
            // do nothing
        }

        protected internal override void FillData() { }

        protected internal override void FillOptionalData() { }
    }
}
