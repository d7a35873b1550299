/*
 * Base class for A5 four-byte telegram parsers. Subclasses pass a FunctionTypes code and implement
 * the IParseData4 overload, which the IParseBase overload calls only for four-byte packets
 * carrying data.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
    using Lorralor.Assemble.Model.Communication.EnOcean.common;
    using Lorralor.Assemble.Model.Compatibility;
    using Lorralor.Assemble.Model.Ports.Extensions;

    public abstract class RadioPacket4BSParser_A5 : EEPParser
    {
        /// <summary>
        /// Each value is the function byte code reported through FunctionType; e.g. MultiFunc_14
        /// yields 0x14.
        /// </summary>
        public enum FunctionTypes : byte
        {
            Temperature_02 = 0x02,
            TempHumid_04 = 0x04,
            Barometric_05 = 0x05,
            LightSensor_06 = 0x06,
            OccupancySensor_07 = 0x07,
            LightTempOccuSensor_08 = 0x08,
            Gas_09 = 0x09,
            RoomOperating_10 = 0x10,
            ControllerStatus_11 = 0x11,
            AutoMeterReading_12 = 0x12,
            Environment_13 = 0x13,
            MultiFunc_14 = 0x14,
            HVAC_20 = 0x20,
            DigitalInput_30 = 0x30,
            EnergyManag_37 = 0x37,
            CentralCommand_38 = 0x38,
            Universal_3F = 0x3F
        }

        FunctionTypes functionType;

        

        public abstract AnswerPacket ParsePacket(IParseData4 packet);


        public RadioPacket4BSParser_A5(FunctionTypes functionType) : base(EnoceanRadioTypes.Radio4BS_A5)
        {
            this.functionType = functionType;
        }

        public override byte FunctionType => (byte)functionType;

        /// <summary>
        /// Four-byte packets without data and packets of any other kind are only logged at debug
        /// level. Both paths end in null, as does a typed parse that returns null.
        /// </summary>
        public override AnswerPacket ParsePacket(IParseBase packet)
        {
            if (packet is IParseData4)
            {
                IParseData4 parse4 = (IParseData4)packet;
                if (parse4.IsData)
                {
                    return ParsePacket(parse4);
                }
                else
                {
                    LogMfc.Debug("<--- ");
                }
            }
            else
            {
                LogMfc.Debug("not: ");
            }
            return null;
        }
    }
}
