/*
 * Decodes 4BS automatic meter reading telegrams (function 0x12) into port connectors that depend
 * on the device type. The constructor sorts the supplied connectors into fields by EnoceanType,
 * and ParsePacket writes results into those connectors and always returns null. Counter,
 * electricity and gas types read a 24-bit count with a decimal divisor and a tariff nibble. The
 * TempLoad type reads a value and a temperature, and the TempCont type reads ten on/off location
 * flags and their count, and both of these also set a battery level.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
    using System;
    using Lorralor.Assemble.Model.Common;
    using Lorralor.Assemble.Model.Communication.EnOcean.common;
    using Lorralor.Assemble.Model.Compatibility;
    using Lorralor.Assemble.Model.Connect;
    using Lorralor.Assemble.Model.Ports.Extensions;

    public class AutoMeterReadingParser_A512 : RadioPacket4BSParser_A5
    {
        public enum DeviceTypes : byte
        {
            Counter_00 = 0,
            Electricity_01 = 1,
            Gas_02 = 2,
            Water_03 = 3,
            TempLoad_04 = 4,
            TempCont_05 = 5
        }

        private DeviceTypes deviceType;

        public const Double SCALE_24BIT = 16777215;
        public const Double SCALE_14BIT = 16383;
        public const Double SCALE_TARIFF = 15;

        public const Int32 LOCATIONS = 10;

        private PortConnector current;
        private PortConnector total;
        private PortConnector tariff;
        private PortConnector temperature;
        private PortConnector battery;
        private PortConnector[] locations;

        public AutoMeterReadingParser_A512(DeviceTypes deviceType, PortConnector current, PortConnector[] multi)
            : base(FunctionTypes.AutoMeterReading_12)
        {
            this.deviceType = deviceType;
            this.current = current;
            // The locations array exists only for TempCont_05, so a Locations connector passed
            // with any other device type hits a null array at the assignment below.
            if (deviceType == DeviceTypes.TempCont_05)
            {
                this.locations = new PortConnector[LOCATIONS];
            }
            for (Int32 i = 0; i < multi.Length; i++)
            {
                EnoceanPortConnector connector = (EnoceanPortConnector)multi[i];
                switch (connector.EnoceanType)
                {
                    case EnoceanPortConnectorTypes.Total:
                        this.total = multi[i];
                        break;
                    case EnoceanPortConnectorTypes.Tariff:
                        this.tariff = multi[i];
                        break;
                    case EnoceanPortConnectorTypes.Temperature:
                        this.temperature = multi[i];
                        break;
                    case EnoceanPortConnectorTypes.BatteryLevels:
                        this.battery = multi[i];
                        break;
                    case EnoceanPortConnectorTypes.Locations:
                        // EnoceanSuffix is used directly as the index, so it must lie in 0..9.
                        this.locations[(Int32)connector.EnoceanSuffix] = connector;
                        break;
                }
            }
        }

        public override Byte DeviceType
        {
            get { return (Byte)deviceType; }
        }

        public override AnswerPacket ParsePacket(IParseData4 radioPacket4BS)
        {
            int i;
            Int32 value1;
            Int32 value2;
            Int32 startBit;
            Byte byteN;
            switch (deviceType)
            {
                case DeviceTypes.Counter_00:
                case DeviceTypes.Electricity_01:
                case DeviceTypes.Gas_02:
                    // Db3 is the high byte and Db1 the low byte; for example, Db3=0x01, Db2=0x00,
                    // Db1=0x10 give 65552.
                    value2 = radioPacket4BS.Db1 + radioPacket4BS.Db2 * 256 + radioPacket4BS.Db3 * 65536;
                    // The divisor is 1, 10 (bit 0), 100 (bit 1) or 1000 (both bits); with both
                    // bits set, 65552 becomes 65.552.
                    i = 1;
                    if (Bits.IsBitSet(radioPacket4BS.Db0, 0))
                    {
                        i *= 10;
                    }
                    if (Bits.IsBitSet(radioPacket4BS.Db0, 1))
                    {
                        i *= 100;
                    }
                    // Bit 2 chooses which connector gets the value, so each telegram updates only
                    // one of current and total, and the chosen connector must have been supplied.
                    if (Bits.IsBitSet(radioPacket4BS.Db0, 2))
                    {
                        current.Value = (DoubleN)((Double)value2 / i);
                    }
                    else
                    {
                        total.Value = (DoubleN)((Double)value2 / i);
                    }
                    // Tariff is the high nibble of Db0, so it ranges 0..15.
                    tariff.Value = (DoubleN)(radioPacket4BS.Db0 >> 4);
                    break;
                case DeviceTypes.TempLoad_04:
                    current.Value = (DoubleN)Bits.Get8from2(radioPacket4BS.Db2, radioPacket4BS.Db3, 2);
                    // Db1 is passed with the raw range 0..255 together with the temperature
                    // connector's Min, Max and decimal places.
                    temperature.Value = (DoubleN)MathMfc.RangeValue(radioPacket4BS.Db1, temperature.Min, temperature.Max, 0, Byte.MaxValue, temperature.DecimalPlaces);
                    Pack(radioPacket4BS);
                    break;
                case DeviceTypes.TempCont_05:
                    // Reads bits 7 down to 0 of Db3 and then bits 7 and 6 of Db2 into locations
                    // 0..9, while value1 counts the set bits. For example, Db3=0xC0 with only bit
                    // 7 of Db2 set turns on locations 0, 1 and 8 and gives a count of 3.
                    value1 = 0;
                    Int32 index = 0;
                    startBit = 7;
                    byteN = radioPacket4BS.Db3;
                    Pack(ref value1, ref index, byteN, ref startBit);
                    Pack(ref value1, ref index, byteN, ref startBit);
                    Pack(ref value1, ref index, byteN, ref startBit);
                    Pack(ref value1, ref index, byteN, ref startBit);
                    Pack(ref value1, ref index, byteN, ref startBit);
                    Pack(ref value1, ref index, byteN, ref startBit);
                    Pack(ref value1, ref index, byteN, ref startBit);
                    Pack(ref value1, ref index, byteN, ref startBit);
                    // startBit is reset for the second byte, but index is not, so Db2's bits
                    // continue at location 8.
                    startBit = 7;
                    byteN = radioPacket4BS.Db2;
                    Pack(ref value1, ref index, byteN, ref startBit);
                    Pack(ref value1, ref index, byteN, ref startBit);
                    current.Value = (DoubleN)value1;
                    temperature.Value = (DoubleN)MathMfc.RangeValue(radioPacket4BS.Db1, temperature.Min, temperature.Max, 0, Byte.MaxValue, temperature.DecimalPlaces);
                    Pack(radioPacket4BS);
                    break;
            }
            return null;
        }

        /// <summary>
        /// Shares the location index and bit position through ref parameters, so consecutive calls
        /// walk locations in order and bits from high to low; a set bit puts that location at its
        /// Max and adds one to data.
        /// </summary>
        private void Pack(ref Int32 data, ref Int32 locationIndex, Byte byteN, ref Int32 startBit)
        {
            PortConnector p = locations[locationIndex];
            if (Bits.IsBitSet(byteN, startBit))
            {
                data++;
                p.Value = (DoubleN)p.Max;
            }
            else
            {
                p.Value = (DoubleN)p.Min;
            }
            locationIndex++;
            startBit--;
        }

        private void Pack(IParseData4 radioPacket4BS)
        {
            // Starts at 3 and subtracts 1 for bit 0 and 2 for bit 1 of Db0, so neither bit gives
            // 3, both give 0, and bit 1 alone gives 1.
            Int32 data = 3;
            if (Bits.IsBitSet(radioPacket4BS.Db0, 0))
            {
                data--;
            }
            if (Bits.IsBitSet(radioPacket4BS.Db0, 1))
            {
                data -= 2;
            }
            battery.Value = (DoubleN)data;
        }
    }
}
