/*
 * Decodes 1BS contact telegrams (D5, function 0x00) by setting the contact connector to its Max or
 * Min from bit 0 of Db0. The device type is only stored so DeviceType can report it, and no reply
 * is ever built.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
    using System;
    using Lorralor.Assemble.Model.Common;
    using Lorralor.Assemble.Model.Communication.EnOcean.common;
    using Lorralor.Assemble.Model.Connect;

    public class ContactSwitchParser_D500 : RadioPacket1BSParser_D5
    {
        public enum DeviceTypes : byte
        {
            SingleInput_01 = 0x01
        }
        private DeviceTypes deviceType;
        private PortConnector contact;

        public ContactSwitchParser_D500(DeviceTypes deviceType, PortConnector contact)
            : base(FunctionTypes.ContactSwitch_00)
        {
            this.deviceType = deviceType;
            this.contact = contact;
        }

        public override byte DeviceType
        {
            get { return (byte)deviceType; }
        }

        public override AnswerPacket ParsePacket(IParseData1 radioPacket1BS)
        {
            Boolean state = Bits.GetBool(radioPacket1BS.Db0, 0);
            // Logical Status: Contact Status=> 0: open or window opened; 1: closed or window closed
            // Max: closed or window closed, Min: open or window opened
            contact.Value = (DoubleN)(state ? contact.Max : contact.Min);
            // The decoded state lives only in the connector, so callers get null back.
            return null;
        }
    }
}
