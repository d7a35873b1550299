/*
 * Flip-flop modes: RS is 0, value 1 has no name, and DLatch starts at 2.
 */
namespace Lorralor.Assemble.Model.Ports.Logic
{
    public enum FlipFlopPortTypes : byte { RS, DLatch = 0x02, Monoflop, AStabMul }

}
