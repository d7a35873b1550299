namespace Lorralor.Assemble.Model.Communication.Torvonix
{
    public enum ResultCode
    {
        TimeoutException,
        OtherErrorMessage,
    }
}
