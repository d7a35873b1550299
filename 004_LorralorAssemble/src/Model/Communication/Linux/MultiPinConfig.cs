/*
 * Byte-sized pin modes, with Single as the zero default.
 */
namespace Lorralor.Assemble.Model.Communication.Linux
{
    public enum MultiPinConfig : byte
    {
        Single = 0,
        PT1000 = 1,
        PWM = 2,
        GPIO = 3,
        Boolean = 4,
        String = 5,
    }
}
