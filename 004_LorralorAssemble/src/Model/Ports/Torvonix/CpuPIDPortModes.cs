/*
 * Byte-backed PID modes, plus a ushort UI copy that adds Deactivated at 0xFFFF.
 */
namespace Lorralor.Assemble.Model.Ports.Torvonix
{
    public enum CpuPIDPortModes : byte { Stroemung, Extern, StrOrExt, StrAndExt }
    public enum CpuPIDPortModesUI : ushort { Stroemung, Extern, StrOrExt, StrAndExt, Deactivated = 0xffff }
}
