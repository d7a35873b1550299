namespace Lorralor.Assemble.Model.Ports.Database
{
    public enum ChargePointDataType : byte
    {
        Init,
        DataChange,
        StartTransaction,
        StopTransaction,
        StatusUpdate,
        CardCheck,
    }
}
