using Oblerio.MBusConnector.MBusTunnelProtocol.Mailbox;

namespace MBX_2_0
{
    /// <summary>
    /// Callback signature for mailbox events; each event arrives as one MailboxEvent object.
    /// </summary>
    public delegate void DLGMBX_EVT(MailboxEvent MBX_Evt_Obj);

    public class MbxEnumerations
    {
        public enum enmDirection { SENT, RECEIVED }

        public enum enmMBXEventID { MESSAGE, ERROR, STATE, FRAGMENT }

        /// <summary>
        /// Info of a STATE event; OblerioDaliConnector takes 3 as ready.
        /// </summary>
        public enum enmMBXState { MBX_ERR_SYNCHRONIZE_TIMEOUT = 0, MBX_ERROR = 1, MBX_SYNCHRONIZE = 2, MBX_READY = 3, MBX_CLOSED = 4, MBX_WAIT_RESET = 5 }
    }
}
