using System;
using System.IO;
using System.Net;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Common
{
    /// <summary>
    /// IPv4 settings of the controller's network interface, as read and written through
    /// INetworkManager and exchanged as NetworkConfig (23).
    /// </summary>
    public class NetworkConfiguration : ISerializeMfc
    {
        private byte _version = 1;

        public bool Dhcp { get; set; }
        public string IpAddress { get; set; } = string.Empty;
        public string SubnetMask { get; set; } = string.Empty;
        public string Gateway { get; set; } = string.Empty;
        public string Dns { get; set; } = string.Empty;
        public string MacAddress { get; set; } = string.Empty;

        /// <summary>
        /// The last part of the next address after IpAddress (192.168.1.5 gives 6). As a device id
        /// it stays within 1..254.
        /// </summary>
        public int GetNextDPart(bool asId)
        {
            IPAddress ip;
            if (!IPAddress.TryParse(IpAddress, out ip))
            {
                return 0;
            }
            int next = ip.GetAddressBytes()[3] + 1;
            return asId ? (next - 1) % 254 + 1 : next;
        }

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.Write(serializer.SerializeByte(_version));
            stream.Write(serializer.SerializeBool(Dhcp));
            stream.Write(serializer.SerializeString(IpAddress));
            stream.Write(serializer.SerializeString(SubnetMask));
            stream.Write(serializer.SerializeString(Gateway));
            stream.Write(serializer.SerializeString(Dns));
            stream.Write(serializer.SerializeString(MacAddress));
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte version = (byte)stream.ReadByte();
            if (version != 1)
            {
                throw new NotSupportedException("NetworkConfiguration version " + version.ToString() + " is not supported");
            }
            Dhcp = serializer.DeSerializeBool(stream);
            IpAddress = serializer.DeSerializeString(stream);
            SubnetMask = serializer.DeSerializeString(stream);
            Gateway = serializer.DeSerializeString(stream);
            Dns = serializer.DeSerializeString(stream);
            MacAddress = serializer.DeSerializeString(stream);
        }
    }
}
