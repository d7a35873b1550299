namespace Lorralor.Assemble.Model.Communication.Network.Client
{
    /// <summary>
    /// Settings of a NetworkClientBase connection; its callers use the defaults only.
    /// </summary>
    public class CommunicationSettings
    {
    }
}
