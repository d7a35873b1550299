/*
 * Keeps a queue of DataItems shared between threads, guarding most queue operations with a lock on
 * the pack itself. Items enter singly, where a latest-value-only pack replaces a queued item of
 * the same identity, or by draining another pack whose items are newer than EndTicks.
 * DataItemsLimit caps the queue by removing items through DequeueIntern. Sending calls
 * SerializeBegin, which stamps EndTicks and captures the bytes, then SerializeCommit or
 * SerializeRollback depending on the client's reply. MergeDataPacks combines a stored serialized
 * pack with new data.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Scheduling;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication
{
    [Serializable]
    public class DataPack : BasePack, ISerializeMfc
    {
        /// <summary>
        /// Enqueue(DataPack) rejects items whose ticks are at or before this value, and SetEndTicks
        /// removes queued items older than it.
        /// </summary>
        public long EndTicks;
        /// <summary>
        /// Counts items removed in EnqueueIntern to stay within DataItemsLimit, and is serialized
        /// with the pack.
        /// </summary>
        public uint DataItemsDropped;
        /// <summary>
        /// Constructors taking a size raise sizes below 20 to 20 and lift this limit to the size
        /// when larger, so 15000 gives a limit of 15000.
        /// </summary>
        public uint DataItemsLimit = 10000;
        private bool _fullInitialPack;
        private byte _versionNumber = 0x01;
        /// <summary>
        /// When true, an incoming item matching a queued one on connector, property, FB address, FB
        /// guid and connection replaces it instead of being appended.
        /// </summary>
        private bool _bLatestValueOnly = true;

        public bool LatestValueOnly
        {
            get { return _bLatestValueOnly; }
        }

        public DataPack()
        {
            ItemArray = new DataItem[_iFreeSizeLimit];
        }

        public DataPack(bool pLatestValueOnly)
        {
            _bLatestValueOnly = pLatestValueOnly;
            ItemArray = new DataItem[_iFreeSizeLimit];
        }

        public DataPack(bool pLatestValueOnly, Int32 iFreeSizeLimit)
        {
            _iFreeSizeLimit = iFreeSizeLimit;
            if (_iFreeSizeLimit < 20) _iFreeSizeLimit = 20;
            if (_iFreeSizeLimit > DataItemsLimit) DataItemsLimit = (UInt32)_iFreeSizeLimit;

            _bLatestValueOnly = pLatestValueOnly;
            ItemArray = new DataItem[_iFreeSizeLimit];
        }

        public DataPack(bool pLatestValueOnly, Int32 iFreeSizeLimit, string csGuid, string fbGuid) 
            : base(fbGuid, csGuid) 
        {
            _iFreeSizeLimit = iFreeSizeLimit;
            if (_iFreeSizeLimit < 20) _iFreeSizeLimit = 20;
            if (_iFreeSizeLimit > DataItemsLimit) DataItemsLimit = (UInt32)_iFreeSizeLimit;

            _bLatestValueOnly = pLatestValueOnly;
            ItemArray = new DataItem[_iFreeSizeLimit];
        }

        /// <summary>
        /// Gives Clear a DataItem[] of the requested size, matching the casts this class applies to
        /// every slot.
        /// </summary>
        protected override BaseItem[] CreateItemArray(int iSize)
        {
            return new DataItem[iSize];
        }

        public void Clear()
        {
            base.Clear();
            // Reallocates at the free-size limit after base.Clear, so a cleared pack starts with a
            // fresh array of that size.
            ItemArray = CreateItemArray(_iFreeSizeLimit);
        }

        public DataItem Peek()
        {
            return (DataItem)base.Peek();
        }

        public DataItem Peek(Int32 i)
        {
            return (DataItem)base.Peek(i);
        }

        public DataItem Dequeue()
        {
            // MonitorExt.Enter is paired with Monitor.Exit in finally, the pattern every locked
            // member here follows.
            MonitorExt.Enter(this);
            try
            {
                return (DataItem)DequeueIntern(true);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public DataItem Dequeue(bool resize)
        {
            MonitorExt.Enter(this);
            try
            {
                return (DataItem)DequeueIntern(resize);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// With enqueueAllItems true, the duplicate scan and SortLastEntry are skipped and the item
        /// is appended.
        /// </summary>
        public void Enqueue(DataItem item, long lTicks, bool enqueueAllItems = false )
        {
            MonitorExt.Enter(this);
            try
            {
                EnqueueIntern(item, lTicks, enqueueAllItems);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public void Enqueue(DataItem item)
        {
            MonitorExt.Enter(this);
            try
            {
                EnqueueIntern(item);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Returns false without locking or touching pack when its EndTicks is not later than this
        /// pack's; otherwise pack is emptied even if none of its items is kept.
        /// </summary>
        public bool Enqueue(DataPack pack)
        {
            if (pack.EndTicks <= EndTicks)
            {
                LogMfc.Debug(pack.ControlSystemGuid + " Ignore DataPack pack for a DataPack with a more recent time.");
                return false;
            }

            MonitorExt.Enter(this);
            try
            {
                Int32 iNewer = 0;
                Int32 iOlder = 0;

                while (pack.Count > 0)
                {
                    // pack.Dequeue takes the source pack's lock while this pack's lock is held.
                    DataItem item = (DataItem)pack.Dequeue();

                    // Each item's time is rebuilt from the source pack's StartTicks; an item
                    // exactly at EndTicks counts as older and is dropped.
                    long lTicks = item.GetTimeTicks(pack.StartTicks);
                    if (lTicks > EndTicks)
                    {
                        iNewer++;
                        EnqueueIntern(item, lTicks);
                    }
                    else
                    {
                        iOlder++;
                    }
                }

                if (iOlder > 0)
                {
                    LogMfc.Debug(pack.ControlSystemGuid + " Ignore " + iOlder.ToString() + " DataItems because they are older than current pack");
                }

                if (iNewer > 0)
                {
                    return true;

                }
                else
                {
                    return false;
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
        #region enqueueing



        protected void EnqueueIntern(DataItem value, long timeTicks, bool enqueueAllItems = false)
        {
            try
            {
                // Sets the incoming item's internal time values before the duplicate scan, which
                // compares GetDeltaSeconds of queued and incoming items.
                SetInternalItemValues(value, timeTicks);

                if (_bLatestValueOnly && enqueueAllItems == false)
                {
                    for (Int32 i = _iPeek; i < _iTail; i++)
                    {
                        if (IsUniqueItemValuesPeek((DataItem)ItemArray[i], (DataItem)value))
                        {
                            if (ItemArray[i].GetDeltaSeconds() > value.GetDeltaSeconds())
                            {
                                // the last value is newer
                                return;
                            }
                            // Shifts the later items down over slot i and puts the new item last,
                            // so [A, B, C] with a new B becomes [A, C, B'] and the count is
                            // unchanged.
                            for (int j = i + 1; j < _iTail; j++)
                            {
                                ItemArray[j - 1] = (DataItem)ItemArray[j];
                            }

                            ItemArray[_iTail - 1] = (DataItem)value;
                            SortLastEntry();
                            return;
                        }
                    }
                }

                // No match, or deduping is off: append at _iTail and advance count and tail
                // together.
                ItemArray[_iTail] = (DataItem)value;
                _iCount++;
                _iTail++;

                if (_bLatestValueOnly && enqueueAllItems == false) SortLastEntry();

                // Items beyond DataItemsLimit are removed through DequeueIntern without resizing,
                // each counted in DataItemsDropped; a limit of 10000 with 10001 items removes one.
                while (_iCount > DataItemsLimit)
                {
                    DequeueIntern(false);
                    DataItemsDropped++;
                }
                Resize();
            }
            catch (Exception ex)
            {
               
                // An exception is logged at debug level and not rethrown, so callers of Enqueue
                // see no error.
                LogMfc.Debug("OVERFLOW_ERROR3 DataPack.EnqueueIntern " + ex.Message + " _iCount: " + _iCount.ToString() + " _iTail: " + _iTail.ToString()+ " _iCount: " + ItemArray.Length.ToString());
              
            }

        }

        //Overload method for performance
        protected void EnqueueIntern(DataItem value)
        {
            // Unlike the other overload, this one neither dedupes nor enforces DataItemsLimit; it
            // appends and calls Resize.
            try
            {
                // Items whose FBGuid differs from the pack's first FB guid, or every item when the
                // pack has none, get time values from this pack's StartTicks; matching items get
                // SetDefaultMctAndMvt instead.
                if (FBGuids.Length < 1 || value.FBGuid != FBGuids[0])
                {
                    SetInternalItemValues(value, value.GetTimeTicks(StartTicks));
                }
                else
                {
                    value.SetDefaultMctAndMvt();
                }

                ItemArray[_iTail] = value;
                _iCount++;
                _iTail++;
                Resize();
            }
            catch (Exception ex)
            {
                
                LogMfc.Debug("OVERFLOW_ERROR4 DataPack.EnqueueIntern " + ex.Message + " _iCount: " + _iCount.ToString() + " _iTail: " + _iTail.ToString() + " _iCount: " + ItemArray.Length.ToString());
               
            }
        }
        #endregion

        /// <summary>
        /// Returns an empty pack when the stream holds at most one byte or is already at its end;
        /// otherwise reads one pack from the current position.
        /// </summary>
        public static DataPack Create(SerializeMfc serializer, MemoryStream stream)
        {
            DataPack dp = new DataPack();
            if (stream.Length > 1 && stream.Position < stream.Length)
            {
                dp.DeSerialize(serializer, stream);
            }
            return dp;
        }

        /// <summary>
        /// Sets the limit before reading, so later enqueues into the result, as in MergeDataPacks,
        /// cap at dataItemsLimit.
        /// </summary>
        public static DataPack Create(SerializeMfc serializer, MemoryStream stream, uint dataItemsLimit)
        {
            DataPack dp = new DataPack();
            dp.DataItemsLimit = dataItemsLimit;
            if (stream.Length > 1 && stream.Position < stream.Length)
            {
                dp.DeSerialize(serializer, stream);
            }
            return dp;
        }

        public static DataPack Create(SerializeMfc serializer, MemoryTributary stream, uint dataItemsLimit)
        {
            DataPack dp = new DataPack();
            dp.DataItemsLimit = dataItemsLimit;
            if (stream.Length > 1 && stream.Position < stream.Length)
            {
                dp.DeSerialize(serializer, stream);
            }
            return dp;
        }

        public static byte[] MergeDataPacks(SerializeMfc serializer, byte[] oldBytes, MemoryStream stream)
        {
            // The bytes from the stream's current position onward form the new pack.
            int resBytes = ((int)stream.Length - (int)stream.Position);
            if ( oldBytes != null && oldBytes.Length > 0)
            {
                if (resBytes < 1) return oldBytes;

                using MemoryStream mstream = new MemoryStream(oldBytes);
                DataPack b = Create(serializer, mstream);
                // The stored pack accepts only items newer than its own EndTicks, and only if the
                // new pack's EndTicks is later; the result keeps the stored pack's EndTicks.
                b.Enqueue(Create(serializer, stream));
                return serializer.Serialize(b);
            }
            else
            {
                if (resBytes < 1) return new byte[0];

                byte[] res = new byte[resBytes];
                // Without stored bytes, the remaining bytes are copied raw from the stream's
                // buffer without decoding; length 100 at position 40 yields 60 bytes.
                System.Array.Copy((System.Array)stream.GetBuffer(), (int)stream.Position, res, 0, resBytes);
                return res; 
            }
        }

        public static byte[] MergeDataPacks(SerializeMfc serializer, byte[] oldBytes, DataPack newPack)
        {
            if (oldBytes != null && oldBytes.Length > 0)
            {
                if (newPack.Count < 1) return oldBytes;
                using MemoryStream mstream = new MemoryStream(oldBytes);
                DataPack b = Create(serializer, mstream);
                // Enqueue drains newPack when its EndTicks is later than the stored pack's,
                // leaving the caller's pack empty; the result then takes newPack's EndTicks either
                // way.
                b.Enqueue(newPack);
                b.EndTicks = newPack.EndTicks;
                return serializer.Serialize(b);
            }
            else
            {
                if (newPack.Count < 1) return new byte[0];
                // Without stored bytes, newPack is serialized as is and keeps its items.
                return serializer.Serialize(newPack);
            }
        }


        /// <summary>
        /// Matches the overload above, except that the stored pack is read with dataItemsLimit as
        /// its cap.
        /// </summary>
        public static byte[] MergeDataPacks(SerializeMfc serializer, byte[] oldBytes, DataPack newPack, uint dataItemsLimit)
        {
            if (oldBytes != null && oldBytes.Length > 0)
            {
                if (newPack.Count < 1) return oldBytes;
                using MemoryStream mstream = new MemoryStream(oldBytes);
                DataPack b = Create(serializer, mstream, dataItemsLimit);
                b.Enqueue(newPack);
                b.EndTicks = newPack.EndTicks;
                return serializer.Serialize(b);
            }
            else
            {
                if (newPack.Count < 1) return new byte[0];
                return serializer.Serialize(newPack);
            }
        }

        /// <summary>
        /// True when both items share connector, property, FB address, FB guid and connection, the
        /// identity used for latest-value replacement.
        /// </summary>
        private bool IsUniqueItemValuesPeek(DataItem x, DataItem y)
        {
            if (x.ConnectorID != y.ConnectorID) return false;
            if (x.Property != y.Property) return false;
            if (x.FBAddress != y.FBAddress) return false;
            if (x.FBGuid != y.FBGuid) return false;
            if (x.ConnectionID != y.ConnectionID) return false;

            return true;
        }

        public bool FullInitialPack { get { return _fullInitialPack; } set { _fullInitialPack = value; } }

        public void SetEndTicks(long endticks)
        {
            MonitorExt.Enter(this);
            try
            {
                EndTicks = endticks;

                // Removes from the front only while the front item is older than EndTicks,
                // stopping at the first that is not; an item exactly at EndTicks stays.
                for (DataItem dataItem = (DataItem)Peek(); dataItem != null && dataItem.GetTimeTicks(StartTicks) < EndTicks; dataItem = (DataItem)Peek())
                {
                    DequeueIntern(false);
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public delegate void BeforeCommitFunctionDelegate(DataPack pack);

        /// <summary>
        /// Returns false if the client is unavailable for this type; an empty pack reports success
        /// without sending, except StatisticData, which is sent even when empty.
        /// </summary>
        public bool SendToDataClient(MessageType typ, SerializeMfc serializer, IProcessDataClient ipdc, string remoteAddress, BeforeCommitFunctionDelegate bcf)
        {
            if (!ipdc.IsAvailable(typ)) return false;
            if (Count < 1 && typ != MessageType.StatisticData)
            {
                return true;
            }
            if (ipdc.Trace) LogMfc.Debug("SendToDataClient DataPack.Count: " + Count.ToString());
            byte[] content;
            using (new MemoryStream())
            {
                content = SerializeBegin(serializer);
            }

            ipdc.ProcessType(typ, content, remoteAddress);

            if (ipdc.ResponseType == MessageType.DataReceivedOk)
            {
                // The callback runs before SerializeCommit and outside any lock taken here.
                if (bcf != null) bcf(this);
                SerializeCommit();
                return true;
            }
            SerializeRollback();


            return false;
        }

        /// <summary>
        /// Sets EndTicks to the current local time under the lock before serializing, so the sent
        /// bytes carry the send time and Enqueue(DataPack) afterwards rejects items up to that
        /// moment.
        /// </summary>
        public byte[] SerializeBegin(SerializeMfc serializer)
        {
            MonitorExt.Enter(this);
            try
            {
                EndTicks = System.DateTime.Now.Ticks;

                using (MemoryTributary stream = new MemoryTributary())
                {
                    Serialize(serializer, stream);
                    return stream.ToArray();
                }

            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public new void SerializeCommit()
        {
            MonitorExt.Enter(this);
            try
            {
                base.SerializeCommit();
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Writes the version byte, the base fields, both flags, DataItemsDropped, the items from
        /// _iPeek to _iTail and then EndTicks; no item count is written here, since DeSerialize
        /// takes the range that base.DeSerialize restores.
        /// </summary>
        public new void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.Write(serializer.SerializeByte(_versionNumber));

            base.Serialize(serializer, stream);
            stream.Write(serializer.SerializeBool(_bLatestValueOnly));
            stream.Write(serializer.SerializeBool(_fullInitialPack));
            stream.Write(serializer.SerializeCount(DataItemsDropped));
            for (int i = _iPeek; i < _iTail; i++)
            {
                ((DataItem)ItemArray[i]).Serialize(serializer, stream);
                ThreadManager.Wait4Single();
            }
            // In SERVERMODE EndTicks is written as is; otherwise it is converted from local time
            // to UTC, which DeSerialize reverses with ToLocalTime.
            if (serializer.SERVERMODE)
            {
                stream.Write(serializer.SerializeDateTime(new DateTime(EndTicks)));
            }
            else
            {
                stream.Write(serializer.SerializeDateTime(new DateTime(EndTicks).ToUniversalTime()));
            }
        }

        new public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte version = (byte)stream.ReadByte();
            switch (version)
            {
                case 0x01:
                    base.DeSerialize(serializer, stream);
                    _bLatestValueOnly = serializer.DeSerializeBool(stream);
                    _fullInitialPack = serializer.DeSerializeBool(stream);
                    DataItemsDropped = serializer.DeSerializeCount(stream);
                    // Rejects ranges that cannot fit the array allocated below or the bytes left:
                    // count 3, peek 0 and tail 3 pass and allocate 4 slots, while a count above
                    // the remaining bytes fails, since each item needs at least its version byte.
                    if (_iCount < 0 || _iPeek < 0 || _iTail < _iPeek || _iTail > _iCount + 1L
                        || (stream.CanSeek && _iCount > stream.Length - stream.Position))
                    {
                        throw new InvalidDataException("DataPack.DeSerialize invalid item count " + _iCount);
                    }
                    ItemArray = new DataItem[_iCount + 1];
                    for (int i = _iPeek; i < _iTail; i++)
                    {
                        ItemArray[i] = new DataItem();
                        ((DataItem)ItemArray[i]).DeSerialize(serializer, stream);
                        GetInternalItemValues(ItemArray[i]);
                        ThreadManager.Wait4Single();
                    }

                    if (serializer.SERVERMODE)
                    {
                        EndTicks = ((DateTime)serializer.DeSerialize(stream, typeof(DateTime))).Ticks;
                    }
                    else
                    {
                        EndTicks = ((DateTime)serializer.DeSerialize(stream, typeof(DateTime))).ToLocalTime().Ticks;
                    }

                    break;
                // Only version 0x01 is read; any other byte, including 0xFF from an empty stream,
                // throws.
                default:
                    throw new NotSupportedException("DataPack.DeSerialize unknown versionNumber " + version);

            }
        }

    }
}
