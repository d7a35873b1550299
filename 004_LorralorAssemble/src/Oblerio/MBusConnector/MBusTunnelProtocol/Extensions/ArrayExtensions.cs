using System;

namespace Oblerio.MBusConnector.MBusTunnelProtocol.Extensions
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// Bytes as hex pairs separated by blanks, e.g. "10 7B 01 7C 16".
        /// </summary>
        public static string ToHexString(this byte[] payload)
        {
            return payload == null ? string.Empty : BitConverter.ToString(payload).Replace('-', ' ');
        }
    }
}
