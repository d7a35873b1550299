namespace Oblerio.MBusConnector.MBusTunnelProtocol.Exceptions
{
    /// <summary>
    /// No answer of the expected kind came through the tunnel in time.
    /// </summary>
    public class TimeoutException : System.Exception
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }
}
