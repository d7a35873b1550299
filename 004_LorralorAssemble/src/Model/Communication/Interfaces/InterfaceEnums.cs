/*
 * Lists tasks for a command queue and index numbers for interface settings.
 */
namespace Lorralor.Assemble.Model.Communication.Interfaces
{
    public enum CommandQueueTask
    {
        Start = 0,
        Stop = 1,
        Dispose = 2,
        TraceOn = 3,
        TraceOff = 4,
        Pause = 5,
        Continue = 6,
        UpdateTime = 7,
    }

    /// <summary>
    /// The indexes are not contiguous, because 13–19, 22–99 and 101–149 have no member, so an index
    /// cannot be derived from a member's position.
    /// </summary>
    public enum InterfaceSettingIndex : byte
    {
        COM = 0,
        IP = 1,
        Port = 2,
        BaudRate = 3,
        Parity = 4,
        StartBit = 5,
        DataBits = 6,
        StopBits = 7,
        ID = 8,
        SleepTime = 9,
        Custom1 = 10,
        Custom2 = 11,
        Custom3 = 12,
        SendTimeout = 20,
        ReceiveTimeout = 21,
        TestConnection = 100,
        ReadOnlyInfo1 = 150,
    }
}
