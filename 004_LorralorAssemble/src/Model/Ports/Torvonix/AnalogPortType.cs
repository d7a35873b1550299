namespace Lorralor.Assemble.Model.Ports.Torvonix
{
    /// <summary>
    /// Inputs and outputs are interleaved, so direction cannot be read from a numeric range.
    /// </summary>
    public enum AnalogPortType : byte { None, Eingang_010V, Ausgang_010V, Eingang_420MA, Eingang_Stroemung, Eingang_Impuls, Eingang_PWM, Ausgang_PWM, Ausgang_420MA,
        // The TorvonixModbus names: the module config code each writes (0x20, 0x70, 0x80, 0x91, 0x90, 0x24, 0x25) is the one the RS485 driver writes for these members.
        _0_10V = Ausgang_010V, Digital_0_24V = Eingang_010V, Digital_0_10V = Eingang_420MA, Vernier_Low = Ausgang_PWM, Vernier_High = Eingang_PWM, DigitalInterrupt_DCF = Eingang_Stroemung, ModbusDI_C2 = Eingang_Impuls }
}
