namespace MBX_2_0
{
    /// <summary>
    /// Callback signature for mailbox events; each event arrives as one MailboxEvent object.
    /// </summary>
    public delegate void DLGMBX_EVT(MailboxEvent MBX_Evt_Obj);
}
