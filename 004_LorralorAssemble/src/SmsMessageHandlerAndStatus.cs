/// <summary>
/// SMS callback given a sent-or-received direction, plus message statuses numbered 0 to 4.
/// </summary>
internal delegate void SmsMessageHandler(MBX_2_0.MbxEnumerations.enmDirection direction, SmsMessage message);

internal enum SmsMessageStatus
{
    ReceivedUnread = 0,
    ReceivedRead = 1,
    StoredUnsent = 2,
    StoredSent = 3,
    All = 4,
}
