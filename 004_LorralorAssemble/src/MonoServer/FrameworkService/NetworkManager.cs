using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.MonoServer.FrameworkService
{
    /// <summary>
    /// Reads the network settings of the first active IPv4 interface. Written settings go into the
    /// OS's network configuration file (ifupdown), for the first interface that is not loopback;
    /// they take effect when that interface is next brought up, so the link that carried them stays
    /// open for the reply.
    /// </summary>
    public class NetworkManager : INetworkManager
    {
        public static string ConfigFileName { get; set; } = "/etc/network/interfaces";

        public void WriteConfig(NetworkConfiguration config)
        {
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            string name = nic == null ? "eth0" : nic.Name;
            string text = "auto lo\niface lo inet loopback\n\nauto " + name + "\niface " + name + " inet " + (config.Dhcp ? "dhcp\n" : "static\n");
            if (!config.Dhcp)
            {
                text += "    address " + config.IpAddress + "\n    netmask " + config.SubnetMask + "\n";
                text += string.IsNullOrEmpty(config.Gateway) ? "" : "    gateway " + config.Gateway + "\n";
                text += string.IsNullOrEmpty(config.Dns) ? "" : "    dns-nameservers " + config.Dns + "\n";
            }
            try
            {
                File.WriteAllText(ConfigFileName, text);
                LogMfc.Debug("NetworkManager.WriteConfig " + config.IpAddress + ", DHCP " + config.Dhcp.ToString());
            }
            catch (Exception ex)
            {
                LogMfc.DebugExc("NetworkManager.WriteConfig", ex);
            }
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
