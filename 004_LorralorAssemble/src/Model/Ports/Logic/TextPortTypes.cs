/*
 * Text port kinds, bytes or words and in or out, numbered 0 to 3.
 */
namespace Lorralor.Assemble.Model.Ports.Logic
{
    public enum TextPortTypes : byte { OUTBYTES, INBYTES, OUTWORDS, INWORDS }
}
