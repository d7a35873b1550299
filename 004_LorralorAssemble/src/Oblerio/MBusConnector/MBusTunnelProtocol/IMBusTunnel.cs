/*
 * Declares what an M-Bus tunnel offers: opening and closing it, sending a tunnel message and
 * getting back a message of the requested type within a timeout, sending without waiting, waiting
 * for an incoming message, and events for received messages and disconnection.
 */
using System;
using Oblerio.MBusConnector.MBusTunnelProtocol.Messages;

namespace Oblerio.MBusConnector.MBusTunnelProtocol
{
    /// <summary>
    /// Interface that defines the abilities of the MBusTunnel class
    /// </summary>
    public interface IMBusTunnel
    {
        bool IsAutoReconnectEnabled { get; set; }
        bool IsTunnelEstablished { get; }

        event EventHandler<EventArgs> OnDisconnect;
        event EventHandler<MbtMessageReceivedEventArgs> OnMbtMessageReceived;
        void CloseMBusTunnnel(bool closeUnderlyingConnection);
        void InitMBusTunnel();
        T SendMbtMessage<T>(MbtMessage mbtMessage, int timeout) where T : MbtMessage;
        /// <summary>
        /// Works like the overload above, but also returns the elapsed time in milliseconds.
        /// </summary>
        T SendMbtMessage<T>(MbtMessage mbtMessage, int timeout, out long elapsedMilliseconds) where T : MbtMessage;
        void SendMbtMessageAsync(MbtMessage mBusMessage);
        T WaitForMbtMessage<T>(int timeout) where T : MbtMessage;
    }
}
