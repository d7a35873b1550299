namespace Lorralor.Assemble.Model.Ports.Torvonix
{
    /// <summary>
    /// Inputs and outputs are interleaved, so direction cannot be read from a numeric range.
    /// </summary>
    public enum AnalogPortType : byte { None, Eingang_010V, Ausgang_010V, Eingang_420MA, Eingang_Stroemung, Eingang_Impuls, Eingang_PWM, Ausgang_PWM, Ausgang_420MA,
        _0_10V = Eingang_010V, Digital_0_24V = 9, Digital_0_10V, Vernier_Low, Vernier_High, DigitalInterrupt_DCF, ModbusDI_C2 }
}
