/*
 * Multiplexer port kinds RemoveOld, KeepOld and Flags, numbered 0 to 2.
 */
namespace Lorralor.Assemble.Model.Ports.Logic
{
    public enum MuxPortTypes : byte { RemoveOld, KeepOld, Flags }

}
