/*
 * Nayax port variants; Onyx, at value 0, is the only member.
 */
namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public enum NayaxPortTypes : byte { Onyx }
}
