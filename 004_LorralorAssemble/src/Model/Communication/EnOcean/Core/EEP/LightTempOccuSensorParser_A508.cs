/*
 * Decodes A5-08 light, temperature and occupancy telegrams into five ports, one per quantity, in a
 * single pass that never consults the device type. ParsePacket is reached through the base class
 * only for data telegrams. It overwrites every port on each call and returns null in place of an
 * AnswerPacket.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
    using Lorralor.Assemble.Model.Common;
    using Lorralor.Assemble.Model.Communication.EnOcean.common;
    using Lorralor.Assemble.Model.Compatibility;
    using Lorralor.Assemble.Model.Connect;
    using Lorralor.Assemble.Model.Drawing;

    public class LightTempOccuSensorParser_A508 : RadioPacket4BSParser_A5
    {
        public enum DeviceTypes : byte
        {
            Type_01 = 0x01,
            Type_02 = 0x02,
            Type_03 = 0x03
        }

        public const double VOLT_SCALE_MAX = 5.1;

        DeviceTypes deviceType;
        PortConnector current;
        PortConnector occu;
        PortConnector voltage;
        PortConnector illumination;
        PortConnector temp;

        /// <summary>
        /// All five ports are stored as given and dereferenced on every parse, so each must be
        /// non-null before the first telegram arrives.
        /// </summary>
        public LightTempOccuSensorParser_A508(DeviceTypes deviceType, PortConnector current, PortConnector occu, PortConnector voltage, PortConnector illumination, PortConnector temp) : base(FunctionTypes.LightTempOccuSensor_08)
        {
            this.deviceType = deviceType;
            this.current = current;
            this.occu = occu;
            this.voltage = voltage;
            this.illumination = illumination;
            this.temp = temp;
        }


        /// <summary>
        /// Types 01 to 03 share one decoding; the stored type is only reported back through this
        /// property.
        /// </summary>
        public override byte DeviceType => (byte)deviceType;

        public override AnswerPacket ParsePacket(IParseData4 radioPacket4BS)
        {
            // Voltage, illumination and temperature are scaled from Db3, Db2 and Db1 respectively, each
            // over its own port's Min..Max over 0..255.
            voltage.Value = MathMfc.RangeValue(radioPacket4BS.Db3, voltage.Min, voltage.Max, 0.0, (byte.MaxValue), (int)voltage.DecimalPlaces);
            illumination.Value = MathMfc.RangeValue(radioPacket4BS.Db2, illumination.Min, illumination.Max, 0.0, (byte.MaxValue), (int)illumination.DecimalPlaces);
            temp.Value = MathMfc.RangeValue(radioPacket4BS.Db1, temp.Min, temp.Max, 0.0, (byte.MaxValue), (int)temp.DecimalPlaces);
            // Binary ports only ever take Min or Max: occupancy follows bit 0 of Db0, the current
            // port bit 1 of Db0.
            occu.Value = Bits.IsBitSet(radioPacket4BS.Db0, 0) ? occu.Max : occu.Min;
            current.Value = Bits.IsBitSet(radioPacket4BS.Db0, 1) ? current.Max : current.Min;

            return null;
        }


    }
}
