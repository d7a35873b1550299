/*
 * Holds one interface's ID, active flag, name, byte-keyed settings and its list of module
 * configurations, and writes and reads them through SerializeMfc in a fixed order. Serialize
 * writes a format byte, then the scalar fields, then the settings as key/string pairs, then each
 * module through the serializer. DeSerialize accepts only format 1 and reads the same sequence
 * back. It adds to the existing Settings and Modules instead of replacing them, so reading into a
 * filled instance merges with what is already there.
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
    public class InterfaceConfiguration : ISerializeMfc
    {
        private ushort _id;
        private bool _isActive;
        private string _name;
        /// <summary>
        /// After DeSerialize the values are strings, whatever type was stored before writing.
        /// </summary>
        private Dictionary<byte, object> _settings = new Dictionary<byte, object>();
        private List<ModulConfiguration> _modules = new List<ModulConfiguration>();

        /// <summary>
        /// Format tag written first by Serialize; DeSerialize compares the byte it reads against
        /// the literal 1, not against this field.
        /// </summary>
        private byte _sertype = 1;

        public InterfaceConfiguration() { }

        public ushort ID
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
        
        public string Name
        {
            get { return _name; }
            set
            { _name = value; }
        }

        public Dictionary<byte, object> Settings
        {
            get { return _settings; }
        }
        public List<ModulConfiguration> Modules
        {
            get { return _modules; }
        }

        #region ISerializeMfc メンバ

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // The order here must match DeSerialize exactly: format byte, ID, Name, IsActive,
            // settings count and pairs, modules count and modules.
            stream.WriteByte(_sertype);
            stream.Write(serializer.SerializeUshort(ID));
            stream.Write(serializer.SerializeString(Name));
            stream.WriteByte(serializer.SerializeBoolToByte(IsActive));
            int count = Settings.Count;
            serializer.SerializeCount(stream, (UInt32)count);
            foreach (KeyValuePair<byte, object> kp in Settings)
            {
                stream.WriteByte(kp.Key);
                // Each value is written as a string, and DeSerialize reads it back with
                // DeSerializeString.
                serializer.Serialize(stream, kp.Value, typeof(string));
            }

            count = Modules.Count;
            serializer.SerializeCount(stream, (UInt32)count);
            foreach (ModulConfiguration mc in Modules)
            {
                serializer.Serialize(stream, mc);
            }
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // At end of stream ReadByte returns -1, which the unchecked cast turns into 255, so
            // the call ends in the NotSupportedException below.
            byte _sertype = (byte)stream.ReadByte();
            if (_sertype == 1)
            {
                ID = serializer.DeSerializeUshort(stream) ;
                Name = serializer.DeSerializeString(stream);
                IsActive = serializer.DeSerializeBool(stream);
                UInt32 count = serializer.DeSerializeCount(stream);
                for (int i = 0; i < count; i++)
                {
                    byte btype = (byte)stream.ReadByte();
                    string sv = (string)serializer.DeSerializeString(stream);
                    // If a key appears twice in the stream, the first value read is kept and later
                    // ones are dropped.
                    if (!Settings.ContainsKey(btype))
                    {
                        Settings.Add(btype, sv);
                    }
                }
                count = serializer.DeSerializeCount(stream);
                for (int i = 0; i < count; i++)
                {
                    // Each module is read into a new instance and appended, so any modules already
                    // in the list stay in it.
                    ModulConfiguration mc = new ModulConfiguration();
                    serializer.DeSerialize(stream, mc);
                    this.Modules.Add(mc);
                }
                return;
            }

            throw new NotSupportedException("DeSerialize Type:" + _sertype.ToString());
        }

        #endregion
    }
}
