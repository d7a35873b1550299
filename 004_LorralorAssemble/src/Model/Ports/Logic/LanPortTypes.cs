/*
 * LAN port kinds WOL, TCP, UDP and HTTP, numbered 0 to 3.
 */
namespace Lorralor.Assemble.Model.Ports.Logic
{
    public enum LanPortTypes : byte { WOL, TCP, UDP, HTTP }
}
