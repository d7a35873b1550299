/*
 * Keeps a growable circular FIFO of PortConnector objects under one lock, using each connector's
 * IsInLogicQueue flag so that, while it is set, further enqueue attempts are only traced and
 * ignored. Enqueue adds at the tail and EnqueueFirst at the head, and both raise ItemEnqueued
 * after releasing the lock; Dequeue clears the flag and drops any connector whose Port or
 * FunctionBlock is null. Errors inside each operation are reported through MsgMfc rather than
 * thrown, so a failed call returns normally.
 */
using System;
using System.Threading;
using Lorralor.Assemble.Model.Connect;
using System.Diagnostics;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Common
{
	public class LogicItemQueue : IDisposable
	{
		#region Private Member Variables

		private TraceLockObject _ListLocker = new TraceLockObject("LogicItemList");

		/// <summary>
		/// Starting capacity; it is also added into each growth step and grows by the item count
		/// each time, so later growth steps get larger.
		/// </summary>
		private int _DefaultSize = 1200;

		private event RssEventHandler _ItemEnqueued;

		private string _FullName = "";

		public bool Trace = false;

		private PortConnector[] _Values;

		private int _Count = 0;

		/// <summary>
		/// _Head is the next slot to dequeue and _Tail the next free slot; when _Count equals the
		/// array length they coincide, so growth tests _Count rather than the indexes.
		/// </summary>
		private int _Head = 0;

		private int _Tail = 0;

		public SchemaMfc Schema;

		#endregion Private Member Variables

		#region Constructors

		public LogicItemQueue(string queueName)
		{
			_FullName = "队列列表." + queueName;
			_Values = new PortConnector[_DefaultSize];
		}

		#endregion Constructors

		#region Events

		public event RssEventHandler ItemEnqueued
		{
			add { _ItemEnqueued += value; }
			remove { _ItemEnqueued -= value; }
		}


		private void _OnItemEnqueued()
		{
			if (_ItemEnqueued != null)
				_ItemEnqueued(this);
		}

		#endregion Events

		#region Public Methods

		/// <summary>
		/// Returns the item at the next position in the queue
		/// </summary>
		public PortConnector Peek()
		{
			MonitorExt.Enter2(_ListLocker, Schema);
			try
			{
				// Returns the head without removing it or clearing its flag; null when empty or
				// when an error was reported.
				if (_Count > 0)
					return _Values[_Head];
			}
			catch (Exception excep)
			{
				MsgMfc.SendExceptionMessage(Schema, "LogicItemQueue.Peek:" + _FullName, excep);
			}
			finally
			{
				Monitor.Exit(_ListLocker);
			}
			return null;
		}

		private void _DirectoryFullNQueue()
		{
			// Called after each insert, so the array is never left full: with 1200 slots the
			// 1200th item grows it to 1200+1200+1200 = 3600 slots and _DefaultSize becomes 2400.
			if (_Count >= _Values.Length)
			{
				PortConnector[] tmp = new PortConnector[Count + Count + _DefaultSize];
				int n = 0;
				if (_Head < _Tail)
				{
					for (int i = _Head; i < _Tail; i++)
					{
						tmp[n] = _Values[i];
						_Values[i] = null;
						n++;
					}
				}
				else
				{
					// When full, head equals tail, so this copies head to end and then start to
					// head, unrolling the ring into order from index 0.
					int l = _Values.Length;
					for (int i = _Head; i < l; i++)
					{
						tmp[n] = _Values[i];
						_Values[i] = null;
						n++;
					}
					for (int i = 0; i < _Head; i++)
					{
						tmp[n] = _Values[i];
						_Values[i] = null;
						n++;
					}
				}
				_Values = tmp;
				_Head = 0;
				_Tail = _Count;
				_DefaultSize += Count;
				MsgMfc.SendTraceMessage(Schema, _FullName + "队列[LogicItemQueue]满了：_Values[" + _Values.Length.ToString() + "], new _DefaultSize:" + _DefaultSize.ToString());
			}
		}

		private string _ConStr(PortConnector value)
		{
			if ((value.Port != null) && (value.Port.FunctionBlock != null))
				return value.ConID + "\t" + value.Port.Name + "\t" + value.Port.FBAddress + "\t" + value.Port.FunctionBlock.Guid + " - " + value.IsInLogicQueue;
			else if (value.Port == null)
				return value.ConID + " - " + value.IsInLogicQueue;
			else
				return value.ConID + "\t" + value.Port.Name + "\t" + value.Port.FBAddress + " - " + value.IsInLogicQueue;
		}

		/// <summary>
		/// Gets and removes the item at the next position in the queue.
		/// </summary>
		public PortConnector Dequeue()
		{
			PortConnector retVal = null;

			MonitorExt.Enter2(_ListLocker, Schema);
			try
			{
				// Loops past connectors without a Port or FunctionBlock, tracing them, so null
				// means nothing usable was left or an error was reported.
				while ((retVal == null) && (_Count > 0))
				{
					retVal = _Values[_Head];
					_Values[_Head] = null;
					_Head++;
					if (_Head >= _Values.Length)
						_Head = 0;
					_Count--;
					retVal.IsInLogicQueue = false;
					if ((retVal.Port == null) || (retVal.Port.FunctionBlock == null))
					{
						MsgMfc.SendTraceMessage(Schema, _FullName + "队列[LogicItemQueue]的出队列列表中包含空连接器:" + _ConStr(retVal));
						retVal = null;
					}
				}
				// Resetting to zero when empty places the next items at the array start.
				if (_Count < 1)
				{
					_Head = 0;
					_Tail = 0;
				}
				if ((retVal != null) && (Trace))
					MsgMfc.SendTraceMessage(Schema, _FullName + "队列[LogicItemQueue]出队列:" + _ConStr(retVal));
			}
			catch (Exception excep)
			{
				MsgMfc.SendExceptionMessage(Schema, "出队列(LogicItemQueue.Dequeue):" + _FullName, excep);
			}
			finally
			{
				Monitor.Exit(_ListLocker);
			}
			return retVal;
		}
		/// <summary>
		/// Adds an item to the end of the queue.
		/// </summary>
		public void Enqueue(PortConnector value)
		{
			MonitorExt.Enter2(_ListLocker, Schema);
			try
			{
				if (!value.IsInLogicQueue)
				{
					_Values[_Tail] = value;
					value.IsInLogicQueue = true;
					_Count++;
					_Tail++;
					if (_Tail >= _Values.Length)
						_Tail = 0;
					_DirectoryFullNQueue();
					if ((value.Port == null) || (value.Port.FunctionBlock == null) || (Trace))
						MsgMfc.SendTraceMessage(Schema, _FullName + "队列[LogicItemQueue]入列:" + _ConStr(value));
				}
				else
				{
					if ((value.Port == null) || (value.Port.FunctionBlock == null) || (Trace))
						MsgMfc.SendTraceMessage(Schema, _FullName + "队列[LogicItemQueue]忽略入列:" + _ConStr(value));
				}
			}
			catch (Exception excep)
			{
				MsgMfc.SendExceptionMessage(Schema, "入队列(LogicItemQueue.Enqueue):" + _FullName, excep);
			}
			finally
			{
				Monitor.Exit(_ListLocker);
				// Raised outside the lock even when the item was ignored or an error occurred, so
				// handlers must tolerate a queue that did not grow.
				_OnItemEnqueued();
			}
		}
		/// <summary>
		/// 放在第一个
		/// </summary>
		public void EnqueueFirst(PortConnector value)
		{
			MonitorExt.Enter2(_ListLocker, Schema);
			try
			{
				if (!value.IsInLogicQueue)
				{
					// Shifts each occupied slot from _Tail back to _Head one place toward the
					// tail, carrying the last array slot to index 0 when the ring wraps, so _Head
					// is free for the new item; cost grows with queue length.
					if (_Count > 0)
					{
						if (_Tail < _Head)
						{
							for (int i = _Tail; i >= 0; i--)
							{
								if (_Values[i] != null)
								{
									_Values[i + 1] = _Values[i];
									_Values[i] = null;
								}
							}
							_Values[0] = _Values[_Values.Length - 1];
							_Values[_Values.Length - 1] = null;
							for (int i = _Values.Length - 2; i >= _Head; i--)
							{
								if (_Values[i] != null)
								{
									_Values[i + 1] = _Values[i];
									_Values[i] = null;
								}
							}
						}
						else
						{
							for (int i = _Tail; i >= _Head; i--)
							{
								if (_Values[i] != null)
								{
									_Values[i + 1] = _Values[i];
									_Values[i] = null;
								}
							}
						}
					}
					_Values[_Head] = value;
					value.IsInLogicQueue = true;
					_Count++;
					_Tail++;
					if (_Tail >= _Values.Length)
						_Tail = 0;
					_DirectoryFullNQueue();
					if ((value.Port == null) || (value.Port.FunctionBlock == null) || (Trace))
						MsgMfc.SendTraceMessage(Schema, _FullName + "队列[LogicItemQueue]入列:" + _ConStr(value));
				}
				else
				{
					if ((value.Port == null) || (value.Port.FunctionBlock == null) || (Trace))
						MsgMfc.SendTraceMessage(Schema, _FullName + "队列[LogicItemQueue]忽略入列:" + _ConStr(value));
				}
			}
			catch (Exception excep)
			{
				MsgMfc.SendExceptionMessage(Schema, "入队列(LogicItemQueue.Enqueue):" + _FullName, excep);
			}
			finally
			{
				Monitor.Exit(_ListLocker);
				_OnItemEnqueued();
			}
		}
		/// <summary>
		/// Gets the number of items in the queue.
		/// </summary>
		public int Count
		{
			get
			{
				// Read without taking the lock, so it may be stale while another thread is inside
				// an operation.
				return _Count;
			}
		}

		/// <summary>
		/// Removes all items from the queue.
		/// </summary>
		public void Clear()
		{
			MonitorExt.Enter2(_ListLocker, Schema);
			try
			{
				// Clears the flag of every queued connector so each can be enqueued again, then
				// resets the indexes; the array keeps its grown size.
				if (_Count > 0)
				{
					if (_Head < _Tail)
					{
						for (int i = _Head; i < _Tail; i++)
						{
							if (_Values[i] != null)
							{
								_Values[i].IsInLogicQueue = false;
								_Values[i] = null;
							}
						}
					}
					else
					{
						int n = _Values.Length;
						for (int i = _Head; i < n; i++)
						{
							if (_Values[i] != null)
							{
								_Values[i].IsInLogicQueue = false;
								_Values[i] = null;
							}
						}
						for (int i = 0; i < _Head; i++)
						{
							if (_Values[i] != null)
							{
								_Values[i].IsInLogicQueue = false;
								_Values[i] = null;
							}
						}
					}
				}
				_Count = 0;
				_Head = 0;
				_Tail = 0;
				if (Trace)
					MsgMfc.SendTraceMessage(Schema, _FullName + "队列[LogicItemQueue]清除:" + _Values.Length.ToString());
			}
			catch (Exception excep)
			{
				MsgMfc.SendExceptionMessage(Schema, "队列清除(LogicItemQueue.Clear)出错:" + _FullName, excep);
			}
			finally
			{
				Monitor.Exit(_ListLocker);
			}
		}
		#endregion Public Methods

		#region IDisposable Members

		public void Dispose()
		{
			// Clears the queue and drops handlers only when a handler is attached; otherwise
			// Dispose does nothing.
			if (_ItemEnqueued != null)
			{
				Clear();
				_ItemEnqueued = null;
			}
		}
		#endregion IDisposable Members
	}
}
