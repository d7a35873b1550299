using System;
using System.Net.Sockets;

namespace Lorralor.Assemble.Model.Communication
{
    /// <summary>
    /// Message framing of the TCP protocol, the same on every end: a 4-byte big-endian length, then
    /// that many bytes, the message type followed by its (encrypted) payload.
    /// </summary>
    public static class ApplicationLayerTransmitionControl
    {
        private const int HeaderLength = 4;

        /// <summary>
        /// Sends type and data as one frame; array then holds the frame that was sent.
        /// </summary>
        public static bool SendPrefix(Socket clientSocket, byte type, ref byte[] array)
        {
            int length = (array == null ? 0 : array.Length) + 1;
            byte[] frame = new byte[HeaderLength + length];
            frame[0] = (byte)(length >> 24);
            frame[1] = (byte)(length >> 16);
            frame[2] = (byte)(length >> 8);
            frame[3] = (byte)length;
            frame[HeaderLength] = type;
            if (array != null)
            {
                Array.Copy(array, 0, frame, HeaderLength + 1, array.Length);
            }
            array = frame;
            int sent = 0;
            while (sent < frame.Length)
            {
                int n = clientSocket.Send(frame, sent, frame.Length - sent, SocketFlags.None);
                if (n <= 0)
                {
                    return false;
                }
                sent += n;
            }
            return true;
        }

        /// <summary>
        /// True when array holds at least one whole frame.
        /// </summary>
        public static bool IsIntegratedDataWaiting(byte[] array)
        {
            return array != null && array.Length >= HeaderLength && array.Length - HeaderLength >= GetLength(array);
        }

        /// <summary>
        /// Returns the first frame's content (type and payload); array keeps the bytes after it.
        /// </summary>
        public static byte[] ExtractIntegratedDataFromBuffer(ref byte[] array)
        {
            if (!IsIntegratedDataWaiting(array))
            {
                throw new InvalidOperationException("No complete frame in the receive buffer");
            }
            int length = GetLength(array);
            byte[] data = new byte[length];
            Array.Copy(array, HeaderLength, data, 0, length);
            byte[] rest = new byte[array.Length - HeaderLength - length];
            Array.Copy(array, HeaderLength + length, rest, 0, rest.Length);
            array = rest;
            return data;
        }

        private static int GetLength(byte[] array)
        {
            long length = ((long)array[0] << 24) | ((long)array[1] << 16) | ((long)array[2] << 8) | array[3];
            return length > int.MaxValue - HeaderLength ? int.MaxValue - HeaderLength : (int)length;
        }
    }
}
