/*
 * Implements a priority selector logic port: the input Current is compared with a per-output
 * Request threshold, and the first output whose request is reachable, below its MaxTemp and not
 * deactivated is marked Active and reported 1-based on Selected. When RunTime and WaitTime are
 * both above zero, the choice goes through a timed sequence instead of being switched directly.
 * That sequence runs RUNNING, RUNEND, WAITING, optional FLUSHING, FLUSHED, optional SWITCHING and
 * SWITCHED, then starts again. Value changes drive CalculateOutputs, and one reusable delayed
 * command on the schema command queue drives PriorityPortMfcCmd. Each timer step only moves the
 * state forward, and the next change of Current acts on it. Both paths share the state fields
 * under LockObject, and cmdTicks marks whether a delayed command is pending.
 */
namespace Lorralor.Assemble.Model.Ports.Logic
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;

    using Common;
    using Connect;
    using Serializer;
    using Compatibility;
    using Communication;
    using Model;
    using Ports;

    /// <summary>
    /// enthaelt ein Priorisierungs-Port "PriorityPortMfc.Current", an das ein zu Priorisierendes Input angeschlossen wird, 
    /// sowie die Priorisierenden Ausgaenge (Anzahl ueber ConnectorCount, Standard 2).
    /// 
    /// Gewaehlt wird der erste Ausgang, dessen Request-Wert (plus Limit) nicht ueber dem Input liegt, unter dem
    /// MaxTemps-Wert bleibt und nicht deaktiviert ist.
    /// Nach "RunTime" wird "WaitTime" gewartet, ggf. "FlushTime" gespuelt und dann "SwitchTime" auf den naechsten Ausgang geschaltet
    /// (der naechste kann auch der vom Beginn sein, wenn nachher kein anderer passt).
    /// </summary>
    public class PriorityPortMfc : LogicPortBaseMfc, ISerializeMfc
    {
        /// <summary>
        /// Per-output thresholds (ConID 32 plus index). An output whose request has no value is
        /// skipped entirely; otherwise Current must reach request plus margin for it to be chosen.
        /// </summary>
        public PortConnector[] Requests = new PortConnector[0];

        /// <summary>
        /// Per-output result flags (ConID 48 plus index): only the selected index is held at Max,
        /// and every other index is left at or returned to Min.
        /// </summary>
        public PortConnector[] Active = new PortConnector[0];

        /// <summary>
        /// Optional per-output ceiling (ConID 64 plus index): when set, request plus margin must
        /// stay strictly below it, or the output is skipped.
        /// </summary>
        public PortConnector[] MaxTemps = new PortConnector[0];

        /// <summary>
        /// Per-output lockout (ConID 80 plus index): any value above 0 excludes that output from
        /// selection.
        /// </summary>
        public PortConnector[] Deactivates = new PortConnector[0];

        /// <summary>
        /// RunTime and WaitTime both above 0 switch on the timed sequence (see GetEnableValue);
        /// otherwise the first valid output is selected directly.
        /// </summary>
        public PortConnector RunTime; // in Sekunden

        public PortConnector WaitTime; // in Sekunden

        /// <summary>
        /// A value of 0 makes the WAITING step go straight to FLUSHED without a flush phase.
        /// </summary>
        public PortConnector FlushTime; // in Sekunden

        /// <summary>
        /// Besides delaying the switch, this also serves as the horizon for the input extrapolation
        /// in the FLUSHED step.
        /// </summary>
        public PortConnector SwitchTime; // in Sekunden

        /// <summary>
        /// 1..Requests.Length
        /// </summary>
        public PortConnector Selected;

        /// <summary>
        /// Raised to Max when RUNEND or FLUSHED hands over to waiting or switching, and lowered to
        /// Min by flushing, restart and reset.
        /// </summary>
        public PortConnector Waiting;

        /// <summary>
        /// At Max only during the FLUSHING phase; every other transition lowers it.
        /// </summary>
        public PortConnector Flushing;

        /// <summary>
        /// Extra margin for outputs other than the current selection, used only when it exceeds
        /// OffLimit. This gives hysteresis: with OffLimit 2 and OnLimit 5, a new output needs input
        /// at least request+5, while the selected one stays valid down to request+2.
        /// </summary>
        public PortConnector OnLimit;

        /// <summary>
        /// Base margin added to every request, including the one currently selected.
        /// </summary>
        public PortConnector OffLimit;

        /// <summary>
        /// Connector IDs. The per-output groups are bases that the Create methods add the index to,
        /// and ConnectorValueChanged recognises Requests by 32..47 and Deactivates by 80 and above,
        /// so the spacing of these bases matters.
        /// </summary>
        public enum Connectors : byte
        {
            /// <summary>
            /// Calculationbasis
            /// </summary>
            Current = 1,

            /// <summary>
            /// FB freigeben, Default ist false / 0
            /// </summary>
            Freigabe = 2,

            /// <summary>
            /// in Sekunden
            /// </summary>
            RunTime = 11,

            /// <summary>
            /// in Sekunden
            /// </summary>
            WaitTime = 12,

            /// <summary>
            /// in Sekunden
            /// </summary>
            FlushTime = 13,

            SwitchTime = 14,
            Selected = 16,
            Waiting = 17,
            Flushing = 18,
            OnLimit = 19,
            OffLimit = 20,
            Requests = 32,
            Active = 48,
            MaxTemps = 64,
            Deactivates = 80
        }

        /// <summary>
        /// Zustaende des Priorisierungsablaufs
        /// </summary>
        enum LogicStates : byte
        {
            /// <summary>
            /// Cycle: RUNNING -(runMs timer)- RUNEND -(Current)- WAITING or SWITCHING; WAITING
            /// -(waitMs timer)- FLUSHING or FLUSHED; FLUSHING -(flushMs timer)- FLUSHED -(Current)-
            /// SWITCHING or restart; SWITCHING -(switchMs timer)- SWITCHED -(Current)- restart to
            /// RUNNING.
            /// </summary>
            STOPPED = 100,
            RUNNING = 101,
            RUNEND = 102,
            WAITING = 103,
            FLUSHING = 104,
            FLUSHED = 105,
            SWITCHING = 106,
            SWITCHED = 107
        }

        /// <summary>
        /// Only STOPPED and RUNNING are set by reset and restart; the others are reached only
        /// through the timer callback or the Current-driven branches of CalculateOutputs.
        /// </summary>
        LogicStates logicState;

        /// <summary>
        /// Prefix for debug log lines; the closing parenthesis is appended where it is used.
        /// </summary>
        string Trace_Ident;

        /// <summary>
        /// Added to the item's StartTicks to form the cmdTicks deadline after which a still-pending
        /// command is treated as lost.
        /// </summary>
        const long maxTimeMs = 100000000;


        /// <summary>
        /// The single delayed command reused for every phase: DelayMS and Name are overwritten
        /// before each enqueue, so at most one step is pending, and cancellation works through this
        /// same reference.
        /// </summary>
        TimedCommandItem timedCommandItem;

        /// <summary>
        /// 0: kein Befehl ausstehend; sonst: commandcall Zeitpunkt.
        /// </summary>
        long cmdTicks = 0;


        /// <summary>
        /// DelayMS von RunTime-Befehl, um zu warten, bis das Wasser an Output2 gestanden ist.
        /// </summary>
        long runMs;
        /// <summary>
        /// DelayMS von der WaitTime nach der RunTime, in der das Wasser am Ausgang gestanden ist.
        /// </summary>
        long waitMs;
        /// <summary>
        /// DelayMS bevor Wasser ausgespuelt wird
        /// </summary>
        long flushMs;
        /// <summary>
        /// 0, oder DelayMS der umschaltzeit von einem zum nachfolgenden Ausgang
        /// </summary>
        long switchMs;

        /// <summary>
        /// Snapshot of GetEnableValue taken at init and when timing settings change; true selects
        /// the timed sequence, false the direct SetSelected path.
        /// </summary>
        bool cmdEnabled;

        /// <summary>
        /// falls Current nur an einer Quelle haengt, ist das diese letzte Sourcequelle, um 
        /// SignalUnchangedValues danach wieder auf false stellen zu koennen
        /// </summary>
        PortConnector sourcePort;
        /// <summary>
        /// Input value and millisecond time taken on entering WAITING; the FLUSHED step uses them
        /// to extrapolate the input trend.
        /// </summary>
        double selectedStartetValue;
        long selectStarttime;
        /// <summary>
        /// First valid index for the extrapolated input; it is written in the FLUSHED step and only
        /// appears in trace output.
        /// </summary>
        int selectedEstimatedIndex;


        /// <summary>
        /// Index into Requests and Active: -1 means nothing chosen yet, Requests.Length means no
        /// output qualified (Selected then reads 0).
        /// </summary>
        int selected = -1;


        /// <summary>
        /// Written first by Serialize; DeSerialize accepts only this value.
        /// </summary>
        byte serialVersion = 0x01;


        /// <summary>
        /// Creates and lists the fixed connectors first. The count handler is attached before
        /// ConnectorCount is set, so a change event from that assignment reaches it, and
        /// PriorityPortMfcInit runs last because it reads Selected, Waiting, Flushing, RunTime and
        /// WaitTime.
        /// </summary>
        public PriorityPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
        : base(fb, iFBAddress, PortTypes.Priority)
        {

            // input port

            CanChangeConfig = false;

            // Input, range -50..200, with a single source allowed and a required sink list, so
            // HandleCurrentSinkConnectionListChanged can remember that source.
            Current = new PortConnector(this, (byte)Connectors.Current, true, true, 
                new PortConnectorValues(PortConnectorValueTypes.DoubleVal, 1, -50, 200));
            Current.AlternateValueTypes = new[] { PortConnectorValueTypes.Number };
            Current.CanChangeLimits = true;
            Current.SignalUnchangedValues = true;
            Current.AllowManySinkConnections = false;
            Current.SinkConnectionListRequired = true;
            Current.IsImportantForLogic = true;
            
            // settings port

            RunTime = new PortConnector(this, (byte)Connectors.RunTime, false, false, 
                new PortConnectorValues(PortConnectorValueTypes.DoubleVal, 0, 0, 99999));
            RunTime.Send2Flash = true;
            RunTime.CanChangeLimits = false;

            WaitTime = new PortConnector(this, (byte)Connectors.WaitTime, false, false, 
                new PortConnectorValues(PortConnectorValueTypes.DoubleVal, 0, 0, 999));
            WaitTime.Send2Flash = true;
            WaitTime.CanChangeLimits = false;
            
            FlushTime = new PortConnector(this, (byte)Connectors.FlushTime, false, false, 
                new PortConnectorValues(PortConnectorValueTypes.DoubleVal, 0, 0, 999));
            FlushTime.Send2Flash = true;
            FlushTime.CanChangeLimits = false;
            
            SwitchTime = new PortConnector(this, (byte)Connectors.SwitchTime, false, false, 
                new PortConnectorValues(PortConnectorValueTypes.DoubleVal, 0, 0, 9999));
            SwitchTime.Send2Flash = true;
            SwitchTime.CanChangeLimits = false;

            // output port

            Selected = new PortConnector(this, (byte)Connectors.Selected, false, true, new PortConnectorValues(PortConnectorValueTypes.DoubleVal, 0, Current.SinkConnectionsCount));
            Selected.CanChangeLimits = false;

            Waiting = new PortConnector(this, (byte)Connectors.Waiting, false, true, PortConnectorValueTypes.BoolMax);
            Waiting.CanChangeLimits = false;

            Flushing = new PortConnector(this, (byte)Connectors.Flushing, false, true, PortConnectorValueTypes.BoolMax);
            Flushing.CanChangeLimits = false;

            OnLimit = new PortConnector(this, (byte)Connectors.OnLimit, false, false, PortConnectorValueTypes.DoubleVal);
            OnLimit.AlternateValueTypes = new[] { PortConnectorValueTypes.Number };
            OnLimit.Value = 0;
            OnLimit.Send2Flash = true;

            OffLimit = new PortConnector(this, (byte)Connectors.OffLimit, false, false, PortConnectorValueTypes.DoubleVal);
            OffLimit.AlternateValueTypes = new[] { PortConnectorValueTypes.Number };
            OffLimit.Value = 0;
            OffLimit.Send2Flash = true;



            // Only the fixed connectors are added here; the per-output arrays are built in
            // HandleConnectorCountChanged.
            ConnectorList.Add(Current);

            ConnectorList.Add(RunTime);
            ConnectorList.Add(WaitTime);
            ConnectorList.Add(FlushTime);
            ConnectorList.Add(SwitchTime);

            ConnectorList.Add(Selected);
            ConnectorList.Add(Waiting);
            ConnectorList.Add(Flushing);

            ConnectorList.Add(OnLimit);
            ConnectorList.Add(OffLimit);



            ConnectorCountChanged += HandleConnectorCountChanged;

            ConnectorCount = 2;

            Trace_Ident = "Logic.PriorityMfc(" + FBAddress.ToString();


            // Delay 0 at creation; every enqueue sets DelayMS first, and the callback is
            // PriorityPortMfcCmd.
            timedCommandItem = new TimedCommandItem(0, PriorityPortMfcCmd, null);
            timedCommandItem.Name = "PriorityPortMfcCmd";
            PriorityPortMfcInit();
        }

        /// <summary>
        /// Recomputes the millisecond delays from the stored settings and evaluates Current once,
        /// since values may have arrived while the schema was not running and were then ignored.
        /// </summary>
        public override void SchemaStarted()
        {
            base.SchemaStarted();

            HandleConnectorValueChanged(RunTime);
            HandleConnectorValueChanged(SwitchTime);
            HandleConnectorValueChanged(WaitTime);
            HandleConnectorValueChanged(FlushTime);
            HandleCurrentValueChanged(Current);
        }


        /// <summary>
        /// The count handler is detached before any connector is disposed, then the fixed and
        /// per-output connectors are disposed before the base.
        /// </summary>
        public override void Dispose()
        {
            ConnectorCountChanged -= HandleConnectorCountChanged;

            DisposeConnector(ref this.RunTime);
            DisposeConnector(ref this.WaitTime);
            DisposeConnector(ref this.FlushTime);
            DisposeConnector(ref this.SwitchTime);
            DisposeConnector(ref this.Selected);
            DisposeConnector(ref this.Waiting);
            DisposeConnector(ref this.Flushing);
            DisposeConnector(ref this.OnLimit);
            DisposeConnector(ref this.OffLimit);

            DisposeConnectors(this.Requests);
            DisposeConnectors(this.Active);
            DisposeConnectors(this.MaxTemps);
            DisposeConnectors(this.Deactivates);

            base.Dispose();
        }

        #region Multi Creators

        /// <summary>
        /// Rebuilds the four per-output arrays in pairs for the new ConnectorCount. It then widens
        /// or narrows Selected to 0..ConnectorCount and clamps its value: with 4 outputs and
        /// Selected 4, reducing to 2 leaves Selected at 2.
        /// </summary>
        void HandleConnectorCountChanged(Object c)
        {
            // Multi Connectoren erzeugen
            ManageMultiPortConnector(ref Requests, ref Active, CreateRequest, CreateActive);
            ManageMultiPortConnector(ref MaxTemps, ref Deactivates, CreateMaxtemp, CreateDeactivate);

            // Message an Selected
            Selected.SetValueTypeOrLimits(Selected.ValueType, 0, ConnectorCount, 0, true);
            if (Selected.Value > Selected.Max)
            {
                Selected.Value = Selected.Max;
            }
        }

        /// <summary>
        /// Request input with ConID 32+c and range -50..200; marked important for the logic because
        /// it takes part in selection.
        /// </summary>
        PortConnector CreateRequest(int c)
        {
            return new PortConnector(this, (byte)(32 + c), true, false,
                new PortConnectorValues(PortConnectorValueTypes.DoubleVal, 0, -50, 200))
                {
                    CanChangeLimits = true,
                    IsImportantForLogic = true
                };
        }

        /// <summary>
        /// Boolean result output with ConID 48+c, set by SetSelected and the reset helpers.
        /// </summary>
        PortConnector CreateActive(int c)
        {
            return new PortConnector(this, (byte)(48 + c), false, true, PortConnectorValueTypes.BoolMax);
        }

        /// <summary>
        /// Ceiling setting with ConID 64+c, stored to flash; it is not routed by
        /// ConnectorValueChanged, so a change is used at the next recalculation.
        /// </summary>
        PortConnector CreateMaxtemp(int c)
        {
            return new PortConnector(this, (byte)(64 + c), false, false,
                new PortConnectorValues(PortConnectorValueTypes.DoubleVal, 0, -50, 200))
                {
                    CanChangeLimits = true,
                    Send2Flash = true
                };
        }

        /// <summary>
        /// Lockout setting with ConID 80+c, stored to flash and starting at 0, so a new output is
        /// not excluded.
        /// </summary>
        PortConnector CreateDeactivate(int c)
        {
            return new PortConnector(this, (byte)(80 + c), false, false, PortConnectorValueTypes.BoolMax)
            {
                Send2Flash = true,
                Value = 0
            };
        }
        #endregion

        /// <summary>
        /// Only changes on Current matter here; other connectors just get the base handling.
        /// </summary>
        public override void SinkConnectionListChanged(PortConnector connector)
        {
            base.SinkConnectionListChanged(connector);

            if (connector == this.Current)
            {
                HandleCurrentSinkConnectionListChanged(connector);
            }
        }

        /// <summary>
        /// Wenn an Current als Sourceconnector nur 1 Port angehaengt ist, wird dieser Port gemerkt
        /// und meldet auch unveraenderte Werte.
        /// </summary>
        void HandleCurrentSinkConnectionListChanged(Object c)
        {
            // Any rewiring of Current first aborts a running sequence. With no source the
            // remembered one is released, and with exactly one it is remembered; HasNoInput treats
            // a missing sourcePort as no input.
            MonitorExt.Enter2(this.LockObject, this);
            try
            {
                // Reset comes before the source bookkeeping, so a pending timer from the old
                // wiring cannot act on the new one.
                PriorityPortMfcReset();

                if (Current.SinkConnectionsCount < 1)
                {
                    if (sourcePort != null)
                    {
                        this.sourcePort.SignalUnchangedValues = false;
                        this.sourcePort = null;
                    }
                }
                else if (Current.SinkConnectionsCount == 1)
                {
                    PortConnectionMfcList connList = this.Current.SinkConnectionList;
                    this.sourcePort = connList.Value(0).Source;
                    this.sourcePort.SignalUnchangedValues = true;

                    connList.Value(0).ModeProp.EmptyValue = (DummyClass)null;
                }
            }
            finally
            {
                Monitor.Exit(this.LockObject);
            }
        }

        /// <summary>
        /// bricht einen laufenden Befehl ab und setzt zurueck, falls nicht gestoppt
        /// </summary>
        void PriorityPortMfcReset()
        {
            try
            {
                CheckPriorityPortMfcRunning();
            }
            finally
            {
                // Init runs even if the cancel throws, also when already stopped, so Active and
                // the outputs are cleared in STOPPED too.
                PriorityPortMfcInit();
            }
        }

        /// <summary>
        /// bricht einen wartenden Befehl in der CommandQueue ab
        /// </summary>
        void CheckPriorityPortMfcRunning()
        {
            // A non-zero cmdTicks means a delayed command is queued; clearing it also makes a late
            // callback return without changing state.
            if (cmdTicks > 0)
            {
                FunctionBlock.Schema.CommandQueue.Cancel(timedCommandItem);
                cmdTicks = 0;
                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this, "PriorityPortMfc cancel cmd: " + timedCommandItem.Name);
                }
            }
        }

        /// <summary>
        /// Reset, when logic activated
        /// </summary>
        void PriorityPortMfcInit()
        {
            // Returns to STOPPED with Selected 0 and Waiting and Flushing low, and re-reads the
            // enable setting from RunTime and WaitTime.
            logicState = LogicStates.STOPPED;
            cmdTicks = 0;
            Selected.Value = 0;
            this.Flushing.Value = this.Flushing.Min;
            this.Waiting.Value = this.Waiting.Min;
            cmdEnabled = GetEnableValue();
            // Must run before selected is set to -1, because ResetRequestValue clears the Active
            // of the index still stored in selected.
            ResetRequestValue();
            this.selected = -1;

            if (Trace)
            {
                LogMfc.Debug(Trace_Ident + ") resetted");
            }
        }

        bool IsReleased()
        {
            return FreigabeEuI;
        }

        /// <summary>
        /// true, wenn keine Quelle an Current haengt oder Current nicht groesser 0 ist
        /// </summary>
        bool HasNoInput()
        {
            // A missing source, a missing value and values of 0 or below all count as no input.
            // For example, Current 0 leads to a reset rather than a selection.
            if (sourcePort == null || !Current.Value.HasValueGT0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Both times must be above 0: RunTime 30 with WaitTime 0 gives false, so outputs switch
        /// directly without the timed sequence.
        /// </summary>
        bool GetEnableValue()
        {
            if (RunTime.Value.HasValueGT0)
            {
                return WaitTime.Value.HasValueGT0;
            }

            return false;
        }

        /// <summary>
        /// Granting release does nothing immediately, and the next value change evaluates.
        /// Withdrawing it drops every Active output and resets the sequence.
        /// </summary>
        public override void OnFreigabeChanged()
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                if (FreigabeEuI)
                {
                    return;
                }

                ResetRequestValue();
                // ResetRequestValue only clears the selected index; this clears every Active,
                // covering any left on by earlier selections.
                CountConnectionsValue();
                PriorityPortMfcReset();
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        /// <summary>
        /// Sets every Active output to Min, skipping null entries.
        /// </summary>
        private void CountConnectionsValue()
        {
            for (int i = 0; i < Active.Length; i++)
            {
                if (Active[i] != null)
                {
                    Active[i].Value = Active[i].Min;
                }
            }
        }

        /// <summary>
        /// Routes changes by connector ID: Current, Requests and Deactivates re-evaluate the
        /// selection, and the four timing settings recompute delays. Exceptions are reported
        /// through SendCVCException instead of propagating to the sender.
        /// </summary>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            MonitorExt.Enter2(this.LockObject, this);
            try
            {
                base.ConnectorValueChanged(connector);

                // && binds tighter than ||, so this reads: Current, or a Request (32..47), or a
                // Deactivate (80 and above).
                if (connector == Current || connector.ConID >= 32 && connector.ConID < 48 || connector.ConID >= 80)
                {
                    HandleCurrentValueChanged(connector);
                }
                else if (connector == RunTime || connector == WaitTime || connector == FlushTime || connector == SwitchTime )
                {
                    HandleConnectorValueChanged(connector);
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendCVCException(connector, ex);
            }
            finally
            {
                Monitor.Exit(this.LockObject);
            }
        }

        /// <summary>
        /// called on RunTime, WaitTime, FlushTime, SwitchTime
        /// </summary>
        /// <param name="c"></param>
        private void HandleConnectorValueChanged(Object c)
        {
            MonitorExt.Enter2(this.LockObject, this);
            try
            {
                if (c == RunTime)
                {
                    if (RunTime.Value.HasValueGT0)
                    {
                        runMs = (long)(RunTime.Value.Value * 1000);
                    }
                    else
                    {
                        runMs = 0;
                    }
                }
                else if (c == SwitchTime)
                {
                    if (SwitchTime.Value.HasValueGT0)
                    {
                        switchMs = (long)(SwitchTime.Value.Value * 1000);
                    }
                    else
                    {
                        switchMs = 0;
                    }

                }
                else if (c == WaitTime)
                {
                    if (WaitTime.Value.HasValueGT0)
                    {
                        waitMs = (long)(WaitTime.Value.Value * 1000);
                    }
                    else
                    {
                        waitMs = 0;
                    }
                }
                else if (c == FlushTime)
                {
                    if (FlushTime.Value.HasValueGT0)
                    {
                        flushMs = (long)(FlushTime.Value.Value * 1000);
                    }
                    else
                    {
                        flushMs = 0;
                    }
                }

                if (cmdEnabled != GetEnableValue())
                {
                    // Going from enabled to disabled resets via PriorityPortMfcReset, whose init
                    // also re-reads cmdEnabled as false.
                    if (cmdEnabled) // damit letztes Stop umgesetzt wird
                    {
                        PriorityPortMfcReset();
                    }
                    else
                    {
                        cmdEnabled = GetEnableValue();
                    }
                    // Passed the setting connector, so calcCommand is false and the recalculation
                    // cannot advance a pending sequence step.
                    HandleCurrentValueChanged(c);
                }
            }
            finally
            {
                Monitor.Exit(this.LockObject);
            }
        }

        /// <summary>
        /// wird aufgerufen, wenn Current, Requests oder Deactivates geaendert werden.
        /// </summary>
        /// <param name="c"></param>
        private void HandleCurrentValueChanged(Object c)
        {
            if (!FunctionBlock.Schema.IsRunning)
            {
                return;
            }

            MonitorExt.Enter2(this.LockObject, this);

            // Abgelaufene Zeit durch Callbackfehler setzt cmdTicks zurueck
            if (cmdTicks > 0 && logicState != LogicStates.STOPPED)
            {
                if (DateTime.Now.Ticks > cmdTicks)
                {
                    LogMfc.Debug("?cmdTicks > 0 && > Now(<3s)) if((GetEnableValue()): " + timedCommandItem.ToString());
                    cmdTicks = 0;
                }
            }

            try
            {
                // Without release, outputs keep their current values and no recalculation happens.
                if (!IsReleased())
                {
                    return;
                }

                // Losing the input aborts the sequence and clears the selection.
                if (HasNoInput())
                {
                    PriorityPortMfcReset();
                    return;
                }

                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this, "HandleInputValueChanged(): " + Current.Value.ToString());
                }

                // calcCommand is true only for a change on Current itself. Request or Deactivate
                // changes can reselect or restart, but only Current advances RUNEND, FLUSHED and
                // SWITCHED.
                var r = CalculateOutputs(c == this.Current);
                MsgMfc.SendResult(this, r);
            }
            finally
            {
                Monitor.Exit(this.LockObject);
            }
        }

        /// <summary>
        /// locked! called by the command queue after the delay.
        /// </summary>
        /// <param name="c"></param>
        private ResultInfo PriorityPortMfcCmd(Object c)
        {
            MonitorExt.Enter2(this.LockObject, this);
            try
            {
                ResultInfo r = ResultInfo.OK;

                if (cmdTicks > 0)
                {
                    cmdTicks = 0;
                    if (Trace)
                    {
                        MsgMfc.SendTraceMessage(this, "ResultInfo PriorityPortMfcCmd( " + timedCommandItem.Name);
                    }
                }
                else
                {
                    LogMfc.Debug("PriorityPortMfcCmd: callback delayed_time error");
                    return r;
                }

                if (!IsReleased() || HasNoInput())
                {
                    return r;
                }

                switch (logicState)
                {
                    case LogicStates.RUNNING:
                        logicState = LogicStates.RUNEND;
                        if (Trace)
                        {
                            MsgMfc.SendTraceMessage(this, "PriorityPortMfcCmd(RUNNING.RUNEND) selected: " + selected.ToString());
                        }

                        break;

                    // With a flush time, Flushing is raised for flushMs and the same item is
                    // re-queued from inside this callback; without one, FLUSHED is reached at once
                    // without a timer.
                    case LogicStates.WAITING:
                        if (flushMs > 0)
                        {
                            logicState = LogicStates.FLUSHING;
                            this.Flushing.Value = this.Flushing.Max;
                            Waiting.Value = Waiting.Min;

                            timedCommandItem.DelayMS = this.flushMs;
                            timedCommandItem.Name = "PriorityFlushingCmd";

                            if (Trace)
                            {
                                MsgMfc.SendTraceMessage(this, "PriorityCmdFlushingReady(" + logicState.ToString() + " selected:" + this.selected.ToString() + " delayMS:" + this.timedCommandItem.DelayMS.ToString());
                            }

                            EnqueueTimedCommand();

                        }
                        else
                        {
                            logicState = LogicStates.FLUSHED;
                            if (Trace)
                            {
                                MsgMfc.SendTraceMessage(this, "PriorityCmdFlushedReady(flushMs == 0) selected:" + this.selected.ToString());
                            }
                        }

                        break;

                    case LogicStates.FLUSHING:
                        this.Flushing.Value = this.Flushing.Min;
                        logicState = LogicStates.FLUSHED;
                        if (Trace)
                        {
                            MsgMfc.SendTraceMessage(this, "PriorityCmdFlushedReady() selected:" + this.selected.ToString());
                        }

                        break;


                    // End of the switch delay; the next Current change in SWITCHED restarts the
                    // selection.
                    case LogicStates.SWITCHING:
                        logicState = LogicStates.SWITCHED;
                        if (Trace)
                        {
                            MsgMfc.SendTraceMessage(this, "PriorityCmdSwitchReady(.SWITCHED) selected:" + this.selected.ToString());
                        }

                        break;

                    // STOPPED, RUNNING-less states such as RUNEND, FLUSHED and SWITCHED have no
                    // timer of their own, so a callback here changes nothing.
                    default:
                        if (Trace)
                        {
                            MsgMfc.SendTraceMessage(this, "PriorityPortMfcCmd() error: " + logicState.ToString() + " selected:" + this.selected.ToString() + " (invalid)");
                        }

                        break;
                }

                return r;
            }
            finally
            {
                Monitor.Exit(this.LockObject);
            }
        }

        /// <summary>
        /// ermittelt den ersten Request mit Wert und den ersten gueltigen Request
        /// </summary>
        /// <param name="inputValue">input val</param>
        /// <param name="s_requestIndex_estimated">estimated index</param>
        /// <param name="s_initRequestIndex_valid">valid index</param>
        void EstimateRequestIndex2(double inputValue, out int s_requestIndex_estimated, out int s_initRequestIndex_valid)
        {
            s_requestIndex_estimated = this.Requests.Length;
            s_initRequestIndex_valid = this.Requests.Length;

            for (int i = 0; i < this.Requests.Length; i++)
            {
                PortConnector requestValue = this.Requests[i];
                PortConnector maxtempValue;
                PortConnector deactivateValue;

                if (!requestValue.Value.HasValue)
                {
                    continue;
                }

                maxtempValue = this.MaxTemps[i];
                deactivateValue = this.Deactivates[i];

                if (i < s_requestIndex_estimated)
                {
                    s_requestIndex_estimated = i;
                }

                double overrun = this.OffLimit.Value.GetValueOrDefault(0);
                // Selected is 1-based, so Selected-1 is the chosen index; only that index keeps
                // the smaller OffLimit margin.
                if (this.Selected.Value.GetValueOrDefault(0) - 1 != i && this.OnLimit.Value.GetValueOrDefault(0) > overrun)
                {
                    overrun = this.OnLimit.Value.GetValueOrDefault(0);
                }

                // Input equal to request plus margin still qualifies; only a strictly larger
                // requirement skips the output.
                if (requestValue.Value.Value + overrun > inputValue)
                {
                    continue;
                }

                // Request 40, margin 2 and MaxTemp 42 gives 42 < 42, which is false, so the output
                // is skipped.
                if (maxtempValue.Value.HasValue && !(requestValue.Value.Value + overrun < maxtempValue.Value.Value))
                {
                    continue;
                }

                if (deactivateValue.Value.HasValueGT0)
                {
                    continue;
                }

                if (i < s_initRequestIndex_valid)
                {
                    s_initRequestIndex_valid = i;
                }
            }
        }

        /// <summary>
        /// not locked
        /// </summary>
        ResultInfo CalculateOutputs(bool calcCommand)
        {
            int s_requestIndex_estimated;
            int s_initRequestIndex_valid;

            double inputDoubleVal = this.Current.Value.Value;

            EstimateRequestIndex2(inputDoubleVal, out s_requestIndex_estimated, out s_initRequestIndex_valid);

            if (cmdEnabled)
            {
                // While running, a different best output restarts the selection. Otherwise the
                // chosen Active is reasserted, since a RUNEND step may have cleared it.
                if (logicState == LogicStates.RUNNING)
                {
                    if (s_initRequestIndex_valid != this.selected)
                    {
                        if (this.Trace)
                        {
                            MsgMfc.SendTraceMessage(this, "calculateOutputs() if  (s_initRequestIndex_valid != selected) { } " + s_initRequestIndex_valid.ToString() + " selected:" + this.selected.ToString());
                        }

                        RestartPriorisation(s_requestIndex_estimated, s_initRequestIndex_valid);
                    }
                    else
                    {
                        this.ResetSelectedValue();
                    }

                    return ResultInfo.OK;
                }

                // The first output with a request is itself valid, so the top priority is
                // reachable, and the selection restarts from any later state, cutting a wait,
                // flush or switch short. This also matches when no request has a value, as both
                // indexes are then Requests.Length.
                if (s_initRequestIndex_valid == s_requestIndex_estimated)
                {
                    if (this.Trace)
                    {
                        MsgMfc.SendTraceMessage(this, "calculateOutputs() valid == estimated (" + logicState.ToString() + "): " + s_initRequestIndex_valid.ToString() + " selected:" + this.selected.ToString());
                    }

                    RestartPriorisation(s_requestIndex_estimated, s_initRequestIndex_valid);
                    return ResultInfo.OK;
                }

                if (logicState == LogicStates.STOPPED)
                {
                    if (this.Trace)
                    {
                        MsgMfc.SendTraceMessage(this, "calculateOutputs() stopped, start: " + s_initRequestIndex_valid.ToString());
                    }

                    RestartPriorisation(s_requestIndex_estimated, s_initRequestIndex_valid);
                    return ResultInfo.OK;
                }

                switch (logicState)
                {
                    // The run has ended: the selected output is switched off and Waiting raised.
                    // The wait timer is then started, or the switch timer if there is no wait, and
                    // the input and time are recorded for the later extrapolation.
                    case LogicStates.RUNEND:
                        if (calcCommand)
                        {
                            ResetRequestValue();
                            this.Waiting.Value = this.Waiting.Max;
                            if (this.waitMs > 0)
                            {
                                this.selectedStartetValue = this.Current.Value.Value;
                                this.selectStarttime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                                logicState = LogicStates.WAITING;
                                this.timedCommandItem.DelayMS = this.waitMs;
                                this.timedCommandItem.Name = "PriorityIsWaitingCmd";
                            }
                            else if (this.switchMs > 0)
                            {
                                logicState = LogicStates.SWITCHING;
                                this.timedCommandItem.DelayMS = this.switchMs;
                                this.timedCommandItem.Name = "PriorityIsCmdSwitchingCmd";
                            }

                            if (this.Trace)
                            {
                                MsgMfc.SendTraceMessage(this, "PriorityCmdPas( " + logicState.ToString() + " selected:" + this.selected.ToString() + " delayMS:" + this.timedCommandItem.DelayMS.ToString());
                            }

                            this.EnqueueTimedCommand();
                        }

                        break;

                    // After flushing, the input is extrapolated over switchMs from its trend since
                    // WAITING began. Example: 40 at the start, 44 now, 8000 ms elapsed and
                    // switchMs 2000 give 44 + 4/8000*2000 = 45. The restart without a switch time
                    // uses the indexes from the actual input.
                    case LogicStates.FLUSHED:
                        if (calcCommand)
                        {
                            this.Flushing.Value = this.Flushing.Min;

                            double estimatedInputValue = this.Current.Value.Value;
                            long time = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond) - this.selectStarttime;
                            estimatedInputValue = estimatedInputValue + (estimatedInputValue - this.selectedStartetValue) / time * this.switchMs;

                            int s_qr_estimatedIndex;
                            this.EstimateRequestIndex2(estimatedInputValue, out s_qr_estimatedIndex, out this.selectedEstimatedIndex);

                            if (this.switchMs > 0)
                            {
                                logicState = LogicStates.SWITCHING;
                                this.Waiting.Value = this.Waiting.Max;
                                this.timedCommandItem.DelayMS = this.switchMs;
                                this.timedCommandItem.Name = "PriorityIsCmdSwitchingCmd";

                                if (this.Trace)
                                {
                                    MsgMfc.SendTraceMessage(this, "PriorityCmdFlushedSwitch(" + this.selected.ToString() + " delayMS:" + this.timedCommandItem.DelayMS.ToString() + "t_qr: " + this.selectedEstimatedIndex.ToString() + "we: " + estimatedInputValue.ToString());
                                }

                                this.EnqueueTimedCommand();
                            }
                            else
                            {
                                if (this.Trace)
                                {
                                    MsgMfc.SendTraceMessage(this, "PriorityCmdFlushedRestart we: " + estimatedInputValue.ToString() + "t_qr: " + this.selectedEstimatedIndex.ToString());
                                }

                                RestartPriorisation(s_requestIndex_estimated, s_initRequestIndex_valid);
                            }
                        }

                        break;

                    // The switch delay is over, so the selection starts again from the current
                    // input.
                    case LogicStates.SWITCHED:
                        if (calcCommand)
                        {
                            if (Trace)
                            {
                                MsgMfc.SendTraceMessage(this, "PriorityCmdPriorisation(start:" + s_requestIndex_estimated.ToString() + " current:" + s_initRequestIndex_valid.ToString() + "(" + this.Requests.Length.ToString() + ") selected:" + this.selected.ToString());
                            }

                            RestartPriorisation(s_requestIndex_estimated, s_initRequestIndex_valid);
                        }

                        break;

                    default:
                        if (this.Trace)
                        {
                            MsgMfc.SendTraceMessage(this, "PriorityCmdPriorisation(" + logicState.ToString() + " current:" + s_initRequestIndex_valid.ToString() + "): ***Error Logicstates");
                        }

                        break;
                }

                return ResultInfo.OK;
            }

            // Direct mode: the first valid output is selected with no timers, or none when nothing
            // qualifies.
            SetSelected(s_initRequestIndex_valid);

            return ResultInfo.OK;
        }


        /// <summary>
        /// Turns off the previous output's Active only when the choice changes, then marks the new
        /// one: index 1 gives Active[1] at Max and Selected 2. An index of Requests.Length leaves
        /// all outputs off and Selected at 0.
        /// </summary>
        private void SetSelected(int selectedIndex)
        {
            if (this.selected != selectedIndex)
            {
                ResetRequestValue();
                this.selected = selectedIndex;
            }

            if (selectedIndex < this.Requests.Length)
            {
                Active[selectedIndex].Value = Active[selectedIndex].Max;
                Selected.Value = selectedIndex + 1;
            }
            else
            {
                Selected.Value = 0;
            }
        }
        /// <summary>
        /// Reset Active des aktuell gewaehlten Index auf Min
        /// </summary>
        private void ResetRequestValue()
        {
            if (this.selected >= 0 && this.selected < this.Requests.Length)
            {
                Active[this.selected].Value = Active[this.selected].Min;
            }
        }

        /// <summary>
        /// setzt Active des aktuell gewaehlten Index auf Max
        /// </summary>
        private void ResetSelectedValue()
        {
            if (this.selected >= 0 && this.selected < this.Requests.Length)
            {
                Active[this.selected].Value = Active[this.selected].Max;
            }
        }

        /// <summary>
        /// startet die Priorisierung neu mit dem Ausgang currentIndex
        /// </summary>
        void RestartPriorisation(int startIndex, int currentIndex)
        {
            CheckPriorityPortMfcRunning();

            logicState = LogicStates.RUNNING;
            Waiting.Value = Waiting.Min;
            Flushing.Value = Flushing.Min;

            SetSelected(currentIndex);

            if (currentIndex > startIndex)
            {
                this.timedCommandItem.DelayMS = this.runMs;
                timedCommandItem.Name = "PriorityRunningCmd";
                if (this.Trace)
                {
                    MsgMfc.SendTraceMessage(this, "PriorityCmdPriorisation(start:" + startIndex.ToString() + " current:" + currentIndex.ToString() + "(" + this.Requests.Length.ToString() + ") delayMS:" + this.runMs.ToString());
                }

                EnqueueTimedCommand();
            }
            else
            {
                if (this.Trace)
                {
                    MsgMfc.SendTraceMessage(this, "PriorityCmdPriorisation(start:" + startIndex.ToString() + " current:" + currentIndex.ToString() + "(" + this.Requests.Length.ToString() + ") no run delay");
                }
            }
        }

        /// <summary>
        /// Copies the trace flag to the item, sets the cmdTicks deadline (non-zero marks it
        /// pending) and queues the item with its current DelayMS.
        /// </summary>
        void EnqueueTimedCommand()
        {
            this.timedCommandItem.Trace = this.Trace;

            cmdTicks = maxTimeMs + timedCommandItem.StartTicks;
            FunctionBlock.Schema.CommandQueue.EnqueueWithDelay(timedCommandItem);

            if (Trace)
            {
                MsgMfc.SendTraceMessage(this, "EnqueueTimedCommand: " + timedCommandItem.Name);
            }
        }

        #region ---- Serializer ----

        /// <summary>
        /// Writes the version byte, the base data and then a fixed count value; no runtime state of
        /// the sequence is stored.
        /// </summary>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(this.serialVersion);

            base.Serialize(serializer, stream);

            serializer.SerializeCount(stream, 65535);
        }

        /// <summary>
        /// Accepts only version 1, reads the base data and the count back and discards the count,
        /// then resets to STOPPED because runtime state is not stored. Any other version throws; at
        /// the end of the stream ReadByte gives -1, which casts to 255 and also throws.
        /// </summary>
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte sv = (byte)stream.ReadByte();
            if (sv == 1)
            {
                base.DeSerialize(serializer, stream);

                serializer.DeSerializeCount(stream);

                PriorityPortMfcInit();
            }
            else
            {
                throw new NotSupportedException("PriorityPortMfc invalid serializer version: " + sv.ToString());
            }
        }
        #endregion
    }
}
