using System;
using System.IO;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// One SNMP variable: ItemPath is its object identifier ("1.3.6.1.2.1.1.3.0"); IsOutput items are
    /// read from the agent, IsInput items are written to it.
    /// </summary>
    public class SnmpPortConfigItem : ISnmpItemSpec, ISerializeMfc
    {
        private const byte version = 1;
        private string itempath = string.Empty;

        public SnmpPortConfigItem()
        {
            ItemType = SnmpDataTypes.SMI_INTEGER;
            Divisor = 1;
        }

        public string Name { get; set; }
        public string ItemPath { get { return itempath; } set { itempath = value ?? string.Empty; } }
        public SnmpDataTypes ItemType { get; set; }
        public uint Divisor { get; set; }
        public byte DecimalPlaces { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public bool IsInput { get; set; }
        public bool IsOutput { get; set; }

        public bool IsBoolean => ItemType == SnmpDataTypes.SMI_BOOLEAN;

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(version);
            stream.Write(serializer.SerializeByte((byte)ItemType));
            stream.Write(serializer.SerializeUint(Divisor));
            stream.Write(serializer.SerializeByte(DecimalPlaces));
            stream.Write(serializer.SerializeString(Name));
            stream.Write(serializer.SerializeString(ItemPath));
            stream.Write(serializer.SerializeDouble(Min));
            stream.Write(serializer.SerializeDouble(Max));
            stream.Write(serializer.SerializeBool(IsInput));
            stream.Write(serializer.SerializeBool(IsOutput));
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte b = (byte)stream.ReadByte();
            if (b != version)
                throw new NotSupportedException("SnmpPortConfigItem Version of File not supported:" + b);
            ItemType = (SnmpDataTypes)(byte)stream.ReadByte();
            Divisor = serializer.DeSerializeUint(stream);
            DecimalPlaces = (byte)stream.ReadByte();
            Name = serializer.DeSerializeString(stream);
            ItemPath = serializer.DeSerializeString(stream);
            Min = serializer.DeSerializeDouble(stream);
            Max = serializer.DeSerializeDouble(stream);
            IsInput = serializer.DeSerializeBool(stream);
            IsOutput = serializer.DeSerializeBool(stream);
        }
    }
}
