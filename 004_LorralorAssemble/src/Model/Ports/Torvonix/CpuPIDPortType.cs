/*
 * PID sensor inputs: KTY10 or PT1000, each in a Phase or a Welle variant.
 */
namespace Lorralor.Assemble.Model.Ports.Torvonix
{
    public enum CpuPIDPortType : byte { None, KTY10Phase, PT1000Phase, KTY10Welle, PT1000Welle }
}
