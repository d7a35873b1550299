using System;
using System.Net.Sockets;

namespace Lorralor.Assemble.Model.Communication
{
    public static class SocketMfc
    {
        private const int BufferSize = 8192;

        /// <summary>
        /// Reads what has arrived, waiting at most socketReceiveTimeout ms. Returns string.Empty on
        /// success, otherwise why nothing was read (array is then empty).
        /// </summary>
        public static string Receive(Socket clientSocket, int socketReceiveTimeout, out byte[] array)
        {
            array = new byte[0];
            try
            {
                clientSocket.ReceiveTimeout = socketReceiveTimeout;
                byte[] buffer = new byte[Math.Max(BufferSize, clientSocket.Available)];
                int n = clientSocket.Receive(buffer, 0, buffer.Length, SocketFlags.None);
                if (n == 0)
                {
                    return "Connection closed by the remote side";
                }
                array = new byte[n];
                Array.Copy(buffer, array, n);
                return string.Empty;
            }
            catch (SocketException se)
            {
                return "SocketException " + se.SocketErrorCode;
            }
            catch (ObjectDisposedException)
            {
                return "Socket closed";
            }
        }

        /// <summary>
        /// False once the remote side has closed the connection (readable with nothing to read).
        /// microSeconds is how long to wait for that.
        /// </summary>
        public static bool IsConnected(Socket socket, int microSeconds)
        {
            return socket.Connected && !(socket.Poll(microSeconds, SelectMode.SelectRead) && socket.Available == 0);
        }
    }
}
