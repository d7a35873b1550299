/*
 * Turns weighted impulses into a running total on Summary and a per-minute rate on Current over a
 * sliding window of DeltaTime seconds. Each accepted impulse becomes an amount that is added to
 * Summary and enqueued in valueQueue as a TimedValue, whose value and DeltaTicks feed windowSum
 * and queuedTicks. ComputeCurrent, run after each impulse and from GetPortValue, drops expired
 * entries from the queue and those sums, then scales windowSum to a per-minute value. A Reset
 * raised to its Max clears the total once, until the next computation lowers Reset to Min.
 */
using System;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic;

public class SummaryPortMfc : LogicPortBaseMfc, ITimedGetValue, ISerializeMfc, IDisposable
{
    public enum Connectors : byte
    {
        Current = 1, Freigabe = 2, Impulse = 11, Faktor = 12, DeltaTime = 13, Summary = 14, ImpulsValue = 15, Reset = 19
    }
    public enum SummaryPortTypes : byte
    {
        /// <summary>
        /// ImpulseTotal treats Impulse as a counter reading whose increase is counted; ImpulseDelta
        /// treats each Impulse value as the increment itself.
        /// </summary>
        ImpulseTotal = 0, ImpulseDelta = 1
    }

    private Lorralor.Assemble.Model.Common.TimedValueQueue valueQueue;
    public Lorralor.Assemble.Model.Connect.PortConnector Impulse;
    public Lorralor.Assemble.Model.Connect.PortConnector Faktor;
    public Lorralor.Assemble.Model.Connect.PortConnector DeltaTime;
    public Lorralor.Assemble.Model.Connect.PortConnector Summary;
    public Lorralor.Assemble.Model.Connect.PortConnector ImpulsValue;
    public Lorralor.Assemble.Model.Connect.PortConnector Reset;
    /// <summary>
    /// Window length in ticks of 100 ns, derived from DeltaTime in OnDeltaTimeChanged; 0 when
    /// DeltaTime has no value.
    /// </summary>
    private long windowTicks;
    /// <summary>
    /// windowSum and queuedTicks total the Value and DeltaTicks of the entries still in valueQueue;
    /// each enqueue adds to them and each dequeue in ComputeCurrent subtracts, so they must change
    /// only together with the queue.
    /// </summary>
    private double windowSum;
    private long queuedTicks;
    private long lastImpulseTicks;
    /// <summary>
    /// Time of the last window reset; until windowTicks have passed since then, Current reports
    /// RunUp instead of a rate.
    /// </summary>
    private long startTicks;
    /// <summary>
    /// Previous Impulse reading, the base for increments in ImpulseTotal mode.
    /// </summary>
    private Lorralor.Assemble.Model.Common.DoubleN lastImpulse;
    /// <summary>
    /// Set when a Reset request has been acted on; blocks further resets until ComputeCurrent
    /// returns Reset to its Min.
    /// </summary>
    private bool resetPending;
    private bool isDeltaMode;
    private byte serializeVersion = 1;
    public SummaryPortMfc(Lorralor.Assemble.Model.Connect.FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Summary)
    {
        valueQueue = new Lorralor.Assemble.Model.Common.TimedValueQueue(this);
        Current = new Lorralor.Assemble.Model.Connect.PortConnector(this, 1, false, true, new Lorralor.Assemble.Model.Connect.PortConnectorValues(Lorralor.Assemble.Model.Connect.PortConnectorValueTypes.Number, 3, 0, Int32.MaxValue));
        Current.CanChangeLimits = false;
        Summary = new Lorralor.Assemble.Model.Connect.PortConnector(this, 14, false, true, new Lorralor.Assemble.Model.Connect.PortConnectorValues(Lorralor.Assemble.Model.Connect.PortConnectorValueTypes.Number, 3, 0, Int32.MaxValue));
        Summary.CanChangeLimits = false;
        Summary.Send2Flash = true;
        Faktor = new Lorralor.Assemble.Model.Connect.PortConnector(this, 12, false, false, new Lorralor.Assemble.Model.Connect.PortConnectorValues(Lorralor.Assemble.Model.Connect.PortConnectorValueTypes.Number, 3, 0, Int32.MaxValue));
        Faktor.CanChangeLimits = false;
        // Faktor and ImpulsValue start at 1, so an impulse counts at its raw size until they are
        // configured; DeltaTime starts at 60 seconds.
        Faktor.Value = 1.0d;
        Faktor.Send2Flash = true;
        ImpulsValue = new Lorralor.Assemble.Model.Connect.PortConnector(this, 15, true, false, new Lorralor.Assemble.Model.Connect.PortConnectorValues(Lorralor.Assemble.Model.Connect.PortConnectorValueTypes.Number, 3, 0, Int32.MaxValue));
        ImpulsValue.CanChangeLimits = false;
        ImpulsValue.Value = 1.0d;
        Impulse = new Lorralor.Assemble.Model.Connect.PortConnector(this, 11, true, false, new Lorralor.Assemble.Model.Connect.PortConnectorValues(Lorralor.Assemble.Model.Connect.PortConnectorValueTypes.Number, 3, 0, Int32.MaxValue));
        Impulse.AlternateValueTypes = new Lorralor.Assemble.Model.Connect.PortConnectorValueTypes[] { Lorralor.Assemble.Model.Connect.PortConnectorValueTypes.Number };
        DeltaTime = new Lorralor.Assemble.Model.Connect.PortConnector(this, 13, false, false, new Lorralor.Assemble.Model.Connect.PortConnectorValues(Lorralor.Assemble.Model.Connect.PortConnectorValueTypes.Number, 3, 1, Int32.MaxValue));
        DeltaTime.AlternateValueTypes = new Lorralor.Assemble.Model.Connect.PortConnectorValueTypes[] { Lorralor.Assemble.Model.Connect.PortConnectorValueTypes.Number };
        DeltaTime.Value = 60.0d;
        DeltaTime.Send2Flash = true;
        Reset = new Lorralor.Assemble.Model.Connect.PortConnector(this, 19, false, false, Lorralor.Assemble.Model.Connect.PortConnectorValueTypes.Integer);
        Reset.CanChangeLimits = false;
        Reset.Value = Reset.Min;
        ConnectorList.Add(Impulse);
        ConnectorList.Add(Faktor);
        ConnectorList.Add(ImpulsValue);
        ConnectorList.Add(DeltaTime);
        ConnectorList.Add(Current);
        ConnectorList.Add(Summary);
        ConnectorList.Add(Reset);
        ConfigChanged += OnConfigChanged;
        if (FunctionBlock.Schema.VersionNumber > 24)
        {
            CanChangeConfig = true;
        }
    }
    private void OnConfigChanged(object c)
    {
        // ConfigType values other than 0 and 1 leave isDeltaMode as it was.
        switch ((SummaryPortTypes)ConfigType)
        {
            case SummaryPortTypes.ImpulseTotal:
                isDeltaMode = false;
                break;
            case SummaryPortTypes.ImpulseDelta:
                isDeltaMode = true;
                break;
        }
    }
    public override void SchemaStarted()
    {
        base.SchemaStarted();
        // Starting or stopping the schema restarts the window and the run-up period but leaves the
        // Summary total unchanged.
        ResetWindow();
    }
    public override void SchemaStopping()
    {
        base.SchemaStopping();
        ResetWindow();
    }
    public override void Dispose()
    {
        DisposeConnector(ref Impulse);
        DisposeConnector(ref Faktor);
        DisposeConnector(ref DeltaTime);
        DisposeConnector(ref Summary);
        DisposeConnector(ref ImpulsValue);
        DisposeConnector(ref Reset);
        base.Dispose();
    }
    public override void ResetValues(bool complete)
    {
        if (complete)
        {
            // A complete reset also clears Summary; the partial branch below sets dynamic
            // connectors to RunReset but leaves the queue, the window sums and Summary alone.
            base.ResetValues(complete);
            ResetSummary();
        }
        else
        {
            if (Trace)
            {
                Lorralor.Assemble.Model.Communication.MsgMfc.SendMessage(this, Lorralor.Assemble.Model.Common.SystemMessageId.ResetOutput);
            }
            if (FreigabeExt)
            {
                for (int i = 0; i < ConnectorList.Count; i++)
                {
                    Lorralor.Assemble.Model.Connect.PortConnectorEntry e = ConnectorList.Get(i);
                    if (e.Connector.IsDynamicValue && e.Connector.ConID != 14)
                    {
                        e.Connector.Value = Lorralor.Assemble.Model.Common.NullReasons.RunReset;
                    }//else in Summary die werte erhalten
                }
            }
        }
    }

    private void ResetSummary()
    {
        Summary.Value = Lorralor.Assemble.Model.Common.NullReasons.RunReset;
        ResetWindow();
    }
    private void ResetWindow()
    {
        valueQueue.Reset();
        Current.Value = Lorralor.Assemble.Model.Common.NullReasons.RunReset;
        windowSum = 0d;
        queuedTicks = 0L;
        startTicks = DateTime.Now.Ticks;
    }
    public override void OnFreigabeChanged()
    {
        Lorralor.Assemble.Model.Compatibility.MonitorExt.Enter2(LockObject, this);
        try
        {
            // Disabling the port empties the window and restarts the run-up clock from that
            // moment.
            if (!FreigabeEuI)
            {
                ResetWindow();
            }
        }
        finally
        {
            Monitor.Exit(LockObject);
        }
    }
    public override void ConnectorValueChanged(Lorralor.Assemble.Model.Connect.PortConnector connector)
    {
        Lorralor.Assemble.Model.Compatibility.MonitorExt.Enter2(LockObject, this);
        try
        {
            base.ConnectorValueChanged(connector);
            if ((object)connector == Impulse)
            {
                OnImpulseChanged(connector);
            }
            else if ((object)connector == DeltaTime)
            {
                OnDeltaTimeChanged(connector);
            }
            else if ((connector == Reset) && (!resetPending) && (connector.Value == connector.Max))
            {
                ResetSummary();
                resetPending = true;
            }
        }
        catch (Exception exc)
        {
            Lorralor.Assemble.Model.Communication.MsgMfc.SendCVCException(connector, exc);
        }
        finally
        {
            Monitor.Exit(LockObject);
        }
    }
    private void OnImpulseChanged(object c)
    {
        if (Impulse.Value.HasValue)
        {
            if (FreigabeEuI)
            {
                // In ImpulseTotal mode the first reading only sets lastImpulse, and a reading
                // equal to or below the previous one adds nothing; both fall through to the
                // rebasing code at the end.
                if (isDeltaMode || ((lastImpulse.HasValue) && (Impulse.Value.Value > lastImpulse.Value)))
                {
                    if (Faktor.Value.HasValue)
                    {
                        if (ImpulsValue.Value.HasValue)
                        {
                            double impulsValue;
                            if (isDeltaMode)
                            {
                                impulsValue = Impulse.Value.Value;
                            }
                            else
                            {
                                impulsValue = Impulse.Value.Value - lastImpulse.Value;
                            }
                            // Example: in ImpulseTotal mode with lastImpulse 100, a new reading
                            // 103, ImpulsValue 1 and Faktor 2.5, the amount is 3 * 1 * 2.5 = 7.5.
                            double aqtValue = ImpulsValue.Value.Value * Faktor.Value.Value * impulsValue;
                            lastImpulse = Impulse.Value;
                            // The TimedValue is built from the current window length and
                            // lastImpulseTicks by reference; its DeltaTicks and TicksOut drive the
                            // window bookkeeping.
                            Lorralor.Assemble.Model.Common.TimedValue tv = new Lorralor.Assemble.Model.Common.TimedValue(aqtValue, windowTicks, ref lastImpulseTicks);
                            valueQueue.Enqueue(tv);
                            Summary.Value = Summary.Value + aqtValue;
                            // windowSum adds the value stored in the TimedValue, which is what
                            // ComputeCurrent subtracts when the entry expires.
                            windowSum += tv.Value.Value;
                            queuedTicks += tv.DeltaTicks;
                            ComputeCurrent();
                            return;
                        }
                    }
                }
            }
            // Any rejected reading, including a counter that went backwards, becomes the new base
            // and resets the impulse time, so the next increase is measured from here.
            lastImpulseTicks = DateTime.Now.Ticks;
            lastImpulse = Impulse.Value;
        }
    }
    private void OnDeltaTimeChanged(object c)
    {
        if (DeltaTime.Value.HasValue)
        {
            // Ticks are 100 ns, so seconds times 10,000,000; the default 60 seconds gives
            // 600,000,000 ticks.
            windowTicks = (long)((double)DeltaTime.Value * 10000000L);
        }
        else
        {
            windowTicks = 0L;
        }
    }
    public override bool GetPortValue()
    {
        try
        {
            if (!FreigabeEuI)
            {
                return false;
            }
            ComputeCurrent();
            return true;
        }
        catch (Exception e)
        {
            // Failures are reported and turned into a false result instead of being thrown to the
            // caller.
            Lorralor.Assemble.Model.Communication.MsgMfc.SendMessage(this, Lorralor.Assemble.Model.Common.SystemMessageId.PortComputeValueFailed, e, true);
            return false;
        }
    }
    private void ComputeCurrent()
    {
        Lorralor.Assemble.Model.Compatibility.MonitorExt.Enter2(LockObject, this);
        try
        {
            // Returning Reset to its Min completes the reset handshake begun in
            // ConnectorValueChanged and allows the next reset request.
            if (resetPending)
            {
                resetPending = false;
                Reset.Value = Reset.Min;
            }
            DateTime dtNow = DateTime.Now;
            if (valueQueue.Count < 1)
            {
                SetEmptyValue(dtNow);
                return;
            }
            Lorralor.Assemble.Model.Common.TimedValue tv = valueQueue.Peek();
            if (tv == null)
            {
                SetEmptyValue(dtNow);
                return;
            }
            Lorralor.Assemble.Model.Common.TimedValue tvLast = tv;
            // Dequeues every entry whose TicksOut has passed, subtracting its value and DeltaTicks
            // so windowSum and queuedTicks cover only the entries left.
            while ((tv != null) && (tv.TicksOut <= dtNow.Ticks))
            {
                tvLast = valueQueue.Dequeue();
                queuedTicks -= tvLast.DeltaTicks;
                windowSum -= tvLast.Value.Value;
                tv = valueQueue.Peek();
            }
            // Until a full window has passed since startTicks, RunUp is reported even if impulses
            // are queued.
            if (dtNow.Ticks - startTicks < windowTicks)
            {
                Current.Value = NullReasons.RunUp;
                return;
            }
            if ((queuedTicks > 0))
            {
                // 600,000,000 ticks are 60 seconds, so this is the window sum per minute. Example:
                // a 30 second window of 300,000,000 ticks holding 5 gives 5 / 300,000,000 *
                // 600,000,000 = 10.
                Current.Value = Lorralor.Assemble.Model.Compatibility.MathMfc.Round((windowSum / windowTicks) * 600000000d, Current.DecimalPlaces);
                if (Trace)
                {
                    Lorralor.Assemble.Model.Communication.MsgMfc.SendTraceMessage(this, "Summary_Total:" + Summary.Value.ToString() + " =>Instance-Value:" + Current.Value.ToString() + "");
                }
            }
            else
            {
                // No ticks are left in the window, so the rate is 0.
                Current.Value = 0d;
            }
        }
        finally
        {
            Monitor.Exit(LockObject);
        }
    }
    private void SetEmptyValue(DateTime dt)
    {
        // Same run-up rule as ComputeCurrent, applied when the queue holds nothing.
        if (dt.Ticks - startTicks < windowTicks)
        {
            Current.Value = NullReasons.RunUp;
        }
        else
        {
            Current.Value = 0d;
        }
    }

    public void Serialize(Lorralor.Assemble.Model.Serializer.SerializeMfc serializer, System.IO.Stream stream)
    {
        stream.WriteByte(serializeVersion);
        base.Serialize(serializer, stream);
    }

    public void DeSerialize(Lorralor.Assemble.Model.Serializer.SerializeMfc serializer, System.IO.Stream stream)
    {
        // Reads back only the version byte and base state; an end-of-stream -1 becomes 255 and
        // throws.
        byte ver = (byte)stream.ReadByte();
        if (ver == 1)
        {
            base.DeSerialize(serializer, stream);
        }
        else
        {
            throw new NotSupportedException("Falsche version: " + ver.ToString());
        }
    }
}
