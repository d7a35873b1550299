/*
 * Implements a configurable flip-flop logic port whose ConfigType selects RS, DLatch, Monoflop or
 * AStabMul behaviour on one Current output. A config change adds or removes connectors in
 * ConnectorList and retypes Current for the chosen mode. The change is refused while Input,
 * InputOff, Current, Reset, OnTime or OffTime is connected, and ConfigType is then rebuilt from
 * the connectors present. SetVal and Reset changes run ComputeResult, while Input and InputOff
 * changes write straight to Current depending on mode. The two timed modes step between an on
 * phase and an off phase, recorded in eTimeOnStart and eTimeOffStart and driven by one TimerMfc
 * callback, all under LockObject.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    public class FlipFlopPortMfc : LogicPortBaseMfc, ISerializeMfc, IDisposable
    {
        #region Enumeration: FlipFlopPortMfc.Connectors enum

        public enum Connectors : byte
        {
            Current = 1,
            SetVal = 11,
            Reset = 12,
            Input = 13,
            OnTime = 14,
            OffTime = 15,
            InputOff = 16,
        }

        #endregion Enumeration: FlipFlopPortMfc.Connectors enum

        /// <summary>
        /// Format version byte written ahead of the base data; DeSerialize accepts only the value
        /// 1.
        /// </summary>
        private byte SerializerVersion = 1;

        public PortConnector SetVal;
        public PortConnector InputOff;
        public PortConnector Reset;
        public PortConnector Input;

        public PortConnector OnTime;
        public PortConnector OffTime;
        private TimerMfc timerDelay;

        /// <summary>
        /// Running total of connectors added across all accepted config changes; in this class it
        /// only grows.
        /// </summary>
        public int ConnectorsAdded = 0;
        /// <summary>
        /// Connectors actually removed by the last accepted config change; each accepted change
        /// replaces the array rather than extending it.
        /// </summary>
        public PortConnector[] ConnectorsRemoved = null;
        /// <summary>
        /// Enum name of the last accepted ConfigType; a value outside the enum gives its number as
        /// text.
        /// </summary>
        public string ConfigTypeName = null;

        /// <summary>
        /// Start of the current on phase in Monoflop and AStabMul, or DateTime.MinValue when no on
        /// phase runs. eTimeOffStart below plays the same role for the off phase.
        /// </summary>
        private DateTime eTimeOnStart = DateTime.MinValue;
        private DateTime eTimeOffStart = DateTime.MinValue;

        public FlipFlopPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.FlipFlop)
        {
            Current = new PortConnector(this, (byte)Connectors.Current, false, true, PortConnectorValueTypes.Boolean);
            Current.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Boolean, PortConnectorValueTypes.Number };
            Current.CanChangeLimits = true;

            ConfigChanged += new RssEventHandler(FlipFlopPortMfc_ConfigChanged);

            SetVal = new PortConnector(this, (byte)Connectors.SetVal, true, false, PortConnectorValueTypes.Boolean);
            SetVal.CanChangeLimits = false;

            Reset = new PortConnector(this, (byte)Connectors.Reset, true, false, PortConnectorValueTypes.Boolean);
            Reset.CanChangeLimits = false;

            // Input and InputOff both start at Input.Min.
            Input = new PortConnector(this, (byte)Connectors.Input, true, false, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, int.MaxValue));
            Input.Value = Input.Min; // default wert ist 0
            Input.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Boolean, PortConnectorValueTypes.Number };
            Input.CanChangeLimits = true;

            InputOff = new PortConnector(this, (byte)Connectors.InputOff, true, false, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, int.MaxValue));
            InputOff.Value = Input.Min; // default wert ist 0
            InputOff.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Boolean, PortConnectorValueTypes.Number };
            InputOff.CanChangeLimits = true;

            // OnTime and OffTime are phase lengths in seconds, as the timer logic adds them with
            // AddSeconds.
            OnTime = new PortConnector(this, (byte)Connectors.OnTime, false, false, new PortConnectorValues(PortConnectorValueTypes.Number, 3, 1, int.MaxValue));
            OnTime.Send2Flash = true;
            OnTime.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };

            OffTime = new PortConnector(this, (byte)Connectors.OffTime, false, false, new PortConnectorValues(PortConnectorValueTypes.Number, 3, 1, int.MaxValue));
            OffTime.Send2Flash = true;
            OffTime.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };

            // Add Connectors to PortConnectorListType
            ConnectorList.Add(Current);
            // Together with Current, all seven connectors are listed at first; the config handler
            // then removes the ones the selected mode does not use.
            ConnectorList.Add(SetVal);
            ConnectorList.Add(Reset);
            ConnectorList.Add(Input);
            ConnectorList.Add(InputOff);
            ConnectorList.Add(OnTime);
            ConnectorList.Add(OffTime);

            // Create Timer and set Name
            timerDelay = new TimerMfc(new System.Threading.TimerCallback(TimerDelay_Elapsed), null);
            timerDelay.Name = "Timer " + this.Name;
        }

        public override void SchemaStarted()
        {
            base.SchemaStarted();

            // Clears both phase starts, so a restart never continues a phase timed before the
            // stop. When running, ComputeResult then re-applies SetVal, which in the timed modes
            // opens a fresh on phase.
            FlipFlopPortMfc_ConfigChanged();

            if (FreigabeEuI && FunctionBlock.Schema.IsRunning)
            {
                ComputeResult();
            }
        }

        public override void SchemaStopping()
        {
            base.SchemaStopping();

            // Stops any pending phase timer, then leaves Current at InputOff, or at Current's Min
            // when InputOff has no value.
            TimerStop();

            if (InputOff.Value.HasValue)
            {
                Current.Value = InputOff.Value;
            }
            else
            {
                Current.Value = Current.Min;
            }
        }

        /// <summary>
        /// Connector sets per mode: RS keeps only Reset, and DLatch adds Input and InputOff to it.
        /// Monoflop uses Input, InputOff and OnTime, and AStabMul adds OffTime to those. Add and
        /// Remove report whether the list changed, so only real changes are counted.
        /// </summary>
        void FlipFlopPortMfc_ConfigChanged(object sender)
        {
            const FlipFlopPortTypes defaultFlipFlopType = FlipFlopPortTypes.RS;
            int connectorsAdded = 0;
            ArrayList connectorsRemoved = new ArrayList(3);
            bool isValidConfigType = true;

            // A change is refused while any of these six connectors is connected. SetVal is absent
            // from the check, and no mode removes it.
            if (Input.IsConnected ||
                InputOff.IsConnected ||
                Current.IsConnected ||
                Reset.IsConnected ||
                OffTime.IsConnected ||
                OnTime.IsConnected)
            {
                // changes of the FlipFlop-Config is ignored
                isValidConfigType = false;
            }
            else
            {
                switch ((FlipFlopPortTypes)ConfigType)
                {
                    case FlipFlopPortTypes.RS:
                        if (ConnectorList.Remove(OffTime)) connectorsRemoved.Add(OffTime);
                        if (ConnectorList.Remove(OnTime)) connectorsRemoved.Add(OnTime);
                        if (ConnectorList.Remove(Input)) connectorsRemoved.Add(Input);
                        if (ConnectorList.Remove(InputOff)) connectorsRemoved.Add(InputOff);

                        if (ConnectorList.Add(Reset)) connectorsAdded++;

                        // Retyping Current is skipped while the schema is loading, so loading does
                        // not overwrite Current's type and limits.
                        if (!FunctionBlock.Schema.IsLoading)
                        {
                            Current.SetValueTypeOrLimits(PortConnectorValueTypes.Boolean, 0, 100, 0, true);
                        }
                        break;
                    case FlipFlopPortTypes.DLatch:
                        if (ConnectorList.Remove(OffTime)) connectorsRemoved.Add(OffTime);
                        if (ConnectorList.Remove(OnTime)) connectorsRemoved.Add(OnTime);

                        if (ConnectorList.Add(Reset)) connectorsAdded++;
                        if (ConnectorList.Add(Input)) connectorsAdded++;
                        if (ConnectorList.Add(InputOff)) connectorsAdded++;

                        if (!FunctionBlock.Schema.IsLoading)
                        {
                            // DLatch, Monoflop and AStabMul retype Current as a Number spanning
                            // the int range, whereas RS uses Boolean.
                            Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, int.MinValue, int.MaxValue, 3, true);
                        }
                        break;
                    case FlipFlopPortTypes.Monoflop:
                        if (ConnectorList.Remove(OffTime)) connectorsRemoved.Add(OffTime);
                        if (ConnectorList.Remove(Reset)) connectorsRemoved.Add(Reset);

                        if (ConnectorList.Add(Input)) connectorsAdded++;
                        if (ConnectorList.Add(InputOff)) connectorsAdded++;
                        if (ConnectorList.Add(OnTime)) connectorsAdded++;

                        if (!FunctionBlock.Schema.IsLoading)
                        {
                            Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, int.MinValue, int.MaxValue, 3, true);
                        }
                        break;
                    case FlipFlopPortTypes.AStabMul:
                        if (ConnectorList.Remove(Reset)) connectorsRemoved.Add(Reset);

                        if (ConnectorList.Add(Input)) connectorsAdded++;
                        if (ConnectorList.Add(InputOff)) connectorsAdded++;
                        if (ConnectorList.Add(OnTime)) connectorsAdded++;
                        if (ConnectorList.Add(OffTime)) connectorsAdded++;

                        if (!FunctionBlock.Schema.IsLoading)
                        {
                            Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, int.MinValue, int.MaxValue, 3, true);
                        }
                        break;
                }
            }

            if (isValidConfigType)
            {
                ConfigTypeName = ((FlipFlopPortTypes)ConfigType).ToString();
                ConnectorsAdded += connectorsAdded;
                ConnectorsRemoved = (PortConnector[])connectorsRemoved.ToArray(typeof(PortConnector));
            }
            else
            {
                // For a refused change, ConfigType is rebuilt from the connectors still listed,
                // testing the most specific first. Example: OnTime listed but OffTime not gives
                // Monoflop. None of OffTime, OnTime or Input gives RS.
                if (ConnectorList.FindConnectorByConID(OffTime.ConID) != null) ConfigType = (byte)FlipFlopPortTypes.AStabMul;
                else if (ConnectorList.FindConnectorByConID(OnTime.ConID) != null) ConfigType = (byte)FlipFlopPortTypes.Monoflop;
                else if (ConnectorList.FindConnectorByConID(Input.ConID) != null) ConfigType = (byte)FlipFlopPortTypes.DLatch;
                else ConfigType = (byte)defaultFlipFlopType;
            }
        }

        /// <summary>
        /// Distinct from the event handler above: this overload only ends any running phase and is
        /// called from SchemaStarted.
        /// </summary>
        void FlipFlopPortMfc_ConfigChanged()
        {
            eTimeOnStart = DateTime.MinValue;
            eTimeOffStart = DateTime.MinValue;
        }

        public override void Dispose()
        {
            timerDelay.Dispose();

            ConfigChanged -= new RssEventHandler(FlipFlopPortMfc_ConfigChanged);

            DisposeConnector(ref SetVal);
            DisposeConnector(ref Reset);
            DisposeConnector(ref Input);
            DisposeConnector(ref InputOff);
            DisposeConnector(ref OnTime);
            DisposeConnector(ref OffTime);

            base.Dispose();
        }

        public override void ConnectorValueChanged(PortConnector connector)
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                base.ConnectorValueChanged(connector);

                // SetVal and Reset recompute the whole output, while Input and InputOff only write
                // through. ComputeResult and the two Changed methods take LockObject again inside
                // this hold, each with its own Monitor.Exit.
                if (connector == SetVal || connector == Reset)
                {
                    ComputeResult();
                }
                else if (connector == Input)
                {
                    Input_Changed();
                }
                else if (connector == InputOff)
                {
                    InputOff_Changed();
                }
            }
            catch (Exception exj)
            {
                MsgMfc.SendCVCException(connector, exj);
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        /// <summary>
        /// Input passes through only while FreigabeEuI is set and SetVal is present and above its
        /// Min. DLatch copies it at once, while Monoflop and AStabMul copy it only during an on
        /// phase. RS returns without tracing.
        /// </summary>
        private void Input_Changed()
        {
            if (!FreigabeEuI)
            {
                return;
            }

            if (!SetVal.Value.HasValue || SetVal.Value == SetVal.Min)
            {
                return;
            }

            MonitorExt.Enter2(LockObject, this);
            try
            {
                switch (ConfigType)
                {
                    case (byte)FlipFlopPortTypes.DLatch:
                        // D-Latch without schedules
                        Current.Value = Input.Value;
                        break;
                    case (byte)FlipFlopPortTypes.Monoflop:
                    case (byte)FlipFlopPortTypes.AStabMul:
                        if (eTimeOnStart != DateTime.MinValue)
                        {
                            Current.Value = Input.Value;
                        }
                        break;
                    default:
                        return;
                }

                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this, "Current: " + Current.Value);
                }
            }
            catch (Exception exj)
            {
                MsgMfc.SendCRException(this, exj);
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        /// <summary>
        /// InputOff writes through only while Current shows the off state. In DLatch that means
        /// SetVal is null or at Min while Reset is on. In the timed modes it means no on phase
        /// runs, which covers both idle and the off phase.
        /// </summary>
        private void InputOff_Changed()
        {
            if (!FreigabeEuI)
            {
                return;
            }

            MonitorExt.Enter2(LockObject, this);
            try
            {
                switch (ConfigType)
                {
                    case (byte)FlipFlopPortTypes.DLatch:
                        if (!SetVal.Value.HasValue || SetVal.Value == SetVal.Min)
                        {
                            if (Reset.Value.HasValue && Reset.Value != Reset.Min)
                            {
                                // DLatch Reset
                                Current.Value = InputOff.Value;
                            }
                        }
                        break;
                    case (byte)FlipFlopPortTypes.Monoflop:
                    case (byte)FlipFlopPortTypes.AStabMul:
                        if (eTimeOnStart == DateTime.MinValue)
                        {
                            Current.Value = InputOff.Value;
                        }
                        break;
                    default:
                        return;
                }

                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this, "Current: " + Current.Value);
                }
            }
            catch (Exception exj)
            {
                MsgMfc.SendCRException(this, exj);
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        /// <summary>
        /// Delay timer for Monoflop.
        /// </summary>
        private void TimerDelay_Elapsed(object state)
        {
            // Marked not running first, so any TimerRestart below arms the new deadline instead of
            // keeping this one.
            timerDelay.IsRunning = false;

            if (!FreigabeEuI)
            {
                return;
            }

            // Only the timed modes act on a callback; in other modes it returns at once.
            switch (ConfigType)
            {
                case (byte)FlipFlopPortTypes.Monoflop:
                case (byte)FlipFlopPortTypes.AStabMul:
                    break;
                default:
                    return;
            }

            MonitorExt.Enter2(LockObject, this);
            try
            {
                DateTime ctime = DateTime.Now;

                // Example for AStabMul with OnTime 3 and OffTime 2: an on phase from t0 is checked
                // when the timer fires. While elapsed time is at most 3, the same deadline is
                // rearmed. Past it, the off phase starts now and the timer is set for now+2, and
                // once that expires a new on phase begins if OnTime and SetVal are above zero.
                if (FunctionBlock.Schema.IsRunning || FunctionBlock.Schema.IsStarting)
                {
                    // The flags start from whichever phase is active; after the checks they decide
                    // whether Current takes Input or the off value.
                    bool assignInput = (eTimeOnStart != DateTime.MinValue);
                    bool assignOff = (eTimeOffStart != DateTime.MinValue);
                    double onElapsed = 0d;
                    if (assignInput)
                    {
                        onElapsed = TimeSpanExt.GetTotalSeconds(ctime.Subtract(eTimeOnStart));
                    }

                    // An on phase whose OnTime is not above zero never expires, and Current keeps
                    // taking Input with no timer armed.
                    if (assignInput)
                    {
                        if (OnTime.Value.HasValueGT0)
                        {
                            assignInput = onElapsed <= OnTime.Value.Value;
                            if (!assignInput)
                            {
                                assignOff = true;
                                eTimeOffStart = ctime;
                                eTimeOnStart = DateTime.MinValue;
                                // Monoflop stops here: no timer is armed for the off phase, so
                                // Current keeps the off value until ComputeResult opens a new on
                                // phase.
                                if (OffTime.Value.HasValueGT0 && (byte)ConfigType == (byte)FlipFlopPortTypes.AStabMul)
                                {
                                    TimerRestart(eTimeOffStart.AddSeconds(OffTime.Value.Value).Ticks);
                                }
                            }
                            else
                            {
                                TimerRestart(eTimeOnStart.AddSeconds(OnTime.Value.Value).Ticks);
                            }
                        }
                    }
                    else if (assignOff && (byte)ConfigType == (byte)FlipFlopPortTypes.AStabMul)
                    {
                        if (OffTime.Value.HasValueGT0)
                        {
                            double offElapsed = TimeSpanExt.GetTotalSeconds(ctime.Subtract(eTimeOffStart));
                            assignOff = offElapsed <= OffTime.Value.Value;
                            if (!assignOff)
                            {
                                eTimeOffStart = DateTime.MinValue;
                                // A new on phase needs both OnTime and SetVal above zero.
                                // Otherwise both phase starts end up cleared and Current keeps its
                                // off value.
                                if (OnTime.Value.HasValueGT0 && SetVal.Value.HasValueGT0)
                                {
                                    assignInput = true;
                                    eTimeOnStart = ctime;
                                    TimerRestart(eTimeOnStart.AddSeconds(OnTime.Value.Value).Ticks);
                                }
                            }
                            else
                            {
                                TimerRestart(eTimeOffStart.AddSeconds(OffTime.Value.Value).Ticks);
                            }
                        }
                    }

                    // delayed assignment
                    if (assignInput)
                    {
                        Current.Value = Input.Value;
                    }
                    // If both flags are set, the off value is written last and wins.
                    if (assignOff)
                    {
                        if (InputOff.Value.HasValue)
                        {
                            Current.Value = InputOff.Value;
                        }
                        else
                        {
                            Current.Value = Current.Min;
                        }
                    }
                }
                else if (FunctionBlock.Schema.IsStarting)
                {
                    Current.Value = NullReasons.NoValue;
                }
                else
                {
                    // Schema stopping, Delay elapsed
                    Current.Value = Input.Value.Value;
                }
                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this, "Current: " + Current.Value);
                }
            }
            catch (Exception exj)
            {
                // Exceptions from the callback are reported and not rethrown; finally still
                // releases the lock.
                MsgMfc.SendExceptionMessage(this, "TimerDelayValue_Elapsed()", exj);
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        /// <summary>
        /// Nothing happens without FreigabeEuI or with SetVal null. An early return inside try
        /// skips the trace but still releases the lock in finally.
        /// </summary>
        public override void ComputeResult()
        {
            if (!FreigabeEuI || !SetVal.Value.HasValue)
            {
                return;
            }

            MonitorExt.Enter2(LockObject, this);
            try
            {
                switch (ConfigType)
                {
                    case (byte)FlipFlopPortTypes.RS:
                        // RS, traced: SetVal 1 with Reset 1, or both 0, keeps Current. SetVal 0
                        // with Reset 1 gives Current.Min. SetVal 1 with Reset 0 or null gives
                        // Current.Max. SetVal 0 with Reset null changes nothing.
                        if (Reset.Value.HasValue && SetVal.Value == Reset.Value)
                        {   // RS(S&R) - Q unchanged
                            return;
                        }
                        else if (SetVal.Value == SetVal.Min)
                        {
                            if (Reset.Value.HasValue && Reset.Value != Reset.Min)
                            {
                                Current.Value = Current.Min;
                            }
                        }
                        else if (SetVal.Value != SetVal.Min)
                        {
                            Current.Value = Current.Max;
                        }
                        break;
                    case (byte)FlipFlopPortTypes.DLatch:
                        // Same decision as RS, but set copies Input and reset copies InputOff,
                        // falling back to Current.Min when InputOff has no value.
                        if (Reset.Value.HasValue && SetVal.Value == Reset.Value)
                        {   // DLatch(Set&Reset) - Q unchanged
                            return;
                        }
                        else if (SetVal.Value == SetVal.Min)
                        {
                            if (Reset.Value.HasValue && Reset.Value != Reset.Min)
                            {
                                if (InputOff.Value.HasValue)
                                {
                                    // DLatchSet&Reset
                                    Current.Value = InputOff.Value;
                                }
                                else
                                {
                                    Current.Value = Current.Min;
                                }
                            }
                        }
                        else if (SetVal.Value != SetVal.Min)
                        {
                            Current.Value = Input.Value;
                        }
                        break;
                    case (byte)FlipFlopPortTypes.Monoflop:
                    case (byte)FlipFlopPortTypes.AStabMul:
                        // Every call with SetVal above Min, not only a rising edge, copies Input
                        // and opens a new on phase from now, ending any off phase. If a timer with
                        // an earlier deadline is pending, TimerRestart keeps it, and that callback
                        // rechecks the elapsed time and rearms for the new deadline.
                        if (SetVal.Value != SetVal.Min)
                        {
                            Current.Value = Input.Value;
                            // set delay to On
                            eTimeOnStart = DateTime.Now;
                            eTimeOffStart = DateTime.MinValue;
                            if (OnTime.Value.HasValue)
                            {
                                TimerRestart(eTimeOnStart.AddSeconds(OnTime.Value.Value).Ticks);
                            }
                        }
                        break;
                    default:
                        return;
                }

                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this, "Current: " + Current.Value + ", SetVal: " + SetVal.Value + ", Reset:" + Reset.Value + ", Local:");
                }
            }
            catch (Exception exj)
            {
                MsgMfc.SendCRException(this, exj);
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        /// <summary>
        /// Stops only a running timer, so the trace line appears only when a phase deadline was
        /// actually pending.
        /// </summary>
        private void TimerStop()
        {
            if (timerDelay.IsRunning)
            {
                timerDelay.Stop();
                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this, "Stop DelayTimer");
                }
            }
        }

        /// <summary>
        /// Keeps a pending timer whose deadline is not later than the requested one. Example:
        /// pending at tick 100, a request for 150 keeps 100, while a request for 80 starts the
        /// timer at 80. The callback rechecks the elapsed time, so an early firing only leads to a
        /// rearm.
        /// </summary>
        private void TimerRestart(long ticks)
        {
            if (timerDelay.IsRunning && timerDelay.StartTicks <= ticks)
            {
                // timer is already started with earlier start time so processing continue
                return;
            }

            timerDelay.Start(ticks);
        }

        #region ISerialize Members

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(SerializerVersion);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // ReadByte returns -1 at end of stream, which the cast turns into 255, and the default
            // case then rejects it with NotSupportedException.
            byte serializerVersion = (byte)stream.ReadByte();
            switch (serializerVersion)
            {
                case 1:
                    base.DeSerialize(serializer, stream);
                    break;
                default:
                    throw new NotSupportedException("DeSerialize FlipFlopPortMfc wrong SerializerVersion: " + serializerVersion.ToString());
            }
        }

        #endregion ISerialize Members
    }
}
