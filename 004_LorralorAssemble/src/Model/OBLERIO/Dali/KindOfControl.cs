/*
 * DALI control kinds: gear, device and two further families, numbered 0 to 3.
 */
namespace Lorralor.Assemble.Model.OBLERIO.Dali
{
    public enum KindOfControl { ControlGear, ControlDevice, ControlOsram, ControlTridonic }
}
