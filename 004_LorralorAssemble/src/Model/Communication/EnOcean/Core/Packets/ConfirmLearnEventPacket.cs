using Lorralor.Assemble.Model.Communication.EnOcean.common;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Utils;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    /// <summary>
    /// Decodes the payload of an SA_CONFIRM_LEARN event into public fields; it is read-only, so the
    /// fill methods do nothing.
    /// </summary>
    public class ConfirmLearnEventPacket : EventPacket
    {

        /// <summary>
        /// PostMaster candidates priority
        /// </summary>
        public byte PostMasterPrio = 0;

        /// <summary>
        /// Manufacturer ID for EEP profiles (high byte)
        /// </summary>
        public byte ManufactorerIdHigh = 0;

        /// <summary>
        /// Manufacturer ID for EEP profiles (low byte)
        /// </summary>
        public byte ManufactorerIdLow = 0;

        /// <summary>
        /// EEP profile
        /// </summary>
        public int Eep = 0;

        /// <summary>
        /// RSSI of the test signal
        /// </summary>
        public byte Rssi = 0;

        /// <summary>
        /// PostMaster ID
        /// </summary>
        public uint PostMasterId = 0;

        /// <summary>
        /// SmartAck ID
        /// </summary>
        public uint SmartAckClientId = 0;

        /// <summary>
        /// Hop count of the sent telegram
        /// </summary>
        public byte HopCount = 0;





        public ConfirmLearnEventPacket(ESP3RawPacket rawPacket) 
            : base(rawPacket)
        {

        }

        protected internal override void ParseData()
        {
            // EventData comes from the base parse, so this call must come first; at least 16 bytes
            // are needed for indexes up to 15.
            base.ParseData();
            this.PostMasterPrio = this.EventData[0];
            this.ManufactorerIdHigh = this.EventData[1];
            this.ManufactorerIdLow = this.EventData[2];
            // The three bytes form a 24-bit value with EventData[3] highest; for example 0xA5 0x02
            // 0x05 gives 0xA50205.
            this.Eep = this.EventData[3] << 16 | this.EventData[4] << 8 | this.EventData[5] & 0x00FF;
            this.Rssi = this.EventData[6];
            // The two 4-byte IDs start at offsets 7 and 11 and run up to byte 14, just before
            // HopCount.
            this.PostMasterId = ByteArray.GetUint(this.EventData, 7);
            this.SmartAckClientId = ByteArray.GetUint(this.EventData, 11);
            this.HopCount = this.EventData[15];
        }
        public override bool EventCodeSupported
        {
            get
            {
                return this.EventCode == EventCodes.SA_CONFIRM_LEARN;
            }
        }

        protected internal override void FillData() { }

        protected internal override void FillOptionalData() { }

        protected internal override void ParseOptionalData() { }


    }
}
