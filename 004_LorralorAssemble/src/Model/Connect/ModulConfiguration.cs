/*
 * Holds one module's ID, address, type, active flag and byte-keyed string settings, and writes and
 * reads them through SerializeMfc. Serialize passes every field to the serializer's generic
 * Serialize overload. DeSerialize reads the format byte and the setting keys as raw bytes and the
 * other fields with typed reads. Both use the order ID, Address, ModulType, IsActive, settings.
 * InterfaceConfiguration creates these instances while reading and embeds them in its own stream.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Serializer;
using System.IO;
using System.Xml.Schema;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Connect
{
    public class ModulConfiguration : ISerializeMfc
    {
        private UInt64 _id;
        private bool _isActive;
        private UInt16 _modultype;
        private UInt64 _address;
        /// <summary>
        /// The values are strings after DeSerialize, whatever type was stored before writing.
        /// </summary>
        private Dictionary<byte, object> _settings = new Dictionary<byte, object>();

        private byte _sertype = 1;

        public ModulConfiguration() { }

        public ulong ID
        {
            get { return _id; }
            set
            { _id = value; }
        }
        
        public bool IsActive
        {
            get { return _isActive; }
            set
            { _isActive = value; }
        }
        
        public UInt16 ModulType
        {
            get { return _modultype; }
            set
            { _modultype = value; }
        }
        public UInt64 Address
        {
            get { return _address; }
            set
            { _address = value; }
        }

        public Dictionary<byte, object> Settings
        {
            get { return _settings; }
        }

        #region ISerializeMfc メンバ

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // The field order must match DeSerialize: format tag, ID, Address, ModulType,
            // IsActive, then the settings count and key/value pairs.
            serializer.Serialize(stream, _sertype);
            serializer.Serialize(stream, ID, typeof(UInt64));
            serializer.Serialize(stream, Address, typeof(UInt64));
            serializer.Serialize(stream, ModulType, typeof(UInt16));
            serializer.Serialize(stream, IsActive, typeof(bool));
            int count = Settings.Count;
            serializer.SerializeCount(stream, (UInt32)count);
            foreach (KeyValuePair<byte, object> kp in Settings)
            {
                serializer.Serialize(stream, kp.Key, typeof(byte));
                serializer.Serialize(stream, kp.Value, typeof(string));
            }

        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // Format 1 is the only accepted layout; any other byte ends in NotSupportedException.
            byte _sertype = (byte)stream.ReadByte();
            if (_sertype == 1)
            {
                ID = serializer.DeSerializeULong(stream);
                Address = serializer.DeSerializeULong(stream);
                ModulType = serializer.DeSerializeUshort(stream);
                IsActive = serializer.DeSerializeBool(stream);
                UInt32 count = serializer.DeSerializeCount(stream);
                for (int i = 0; i < count; i++)
                {
                    byte btype = (byte)stream.ReadByte();
                    string sv = (string)serializer.DeSerializeString(stream);
                    // If a key appears twice, the first value read wins. Existing entries are not
                    // overwritten, so reading into a filled instance keeps the old values.
                    if (!Settings.ContainsKey(btype))
                    {
                        Settings.Add(btype, sv);
                    }
                }
                return;
            }

            throw new NotSupportedException("DeSerialize Type:" + _sertype.ToString());
        }

        #endregion
    }
}
