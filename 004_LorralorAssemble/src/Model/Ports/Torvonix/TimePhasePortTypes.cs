namespace Lorralor.Assemble.Model.Ports.Torvonix
{
    public enum TimePhasePortTypes : byte
    {
        Standard,
    }
}
