using System;
using System.Collections.Generic;
using System.IO;
using Lorralor.Assemble.Model.Communication.Modbus;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model
{
    /// <summary>
    /// Ein Modbus Datenpunkt: Register, Funktionen zum Lesen/Schreiben, Datentyp und Skalierung.
    /// </summary>
    public class ModbusPortConfigItem : ISerializeMfc
    {
        private const byte VERSION = 1;

        #region Properties
        public string Name { get; set; } = string.Empty;
        public ushort RegisterID { get; set; }
        public ushort RegisterIDOblerioInput { get; set; }
        public ushort RegisterIDOblerioOutput { get; set; }
        public ReadFunctions FunctionRead { get; set; }
        public WriteFunctions FunctionWrite { get; set; }
        public ushort Quantity { get; set; } = 1;
        public DataTypes DataType { get; set; } = DataTypes.Register;
        public bool Signed { get; set; }
        public ByteOrders ByteOrder { get; set; }
        public double Divisor { get; set; } = 1;
        public double Max { get; set; }

        /// <summary>
        /// Zur Laufzeit zusammengefasste Datenpunkte, die mit einer Anfrage gelesen/geschrieben werden (nicht serialisiert)
        /// </summary>
        public List<ModbusPortConfigItem> MultiConfigs { get; } = new List<ModbusPortConfigItem>();

        /// <summary>
        /// Connector, der den Wert dieses Datenpunkts innerhalb von MultiConfigs erhält (nicht serialisiert)
        /// </summary>
        public PortConnector AssignedConnector { get; set; }
        #endregion

        #region ISerializeMfc Members
        /// <summary>
        /// Es gibt nur ein Format, jede Version liest und schreibt es.
        /// </summary>
        public void SetSerializeCompatiblity(SerializeVersion version)
        {
        }

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(VERSION);
            stream.Write(serializer.SerializeString(Name));
            stream.Write(serializer.SerializeUshort(RegisterID));
            stream.Write(serializer.SerializeUshort(RegisterIDOblerioInput));
            stream.Write(serializer.SerializeUshort(RegisterIDOblerioOutput));
            stream.WriteByte((byte)FunctionRead);
            stream.WriteByte((byte)FunctionWrite);
            stream.Write(serializer.SerializeUshort(Quantity));
            stream.WriteByte((byte)DataType);
            stream.Write(serializer.SerializeBool(Signed));
            stream.WriteByte((byte)ByteOrder);
            stream.Write(serializer.SerializeDouble(Divisor));
            stream.Write(serializer.SerializeDouble(Max));
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte version = (byte)stream.ReadByte();
            if (version != VERSION)
                throw new NotSupportedException("ModbusPortConfigItem Version nicht unterstützt: " + version);
            Name = serializer.DeSerializeString(stream);
            RegisterID = serializer.DeSerializeUshort(stream);
            RegisterIDOblerioInput = serializer.DeSerializeUshort(stream);
            RegisterIDOblerioOutput = serializer.DeSerializeUshort(stream);
            FunctionRead = (ReadFunctions)stream.ReadByte();
            FunctionWrite = (WriteFunctions)stream.ReadByte();
            Quantity = serializer.DeSerializeUshort(stream);
            DataType = (DataTypes)stream.ReadByte();
            Signed = serializer.DeSerializeBool(stream);
            ByteOrder = (ByteOrders)stream.ReadByte();
            Divisor = serializer.DeSerializeDouble(stream);
            Max = serializer.DeSerializeDouble(stream);
        }
        #endregion
    }
}
