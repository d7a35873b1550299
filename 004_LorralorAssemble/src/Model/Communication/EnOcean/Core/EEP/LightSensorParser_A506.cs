/*
 * Decodes A5-06 four-byte light sensor telegrams into two ports: Db3 always feeds the voltage
 * port, and the device type picks how Db0, Db1 and Db2 fill the port named current. The base class
 * reaches ParsePacket only for data telegrams, and each call returns null in place of an
 * AnswerPacket.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
    using Lorralor.Assemble.Model.Common;
    using Lorralor.Assemble.Model.Communication.EnOcean.common;
    using Lorralor.Assemble.Model.Compatibility;
    using Lorralor.Assemble.Model.Connect;
    using Lorralor.Assemble.Model.Drawing;

    public class LightSensorParser_A506 : RadioPacket4BSParser_A5
    {
        public enum DeviceTypes : byte
        {
            Range_01 = 0x01,
            Range_02 = 0x02,
            Range_03 = 0x03
        }

        public const double VOLT_SCALE_MAX = 5.0;

        DeviceTypes deviceType;
        PortConnector current;
        PortConnector voltage;

        public LightSensorParser_A506(DeviceTypes deviceType, PortConnector current, PortConnector voltage) : base(FunctionTypes.LightSensor_06)
        {
            this.deviceType = deviceType;
            this.current = current;
            this.voltage = voltage;
        }

        public override byte DeviceType => (byte)deviceType;

        public override AnswerPacket ParsePacket(IParseData4 radioPacket4BS)
        {
            // Db3 goes to MathMfc.RangeValue with the voltage port's Min and Max, an input span of
            // 0 to 255 and the port's decimal places.
            voltage.Value = MathMfc.RangeValue(radioPacket4BS.Db3, voltage.Min, voltage.Max, 0.0, (byte.MaxValue), (int)voltage.DecimalPlaces);
            switch (deviceType)
            {
                case DeviceTypes.Range_01:
                case DeviceTypes.Range_02:
                    // Bit 0 of Db0 chooses the source: when set, Db2 is mapped onto Min up to half
                    // of Max; when clear, Db1 is mapped onto twice Min up to Max.
                    if (Bits.IsBitSet(radioPacket4BS.Db0, 0))
                    {
                        current.Value = MathMfc.RangeValue(radioPacket4BS.Db2, current.Min, current.Max / 2.0, 0.0, (byte.MaxValue), (int)current.DecimalPlaces);
                    }
                    else
                    {
                        current.Value = MathMfc.RangeValue(radioPacket4BS.Db1, current.Min * 2.0, current.Max, 0.0, (byte.MaxValue), (int)current.DecimalPlaces);
                    }
                    break;
                case DeviceTypes.Range_03:
                    // Builds a ten-bit reading from the top two bits of Db1 plus Db2 shifted left
                    // by two, range 0 to 1023; e.g. Db2 = 100 and Db1 = 0xC0 give 400 + 3 = 403.
                    // Readings over 1000, such as any with Db2 = 251, store SensorRangeExceeded
                    // instead of a number.
                    int ill = (radioPacket4BS.Db1 >> 6) + (radioPacket4BS.Db2 << 2);
                    if (ill > 1000)
                    {
                        current.Value = NullReasons.SensorRangeExceeded;
                    }
                    else
                    {
                        current.Value = ill;
                    }
                    break;
            }
            return null;
        }


    }
}
