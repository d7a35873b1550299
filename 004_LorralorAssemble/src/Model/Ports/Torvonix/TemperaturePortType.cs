/*
 * Sensor kinds for a Torvonix temperature port, stored as bytes with gaps.
 */
namespace Lorralor.Assemble.Model.Ports.Torvonix
{
    public enum TemperaturePortType : byte { None, KTY10, PT1000, Strahlung, Stroemung, Impuls, Widerstand, Wmz, Ni100 = 50, Ni120, Ni1000T60250, Ni1000T50150, Ni1000T60250LS, Ni1000T50150LS, Pt100, Pt200, Pt500, Pt1000T200850,
        /// <summary>
        /// DigitalInterrupt shares 4 with Stroemung, and 8 to 49 are unused. Fe_K restarts
        /// numbering at 60, so Custom ends at 76.
        /// </summary>
        DigitalInterrupt = Stroemung, Fe_K = 60, C_W5, C_W3, Pt1000C, NI100_DIN43760, D_Pt50, D_Pt100, Pt100C, B_Pt10, _010V_2,
        WMZ_Pulse_C2, WMZ_Pulse_C1_DI, NTC_20K, NTC_10K, NTC_1K, DigitalInterrupt_Pulsecounter_C2, Custom }
}
