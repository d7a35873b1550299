/*
 * Handles the controller status profile (function 0x11). ParsePacket ignores incoming telegrams
 * and returns null. SetValue builds an outgoing 4BS telegram only for
 * TemperatureControllerOutput_02 from an input connector that holds a value, and in every case it
 * returns OK.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
    using Lorralor.Assemble.Model.Common;
    using Lorralor.Assemble.Model.Communication.EnOcean.common;
    using Lorralor.Assemble.Model.Compatibility;
    using Lorralor.Assemble.Model.Connect;
    using Lorralor.Assemble.Model.Ports.Extensions;

    public class ControllerStatusParser_A511 : RadioPacket4BSParser_A5, IEnoceanSetValue
	{
		/// <summary>
		/// ExtendedLightingStatus_04 has the value 0x04, distinct from BlindStatus_03, so the two
		/// can be told apart by value.
		/// </summary>
		public enum DeviceTypes : byte
		{
			LightingController_01 = 0x01,
			TemperatureControllerOutput_02 = 0x02,
			BlindStatus_03 = 0x03,
			ExtendedLightingStatus_04 = 0x04
		}
		private DeviceTypes deviceType;
		private PortConnector outPos;

		public ControllerStatusParser_A511(DeviceTypes deviceType, PortConnector outPos, PortConnector[] multiOutputs)
			: base(FunctionTypes.ControllerStatus_11)
		{
			this.deviceType = deviceType;
			this.outPos = outPos;
		}

		public override byte DeviceType
		{
			get { return (byte)deviceType; }
		}

		public override AnswerPacket ParsePacket(IParseData4 radioPacket4BS)
		{
			return null;
		}

		public ResultInfo SetValue(EnoceanPortConnector connector, out AnswerPacket answer)
		{
			answer = null;

			// For other device types, for output connectors, or when the connector has no value,
			// answer stays null, which callers must accept as nothing to send.
			if (deviceType==DeviceTypes.TemperatureControllerOutput_02 &&  connector.IsInput)
			{
				if (connector.Value.HasValue)
				{
					answer = Serialize(connector);
				}
				return ResultInfo.OK;
			}
            return ResultInfo.OK;
		}

        private AnswerPacket Serialize(EnoceanPortConnector connector)
        {
			AnswerPacket4BS packet = new AnswerPacket4BS(EnoceanRadioTypes.Radio4BS_A5);
			packet.IsData = true;
			// Bit 3 of Db0 is set, which in the 4BS layout marks a data telegram rather than
			// teach-in, and bit 4 is also set.
			packet.Db0 = Bits.SetBit(packet.Db0, 3, true);
			packet.Db0 = Bits.SetBit(packet.Db0, 4, true);
			// The connector value goes to RangeValue with its Min and Max and the raw range
			// 0..255, and the result is cast to one byte in Db3.
			packet.Db3 = (byte)MathMfc.RangeValue(connector.Value.Value, connector.Min, connector.Max, 0, 255);
			return packet;
        }
	}
}
