using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Modbus;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.Eap
{
    /// <summary>
    /// Modbus TCP Gateway auf die RTU Leitung der Eap Module: jede Anfrage eines TCP Clients wird als RTU Telegramm
    /// weitergegeben, die Antwort mit dem MBAP Kopf der Anfrage zurückgesendet. Unit ID 0 oder 255 geht an die allgemeine Adresse.
    /// </summary>
    public class EapModbusGateway
    {
        private readonly byte _comAddress;
        private readonly int _port;
        private TcpListener _listener;
        private ConnectModbusRTU _modbus;
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        public bool Trace { get; set; }

        public EapModbusGateway(byte comAddress, int port)
        {
            _comAddress = comAddress;
            _port = port;
        }

        public void Start(ConnectModbusRTU modbus)
        {
            Stop();
            _modbus = modbus;
            try
            {
                _listener = new TcpListener(IPAddress.Any, _port);
                _listener.Start();
                new Thread(AcceptClients) { IsBackground = true, Name = "EapModbusGateway" }.Start(_listener);
            }
            catch (Exception ex)
            {
                LogMfc.DebugExc("EapModbusGateway.Start port " + _port, ex);
                _listener = null;
            }
        }

        public void Stop()
        {
            TcpListener listener = _listener;
            _listener = null;
            if (listener != null)
                listener.Stop();
            lock (_clients)
            {
                foreach (TcpClient client in _clients)
                    client.Close();
                _clients.Clear();
            }
        }

        private void AcceptClients(object state)
        {
            TcpListener listener = (TcpListener)state;
            try
            {
                while (_listener == listener)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (_clients)
                        _clients.Add(client);
                    new Thread(HandleClient) { IsBackground = true, Name = "EapModbusGateway client" }.Start(client);
                }
            }
            catch (Exception ex)
            {
                if (_listener == listener)
                    LogMfc.DebugExc("EapModbusGateway.AcceptClients", ex);
            }
        }

        private void HandleClient(object state)
        {
            TcpClient client = (TcpClient)state;
            try
            {
                NetworkStream stream = client.GetStream();
                byte[] header = new byte[7];
                while (ReadExactly(stream, header, 7))
                {
                    int length = header[4] << 8 | header[5];
                    if (length < 2 || length > 254)
                        break;
                    byte[] frame = new byte[length];
                    if (!ReadExactly(stream, frame, length - 1))
                        break;
                    // RTU Telegramm: Adresse + PDU
                    Array.Copy(frame, 0, frame, 1, length - 1);
                    frame[0] = header[6] == 0 || header[6] == 255 ? _comAddress : header[6];
                    byte[] answer = _modbus.SendMessageAndGetAnswer(frame[0], frame, Trace);
                    byte[] response = new byte[6 + answer.Length];
                    Array.Copy(header, response, 4);
                    response[4] = (byte)(answer.Length >> 8);
                    response[5] = (byte)answer.Length;
                    response[6] = header[6];
                    Array.Copy(answer, 1, response, 7, answer.Length - 1);
                    if (Trace)
                        LogMfc.TraceBytes(response, response.Length, "EapModbusGateway answer");
                    stream.Write(response, 0, response.Length);
                }
            }
            catch (Exception ex)
            {
                if (Trace)
                    LogMfc.DebugExc("EapModbusGateway.HandleClient", ex);
            }
            finally
            {
                lock (_clients)
                    _clients.Remove(client);
                client.Close();
            }
        }

        private static bool ReadExactly(NetworkStream stream, byte[] buffer, int count)
        {
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read <= 0)
                    return false;
                offset += read;
            }
            return true;
        }
    }
}
