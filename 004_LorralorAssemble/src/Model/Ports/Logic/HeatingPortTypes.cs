/*
 * Heating port kinds; KURVE, at value 0, is the only member.
 */
namespace Lorralor.Assemble.Model.Ports.Logic
{
    public enum HeatingPortTypes : byte { KURVE }
}
