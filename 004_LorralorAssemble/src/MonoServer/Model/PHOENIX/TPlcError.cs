namespace MonoServer.Model.PHOENIX
{
    public enum TPlcError
    {
        ErrorAlreadyInitialized,
    }
}
