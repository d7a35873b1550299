using System;
using MBX_2_0;

namespace Oblerio.MBusConnector.MBusTunnelProtocol.Mailbox
{
    /// <summary>
    /// MESSAGE: Info 1 received, 0 sent (Message set). STATE: Info is the enmMBXState. ERROR, FRAGMENT.
    /// </summary>
    public class MailboxEvent
    {
        public MailboxEvent(MbxEnumerations.enmMBXEventID eventType, int info, MbxMessage message)
        {
            EventType = eventType;
            Info = info;
            Message = message;
        }

        public MbxEnumerations.enmMBXEventID EventType { get; private set; }
        public int Info { get; private set; }
        public MbxMessage Message { get; private set; }
    }

    public class MailboxEventArgs : EventArgs
    {
        public MailboxEventArgs(MailboxEvent mailboxEvent)
        {
            MailboxEvent = mailboxEvent;
        }

        public MailboxEvent MailboxEvent { get; private set; }
    }
}
