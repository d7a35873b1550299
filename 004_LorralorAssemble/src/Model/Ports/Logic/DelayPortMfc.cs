/*
 * Holds each value that arrives on Input for DelayTime seconds, then publishes it on Current. Min,
 * Max, Avg, Count and, on newer schemas, Quality describe the values still waiting. SchemaStarted
 * and ConnectorValueChanged pass Input to ProcessInput. ProcessInput builds a DelayValue with its
 * release time, queues it and schedules one reusable timed command for the head entry. When that
 * command fires, RequestNextDelayValue takes every due entry off the queue, outputs the newest one
 * and schedules again. Disabling the port, stopping the schema or changing the configuration
 * empties the queue and resets the outputs.
 */
using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    public class DelayPortMfc : LogicPortBaseMfc, ISerializeMfc, IDisposable
    {
        /// <summary>
        /// These byte values are the ConIDs given to the PortConnector constructors below, for
        /// example Input 11, Quality 17 and MitNull 18.
        /// </summary>
        public enum Connectors : byte
        {
            Current = 1,
            Freigabe = 2,
            Input = 11,
            DelayTime = 12,
            Count = 13,
            Min = 14,
            Max = 15,
            Avg = 16,
            Quality = 17,
            MitNull = 18
        }

        /// <summary>
        /// Tick time of the previous input. ProcessInput reads it to compute secondsSinceLastInput
        /// before passing it by reference into the next DelayValue.
        /// </summary>
        private long lastInputTicks = DateTime.Now.Ticks;

        private DelayValueQueue delayQueue;

        /// <summary>
        /// 100000000 ticks is ten seconds. The code adds it to the command's StartTicks when
        /// scheduling, and nextRequestTicks is only ever tested for being above zero, so the sum
        /// works as a positive "pending" marker.
        /// </summary>
        private long requestOffsetTicks = 100000000;

        public PortConnector Input;

        public PortConnector DelayTime;

        public PortConnector Count;

        public PortConnector Min;

        public PortConnector Max;

        public PortConnector Avg;

        public PortConnector Quality;

        public PortConnector MitNull;

        /// <summary>
        /// Release time of the latest accepted input. A new value due no later than this drops
        /// entries from the queue tail, so release times rise from head to tail.
        /// </summary>
        private long deleteAllBeforeTicks;

        /// <summary>
        /// Gap between the two most recent inputs; ComputeDampedAvg turns it into the damping
        /// weight.
        /// </summary>
        private double secondsSinceLastInput;

        private TimedCommandItem nextRequestCommand;

        /// <summary>
        /// Above zero while nextRequestCommand waits in the schema's command queue.
        /// ClearNextRequest and RequestNextDelayValue set it back to zero.
        /// </summary>
        private long nextRequestTicks;

        private byte serializerVersion = 1;

        /// <summary>
        /// Quality and MitNull exist only when the schema version is above 10. On older schemas
        /// they stay null, so every later use of them checks for null first.
        /// </summary>
        public DelayPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Delay)
        {
            ConfigChanged += OnConfigChanged;
            delayQueue = new DelayValueQueue(this);
            Current = new PortConnector(this, 1, isInput: false, isOutput: true, PortConnectorValueTypes.Number);
            Current.CanChangeLimits = false;
            Current.IsImportantForLogic = true;
            Count = new PortConnector(this, 13, isInput: false, isOutput: true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0.0, 2147483647.0));
            Count.CanChangeLimits = false;
            Count.Value = 0.0;
            Min = new PortConnector(this, 14, isInput: false, isOutput: true, PortConnectorValueTypes.Number);
            Min.CanChangeLimits = false;
            Max = new PortConnector(this, 15, isInput: false, isOutput: true, PortConnectorValueTypes.Number);
            Max.CanChangeLimits = false;
            Avg = new PortConnector(this, 16, isInput: false, isOutput: true, PortConnectorValueTypes.Number);
            Avg.CanChangeLimits = false;
            Input = new PortConnector(this, 11, isInput: true, isOutput: false, PortConnectorValueTypes.Number);
            Input.AlternateValueTypes = new PortConnectorValueTypes[2]
            {
                PortConnectorValueTypes.Number,
                PortConnectorValueTypes.Boolean
            };
            // Whenever Input switches between Number and Boolean, Current takes the same type,
            // without a limit check.
            Input.ValueTypeChanged += OnInputValueTypeChanged;
            DelayTime = new PortConnector(this, 12, isInput: false, isOutput: false, new PortConnectorValues(PortConnectorValueTypes.Number, 1, 1.0, 2147483647.0));
            DelayTime.Send2Flash = true;
            DelayTime.AlternateValueTypes = new PortConnectorValueTypes[1]
            {
                PortConnectorValueTypes.Number
            };
            if (FunctionBlock.Schema.VersionNumber > 10)
            {
                CreateQualityConnector();
                CreateMitNullConnector();
            }
            ConnectorList.Add(Current);
            ConnectorList.Add(Input);
            ConnectorList.Add(DelayTime);
            ConnectorList.Add(Min);
            ConnectorList.Add(Max);
            ConnectorList.Add(Avg);
            ConnectorList.Add(Count);
            if (FunctionBlock.Schema.VersionNumber > 10)
            {
                ConnectorList.Add(Quality);
                ConnectorList.Add(MitNull);
            }
            // The constructor creates one command object, and every scheduled release reuses it,
            // so a cancel in ClearNextRequest always hits the pending request.
            nextRequestCommand = new TimedCommandItem(DateTime.Now, RequestNextDelayValue, null);
            nextRequestCommand.Name = "DelayPortBase.RequestNextDelayValue";
        }

        public override void SchemaStarted()
        {
            base.SchemaStarted();
            // Queues the value Input already holds at start, because ProcessInput ignores input
            // while the schema is not running.
            ProcessInput(Input);
        }

        public override void SchemaStopping()
        {
            base.SchemaStopping();
            // Cancels the pending release first, so no command stays queued for entries that are
            // about to be discarded.
            ClearNextRequest();
            ResetDelayValues();
        }

        private void CreateQualityConnector()
        {
            Quality = new PortConnector(this, 17, isInput: false, isOutput: true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0.0, 100.0));
            Quality.CanChangeLimits = false;
            Quality.Value = 0.0;
        }

        private void CreateMitNullConnector()
        {
            MitNull = new PortConnector(this, 18, isInput: false, isOutput: false, PortConnectorValueTypes.Boolean);
            MitNull.Value = 0.0;
        }

        /// <summary>
        /// Event handlers come off before the connectors are disposed. The queue is disposed last,
        /// after the base port.
        /// </summary>
        public override void Dispose()
        {
            Input.ValueTypeChanged -= OnInputValueTypeChanged;
            ConfigChanged -= OnConfigChanged;
            DisposeConnector(ref Input);
            DisposeConnector(ref DelayTime);
            DisposeConnector(ref Count);
            DisposeConnector(ref Min);
            DisposeConnector(ref Max);
            DisposeConnector(ref Avg);
            DisposeConnector(ref Quality);
            DisposeConnector(ref MitNull);
            base.Dispose();
            delayQueue.Dispose();
        }

        private void ClearNextRequest()
        {
            // Only cancels when a request is marked pending, so calling this again does nothing.
            if (nextRequestTicks > 0)
            {
                FunctionBlock.Schema.CommandQueue.Cancel(nextRequestCommand);
                nextRequestTicks = 0L;
                if (base.Trace)
                {
                    MsgMfc.SendTraceMessage(this, "Clearing Next Request");
                }
            }
        }

        public override void ResetValues(bool complete)
        {
            base.ResetValues(complete);
            ResetDelayValues();
        }

        /// <summary>
        /// Quality is skipped when the schema predates it.
        /// </summary>
        private void ResetDelayValues()
        {
            delayQueue.Reset();
            Count.Value = 0.0;
            if (Quality != null)
            {
                Quality.Value = 0.0;
            }
            Min.Value = NullReasons.NoValue;
            Max.Value = NullReasons.NoValue;
            Avg.Value = NullReasons.NoValue;
            Current.Value = NullReasons.NoValue;
        }

        public override void OnFreigabeChanged()
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                // Enabling refreshes Count and Quality from what is already queued and schedules a
                // release for the head entry. Disabling throws away everything queued.
                if (base.FreigabeEuI)
                {
                    ScheduleNextRequest();
                    Count.Value = delayQueue.Count;
                    if (Quality != null)
                    {
                        Quality.Value = delayQueue.Quality;
                    }
                }
                else
                {
                    ResetDelayValues();
                }
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        public override void SinkConnectionListChanged(PortConnector connector)
        {
            base.SinkConnectionListChanged(connector);
            // Only the first connection to Input made outside schema loading copies Input's type
            // and limits onto the outputs. An output whose SourceConnectionsCount is above zero
            // keeps its own settings.
            if (!FunctionBlock.Schema.IsLoading && connector == Input && Input.SinkConnectionsCount == 1)
            {
                if (Min.SourceConnectionsCount == 0)
                {
                    Min.SetValueTypeAndLimitsLike(Input);
                }
                if (Max.SourceConnectionsCount == 0)
                {
                    Max.SetValueTypeAndLimitsLike(Input);
                }
                if (Avg.SourceConnectionsCount == 0)
                {
                    Avg.SetValueTypeAndLimitsLike(Input);
                }
                if (Current.SourceConnectionsCount == 0)
                {
                    Current.SetValueTypeAndLimitsLike(Input);
                }
            }
        }

        /// <summary>
        /// Keeps at most one release pending, timed for the queue head. A pending request stays if
        /// it starts no later than the head's TicksOut, because the handler releases everything due
        /// and then reschedules. Example: a request pending at tick 500 with the head due at 600 is
        /// kept. If the head is due at 400 instead, the request is cancelled and enqueued again at
        /// 400.
        /// </summary>
        private void ScheduleNextRequest()
        {
            if (nextRequestTicks > 0)
            {
                if (delayQueue.Count != 0 && nextRequestCommand.StartTicks <= delayQueue.Peek().TicksOut)
                {
                    return;
                }
                ClearNextRequest();
            }
            if (delayQueue.Count > 0)
            {
                nextRequestCommand.Trace = base.Trace;
                nextRequestTicks = requestOffsetTicks + nextRequestCommand.StartTicks;
                FunctionBlock.Schema.CommandQueue.EnqueueTicks(nextRequestCommand, delayQueue.Peek().TicksOut);
            }
        }

        private void OnConfigChanged(object sender)
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                ResetDelayValues();
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        public override void ConnectorValueChanged(PortConnector connector)
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                base.ConnectorValueChanged(connector);
                // Input is processed only while the port is enabled. DelayTime changes apply
                // either way, so the delay length stays current even while disabled.
                if (base.FreigabeEuI && connector == Input)
                {
                    ProcessInput(connector);
                }
                else if (connector == DelayTime)
                {
                    UpdateDelayTicks(connector);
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

        private void OnInputValueTypeChanged(object sender)
        {
            Current.SetValueTypeAndLimitsLike(Input, checkLimits: false);
        }

        private void ProcessInput(object sender)
        {
            try
            {
                if (!FunctionBlock.Schema.IsRunning)
                {
                    return;
                }
                // A value with no content is queued only when MitNull is above zero. Otherwise
                // such inputs leave the queue untouched.
                if (Input.Value.HasValue || (MitNull != null && MitNull.Value.HasValueGT0))
                {
                    // Measured before the DelayValue is built, because the constructor receives
                    // lastInputTicks by reference.
                    secondsSinceLastInput = new TimeSpan(DateTime.Now.Ticks - lastInputTicks).TotalSeconds;
                    DelayValue delayValue = new DelayValue(Input.Value, delayQueue.DelayTicks, ref lastInputTicks, Input.LastModifiedTicks);
                    // A shorter DelayTime can make the new value due no later than the last
                    // accepted one. In that case tail entries are removed one at a time, each
                    // removal updating the limit from RemoveLast. Example: if the tail is due at
                    // tick 900 and the new value at 700, that tail entry goes first.
                    while (delayValue.TicksOut <= deleteAllBeforeTicks)
                    {
                        if (base.Trace)
                        {
                            LogMfc.Debug("Removing Last Entry - deleteAllBefore = " + deleteAllBeforeTicks + " , outTime = " + delayValue.TicksOut);
                        }
                        deleteAllBeforeTicks = delayQueue.RemoveLast();
                    }
                    deleteAllBeforeTicks = delayValue.TicksOut;
                    // If the release time is still ahead, the value is queued, a release is
                    // scheduled and the statistics are read from the head. Otherwise the delay has
                    // already passed, for example with the one-tick delay used when DelayTime has
                    // no value. Then the value goes straight to Current, and Min, Max and Avg all
                    // equal it.
                    if (DateTime.Now.Ticks < deleteAllBeforeTicks)
                    {
                        delayQueue.Enqueue(delayValue);
                        ScheduleNextRequest();
                        UpdateOutputs(delayQueue.Peek(), newEnqueue: true);
                    }
                    else
                    {
                        Current.Value = delayValue.Value;
                        Count.Value = delayQueue.Count;
                        if (Quality != null)
                        {
                            Quality.Value = delayQueue.Quality;
                        }
                        Min.Value = delayValue.Value;
                        Max.Value = delayValue.Value;
                        Avg.Value = delayValue.Value;
                        if (base.Trace)
                        {
                            MsgMfc.SendTraceMessage(this, "Delay - Direct: Current = " + Current.Value + ", Min = " + Min.Value + ", Max = " + Max.Value + ", Avg = " + Avg.Value + ", Count = " + Count.Value);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                MsgMfc.SendMessage(this, SystemMessageId.PortComputeValueFailed, exc, true);
            }
        }

        /// <summary>
        /// When DelayTime has no value, the delay falls back to one tick, so inputs are released
        /// almost at once.
        /// </summary>
        private void UpdateDelayTicks(object sender)
        {
            if (DelayTime.Value.HasValue)
            {
                // DelayTime is in seconds, so 2.7 seconds gives 27000000 ticks.
                delayQueue.DelayTicks = (long)(DelayTime.Value.Value * 10000000L);
            }
            else
            {
                delayQueue.DelayTicks = 1L;
            }
        }

        /// <summary>
        /// Returns false without touching Avg while disabled. ConfigType 0 takes the plain queue
        /// average and 1 the damped one. Any other ConfigType leaves NoValue, which is then written
        /// to Avg. A NaN result is skipped, so Avg keeps its last value.
        /// </summary>
        public override bool GetPortValue()
        {
            if (!base.FreigabeEuI)
            {
                return false;
            }
            DoubleN doubleN = NullReasons.NoValue;
            if (ConfigType == 0)
            {
                doubleN = delayQueue.ComputeAvg(Current.DecimalPlaces);
            }
            else if (ConfigType == 1)
            {
                doubleN = ComputeDampedAvg(Current.DecimalPlaces);
            }
            if (!doubleN.HasValue || !double.IsNaN(doubleN.Value))
            {
                Avg.Value = doubleN;
            }
            return true;
        }

        /// <summary>
        /// The weight is the share of DelayTime that has passed since the last input, capped at 1.
        /// Example: 3 s after the last input with a DelayTime of 10 gives 0.3, while 15 s gives
        /// 1.5, which is clamped to 1. A zero or negative gap also gives 1. Without a DelayTime
        /// value, the plain average is returned.
        /// </summary>
        private DoubleN ComputeDampedAvg(byte decimalPlaces)
        {
            if (DelayTime.Value.HasValue)
            {
                double num;
                if (secondsSinceLastInput > 0.0)
                {
                    num = secondsSinceLastInput / DelayTime.Value.Value;
                }
                else
                {
                    num = 1.0;
                }
                if (num > 1.0)
                {
                    num = 1.0;
                }
                return delayQueue.ComputeAvgDamp(decimalPlaces, num, Avg.Value);
            }
            return delayQueue.ComputeAvg(decimalPlaces);
        }

        /// <summary>
        /// Handler for the timed command. It clears the pending marker first because this request
        /// has now fired, which lets ScheduleNextRequest queue a new one. It returns OK without
        /// rescheduling when the port is disabled or the queue is empty.
        /// </summary>
        private ResultInfo RequestNextDelayValue(object sender)
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                nextRequestTicks = 0L;
                ResultInfo rInfo = ResultInfo.OK;
                if (!base.FreigabeEuI)
                {
                    return rInfo;
                }
                if (delayQueue.Count < 1)
                {
                    return rInfo;
                }
                DateTime now = DateTime.Now;
                DelayValue delayValue = delayQueue.Peek();
                DelayValue delayValue2 = null;
                // Takes off every entry whose release time has passed. Only the newest of them
                // reaches Current, so several entries due at once produce one output change. If
                // the queue runs empty, delayValue still holds the entry peeked last.
                while (delayValue.TicksOut <= now.Ticks)
                {
                    delayValue2 = delayQueue.Dequeue();
                    if (delayQueue.Count <= 0)
                    {
                        break;
                    }
                    delayValue = delayQueue.Peek();
                }
                if (delayValue2 != null)
                {
                    Current.Value = delayValue2.Value;
                    UpdateOutputs(delayValue, newEnqueue: false);
                }
                ScheduleNextRequest();
                return rInfo;
            }
            catch (Exception exc)
            {
                MsgMfc.SendMessage(this, SystemMessageId.PortComputeValueFailed, exc, true);
                return new ResultInfo(exc);
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        /// <summary>
        /// Min and Max come from the head entry's own Min and Max fields. ConfigType 0 recomputes
        /// the average on both the enqueue and the release path. With ConfigType 1 the damped
        /// average is computed only for a new enqueue; on release doubleN stays NoValue, and Avg is
        /// set to NoValue. This method averages with Input's decimal places, whereas GetPortValue
        /// uses Current's.
        /// </summary>
        private void UpdateOutputs(DelayValue peekValue, bool newEnqueue)
        {
            if (peekValue == null)
            {
                return;
            }
            Min.Value = peekValue.Min;
            Max.Value = peekValue.Max;
            DoubleN doubleN = NullReasons.NoValue;
            if (ConfigType == 0)
            {
                doubleN = delayQueue.ComputeAvg(Input.DecimalPlaces);
            }
            else if (ConfigType == 1 && newEnqueue)
            {
                doubleN = ComputeDampedAvg(Input.DecimalPlaces);
            }
            if (!doubleN.HasValue || !double.IsNaN(doubleN.Value))
            {
                Avg.Value = doubleN;
            }
            Count.Value = delayQueue.Count;
            if (Quality != null)
            {
                Quality.Value = delayQueue.Quality;
            }
            if (base.Trace)
            {
                MsgMfc.SendTraceMessage(this, "Delay - Next: Current = " + Current.Value + ", Min = " + Min.Value + ", Max = " + Max.Value + ", Avg = " + Avg.Value + ", Count = " + Count.Value);
            }
        }

        /// <summary>
        /// V200 and V300 remove Quality and MitNull. V400 and every other version recreate and
        /// register them if they are missing, as the constructor does for schemas above version 10.
        /// </summary>
        public override void SetSerializeCompatiblity(SerializeVersion version)
        {
            base.SetSerializeCompatiblity(version);
            switch (version)
            {
                case SerializeVersion.V400:
                    {
                        if (Quality == null)
                        {
                            CreateQualityConnector();
                            ConnectorList.Add(Quality);
                        }
                        if (MitNull == null)
                        {
                            CreateMitNullConnector();
                            ConnectorList.Add(MitNull);
                        }
                        break;
                    }
                case SerializeVersion.V200:
                case SerializeVersion.V300:
                    {
                        RemoveNewFeatureConnector(ref Quality);
                        RemoveNewFeatureConnector(ref MitNull);
                        break;
                    }
                default:
                    {
                        if (Quality == null)
                        {
                            CreateQualityConnector();
                            ConnectorList.Add(Quality);
                        }
                        if (MitNull == null)
                        {
                            CreateMitNullConnector();
                            ConnectorList.Add(MitNull);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// A version byte comes before the base data; DeSerialize accepts only version 1.
        /// </summary>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(serializerVersion);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // ReadByte returns -1 at the end of the stream. Cast to byte that becomes 255, which
            // ends in the NotSupportedException.
            byte b = (byte)stream.ReadByte();
            if (b == 1)
            {
                base.DeSerialize(serializer, stream);
                return;
            }
            throw new NotSupportedException("Unrecognized Serializer Version Code: " + b);
        }
    }
}
