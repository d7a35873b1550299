/*
 * Output kinds V010 (1) and PWM (2); zero has no name.
 */
namespace Lorralor.Assemble.Model.Ports.Torvonix
{
    public enum PID010VPortType : byte { V010 = 1, PWM }
}
