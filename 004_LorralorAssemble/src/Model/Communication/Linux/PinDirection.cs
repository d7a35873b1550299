namespace Lorralor.Assemble.Model.Communication.Linux
{
    public enum PinDirection : byte
    {
        Output,
        Input,
        Inactive,
        IOSync,
        InputOutput,
    }
}
