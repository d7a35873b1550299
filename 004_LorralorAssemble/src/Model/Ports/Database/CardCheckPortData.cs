/*
 * Holds one card check result: card number, validity flag and device id. It writes them to a
 * stream as a layout byte followed by the three values, and reads them back in the same order.
 */
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;

using System;
using System.IO;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Database
{
  /// <summary>
  /// infos from database
  /// </summary>
  public class CardCheckPortData : ISerializeMfc
  {
    private string _cardNumber;
    private bool _cardIsValid;
    private Int16 _deviceId;

    /// <summary>
    /// Written first; 1 is the only layout DeSerialize accepts.
    /// </summary>
    private byte Serializer = 1;

    public CardCheckPortData()
    {
    }

    public string CardNumber
    {
      get { return _cardNumber; }
      set { _cardNumber = value; }
    }

    public bool CardIsValid
    {
      get { return _cardIsValid; }
      set { _cardIsValid = value; }
    }

    public Int16 DeviceId
    {
      get { return _deviceId; }
      set { _deviceId = value; }
    }

    public void Serialize(SerializeMfc serializer, Stream stream)
    {
      stream.WriteByte(Serializer);
      stream.Write(serializer.SerializeString(CardNumber));
      stream.Write(serializer.SerializeBool(CardIsValid));
      stream.Write(serializer.SerializeShort(DeviceId));
    }

    public void DeSerialize(SerializeMfc serializer, Stream stream)
    {
      byte serializeVersion = (byte)stream.ReadByte();

      switch (serializeVersion)
      {
        case 1:  
          CardNumber = serializer.DeSerializeString(stream);
          CardIsValid = serializer.DeSerializeBool(stream);
          // Read as ushort and cast to short, so a stored 65535 comes back as -1.
          DeviceId = (short)serializer.DeSerializeUshort(stream);
          break;

        default:
          // Any other layout byte throws after that byte is consumed.
          throw new NotSupportedException("CardCheckPortData unknown serializer code " + serializeVersion);
      }
    }


  }
}
