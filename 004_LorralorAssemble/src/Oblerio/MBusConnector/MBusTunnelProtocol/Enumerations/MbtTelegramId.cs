namespace Oblerio.MBusConnector.MBusTunnelProtocol.Enumerations
{
    /// <summary>
    /// translates telegram identifier of the tunnel protocol messages
    /// </summary>
    public enum MbtTelegramId : byte
    {
        /// <summary>
        /// UnknownMsg is 0xFF, not 0. default(MbtTelegramId) is 0, which has no named member.
        /// </summary>
        UnknownMsg = 0xFF,
        C2MInit = 0x01,
        C2MStatusReq = 0x02,
        M2CStatusRsp = 0x03,
        C2MMbusMsg = 0x04,
        M2CMbusMsg = 0x05,
        C2MMirrorTunnelMsg = 0x99,
        M2CMirrorTunnelMsg = 0x9A,
        C2MStatisticsReq = 0x9B,
        M2CStatisticsRsp = 0x9C
    }
}
