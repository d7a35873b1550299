/*
 * Decodes F6-03 four-rocker switch telegrams through the rocker base. ParsePacket defers to
 * ParseRockerPacket, and ParseDeviceType sends both device types to the base's
 * ParseButtonsStyle1or2. The two types differ only in the constructor, where Style 1 sets
 * buttonUpIsI to Min and Style 2 sets it to Max.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
    using Lorralor.Assemble.Model.Communication.EnOcean.common;
    using Lorralor.Assemble.Model.Connect;

    public class Rocker4Parser_F603 : RockerParserBase_F6
    {
        public enum DeviceTypes : byte
        {
            LightBlindStyle1_01 = 0x01,
            LightBlindStyle2_02 = 0x02
        }
        /// <summary>
        /// Numbers the eight buttons from 0 to 7, two for each letter A to D.
        /// </summary>
        public enum Suffixes : byte
        {
            ButtonAI = 0,
            ButtonAO = 1,
            ButtonBI = 2,
            ButtonBO = 3,
            ButtonCI = 4,
            ButtonCO = 5,
            ButtonDI = 6,
            ButtonDO = 7
        }

        DeviceTypes deviceType;

        public Rocker4Parser_F603(DeviceTypes deviceType,PortConnector energyBow, PortConnector[] multiOutputs) : base(FunctionTypes.Rocker4_03, energyBow, multiOutputs)
        {
            this.deviceType = deviceType;
            switch (deviceType)
            {
                case DeviceTypes.LightBlindStyle1_01:
                    buttonUpIsI.Value = buttonUpIsI.Min;
                    break;
                case DeviceTypes.LightBlindStyle2_02:
                    buttonUpIsI.Value = buttonUpIsI.Max;
                    break;
            }
        }


        public override byte DeviceType => (byte)deviceType;

        public override AnswerPacket ParsePacket(IParseData0 radioPacket)
        {
            return ParseRockerPacket(radioPacket);
        }

        /// <summary>
        /// A device type value outside the two enum members makes ParseDeviceType do nothing.
        /// </summary>
        protected override void ParseDeviceType(bool nuState)
        {
            switch (deviceType)
            {
                //Light Blind Style 1
                case DeviceTypes.LightBlindStyle1_01:
                //Light Blind Style 2
                case DeviceTypes.LightBlindStyle2_02:
                    ParseButtonsStyle1or2(nuState);
                    break;
            }
        }




    }
}
