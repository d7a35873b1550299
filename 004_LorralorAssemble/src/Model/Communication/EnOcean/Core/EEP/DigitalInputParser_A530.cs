/*
 * Turns digital-input radio telegrams into values on PortConnector outputs. The constructor uses
 * the device type to pick which entries of multiOutputs fill outIn2 to outIn6. ParsePacket then
 * switches on the same device type and writes only to those connectors, so the two switches must
 * stay in step. Results are written straight onto the connectors and the method returns null. Only
 * SingleInBatVolt_05 keeps state between calls: the last Db2 byte, held in preValue.
 */
using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Communication.EnOcean.common;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
    /// <summary>
    /// Digital Input
    /// EEP description: http://tools.enocean-alliance.org/EEPViewer/view/A5-30-02/html
    /// </summary>
    public class DigitalInputParser_A530 : RadioPacket4BSParser_A5
    {
        public const double TEMP_SCALE_MAX = 40;
        public const double VOLT_SCALE_MAX = 3.3;

        public enum DeviceTypes : byte
        {
            /// <summary>
            /// Reduced digital input
            /// CO: Window / door state change
            /// WL: Window / door state change
            /// </summary>
            SingleInBatMon_01 = 0x01,
            /// <summary>
            /// Digital input
            /// CO: Logical state (ON / OFF)
            /// WL: Logical state (ON / OFF)
            /// </summary>
            SingleIn_02 = 0x02,
            /// <summary>
            /// NxDigitalInputs with Wake and Temperature scale
            /// CO: Button pressed (pushed) / Button released
            /// WL: Digital input 1 is set / not set for first 3 bits + temperature
            /// </summary>
            FourInWakeTemp_03 = 0x03,
            /// <summary>
            /// NxDigitalInputs with Wake and Data Byte
            /// CO: Button pressed (pushed) / Button released
            /// WL: Digital input 1 is set / not set for first 3 bits + Data Byte
            /// </summary>
            ThreeInByte_04 = 0x04,
            /// <summary>
            /// Digital input, magnet contact, 3.3 V supply and temperature sensor
            /// CO: 0 bits
            /// WL: Input 1, battery voltage and temperature
            /// </summary>
            SingleInBatVolt_05 = 0x05,
        }

        private DeviceTypes deviceType;
        private PortConnector outIn1;
        private PortConnector outIn2;
        private PortConnector outIn3;
        private PortConnector outIn4;
        private PortConnector outIn5;
        private PortConnector outIn6;
        private bool trace;
        /// <summary>
        /// Last Db2 byte seen by SingleInBatVolt_05 while bit 7 of Db1 is clear. It starts at 0, so
        /// a first telegram with Db2 = 0 counts as unchanged and sets outIn1 to Min.
        /// </summary>
        private int preValue;
        /// <summary>
        /// Constructor for Digital Input
        /// </summary>
        /// <param name="deviceType">Type of device from EnOcean documentation</param>
        /// <param name="outIn1">Output value for first Input value</param>
        /// <param name="multiOutputs">Further output values, depending on the device type</param>
        public DigitalInputParser_A530(
            DeviceTypes deviceType, PortConnector outIn1, PortConnector[] multiOutputs)
            : base(FunctionTypes.DigitalInput_30)
        {
            this.deviceType = deviceType;
            this.outIn1 = outIn1;
            // Types 01 and 05 put multiOutputs[0] into outIn6. Types 03 and 04 fill outIn2 upward
            // and put their last used element into outIn6 (index 4 and index 2). Type 02 indexes
            // nothing, so its array is never read. A shorter array throws
            // IndexOutOfRangeException. Connectors left unassigned stay null, and ParsePacket does
            // not touch them for that type. A value outside the enum assigns nothing here and
            // matches no case in ParsePacket.
            switch (deviceType)
            {
                case DeviceTypes.SingleInBatMon_01:
                    outIn6 = multiOutputs[0];
                    break;
                case DeviceTypes.SingleIn_02:
                    break;
                case DeviceTypes.FourInWakeTemp_03:
                    this.outIn2 = multiOutputs[0];
                    this.outIn3 = multiOutputs[1];
                    this.outIn4 = multiOutputs[2];
                    this.outIn5 = multiOutputs[3];
                    this.outIn6 = multiOutputs[4];
                    break;
                case DeviceTypes.ThreeInByte_04:
                    this.outIn2 = multiOutputs[0];
                    this.outIn3 = multiOutputs[1];
                    this.outIn6 = multiOutputs[2];
                    break;
                case DeviceTypes.SingleInBatVolt_05:
                    this.outIn6 = multiOutputs[0];
                    break;
            }
        }

        public override byte DeviceType
        {
            get { return (byte)deviceType; }
        }



        public override AnswerPacket ParsePacket(IParseData4 radioPacket4BS)
        {
            // Trace is read again on every call from outIn1's port, so outIn1 must be non-null for
            // every device type.
            this.trace = outIn1.Port.Trace;
            if (trace) LogMfc.Debug("Enter: " + deviceType.ToString() + " Data: " + radioPacket4BS.ToString());
            switch (deviceType)
            {
                case DeviceTypes.SingleInBatMon_01:
                    // Both tests are strictly greater-than. Db1 = 0xC4 gives Max and 0xC3 gives
                    // Min. Db2 = 0x79 gives Max and 0x78 gives Min.
                    outIn1.Value = (radioPacket4BS.Db1 > 0xC3) ? outIn1.Max : outIn1.Min;
                    if (radioPacket4BS.Db2 > 0x78)
                    {
                        outIn6.Value = outIn6.Max;
                    }
                    else
                    {
                        outIn6.Value = outIn6.Min;
                    }
                    if (trace) LogMfc.Debug("outIn6: " + outIn6.Value.Value.ToString() + " outIn1: " + outIn1.Value.Value.ToString());
                    break;

                case DeviceTypes.SingleIn_02:
                    // Only bit 0 of Db0 is used; the other bits are ignored.
                    outIn1.Value = Bits.IsBitSet(radioPacket4BS.Db0, 0) ? outIn1.Max : outIn1.Min;
                    if (trace) LogMfc.Debug("outIn6: " + outIn1.Value.Value.ToString());
                    break;

                case DeviceTypes.FourInWakeTemp_03:
                    // Bits 0 to 4 of Db1 map in order to outIn1 to outIn5, and bits 5 to 7 are
                    // ignored. For example, Db1 = 0x05 sets outIn1 and outIn3 to Max and the other
                    // three to Min.
                    outIn1.Value = Bits.IsBitSet(radioPacket4BS.Db1, 0) ? outIn1.Max : outIn1.Min;
                    outIn2.Value = Bits.IsBitSet(radioPacket4BS.Db1, 1) ? outIn2.Max : outIn2.Min;
                    outIn3.Value = Bits.IsBitSet(radioPacket4BS.Db1, 2) ? outIn3.Max : outIn3.Min;
                    outIn4.Value = Bits.IsBitSet(radioPacket4BS.Db1, 3) ? outIn4.Max : outIn4.Min;
                    outIn5.Value = Bits.IsBitSet(radioPacket4BS.Db1, 4) ? outIn5.Max : outIn5.Min;
                    // Db2 is scaled over the full 0 to 255 byte range. Here Max is passed before
                    // Min, the opposite order from case 05.
                    outIn6.Value = MathMfc.RangeValue(radioPacket4BS.Db2, outIn6.Max, outIn6.Min, 0, 255, (int)outIn6.DecimalPlaces);
                    if (trace) LogMfc.Debug("outIn6: " + outIn6.Value.Value.ToString() + " outIn1: " + outIn1.Value.Value.ToString()
                        + " outIn2: " + outIn2.Value.Value.ToString() + " outIn3: " + outIn3.Value.Value.ToString() + " outIn4: "
                        + outIn4.Value.Value.ToString() + " outIn5: " + outIn5.Value.Value.ToString());
                    break;

                case DeviceTypes.ThreeInByte_04:
                    outIn1.Value = Bits.IsBitSet(radioPacket4BS.Db0, 0) ? outIn1.Max : outIn1.Min;
                    outIn2.Value = Bits.IsBitSet(radioPacket4BS.Db0, 1) ? outIn2.Max : outIn2.Min;
                    outIn3.Value = Bits.IsBitSet(radioPacket4BS.Db0, 2) ? outIn3.Max : outIn3.Min;
                    // Db1 is copied without scaling, so outIn6 receives 0 to 255 whatever its Min
                    // and Max are.
                    outIn6.Value = radioPacket4BS.Db1;
                    if (trace) LogMfc.Debug("outIn6: " + outIn6.Value.Value.ToString() + " outIn1: " + outIn1.Value.Value.ToString()
                        + " outIn2: " + outIn2.Value.Value.ToString() + " outIn3: " + outIn3.Value.Value.ToString());
                    break;

                case DeviceTypes.SingleInBatVolt_05:
                    // If bit 7 of Db1 is set, no output and not preValue change, so the previous
                    // values remain; only the trace line is written.
                    if (!Bits.IsBitSet(radioPacket4BS.Db1, 7))
                    {
                        outIn6.Value = MathMfc.RangeValue(radioPacket4BS.Db2, outIn6.Min, outIn6.Max, 0, 255, (int)outIn6.DecimalPlaces);
                        // outIn1 goes to Max only when Db2 differs from the previous accepted
                        // telegram. A Db2 sequence of 10, 10, 12 gives Max, Min, Max.
                        if (preValue != radioPacket4BS.Db2)
                        {
                            preValue = radioPacket4BS.Db2;
                            outIn1.Value = outIn1.Max;
                        }
                        else
                            outIn1.Value = outIn1.Min;
                        if (trace) LogMfc.Debug("outIn6: " + outIn6.Value.Value.ToString() + " outIn1: " + outIn1.Value.Value.ToString());
                    }
                    else
                        if (trace) LogMfc.Debug("VOLTAGE_SUPPLY_MONITOR_FAIL: " + radioPacket4BS.Db2.ToString());
                    break;
            }
            // Always null; the decoded values reach callers only through the connectors.
            return null;
        }

    }
}
