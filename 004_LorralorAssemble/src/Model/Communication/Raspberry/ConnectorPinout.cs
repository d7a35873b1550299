namespace Lorralor.Assemble.Model.Communication.Raspberry
{
    public enum ConnectorPinout
    {
        Rev1,
        Rev2,
        Plus,
        Unknown,
    }
}
