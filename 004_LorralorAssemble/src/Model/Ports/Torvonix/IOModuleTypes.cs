namespace Lorralor.Assemble.Model.Ports.Torvonix
{
    /// <summary>
    /// Module type codes. Module10IORS485 is 11, the type whose kombi mode is fixed (PhasePortMfc).
    /// </summary>
    public static class IOModuleTypes
    {
        public const ushort Module10IORS485 = 11;
        public const ushort Module21ControllerChem = 21;
    }
}
