/*
 * Radio packet built from a caller-supplied type, user data, sender and status, with no
 * field-level parsing of its own; both overrides simply call the base.
 */
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Ports.Extensions;
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    public class RadioPacketADT_A6 : RadioPacket
    {
        /// <summary>
        /// Uses the send defaults for sub-telegram count, dBm and security level.
        /// </summary>
        public RadioPacketADT_A6(EnoceanRadioTypes radioType, byte[] userData, EnoceanId senderId, byte status4Bit, EnoceanId destinationId) : base(senderId, destinationId)
        {
            this.RadioType = radioType;
            this.UserData = userData;
            this.SenderId = senderId;
            this.Status4Bit = status4Bit;
        }

        /// <summary>
        /// Passes every optional-data value explicitly; the base constructor serializes them before
        /// the fields below are set.
        /// </summary>
        public RadioPacketADT_A6(EnoceanRadioTypes radioType, byte[] userData, EnoceanId senderId, byte status4Bit, byte subTelNum, EnoceanId destinationId, byte dBm, byte securityLevel) : base(senderId, subTelNum, destinationId, dBm, securityLevel)
        {
            this.RadioType = radioType;
            this.UserData = userData;
            this.SenderId = senderId;
            this.Status4Bit = status4Bit;
        }

        protected internal override void FillData()
        {
            base.FillData();
        }

        protected internal override void ParseData()
        {
            base.ParseData();
        }
    }
}
