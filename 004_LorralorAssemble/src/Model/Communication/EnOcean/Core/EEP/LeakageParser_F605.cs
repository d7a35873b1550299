/*
 * Turns F6 repeated-switch telegrams from a leakage sensor into a binary alert port. The base
 * class casts the incoming packet and calls ParsePacket, which sets the port to its Max or Min.
 * ToString reports the port as ON, OFF, Unknown or null.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
    using Lorralor.Assemble.Model.Common;
    using Lorralor.Assemble.Model.Communication.EnOcean.common;
    using Lorralor.Assemble.Model.Compatibility;
    using Lorralor.Assemble.Model.Connect;
    using Lorralor.Assemble.Model.Drawing;

    public class LeakageParser_F605 : RadioPacketRPSParser_F6
    {
        public enum DeviceTypes : byte
        {
            WaterSensor_01 = 0x1
        }
        public enum Switch
        {
            NoLeakage = 0,
            WaterDetected = 100
        }

        DeviceTypes deviceType;
        PortConnector alert;

        public LeakageParser_F605(DeviceTypes deviceType, PortConnector alert) : base(FunctionTypes.Leakage_05)
        {
            this.deviceType = deviceType;
            this.alert = alert;
        }


        public override byte DeviceType => (byte)deviceType;

        /// <summary>
        /// Only WaterSensor_01 touches the alert; for any other device type value the port keeps
        /// whatever it held before.
        /// </summary>
        public override AnswerPacket ParsePacket(IParseData0 radioPacket)
        {
            byte db0 = radioPacket.Db0;
            if (deviceType == DeviceTypes.WaterSensor_01)
            {
                // Both the data byte 0x11 and the NuState flag must hold to raise the alert; any
                // other combination, such as 0x11 with NuState false, clears it to Min.
                if (db0 == 0x11 && radioPacket.NuState)
                {
                    //Alert
                    alert.Value = alert.Max;
                }
                else
                {
                    alert.Value = alert.Min;
                }
            }
            // Always returns null in place of an AnswerPacket.
            return null;
        }

        public override string ToString()
        {
            return "Leakage: " + GetState(alert);
        }

        /// <summary>
        /// A value equal to Max reads as ON, and every other present value, not only Min, reads as
        /// OFF.
        /// </summary>
        static string GetState(PortConnector portConnector)
        {
            if (portConnector == null) return "null";
            if (!portConnector.Value.HasValue) return "Unknown";
            if (portConnector.Value == portConnector.Max) return "ON";
            return "OFF";
        }
    }
}
