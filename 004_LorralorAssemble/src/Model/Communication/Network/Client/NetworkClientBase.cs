using System;
using System.Net;
using System.Net.Sockets;

namespace Lorralor.Assemble.Model.Communication.Network.Client
{
    /// <summary>
    /// Client end of a TCP connection that sends and receives whole messages in the framing of
    /// ApplicationLayerTransmitionControl and reports what happens through OnClientEvent.
    /// </summary>
    public class NetworkClientBase
    {
        public enum ClientEventTypeEnum
        {
            Accepted,
            Connected,
            MessageReceived,
            RemoteSideDisconnected,
            Error,
            MessageSent,
            RawDataReceived,
            None,
            Disconnected
        }

        public delegate void DelegateClientEventMethod(ClientEventTypeEnum cltEvent, object data);

        public event DelegateClientEventMethod OnClientEvent;

        private byte[] buffer = new byte[0];

        public NetworkClientBase(CommunicationSettings settings)
        {
            Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        }

        public Socket Socket { get; private set; }

        public void Connect(IPEndPoint endPoint)
        {
            Socket.Connect(endPoint);
            RaiseEvent(ClientEventTypeEnum.Connected, endPoint);
        }

        public bool TestConnect(IPEndPoint endPoint, int timeout)
        {
            IAsyncResult result = Socket.BeginConnect(endPoint, null, null);
            if (result.AsyncWaitHandle.WaitOne(timeout) && Socket.Connected)
            {
                Socket.EndConnect(result);
                return true;
            }
            Socket.Close();
            return false;
        }

        public void Disconnect()
        {
            try
            {
                if (Socket.Connected)
                {
                    Socket.Shutdown(SocketShutdown.Both);
                }
            }
            catch (SocketException) { }
            Socket.Close();
            RaiseEvent(ClientEventTypeEnum.Disconnected, null);
        }

        /// <summary>
        /// sendData is the message type followed by the payload.
        /// </summary>
        public void Send(byte[] sendData)
        {
            byte[] payload = new byte[sendData.Length - 1];
            Array.Copy(sendData, 1, payload, 0, payload.Length);
            if (!ApplicationLayerTransmitionControl.SendPrefix(Socket, sendData[0], ref payload))
            {
                throw new SocketException((int)SocketError.ConnectionReset);
            }
            RaiseEvent(ClientEventTypeEnum.MessageSent, sendData);
        }

        /// <summary>
        /// Reads until one whole message has arrived and hands it on as MessageReceived (type
        /// followed by payload). False when the connection ended or failed.
        /// </summary>
        public bool Receive()
        {
            while (!ApplicationLayerTransmitionControl.IsIntegratedDataWaiting(buffer))
            {
                string error = SocketMfc.Receive(Socket, Socket.ReceiveTimeout, out byte[] data);
                if (error != string.Empty)
                {
                    if (!SocketMfc.IsConnected(Socket, 0))
                    {
                        RaiseEvent(ClientEventTypeEnum.RemoteSideDisconnected, null);
                    }
                    else
                    {
                        RaiseEvent(ClientEventTypeEnum.Error, error);
                    }
                    return false;
                }
                RaiseEvent(ClientEventTypeEnum.RawDataReceived, data);
                byte[] joined = new byte[buffer.Length + data.Length];
                buffer.CopyTo(joined, 0);
                data.CopyTo(joined, buffer.Length);
                buffer = joined;
            }
            RaiseEvent(ClientEventTypeEnum.MessageReceived, ApplicationLayerTransmitionControl.ExtractIntegratedDataFromBuffer(ref buffer));
            return true;
        }

        private void RaiseEvent(ClientEventTypeEnum cltEvent, object data)
        {
            OnClientEvent?.Invoke(cltEvent, data);
        }
    }
}
