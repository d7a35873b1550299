/*
 * Stores the settings of one OPC XML item: type, path and name, connector count, direction flags,
 * and a numeric range with display precision. Setting ItemType keeps IsBoolean in step and raises
 * a change notice. InitMinMaxDecimal resets Min, Max and DecimalPlaces to the defaults for the
 * current type. Serialize and DeSerialize write and read the persisted fields in one fixed order,
 * led by a version byte.
 */
using System;
using System.ComponentModel;
using System.IO;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public class OpcXmlPortConfigItem : IOpcXmlItemSpec, ISerializeMfc, INotifyPropertyChanged
    {
        
        private bool isEditable;

        private bool isInput;

        private bool isOutput;

        private uint divisor;

        private byte decimalPlaces;

        private double min;

        private double max;

        private OpcXmlDataTypes itemtype;
        
        private string name;

        private string itempath = string.Empty;

        private string itemname = string.Empty;

        private ushort itemcount;

        private bool isbool;

        private bool setvalueok;

        private const byte version = 1;

        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Divisor starts at 1, and IsEditable and SetValueOk start as true. Neither flag is
        /// persisted, so a loaded item keeps these constructor values.
        /// </summary>
        public OpcXmlPortConfigItem()
        {
            IsEditable = true;
            divisor = 1u;
            setvalueok = true;
        }

        public bool IsEditable
        {
            get
            {
                return isEditable;
            }
            set
            {
                isEditable = value;
            }
        }

        public bool IsInput
        {
            get
            {
                return isInput;
            }
            set
            {
                isInput = value;
            }
        }

        public bool IsOutput
        {
            get
            {
                return isOutput;
            }
            set
            {
                isOutput = value;
            }
        }

        public uint Divisor
        {
            get
            {
                return divisor;
            }
            set
            {
                divisor = value;
            }
        }

        public byte DecimalPlaces
        {
            get
            {
                return decimalPlaces;
            }
            set
            {
                decimalPlaces = value;
            }
        }

        public double Min
        {
            get
            {
                return min;
            }
            set
            {
                min = value;
            }
        }

        public double Max
        {
            get
            {
                return max;
            }
            set
            {
                max = value;
            }
        }

        public OpcXmlDataTypes ItemType
        {
            get
            {
                return itemtype;
            }
            // Every assignment, including the one in DeSerialize, recomputes IsBoolean and raises
            // PropertyChanged. Min and Max stay as they are until InitMinMaxDecimal is called.
            set
            {
                itemtype = value;
                isbool = value == OpcXmlDataTypes.Boolean;
                OnPropertyChanged("ItemType");
            }
        }

        /// <summary>
        /// Call after changing ItemType to reset the range. Short gives -32768..32767 with 0
        /// places, while Float, Double and Decimal give 2 places. A type without a case, such as
        /// String, keeps its old Min and Max but still gets 0 places. Notices are raised once at
        /// the end rather than by each setter.
        /// </summary>
        public void InitMinMaxDecimal()
        {
            DecimalPlaces = 0;
            switch (itemtype)
            {
                case OpcXmlDataTypes.Boolean:
                    Min = 0.0;
                    Max = 100.0;
                    break;
                case OpcXmlDataTypes.Float:
                    {
                        DecimalPlaces = 2;
                        Min = -3.4028234663852886E+38;
                        Max = 3.4028234663852886E+38;
                        break;
                    }
                case OpcXmlDataTypes.Double:
                case OpcXmlDataTypes.Decimal:
                    {
                        // Decimal uses the full double range as its bounds.
                        Min = double.MinValue;
                        Max = double.MaxValue;
                        DecimalPlaces = 2;
                        break;
                    }
                case OpcXmlDataTypes.Byte:
                    {
                        Min = byte.MinValue;
                        Max = byte.MaxValue;
                        break;
                    }
                case OpcXmlDataTypes.Integer:
                        Min = -2147483648.0;
                        Max = 2147483647.0;
                        break;
                case OpcXmlDataTypes.Long:
                        Min = -9.2233720368547758E+18;
                        Max = 9.2233720368547758E+18;
                        break;
                case OpcXmlDataTypes.Sbyte:
                    Min = -128.0;
                    Max = 127.0;
                    break;
                case OpcXmlDataTypes.Short:
                        Min = -32768.0;
                        Max = 32767.0;
                        break;
                case OpcXmlDataTypes.Uint:
                        Min = 0.0;
                        Max = 4294967295.0;
                        break;
                case OpcXmlDataTypes.Ulong:
                        Min = 0.0;
                        Max = 1.8446744073709552E+19;
                        break;
                case OpcXmlDataTypes.Ushort:
                        Min = 0.0;
                        Max = 65535.0;
                        break;
            }
            OnPropertyChanged("Max");
            OnPropertyChanged("DecimalPlace");
            OnPropertyChanged("Min");
        }

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        public string ItemPath
        {
            get
            {
                return itempath;
            }
            set
            {
                // A null assignment is stored as an empty string, so ItemPath never returns null.
                itempath = ((value != null) ? value : string.Empty);
            }
        }

        public string ItemName
        {
            get
            {
                return itemname;
            }
            set
            {
                itemname = ((value != null) ? value : string.Empty);
            }
        }

        public ushort ItemCount
        {
            get
            {
                return itemcount;
            }
            set
            {
                itemcount = value;
            }
        }

        /// <summary>
        /// Derived only from ItemType and updated by its setter.
        /// </summary>
        public bool IsBoolean => isbool;

        public bool SetValueOk
        {
            get
            {
                return setvalueok;
            }
            set
            {
                setvalueok = value;
            }
        }

        /// <summary>
        /// Writes version byte 1 and then the fields, which DeSerialize reads back one for one in
        /// the same order. Any change to the set or order of fields has to be mirrored there, and
        /// the version byte is what lets DeSerialize reject other layouts.
        /// </summary>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(version);
            stream.Write(serializer.SerializeByte((byte)ItemType));
            stream.Write(serializer.SerializeUint(Divisor));
            stream.Write(serializer.SerializeByte(DecimalPlaces));
            stream.Write(serializer.SerializeString(Name));
            stream.Write(serializer.SerializeString(ItemPath));
            stream.Write(serializer.SerializeString(ItemName));
            stream.Write(serializer.SerializeUshort(ItemCount));
            stream.Write(serializer.SerializeDouble(Min));
            stream.Write(serializer.SerializeDouble(Max));
            stream.Write(serializer.SerializeBool(IsInput));
            stream.Write(serializer.SerializeBool(IsOutput));
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // ReadByte returns -1 at the end of the stream, and the byte cast turns that into 255,
            // which leads to the unsupported-version exception.
            byte b = (byte)stream.ReadByte();
            if (b == 1)
            {
                // Loading through the property setter refreshes IsBoolean and raises the ItemType
                // notice.
                ItemType = (OpcXmlDataTypes)(byte)stream.ReadByte();
                Divisor = serializer.DeSerializeUint(stream);
                DecimalPlaces = (byte)stream.ReadByte();
                Name = serializer.DeSerializeString(stream);
                ItemPath = serializer.DeSerializeString(stream);
                ItemName = serializer.DeSerializeString(stream);
                ItemCount = serializer.DeSerializeUshort(stream);
                Min = serializer.DeSerializeDouble(stream);
                Max = serializer.DeSerializeDouble(stream);
                IsInput = serializer.DeSerializeBool(stream);
                IsOutput = serializer.DeSerializeBool(stream);
                return;
            }
            throw new NotSupportedException("OpcXmlPortConfigItem Version of File not supported:" + b);
        }

        /// <summary>
        /// Within this class, only the ItemType setter and InitMinMaxDecimal raise notices; the
        /// other setters change values without one.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
