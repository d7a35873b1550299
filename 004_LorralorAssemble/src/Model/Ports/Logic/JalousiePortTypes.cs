/*
 * Jalousie port kinds; MitLamellen, at value 0, is the only member.
 */
namespace Lorralor.Assemble.Model.Ports.Logic
{
    public enum JalousiePortTypes : byte { MitLamellen }
}
