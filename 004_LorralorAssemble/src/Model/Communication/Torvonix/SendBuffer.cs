/*
 * Wraps a single public byte array, null until a caller assigns it.
 */
namespace Lorralor.Assemble.Model.Communication.Torvonix
{
	public class SendBuffer
	{
        public byte[] Buffer;
	}
}
