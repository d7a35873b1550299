/*
 * Holds a queue of configuration items in an array bounded by _iPeek and _iTail, and serializes it
 * behind a leading version byte. The locked Enqueue methods replace any queued item with the same
 * address, connector, connection, guid, property and mode, while the EnqueueQuick methods append
 * without looking. Merging another pack dequeues each of its items into this one, and on that path
 * an incoming item is dropped when its queued duplicate reports more delta seconds. The static
 * MergeConfigPacks helpers combine stored data with the bytes left in a stream.
 */
using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication
{
[Serializable]
	public class ConfigPack : BasePack, ISerializeMfc
	{
		/// <summary>
		/// Written after the items only when the version byte is above 1, and read back only for
		/// version 2.
		/// </summary>
		public SchemaConfiguration SchemaConfiguration = new SchemaConfiguration();
		/// <summary>
		/// Set from the ticks of each enqueue before any duplicate check, so it changes even when
		/// the item is then dropped; deserialized items set it to 0.
		/// </summary>
		private long _lastModifiedTicks;
		/// <summary>
		/// DeSerialize accepts only 1 or 2 here; SetSerializeVersion changes it, and
		/// SerializeLower41 and SerializeLower28 write 1 regardless.
		/// </summary>
		private byte _versionNumber = 2;

		public ConfigPack()
		{
			ItemArray = new ConfigItem[_iFreeSizeLimit];
		}

		public ConfigPack(string pFbGuid, string controlSystemId) : base(pFbGuid, controlSystemId)
		{
			ItemArray = new ConfigItem[_iFreeSizeLimit];
		}

		public long LastModifiedTicks
		{
			get { return _lastModifiedTicks; }
		}

		protected override BaseItem[] CreateItemArray(int iSize)
		{
			var t = new ConfigItem[iSize];
			return t;
		}

		public new ConfigItem Peek()
		{
			return (ConfigItem) base.Peek();
		}

		public new ConfigItem Peek(int iPos)
		{
			return (ConfigItem) base.Peek(iPos);
		}

		public new ConfigItem Dequeue()

		{
			// Takes the same monitor as the Enqueue and Remove methods, so a dequeue cannot run
			// while items are shifted.
			MonitorExt.Enter(this);
			try
			{
				return (ConfigItem) DequeueIntern(true);
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		public void Remove(ConfigItem item)
		{
			MonitorExt.Enter(this);
			try
			{
				// Matches by reference, not by the field comparison in Equals, so only that exact
				// instance is removed.
				for (var i = _iPeek; i < _iTail; i++)
				{
					if (ItemArray[i] == item)
					{
						ItemArray[i] = null;

						// Reads ItemArray[j + 1] up to index _iTail, so the array needs at least
						// one slot past the tail.
						for (var j = i; j < _iTail; j++)
						{
							ItemArray[j] = ItemArray[j + 1];
						}

						// Count and tail shrink only when the item was found in the queue.
						_iCount--;
						_iTail--;
						break;
					}
				}
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// thread save
		/// </summary>
		public void Enqueue(ConfigPack pack)
		{
			MonitorExt.Enter(this);
			try
			{
				// Drains the source pack, re-timing each item against the source's StartTicks;
				// bDrop set to true lets a queued duplicate with more delta seconds win.
				while (pack.Count > 0)
				{
					var item = pack.Dequeue();

					EnqueueCheckExisting(item, item.GetTimeTicks(pack.StartTicks), true);
				}
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// thread save
		/// </summary>
		public void Enqueue(ConfigItem value, long lTicks)
		{
			MonitorExt.Enter(this);
			try
			{
				ATransferRegister(value, lTicks);
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// thread save
		/// </summary>
		public void Enqueue(ConfigItem value)
		{
			MonitorExt.Enter(this);
			try
			{
				ATransferRegister(value, DateTime.Now.Ticks);
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// thread save
		/// </summary>
		public void EnqueueQuick(ConfigItem value, long lTicks)
		{
			MonitorExt.Enter(this);
			try
			{
				InternalEnqueue(value, lTicks);
			}
			finally
			{
				Monitor.Exit(this);
			}
		}
		/// <summary>
		/// thread save
		/// </summary>
		public void EnqueueQuick(ConfigItem value)
		{
			MonitorExt.Enter(this);
			try
			{
				InternalEnqueue(value, DateTime.Now.Ticks);
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Skips the duplicate search and SortLastEntry that EnqueueCheckExisting runs, so an equal
		/// item may be queued twice.
		/// </summary>
		private void InternalEnqueue(ConfigItem item, long lTicks)
		{
			_lastModifiedTicks = lTicks;

			// Ticks of 0 or less leave the item's own time values as they are, which
			// DeSerializeItem relies on.
			if (lTicks > 0)
			{
				SetInternalItemValues(item, lTicks);
			}

			ItemArray[_iTail] = item;
			_iCount++;
			_iTail++;
			Resize();
		}

		private void ATransferRegister(ConfigItem value, long lTicks)
		{
			EnqueueCheckExisting(value, lTicks, false);
		}

		private void EnqueueCheckExisting(ConfigItem item, long lTicks, bool bDrop)
		{
			_lastModifiedTicks = lTicks;

			if (lTicks > 0)
			{
				SetInternalItemValues(item, lTicks);
			}

			for (var i = _iPeek; i < _iTail; i++)
			{
				if (Equals((ConfigItem) ItemArray[i], item))
				{
					// Only the merge path passes bDrop; other callers always replace the queued
					// duplicate.
					if (bDrop && ItemArray[i].GetDeltaSeconds() > item.GetDeltaSeconds())
					{
						LogMfc.Debug(
							"EnqueueCheckExisting | Updating " + item.FBGuid + " - " + item.FBAddress + " - " +
							item.ConnectorID + " - " + item.Property +
							" but the incoming part is newer and will not be stored ");
						return;
					}

					// Closes the gap at the match and puts the incoming item in the last live
					// slot, so count and tail stay the same. Example: live items A, B, C with a
					// match at B become A, C, new.
					for (var j = i + 1; j < _iTail; j++)
					{
						ItemArray[j - 1] = ItemArray[j];
					}

					ItemArray[_iTail - 1] = item;

					SortLastEntry();

					return;
				}
			}

			// No match, so the item is appended and the count grows.
			ItemArray[_iTail] = item;
			_iCount++;
			_iTail++;

			SortLastEntry();
			Resize();
		}

		public new void Clear()
		{
			base.Clear();
			// A new array resets capacity to _iFreeSizeLimit slots after base.Clear.
			ItemArray = new ConfigItem[_iFreeSizeLimit];
		}

		public static ConfigPack Create(SerializeMfc serializer, Stream stream)

		{
			var pack = new ConfigPack();

			// A stream of one byte or less, or one already read to its end, yields an empty pack.
			if (stream.Length > 1 && stream.Position < stream.Length)
			{
				pack.DeSerialize(serializer, stream);
			}

			return pack;
		}

		public static byte[] MergeConfigPacks(SerializeMfc serializer, byte[] oldBytes, MemoryStream stream)

		{
			// Bytes not yet read; for a 10-byte stream at position 4 this is 6.
			var restBytes = (int) (stream.Length - stream.Position);

			if (oldBytes != null && oldBytes.Length != 0)
			{
				// No new data, so the stored bytes are returned unchanged without deserializing.
				if (restBytes < 1) return oldBytes;

				using (var streamOld = new MemoryStream(oldBytes))
				{
					var pack = Create(serializer, streamOld);

					pack.Enqueue(Create(serializer, stream));

					// Both packs were deserialized and merged with the drop rule, so the result is
					// a fresh serialization of the old pack.
					return serializer.Serialize(pack);
				}
			}

			if (restBytes < 1) return new byte[] {};

			var newBytes = new byte[restBytes];

			// With nothing stored, the unread part of the stream is copied raw from its buffer
			// without being parsed.
			Array.Copy(stream.GetBuffer(), stream.Position, newBytes, 0, restBytes);
			return newBytes;
		}

		public static ConfigPack MergeConfigPacks(SerializeMfc serializer, ConfigPack oldPack, MemoryStream stream)

		{
			// ReSharper disable once RedundantAssignment
			ConfigPack pack = null;

			var restBytes = (int) (stream.Length - stream.Position);

			if (restBytes < 1) return oldPack;

			pack = Create(serializer, stream);

			// An empty or null old pack is replaced by the new one rather than merged into.
			if (oldPack != null && oldPack.Count > 0)
			{
				oldPack.Enqueue(pack);

				return oldPack;
			}

			return pack;
		}

		/// <summary>
		/// Decides identity for replacement; the item's value and ticks are not compared.
		/// </summary>
		private bool Equals(ConfigItem itemA, ConfigItem itemB)
		{
			if (itemA.FBAddress != itemB.FBAddress) return false;
			if (itemA.ConnectorID != itemB.ConnectorID) return false;
			if (itemA.ConnectionID != itemB.ConnectionID) return false;
			if (itemA.FBGuid != itemB.FBGuid) return false;
			if (itemA.Property != itemB.Property) return false;
			if (itemA.Modus != itemB.Modus) return false;

			return true;
		}

		public void DeSerializeItem(SerializeMfc serializer, Stream stream)

		{
			var item = new ConfigItem();
			item.DeSerialize(serializer, stream);
			GetInternalItemValues(item);
			// Ticks of 0 keep the time values just restored by GetInternalItemValues.
			item.Saved2Flash = true;
			ATransferRegister(item, 0);
		}

		public new void Serialize(SerializeMfc serializer, Stream stream)

		{
			Blub();

			stream.WriteByte(_versionNumber);
			base.Serialize(serializer, stream);

			for (var i = _iPeek; i < _iTail; i++)
			{
				((ConfigItem) ItemArray[i]).Serialize(serializer, stream);
				ThreadManager.Wait4Single();
			}

			// The version byte written above tells DeSerialize whether this schema block follows.
			if (_versionNumber > 1)
			{
				serializer.Serialize(stream, SchemaConfiguration);
			}
		}

		public void SetSerializeVersion(byte version)
		{
			_versionNumber = version;
		}

		private void Blub()
		{
		}

		public void SerializeLower41(SerializeMfc serializer, Stream stream)

		{
			// Writes version 1, so readers expect items with no schema block after them.
			stream.Write(serializer.SerializeByte(1));

			base.Serialize(serializer, stream);

			for (var i = _iPeek; i < _iTail; i++)
			{
				((ConfigItem) ItemArray[i]).Serialize(serializer, stream);
				ThreadManager.Wait4Single();
			}
		}

		public void SerializeLower28(SerializeMfc serializer, Stream stream)

		{
			stream.Write(serializer.SerializeByte(1));

			base.Serialize(serializer, stream);

			for (var i = _iPeek; i < _iTail; i++)
			{
				((ConfigItem) ItemArray[i]).SerializeLower28(serializer, stream);
				ThreadManager.Wait4Single();
			}
		}

		public new void DeSerialize(SerializeMfc serializer, Stream stream)

		{
			var version = (byte) stream.ReadByte();

			if (version > 0 && version < 3)
			{
				base.DeSerialize(serializer, stream);
				// Sized to the restored count plus one spare slot past the tail, which Remove
				// reads when shifting.
				ItemArray = new ConfigItem[_iCount + 1];

				for (var i = _iPeek; i < _iTail; i++)
				{
					ItemArray[i] = new ConfigItem();
					serializer.DeSerialize(stream, ItemArray[i]);
					GetInternalItemValues(ItemArray[i]);
					ThreadManager.Wait4Single();
				}

				if (version > 1)
				{
					serializer.DeSerialize(stream, SchemaConfiguration);
				}
			}
			else
			{
				// Any version byte other than 1 or 2, including 0 or the -1 that ReadByte returns
				// at end of stream cast to 255, lands here.
				throw new NotSupportedException("Version of ConfigPack binary is not supported: " + version);
			}
		}
	}
}
