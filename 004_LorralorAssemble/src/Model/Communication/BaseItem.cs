using System;
using System.Collections.Generic;
using System.IO;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication
{ /// <summary>
    /// Grundelement als Eintag in einen CWattPak-Strom
    /// </summary>
    [Serializable()]
    public class BaseItem : ISerializeMfc
    {
        /// <summary>
        /// (public) FBAddress ist sie Adresse im Feldbus (8 oder 16 Byte)
        /// </summary>
        public ushort FBAddress;
        /// <summary>
        /// (public) Dide ID des Verbindungsstück
        /// </summary>
        public byte ConnectorID;
        /// <summary>
        /// (public) Eindeutige ID in aller Systeme für die Leitung,
        /// die bereits dem Feldbus archiviert ist.
        /// </summary>
        public ushort ConnectionID;

        private uint _deltaSeconds;

        /// <summary>
        /// (public) WasSerialized. Schon ausgelesen
        /// </summary>
        public bool WasSerialized;

        private string _fbGuid;
        private ushort _fbID;
        private byte _versionNumber;

        /// <summary>
        /// (Constructor) BaseItem
        /// </summary>
        /// <param name="pFBGuid">Guid, des übermittelten Feldbusses</param>
        /// <param name="pFBAddress">Adresse im Feldbus (8 oder 16 Byte)</param>
        /// <param name="pConnectorID">Eindeutige ID des Verbindungsstück</param>
        /// <param name="uConnectionId">Eindeutige ID der Leitung</param>
        public BaseItem(string pFBGuid, ushort pFBAddress, byte pConnectorID, ushort uConnectionId)
        {
            _fbGuid = pFBGuid;
            FBAddress = pFBAddress;
            ConnectorID = pConnectorID;
            ConnectionID = uConnectionId;

            // Zero delta and an unresolved field-bus index (ushort.MaxValue) mark a fresh item;
            // Serialize then writes the GUID string instead of an index.
            _deltaSeconds = 0;
            // ushort.MaxValue means "index not yet known"; ResolveFbGuid and Serialize both test
            // for this value.
            _fbID = ushort.MaxValue;
        }

        /// <summary>
        /// (Constructor) BaseItem
        /// </summary>
        public BaseItem()
        {
        }

        /// <summary>
        /// (Constructor) BaseItem
        /// </summary>
        /// <param name="old">old</param>
        public BaseItem(BaseItem old)
        {

            _fbGuid = old._fbGuid;
            FBAddress = old.FBAddress;
            ConnectorID = old.ConnectorID;
            ConnectionID = old.ConnectionID;

            _deltaSeconds = old._deltaSeconds;
            _fbID = old._fbID;


        }

        /// <summary>
        /// (internal) Gibt die Sekunden seit dem Start des Datenpackets zurück
        /// </summary>
        /// <returns>uint</returns>
        internal uint GetDeltaSeconds()
        {
            return _deltaSeconds;
        }

        /// <summary>
        /// (public) GetTimeTicks. Berechente die Lokalezeit zu der dieses Telegramm gelesen/geschrieben wurde
        /// </summary>
        /// <param name="startTicks">startTicks. StartTicks des Datenpacket</param>
        /// <returns>Lokalezeit in Ticks</returns>
        public long GetTimeTicks(long startTicks)
        {
            // Delta is whole seconds; one second is 10,000,000 ticks, so a delta of 3 adds
            // 30,000,000 ticks to the start.
            return startTicks + (_deltaSeconds * 10000000L);
        }

        /// <summary>
        /// (public) FBGuid. Gibt die Guid, des übermittelten Feldbusses zurück oder setzt diese
        /// </summary>
        /// <value></value>
        /// <returns>FBGuid</returns>
        /// <param name="value"></param>
        public string FBGuid
        {
            get
            {
                return _fbGuid;
            }
            set
            {
                _fbGuid = value;
            }
        }

        /// <summary>
        /// (internal) Setzt den Index des Feldbusses auf 0
        /// </summary>
        internal void ResetFbId()
        {
            _fbID = 0;
        }

        /// <summary>
        /// (internal) Zeit gleich dem Start und erster Feldbus der Liste
        /// </summary>
        internal void SetDefaultMctAndMvt()
        {
            _deltaSeconds = 0;
            _fbID = 0;
        }

        /// <summary>
        /// (internal) Setzt die Sekunden seit dem Start und den Index des Feldbusses in der Liste
        /// </summary>
        /// <param name="fbList">Liste der Feldbus-Guids, wird bei Bedarf erweitert</param>
        /// <param name="startTicks">StartTicks des Datenpacket</param>
        /// <param name="timeTicks">Zeitpunkt dieses Elements</param>
        internal void SetFbValues(ref string[] fbList, long startTicks, long timeTicks)
        {
            // Truncates to whole seconds, and a time before the start wraps to a huge uint after
            // the cast; e.g. 25,000,000 ticks after start gives 2.
            _deltaSeconds = (uint)((timeTicks - startTicks) / 10000000);
            // Without a GUID the item takes index 0, so the list must already hold at least one
            // entry.
            if (_fbGuid == null)
            {
                _fbID = 0;
                if (fbList.Length < 1)
                {
                    throw new InvalidOperationException("BaseItem.cs-amt: fbList is empty !!!");
                }

                return;
            }

            for (int i = 0; i < fbList.Length; i++)
            {
                if (fbList[i] == _fbGuid)
                {
                    _fbID = (ushort)i;
                    return;
                }
            }
            // An unknown GUID is appended and gets the new last index; the caller's array is
            // replaced through the ref parameter.
            string[] tmp = new string[fbList.Length + 1];
            fbList.CopyTo((Array)tmp, 0);

            tmp[fbList.Length] = _fbGuid;
            _fbID = (ushort)fbList.Length;
            fbList = tmp;
        }

        /// <summary>
        /// (internal) Ermittelt die Guid bzw. den Index des Feldbusses anhand der Liste
        /// </summary>
        /// <param name="fbList">Liste der Feldbus-Guids</param>
        internal void ResolveFbGuid(ref string[] fbList)
        {
            // MaxValue means only the GUID is known, so it is looked up in the list; a GUID not in
            // the list throws.
            if (_fbID == ushort.MaxValue)
            {
                if (_fbGuid == null)
                {
                    throw new ArgumentNullException("BaseItem.cs-amt: _fbGuid is null !!!");
                }

                for (int i = fbList.Length, ij = 0; ij < i; ij++)
                {
                    if (fbList[ij] == _fbGuid)
                    {
                        _fbID = (ushort)ij;
                        return;
                    }
                }
                throw new ArgumentNullException("BaseItem.cs-amt: nicht in der Liste enthalten "
                    + _fbGuid
                    + " "
                    + fbList.Length.ToString());
            }

            if (_fbID >= fbList.Length)
            {
                throw new IndexOutOfRangeException("BaseItem.cs-amt: "
                    + _fbID.ToString()
                    + " nicht in der Liste enthalten "
                    + fbList.Length.ToString()
                    + " "
                    + FBGuid
                    + " "
                    + FBAddress.ToString()
                    + " "
                    + ConnectorID.ToString());
            }

            // Otherwise the index is authoritative and the GUID is overwritten from the list.
            _fbGuid = fbList[_fbID];
        }

        /// <summary>
        /// Serialisiert dieses Verbindungsstücks im an den Stream
        /// </summary>
        /// <param name="serializer">Serializer-Instanz</param>
        /// <param name="stream">Stream, in den geschrieben wird</param>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // First byte: Version number
            bool isSimple = _fbID == 0 && _deltaSeconds == 0;
            // Base code: 0x10 means neither delta nor index is written, 0x04 means a GUID string
            // follows, 0x08 means an index follows.
            if (isSimple)
            {
                _versionNumber = 0x10;
            }
            else if (_fbID == ushort.MaxValue)
            {
                _versionNumber = 0x04;
            }
            else
            {
                _versionNumber = 0x08;
            }

            // The low bits tell how many trailing fields are left out: +1 drops all three, +2
            // keeps only the address, +3 drops only the connection id. With none at MaxValue all
            // three are written.
            if (FBAddress == ushort.MaxValue)
            {
                _versionNumber++;
            }
            else if (ConnectorID == byte.MaxValue)
            {
                _versionNumber += 0x02;
            }
            else if (ConnectionID == ushort.MaxValue)
            {
                _versionNumber += 0x03;
            }

            stream.Write(serializer.SerializeByte(_versionNumber));

            if (!isSimple)
            {
                stream.Write(serializer.SerializeUint(_deltaSeconds));
                if (_fbID == ushort.MaxValue)
                {
                    stream.Write(serializer.SerializeString(_fbGuid));
                }
                else
                {
                    stream.Write(serializer.SerializeUshort(_fbID));
                }
            }

            // Fields are written in order and stop at the first MaxValue, matching the low bits of
            // the version byte.
            if (FBAddress != ushort.MaxValue)
            {
                stream.Write(serializer.SerializeUshort(FBAddress));
                if (ConnectorID != byte.MaxValue)
                {
                    stream.Write(serializer.SerializeByte(ConnectorID));
                    if (ConnectionID != ushort.MaxValue)
                    {
                        stream.Write(serializer.SerializeUshort(ConnectionID));
                    }
                }
            }

            WasSerialized = true;
        }

        /// <summary>
        /// DeSerialisiert dieses Verbindungsstücks aus dem Stream
        /// </summary>
        /// <param name="serializer">Serializer-Instanz</param>
        /// <param name="stream">Stream, aus dem gelesen wird</param>
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte versionNumber = (byte)stream.ReadByte();
            // The reader removes the base flag so that only the low count (0 to 3) is left for the
            // field checks below.
            if ((versionNumber & 0x10) != 0x10)
            {
                _deltaSeconds = serializer.DeSerializeUint(stream);
                if ((versionNumber & 0x04) == 0x04)
                {
                    versionNumber -= 0x04;
                    _fbGuid = serializer.DeSerializeString(stream);
                    _fbID = ushort.MaxValue;
                }
                else if ((versionNumber & 0x08) == 0x08)
                {
                    versionNumber -= 0x08;
                    _fbID = serializer.DeSerializeUshort(stream);
                }
                else
                {
                    throw new NotSupportedException("Deselizing for this BaseItem Format is not supported, Version: " + versionNumber);
                }
            }
            else
            {
                versionNumber -= 0x10;
            }

            // Missing fields keep MaxValue, so a read item writes back the same version byte.
            FBAddress = ushort.MaxValue;
            ConnectorID = byte.MaxValue;
            ConnectionID = ushort.MaxValue;

            if (versionNumber == 0x01)
            {
                return;
            }

            FBAddress = serializer.DeSerializeUshort(stream);

            if (versionNumber == 0x02)
            {
                return;
            }

            // The connector id is read as a raw byte, the same way it was written.
            ConnectorID = (byte)stream.ReadByte();

            if (versionNumber == 0x03)
            {
                return;
            }

            ConnectionID = serializer.DeSerializeUshort(stream);
        }
    }
}
