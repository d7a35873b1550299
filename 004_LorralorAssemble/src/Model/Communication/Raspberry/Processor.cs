namespace Lorralor.Assemble.Model.Communication.Raspberry
{
    public enum Processor
    {
        Unknown,
    }
}
