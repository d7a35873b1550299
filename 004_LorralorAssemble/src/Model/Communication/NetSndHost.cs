using System;
using System.IO;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication
{
    /// <summary>
    /// One receiver of a NetSnd port: the runtime at Hostname:Port and its NetRcv port. Client is
    /// the shared send client bound at run time and is not serialized.
    /// </summary>
    public class NetSndHost : ISerializeMfc
    {
        private byte version = 1;

        public string Hostname = string.Empty;

        public ushort Port = 50000;

        public ReceivePort NetRcvPort = new ReceivePort();

        public bool Trace;

        public NetSndClient Client;

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(version);
            stream.Write(serializer.SerializeString(Hostname));
            stream.Write(serializer.SerializeUshort(Port));
            NetRcvPort.Serialize(serializer, stream);
            stream.Write(serializer.SerializeBool(Trace));
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte value = (byte)stream.ReadByte();
            if (value != 1)
            {
                throw new NotSupportedException("NetSndHost version " + value.ToString() + " is not supported");
            }
            Hostname = serializer.DeSerializeString(stream);
            Port = serializer.DeSerializeUshort(stream);
            NetRcvPort = new ReceivePort();
            NetRcvPort.DeSerialize(serializer, stream);
            Trace = serializer.DeSerializeBool(stream);
        }
    }
}
