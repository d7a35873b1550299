namespace Lorralor.Assemble.Model.Ports.Torvonix
{
    public enum PortConfigTypes : byte
    {
        ConfigTypePort,
    }
}
