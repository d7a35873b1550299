/*
 * Delay port kinds: Delay is 0 and Damp is 1, stored as bytes.
 */
namespace Lorralor.Assemble.Model.Ports.Logic
{
    public enum DelayPortTypes : byte { Delay, Damp }

}
