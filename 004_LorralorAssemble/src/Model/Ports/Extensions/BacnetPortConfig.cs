using System;
using System.IO;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Communication.Bacnet;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public class BacnetPortConfig : ISerializableList
    {
        public BacnetPortConfigItem[] Items = new BacnetPortConfigItem[0];

        public void Create(int iCount)
        {
            Items = new BacnetPortConfigItem[iCount];
            for (int i = 0; i < Items.Length; i++)
                Items[i] = new BacnetPortConfigItem();
        }

        public Array Array => Items;
    }

    /// <summary>
    /// One BACnet object of a device; IsOutput items are written to the device, the others read.
    /// </summary>
    public class BacnetPortConfigItem : ISerializeMfc
    {
        private const byte version = 1;

        public BacnetPortConfigItem()
        {
            ObjectID = "0";
            Priority = 16;
        }

        public string Name { get; set; }
        public string ObjectID { get; set; }
        public BacnetObjectType ObjectType { get; set; }
        public byte Priority { get; set; }
        public bool IsOutput { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public byte DecimalPlaces { get; set; }

        public bool IsBoolean => ObjectType == BacnetObjectType.Binary_Input || ObjectType == BacnetObjectType.Binary_Output || ObjectType == BacnetObjectType.Binary_Value;

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(version);
            stream.Write(serializer.SerializeString(Name));
            stream.Write(serializer.SerializeString(ObjectID));
            stream.Write(serializer.SerializeUint((uint)ObjectType));
            stream.WriteByte(Priority);
            stream.Write(serializer.SerializeBool(IsOutput));
            stream.Write(serializer.SerializeDouble(Min));
            stream.Write(serializer.SerializeDouble(Max));
            stream.WriteByte(DecimalPlaces);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte b = (byte)stream.ReadByte();
            if (b != version)
                throw new NotSupportedException("BacnetPortConfigItem Version of File not supported:" + b);
            Name = serializer.DeSerializeString(stream);
            ObjectID = serializer.DeSerializeString(stream);
            ObjectType = (BacnetObjectType)serializer.DeSerializeUint(stream);
            Priority = (byte)stream.ReadByte();
            IsOutput = serializer.DeSerializeBool(stream);
            Min = serializer.DeSerializeDouble(stream);
            Max = serializer.DeSerializeDouble(stream);
            DecimalPlaces = (byte)stream.ReadByte();
        }
    }
}
