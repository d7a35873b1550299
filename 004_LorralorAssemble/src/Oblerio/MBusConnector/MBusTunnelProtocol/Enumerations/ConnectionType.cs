namespace Oblerio.MBusConnector.MBusTunnelProtocol.Enumerations
{
    /// <summary>
    /// Defines the available connection between the MBuTunnelController and either UART
    /// or TPC/IP
    /// </summary>
    public enum ConnectionType
    {
        /// <summary>
        /// Rs232 is 0, so an unassigned ConnectionType selects the serial link.
        /// </summary>
        Rs232 = 0,
        Tcpip = 1,
    }
}
