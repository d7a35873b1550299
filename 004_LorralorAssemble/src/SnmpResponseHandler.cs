/// <summary>
/// Callback for an SNMP reply: result, peer endpoint, and a byte buffer with a length.
/// </summary>
internal delegate void SnmpResponseHandler(Lorralor.Assemble.Model.Communication.Snmp.AsyncRequestResult result, System.Net.IPEndPoint peer, byte[] buffer, int length);
