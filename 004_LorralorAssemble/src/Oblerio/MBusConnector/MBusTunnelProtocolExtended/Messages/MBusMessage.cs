using System;

namespace Oblerio.MBusConnector.MBusTunnelProtocolExtended.Messages
{
    /// <summary>
    /// An M-Bus telegram sent or received through an extendable tunnel.
    /// </summary>
    public class MBusMessage
    {
    }

    public class MBusMessageReceivedEventArgs : EventArgs
    {
    }
}
