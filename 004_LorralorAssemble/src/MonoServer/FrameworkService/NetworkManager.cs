using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.MonoServer.FrameworkService
{
    /// <summary>
    /// Reads the network settings of the first active IPv4 interface. The interface itself is set
    /// up by Android, not by the runtime: a written configuration is only logged.
    /// </summary>
    public class NetworkManager : INetworkManager
    {
        public void WriteConfig(NetworkConfiguration config)
        {
            LogMfc.Debug("NetworkManager.WriteConfig: not applied (" + config.IpAddress + ", DHCP " + config.Dhcp.ToString() + ")");
        }

        public NetworkConfiguration ReadConfig()
        {
            NetworkConfiguration config = new NetworkConfiguration();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                IPInterfaceProperties properties = nic.GetIPProperties();
                UnicastIPAddressInformation address = properties.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                if (address == null)
                {
                    continue;
                }
                config.IpAddress = address.Address.ToString();
                config.SubnetMask = address.IPv4Mask == null ? string.Empty : address.IPv4Mask.ToString();
                GatewayIPAddressInformation gateway = properties.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
                config.Gateway = gateway == null ? string.Empty : gateway.Address.ToString();
                var dns = properties.DnsAddresses.FirstOrDefault(d => d.AddressFamily == AddressFamily.InterNetwork);
                config.Dns = dns == null ? string.Empty : dns.ToString();
                config.MacAddress = nic.GetPhysicalAddress().ToString();
                try
                {
                    config.Dhcp = properties.GetIPv4Properties().IsDhcpEnabled;
                }
                catch (Exception) { }
                break;
            }
            return config;
        }
    }
}
