namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public enum PortUnsignedSubTypes : byte
    {
        UnsignedInt,
    }
}
