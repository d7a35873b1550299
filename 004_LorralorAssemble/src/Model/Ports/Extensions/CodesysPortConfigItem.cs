using System;
using System.IO;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Communication.Codesys;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// One network variable of a Codesys port; PinValue holds the raw value sent or received.
    /// </summary>
    public class CodesysPortConfigItem : ISerializeMfc
    {
        private const byte version = 1;

        // a field, because SRCodesysNetVars parses into it with out
        public double PinValue;

        public CodesysPortConfigItem()
        {
            DataType = CodesysDataTypes.Int;
            Divisor = 1;
        }

        public string Name { get; set; }
        public CodesysDataTypes DataType { get; set; }
        public double Divisor { get; set; }
        public byte DecimalPlaces { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public bool IsInput { get; set; }
        public bool IsOutput { get; set; }

        /// <summary>
        /// Number of characters of a String variable.
        /// </summary>
        public int FieldLength { get; set; }

        public bool IsBoolean => DataType == CodesysDataTypes.Bool;

        /// <summary>
        /// Bytes the variable takes in a telegram; a String has FieldLength characters and its
        /// terminating zero.
        /// </summary>
        public int Size
        {
            get
            {
                switch (DataType)
                {
                    case CodesysDataTypes.Bool:
                    case CodesysDataTypes.Byte:
                    case CodesysDataTypes.Sint:
                    case CodesysDataTypes.Usint:
                        return 1;
                    case CodesysDataTypes.Word:
                    case CodesysDataTypes.Int:
                    case CodesysDataTypes.Uint:
                        return 2;
                    case CodesysDataTypes.Dword:
                    case CodesysDataTypes.Dint:
                    case CodesysDataTypes.Udint:
                    case CodesysDataTypes.Real:
                        return 4;
                    case CodesysDataTypes.Lreal:
                        return 8;
                    case CodesysDataTypes.String:
                        return FieldLength + 1;
                    default:
                        return 0;
                }
            }
        }

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(version);
            stream.Write(serializer.SerializeString(Name));
            stream.Write(serializer.SerializeByte((byte)DataType));
            stream.Write(serializer.SerializeDouble(Divisor));
            stream.Write(serializer.SerializeByte(DecimalPlaces));
            stream.Write(serializer.SerializeDouble(Min));
            stream.Write(serializer.SerializeDouble(Max));
            stream.Write(serializer.SerializeInt(FieldLength));
            stream.Write(serializer.SerializeBool(IsInput));
            stream.Write(serializer.SerializeBool(IsOutput));
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte b = (byte)stream.ReadByte();
            if (b != version)
                throw new NotSupportedException("CodesysPortConfigItem Version of File not supported:" + b);
            Name = serializer.DeSerializeString(stream);
            DataType = (CodesysDataTypes)(byte)stream.ReadByte();
            Divisor = serializer.DeSerializeDouble(stream);
            DecimalPlaces = (byte)stream.ReadByte();
            Min = serializer.DeSerializeDouble(stream);
            Max = serializer.DeSerializeDouble(stream);
            FieldLength = serializer.DeSerializeInt(stream);
            IsInput = serializer.DeSerializeBool(stream);
            IsOutput = serializer.DeSerializeBool(stream);
        }
    }
}
