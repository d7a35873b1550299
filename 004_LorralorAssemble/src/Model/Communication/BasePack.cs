using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication
{ 	/// <summary>
    /// Array-Basierender Strom von BaseItems
    /// </summary>
    [Serializable()]
    public abstract class BasePack : ISerializeMfc
    {
        /// <summary>
        /// Items occupy ItemArray[_iPeek.._iTail); _iCount equals _iTail - _iPeek.
        /// </summary>
        protected int _iCount;           // Anzahl der Elemente
        protected int _iPeek;            // Kopf von Liste
        protected int _iTail;            // Ende von Liste
        private string[] _fbGuids;
        private string _controlSystemId;
        private long _startTicks;

        protected BaseItem[] ItemArray;

        /// <summary>
        /// Erzeugt das interne Array für die Elemente
        /// </summary>
        /// <param name="iSize">Größe des Arrays</param>
        /// <returns>Neues Array</returns>
        protected abstract BaseItem[] CreateItemArray(int iSize);

        protected int _iFreeSizeLimit = 20;
        private byte _versionNumber = 0x01;
        /// <summary>
        /// (Constructor) BasePack
        /// </summary>
        public BasePack()
        {
            _fbGuids = new string[0];
            // Rounds the start down to a whole second, so every item delta is a whole number of
            // seconds.
            _startTicks = DateTime.Now.Ticks / 10000000L * 10000000L;
        }

        /// <summary>
        /// (Constructor) BasePack
        /// </summary>
        /// <param name="pFbGuid">pFbGuid. </param>
        /// <param name="controlSystemId">controlSystemId. </param>
        public BasePack(string pFbGuid, string controlSystemId)
        {
            _fbGuids = new string[] { pFbGuid };
            _controlSystemId = controlSystemId;
            _startTicks = DateTime.Now.Ticks / 10000000L * 10000000L;
        }
        /// <summary>
        /// FBGuids
        /// </summary>
        /// <value>.</value>
        /// <returns>_fbGuids</returns>
        public string[] FBGuids
        {
            get
            {
                return _fbGuids;
            }
            set
            {
                // Item indexes point into the old GUID list, so stored items are dropped before
                // the list is replaced.
                if (_iCount != 0)
                {
                    Clear();
                }
                _fbGuids = value;
            }
        }
        /// <summary>
        /// ControlSystemGuid
        /// </summary>
        /// <returns>_controlSystemId</returns>
        /// <value></value>
        public string ControlSystemGuid
        {
            get
            {
                return _controlSystemId;
            }
            set
            {
                _controlSystemId = value;
            }
        }
        /// <summary>
        /// StartTicks
        /// </summary>
        /// <returns>_startTicks</returns>
        /// <param name="value"></param>
        public long StartTicks
        {
            get
            {
                return _startTicks;
            }
            protected set
            {
                _startTicks = value;
            }
        }
        /// <summary>
        /// (public) Liest das Element vom Anfang des Stroms (ohne es zu löschen).
        /// </summary>
        /// <returns>BaseItem</returns>
        public BaseItem Peek()
        {
            if (_iCount > 0)
            {
                return ItemArray[_iPeek];
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// (public) Liest das Element an der position (ohne es zu löschen)
        /// </summary>
        /// <returns> Baseitem</returns>
        /// <param name="iPosition">Position des Elements. </param>
        public BaseItem Peek(int iPosition)
        {
            if (iPosition < _iCount)
            {
                // The position is relative to the head; a negative value is not checked.
                return ItemArray[_iPeek + iPosition];
            }
            return null;
        }
        /// <summary>
        /// (protected) Das erste Element aus dem Strom entfernen.
        /// </summary>
        /// <param name="bResize">bResize. Soll Array-Größe korgiert werden </param>
        /// <returns>BaseItem</returns>
        protected BaseItem DequeueIntern(bool bResize)
        {
            // wenn Puffer nicht leer ist
            if (_iCount > 0)
            {
                BaseItem retValue = ItemArray[_iPeek];
                ItemArray[_iPeek] = null;

                _iPeek++;
                _iCount--;
                if (bResize)
                {
                    Resize();
                }
                return retValue;
            }
            else
            {
                // An empty queue moves the window back to the start of the array.
                _iPeek = 0;
                _iTail = 0;
                return null;
            }
        }
        /// <summary>
        /// Fügt die Elemente der anderen BasePak an
        /// </summary>
        /// <param name="basePack">BasePack. </param>
        public void Append(BasePack basePack)
        {
            // Both packs are locked for the whole move; Monitor.Exit releases them in reverse
            // order.
            MonitorExt.Enter(this);
            MonitorExt.Enter(basePack);
            try
            {
                // Makes room for all incoming items first, so the writes at _iTail below stay in
                // bounds.
                Resize(basePack.Count);

                while (basePack.Count > 0)
                {
                    BaseItem bie = basePack.DequeueIntern(false);

                    // Time is rebuilt from the source pack's start, then re-encoded against this
                    // pack's start and GUID list.
                    SetInternalItemValues(bie, bie.GetTimeTicks(basePack.StartTicks));
                    ItemArray[_iTail] = bie;
                    _iCount++;
                    _iTail++;
                    ThreadManager.Wait4Single();
                }

                basePack.Clear();
            }
            finally
            {
                Monitor.Exit(basePack);
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Die internen Array für die Speicherung von Daten-portions vergroessern
        /// </summary>
        protected void Resize()
        {
            Resize(0);
        }

        /// <summary>
        /// Die internen Array für die Speicherung von Daten-portions vergroessern
        /// </summary>
        /// <param name="iSpaceRequired">iSpaceRequired. </param>
        protected void Resize(int iSpaceRequired)
        {
            bool resize = false;
            // Grows when the tail plus the needed space reaches the end. It also shrinks when the
            // free space beyond twice the limit is too large: with a length of 100, a count of 10,
            // no needed space and a limit of 20, 100-10-0-20 = 70 > 20, so the array shrinks to
            // 30.
            if (_iTail + iSpaceRequired >= ItemArray.Length)
            {
                resize = true;
            }
            else if (ItemArray.Length - _iCount - iSpaceRequired - _iFreeSizeLimit > _iFreeSizeLimit)
            {
                resize = true;
            }

            if (resize == true)
            {
                // Alle Überresten kopieren
                BaseItem[] newItemArray = CreateItemArray(Count + iSpaceRequired + _iFreeSizeLimit);
                // Compacts the live window to index 0 of the new array.
                int j = 0;
                for (int i = _iPeek; i < _iTail; i++)
                {
                    newItemArray[j] = ItemArray[i];
                    ItemArray[i] = null;
                    j++;
                    ThreadManager.Wait4Single();
                }

                ItemArray = newItemArray;

                _iPeek = 0;
                _iTail = _iCount;

                // Above 209 slots the spare space is a fifth of the length, e.g. 300 gives 60;
                // otherwise it is 20.
                if (ItemArray.Length > 209)
                {
                    _iFreeSizeLimit = ItemArray.Length / 5;
                }
                else
                {
                    _iFreeSizeLimit = 20;
                }
            }
        }

        /// <summary>
        /// Setzt die Item-Werte
        /// </summary>
        /// <param name="value">value. </param>
        /// <param name="timeTicks">timeTicks.  </param>
        protected void SetInternalItemValues(BaseItem value, long timeTicks)
        {
            if (_iCount < 1)
            {
                // The first item sets the pack start, but never later than now, so a future time
                // cannot give negative deltas for later items.
                if (timeTicks < DateTime.Now.Ticks)
                {
                    _startTicks = timeTicks;
                }
                else
                {
                    _startTicks = DateTime.Now.Ticks / 10000000L * 10000000L;
                }
            }

            value.SetFbValues(ref _fbGuids, _startTicks, timeTicks);
        }
        /// <summary>
        /// Ermittelt die Feldbus-Guid des Elements aus der Liste.
        /// </summary>
        /// <param name="value">valu</param>
        protected void GetInternalItemValues(BaseItem value)
        {
            value.ResolveFbGuid(ref _fbGuids);
        }
        /// <summary>
        /// Setzt alle Eigenschaften, die mit dem Einlesen der Konfiguration gerüstet sind, wider auf Null
        /// </summary>
        public void Clear()
        {
            // Only the counters are reset; the array slots keep their references until
            // overwritten.
            _iCount = 0;
            _iPeek = 0;
            _iTail = 0;
            _fbGuids = new string[0];
            _iFreeSizeLimit = 20;
        }
        /// <summary>
        /// Sortiert das letzten Eintag im BasePack
        /// </summary>
        protected virtual void SortLastEntry()
        {
            // Letzten eintag sortieren
            if (ItemArray == null || ItemArray.Length < 2)
            {
                return;
            }

            // Insertion step: the newest item moves toward the head while its delta is smaller,
            // keeping deltas ascending.
            int i = _iTail - 1;
            int j = (i - 1);
            while ((i > _iPeek && (ItemArray[i].GetDeltaSeconds() < ItemArray[j].GetDeltaSeconds())))
            {
                BaseItem bie = ItemArray[j];
                ItemArray[j] = ItemArray[i];
                ItemArray[i] = bie;

                i--;
                j--;
                ThreadManager.Wait4Single();
            }
        }

        /// <summary>
        /// Gibt die Datenmenge der PCK als Zaehlwert an
        /// </summary>
        /// <returns><see cref="_iCount"/></returns>
        public int Count
        {
            get
            {
                return _iCount;
            }
        }
        /// <summary>
        /// Serialisiert dieses Stroms in den Stream
        /// </summary>
        /// <param name="serializer">Serializer-Instanz</param>
        /// <param name="stream">Stream, in den geschrieben wird</param>
        public void SerializeHeader(SerializeMfc serializer, Stream stream)
        {
            byte[] myBytes;

            // 16-byte control system id + 8-byte ticks + 2-byte count + 16 bytes per GUID; with 2
            // GUIDs this is 58.
            int size = 16 + 8 + 2 + _fbGuids.Length * 16;

            stream.SetLength(size);
            stream.Position = 0L;
            myBytes = new byte[16];

            ConvertMfc.HexString2Bytes(_controlSystemId, myBytes, 0);
            stream.Write(myBytes, 0, myBytes.Length);

            // Start time is stored as UTC ticks; DeSerializeHeader1 converts it back to local
            // time.
            stream.Write(serializer.SerializeLong(new DateTime(_startTicks).ToUniversalTime().Ticks));

            stream.Write(serializer.SerializeUshort((ushort)_fbGuids.Length));
            int tmp3 = _fbGuids.Length;
            for (int i = 0; i < tmp3; i++)
            {
                myBytes = ConvertMfc.HexString2Bytes(_fbGuids[i]);

                stream.Write(myBytes, 0, myBytes.Length);
            }
            ThreadManager.Wait4Single();
        }

        /// <summary>
        /// DeSerialisiert dieses Stroms aus den Stream
        /// </summary>
        /// <param name="serializer">Serializer-Instanz</param>
        /// <param name="stream">Stream, aus dem gelesen wird</param>
        /// <param name="iTotalLength">Gesamt laenge.</param>
        /// <returns>Result Info</returns>
        public ResultInfo DeSerializeHeader1(SerializeMfc serializer, Stream stream, int iTotalLength)
        {
            // The GUID count is derived from the total length, e.g. 58 bytes gives (58-26)/16 = 2;
            // a mismatch with the header count is an error.
            int iCount = ((iTotalLength - 16 - 8 - 2) / 16);
            ushort usCount;

            stream.Position = 0L;
            byte[] myBytes = new byte[16];
            stream.Read(myBytes, 0, 16);
            string conSystemGuid = ConvertMfc.Bytes2HexString(myBytes);

            if (conSystemGuid != _controlSystemId)
            {
                // GuId passte nichtusammen
                return new ResultInfo(SystemMessageId.LoadConfigPackError, conSystemGuid, _controlSystemId);
            }

            DateTime tmpTime = new DateTime(serializer.DeSerializeLong(stream));
            tmpTime = tmpTime.ToLocalTime();
            long dttm = tmpTime.Ticks;

            usCount = serializer.DeSerializeUshort(stream);
            if (usCount != iCount)
            {// Mennge der Guides im Header und im Stocc passten nicht zusammen
                return new ResultInfo(SystemMessageId.LoadConfigPackError, usCount.ToString(), iCount.ToString());
            }

            ResultInfo result = ResultInfo.OK;

            tmpTime = DateTime.Now;

            // A start in the future is still accepted, but reported with a LoadConfigPackLimit
            // result.
            if (tmpTime.Ticks < dttm)
            {
                // Zeit zum Anfang des Telegramms liegt in der Zukunft
                int sysId = (int)SystemMessageId.LoadConfigPackLimit;
                tmpTime = new DateTime(dttm);
                result = new ResultInfo((SystemMessageId)sysId, tmpTime.ToString(), DateTime.Now.ToString());
            }

            _startTicks = dttm;
            // Only sized here; DeSerializeHeader2 must run next to fill in the GUIDs.
            _fbGuids = new string[usCount];
            ThreadManager.Wait4Single();
            return result;
        }

        /// <summary>
        /// DeSerialisiert dieses Stroms aus den Stream
        /// </summary>
        /// <param name="serializer">Serializer-Instanz</param>
        /// <param name="stream">Stream, aus dem gelesen wird</param>
        /// <returns>Result information</returns>
        public ResultInfo DeSerializeHeader2(SerializeMfc serializer, Stream stream)
        {//Laufen nach jeden FbGruid (16 Byte)
            byte[] myBytes = new byte[16];
            int tmp4 = _fbGuids.Length;
            for (ushort i = 0; i < tmp4; i++)
            {
                stream.Read(myBytes, 0, 16);
                _fbGuids[i] = ConvertMfc.Bytes2HexString(myBytes);
            }
            return ResultInfo.OK;
        }

        /// <summary>
        /// Setzt alle <see cref="BaseItem.WasSerialized"/> Werte auf <b>false</b> zuruek
        /// </summary>
        public void SerializeRollback()
        {
            for (int i = _iPeek; i < _iTail; i++)
            {
                ItemArray[i].WasSerialized = false;
            }
            ThreadManager.Wait4Single();
        }
        /// <summary>
        /// Entfernt alle bereits serialisierten <see cref="BaseItem"/> Element vom Anfang des Buffers.
        /// </summary>
        protected void SerializeCommit()
        {
            ThreadManager.Wait4Single();
            // Drops only a leading run of serialized items; the first unserialized one stops the
            // loop.
            while (_iCount > 0 && ItemArray[_iPeek].WasSerialized)
            {
                ItemArray[_iPeek] = null;

                _iPeek++;
                _iCount--;
            }

            if (_iCount < 1)
            {
                _iPeek = 0;
                _iTail = 0;
            }
            ThreadManager.Wait4Single();
        }
        /// <summary>
        /// Die GUID zurückzugeben
        /// </summary>
        /// <returns>String. Control systemGuid</returns>
        public override string ToString()
        {
            return "Packet for ControlsystemGuis= " + ControlSystemGuid;
        }

        /// <summary>
        /// Serialisiert dieses Stroms im den Stream
        /// </summary>
        /// <param name="serializer">Serializer-Instanz</param>
        /// <param name="stream">Stream, in den geschrieben wird</param>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.Write(serializer.SerializeByte(_versionNumber));
            stream.Write(serializer.SerializeCount((uint)_iCount));
            stream.Write(serializer.SerializeString(_controlSystemId));
            // Server mode writes the start time unchanged; the client writes UTC and converts to
            // local time when reading.
            if (serializer.SERVERMODE)
            {
                stream.Write(serializer.SerializeDateTime(new DateTime(_startTicks)));
            }
            else
            {
                stream.Write(serializer.SerializeDateTime(new DateTime(_startTicks).ToUniversalTime()));
            }
            stream.Write(serializer.SerializeCount((ushort)_fbGuids.Length));
            int tmp3 = _fbGuids.Length;
            for (int i = 0; i < tmp3; i++)
            {
                stream.Write(serializer.SerializeString(_fbGuids[i]));
            }
            ThreadManager.Wait4Single();
        }

        /// <summary>
        /// DeSerialisiert dieses Stroms aus den Stream
        /// </summary>
        /// <param name="serializer">Serializer-Instanz</param>
        /// <param name="stream">Stream, aus dem gelesen wird</param>
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte versionNumber = (byte)stream.ReadByte();
            if (versionNumber == 0x01)
            {
                // Only header fields are read here; _iTail is set to the count, but the items are
                // not loaded by this method.
                _iCount = (int)serializer.DeSerializeCount(stream);
                _controlSystemId = serializer.DeSerializeString(stream);
                if (serializer.SERVERMODE)
                {
                    _startTicks = ((DateTime)serializer.DeSerialize(stream, typeof(DateTime))).Ticks;
                }
                else
                {
                    DateTime tmpTime = (DateTime)serializer.DeSerialize(stream, typeof(DateTime));
                    tmpTime = tmpTime.ToLocalTime();
                    _startTicks = tmpTime.Ticks;
                }

                ushort usCount = (ushort)serializer.DeSerializeCount(stream);
                _fbGuids = new string[usCount];
                int tmp6 = _fbGuids.Length;
                for (int i = 0; i < tmp6; i++)
                {
                    _fbGuids[i] = serializer.DeSerializeString(stream);
                }

                _iPeek = 0;
                _iTail = _iCount;
                ThreadManager.Wait4Single();
                return;
            }

            throw new NotSupportedException("Version of Serialized Value is not supported: " + versionNumber);
        }
    }
}
