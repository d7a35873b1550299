namespace Lorralor.Assemble.Model.Communication.Bacnet
{
    /// <summary>
    /// Module addresses of BACnet devices hold the IPv4 address as a number, first octet highest.
    /// </summary>
    public static class IPAddressFormatter
    {
        public static string LongToIP(long address)
        {
            return string.Format("{0}.{1}.{2}.{3}", (address >> 24) & 0xFF, (address >> 16) & 0xFF, (address >> 8) & 0xFF, address & 0xFF);
        }
    }
}
