/*
 * Describes one connection from a source function block to a sink function block, each given by a
 * GUID string, a ushort address and a byte connector ID. Serialize writes a version byte followed
 * by the fields in a fixed order, and DeSerialize reads them back in exactly that order, so the
 * two methods must change together.
 */
using System;
using System.IO;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Connect
{
    public class VirtualPortConnectionListItem : ISerializeMfc
    {
        public VirtualPortConnectionListItem()
        {
        }

        /// <summary>
        /// Copies all six values as given. The parameterless constructor leaves both GUIDs null and
        /// all numbers 0.
        /// </summary>
        public VirtualPortConnectionListItem(string sourceFBGuid, ushort sourceFBAddress, byte sourceConId, string sinkFBGuid, ushort sinkFBAddress, byte sinkConId)
        {
            SourceFBGuid = sourceFBGuid;
            SourceFBAddress = sourceFBAddress;
            SourceConId = sourceConId;
            SinkFBGuid = sinkFBGuid;
            SinkFBAddress = sinkFBAddress;
            SinkConId = sinkConId;
        }

        public string SourceFBGuid
        {
            get
            {
                return _SourceFBGuid;
            }

            set
            {
                _SourceFBGuid = value;
            }
        }

        public string SinkFBGuid
        {
            get
            {
                return _SinkFBGuid;
            }

            set
            {
                _SinkFBGuid = value;
            }
        }

        public ushort SourceFBAddress
        {
            get
            {
                return _SourceFBAddress;
            }

            set
            {
                _SourceFBAddress = value;
            }
        }

        public ushort SinkFBAddress
        {
            get
            {
                return _SinkFBAddress;
            }

            set
            {
                _SinkFBAddress = value;
            }
        }

        public byte SourceConId
        {
            get
            {
                return _SourceConId;
            }

            set
            {
                _SourceConId = value;
            }
        }

        public byte SinkConId
        {
            get
            {
                return _SinkConId;
            }

            set
            {
                _SinkConId = value;
            }
        }

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // Version byte first, then both GUIDs, then both addresses, and finally both connector
            // IDs as raw single bytes. This order differs from the constructor's parameter order.
            stream.WriteByte(_DataVersion);
            stream.Write(serializer.SerializeString(_SourceFBGuid));
            stream.Write(serializer.SerializeString(_SinkFBGuid));
            stream.Write(serializer.SerializeUshort(_SourceFBAddress));
            stream.Write(serializer.SerializeUshort(_SinkFBAddress));
            stream.WriteByte(_SourceConId);
            stream.WriteByte(_SinkConId);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // Only format 1 is known. No field is assigned before the version check, so an unknown
            // version leaves the item unchanged.
            byte version = (byte)stream.ReadByte();
            if (version == 1)
            {
                SourceFBGuid = serializer.DeSerializeString(stream);
                SinkFBGuid = serializer.DeSerializeString(stream);
                SourceFBAddress = serializer.DeSerializeUshort(stream);
                SinkFBAddress = serializer.DeSerializeUshort(stream);
                // Connector IDs are single raw bytes, matching the WriteByte calls in Serialize,
                // so the int from ReadByte is cast back to a byte.
                SourceConId = (byte)stream.ReadByte();
                SinkConId = (byte)stream.ReadByte();
                return;
            }

            throw new NotSupportedException("Unbekanntes Datenformat von VirtualPortConnectionListItem: " + version);
        }

        private string _SourceFBGuid;
        private string _SinkFBGuid;
        private ushort _SourceFBAddress;
        private ushort _SinkFBAddress;
        private byte _SourceConId;
        private byte _SinkConId;
        /// <summary>
        /// Written as the first byte by Serialize. DeSerialize accepts only the value 1, so
        /// changing this without a matching branch there makes freshly written data unreadable.
        /// </summary>
        private const byte _DataVersion = 1;
    }
}
