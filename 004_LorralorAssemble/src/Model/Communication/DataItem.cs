/*
 * Carries one property value for an FB address and connector, plus a modus byte, and writes and
 * reads it in a versioned binary layout after the base item's fields. DataPack queues, compares
 * and serializes these items.
 */
using Lorralor.Assemble.Model.Serializer;
using System;

using System.IO;

namespace Lorralor.Assemble.Model.Communication
{
    [Serializable]
    public class DataItem : BaseItem, ISerializeMfc
    {
        private ConfigProperties _property;
        private byte[] _value;
        private byte _modus = 0xff; //< Die Bitmaske mit der der Erzeuger (der Controller) flaggen kann, welche Bits verändert werden dürfen.
        private byte _versionNumber = 0x02;

        public DataItem(ConfigProperties eProperty, byte[] pValue, string pFBGuid, ushort pFBAddress, byte pConnectorID, ushort uConnectionId, byte modus)
            : base(pFBGuid, pFBAddress, pConnectorID, uConnectionId)
        {
            _property = eProperty;
            _value = pValue;
            _modus = modus;
        }

        /// <summary>
        /// Each shorter constructor fills what it omits with the type's maximum: connection 0xFFFF,
        /// connector 0xFF, FB address 0xFFFF and modus 0xFF.
        /// </summary>
        public DataItem(ConfigProperties eProperty, byte[] pValue, string pFBGuid, ushort pFBAddress, byte pConnectorID, byte modus)
            : this(eProperty, pValue, pFBGuid, pFBAddress, pConnectorID, UInt16.MaxValue, modus)
        {
        }

        public DataItem(ConfigProperties eProperty, byte[] pValue, string pFBGuid, ushort pFBAddress, byte pConnectorID)
            : this(eProperty, pValue, pFBGuid, pFBAddress, pConnectorID, UInt16.MaxValue, byte.MaxValue)
        {
        }

        public DataItem(ConfigProperties eProperty, byte[] pValue, string pFBGuid, ushort pFBAddress)
            : this(eProperty, pValue, pFBGuid, pFBAddress, byte.MaxValue, UInt16.MaxValue, byte.MaxValue)
        {
        }

        public DataItem(ConfigProperties eProperty, byte[] pValue, string pFBGuid)
            : this(eProperty, pValue, pFBGuid, ushort.MaxValue, byte.MaxValue, UInt16.MaxValue, byte.MaxValue)
        {
        }
        /// <summary>
        /// Leaves _modus at its 0xFF initializer, which is what a version 0x01 stream keeps, since
        /// that version carries no modus byte.
        /// </summary>
        public DataItem()
        {
        }

        /// <summary>
        /// Shifts the FB address past the 8-bit connector ID, so FB address 3 with connector 7
        /// gives 0x307 = 775; connection ID, property and guid are not part of the key.
        /// </summary>
        public UInt32 GetKey()
        {
            return ((UInt32)FBAddress << 8) + ConnectorID;
        }

        public byte Modus => _modus;
        public ConfigProperties Property => _property;
        public byte[] Value => _value;

        /// <summary>
        /// Hides rather than overrides the base method, so a call through a BaseItem-typed
        /// reference writes neither the version byte nor these fields; DeSerialize reads them back
        /// in this same order.
        /// </summary>
        public new void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.Write(serializer.SerializeByte(_versionNumber));

            base.Serialize(serializer, stream);
            stream.Write(serializer.SerializeUshort((ushort)_property));
            stream.Write(serializer.SerializeByteArray(_value));
            stream.Write(serializer.SerializeByte(_modus));
        }
        public new void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // ReadByte returns -1 at end of stream, which becomes 0xFF here and reaches the
            // NotSupportedException branch.
            byte version = (byte)stream.ReadByte();
            switch (version)
            {
                case 0x01:
                    base.DeSerialize(serializer, stream);
                    _property = (ConfigProperties)serializer.DeSerializeUshort(stream);
                    _value = serializer.DeSerializeByteArray(stream);
                    break;
                case 0x02:
                    base.DeSerialize(serializer, stream);
                    _property = (ConfigProperties)serializer.DeSerializeUshort(stream);
                    _value = serializer.DeSerializeByteArray(stream);
                    _modus = (byte)stream.ReadByte();
                    break;
                default:
                    throw new NotSupportedException("DataItem.DeSerialize unknown versionNumber " + version);
            }
        }
    }
}
