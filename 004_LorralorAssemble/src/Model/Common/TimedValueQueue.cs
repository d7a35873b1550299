/*
 * Ring-buffer FIFO of TimedValue for one port. Enqueue writes at _Tail and Dequeue reads at _Head,
 * and both wrap at the array end. After each Enqueue, Check4Resize grows or shrinks the array in
 * blocks and sends a trace message to the port whenever it does.
 */
using System.Diagnostics;

using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Ports;

namespace Lorralor.Assemble.Model.Common
{
	public class TimedValueQueue
	{
		private TimedValue[] _Array;
		/// <summary>
		/// Growth step; it starts at 20 and is recomputed after each resize.
		/// </summary>
		private int _ArraySize = 20;	 
		private int _Head;
		private int _Tail;
		private int _Size;
		public bool Trace;
		private PortBaseMfc _port;

		public TimedValueQueue(PortBaseMfc port)
		{
			_Array = new TimedValue[_ArraySize];
			_port = port;
		}

		public TimedValue Peek()
		{
			if (_Size > 0)
			{
				return _Array[_Head];
			}
			else
			{
				return null;
			}
		}

		private void Check4Resize()
		{
			bool bResize = false;
			int nIndex;
			int i;
			int j;
			int k;
			TimedValue[] sTemp;

			if (_Size >= _Array.Length)
			{
				bResize = true;
			}
			else if ((_Array.Length - _Size) / 10 > _ArraySize)
			{
				bResize = true;
			}

			if (bResize == true)
			{
				// New length is the item count plus one block; for example, a full 20-slot array
				// becomes 40 slots.
				sTemp = new TimedValue[this.Count + _ArraySize];
				nIndex = 0;
				// When the buffer is full, _Head equals _Tail and the else branch copies both
				// segments, so no item is lost.
				if (_Head < _Tail)
				{
					for (i = _Head; i < _Tail; i++)
					{
						sTemp[nIndex] = _Array[i];
						_Array[i] = null;
						nIndex++;
					}
				}
				else
				{
					for (j = _Head; j < _Array.Length; j++)
					{
						sTemp[nIndex] = _Array[j];
						_Array[j] = null;
						nIndex++;
					}
					for (k = 0; k < _Tail; k++)
					{
						sTemp[nIndex] = _Array[k];
						_Array[k] = null;
						nIndex++;
					}
				}
				_Array = sTemp;
				_Head = 0;
				// Items are now contiguous from slot 0, so the tail sits right after the last one.
				_Tail = _Size;
				// Above 209 slots the block becomes a fifth of the length, for example 250 gives
				// 50; otherwise it stays 20.
				if (_Array.Length > 20 * 10 + 9)
				{
					_ArraySize = _Array.Length / 5; 
				}
				else
				{
					_ArraySize = 20;
				}
				MsgMfc.SendTraceMessage(_port, "Queue size = " + _Array.Length + " block size = " + _ArraySize);   
			}
		}

		public TimedValue Dequeue()
		{
			if (_Size > 0)
			{
				TimedValue sReturn = _Array[_Head];
				_Array[_Head] = null;
				_Head++;
 				if (_Head >= _Array.Length)
				{
					_Head = 0;
				}
				_Size--;
				return sReturn;
			}
			else
			{
				// Empty queue: the indices are reset so the next Enqueue starts at slot 0.
				_Head = 0;
				_Tail = 0;
				return null;
			}
		}

		public void Enqueue(TimedValue value)
		{
			// Relies on Check4Resize having left at least one free slot after the previous
			// Enqueue.
			_Array[_Tail] = value;
			_Size++;
			_Tail++;
			if (_Tail >= _Array.Length)
			{
				_Tail = 0;
			}
			Check4Resize();
		}

		public int Count
		{
			get
			{
				return _Size;
			}
		}

		public void Reset()
		{
			_Size = 0;
			_Head = 0;
			_Tail = 0;
		}
	}
}
