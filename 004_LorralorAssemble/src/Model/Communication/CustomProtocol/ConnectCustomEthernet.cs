/*
 * Builds the custom-protocol connection from interface settings, choosing a UDP connector when the
 * Custom2 flag is set and a TCP one otherwise, and taking write, read and prefix timeouts from the
 * settings.
 */
using System.Net;

using Lorralor.Assemble.Model.Communication.Interfaces;

namespace Lorralor.Assemble.Model.Communication.CustomProtocol
{
    public class ConnectCustomEthernet : ConnectCustomBase
    {
        private bool _useUdp;

        public ConnectCustomEthernet(CommunicationInterface connectInfo)
        {
            // Must be read first, because AdjustTimeout depends on it.
            _useUdp = connectInfo.GetBoolSetting(InterfaceSettingIndex.Custom2);

            WaitAfterWriteTimeout = connectInfo.GetIntSetting(
                InterfaceSettingIndex.SleepTime, int.MinValue);
            // The prefix wait reuses the SleepTime value that also sets the pause after each
            // write.
            WaitForPrefixTimeout = AdjustTimeout(WaitAfterWriteTimeout);

            WriteTimeout = AdjustTimeout(connectInfo
                .GetIntSetting(InterfaceSettingIndex.SendTimeout, int.MinValue));

            ReadTimeout = AdjustTimeout(connectInfo
                .GetIntSetting(InterfaceSettingIndex.ReceiveTimeout, int.MinValue));

            string ip = connectInfo.GetStringSetting(
                InterfaceSettingIndex.IP);
            int port = connectInfo.GetIntSetting(
                InterfaceSettingIndex.Port, int.MinValue);
            if (_useUdp)
            {
                // IPAddress.Parse throws FormatException on an invalid address string, so a bad IP
                // fails construction when UDP is selected.
                IPAddress address = IPAddress.Parse(ip);
                _connector = new UdpProtocolConnector(address, port);
                return;
            }
            _connector = new TcpIpProtocolConnector(ip, port);
        }
        /// <summary>
        /// For UDP a timeout of 0 becomes -1; any other value, and every value for TCP, passes
        /// through unchanged.
        /// </summary>
        private int AdjustTimeout(int tmpTimeout)
        {
            if (_useUdp)
            {
                if (tmpTimeout == 0) return -1;
                return tmpTimeout;
            }

            return tmpTimeout;
        }
    }
}
