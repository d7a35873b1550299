using System;
using System.Linq;
using Lorralor.Assemble.Model.OBLERIO.Dali;
using Oblerio.MBusConnector.MBusTunnelProtocol.Mailbox;
using MBX_2_0;

namespace Lorralor.Assemble.Model.Communication.Oblerio
{
    /// <summary>
    /// Answer of the DALI master: the mailbox protocol id is the ProtocolId, the payload is
    /// sequence id, result code (4 frame error, 5 no answer), then the response data (a macro
    /// answer starts with its MacroCode).
    /// </summary>
    public class QueryResult : System.EventArgs
    {
        public QueryResult()
        {
        }

        public QueryResult(MailboxEvent mailboxEvent)
        {
            RawValue = mailboxEvent.Message.ToArray();
            ProtocolId = (ProtocolId)mailboxEvent.Message.ProtokollID;
            if (RawValue.Length > 0)
            {
                SequenceId = RawValue[0];
            }
            if (RawValue.Length > 1)
            {
                ResultCode = RawValue[1];
            }
            if (RawValue.Length > 2)
            {
                ResponseData = RawValue.Skip(2).ToArray();
            }
        }

        public ProtocolId ProtocolId { get; private set; }
        public byte SequenceId { get; private set; }
        public int ResultCode { get; private set; }
        public byte[] ResponseData { get; private set; }
        public byte[] RawValue { get; private set; }
    }

    /// <summary>
    /// A message received from the DALI master.
    /// </summary>
    public class MbxRcvMessage : QueryResult
    {
        public MbxRcvMessage(MailboxEvent mailboxEvent)
            : base(mailboxEvent)
        {
        }
    }

    /// <summary>
    /// A message the DALI master has taken.
    /// </summary>
    public class MbxSndMessage : System.EventArgs
    {
        public MbxSndMessage(MailboxEvent mailboxEvent)
        {
            Message = mailboxEvent.Message;
        }

        public MbxMessage Message { get; private set; }
    }

    /// <summary>
    /// Synchronisation state of the mailbox: Ready once the handshake is done, else running.
    /// </summary>
    public class MbxSync : System.EventArgs
    {
        public enum MbxState { SynchronizationRunning, Ready }

        public MbxSync(int info)
        {
            State = info == (int)MbxEnumerations.enmMBXState.MBX_READY ? MbxState.Ready : MbxState.SynchronizationRunning;
        }

        public MbxState State { get; private set; }
    }
}
