/*
 * Decodes A5-07 occupancy telegrams into a presence port named current, a supply-voltage port and,
 * for Type_03, an illumination port. The constructor marks illumination as NotAvailable for types
 * 01 and 02. ParsePacket then, per device type, reads the voltage from Db3 and presence from a
 * single bit. It returns null in place of an AnswerPacket.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
    using Lorralor.Assemble.Model.Common;
    using Lorralor.Assemble.Model.Communication.EnOcean.common;
    using Lorralor.Assemble.Model.Compatibility;
    using Lorralor.Assemble.Model.Connect;
    using Lorralor.Assemble.Model.Drawing;

    public class OccupancySensorParser_A507 : RadioPacket4BSParser_A5
    {
        public enum DeviceTypes : byte
        {
            Type_01 = 0x01,
            Type_02 = 0x02,
            Type_03 = 0x03
        }

        public const double VOLT_SCALE_MAX = 5.0;

        DeviceTypes deviceType;
        PortConnector current;
        PortConnector voltage;
        PortConnector illumination;

        /// <summary>
        /// Illumination may be null for types 01 and 02, since the constructor checks it and no
        /// parse of those types reads it; Type_03 dereferences it on every parse.
        /// </summary>
        public OccupancySensorParser_A507(DeviceTypes deviceType, PortConnector current, PortConnector voltage, PortConnector illumination) : base(FunctionTypes.OccupancySensor_07)
        {
            this.deviceType = deviceType;
            this.current = current;
            this.voltage = voltage;
            this.illumination = illumination;
            switch (deviceType)
            {
                case DeviceTypes.Type_01:
                case DeviceTypes.Type_02:
                    if (illumination != null) illumination.Value = NullReasons.NotAvailable;
                    break;
                case DeviceTypes.Type_03:
                    break;
            }

        }

        public override byte DeviceType => (byte)deviceType;

        public override AnswerPacket ParsePacket(IParseData4 radioPacket4BS)
        {
            switch (deviceType)
            {
                case DeviceTypes.Type_01:
                    // Type_01 reports voltage only when bit 0 of Db0 is set; otherwise the port
                    // gets NotAvailable rather than keeping an old reading.
                    if (Bits.IsBitSet(radioPacket4BS.Db0, 0))
                    {
                        //Volt 
                        if (radioPacket4BS.Db3 > voltage.Max)
                        {
                            voltage.Value = NullReasons.SensorRangeExceeded;
                        }
                        else
                        {
                            voltage.Value = MathMfc.RangeValue(radioPacket4BS.Db3, voltage.Min, voltage.Max, 0.0, 250.0, (int)voltage.DecimalPlaces);
                        }
                    }
                    else
                    {
                        voltage.Value = NullReasons.NotAvailable;
                    }
                    // Type_01 takes presence from bit 7 of Db1, while types 02 and 03 use bit 7 of
                    // Db0; either way the port is set to its Max or Min.
                    current.Value = Bits.IsBitSet(radioPacket4BS.Db1, 7) ? current.Max : current.Min;
                    break;
                case DeviceTypes.Type_02:
                    //Volt 
                    if (radioPacket4BS.Db3 > voltage.Max)
                    {
                        voltage.Value = NullReasons.SensorRangeExceeded;
                    }
                    else
                    {
                        voltage.Value = MathMfc.RangeValue(radioPacket4BS.Db3, voltage.Min, voltage.Max, 0.0, 250.0, (int)voltage.DecimalPlaces);
                    }
                    current.Value = Bits.IsBitSet(radioPacket4BS.Db0, 7) ? current.Max : current.Min;
                    break;
                case DeviceTypes.Type_03:
                    // Type_03 skips the range test and scales Db3 over the full 0 to 255 span.
                    voltage.Value = MathMfc.RangeValue(radioPacket4BS.Db3, voltage.Min, voltage.Max, 0.0, (byte.MaxValue), (int)voltage.DecimalPlaces);
                    //0 bis 1000 lx
                    int ill = (radioPacket4BS.Db1 >> 6) + (radioPacket4BS.Db2 << 2);
                    // Ten bits, built from Db2 and the top two bits of Db1, are checked against
                    // the port's own Max rather than a fixed limit; e.g. Db2 = 200 and Db1 = 0x40
                    // give 800 + 1 = 801, stored directly as the value when Max is at least 801.
                    if (ill > illumination.Max)
                    {
                        illumination.Value = NullReasons.SensorRangeExceeded;
                    }
                    else
                    {
                        illumination.Value = ill;
                    }
                    current.Value = Bits.IsBitSet(radioPacket4BS.Db0, 7) ? current.Max : current.Min;
                    break;

            }
            return null;
        }
    }
}
