/*
 * Boolean port kinds AND (0), OR (1) and XOR (2), stored as bytes.
 */
namespace Lorralor.Assemble.Model.Ports.Logic
{
    public enum BooleanPortTypes : byte { AND, OR, XOR }
}
