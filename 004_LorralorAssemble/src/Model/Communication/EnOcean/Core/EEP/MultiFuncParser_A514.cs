/*
 * Decodes A5-14 multi-function sensor telegrams. The constructor sorts an array of ports into
 * switch, vibration and illumination slots by their Enocean type. ParsePacket fills voltage from
 * Db3, then fills only the slots listed for the device type. A slot that the chosen device type
 * does not use may stay null, but every slot it does use must have been supplied in the array.
 * Every call returns null in place of an AnswerPacket.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
    using Lorralor.Assemble.Model.Common;
    using Lorralor.Assemble.Model.Communication.EnOcean.common;
    using Lorralor.Assemble.Model.Compatibility;
    using Lorralor.Assemble.Model.Connect;
    using Lorralor.Assemble.Model.Drawing;
    using Lorralor.Assemble.Model.Ports.Extensions;

    public class MultiFuncParser_A514 : RadioPacket4BSParser_A5
    {
        public enum DeviceTypes : byte
        {
            MonCon_01 = 0x01,
            MonConIllu_02 = 0x02,
            MonConVibr_03 = 0x03,
            MonConIlluVibr_04 = 0x04,
            MonVibr_05 = 0x05,
            MonVibrIllu_06 = 0x06
        }

        public const double VOLT_SCALE_MAX = 5.0;

        DeviceTypes deviceType;
        PortConnector switchCont;
        PortConnector voltage;
        PortConnector illu;
        PortConnector vibr;

        /// <summary>
        /// Each element of multi must be an EnoceanPortConnector or the cast throws; elements of
        /// other Enocean types are ignored, and if two share a type the later one wins.
        /// </summary>
        public MultiFuncParser_A514(DeviceTypes deviceType, PortConnector voltage, PortConnector[] multi) : base(FunctionTypes.MultiFunc_14)
        {
            this.deviceType = deviceType;
            this.voltage = voltage;
            for (int i = 0; i < multi.Length; i++)
            {
                switch (((EnoceanPortConnector)multi[i]).EnoceanType)
                {
                    case EnoceanPortConnectorTypes.Switch:
                        switchCont = multi[i];
                        break;
                    case EnoceanPortConnectorTypes.Vibrations:
                        vibr = multi[i];
                        break;
                    case EnoceanPortConnectorTypes.Illumination:
                        illu = multi[i];
                        break;
                }
            }
        }

        public override byte DeviceType => (byte)deviceType;

        public override AnswerPacket ParsePacket(IParseData4 radioPacket4BS)
        {
            //Voltage
            if (radioPacket4BS.Db3 > voltage.Max)
            {
                voltage.Value = NullReasons.SensorRangeExceeded;
            }
            else
            {
                voltage.Value = MathMfc.RangeValue(radioPacket4BS.Db3, voltage.Min, voltage.Max, 0.0, 250.0, (int)voltage.DecimalPlaces);
            }

            // Bit 0 of Db0 drives the switch port and bit 1 drives the vibration port, each set to
            // Max or Min. Types 01 to 04 carry the switch, 03 to 06 carry vibration, and 02, 04
            // and 06 carry illumination. A device type outside the enum updates only voltage.
            switch (deviceType)
            {
                //Digital input and digital input
                case DeviceTypes.MonCon_01:
                    switchCont.Value = Bits.IsBitSet(radioPacket4BS.Db0, 0) ? switchCont.Max : switchCont.Min;
                    break;
                //Digital input, digital input and illumination
                case DeviceTypes.MonConIllu_02:
                    if (radioPacket4BS.Db3 > illu.Max)
                    {
                        illu.Value = NullReasons.SensorRangeExceeded;
                    }
                    else
                    {
                        // Illumination is scaled from Db2 with an input span of 0 to 250 onto the
                        // illumination port's Min and Max.
                        illu.Value = MathMfc.RangeValue(radioPacket4BS.Db2, illu.Min, illu.Max, 0.0, 250.0, (int)voltage.DecimalPlaces);
                    }
                    switchCont.Value = Bits.IsBitSet(radioPacket4BS.Db0, 0) ? switchCont.Max : switchCont.Min;
                    break;
                //Digital input, digital input and vibration
                case DeviceTypes.MonConVibr_03:
                    vibr.Value = Bits.IsBitSet(radioPacket4BS.Db0, 1) ? vibr.Max : vibr.Min;
                    switchCont.Value = Bits.IsBitSet(radioPacket4BS.Db0, 0) ? switchCont.Max : switchCont.Min;
                    break;
                //Digital input, digital input, illumination and vibration
                case DeviceTypes.MonConIlluVibr_04:
                    if (radioPacket4BS.Db3 > illu.Max)
                    {
                        illu.Value = NullReasons.SensorRangeExceeded;
                    }
                    else
                    {
                        illu.Value = MathMfc.RangeValue(radioPacket4BS.Db2, illu.Min, illu.Max, 0.0, 250.0, (int)voltage.DecimalPlaces);
                    }
                    vibr.Value = Bits.IsBitSet(radioPacket4BS.Db0, 1) ? vibr.Max : vibr.Min;
                    switchCont.Value = Bits.IsBitSet(radioPacket4BS.Db0, 0) ? switchCont.Max : switchCont.Min;
                    break;
                //Vibration
                case DeviceTypes.MonVibr_05:
                    vibr.Value = Bits.IsBitSet(radioPacket4BS.Db0, 1) ? vibr.Max : vibr.Min;
                    break;
                //Illumination and vibration
                case DeviceTypes.MonVibrIllu_06:
                    if (radioPacket4BS.Db3 > illu.Max)
                    {
                        illu.Value = NullReasons.SensorRangeExceeded;
                    }
                    else
                    {
                        illu.Value = MathMfc.RangeValue(radioPacket4BS.Db2, illu.Min, illu.Max, 0.0, 250.0, (int)voltage.DecimalPlaces);
                    }
                    vibr.Value = Bits.IsBitSet(radioPacket4BS.Db0, 1) ? vibr.Max : vibr.Min;
                    break;
            }
            return null;
        }
    }
}
