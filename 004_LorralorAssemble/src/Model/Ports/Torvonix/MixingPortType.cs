/*
 * Sensor and circuit kinds for a Torvonix mixing port, stored as bytes.
 */
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Extensions;

namespace Lorralor.Assemble.Model.Ports.Torvonix
{
    #region MixingPort
    public enum MixingPortType : byte { None, KTY10, PT1000, Strahlung, Analog, Thermo, Ni100 = 50, Ni120, Ni1000T60250, Ni1000T50150, Ni1000T60250LS, Ni1000T50150LS, Pt100, Pt200, Pt500,  Pt1000T200850,
        /// <summary>
        /// TemCorG and TempAlarmOG share 50 and 59; Hot restarts at 60, so Rücklauf is 64.
        /// </summary>
        TemCorG = Ni100, TempAlarmOG = Pt1000T200850, Hot = 60, Args, Mixing_Durchgang, Cold, Rücklauf }
    #endregion
}
