/*
 * Memory port kinds, delta or absolute and by value or by index, numbered 0 to 3.
 */
namespace Lorralor.Assemble.Model.Ports.Logic
{
    public enum MemoryPortTypes : byte { DeltaValue, DeltaIndex, AbsoluteValue, AbsoluteIndex  }
}
