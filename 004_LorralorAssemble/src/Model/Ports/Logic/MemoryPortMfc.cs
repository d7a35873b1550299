/*
 * Turns a numeric Current input into stored values on a bank of numbered output connectors, driven
 * by a Trigger connector. In index modes the trigger picks which output is written; in value modes
 * each trigger change shifts every output up by one and writes output 0. In delta modes the stored
 * value is Current minus the TotStart baseline, so an output holds what accumulated since its slot
 * was selected; absolute modes store Current as is. ConnectorValueChanged routes each input
 * change, and StoreValue does the write. ResetTrigger and ResetAll either act at once or set a
 * pending flag that the next Current value clears.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
	public class MemoryPortMfc : LogicPortBaseMfc, ISerializeMfc
	{
		public enum Connectors : byte
		{
			Current = 1,
			Trigger = 11,
			TotStart = 16,
			/// <summary>
			/// Takes the value after TotStart, so LastTrigger is 17; ResetAll is 20 and
			/// IgnoreSmaller is 21.
			/// </summary>
			LastTrigger,
			ResetTrigger = 19,
			ResetAll,
			IgnoreSmaller,
			/// <summary>
			/// Output connectors use ConIDs from 32 upward, one per ConnectorCount step, created by
			/// CreateOutputConnector.
			/// </summary>
			MultiOutputs = 32
		}

		public MemoryPortMfc(FunctionBlockMfc fb, ushort iFBAddress) : base(fb, iFBAddress, PortTypes.Memory)
		{
			Current = new PortConnector(this, 1, true, false, PortConnectorValueTypes.Number);
			ConfigChanged += OnConfigChanged;
			_trigger = new PortConnector(this, 11, true, false, PortConnectorValueTypes.Number);
			// The trigger may carry a number (index or counter) or a boolean edge; SelectIndex and
			// ShiftOutputs both react only to a changed value.
			_trigger.AlternateValueTypes = new PortConnectorValueTypes[]
			{
				PortConnectorValueTypes.Number,
				PortConnectorValueTypes.Boolean
			};
			_resetTrigger = new PortConnector(this, 19, false, false, PortConnectorValueTypes.Boolean);
			_resetTrigger.CanChangeLimits = false;
			_resetTrigger.Value = _resetTrigger.Min;
			_resetAll = new PortConnector(this, 20, false, false, PortConnectorValueTypes.Boolean);
			_resetAll.CanChangeLimits = false;
			_resetAll.Value = _resetTrigger.Min;
			_ignoreSmaller = new PortConnector(this, 21, false, false, PortConnectorValueTypes.Boolean);
			_ignoreSmaller.CanChangeLimits = false;
			_ignoreSmaller.Value = _ignoreSmaller.Min;
			// TotStart is the delta baseline and LastTrigger is the last trigger value acted on;
			// both go to flash, so a restart keeps the running delta.
			_totStart = new PortConnector(this, 16, false, false, PortConnectorValueTypes.Number);
			_totStart.CanChangeLimits = false;
			_totStart.Send2Flash = true;
			_lastTrigger = new PortConnector(this, 17, false, true, PortConnectorValueTypes.Number);
			_lastTrigger.IsOutput = false;
			_lastTrigger.CanChangeLimits = false;
			_lastTrigger.Send2Flash = true;
			ConnectorList.Add(Current);
			ConnectorList.Add(_trigger);
			ConnectorList.Add(_resetTrigger);
			ConnectorList.Add(_resetAll);
			ConnectorList.Add(_totStart);
			ConnectorList.Add(_lastTrigger);
			ConnectorList.Add(_ignoreSmaller);
			// The handler is subscribed before the assignment below, so a changed count reaches
			// OnConnectorCountChanged and builds the outputs.
			ConnectorCountChanged += OnConnectorCountChanged;
			ConnectorCount = 2;
		}

		public override void Dispose()
		{
			ConnectorCountChanged -= OnConnectorCountChanged;
			DisposeConnector(ref _trigger);
			DisposeConnector(ref _lastTrigger);
			DisposeConnector(ref _resetTrigger);
			DisposeConnector(ref _resetAll);
			DisposeConnector(ref _totStart);
			DisposeConnector(ref _ignoreSmaller);
			DisposeConnectors(_outputs);
			base.Dispose();
		}

		private void OnConfigChanged(object c)
		{
			// Index modes keep _outputIndex as SelectIndex sets it; value modes pin it to 0,
			// because ShiftOutputs always writes the newest value to the first output.
			switch ((MemoryPortTypes)ConfigType)
			{
			case MemoryPortTypes.DeltaIndex:
				_deltaMode = true;
				SetIndexLimits();
				break;
			case MemoryPortTypes.DeltaValue:
				_deltaMode = true;
				_outputIndex = 0;
				SetValueLimits();
				break;
			case MemoryPortTypes.AbsoluteIndex:
				_deltaMode = false;
				SetIndexLimits();
				break;
			case MemoryPortTypes.AbsoluteValue:
				_deltaMode = false;
				_outputIndex = 0;
				SetValueLimits();
				break;
			}
		}

		private void OnConnectorCountChanged(object c)
		{
			// The outputs array is resized to ConnectorCount before the trigger limits are
			// updated, because index modes cap the trigger at that count.
			ManageMultiPortConnector(ref _outputs, CreateOutputConnector);
			switch ((MemoryPortTypes)ConfigType)
			{
			case MemoryPortTypes.DeltaIndex:
			case MemoryPortTypes.AbsoluteIndex:
				SetIndexLimits();
				break;
			default:
				return;
			}
		}

		public override ushort ConnectorCount
		{
			get
			{
				return base.ConnectorCount;
			}
			set
			{
				// From schema version 11 the count is stored here and the change is signalled only
				// when it differs; older schemas use the base setter and its rules.
				if (FunctionBlock.Schema.VersionNumber >= 11U)
				{
					if (value != _connectorCount)
					{
						_connectorCount = (ushort)value;
						SignalConnectorCountChanged();
						return;
					}
				}
				else
				{
					base.ConnectorCount = value;
				}
			}
		}

		private void SetIndexLimits()
		{
			// A trigger of 1 selects the first output and ConnectorCount selects the last; a value
			// left above the new maximum is pulled down to it.
			_trigger.SetValueTypeOrLimits(_trigger.ValueType, 1.0, ConnectorCount, 0, true);
			if (_trigger.Value > _trigger.Max)
			{
				_trigger.Value = _trigger.Max;
			}
		}

		private void SetValueLimits()
		{
			// In value modes the trigger counts as a free 32-bit integer, since only a change
			// matters.
			_trigger.SetValueTypeOrLimits(_trigger.ValueType, - 2147483648.0, 2147483647.0, 0, true);
		}

		private PortConnector CreateOutputConnector(int c)
		{
			// Connector c gets ConID 32 + c, so output 0 is 32 and output 3 is 35.
			PortConnector portConnector = new PortConnector(this, (byte)(32 + c), false, true, PortConnectorValueTypes.Number);
			portConnector.AlternateValueTypes = new PortConnectorValueTypes[]
			{
				PortConnectorValueTypes.Number
			};
			portConnector.Send2Flash = true;
			return portConnector;
		}

		public override void ResetValues(bool complete)
		{
			if (complete)
			{
				base.ResetValues(complete);
				_totStart.Value = NullReasons.Void;
				_lastTrigger.Value = NullReasons.Void;
			}
			else
			{
				if (Trace)
				{
					MsgMfc.SendMessage(this, SystemMessageId.ResetOutput, new string[0]);
				}
				if (FreigabeExt)
				{
					for (int i = 0; i < ConnectorList.Count; i++)
					{
						PortConnectorEntry portConnectorEntry = ConnectorList.Get(i);
						// A partial reset voids the dynamic inputs except Trigger (11), TotStart
						// (16) and LastTrigger (17), and leaves outputs (32 and up) as they are,
						// so stored values and the baseline survive.
						if (portConnectorEntry.Connector.IsDynamicValue && portConnectorEntry.Connector.ConID < 32 && portConnectorEntry.Connector.ConID != 16 && portConnectorEntry.Connector.ConID != 17 && portConnectorEntry.Connector.ConID != 11)
						{
							portConnectorEntry.Connector.Value = NullReasons.Void;
						}
					}
				}
			}
		}

		public override void ConnectorValueChanged(PortConnector connector)
		{
			MonitorExt.Enter2(LockObject, this);
			try
			{
				base.ConnectorValueChanged(connector);
				if (FreigabeEuI)
				{
					MemoryPortTypes configType = (MemoryPortTypes)ConfigType;
					if (connector == _trigger)
					{
						// A trigger without a value is ignored here; a later real value still
						// counts as a change against LastTrigger.
						if (_trigger.Value.HasValue)
						{
							switch (configType)
							{
							case MemoryPortTypes.DeltaIndex:
							case MemoryPortTypes.AbsoluteIndex:
								SelectIndex();
								break;
							case MemoryPortTypes.DeltaValue:
							case MemoryPortTypes.AbsoluteValue:
								ShiftOutputs();
								break;
							}
						}
					}
					else if (connector == Current)
					{
						if (Current.Value.HasValue)
						{
							if (_deltaMode)
							{
								// A reset that came while Current had no value is applied now: the
								// baseline moves to this Current, and for ResetAll the outputs are
								// zeroed before this value is stored.
								if (_resetTriggerPending)
								{
									_totStart.Value = Current.Value;
									_resetTriggerPending = false;
								}
								if (_resetAllPending)
								{
									_totStart.Value = Current.Value;
									_resetAllPending = false;
									ClearOutputs();
								}
								StoreValue();
								// A raised ResetTrigger drops back to Min once a Current value has
								// been handled, so it works as a one-shot pulse.
								if (_resetTrigger.Value.HasValue && _resetTrigger.Value.Value == _resetTrigger.Max)
								{
									_resetTrigger.Value = _resetTrigger.Min;
								}
							}
							else
							{
								if (_resetAllPending)
								{
									_resetAllPending = false;
									ClearOutputs();
								}
								StoreValue();
							}
							if (_resetAll.Value.HasValue)
							{
								if (_resetAll.Value.Value == _resetAll.Max)
								{
									_resetAll.Value = _resetAll.Min;
								}
							}
						}
					}
					else if (connector == _resetTrigger)
					{
						if (_resetTrigger.Value.HasValue)
						{
							// ResetTrigger restarts only the selected output's delta: the baseline
							// becomes Current, so StoreValue writes 0 to it at once.
							if (_resetTrigger.Value.Value == _resetTrigger.Max && _deltaMode)
							{
								if (Current.Value.HasValue)
								{
									_totStart.Value = Current.Value;
									StoreValue();
								}
								else
								{
									_resetTriggerPending = true;
								}
							}
						}
					}
					else if (connector == _resetAll && _resetAll.Value.HasValue && _resetAll.Value.Value == _resetAll.Max)
					{
						// ResetAll zeroes every output; in delta mode it also rebases, so the next
						// Current stores 0 and counts from there.
						if (Current.Value.HasValue)
						{
							if (_deltaMode)
							{
								_totStart.Value = Current.Value;
							}
							ClearOutputs();
						}
						else
						{
							_resetAllPending = true;
						}
					}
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

		private void ClearOutputs()
		{
			for (int i = 0; i < _outputs.Length; i++)
			{
				if (_outputs[i] != null)
				{
					_outputs[i].Value = 0.0;
				}
			}
		}

		private void StoreValue()
		{
			// Nothing is stored until a trigger value exists, and an index outside
			// 1..ConnectorCount leaves _outputIndex at -1, so no output is written.
			if (!_trigger.Value.HasValue)
			{
				return;
			}
			if (_outputIndex >= 0)
			{
				double value;
				if (_deltaMode)
				{
					// Example: baseline 100 and Current 150 store 50 at the selected output.
					if (_totStart.Value.HasValue && _totStart.Value.Value <= Current.Value.Value)
					{
						value = Current.Value.Value - _totStart.Value.Value;
						if (Trace)
						{
							MsgMfc.SendTraceMessage(this, "Delta: " + Current.Value.Value.ToString() + " - " + _totStart.Value.Value.ToString() + " = " + value.ToString() + " @" + _outputIndex.ToString(), false);
						}
					}
					else
					{
						// Current below the baseline, or no baseline, is a jump. With
						// IgnoreSmaller set the value is dropped and a trace sent even when Trace
						// is off; otherwise Current is stored as is and the baseline becomes 0, so
						// later values count from zero.
						if (_ignoreSmaller.Value.HasValueGT0)
						{
							MsgMfc.SendTraceMessage(this, string.Concat(new string[]
							{
								"Jump: ",
								Current.Value.Value.ToString(),
								" - ",
								_totStart.Value.Value.ToString(),
								" = ",
								(Current.Value.Value - _totStart.Value.Value).ToString(),
								" @",
								_outputIndex.ToString()
							}), false);
							return;
						}
						value = Current.Value.Value;
						if (Trace)
						{
							MsgMfc.SendTraceMessage(this, string.Concat(new string[]
							{
								"Absolute: ",
								Current.Value.Value.ToString(),
								" - ",
								_totStart.Value.Value.ToString(),
								" = ",
								value.ToString(),
								" @",
								_outputIndex.ToString()
							}), false);
						}
						_totStart.Value = 0.0;
					}
				}
				else
				{
					value = Current.Value.Value;
					if (Trace)
					{
						MsgMfc.SendTraceMessage(this, "ZeroBased: " + Current.Value.Value.ToString() + " @" + _outputIndex.ToString(), false);
					}
				}
				_outputs[_outputIndex].Value = value;
			}
		}

		public override void OnFreigabeChanged()
		{
			MonitorExt.Enter2(LockObject, this);
			try
			{
				if (FreigabeEuI)
				{
					// On enable the baseline is rebuilt from the stored output so the delta goes
					// on where it stopped: Current 500 with output 80 gives baseline 420, and a
					// later Current of 510 stores 90.
					if (_outputIndex >= 0 && Current.Value.HasValue && _outputs[_outputIndex].Value.HasValue)
					{
						_totStart.Value = Current.Value - _outputs[_outputIndex].Value;
					}
					MemoryPortTypes configType = (MemoryPortTypes)ConfigType;
					if (configType != MemoryPortTypes.DeltaIndex && configType != MemoryPortTypes.AbsoluteIndex)
					{
						if (configType == MemoryPortTypes.DeltaValue || configType == MemoryPortTypes.AbsoluteValue)
						{
							ShiftOutputs();
						}
					}
					else
					{
						SelectIndex();
					}
				}
			}
			finally
			{
				Monitor.Exit(LockObject);
			}
		}

		private void SelectIndex()
		{
			// Example: a trigger of 3 gives index 2, the third output; a trigger of 0, or one
			// above ConnectorCount, gives -1.
			int num = -1;
			if (_trigger.Value.HasValue)
			{
				num = (int)_trigger.Value.Value - 1;
			}
			if (num < 0 || num >= ConnectorCount)
			{
				_outputIndex = -1;
			}
			else
			{
				_outputIndex = num;
			}
			// Only a new trigger value moves the baseline to Current; StoreValue then writes 0 to
			// the new output in delta mode, or Current in absolute mode.
			if (_trigger.Value != _lastTrigger.Value)
			{
				_lastTrigger.Value = _trigger.Value;
				if (Current.Value.HasValue)
				{
					_totStart.Value = Current.Value;
					StoreValue();
				}
			}
		}

		private void ShiftOutputs()
		{
			if (_trigger.Value != _lastTrigger.Value)
			{
				_lastTrigger.Value = _trigger.Value;
				if (_trigger.Value.HasValue)
				{
					// Moves every output up one place from the top down, so the oldest value is
					// dropped and output 0 is free for the value written next.
					for (int i = _outputs.Length - 1; i > 0; i--)
					{
						_outputs[i].Value = _outputs[i - 1].Value;
					}
					if (Current.Value.HasValue)
					{
						_totStart.Value = Current.Value;
						StoreValue();
					}
				}
			}
		}

		public override void SetSerializeCompatiblity(SerializeVersion version)
		{
			base.SetSerializeCompatiblity(version);
			// Serialize formats 2 and below cap the output count at 16.
			if ((uint)version <= 2U)
			{
				if (ConnectorCount > 16)
				{
					ConnectorCount = 16;
				}
			}
		}

		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			// A single format byte, 1, comes before the base data; DeSerialize accepts only that
			// value.
			stream.WriteByte(_version);
			base.Serialize(serializer, stream);
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			// At end of stream ReadByte returns -1, which the cast turns into 255, so it is
			// rejected like any other unknown version.
			byte b = (byte)stream.ReadByte();
			if (b != 1)
			{
				throw new NotSupportedException("FBX Version: " + b.ToString());
			}
			base.DeSerialize(serializer, stream);
		}

		private PortConnector _trigger;

		private PortConnector _lastTrigger;

		private PortConnector _resetTrigger;

		private PortConnector _resetAll;

		private PortConnector _totStart;

		private PortConnector _ignoreSmaller;

		/// <summary>
		/// Starts empty; OnConnectorCountChanged fills it to match ConnectorCount.
		/// </summary>
		private PortConnector[] _outputs = new PortConnector[0];

		/// <summary>
		/// Index of the output StoreValue writes; -1 means the trigger selects no output.
		/// </summary>
		private int _outputIndex;

		/// <summary>
		/// Set when a reset arrives while Current has no value, and cleared by the next Current
		/// value that applies it.
		/// </summary>
		private bool _resetTriggerPending;

		private bool _resetAllPending;

		private bool _deltaMode = true;

		private byte _version = 1;
	}
}
