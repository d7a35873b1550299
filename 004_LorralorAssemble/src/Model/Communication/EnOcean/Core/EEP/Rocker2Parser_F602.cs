/*
 * Decodes F6-02 two-rocker switch telegrams. The rocker base receives the energy-bow port and the
 * output ports, ParsePacket hands the packet to the base's ParseRockerPacket, and ParseDeviceType
 * supplies the per-type decoding of dataByte. The constructor also fixes the buttonUpIsI port at
 * Min or Max depending on the device type.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
    using Lorralor.Assemble.Model.Common;
    using Lorralor.Assemble.Model.Communication.EnOcean.common;
    using Lorralor.Assemble.Model.Connect;

    public class Rocker2Parser_F602 : RockerParserBase_F6
    {
        public enum DeviceTypes : byte
        {        
            LightBlindStyle1_01 = 0x01,
            LightBlindStyle2_02 = 0x02,
            LightStyle1_03 = 0x03,
            LightBlindERP2_04 = 0x04
        }
        /// <summary>
        /// Gives each of the four buttons a number from 0 to 3.
        /// </summary>
        public enum Suffixes : byte
        {
            ButtonAI = 0,
            ButtonAO = 1,
            ButtonBI = 2,
            ButtonBO = 3
        }

        DeviceTypes deviceType;

        public Rocker2Parser_F602(DeviceTypes deviceType,PortConnector energyBow, PortConnector[] multiOutputs) : base(FunctionTypes.Rocker2_02, energyBow, multiOutputs)
        {
            this.deviceType = deviceType;
            // Only LightBlindStyle1_01 sets buttonUpIsI to Min; the other three types set it to
            // Max.
            switch (deviceType)
            {
                case DeviceTypes.LightBlindStyle1_01:
                    buttonUpIsI.Value = buttonUpIsI.Min;
                    break;
                case DeviceTypes.LightBlindStyle2_02:
                    buttonUpIsI.Value = buttonUpIsI.Max;
                    break;
                case DeviceTypes.LightStyle1_03:
                    buttonUpIsI.Value = buttonUpIsI.Max;
                    break;
                case DeviceTypes.LightBlindERP2_04:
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
        /// The two light-blind style types share the base's ParseButtonsStyle1or2. The other two
        /// types set simButtons to 1 and decode dataByte here, acting on it only when nuState is
        /// true.
        /// </summary>
        protected override void ParseDeviceType(bool nuState)
        {
            switch (deviceType)
            {
                case DeviceTypes.LightBlindStyle1_01:
                case DeviceTypes.LightBlindStyle2_02:
                    ParseButtonsStyle1or2(nuState);
                    break;
                //Light style 1
                case DeviceTypes.LightStyle1_03:
                    simButtons = 1;
                    if (nuState)
                    {
                        // setButtons is cleared here, whereas ERP2 sets it. Code 0x30 only raises
                        // buttonAO to Max, the other three codes call ToggleButtons with the pairs
                        // as listed, and any other dataByte leaves every port unchanged.
                        setButtons = false;
                        switch (dataByte)
                        {
                            case 0x30:
                                buttonAO.Value = buttonAO.Max;
                                break;
                            case 0x10:
                                ToggleButtons(buttonAO, buttonAI);
                                break;
                            case 0x70:
                                ToggleButtons(buttonBI, buttonBO);
                                break;
                            case 0x50:
                                ToggleButtons(buttonBO, buttonBI);
                                break;
                        }
                    }
                    break;
                //Light Blind ERP2
                case DeviceTypes.LightBlindERP2_04:
                    simButtons = 1;
                    // ERP2 sets setButtons even when nuState is false, but reads the flags only
                    // when it is true. Bit 7 of dataByte gives energyBowState and bits 3 to 0 give
                    // bBI, bBO, bAI and bAO; e.g. 0x81 sets only energyBowState and bAO.
                    setButtons = true;
                    if (nuState)
                    {
                        energyBowState = Bits.GetBool(dataByte, 7);
                        bBI = Bits.GetBool(dataByte, 3);
                        bBO = Bits.GetBool(dataByte, 2);
                        bAI = Bits.GetBool(dataByte, 1);
                        bAO = Bits.GetBool(dataByte, 0);
                    }
                    break;
            }
        }


    }
}
