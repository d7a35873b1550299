/*
 * Holds a mode's name and creation time and copies itself through Clone and the copy constructor.
 * Both fields are serialized behind format byte 1; the time is stored in UTC and turned back into
 * local time when read.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Serializer;
using System.IO;
using System.Xml.Schema;

namespace Lorralor.Assemble.Model.Connect
{
    public class ModeInfo : ICloneable, ISerializeMfc
    {
        private string _name;
        private DateTime _created;

        private byte _sertype = 1;
           
        public ModeInfo() 
        {
            // A new mode is stamped with the current local time; DeSerialize overwrites it.
            Created = DateTime.Now;
        }
        public ModeInfo(ModeInfo old)
        {
            Name = old.Name;
            Created = old.Created;
        }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
            }
        }
        public DateTime Created
        {
            get { return _created; }
            set 
            { 
                _created = value; 
            }
        }


        public object Clone()
        {
            return new ModeInfo(this);
        }


        #region ISerializeMfc メンバ

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(_sertype);
            stream.Write(serializer.SerializeString(_name));
            // Stored as UTC so the value does not depend on the writing machine's time zone;
            // DeSerialize converts it back with ToLocalTime.
            stream.Write(serializer.SerializeDateTime(_created.ToUniversalTime()));
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // Only format 1 is accepted; any other byte, including 255 from end of stream, throws.
            byte _sertype = (byte)stream.ReadByte();
            if (_sertype == 1)
            {
                _name = serializer.DeSerializeString(stream);
                _created = ((DateTime)serializer.DeSerialize(stream, typeof(DateTime))).ToLocalTime();
                return;
            }
            throw new NotSupportedException("DeSerialize Type:" + _sertype.ToString());
        }
        #endregion
    }
}
