/*
 * Watches a boolean Current input and, when its state changes, queues a port message that carries
 * the values reaching the numbered input connectors. ComputeResult runs on every Current change
 * and on a port-mode change. With no positive DelayTime it compares the new state with the last
 * one at once; otherwise it schedules SendDelayedMessage on the schema's command queue, which
 * compares at that later time. SendStateMessage chooses the message from CurrentPortMode and sends
 * it only while the block is enabled and the schema is running. The mode byte is stored from
 * format version 2 on.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
	public class MessagePortMfc : LogicPortBaseMfc, ISerializeMfc
	{
		public enum Connectors : byte
		{
			Current = 1,
			Freigabe = 2,
			DelayTime = 12,
			MultiInputs = 32
		}

		public MessagePortMfc(FunctionBlockMfc fb, ushort iFBAddress) : base(fb, iFBAddress, PortTypes.Message)
		{
			// Current starts void, so the first value seen only records a state and sends nothing.
			Current = new PortConnector(this, 1, true, false, PortConnectorValueTypes.Boolean);
			Current.Value = NullReasons.Void;
			Current.CanChangeLimits = false;
			Current.IsImportantForLogic = true;
			// DelayTime is in seconds, from 0 upward; 0 or no value means the state is checked at
			// once.
			DelayTime = new PortConnector(this, 12, false, false, new PortConnectorValues(PortConnectorValueTypes.Number, 3, 0.0, 2147483647.0));
			DelayTime.Send2Flash = true;
			DelayTime.AlternateValueTypes = new PortConnectorValueTypes[]
			{
				PortConnectorValueTypes.Number
			};
			// One reusable timed command per port; ScheduleDelayedMessage re-queues this same item
			// and does not create a new one.
			_delayedMessage = new TimedCommandItem(DateTime.Now, new DelegateTimedCommand(SendDelayedMessage), null);
			_delayedMessage.Name = "MP" + Name;
			ConnectorList.Add(Current);
			ConnectorList.Add(DelayTime);
			CurrentPortModeChanged += OnCurrentPortModeChanged;
			ConnectorCountChanged += OnConnectorCountChanged;
			ConnectorCount = 1;
		}

		public override void SchemaStarted()
		{
			base.SchemaStarted();
		}

		public override void SchemaStopping()
		{
			base.SchemaStopping();
			// A pending delayed check is dropped so no message goes out after the schema stops.
			CancelDelayedMessage();
		}

		public override void Dispose()
		{
			Deactivate();
			CurrentPortModeChanged -= OnCurrentPortModeChanged;
			ConnectorCountChanged -= OnConnectorCountChanged;
			DisposeConnector(ref DelayTime);
			DisposeConnectors(_inputs);
			base.Dispose();
		}

		private void OnConnectorCountChanged(object c)
		{
			ManageMultiPortConnector(ref _inputs, CreateInputConnector);
		}

		private PortConnector CreateInputConnector(int c)
		{
			// Input c gets ConID 32 + c; the sink connection list is kept because SendPortMessage
			// reads the source values through it.
			return new PortConnector(this, (byte)(32 + c), true, false, PortConnectorValueTypes.Analogue)
			{
				SinkConnectionListRequired = true
			};
		}

		private void OnCurrentPortModeChanged(object c)
		{
			ComputeResult();
		}

		public MessagePortModes CurrentPortMode
		{
			get
			{
				return (MessagePortModes)GetCurrentPortMode();
			}
			set
			{
				SetCurrentPortMode((byte)value);
			}
		}

		public override void ConnectorValueChanged(PortConnector connector)
		{
			MonitorExt.Enter2(LockObject, this);
			try
			{
				base.ConnectorValueChanged(connector);
				if (connector == Current)
				{
					OnCurrentChanged(connector);
				}
			}
			catch (Exception ex)
			{
				MsgMfc.SendCVCException(connector, ex);
			}
			finally
			{
				Monitor.Exit(LockObject);
			}
		}

		private void OnCurrentChanged(object c)
		{
			ComputeResult();
		}

		/// <summary>
		/// Enable changes trigger no work here; SendStateMessage checks FreigabeEuI itself each
		/// time.
		/// </summary>
		public override void OnFreigabeChanged()
		{
		}

		public override void ComputeResult()
		{
			MonitorExt.Enter2(LockObject, this);
			try
			{
				if (DelayTime.Value.HasValueGT0)
				{
					DateTime now = DateTime.Now;
					now = now.AddSeconds(DelayTime.Value.Value);
					// Each call re-queues with a fresh time, so a Current that keeps changing
					// keeps pushing the check back, and only the state at the end of a quiet
					// period counts.
					ScheduleDelayedMessage(now.Ticks);
				}
				else if (Current.Value.HasValue)
				{
					// State 1 means Current is at Min and 2 means any other value; 0 in _lastState
					// means no state seen yet.
					byte state = (Current.Value.Value == Current.Min) ? (byte)1 : (byte)2;
					if (_lastState != state && _lastState != 0)
					{
						SendStateMessage();
					}
					_lastState = state;
				}
			}
			catch (Exception ex)
			{
				MsgMfc.SendCRException(this, ex);
			}
			finally
			{
				Monitor.Exit(LockObject);
			}
		}

		public ResultInfo SendDelayedMessage(object nothing)
		{
			MonitorExt.Enter2(LockObject, this);
			ResultInfo resultInfo = ResultInfo.OK;
			try
			{
				if (Current.Value.HasValue)
				{
					byte state = (Current.Value.Value == Current.Min) ? (byte)1 : (byte)2;
					if (_lastState != state && _lastState != 0)
					{
						SendStateMessage();
					}
					_lastState = state;
				}
			}
			catch (Exception ex)
			{
				MsgMfc.SendCRException(this, ex);
				resultInfo = new ResultInfo(ex);
			}
			finally
			{
				Monitor.Exit(LockObject);
			}
			return resultInfo;
		}

		private void SendStateMessage()
		{
			if (!FreigabeEuI || FunctionBlock.Schema.IsStarting || !FunctionBlock.Schema.IsRunning)
			{
				return;
			}
			// _lastState is set again here before the mode switch.
			_lastState = (Current.Value.Value == Current.Min) ? (byte)1 : (byte)2;
			switch (CurrentPortMode)
			{
			case MessagePortModes.Active:
			{
				// Active mode reports only rising to Max; Inactive reports only falling to Min and
				// never changes _messageActive; Both reports each change as an On or Off message.
				if (Current.Value == Current.Max)
				{
					SendPortMessage(SystemMessageId.PortMessageRaisedValue);
					Activate();
					return;
				}
				Deactivate();
				return;
			}
			case MessagePortModes.Inactive:
			{
				if (Current.Value == Current.Min)
				{
					SendPortMessage(SystemMessageId.PortMessageRaisedValue);
					return;
				}
				return;
			}
			case MessagePortModes.Both:
			{
				if (Current.Value != Current.Min)
				{
					SendPortMessage(SystemMessageId.PortMessageOnValue);
					Activate();
					return;
				}
				SendPortMessage(SystemMessageId.PortMessageOffValue);
				Deactivate();
				return;
			}
			default:
				return;
			}
		}

		private void Deactivate()
		{
			try
			{
				_messageActive = false;
			}
			catch (Exception)
			{
			}
		}

		private void Activate()
		{
			// Only config types 2 and 3 mark the message as active.
			if (ConfigType == 3 || ConfigType == 2)
			{
				try
				{
					_messageActive = true;
				}
				catch (Exception)
				{
				}
			}
		}

		private void SendPortMessage(SystemMessageId id)
		{
			string[] values = new string[_inputs.Length];
			for (int i = 0; i < _inputs.Length; i++)
			{
				values[i] = string.Empty;
				// Each input gives one string: the invariant-culture source values of all its
				// connections joined by ";", for example "1.5;2", or an empty string with no
				// connections.
				if (_inputs[i].SinkConnectionsCount > 0)
				{
					PortConnectionMfcList sinkConnectionList = _inputs[i].SinkConnectionList;
					int count = sinkConnectionList.Count;
					int index = 0;
					while (index < count)
					{
						if (index > 0)
						{
							values[i] += ";";
						}
						values[i] += sinkConnectionList.Value(index).Source.Value.ToString(CultureInfo.InvariantCulture);
						index++;
					}
				}
			}
			// The offline and online queues are chosen separately, so one message may go to both.
			if (FunctionBlock.Schema.SendMessage2Offline || FunctionBlock.Schema.SendPortMessage2Offline)
			{
				FunctionBlock.Packs.OfflineMessagePack.Enqueue(id, FunctionBlock.Guid, FBAddress, values);
			}
			if (FunctionBlock.Schema.SendMessage2Online)
			{
				FunctionBlock.Packs.OnlineMessagePack.Enqueue(id, FunctionBlock.Guid, FBAddress, values);
			}
		}

		private void CancelDelayedMessage()
		{
			if (_delayedMessage.InQueue)
			{
				FunctionBlock.Schema.CommandQueue.Cancel(_delayedMessage);
				if (Trace)
				{
					MsgMfc.SendTraceMessage(this, "SendDelayedMessage: -");
				}
			}
		}

		private void ScheduleDelayedMessage(long ticks)
		{
			if (_delayedMessage.InQueue)
			{
				// Scheduled again for the same tick the item stays queued; a different time
				// cancels the old entry before queueing again.
				if (_delayedMessage.StartTicks != ticks)
				{
					FunctionBlock.Schema.CommandQueue.Cancel(_delayedMessage);
				}
				else
				{
					return;
				}
			}
			_delayedMessage.Trace = Trace;
			FunctionBlock.Schema.CommandQueue.EnqueueTicks(_delayedMessage, ticks);
		}

		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.WriteByte(_version);
			base.Serialize(serializer, stream);
			// The mode byte follows the base data, which is the order version 2 reads back.
			stream.WriteByte((byte)CurrentPortMode);
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			byte version = (byte)stream.ReadByte();
			if (version != 1)
			{
				if (version != 2)
				{
					throw new NotSupportedException("FBX Version: " + version.ToString());
				}
				base.DeSerialize(serializer, stream);
				CurrentPortMode = (MessagePortModes)((byte)stream.ReadByte());
			}
			else
			{
				base.DeSerialize(serializer, stream);
				// Version 1 data has no mode byte, so the mode is set to Both.
				CurrentPortMode = MessagePortModes.Both;
			}
			// Current is voided after loading so the first new value only sets a state and sends
			// no message.
			Current.Value = NullReasons.Void;
		}

		public PortConnector DelayTime;

		private TimedCommandItem _delayedMessage;

		/// <summary>
		/// Last state seen: 0 none, 1 at Min, 2 other.
		/// </summary>
		private byte _lastState;

		private bool _messageActive;

		private PortConnector[] _inputs = new PortConnector[0];

		private byte _version = 2;
	}
}
