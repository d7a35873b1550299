/*
 * Holds a fixed number of DoubleN values by index and raises DataChanged with the new value when a
 * write changes an index that has at least one registration. Registrations are counted per index,
 * so each RegisterEvent needs its own UnregisterEvent. Every read and write, including the bulk
 * SetValues overloads, goes through the same lock, and the event fires while that lock is held.
 */
using System.Collections.Generic;
using System.Threading;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Common
{
	public class DoubleNEventList
	{
		#region Private Member Variables

		TraceLockObject _ListLocker = new TraceLockObject("_ListLocker");

		private DoubleN[] _Datas;

		/// <summary>
		/// Maps an index to how many times it was registered; an index is watched only while it is
		/// present here.
		/// </summary>
		private Dictionary<int, int> _Events;

		private event RssEventHandler _DataChanged;

		#endregion Private Member Variables

		#region Constructors

		public DoubleNEventList(int size)
		{
			_Datas = new DoubleN[size];
			_Events = new Dictionary<int, int>(size);
		}

		#endregion Constructors

		#region Methods

		public byte[] ToByteArray()
		{
			// Packs each entry into two bytes, low byte first, so 300 becomes 0x2C then 0x01. The
			// explicit cast returns the raw stored number, so null entries give 0 and string
			// entries give their length.
			byte[] retVal = new byte[_Datas.Length * 2];
			for (int i = 0; i < _Datas.Length; i++)
			{
				ushort tmp = (ushort)(double)(_Datas[i]);
				byte low = (byte)tmp;
				byte high = (byte)(tmp >> 8);
				retVal[i + i] = low;
				retVal[i + i + 1] = high;
			}
			return retVal;
		}

		#endregion Methods

		#region Properties

		public int Length
		{
			get { return _Datas.Length; }
		}
		#endregion Properties


		#region Events

		private void OnDataChanged(int index)
		{
			if ((_DataChanged != null) && _Events.ContainsKey(index))
				_DataChanged(_Datas[index]);
		}

		#endregion Events


		#region Methods

		internal void SetValues(DoubleN[] data, ushort addr, ushort siz)
		{
			MonitorExt.Enter(_ListLocker);
			try
			{
				// Copies data[0..siz) to positions addr..addr+siz-1; SetValue takes the lock
				// already held here and may raise one event per changed item.
				for (int i = addr; i < (siz + addr); i++)
				{
					SetValue(i, data[i - addr]);
				}
			}
			finally
			{
				Monitor.Exit(_ListLocker);
			}
		}

		internal void SetValues(byte[] data, ushort addr, ushort siz)
		{
			MonitorExt.Enter(_ListLocker);
			try
			{
				for (int i = addr; i < siz + addr; i++)
				{
					SetValue(i, data[i - addr]);
				}
			}
			finally
			{
				Monitor.Exit(_ListLocker);
			}
		}

		public void SetValue(int index, DoubleN value)
		{
			MonitorExt.Enter(_ListLocker);
			try
			{
				// Indexes past the end are ignored, and writing an equal value raises no event.
				if ((_Datas.Length > index) && (_Datas[index] != value))
				{
					_Datas[index] = value;
					OnDataChanged(index);
				}
			}
			finally
			{
				Monitor.Exit(_ListLocker);
			}
		}

		public DoubleN GetValue(int index)
		{
			MonitorExt.Enter(_ListLocker);
			try
			{
				if (_Datas.Length > index)
					return new DoubleN(_Datas[index]);
				else
					return new DoubleN(NullReasons.Overflow);
			}
			finally
			{
				Monitor.Exit(_ListLocker);
			}
		}
		#endregion Methods

		#region Events

		public void RegisterEvent(int index)
		{
			MonitorExt.Enter(_ListLocker);
			try
			{
				if (_Events.ContainsKey(index))
					_Events[index] += 1;
				else
					_Events.Add(index, 1);
			}
			finally
			{
				Monitor.Exit(_ListLocker);
			}
		}
		public void ClearEvents()
		{
			MonitorExt.Enter(_ListLocker);
			try
			{
				_Events.Clear();
			}
			finally
			{
				Monitor.Exit(_ListLocker);
			}
		}

		public void UnregisterEvent(int index)
		{
			MonitorExt.Enter(_ListLocker);
			try
			{
				if (_Events.ContainsKey(index))
				{
					if (_Events[index] > 1)
						_Events[index] -= 1;
					else
						_Events.Remove(index);
				}
			}
			finally
			{
				Monitor.Exit(_ListLocker);
			}
		}

		public event RssEventHandler DataChanged
		{
			add { _DataChanged += value; }
			remove { _DataChanged -= value; }
		}

		#endregion Events
	}
}
