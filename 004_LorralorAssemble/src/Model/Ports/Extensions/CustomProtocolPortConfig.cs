/*
 * Holds configuration data for a port. CustomProtocolPortConfig owns an array of
 * CustomProtocolPortConfigItem and exposes it as a plain Array through ISerializableList. Each
 * item stores name, start position, quantity, divisor, decimals, limits, direction and byte order,
 * writes them in a versioned binary layout, and keeps input and output from both being on. Only
 * the two direction setters raise PropertyChanged. CustomProtocolPortAddressItem holds just a
 * start position, quantity and byte order.
 */
using System;
using System.ComponentModel;
using System.IO;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.CustomProtocol;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
   /// <summary>
   /// Plain holder without validation or serialization of its own.
   /// </summary>
   public class CustomProtocolPortAddressItem
   {
      private UInt16 _startPos;
      private UInt16 _quantity;
      private ByteOrders _byteOrder;

      public CustomProtocolPortAddressItem() {}

      public UInt16 StartPos
      {
         get
         {
            return _startPos;
         }
         set
         {
            _startPos = value;
         }
      }

      public UInt16 Quantity
      {
         get
         {
            return _quantity;
         }
         set
         {
            _quantity = value;
         }
      }

      public ByteOrders ByteOrder
      {
         get
         {
            return _byteOrder;
         }
         set
         {
            _byteOrder = value;
         }
      }
   }

   public class CustomProtocolPortConfig : ISerializableList
   {
      public CustomProtocolPortConfigItem[] Items = new CustomProtocolPortConfigItem[0];

      public CustomProtocolPortConfig() {}

      /// <summary>
      /// Replaces Items with iCount new items carrying the constructor defaults; 0 gives an empty
      /// array, and a negative count throws OverflowException before Items is replaced.
      /// </summary>
      public void Create(int iCount)
      {
         Items = new CustomProtocolPortConfigItem[iCount];
         for (int i = 0; i < Items.Length; i++) Items[i] = new CustomProtocolPortConfigItem();
      }

      /// <summary>
      /// Returns the Items array itself, not a copy, so writes through it change Items.
      /// </summary>
      public Array Array
      {
         get
         {
            return Items;
         }
      }
   }
   public class CustomProtocolPortConfigItem : ISerializeMfc, INotifyPropertyChanged
   {
      private byte _serializeVersion= 1;
      /// <summary>
      /// Not written by Serialize; after DeSerialize it keeps whatever it held before, as does
      /// IsEditable.
      /// </summary>
      private PortConnector _connector;
      private bool _isEditable;
      private string _name;
      private UInt16 _startPos;
      private UInt16 _quantity;
      private Byte _decimalPlaces;
      private UInt32 _divisor;
      private Double _min;
      private Double _max;
      private bool _isOutput;
      private bool _isInput;
      private ByteOrders _byteOrder;
      /// <summary>
      /// Defaults: editable, Divisor 1, Quantity 2, StartPos 4, no decimals, output direction; Name
      /// stays null and Min and Max stay 0.
      /// </summary>
      public CustomProtocolPortConfigItem()
      {
         IsEditable = true;
         Divisor = 1;
         Quantity = 2;
         StartPos = 4;
         DecimalPlaces = 0;
         IsOutput = true;
      }

      public PortConnector Connector
      {
         get
         {
            return _connector;
         }
         set
         {
            _connector = value;
         }
      }

      /// <summary>
      /// Gibt an oder legt fest, ob die Konfiguration eingearbeitet werden kann....
      /// </summary>
      public bool IsEditable
      {
         get
         {
            return _isEditable;
         }
         set
         {
            _isEditable = value;
         }
      }

      public string Name
      {
         get
         {
            return _name;
         }
         set
         {
            _name = value;
         }
      }

      public UInt16 StartPos
      {
         get
         {
            return _startPos;
         }
         set
         {
            _startPos = value;
         }
      }

      public UInt16 Quantity
      {
         get
         {
            return _quantity;
         }
         set
         {
            _quantity = value;
         }
      }

      public Byte DecimalPlaces
      {
         get
         {
            return _decimalPlaces;
         }
         set
         {
            _decimalPlaces = value;
         }
      }

      public UInt32 Divisor
      {
         get
         {
            return _divisor;
         }
         set
         {
            _divisor = value;
         }
      }

      public Double Min
      {
         get
         {
            return _min;
         }
         set
         {
            _min = value;
         }
      }

      public Double Max
      {
         get
         {
            return _max;
         }
         set
         {
            _max = value;
         }
      }

      /// <summary>
      /// Turning IsInput on while IsOutput is on switches IsOutput off through its own setter, so
      /// listeners get IsInput then IsOutput; the nested setter finds the pair no longer both true
      /// and stops. Both may be false.
      /// </summary>
      public bool IsInput
      {
         get
         {
            return _isInput;
         }
         set
         {
            _isInput = value;
            OnPropertyChanged("IsInput");
            if (IsInput && IsOutput) IsOutput = false;
         }
      }

      /// <summary>
      /// Mirror of IsInput: switching this on turns IsInput off.
      /// </summary>
      public bool IsOutput
      {
         get
         {
            return _isOutput;
         }
         set
         {
            _isOutput = value;
            OnPropertyChanged("IsOutput");
            if (IsInput && IsOutput) IsInput = false;
         }
      }

      public ByteOrders ByteOrder
      {
         get
         {
            return _byteOrder;
         }
         set
         {
            _byteOrder = value;
         }
      }

      /// <summary>
      /// Fixed order after the version byte: Name, StartPos, Quantity, DecimalPlaces, Divisor, Min,
      /// Max, IsInput, IsOutput, ByteOrder; DeSerialize reads the same order.
      /// </summary>
      public void Serialize(SerializeMfc serializer, Stream stream)
      {
         stream.WriteByte(_serializeVersion);
         stream.Write(serializer.SerializeString(Name));
         stream.Write(serializer.SerializeUshort(StartPos));
         stream.Write(serializer.SerializeUshort(Quantity));
         stream.Write(serializer.SerializeByte(DecimalPlaces));
         stream.Write(serializer.SerializeUint(Divisor));
         stream.Write(serializer.SerializeDouble(Min));
         stream.Write(serializer.SerializeDouble(Max));
         stream.Write(serializer.SerializeBool(IsInput));
         stream.Write(serializer.SerializeBool(IsOutput));
         stream.Write(serializer.SerializeByte((byte)ByteOrder));
      }

      /// <summary>
      /// Only version 1 is accepted; anything else, including 255 from ReadByte's -1 at end of
      /// stream, throws.
      /// </summary>
      public void DeSerialize(SerializeMfc serializer, Stream stream)
      {
         byte i = (byte)stream.ReadByte();
         if (i == 1)
         {
            Name = serializer.DeSerializeString(stream);
            StartPos = serializer.DeSerializeUshort(stream);
            Quantity = serializer.DeSerializeUshort(stream);
            DecimalPlaces = (byte)stream.ReadByte();
            Divisor = serializer.DeSerializeUint(stream);
            Min = serializer.DeSerializeDouble(stream);
            Max = serializer.DeSerializeDouble(stream);
            // IsInput is set before IsOutput, so a stored pair with both true loads as output
            // only, and each setter raises PropertyChanged while loading.
            IsInput = serializer.DeSerializeBool(stream);
            IsOutput = serializer.DeSerializeBool(stream);
            ByteOrder = (ByteOrders)(byte)stream.ReadByte();
         }
         else
            throw new NotSupportedException("DeSerialize, unsupported version:" + i);
      }

      #region INotifyPropertyChanged Member

      public event PropertyChangedEventHandler PropertyChanged;

      protected virtual void OnPropertyChanged(string propertyName)
      {
         if (PropertyChanged != null)
         {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
         }
      }

      #endregion
   }
}
