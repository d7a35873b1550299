/*
 * Models an SMS port whose behaviour depends on ConfigType. In the Send configuration, a change of
 * the Current connector, optionally deferred by DelayTime seconds through a queued timed command,
 * formats Message with the values feeding the multi connectors and hands the text to the module's
 * ComPort. In the Read configuration, TimedGetValue polls the ComPort every GetValueInterval
 * calls, and HandleInputMessageCommand writes incoming channel values into MultiInputs using the
 * channel map parsed from Message. Public entry points hold LockObject for their whole body, and
 * phone numbers are recomputed from the PhoneNumber connector before each read or send.
 */
namespace Lorralor.Assemble.Model.Ports.Extensions
{
	using System;
	using System.IO;
	using System.IO.Ports;
	using System.Threading;
	using Lorralor.Assemble.Model.Common;
	using Lorralor.Assemble.Model.Communication;
	using Lorralor.Assemble.Model.Compatibility;
	using Lorralor.Assemble.Model.Connect;
	using Lorralor.Assemble.Model.Modules;
	using Lorralor.Assemble.Model.Serializer;
	using Lorralor.Assemble.Model.Ports;
	using Lorralor.Assemble.Model.Ports.Can;
	using Lorralor.Assemble.Model.Ports.ComMon;
	using Lorralor.Assemble.Model.Ports.Ethernet;
	using Lorralor.Assemble.Model.Ports.Event;
		using Lorralor.Assemble.Model.Ports.Htp;
	using Lorralor.Assemble.Model.Ports.IO;
	using Lorralor.Assemble.Model.Ports.LvItem;
	using Lorralor.Assemble.Model.Ports.Modbus;
	using Lorralor.Assemble.Model.Ports.Ntcip;
	using Lorralor.Assemble.Model.Ports.Serial;
	using Lorralor.Assemble.Model.Ports.Snmp;
	using Lorralor.Assemble.Model.Ports.Sms;
	using Lorralor.Assemble.Model.Ports.Test;
	using Lorralor.Assemble.Model.Ports.Usb;
	using Lorralor.Assemble.Model.Ports.Wire;
	
	public class SmsPortMfc : BasicPortBaseMfc, ITimedGetValue, ISerializeMfc
	{
		public enum Connectors : byte
		{
			Current = 1,
			Freigabe = 2,
			DelayTime = 12,
			PhoneNumber = 13,
			MultiInputs = 32
		}

		/// <summary>
		/// 6,000,000,000 ticks of 100 ns each is 600 seconds; SchemaStarted subtracts it so that
		/// LastMessageReceivedTicks starts one full window in the past.
		/// </summary>
		public const long SmsMessageValidTicks = 6000000000;

		public long LastMessageReceivedTicks = 0;

		public PortConnector DelayTime;

		public PortConnector PhoneNumber;
		private TimedCommandItem commandItemSendDelayed;

		/// <summary>
		/// Separates the command segments of Message, for example "1=TEMP;2:PUMP".
		/// </summary>
		public static char[] SplitCommandChars = new  char[] {';'};

		/// <summary>
		/// Separates a segment's input number from its channel name, so "1=TEMP" and "1:TEMP" are
		/// parsed the same way.
		/// </summary>
		public static char[] SplitValueChars = new char[] {'=',':'};
		
		private string _message = string.Empty;

		/// <summary>
		/// This array runs parallel to _messageCommandInput and is sized to the segment count.
		/// Slots for rejected segments stay null, and HandleInputMessageCommand stops at the first
		/// null.
		/// </summary>
		private string[] _messageCommandChannel = new string[] { };

		private int[] _messageCommandInput = new int[] { };
		
		/// <summary>
		/// 0 means no Current value has been seen yet, 1 means Current was at Min, and 2 means any
		/// other value. A message is only composed on a change between 1 and 2.
		/// </summary>
		private byte _OnValueLast = 0;

		public string[] PhoneNumbers = new string[] { };

		/// <summary>
		/// Holds the last text composed from Message. ComposeMessage reports the previous text
		/// before it overwrites it, and SetPortValue sends nothing while the text is blank.
		/// </summary>
		public string SmsOutput = string.Empty;

		public PortConnector[] MultiInputs = new PortConnector[] { };

		/// <summary>
		/// Written as the first byte of Serialize. DeSerialize also accepts version 1, which
		/// additionally carries the phone number.
		/// </summary>
		private byte _serializerVersion = 2;

		public SmsPortMfc(AnyModulMfc parent, ushort iMAddress, PortTypes portType)
			: base(parent, iMAddress, portType)
		{
			InitMultiPortMain();
		}

		public SmsPortMfc(AnyModulMfc parent, ushort iMAddress) :
			base(parent, iMAddress, PortTypes.Sms)
		{
			InitMultiPortMain();
		}

		public SmsPortMfc(FunctionBlockMfc fb, ushort iFBAddress) :
			base(fb, iFBAddress, PortTypes.Sms)
		{
			InitMultiPortMain();
		}

		public SmsPortMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType) :
			base(fb, iFBAddress, portType)
		{
			InitMultiPortMain();
		}

		public string Message
		{
			get { return _message; }
			set
			{
				_message = value;
				try
				{
					// The whole text is uppercased and then split. Only segments with exactly two
					// parts and a non-negative integer first part are kept, and that integer is
					// stored minus one. For example, "1=temp;x=y;3:pump" yields channels TEMP and
					// PUMP for inputs 0 and 2, and the third slot stays null. "0=A" yields -1,
					// which the bounds check in HandleInputMessageCommand later ignores.
					string[] commands = _message.ToUpper().Split(SplitCommandChars);
					_messageCommandChannel = new string[commands.Length];
					_messageCommandInput = new int[commands.Length];
					int j = 0;
					for (int i = 0; i < commands.Length; i++)
					{
						string[] commandParams = commands[i].Split(SplitValueChars);
						int number;
						if (commandParams.Length == 2 && int.TryParse(commandParams[0], out number) && number >= 0)
						{
							_messageCommandChannel[j] = commandParams[1].ToUpper();
							_messageCommandInput[j] = number - 1;
							j++;
						}
					}
				}
				catch (Exception)
				{
				}
			}
		}

		public override bool Trace
		{
			get { return base.Trace; }
			set
			{
				// Keeps the module's ComPort tracing in step with this port when a module and
				// ComPort exist.
				if (Modul != null)
					if (Modul.ComPort != null)
						Modul.ComPort.Trace = value;
				base.Trace = value;
			}
		}

		private void InitMultiPortMain()
		{
			// Current starts as a byte connector holding the OK null reason. DelayTime holds
			// seconds from 0 to Int32.MaxValue, and PhoneNumber holds a string of up to 200
			// characters. The delayed command calls SendDelayedMessage when the queue runs it.
			CanChangeConfig = true;
			ConfigChanged += SetConfigChanged;
			// initialise the Current port block
			Current = new PortConnector(this, (byte)Connectors.Current, true, false, PortConnectorValueTypes.Byte);
			Current.Value = (DoubleN)NullReasons.OK;
			Current.CanChangeLimits = false;
			Current.IsImportantForLogic = true;
			Current.CanSend2Flash = false;
			DelayTime = new PortConnector(this, (byte)Connectors.DelayTime, false, false, new PortConnectorValues(PortConnectorValueTypes.Unsigned, (byte)PortUnsignedSubTypes.UnsignedInt, 0, Int32.MaxValue));
			DelayTime.Send2Flash = true;
			DelayTime.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };
			PhoneNumber = new PortConnector(this, (byte)Connectors.PhoneNumber, false, false,
			                                new PortConnectorValues(PortConnectorValueTypes.FixedString,
			                                                        (byte)PortStringSubTypes.Normal, 0, 200));
			PhoneNumber.Send2Flash = true;
			PhoneNumber.CanChangeLimits = false;
			PhoneNumber.IsImportantForLogic = true;
			commandItemSendDelayed = new TimedCommandItem(DateTime.Now, SendDelayedMessage, null);
			commandItemSendDelayed.Name = "SmsPortMfc.commandItemSendDelayed_" + Name + "";
			ConnectorList.Add(DelayTime);
			ConnectorList.Add(PhoneNumber);
			ConnectorList.Add(Current);
			// Subscribing to ConnectorCountChanged lets every later ConnectorCount change rebuild
			// MultiInputs through CreateMultiPortConnector.
			ConnectorCountChanged += SetMultiPortConnectorMain;
		}

		public override void SchemaStarted()
		{
			base.SchemaStarted();
			LastMessageReceivedTicks = DateTime.Now.Ticks - SmsMessageValidTicks;
		}

		public override void SchemaStopping()
		{
			base.SchemaStopping();
			// Cancels a delayed send that is still queued so it cannot run after the schema stops.
			ClrDelayedMessage();
		}

		public override void Dispose()
		{
			ConfigChanged -= SetConfigChanged;
			ConnectorCountChanged -= SetMultiPortConnectorMain;
			DisposeConnector(ref DelayTime);
			DisposeConnectors(MultiInputs);
			base.Dispose();
		}

		public SmsPortModes CurrentPortMode
		{
			get { return (SmsPortModes)GetCurrentPortMode(); }
			set { SetCurrentPortMode((byte)value); }
		}

		public override ushort ConnectorCount
		{
			get { return base._connectorCount; }
			set
			{
				// Counts above 16 and unchanged counts are ignored. At 16, the multi connector
				// numbers run from 32 to 47.
				if (value != base._connectorCount && value <= 16)
				{
					base._connectorCount = value;
					SignalConnectorCountChanged();
				}
			}
		}

		public override void SinkConnectionListChanged(PortConnector connector)
		{
			MonitorExt.Enter2(LockObject, this);
			try
			{
				// Rebuilding the phone list here picks up sources that were added or removed, not
				// only value changes.
				if (connector == PhoneNumber)
				{
					PhoneNumberChanged(connector);
				}
			}
			catch (Exception exc)
			{
				MsgMfc.SendCVCException(connector, exc);
			}
			finally
			{
				Monitor.Exit(LockObject);
			}
		}

		private void SetConfigChanged(object sender)
		{
			// While the schema loads, only the Read layout is applied: DelayTime is dropped and
			// Current becomes an output.
			SmsPortTypes portTypes = (SmsPortTypes)ConfigType;
			if (FunctionBlock.Schema.IsLoading)
			{
				if (portTypes == SmsPortTypes.Read)
				{
					ConnectorList.Remove(DelayTime);
					Current.IsInput = false;
					Current.IsOutput = true;
					Current.IsImportantForLogic = false;
				}
				return;
			}
			// If DelayTime, Current or any multi connector is connected, the new type is refused,
			// and ConfigType is reset from Current's direction: an input means Send and an output
			// means Read.
			bool canChange = (DelayTime.IsConnected || Current.IsConnected);
			if (canChange == false)
			{
				for (int i = 0; i < MultiInputs.Length; i++)
				{
					if (MultiInputs[i].IsConnected)
					{
						canChange = true;
					}
				}
			}
			if (canChange)
			{
				if (Current.IsInput)
					ConfigType = (byte)SmsPortTypes.Send;
				else
					ConfigType = (byte)SmsPortTypes.Read;
			}
			else
			{
				// The count is zeroed and the connectors and port are removed before Current's
				// direction is switched. The port is then re-added, DelayTime is restored only for
				// Send, and the saved count is set again.
				ushort cc = ConnectorCount;
				ConnectorCount = 0;
				ConnectorList.Remove(Current);
				ConnectorList.Remove(DelayTime);
				FunctionBlock.Schema.RemovePort(this);
				if (portTypes == SmsPortTypes.Send)
				{
					Current.IsInput = true;
					Current.IsOutput = false;
					Current.IsImportantForLogic = true;
				}
				else
				{
					Current.IsInput = false;
					Current.IsOutput = true;
					Current.IsImportantForLogic = false;
				}
				FunctionBlock.Schema.AddPort(this);
				if (portTypes == SmsPortTypes.Send)
					ConnectorList.Add(DelayTime);
				ConnectorList.Add(Current);
				ConnectorCount = cc;
			}
		}

		public override bool IsTimedGetValue()
		{
			// Only Read ports are polled by TimedGetValue.
			return (ConfigType == (byte)SmsPortTypes.Read);
		}

		private void SetMultiPortConnectorMain(object sender)
		{
			ManageMultiPortConnector(ref MultiInputs, new CreateMultiPortConnector(CreateMultiPortConnector));
		}

		/// <summary>
		/// The connector number is 32 plus the index, so index 3 gives 35. Read builds unsigned
		/// outputs that also accept Number or Boolean. Send builds float inputs that need a sink
		/// list, because ComposeMessage reads their sources.
		/// </summary>
		private PortConnector CreateMultiPortConnector(int i)
		{
			PortConnector conn;
			if (ConfigType == (byte)SmsPortTypes.Read)
			{
				conn = new PortConnector(this, (byte)((byte)Connectors.MultiInputs + i), false, true, PortConnectorValueTypes.Unsigned);
				conn.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean };
				conn.SinkConnectionListRequired = false;
				conn.CanChangeLimits = true;
			}
			else
			{
				conn = new PortConnector(this, (byte)((byte)Connectors.MultiInputs + i), true, false, PortConnectorValueTypes.Float);
				conn.SinkConnectionListRequired = true;
			}
			return conn;
		}

		public override void OnFreigabeChanged()
		{
		}

		public override void ConnectorValueChanged(PortConnector connector)
		{
			MonitorExt.Enter2(LockObject, this);
			try
			{
				// The base handling runs first. Changes of Current only trigger ComputeResult in
				// the Send configuration.
				base.ConnectorValueChanged(connector);
				if (connector == PhoneNumber)
				{
					PhoneNumberChanged(connector);
				}
				if (connector == Current)
				{
					if (ConfigType == (byte)SmsPortTypes.Send)
						ConnectorValueChangedSend(connector);
				}
			}
			catch (Exception exc)
			{
				MsgMfc.SendCVCException(connector, exc);
			}
			finally
			{
				Monitor.Exit(LockObject);
			}
		}

		private void PhoneNumberChanged(PortConnector c)
		{
			this.SetPhoneNumbersFromPhoneNumber();
		}

		private void SetPhoneNumbersFromPhoneNumber()
		{
			// With more than one source, the values of the sources whose port has FreigabeEuI set
			// are joined with ';'. For example, A and B give "A;B". That result is stored back
			// into PhoneNumber through ChangeValueWithoutSignal. With zero or one source,
			// PhoneNumber's own value is split as it is.
			if (PhoneNumber.SinkConnectionsCount > 1)
			{
				string phoneNumber = string.Empty;
				for (int i = 0; i < PhoneNumber.SinkConnectionList.Count; i++)
				{
					PortConnector pc = PhoneNumber.SinkConnectionList.Value(i).Source;
					if (pc.Port.FreigabeEuI)
					{
						if (!string.IsNullOrEmpty(phoneNumber))
						{
							phoneNumber += ";" + pc.Value.ToString();
						}
						else
						{
							phoneNumber = pc.Value.ToString();
						}
					}
				}
				PhoneNumber.ChangeValueWithoutSignal(new DoubleN(phoneNumber), DateTime.Now.Ticks);
			}
			PhoneNumbers = SplitPhoneNumber(PhoneNumber.Value.ToString());
		}

		private void ConnectorValueChangedSend(object c)
		{
			ComputeResult();
		}

		public override void ComputeResult()
		{
			MonitorExt.Enter2(LockObject, this);
			try
			{
				// Nothing happens unless FreigabeEuI is set and the schema is running but not
				// starting.
				if (!FreigabeEuI || FunctionBlock.Schema.IsStarting || !FunctionBlock.Schema.IsRunning) return;

				// A positive delay only schedules the check. For example, a DelayTime of 30 at
				// 12:00:00 queues SendDelayedMessage for 12:00:30, which then tests Current's
				// value at that time.
				if (DelayTime.Value.HasValueGT0)
				{
					DateTime actual = DateTime.Now;
					actual = actual.AddSeconds(DelayTime.Value.Value);
					SetDelayedMessage(actual.Ticks);
				}
				else if (Current.Value.HasValue)
				{
					// The first value after construction only records the state. For the sequence
					// Min, Max, Max, the values give 1 with no send, then 2 with a send, then 2
					// with no send.
					byte onValue = (Current.Value.Value == Current.Min ? (byte)1 : (byte)2);
					if (_OnValueLast != onValue && _OnValueLast != 0)
						SendMessage();
					_OnValueLast = onValue;
				}
			}
			catch (Exception exc)
			{
				MsgMfc.SendCRException(this, exc);
			}
			finally
			{
				Monitor.Exit(LockObject);
			}
		}

		/// <summary>
		/// This is the queued callback. It repeats the edge test from ComputeResult and returns the
		/// exception wrapped in a ResultInfo if the test fails.
		/// </summary>
		public ResultInfo SendDelayedMessage(object nothing)
		{
			MonitorExt.Enter2(LockObject, this);
			ResultInfo ri = ResultInfo.OK;
			try
			{
				if (Current.Value.HasValue)
				{
					byte onValue = (Current.Value.Value == Current.Min ? (byte)1 : (byte)2);
					if (_OnValueLast != onValue && _OnValueLast != 0)
						SendMessage();
					_OnValueLast = onValue;
				}
			}
			catch (Exception exc)
			{
				MsgMfc.SendCRException(this, exc);
				ri = new ResultInfo(exc);
			}
			finally
			{
				Monitor.Exit(LockObject);
			}
			return ri;
		}

		private void SendMessage()
		{
			// Both composes in either state, Active only when Current is not at Min, and Inactive
			// only when Current is at Min. Any other mode composes nothing.
			_OnValueLast = (Current.Value.Value == Current.Min ? (byte)1 : (byte)2);
			switch (CurrentPortMode)
			{
				case SmsPortModes.Both:
					if (Current.Value == (DoubleN)Current.Min)
						ComposeMessage();
					else
						ComposeMessage();
					break;
				case SmsPortModes.Active:
					if (Current.Value != (DoubleN)Current.Min)
						ComposeMessage();
					break;
				case SmsPortModes.Inactive:
					if (Current.Value == (DoubleN)Current.Min)
						ComposeMessage();
					break;
			}
		}

		void ComposeMessage()
		{
			// {0} is Current's value, and {k} is the values of every source connected to
			// MultiInputs[k-1], joined with '#'. For example, one input fed by a and b gives
			// "a#b". An input without sources gives an empty string.
			string[] parameters = new string[MultiInputs.Length+1];
			parameters[0] = Current.Value.ToString();
			for (int i = 0; i < MultiInputs.Length; i++)
			{
				int ip1 = i + 1;
				parameters[ip1] = string.Empty;
				if (MultiInputs[i].SinkConnectionsCount > 0)
				{
					PortConnectionMfcList cons = MultiInputs[i].SinkConnectionList;
					for (int j = 0; j < cons.Count; j++)
					{
						if (j > 0)
						{
							parameters[ip1] += "#";
						}
						parameters[ip1] += cons.Value(j).Source.Value.ToString();
					}
				}
			}
			// Reports the previously composed text together with PhoneNumber before the new text
			// replaces it.
			if (SmsOutput != string.Empty)
				MsgMfc.SendMessage(this,
					SystemMessageId.SendDataOfType,
					new string[]
					{
						Name, LangLib.GetProducerMessage((int)ProducerLangLib.MC_Text2) + SmsOutput +
						LangLib.GetProducerMessage((int)ProducerLangLib.MC_Text19) + PhoneNumber.Value
					});
			try
			{
				// A placeholder beyond the parameters, such as "{3}" with two multi connectors, or
				// a malformed brace makes Format throw. In that case the raw Message is sent
				// instead.
				SmsOutput = string.Format(Message, parameters);
			}
			catch (FormatException)
			{
				MsgMfc.SendMessage(this,
					SystemMessageId.SendDataOfTypeFailed,
					new string[]
					{
						Name, LangLib.GetProducerMessage((int)ProducerLangLib.MC_Text20) + Message + LangLib.GetProducerMessage((int)ProducerLangLib.MC_Text21)
					});
				SmsOutput = Message;
			}
			catch (IndexOutOfRangeException)
			{
				MsgMfc.SendMessage(this,
					SystemMessageId.SendDataOfTypeFailed,
					new string[]
					{
						Name, LangLib.GetProducerMessage((int)ProducerLangLib.MC_Text20) + Message + LangLib.GetProducerMessage((int)ProducerLangLib.MC_Text21)
					});
				SmsOutput = Message;
			}
			SetPortValue();
		}

		private void ClrDelayedMessage()
		{
			// Cancels only when the command is still queued.
			if (commandItemSendDelayed.InQueue)
			{
				Modul.ConnectionObject.CommandQueue.Cancel(commandItemSendDelayed);
				if (Trace)
				{
					MsgMfc.SendTraceMessage(this, LangLib.GetProducerMessage((int)ProducerLangLib.MC_Text22));
				}
			}
		}

		private void SetDelayedMessage(long timeActive)
		{
			// A pending command with a different start time is cancelled and re-enqueued. Each new
			// change within the delay therefore moves the check later, and only the last one is
			// evaluated.
			if (commandItemSendDelayed.InQueue)
			{
				if (commandItemSendDelayed.StartTicks != timeActive)
				{
					Modul.ConnectionObject.CommandQueue.Cancel(commandItemSendDelayed);
				}
				else
				{
					return;
				}
			}
			commandItemSendDelayed.Trace = Trace;
			Modul.ConnectionObject.CommandQueue.EnqueueTicks(commandItemSendDelayed, timeActive);
		}

		public override bool GetPortValue()
		{
			MonitorExt.Enter2(LockObject, this);
			try
			{
				// Current is set to Max when the reconnect and read succeed and to Min otherwise,
				// so in the Read configuration it reflects the read result.
				if (!FreigabeEIC) return false;
				if (Modul.ComPort != null)
				{
					ResultInfo r = Modul.ComPort.ReConnect();
					if (r.CanContinue)
					{
						r = Modul.ComPort.GetPortValue(this);
					}
					Current.Value = (DoubleN)(r.CanContinue ? Current.Max : Current.Min);
					MsgMfc.SendResult(this, r, Trace, false);
					return r.CanContinue;
				}
				return false;
			}
			finally
			{
				Monitor.Exit(LockObject);
			}
		}

		internal bool HandleInputMessageCommand(string channel, double value, long timeStamp)
		{
			MonitorExt.Enter2(LockObject, this);
			try
			{
				int i = 0;
				bool onSuccess = false;
				// Every pair whose channel equals the given channel is processed, so one channel
				// can drive several inputs. Parsed channels are uppercase, so the comparison
				// matches only uppercase text.
				for (; i < _messageCommandChannel.Length && _messageCommandChannel[i] != null; i++)
				{
					int j = (int)_messageCommandInput[i];
					if (_messageCommandChannel[i] == channel)
					{
						if (j >= 0 && j < MultiInputs.Length)
						{
							PortConnector mulitPortConnector = MultiInputs[j];
							// Values carrying a timestamp no newer than the connector's last
							// change are ignored and do not count as success.
							if (mulitPortConnector.LastModifiedTicks < timeStamp)
							{
								if (Trace)
									LogMfc.Debug("Sms_" + j + ".Value = " + channel + " = " + value);
								// For Boolean connectors, a value equal to Min stays Min and any
								// other value becomes Max. For Number and Unsigned connectors, the
								// value is clamped: with limits 0 to 100, 150 becomes 100. Other
								// value types are left unchanged but still count as success.
								if (mulitPortConnector.ValueType == PortConnectorValueTypes.Boolean)
								{
									if (value == (double)mulitPortConnector.Min)
									{
										mulitPortConnector.ChangeValue((DoubleN)value, timeStamp);
									}
									else
									{
										mulitPortConnector.ChangeValue((DoubleN)mulitPortConnector.Max, timeStamp);
									}
								}
								else if (mulitPortConnector.ValueType == PortConnectorValueTypes.Number || mulitPortConnector.ValueType == PortConnectorValueTypes.Unsigned)
								{
									if (value > mulitPortConnector.Max)
									{
										value = mulitPortConnector.Max;
									}
									else if (value < mulitPortConnector.Min)
									{
										value = mulitPortConnector.Min;
									}
									mulitPortConnector.ChangeValue((DoubleN)value, timeStamp);
								}
								onSuccess = true;
							}
							else
							{
								if (Trace)
									LogMfc.Debug("Sms_" + j + ".Value no change. " + channel + " = " + value);
							}
						}
					}
				}
				if (!onSuccess)
				{
					LogMfc.Debug("Message Command: " + channel + " = " + value + " not found");
				}
				return onSuccess;
			}
			finally
			{
				Monitor.Exit(LockObject);
			}
		}

		public override bool SetPortValue()
		{
			MonitorExt.Enter2(LockObject, this);
			try
			{
				// Blank output is treated as success without sending. The phone list is rebuilt
				// just before the ComPort sends.
				if (!FreigabeErr) return false;
				if (string.IsNullOrWhiteSpace(SmsOutput)) return true;
				if (Modul.ComPort != null)
				{
					ResultInfo r = Modul.ComPort.ReConnect();
					if (r.CanContinue)
					{
						SetPhoneNumbersFromPhoneNumber();
						r = Modul.ComPort.SetPortValue(this);
					}
					MsgMfc.SendResult(this, r, Trace, false);
					return r.CanContinue;
				}
				return false;
			}
			finally
			{
				Monitor.Exit(LockObject);
			}
		}

		public override bool TimedGetValue()
		{
			MonitorExt.Enter2(LockObject, this);
			try
			{
				if (Modul == null) return false;
				if (!FreigabeEIC) return false;
				bool onSuccess = false;
				// An interval below 1 disables polling. Otherwise a counter below 2 triggers a
				// read and reloads the interval, and any other counter is decremented. With an
				// interval of 3, the calls run read (counter 3), then 2, then 1, then read again,
				// so a read happens every third call.
				if (GetValueInterval < 1)
				{
					if (Trace)
					{
						MsgMfc.SendTraceMessage(this, LangLib.GetProducerMessage((int)ProducerLangLib.MC_Text23));
					}
					return onSuccess;
				}
				else if (_getTimedValueCount < 2)
				{
					if (Trace)
					{
						MsgMfc.SendTraceMessage(this, LangLib.GetProducerMessage((int)ProducerLangLib.MC_Text24));
					}
					SetPhoneNumbersFromPhoneNumber();
					_getTimedValueCount = GetValueInterval;
					onSuccess = GetPortValue();
				}
				else
				{
					onSuccess = true;
					_getTimedValueCount--;
					if (Trace)
					{
						MsgMfc.SendTraceMessage(this, LangLib.GetProducerMessage((int)ProducerLangLib.MC_Text25) + _getTimedValueCount + LangLib.GetProducerMessage((int)ProducerLangLib.MC_Text26));
					}
				}
				return onSuccess;
			}
			finally
			{
				Monitor.Exit(LockObject);
			}
		}

		private string[] SplitPhoneNumber(string value)
		{
			// An empty value yields one empty element, which is still passed to FormatPhoneNumber.
			string[] phoneNumbers = value.Split(';');
			for (int i = 0; i < phoneNumbers.Length; ++i)
				phoneNumbers[i] = ConvertMfc.FormatPhoneNumber(phoneNumbers[i]);
			return phoneNumbers;
		}

		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			// The layout is the version byte, the base data, the mode byte and then Message. The
			// phone number is not written in version 2.
			stream.WriteByte(_serializerVersion);
			base.Serialize(serializer, stream);
			stream.WriteByte((byte)CurrentPortMode);
			stream.Write(serializer.SerializeString(Message));
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			// At end of stream, ReadByte returns -1, which casts to 255 and ends in
			// NotSupportedException. Assigning Message here also rebuilds the channel map.
			byte version = (byte)stream.ReadByte();
			switch (version) {
				case 1: 
					base.DeSerialize(serializer, stream);
					CurrentPortMode = (SmsPortModes)(byte)stream.ReadByte();
					PhoneNumber.Value = new DoubleN(serializer.DeSerializeString(stream));
					Message = serializer.DeSerializeString(stream);
					break;

				case 2: 
					base.DeSerialize(serializer, stream);
					CurrentPortMode = (SmsPortModes)(byte)stream.ReadByte();
					Message = serializer.DeSerializeString(stream);
					break;

				default:
					throw new NotSupportedException("SmsPortMfc serializer version: " + version);
			}
		}
	}
}
