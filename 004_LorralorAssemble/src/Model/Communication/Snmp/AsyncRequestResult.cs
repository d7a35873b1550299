namespace Lorralor.Assemble.Model.Communication.Snmp
{
    /// <summary>
    /// Outcome of one SNMP request, handed to SnmpResponseHandler.
    /// </summary>
    public enum AsyncRequestResult
    {
        NoError,
        Timeout,
    }
}
