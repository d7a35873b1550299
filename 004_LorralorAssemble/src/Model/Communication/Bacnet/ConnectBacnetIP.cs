using System;
using System.Net;
using System.Net.Sockets;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication.Interfaces;

namespace Lorralor.Assemble.Model.Communication.Bacnet
{
    /// <summary>
    /// BACnet/IP (Annex J): requests go out as BVLC Original-Unicast-NPDU over UDP.
    /// </summary>
    public class ConnectBacnetIP : ConnectBacnetBase
    {
        private readonly CommunicationInterface _connectInfo;
        private readonly ushort _deviceId;
        private readonly uint _port;
        private readonly int _localPort;
        private readonly int _sendTimeout;
        private readonly int _receiveTimeout;
        private UdpClient _udp;
        private readonly object _lock = new object();

        public ConnectBacnetIP(CommunicationInterface oConnectInfo, ushort deviceId, uint port, int localPort, int iSendTimeout, int iReceiveTimeout)
        {
            _connectInfo = oConnectInfo;
            _deviceId = deviceId;
            _port = port;
            _localPort = localPort;
            // missing settings arrive as Int32.MinValue
            _sendTimeout = iSendTimeout > 0 ? iSendTimeout : 1000;
            _receiveTimeout = iReceiveTimeout > 0 ? iReceiveTimeout : 3000;
        }

        public override void Connect()
        {
            lock (_lock)
            {
                Disconnect();
                // Custom1 names the own UDP port; without it the standard port is taken
                int local = _port > 0 && _port <= 65535 ? (int)_port : _localPort;
                _udp = new UdpClient(new IPEndPoint(IPAddress.Any, local));
                _udp.Client.SendTimeout = _sendTimeout;
                _udp.Client.ReceiveTimeout = _receiveTimeout;
            }
        }

        public override void Disconnect()
        {
            lock (_lock)
            {
                if (_udp != null)
                {
                    _udp.Close();
                    _udp = null;
                }
            }
        }

        public override bool IsInitialize()
        {
            return _udp != null;
        }

        protected override byte[] SendConfirmedRequest(string ip, ushort port, byte[] npdu, byte invokeId, bool trace)
        {
            lock (_lock)
            {
                if (_udp == null)
                    throw new InvalidOperationException("BACnet connection not initialized");
                byte[] frame = new byte[npdu.Length + 4];
                frame[0] = 0x81;
                frame[1] = 0x0A;
                frame[2] = (byte)(frame.Length >> 8);
                frame[3] = (byte)frame.Length;
                Array.Copy(npdu, 0, frame, 4, npdu.Length);
                IPEndPoint target = new IPEndPoint(IPAddress.Parse(ip), port);
                if (trace)
                    LogMfc.Debug("BACnet TX " + target + ": " + BitConverter.ToString(frame));
                _udp.Send(frame, frame.Length, target);

                DateTime end = DateTime.Now.AddMilliseconds(_receiveTimeout);
                while (DateTime.Now < end)
                {
                    IPEndPoint from = null;
                    byte[] rx;
                    try
                    {
                        rx = _udp.Receive(ref from);
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
                    {
                        break;
                    }
                    if (trace)
                        LogMfc.Debug("BACnet RX " + from + ": " + BitConverter.ToString(rx));
                    byte[] apdu = GetApdu(rx);
                    // answers: ComplexACK, SimpleACK, Error, Reject, Abort all carry the invoke id
                    if (apdu != null && apdu.Length >= 2 && (apdu[0] & 0xF0) >= 0x20 && apdu[1] == invokeId)
                        return apdu;
                }
                throw new TimeoutException("BACnet: no answer from " + target);
            }
        }

        /// <summary>
        /// Skips BVLC and NPDU header (with optional destination and source specifiers).
        /// </summary>
        private static byte[] GetApdu(byte[] rx)
        {
            if (rx.Length < 6 || rx[0] != 0x81 || rx[4] != 0x01)
                return null;
            byte control = rx[5];
            if ((control & 0x80) != 0)
                return null; // network layer message
            int pos = 6;
            if ((control & 0x20) != 0)
                pos += 3 + rx[pos + 2];
            if ((control & 0x08) != 0)
                pos += 3 + rx[pos + 2];
            if ((control & 0x20) != 0)
                pos++; // hop count
            if (pos >= rx.Length)
                return null;
            byte[] apdu = new byte[rx.Length - pos];
            Array.Copy(rx, pos, apdu, 0, apdu.Length);
            return apdu;
        }
    }
}
