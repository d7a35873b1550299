/*
 * Power measure variants; the two 5A members follow the two base ones.
 */
namespace Lorralor.Assemble.Model.Ports.Oblerio
{
    public enum ThreePowerMeasurePortTypes : byte { Standard, NLM, Standard5A, NLM5A }
}
