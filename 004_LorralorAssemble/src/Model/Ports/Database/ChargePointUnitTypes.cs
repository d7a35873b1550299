namespace Lorralor.Assemble.Model.Ports.Database
{
    public enum ChargePointUnitTypes : byte
    {
        Undefined,
    }
}
