using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication
{
    /// <summary>
    /// A value a NetSnd port sends to the NetRcv port of another runtime (message NetSnd, 13).
    /// </summary>
    public class NetSndItem : ISerializeMfc
    {
        private byte version = 1;

        public ReceivePort NetRcvPort = new ReceivePort();

        public DoubleN Value;

        public bool Trace;

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(version);
            NetRcvPort.Serialize(serializer, stream);
            Value.Serialize(serializer, stream);
            stream.Write(serializer.SerializeBool(Trace));
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte value = (byte)stream.ReadByte();
            if (value != 1)
            {
                throw new NotSupportedException("NetSndItem version " + value.ToString() + " is not supported");
            }
            NetRcvPort = new ReceivePort();
            NetRcvPort.DeSerialize(serializer, stream);
            Value.DeSerialize(serializer, stream);
            Trace = serializer.DeSerializeBool(stream);
        }
    }
}
