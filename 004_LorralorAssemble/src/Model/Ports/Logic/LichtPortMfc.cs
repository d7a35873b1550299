/*
 * Implements a light-level control port. It compares a measured Current value against a band of
 * Request plus or minus Toleranz, and steps the OutPercent output up or down until the measurement
 * lies inside that band. ConnectorValueChanged dispatches Active, Inactive, Locked and Presence
 * commands, and re-evaluates the band through OnChangeCurrentValue. All timing uses one shared
 * TimedCommandItem on the schema's command queue, and its callback, CommandEntry, applies the next
 * step. The fields status (0 free run, 1 working, 2 locked) and mode together decide what each
 * callback does, while cmdTicks marks whether a command is pending.
 */
#region Using Directives

using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

#endregion

namespace Lorralor.Assemble.Model.Ports.Logic
{
    /// <summary>
    /// Light-control logic port: holds its inputs, outputs and parameters as PortConnector fields
    /// and writes its own version byte ahead of the base port data when serialized.
    /// </summary>
    public class LichtPortMfc : LogicPortBaseMfc, ISerializeMfc

        #region inner enums

    {
        /// <summary>
        /// Connector numbers handed to each PortConnector; Current and Freigabe use 1 and 2, while
        /// this port's own connectors run from 11 upward.
        /// </summary>
        public enum Connectors : byte
        {
            Current = 1,
            Freigabe = 2,
            Request = 11,
            Locked = 12,
            Active = 13,
            Inactive = 14,
            OutPercent = 15,
            OutStatus = 16,
            WaitSec = 17,
            Toleranz = 18,
            StepPercent = 19,
            DelaySec = 20,
            LockOffMinutes = 21,
            Presence = 22,
            AbsentPercent = 23,
            SwitchOffMinutes = 24,
            StartPercent = 25,
            SignalStart= 26,
            SignalStop = 27
        }

        /// <summary>
        /// Phase inside working status 1: Standard watches the band, Negativ waits DelaySec before
        /// the first correction, Positiv waits WaitSec between further steps, and Absent holds
        /// AbsentPercent until the switch-off timer fires.
        /// </summary>
        private enum LogicMode
        {
            Standard = 0,
            Negativ = 1,
            Positiv = 2,
            Absent = 3
        }

        #endregion

        #region Attributes

        public PortConnector Request;
        public PortConnector Locked;
        public PortConnector Active;
        public PortConnector Inactive;
        public PortConnector OutPercent;
        public PortConnector OutStatus;
        public PortConnector WaitSec;
        public PortConnector Toleranz;
        public PortConnector StepPercent;
        public PortConnector DelaySec;
        public PortConnector LockOffMinutes;
        public PortConnector Presence;
        public PortConnector AbsentPercent;
        public PortConnector SwitchOffMinutes;
        public PortConnector StartPercent;
        public PortConnector SignalStart;
        public PortConnector SignalStop;

        /// <summary>
        /// One command item reused for every timer (delay, wait, unlock, switch-off); Name and
        /// DelayMS are rewritten before each StartCmd, and StopCmd cancels this same item.
        /// </summary>
        private TimedCommandItem cmdItem;
        /// <summary>
        /// Nonzero while a command is pending, holding the item's StartTicks plus
        /// cmdTicksThreshold; StopCmd and CommandEntry reset it to 0, and OnChangeCurrentValue
        /// clears it once DateTime.Now.Ticks has passed it.
        /// </summary>
        private long cmdTicks;
        /// <summary>
        /// At 100 ns per DateTime tick this is ten seconds of grace before a pending command counts
        /// as lost.
        /// </summary>
        private readonly long cmdTicksThreshold = 100000000;
        /// <summary>
        /// Despite the names these hold milliseconds for cmdItem.DelayMS; only SetParameter assigns
        /// them, so each stays 0 until its parameter change is handled.
        /// </summary>
        private long delayTicks;
        private long waitTicks;
        private long lockTicks;
        private long offTicks;
        private string trace;
        /// <summary>
        /// Lower and upper band limits, Request minus and plus Toleranz, recomputed on each
        /// OnChangeCurrentValue pass that gets past its checks.
        /// </summary>
        private double lcv;
        private double hcv;
        /// <summary>
        /// Output level applied by DoStart; reloaded from StartPercent (or 100) when starting from
        /// free run or stopping, and updated by each Feedback step, so an unlock resumes at the
        /// last level.
        /// </summary>
        private double act;
        /// <summary>
        /// 0 free run, 1 working, 2 locked; every change is copied to OutStatus.
        /// </summary>
        private int status;
        private LogicMode mode;
        /// <summary>
        /// Version byte written by Serialize; DeSerialize accepts 1 and 2.
        /// </summary>
        private byte _storeVersion = 2;

        #endregion

        #region Constructor

        public LichtPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Licht)
        {
            // Builds all connectors and the command item, which also runs Restart.
            ZBildeConnectors();
        }

        #endregion

        #region Create Connectors

        /// <summary>
        /// Creates and configures every connector, lists them in ConnectorList, prepares the
        /// command item and resets state; Restart must come last because it writes to OutStatus,
        /// OutPercent and the command inputs created here.
        /// </summary>
        private void ZBildeConnectors()
        {
            CanChangeConfig = false;

            // Current and Request get identical value settings, since OnStandard and Feedback
            // compare Current directly against Request plus or minus Toleranz.
            Current = new PortConnector(this, (byte)Connectors.Current, true, false,
                new PortConnectorValues(PortConnectorValueTypes.Luefter, 0, 150, 1950));
            Current.CanChangeLimits = true;
            Current.SignalUnchangedValues = true;
            Current.IsImportantForLogic = true;

            Request = new PortConnector(this, (byte)Connectors.Request, true, false,
                new PortConnectorValues(PortConnectorValueTypes.Luefter, 0, 150, 1950));
            Request.Send2Flash = true;
            Request.CanChangeLimits = true;
            Request.IsImportantForLogic = true;

            Active = new PortConnector(this, (byte)Connectors.Active, true, false,
                PortConnectorValueTypes.Int);
            Active.Send2Flash = false;
            Active.CanChangeLimits = false;

            Inactive = new PortConnector(this, (byte)Connectors.Inactive, true, false,
                PortConnectorValueTypes.Int);
            Inactive.Send2Flash = false;
            Inactive.CanChangeLimits = false;

            Locked = new PortConnector(this, (byte)Connectors.Locked, true, false,
                PortConnectorValueTypes.Int);
            Locked.Send2Flash = false;
            Locked.CanChangeLimits = false;

            Presence = new PortConnector(this, (byte)Connectors.Presence, true, false,
                PortConnectorValueTypes.Int);
            Presence.Send2Flash = false;
            Presence.CanChangeLimits = false;

            // Feedback keeps this output between 0 and 100 when stepping it.
            OutPercent = new PortConnector(
                this, (byte)Connectors.OutPercent, false, true,
                new PortConnectorValues(PortConnectorValueTypes.Luefter, 0, 0, 100));
            OutPercent.Send2Flash = false;
            OutPercent.CanChangeLimits = false;

            // Mirrors status, which only takes 0, 1 or 2.
            OutStatus = new PortConnector(
                this, (byte)Connectors.OutStatus, false, true,
                new PortConnectorValues(PortConnectorValueTypes.Luefter, 0, 0, 2));
            OutStatus.Send2Flash = false;
            OutStatus.CanChangeLimits = false;

            // With a Request of 500 and this default Toleranz of 32 the band becomes 468 to 532.
            Toleranz = new PortConnector(
                this, (byte)Connectors.Toleranz, false, false,
                new PortConnectorValues(PortConnectorValueTypes.Luefter, 0, 1, 200));
            Toleranz.Value = 32;
            Toleranz.Send2Flash = true;
            Toleranz.CanChangeLimits = true;
            Toleranz.IsImportantForLogic = true;

            // Once SetParameter handles it, the default 30 seconds becomes 30000 in delayTicks,
            // the wait before the first correction step.
            DelaySec = new PortConnector(
                this, (byte)Connectors.DelaySec, false, false,
                new PortConnectorValues(PortConnectorValueTypes.Luefter, 3, 0, 600));
            DelaySec.Send2Flash = true;
            DelaySec.Value = 30;
            DelaySec.CanChangeLimits = true;

            // The default 10 seconds becomes 10000 ms in waitTicks, the pause between feedback
            // steps.
            WaitSec = new PortConnector(
                this, (byte)Connectors.WaitSec, false, false,
                new PortConnectorValues(PortConnectorValueTypes.Luefter, 2, 0.1, 120));
            WaitSec.Value = 10;
            WaitSec.Send2Flash = true;
            WaitSec.CanChangeLimits = true;

            // Amount added to or taken from OutPercent per feedback step; StopValues stops control
            // when it is not above zero.
            StepPercent = new PortConnector(
                this, (byte)Connectors.StepPercent, false, false,
                new PortConnectorValues(PortConnectorValueTypes.Luefter, 2, 0.1, 100));
            StepPercent.Value = 4;
            StepPercent.Send2Flash = true;
            StepPercent.CanChangeLimits = false;
            StepPercent.IsImportantForLogic = true;

            // The default 60 minutes becomes 3600000 ms in lockTicks, the time status 2 lasts
            // before control resumes.
            LockOffMinutes = new PortConnector(
                this, (byte)Connectors.LockOffMinutes, false, false,
                new PortConnectorValues(PortConnectorValueTypes.Luefter, 1, 0, 600));
            LockOffMinutes.Value = 60;
            LockOffMinutes.Send2Flash = true;
            LockOffMinutes.CanChangeLimits = true;

            // Level set by CmdAbsent; when positive it is also the floor below which a downward
            // step switches to Absent instead.
            AbsentPercent = new PortConnector(
                this, (byte)Connectors.AbsentPercent, false, false,
                new PortConnectorValues(PortConnectorValueTypes.Luefter, 1, 0, 100));
            AbsentPercent.Value = 10;
            AbsentPercent.Send2Flash = true;
            AbsentPercent.CanChangeLimits = false;

            // The default 30 minutes becomes 1800000 ms in offTicks, the time the absent level is
            // held before DoStop.
            SwitchOffMinutes = new PortConnector(
                this, (byte)Connectors.SwitchOffMinutes, false, false,
                new PortConnectorValues(PortConnectorValueTypes.Luefter, 1, 0, 600));
            SwitchOffMinutes.Value = 30;
            SwitchOffMinutes.Send2Flash = true;
            SwitchOffMinutes.CanChangeLimits = true;

            // Level that act takes when control starts from free run or after a stop.
            StartPercent = new PortConnector(
                this, (byte)Connectors.StartPercent, false, false,
                new PortConnectorValues(PortConnectorValueTypes.Luefter, 1, 0, 100));
            StartPercent.Value = 100;
            StartPercent.Send2Flash = true;
            StartPercent.CanChangeLimits = false;

            // The two signal connectors are always created, but listed below only for schema
            // version 23 or later; SetSerializeCompatiblity can later add or remove them.
            ZBildeSignalStart();
            ZBildeSignalStop();

            ConnectorList.Add(Current);
            ConnectorList.Add(Request);
            ConnectorList.Add(Active);
            ConnectorList.Add(Inactive);
            ConnectorList.Add(Locked);
            ConnectorList.Add(Presence);
            ConnectorList.Add(OutPercent);
            ConnectorList.Add(OutStatus);
            ConnectorList.Add(Toleranz);
            ConnectorList.Add(DelaySec);
            ConnectorList.Add(WaitSec);
            ConnectorList.Add(StartPercent);
            ConnectorList.Add(StepPercent);
            ConnectorList.Add(AbsentPercent);
            ConnectorList.Add(LockOffMinutes);
            ConnectorList.Add(SwitchOffMinutes);

            if (FunctionBlock != null && FunctionBlock.Schema != null && FunctionBlock.Schema.VersionNumber >= 23)
            {
                ConnectorList.Add(SignalStart);
                ConnectorList.Add(SignalStop);
            }

            // Prefix for every debug line of this port, built from its function-block address.
            trace = "Port4." + FBAddress.ToString();
            // CommandEntry is the callback for every timer this port starts.
            cmdItem = new TimedCommandItem(0, CommandEntry, null);
            cmdItem.Name = "Init";
            Restart();
        }


        /// <summary>
        /// A positive SignalStart makes an Active command set OutPercent with a signal instead of
        /// through ChangeValueWithoutSignal; it starts at Min, which keeps the silent path.
        /// </summary>
        private void ZBildeSignalStart()
        {
            SignalStart = new PortConnector(
                this, (byte)Connectors.SignalStart, false, false,
                PortConnectorValueTypes.Int);
            SignalStart.Send2Flash = true;
            SignalStart.CanChangeLimits = false;
            SignalStart.Value = SignalStart.Min;
        }

        /// <summary>
        /// A positive SignalStop makes an Inactive command set OutPercent to its minimum with a
        /// signal; it starts at Min, which keeps the silent path.
        /// </summary>
        private void ZBildeSignalStop()
        {
            SignalStop = new PortConnector(
                this, (byte)Connectors.SignalStop, false, false,
                PortConnectorValueTypes.Int);
            SignalStop.Send2Flash = true;
            SignalStop.CanChangeLimits = false;
            SignalStop.Value = SignalStop.Min;
        }

        /// <summary>
        /// OnChangeCurrentValue returns early while the schema is not running, so the band is
        /// checked once more as soon as it starts.
        /// </summary>
        public override void  SchemaStarted()
        {
 	        base.SchemaStarted();
            OnChangeCurrentValue();
         }
        public override void Dispose()
        {
            DisposeConnector(ref Request);
            DisposeConnector(ref Active);
            DisposeConnector(ref Inactive);
            DisposeConnector(ref Locked);
            DisposeConnector(ref Presence);
            DisposeConnector(ref OutPercent);
            DisposeConnector(ref OutStatus);
            DisposeConnector(ref Toleranz);
            DisposeConnector(ref DelaySec);
            DisposeConnector(ref WaitSec);
            DisposeConnector(ref StartPercent);
            DisposeConnector(ref StepPercent);
            DisposeConnector(ref LockOffMinutes);
            DisposeConnector(ref SwitchOffMinutes);
            DisposeConnector(ref SignalStart);
            DisposeConnector(ref SignalStop);

            base.Dispose();
        }

        #endregion

        #region Daten-Methoden

        /// <summary>
        /// Returns to free run with an invalid-output marker and clears the four command inputs; it
        /// does not cancel a pending command or reset act, so a late callback only finds status 0.
        /// </summary>
        private void Restart()
        {
            status = 0;
            OutStatus.Value = status;
            OutPercent.Value = NullReasons.NotValue;
            mode = LogicMode.Standard;
            Active.Value = Active.Min;
            Inactive.Value = Inactive.Min;
            Locked.Value = Locked.Min;
            Presence.Value = Presence.Min;
            if(Trace)
            LogMfc.Debug(trace + ": Restarted");
        }

        public override void OnFreigabeChanged()
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                // When enabled, the band check resumes; when disabled, only the pending timer is
                // cancelled, while status and OutPercent stay as they are.
                if (FreigabeEuI)
                {
                    if (Trace)
                        LogMfc.Debug(trace + ": Start");
                    OnChangeCurrentValue();
                }
                else
                {
                    if (Trace)
                        LogMfc.Debug(trace + ": Stop");
                    Stop();
                }
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        void Stop()
        {
            StopCmd();
        }

        /// <summary>
        /// Cancels the queued item only when cmdTicks marks it pending, and clears the marker so a
        /// late CommandEntry call is ignored.
        /// </summary>
        void StopCmd()
        {
            if (cmdTicks > 0)
            {
                FunctionBlock.Schema.CommandQueue.Cancel(cmdItem);
                cmdTicks = 0;
                if (Trace)
                    LogMfc.Debug(trace + ": Cancelled " + cmdItem.Name);
            }
        }

        /// <summary>
        /// Stop-Ursachen
        /// </summary>
        bool StopValues()
        {
            // The non-short-circuit | evaluates all four checks; missing Current, Request or
            // Toleranz, or a StepPercent not above zero, runs Restart and marks OutPercent with
            // NotEnoughValues, so a true result leaves status at 0.
            if (!Current.Value.HasValue | !Request.Value.HasValue |
                !Toleranz.Value.HasValue | !StepPercent.Value.HasValueGT0)
            {
                if (Trace)
                    LogMfc.Debug(trace + ": Not enough values");
                Restart();
                OutPercent.Value = NullReasons.NotEnoughValues;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Dispatches one changed connector under LockObject; exceptions are reported through
        /// MsgMfc.SendCVCException instead of leaving the method.
        /// </summary>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                base.ConnectorValueChanged(connector);

                // A positive Locked switches to status 2 and starts the unlock timer; when it
                // fires, CommandEntry calls DoStart(true) and the output returns to act.
                if (connector == Locked && Locked.Value.HasValueGT0)
                {
                    if (Trace)
                        LogMfc.Debug(trace + ": Start locked-Timer");
                    StopCmd();
                    status = 2;
                    OutStatus.Value = status;
                    cmdItem.DelayMS = lockTicks;
                    cmdItem.Name = "Unlock";
                    StartCmd();
                    Active.Value = Active.Min;
                    Inactive.Value = Inactive.Min;
                }
                else if (connector == Active && Active.Value.HasValueGT0)
                {
                    if (Trace)
                        LogMfc.Debug(trace + ": Command Active");
                    StopCmd();
                    if ((SignalStart != null) && (SignalStart.Value.HasValueGT0))
                    {
                        DoStart(true);
                    }
                    else
                    {
                        DoStart(false);
                    }
                    Inactive.Value = Inactive.Min;
                    Locked.Value = Locked.Min;
                }
                else if (connector == Inactive && Inactive.Value.HasValueGT0)
                {
                    if (Trace)
                        LogMfc.Debug(trace + ": Command Inactive");
                    StopCmd();
                    if ((SignalStop != null) && (SignalStop.Value.HasValueGT0))
                    {
                        DoStop(true);
                    }
                    else
                    {
                        DoStop(false);
                    }
                    Active.Value = Active.Min;
                    Locked.Value = Locked.Min;
                }

                else if (connector == Presence)
                {
                    // nur im Arbeitsmodus
                    if (status == 1)
                    {
                        // In working status, presence becoming high resumes control at act with a
                        // signalled output, and presence becoming low switches to the absent level
                        // and its switch-off timer.
                        if (Presence.Value.HasValueGT0)
                        {
                            if (Trace)
                                LogMfc.Debug(trace + ": Presence became high");
                            StopCmd();
                            DoStart(true);
                        }
                        else
                        {
                            if (Trace)
                                LogMfc.Debug(trace + ": Presence became low");
                            StopCmd();
                            CmdAbsent();
                        }
                    }
                }

                else if (connector == Current)
                {
                    if (Trace)
                        LogMfc.Debug(trace + ": Current: " + Current.Value.ToString());
                    OnChangeCurrentValue();
                }
                else if (connector == Request || connector == Toleranz)
                {
                    if (Trace)
                        LogMfc.Debug(trace + ": Request or tolerance");
                    // A new setpoint or tolerance shifts the band, so it is re-evaluated like a
                    // new measurement.
                    OnChangeCurrentValue();
                }
                else if (connector.IsParameter)
                {
                    if (Trace)
                        LogMfc.Debug(trace + ": Parameter");
                    // Only the four timing parameters change state here; StepPercent,
                    // AbsentPercent and StartPercent are read directly where used.
                    SetParameter(connector);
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

        /// <summary>
        /// Sets the output to AbsentPercent when that has a value and enters Absent mode; with a
        /// positive SwitchOffMinutes the switch-off timer starts and its callback calls
        /// DoStop(true), otherwise the level is held until the next band check ends the absent
        /// phase.
        /// </summary>
        void CmdAbsent()
        {
            if (AbsentPercent.Value.HasValue)
                OutPercent.Value = AbsentPercent.Value;
            mode = LogicMode.Absent;
            if (offTicks > 0)
            {
                if (Trace)
                    LogMfc.Debug(trace + ": Absent " + OutPercent.Value.ToString() + "% -> start power-off-Timer");
                cmdItem.DelayMS = offTicks;
                cmdItem.Name = "SwitchOff";
                StartCmd();

            }
            else
            {
                if (Trace)
                    LogMfc.Debug(trace + ": Absent " + OutPercent.Value.ToString() + "% -> No power-off-Timer");
            }
        }
        /// <summary>
        /// Drops the output to its minimum, signalled only when abs is true, returns to free run
        /// and reloads act from StartPercent (or 100) for the next start.
        /// </summary>
        void DoStop(bool abs)
        {
            if (abs)
            {
                OutPercent.Value = OutPercent.Min;
            }
            else
            {
                OutPercent.ChangeValueWithoutSignal(OutPercent.Min, DateTime.Now.Ticks);
            }
            status = 0;
            OutStatus.Value = status;
            act = (StartPercent.Value.HasValue) ? StartPercent.Value.Value : 100;
        }
        /// <summary>
        /// Converts timing parameters into milliseconds: seconds times 1000, minutes times 60000,
        /// e.g. WaitSec 10 gives 10000 and SwitchOffMinutes 30 gives 1800000; a missing or
        /// non-positive value gives 0, so the next timer fires without delay.
        /// </summary>
        void SetParameter(object c)
        {
            if (c == DelaySec)
                delayTicks = (DelaySec.Value.HasValueGT0) ? (long)(DelaySec.Value.Value * 1000) : 0;
            else if (c == WaitSec)
                waitTicks = (WaitSec.Value.HasValueGT0) ? (long)(WaitSec.Value.Value * 1000) : 0;
            else if (c == LockOffMinutes)
                lockTicks = (LockOffMinutes.Value.HasValueGT0) ? (long)(LockOffMinutes.Value.Value * 60000) : 0;
            else if (c == SwitchOffMinutes)
                offTicks = (SwitchOffMinutes.Value.HasValueGT0) ? (long)(SwitchOffMinutes.Value.Value * 60000) : 0;
        }

        /// <summary>
        /// Queue callback for every timer; it acts only while cmdTicks still marks the item
        /// pending, so cancelled or lost commands are just traced, and every path returns
        /// ResultInfo.OK.
        /// </summary>
        ResultInfo CommandEntry(object c)
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                var r = ResultInfo.OK;
                if (cmdTicks > 0)
                {
                    cmdTicks = 0;
                    if (Trace)
                        LogMfc.Debug(trace + ": CommandEntry " + cmdItem.Name);
                }
                else
                {
                    MsgMfc.SendTraceMessage(this, "Cmd from command queue ignored " + cmdItem.Name);
                    return r;
                }
                if (!FreigabeEuI)
                {
                    return r;
                }
                // StopValues has already reset status and the output when it returns true.
                if (StopValues())
	            {
                    return r;
	            }
                // Status 0 only traces; in status 2 the unlock time has passed and control resumes
                // at act with a signalled output.
                switch (status)
                {
                    case 0: // freier Lauf
                        MsgMfc.SendTraceMessage(this, "Free run " + cmdItem.Name);
                        break;
                    case 2: // Verriegelung
                        if (Trace)
                            LogMfc.Debug(trace + ": Lock after " + cmdItem.Name + "; change status");
                        DoStart(true);
                        break;

                    case 1: // Arbeitsmodus

                        // Negativ (after DelaySec) and Positiv (after WaitSec) apply one feedback
                        // step, Absent means the switch-off time passed, and Standard only traces.
                        switch (mode)
                        {
                            
                            case LogicMode.Standard:
                                MsgMfc.SendTraceMessage(this, "Jam " + cmdItem.Name);
                                break;
                            case LogicMode.Negativ:
                                // Feedback reads OutPercent.Value.Value, so an output without a
                                // value is set to 0 first.
                                if (!OutPercent.Value.HasValue)
                                    OutPercent.Value = 0;
                                Feedback();
                                break;
                            case LogicMode.Positiv:
                                Feedback();
                                break;
                            case LogicMode.Absent:
                                DoStop(true);
                                break;
                            default:
                                break;
                        }
                        break;


                    default:
                        break;
                }

                return r;
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        /// <summary>
        /// From status 2 control resumes at the existing act, from status 0 act is reloaded from
        /// StartPercent (or 100), and in status 1 act is kept; the output is then set to act and
        /// the band re-checked in Standard mode.
        /// </summary>
        void DoStart(bool absolut)
        {
            switch (status)
            {
                case 2:
                    status = 1;
                    OutStatus.Value = status;
                    break;
                case 0:
                    act = (StartPercent.Value.HasValue) ? StartPercent.Value.Value : 100;
                    status = 1;
                    OutStatus.Value = status;
                    break;
            }

            if (absolut)
                OutPercent.Value = act;
            else
                OutPercent.ChangeValueWithoutSignal(act, DateTime.Now.Ticks);

            mode = LogicMode.Standard;
            OnChangeCurrentValue();
        }



        /// <summary>
        /// Band check that runs only while the schema runs and status is 1; that test happens
        /// before the lock is taken.
        /// </summary>
        void OnChangeCurrentValue()
        {
            if (!(FunctionBlock.Schema.IsRunning && status == 1))
            {
                return;
            }
            MonitorExt.Enter2(LockObject, this);
            // A pending command whose deadline has passed is traced as lost and its marker
            // cleared, so its late callback will be ignored.
            if (cmdTicks > 0)
            {
                if (DateTime.Now.Ticks > cmdTicks)
                {
                    MsgMfc.SendTraceMessage(this, "Command lost " + cmdItem.ToString());
                    cmdTicks = 0;
                }
            }
            try
            {
                if (FreigabeEuI)
                {
                    if (StopValues())
                    {
                        // StopValues has already reset status to 0; Stop then cancels any pending
                        // timer.
                        Stop();
                        return;
                    }
                    // E.g. Request 500 and Toleranz 32 give lcv 468 and hcv 532.
                    lcv = Request.Value.Value - Toleranz.Value.Value;
                    hcv = Request.Value.Value + Toleranz.Value.Value;
                    switch (mode)
                    {
                        case LogicMode.Standard:
                            OnStandard();
                            break;

                        case LogicMode.Negativ:
                        case LogicMode.Positiv:
                            // In a correction phase, reaching the band cancels the timer and
                            // returns to Standard; outside the band the pending timer keeps
                            // running.
                            if (Current.Value.Value >= lcv & Current.Value.Value <= hcv)
                            {
                                StopCmd();
                                mode = LogicMode.Standard;
                                OnStandard();
                            }

                            break;
                        // Any new value while absent ends the absent phase, and OnStandard may
                        // start a new delay at once.
                        case LogicMode.Absent:
                            StopCmd();
                            mode = LogicMode.Standard;
                            OnStandard();
                            break;
                        default:
                            break;
                    }

                }
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        /// <summary>
        /// Starts the correction delay when the measurement is below the band and the output can
        /// still rise (no value, or below 100), or above the band and the output is above zero;
        /// &amp; and &amp;&amp; both bind tighter than ||, so these are two separate alternatives.
        /// E.g. band 468 to 532, Current 400 and OutPercent 50 start "Delay out".
        /// </summary>
        private void OnStandard()
        {
            if (Current.Value.Value < lcv & (!OutPercent.Value.HasValue || OutPercent.Value.Value < 100) ||
                Current.Value.Value > hcv && OutPercent.Value.HasValueGT0)
            {
                mode = LogicMode.Negativ;
                cmdItem.DelayMS = delayTicks;
                cmdItem.Name = "Delay out";
                StartCmd();
            }
        }

        /// <summary>
        /// One control step: below the band the output rises, above it falls, and each step
        /// schedules the next check after WaitSec; inside the band, or already at 100 or 0, the
        /// timer is cancelled and mode returns to Standard.
        /// </summary>
        void Feedback()
        {
            if (Current.Value.Value < lcv)
            {
                if (OutPercent.Value.Value < 100)
                {
                    // E.g. OutPercent 98 with StepPercent 4 is capped at 100.
                    act = Math.Min(OutPercent.Value.Value + StepPercent.Value.Value, 100);
                    OutPercent.Value = act;
                    CmdIntMode();
                    if (Trace)
                        LogMfc.Debug(trace + ": Feedback +, Out = " + OutPercent.Value.ToString());
                    return;
                }
            }
            if (Current.Value.Value > hcv)
            {
                if (OutPercent.Value.Value > 0)
                {
                    // If the lowered value would reach AbsentPercent or less, the port goes absent
                    // instead: OutPercent 12, StepPercent 4 and AbsentPercent 10 give d = 8, so
                    // CmdAbsent sets 10 rather than 8; with AbsentPercent missing or 0 the output
                    // can fall to 0.
                    double d = OutPercent.Value.Value - StepPercent.Value.Value;
                    if (AbsentPercent.Value.HasValueGT0)
                    {
                        if (d <= AbsentPercent.Value.Value)
                        {
                            CmdAbsent();
                            return;
                        }
                    }
                    act = Math.Max(d, 0);
                    OutPercent.Value = act;
                    CmdIntMode();
                    if (Trace)
                        LogMfc.Debug(trace + ": Feedback -, Out = " + OutPercent.Value.ToString());
                    return;
                }
            }
            if (Trace)
                LogMfc.Debug(trace + ": Nothing to correct, Out = " + OutPercent.Value.ToString());
            // Idealfall -> auf Standardmodus wechseln und Zähler löschen
            StopCmd();
            mode = LogicMode.Standard;
        }

        /// <summary>
        /// Positiv marks that a step has been applied and the next check follows after WaitSec.
        /// </summary>
        void CmdIntMode()
        {
            mode = LogicMode.Positiv;
            cmdItem.DelayMS = waitTicks;
            cmdItem.Name = "Tol.cont";
            StartCmd();

        }

        /// <summary>
        /// Marks the item pending with a deadline ten seconds past its StartTicks, then enqueues it
        /// with its current DelayMS; the item's Trace follows the port's.
        /// </summary>
        void StartCmd()
        {
            cmdItem.Trace = Trace;
            cmdTicks = cmdTicksThreshold + cmdItem.StartTicks;
            FunctionBlock.Schema.CommandQueue.EnqueueWithDelay(cmdItem);
            if (Trace)
                LogMfc.Debug(trace + ": Wait: " + cmdItem.Name);
        }
        #endregion
        #region Serialisierung

        /// <summary>
        /// For V501 and older, SignalStart and SignalStop are removed; for newer versions they are
        /// rebuilt with their Min defaults and listed again when missing.
        /// </summary>
        public override void SetSerializeCompatiblity(SerializeVersion version)
        {
            base.SetSerializeCompatiblity(version);

            if (version <= SerializeVersion.V501)
            {
                #region 5.00 and older

                RemoveNewFeatureConnector(ref SignalStart);
                RemoveNewFeatureConnector(ref SignalStop);

                #endregion
            }
            else
            {
                #region 5.10 and newer

                if (SignalStart == null)
                {
                    ZBildeSignalStart();
                    ConnectorList.Add(SignalStart);
                }
                if (SignalStop == null)
                {
                    ZBildeSignalStop();
                    ConnectorList.Add(SignalStop);
                }

                #endregion
            }

        }
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // The version byte precedes the base data, and DeSerialize reads it first.
            stream.WriteByte(_storeVersion);
            base.Serialize(serializer, stream);

        }

        public void DeSerialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            // ReadByte returns -1 at the end of the stream, which the cast turns into 255, so that
            // case ends in the unknown-version exception.
            var storeVersion = (byte)stream.ReadByte();
            switch (storeVersion)
            {
                // Versions 1 and 2 are read the same way, and Restart afterwards means runtime
                // state such as status, mode and act is never restored from the stream.
                case 1:
                    base.DeSerialize(serializer, stream);
                    Restart();
                    break;

                case 2:
                    base.DeSerialize(serializer, stream);
                    Restart();
                    break;

                default:
                    throw new NotSupportedException("Unknown Version " + storeVersion.ToString());
            }
        }
        #endregion
    }
}
