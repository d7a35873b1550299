/*
 * Holds the card number and device id that the card-check port passes on, and writes or reads them
 * in a versioned binary layout through SerializeMfc. Serialize writes one version byte, then the
 * card number as a string, then the device id as a short. DeSerialize reads that byte first, then
 * reads the fields in the same order when it is 1, and throws otherwise.
 */
using Lorralor.Assemble.Model.Serializer;
using System;
using System.IO;

namespace Lorralor.Assemble.Model.Ports.Database
{
    public class CardCheckPortData : ISerializeMfc
    {
        /// <summary>Kartennummer welche geprüft werden muss</summary>
        private string _CardNumber;
        /// <summary>Kartennummer welche geprüft werden muss</summary>
        public string CardNumber
        {
            get { return _CardNumber; }
            set { _CardNumber = value; }
        }


        /// <summary>Gerätenummer welche geprüft werden muss</summary>
        private Int16 _DeviceId;
        /// <summary>Gerätenummer welche geprüft werden muss</summary>
        public Int16 DeviceId
        {
            get { return _DeviceId; }
            set { _DeviceId = value; }
        }


        /// <summary>
        /// Written as the first byte by Serialize, and checked first by DeSerialize, which accepts
        /// only 1.
        /// </summary>
        private byte _Version = 1;


        #region ISerialize

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(_Version);
            stream.Write(serializer.SerializeString(_CardNumber));
            stream.Write(serializer.SerializeShort(_DeviceId));
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // Stream.ReadByte returns -1 at the end of the stream, so an empty stream falls to the
            // default branch and throws NotSupportedException.
            int version = stream.ReadByte();
            switch (version)
            {
                case 1:
                    _CardNumber = serializer.DeSerializeString(stream);
                    _DeviceId = serializer.DeSerializeInt16(stream);
                    break;


                default:
                    throw new NotSupportedException("Datenversion bei Serialisierung wird nicht unterstützt: " + version);
            }
        }
        #endregion
    }
}
