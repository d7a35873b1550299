using System;
using Oblerio.MBusConnector.MBusTunnelProtocol;
using Oblerio.MBusConnector.MBusTunnelProtocolExtended.Messages;

namespace Oblerio.MBusConnector.MBusTunnelProtocolExtended
{
    /// <summary>
    /// The interface defines the API of the extendable MBus Tunnel class. It is used
    /// to process the received MBus messages and to send user defined MBus messages.
    /// </summary>
    /// <typeparam name="T">
    /// Any implementation of the IMBusTunnel interface.
    /// </typeparam>
    public interface IExtendableMBusTunnel<out T> where T : IMBusTunnel
    {
        /// <summary>
        /// T is covariant, so it may only appear in output positions, such as the MBusTunnel
        /// getter.
        /// </summary>
        event EventHandler<MBusMessageReceivedEventArgs> OnMBusMessageReceived;
        /// <summary>
        /// Public handler whose signature matches IMBusTunnel.OnMbtMessageReceived, so it can
        /// subscribe to that event.
        /// </summary>
        void MBusTunnel_OnMbtMessageReceived(object sender, MbtMessageReceivedEventArgs e);
        MBusMessage SendMBusMessage(MBusMessage mBusMessage, int timeout);
        MBusMessage SendMBusMessage(MBusMessage mBusMessage, int timeout, out long elapsedMilliseconds);
        void SendMBusMessageAsync(MBusMessage mBusMessage);
        MBusMessage WaitForMBusMessage(int timeout);

        /// <summary>
        /// Accessor to the underlying MBus Tunnel object.
        /// </summary>
        T MBusTunnel { get; }
    }
}
