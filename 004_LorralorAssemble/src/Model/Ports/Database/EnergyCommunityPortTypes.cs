namespace Lorralor.Assemble.Model.Ports.Database
{
    public enum EnergyCommunityPortTypes : byte
    {
        Disabled,
        ReceiveOnly,
        SendOnly,
        SendAndReceive,
        Manual,
    }
}
