/*
 * Byte constants 0 to 4, with the same values as ResponsePacket.ReturnCodes OK to OperationDenied.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
	public class ReturnCodes
	{
		public const byte OK = 0;

		public const byte ERROR = 1;

		public const byte NOT_SUPPORTED = 2;

		public const byte WRONG_PARAM = 3;

		public const byte OPERATION_DENIED = 4;
	}
}
