/*
 * Arithmetic port kinds ADD, SUB, MUL and DIV, numbered 0 to 3.
 */
namespace Lorralor.Assemble.Model.Ports.Logic
{
    public enum ComputePortTypes : byte { ADD, SUB, MUL, DIV }
}
