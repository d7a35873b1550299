/*
 * Wraps a raw EVC teach-in packet and copies the header argument byte once in the constructor, so
 * Argument can return it later and ToString can append it to the base text.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    public class EVCTeachinPacket : EVCPacket
    {
        private byte arg;

        public EVCTeachinPacket(EVCRawPacket rawPacket) : base(rawPacket)
        {
            this.SetArgument(rawPacket.Header.Argument);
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

        public override string ToString()
        {
            return base.ToString() + ce.zs(1204830089) + this.Argument.ToString(ce.zs(1204820404));
        }
    }
}
