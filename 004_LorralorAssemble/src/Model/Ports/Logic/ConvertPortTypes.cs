/*
 * Conversion kinds; the descriptive names share their values with N2N, B2N, N2B and B2B.
 */
namespace Lorralor.Assemble.Model.Ports.Logic
{
    public enum ConvertPortTypes : byte { N2N, B2N, N2B, B2B, Linear = N2N, Switch = B2N, InputRange = N2B, Bool = B2B }
}
