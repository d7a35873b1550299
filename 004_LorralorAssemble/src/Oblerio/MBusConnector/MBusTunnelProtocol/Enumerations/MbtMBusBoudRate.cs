using System;

namespace Oblerio.MBusConnector.MBusTunnelProtocol.Enumerations
{
    /// <summary>
    /// Defines the available baud rates of the M-Bus.
    /// </summary>
    [Flags]
    public enum MbtMBusBoudRate : byte
    {
        Bd300 = 0,
        Bd2400 = 1,
        Bd9600 = 2,
        /// <summary>
        /// Default is 3. All four members use values 0 through 3.
        /// </summary>
        Default = 3
    }
}
