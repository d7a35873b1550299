/*
 * Decodes 4BS barometric telegrams (function 0x05) into a pressure reading and an event flag held
 * by two connectors. Only Range_01 is handled; the method writes into the connectors and always
 * returns null.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
    using System;
    using Lorralor.Assemble.Model.Common;
    using Lorralor.Assemble.Model.Communication.EnOcean.common;
    using Lorralor.Assemble.Model.Compatibility;
    using Lorralor.Assemble.Model.Connect;

    public class BarometricParser_A505 : RadioPacket4BSParser_A5
    {
        public enum DeviceTypes : byte
        {
            Range_01 = 1
        }

        private DeviceTypes deviceType;


        private PortConnector current;
        private PortConnector eventTriggered;

        public BarometricParser_A505(DeviceTypes deviceType, PortConnector current, PortConnector eventTriggered)
            : base(FunctionTypes.Barometric_05)
        {
            this.deviceType = deviceType;
            this.current = current;
            this.eventTriggered = eventTriggered;
        }

        public override byte DeviceType
        {
            get { return (byte)deviceType; }
        }

        public override AnswerPacket ParsePacket(IParseData4 radioPacket4BS)
        {
            if (deviceType == DeviceTypes.Range_01)
            {
                // The 10-bit raw value comes from Db2 and Db3 and is passed with the raw range
                // 0..SCALE_10BIT and the connector's Min, Max and decimal places.
                Int32 value = Bits.Get10from2(radioPacket4BS.Db2, radioPacket4BS.Db3);
                current.Value = (DoubleN)MathMfc.RangeValue(value, current.Min, current.Max, 0, SCALE_10BIT, current.DecimalPlaces);
                // Bit 0 of Db0 set puts the event connector at its Max; clear puts it at Min.
                eventTriggered.Value = (DoubleN)(Bits.IsBitSet(radioPacket4BS.Db0, 0) ? eventTriggered.Max : eventTriggered.Min);
            }
            return null;
        }
    }
}
