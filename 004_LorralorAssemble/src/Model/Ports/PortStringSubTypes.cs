namespace Lorralor.Assemble.Model.Ports
{
    public enum PortStringSubTypes : byte
    {
        Normal,
    }
}
