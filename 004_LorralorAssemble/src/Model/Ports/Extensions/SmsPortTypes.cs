/*
 * Whether an SMS port sends (0) or reads (1) messages.
 */
namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public enum SmsPortTypes : byte { Send, Read }
}
