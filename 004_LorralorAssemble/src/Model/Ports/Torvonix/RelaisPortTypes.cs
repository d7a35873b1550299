/*
 * Relay port kinds Standard (0) and Manual (1), stored as bytes.
 */
namespace Lorralor.Assemble.Model.Ports.Torvonix
{
    public enum RelaisPortTypes : byte { Standard, Manual }
}
