/*
 * Aggregation kinds MAX, MIN, AVG and SUM, numbered 0 to 3.
 */
namespace Lorralor.Assemble.Model.Ports.Logic
{
    public enum MinMaxPortTypes : byte { MAX, MIN, AVG, SUM }
}
