/*
 * Declares a mailbox that is started from a receive and a transmit configuration, sends messages,
 * exposes a position and raises mailbox events.
 */
using MBX_2_0;

namespace Oblerio.MBusConnector.MBusTunnelProtocol.Mailbox
{
    /// <summary>
    /// Interface class for the MBus Tunnel MailboxClass
    /// </summary>
    public interface IMailbox
    {
        bool IsMailboxRunning { get; }
        ulong Position { get; }
        event System.EventHandler<MailboxEventArgs> OnMailboxEvent;
        void CloseMailbox(bool shutDownUnderlyingConnection = false);
        bool InitMailbox(MbxConfig rxConfig, MbxConfig txConfig);
        bool SendData(MbxMessage dataToSend);
    }
}
