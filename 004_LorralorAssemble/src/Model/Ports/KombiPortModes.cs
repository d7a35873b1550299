namespace Lorralor.Assemble.Model.Ports
{
    public enum KombiPortModes : byte
    {
        Only1Of2 = 1,
        Clear = 0,
    }
}
