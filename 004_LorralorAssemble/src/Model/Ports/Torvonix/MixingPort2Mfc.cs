/*
 * Regulates a measured value (Current) toward a setpoint (SollTemp) by switching on one of two
 * Bool outputs, Waermer or Kaelter, for a computed time and then waiting Messzeit before judging
 * the result again. New Current values go into a three-sample history. A parabola through those
 * samples gives the slope now and one Laufzeit ahead: OnCurrentChanged uses them to decide whether
 * a change is urgent, and Regulate uses them to choose direction, step size and reverse pulses.
 * Timing runs on the schema's CommandQueue, where a finished move command starts the measure
 * command, whose callback calls Regulate again; _activeCommand names the one command a callback
 * expects, so stale callbacks are reported and dropped. When the port is disabled it drives to the
 * DownPos end and stops after three Laufzeit, and an AbsBaseMfc helper can request alternating
 * full runs.
 */
using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Torvonix
{
    /// <summary>
    /// Members used here but not declared (Current, ConnectorList, LockObject, FreigabeEuI,
    /// FreigabeExt, Trace, FunctionBlock) come from LogicPortBaseMfc; DelaySEC and RuntimeSEC
    /// forward to _absBase, and Serialize and DeSerialize handle the stream format.
    /// </summary>
    public class MixingPort2Mfc : LogicPortBaseMfc, ISerializeMfc, IAbsPortConfig
    {
        /// <summary>
        /// Helper created near the end of Initialize and set to null in Dispose. It holds DelaySEC
        /// and RuntimeSEC, is told through OnOffChanged whether the outputs are stopped (true) or
        /// driving (false), and raises StateChanged, which OnAbsStateChanged handles.
        /// </summary>
        protected AbsBaseMfc _absBase;

        /// <summary>
        /// Laufzeit is treated as seconds: pulse lengths are a percentage of it, a run longer than
        /// it marks an end position, and full runs last three times it. Position, Waermer, Kaelter
        /// and Percentage are written by this class, the other connectors are read.
        /// </summary>
        public PortConnector Laufzeit;
        public PortConnector Messzeit;
        public PortConnector Position;
        public PortConnector DownPos;
        public PortConnector SollTemp;
        public PortConnector Waermer;
        public PortConnector Kaelter;
        public PortConnector Toleranz;
        public PortConnector Invers;
        public PortConnector MaxMove;
        public PortConnector Percentage;

        /// <summary>
        /// Optional pair; while either is null or has no value, Regulate keeps MaxMove and the
        /// divisor unchanged.
        /// </summary>
        public PortConnector NearArea;
        public PortConnector MaxMoveNearArea;

        /// <summary>
        /// Byte ids handed to each PortConnector constructor; Current and Freigabe use 1 and 2, the
        /// port's own connectors 11 to 23.
        /// </summary>
        public enum Connectors : byte
        {
            Current = 1,
            Freigabe = 2,
            Laufzeit = 11,
            Messzeit = 12,
            Position = 13,
            SollTemp = 14,
            Waermer = 15,
            Kaelter = 16,
            DownPos = 17,
            Toleranz = 18,
            Invers = 19,
            MaxMove = 20,
            Percentage = 21,
            NearArea = 22,
            MaxMoveNearArea = 23
        }

        /// <summary>
        /// Cast to byte and written to Position, whose limits are 0 to 7; Regulate and
        /// OnInversChanged test _positionValue against 5.0 (ON_WARM) and 1.0 (ON_COLD) directly.
        /// </summary>
        public enum Values : byte // reihenfolge nich aendern, da teilweise numerisch verglichen wird!!!
        {
            NOT_AVAILABLE = 0,
            ON_COLD = 1,
            ON_THE_WAY_COLD = 2,
            ON_POSITION = 3, // slight warmer or colder position without any change and wait
            ON_THE_WAY_WARM = 4,
            ON_WARM = 5,
            ON_INTERRUPTED_POSITION = 6, // any position without measurement waiting
            ON_WAITING = 7 // mixing engine in measurement waiting time
        }

        /// <summary>
        /// Starts at 101, so TO_WARM is 102 and TO_COLD 103. Reverse pulses in Regulate leave the
        /// direction unchanged, and Stop sets it back to STOPPED.
        /// </summary>
        private enum MoveDirection : byte
        {
            STOPPED = 101,
            TO_WARM,
            TO_COLD
        }

        private MoveDirection Direction
        {
            get => _direction;
            set => _direction = value;
        }

        private MoveDirection _direction;

        /// <summary>
        /// Built once from FBAddress and appended to each of the four command names.
        /// </summary>
        private string _commandSuffix;

        /// <summary>
        /// Three-point history for CalculateSlopes: times in seconds relative to the newest sample
        /// (_time3) with the matching Current values, oldest in slot 1; ResetHistory zeroes them.
        /// </summary>
        private double _time1, _time2, _time3, _temp1, _temp2, _temp3;

        /// <summary>
        /// Absolute seconds (DateTime ticks / 10,000,000) of the previous sample, used by AddSample
        /// to shift the older slot times.
        /// </summary>
        private double _lastSampleSeconds;

        /// <summary>
        /// Until this time, a stopped Regulate that still finds the valve at _endPosition sets
        /// moveAllowed false. DateTime.MinValue means no block; Interrupt and ResetValues restore
        /// it.
        /// </summary>
        private DateTime _endPositionBlockedUntil = DateTime.MinValue;

        /// <summary>
        /// Counts pulses started by Regulate; set back to 0 when a drive is stopped inside the
        /// band.
        /// </summary>
        private int _moveCount;

        /// <summary>
        /// How often a stopped Regulate has found the valve at the same end. It is 1 on the first
        /// arrival, with a 30-minute block, and rises with a one-hour block each time an expired
        /// block is passed. It is 0 when the valve is elsewhere or after Interrupt.
        /// </summary>
        private int _endPositionCount;

        /// <summary>
        /// The end (ON_COLD or ON_WARM) that _endPositionCount refers to, or NOT_AVAILABLE.
        /// </summary>
        private Values _endPosition;

        /// <summary>
        /// Divides MaxMove into the largest allowed step, so larger values mean smaller steps.
        /// Starts at 8 and ResetHistory returns it to 8; OnCurrentChanged and AdjustDivisor change
        /// it.
        /// </summary>
        private int _divisor = 8;

        /// <summary>
        /// Current minus target at this and at the previous Regulate, with the UtcNow ticks of both
        /// calls. Regulate derives the approach rate from their differences and copies current into
        /// last at its end. All four are zeroed on schema start, on reset and before driving to the
        /// down position.
        /// </summary>
        private double _lastDeviation, _deviation, _lastTicks, _currentTicks;

        /// <summary>
        /// Pulse length in milliseconds for the current step; -1 after Regulate stops at an end, so
        /// no move command is queued.
        /// </summary>
        private int _moveMs;

        /// <summary>
        /// Absolute value of Percentage plus _deviation, the intermediate term of CalculateStep.
        /// </summary>
        private double _scaledPercentage;

        /// <summary>
        /// Step size in percent chosen by CalculateStep; UpdatePercentage moves Percentage by it,
        /// and Regulate scales Laufzeit by it to get _moveMs.
        /// </summary>
        private double _stepPercent;

        /// <summary>
        /// Milliseconds driven warmer in consecutive forward steps of Regulate; a forward colder
        /// step zeroes it, and once it exceeds Laufzeit seconds Regulate marks ON_WARM.
        /// </summary>
        private long _warmRunMs;

        /// <summary>
        /// Same for the colder direction, marking ON_COLD.
        /// </summary>
        private long _coldRunMs;

        /// <summary>
        /// 100,000,000 ticks of 100 ns, i.e. 10 seconds. For this long after the active command
        /// started, OnCurrentChanged ignores readings that are not urgent.
        /// </summary>
        private long _commandBlockTicks = 100000000L;

        /// <summary>
        /// Internal Values state as a number. Position may show _lastEndPosition instead, but this
        /// field always holds the state itself; Initialize sets it before any regulation reads it.
        /// </summary>
        private DoubleN _positionValue;

        /// <summary>
        /// True until the first CalculateStep after schema start, reset or MoveToDownPosition; that
        /// step is MaxMove / divisor, and later steps are derived from Percentage.
        /// </summary>
        private bool _firstStep = true;

        /// <summary>
        /// Samples taken since ResetHistory, capped at 5; OnCurrentChanged needs more than 2, a
        /// filled three-slot history, before treating a steep slope as a fast change.
        /// </summary>
        private int _sampleCount;

        /// <summary>
        /// End position the valve was last known at, or ON_POSITION once it has left that end;
        /// SetPosition shows it on Position while the state is ON_INTERRUPTED_POSITION or
        /// ON_WAITING.
        /// </summary>
        private Values _lastEndPosition;

        /// <summary>
        /// Sink port of Waermer's single source connection, or null; used for Kombi pairing.
        /// </summary>
        private PortBaseMfc _warmerPort;

        /// <summary>
        /// Sink port of Kaelter's single source connection, or null; used for Kombi pairing.
        /// </summary>
        private PortBaseMfc _colderPort;

        /// <summary>
        /// The one command whose callback is expected next. Each callback proceeds only when it
        /// matches or nothing is active, and otherwise reports CommandQueueCommandError.
        /// _fullRunCommand and _absCommand are queued without being made active.
        /// </summary>
        private TimedCommandItem _activeCommand;

        /// <summary>
        /// Waits Messzeit after a pulse; its callback calls Regulate.
        /// </summary>
        private TimedCommandItem _measureCommand;

        /// <summary>
        /// Ends a pulse after _moveMs; Regulate sets its delay before each start.
        /// </summary>
        private TimedCommandItem _moveCommand;

        /// <summary>
        /// Fires three Laufzeit after MoveToDownPosition and stops the drive at its end.
        /// </summary>
        private TimedCommandItem _fullRunCommand;

        /// <summary>
        /// Period of the alternating full runs requested by _absBase; its callback queues it again
        /// while that state stays on.
        /// </summary>
        private TimedCommandItem _absCommand;

        /// <summary>
        /// True only while Interrupt runs, which makes IsActive false for any code called from
        /// within it.
        /// </summary>
        private bool _isInterrupting;

        /// <summary>
        /// True while OnMeasureCommand runs; OnCurrentChanged skips non-urgent readings while it is
        /// set.
        /// </summary>
        private bool _inMeasureCommand;

        /// <summary>
        /// Connector driving Current through its single sink connection. Its SignalUnchangedValues
        /// is switched on while connected and off again when the connection goes.
        /// </summary>
        private PortConnector _currentSource;

        /// <summary>
        /// Set by Regulate when slopeAhead points the way Direction drives (rising while TO_WARM,
        /// falling while TO_COLD); it steers AdjustDivisor and the reverse decision.
        /// </summary>
        private bool _trendMatchesDirection;

        /// <summary>
        /// Last seen Invers state, kept only so OnInversChanged can detect a change; MoveWarmer and
        /// MoveColder read Invers itself.
        /// </summary>
        private bool _isInverted;

        /// <summary>
        /// SollTemp rounded to its decimal places at the last Regulate; OnSollTempChanged compares
        /// a new SollTemp with it.
        /// </summary>
        private double _targetTemp;

        /// <summary>
        /// Set when Waermer or Kaelter change and cleared at the end of each Regulate.
        /// </summary>
        private bool _outputChanged;

        /// <summary>
        /// Returned by OnValue; that setter ignores assignments, so it stays 100.
        /// </summary>
        protected double _onValue = 100;

        /// <summary>
        /// Square root of _targetTemp × _scaledPercentage from the last CalculateStep.
        /// </summary>
        private double _geometricMean;

        /// <summary>
        /// Format byte written first by Serialize; DeSerialize accepts 1 and 2.
        /// </summary>
        private byte _serializeVersion = 2;

        /// <summary>
        /// Passes PortTypes.Mixing2 to the base, then builds connectors, commands and the AbsBase
        /// helper in Initialize.
        /// </summary>
        public MixingPort2Mfc(FunctionBlockMfc fb, ushort iFBAddress) : base(fb, iFBAddress, PortTypes.Mixing2)
        {
            Initialize();
        }

        /// <summary>
        /// Forwarded to _absBase, so it is only usable between Initialize and Dispose.
        /// </summary>
        public uint DelaySEC
        {
            get => _absBase.DelaySEC;
            set => _absBase.DelaySEC = value;
        }

        public uint RuntimeSEC
        {
            get => _absBase.RuntimeSEC;
            set => _absBase.RuntimeSEC = value;
        }

        /// <summary>
        /// Read-only in effect: the setter discards the value.
        /// </summary>
        public double OnValue
        {
            get => _onValue;
            set { }
        }

        /// <summary>
        /// Connectors are created before ConnectorList is filled and before SetPosition writes
        /// Position. Commands and event handlers exist before _absBase is created and activated,
        /// since OnAbsStateChanged queues _absCommand and drives outputs.
        /// </summary>
        private void Initialize()
        {
            AssignFreigabe2Current = false;
            // Defaults of 120 s and 20 s, used both as connector values and for the initial
            // command delays below.
            double runTime = 120;
            double measureTime = 20;
            GetValueInterval = 10U;
            Laufzeit = new PortConnector(this, (byte)Connectors.Laufzeit, false, false,
                new PortConnectorValues(PortConnectorValueTypes.Duration, 1, 1.0, 999.0)) { Value = runTime, Send2Flash = true, CanChangeLimits = false, IsImportantForLogic = true };
            Messzeit = new PortConnector(this, (byte)Connectors.Messzeit, false, false,
                new PortConnectorValues(PortConnectorValueTypes.Duration, 1, 1.0, 99.0)) { Value = measureTime, Send2Flash = true, CanChangeLimits = false, IsImportantForLogic = true };
            DownPos = new PortConnector(this, (byte)Connectors.DownPos, false, false,
                new PortConnectorValues(PortConnectorValueTypes.Duration, 0, 0.0, 1.0)) { Value = 0, Send2Flash = true, CanChangeLimits = false, IsImportantForLogic = true };
            MaxMove = new PortConnector(this, (byte)Connectors.MaxMove, false, false,
                new PortConnectorValues(PortConnectorValueTypes.Duration, 2, 0, 100)) { Value = 50, Send2Flash = true, CanChangeLimits = false, IsImportantForLogic = true };
            // The near-area connectors exist only for schema versions above 10; otherwise they
            // stay null until SetSerializeCompatiblity adds them.
            if (FunctionBlock.Schema.VersionNumber > 10)
            {
                CreateMaxMoveNearArea();
                CreateNearArea();
            }

            Invers = new PortConnector(this, (byte)Connectors.Invers, false, false,
                new PortConnectorValues(PortConnectorValueTypes.Bool, 0, 0.0, 100.0));
            // Starts at Min, meaning not inverted; any value above 0 counts as inverted in
            // MoveWarmer and MoveColder.
            Invers.Value = Invers.Min;
            Invers.Send2Flash = true;
            Invers.CanChangeLimits = false;
            // Written only through SetPosition; its limits of 0 to 7 match the Values range.
            Position = new PortConnector(this, (byte)Connectors.Position, false, true,
                new PortConnectorValues(PortConnectorValueTypes.Duration, 0, 0.0, 7.0))
            { CanChangeLimits = false, IsExternChangeable = false, SendImmediately = true };
            // Measured value with limits -50 to 200 and one decimal; only one sink connection is
            // allowed.
            Current = new PortConnector(this, (byte)Connectors.Current, true, false,
                new PortConnectorValues(PortConnectorValueTypes.Duration, 1, -50.0, 200.0))
            {
                SignalUnchangedValues = true,
                CanChangeLimits = true,
                SendImmediately = true,
                AllowManySinkConnections = false,
                SinkConnectionListRequired = true,
                IsImportantForLogic = true
            };
            // Setpoint with the same limits as Current; Regulate rounds it to its decimal places.
            SollTemp = new PortConnector(this, (byte)Connectors.SollTemp, true, false,
                new PortConnectorValues(PortConnectorValueTypes.Duration, 1, -50.0, 200.0)) { CanChangeLimits = true, IsImportantForLogic = true };
            // Half-width of the band around the setpoint, default 1, so a setpoint of 50 gives a
            // band from 49 to 51.
            Toleranz = new PortConnector(this, (byte)Connectors.Toleranz, false, false,
                new PortConnectorValues(PortConnectorValueTypes.Duration, 1, 0.0, int.MaxValue)) { CanChangeLimits = true, Send2Flash = true, Value = 1, IsImportantForLogic = true };
            // Bool from Min (off) to Max; starts off and allows one source connection, which
            // OnWaermerSourceConnectionListChanged tracks. Kaelter below is set up the same way.
            Waermer = new PortConnector(this, (byte)Connectors.Waermer, false, true,
                new PortConnectorValues(PortConnectorValueTypes.Bool, 0, 0.0, 100.0));
            Waermer.CanChangeLimits = false;
            Waermer.AllowManySourceConnections = false;
            Waermer.Value = Waermer.Min;
            Waermer.SendImmediately = true;
            Kaelter = new PortConnector(this, (byte)Connectors.Kaelter, false, true,
                new PortConnectorValues(PortConnectorValueTypes.Bool, 0, 0.0, 100.0));
            Kaelter.CanChangeLimits = false;
            Kaelter.AllowManySourceConnections = false;
            Kaelter.Value = Kaelter.Min;
            Kaelter.SendImmediately = true;
            // Percent value from 0 to 100, starting at the DownPos value (0 by default);
            // UpdatePercentage moves it with each pulse, and CalculateStep reads it.
            Percentage = new PortConnector(this, (byte)Connectors.Percentage, false, true,
                new PortConnectorValues(PortConnectorValueTypes.Duration, 0, 0.0, 100.0)) { CanChangeLimits = false, Value = DownPos.Value, SendImmediately = true };
            // Removing Current and adding it again places it after Toleranz in ConnectorList,
            // wherever it stood before.
            ConnectorList.Remove(Current);
            ConnectorList.Add(Laufzeit);
            ConnectorList.Add(Messzeit);
            ConnectorList.Add(MaxMove);
            // Same version test as above, so the near-area connectors are listed only when they
            // were created.
            if (FunctionBlock.Schema.VersionNumber > 10)
            {
                ConnectorList.Add(MaxMoveNearArea);
                ConnectorList.Add(NearArea);
            }

            ConnectorList.Add(DownPos);
            ConnectorList.Add(SollTemp);
            ConnectorList.Add(Toleranz);
            ConnectorList.Add(Current);
            ConnectorList.Add(Position);
            ConnectorList.Add(Waermer);
            ConnectorList.Add(Kaelter);
            ConnectorList.Add(Invers);
            ConnectorList.Add(Percentage);
            // Starts stopped with no known position; the first SetPosition sees no previous value,
            // so _lastEndPosition keeps its default NOT_AVAILABLE.
            Direction = MoveDirection.STOPPED;
            SetPosition(Values.NOT_AVAILABLE);
            _commandSuffix = ce.zs(1204912319) + FBAddress;
            // The move delay is set before each start. The others start from the defaults:
            // Messzeit 20 s gives 20000 ms, and three Laufzeit of 120 s give 360000 ms.
            _moveCommand = new TimedCommandItem(0L, new DelegateTimedCommand(OnMoveCommand), null);
            _measureCommand = new TimedCommandItem((long)(int)(measureTime * 1000.0), new DelegateTimedCommand(OnMeasureCommand), null);
            // OnLaufzeitChanged later updates the full-run delay; the abs command keeps the delay
            // set here.
            _fullRunCommand = new TimedCommandItem((long)(int)(runTime * 3.0 * 1000.0), new DelegateTimedCommand(OnFullRunCommand), null);
            _absCommand = new TimedCommandItem((long)(int)(runTime * 3.0 * 1000.0), new DelegateTimedCommand(OnAbsCommand), null);
            _moveCommand.Name = ce.zs(1204912300) + _commandSuffix;
            _measureCommand.Name = ce.zs(1204912211) + _commandSuffix;
            _fullRunCommand.Name = ce.zs(1204912193) + _commandSuffix;
            _absCommand.Name = ce.zs(1204912244) + _commandSuffix;
            // The block-level and port-level FreigabeExt events share one handler, which ANDs the
            // two flags for _absBase.
            FunctionBlock.FreigabeExtChanged += OnFreigabeExtChanged;
            FreigabeExtChanged += OnFreigabeExtChanged;
            // Activated with the combined enable, then told the outputs are stopped, as Stop would
            // report.
            _absBase = new AbsBaseMfc(this);
            _absBase.Activate(FreigabeExt && FunctionBlock.FreigabeExt);
            _absBase.StateChanged += OnAbsStateChanged;
            _absBase.OnOffChanged(true);
        }

        /// <summary>
        /// Clears the deviation history under the lock. If enabled, it then processes Current as if
        /// a reading had arrived; otherwise, while the schema runs, it drives to the down position.
        /// _absBase is notified after the lock is released.
        /// </summary>
        public override void SchemaStarted()
        {
            base.SchemaStarted();
            lock (LockObject)
            {
                _lastDeviation = 0d;
                _deviation = 0d;
                _lastTicks = 0d;
                _currentTicks = 0d;
                _firstStep = true;
                if (FreigabeEuI)
                    ConnectorValueChanged(Current);
                else if (FunctionBlock.Schema.IsRunning)
                    MoveToDownPosition();
            }

            _absBase.SchemaStarted();
        }

        /// <summary>
        /// Interrupt cancels the active command and stops a running drive before _absBase is told.
        /// </summary>
        public override void SchemaStopping()
        {
            base.SchemaStopping();
            Interrupt(ce.zs(1204912152));
            _absBase.SchemaStopping();
        }

        /// <summary>
        /// Default cap of 10 % for steps near the band, range 0 to 100 with two decimals.
        /// </summary>
        private void CreateMaxMoveNearArea()
        {
            MaxMoveNearArea = new PortConnector(this, (byte)Connectors.MaxMoveNearArea, false, false,
                new PortConnectorValues(PortConnectorValueTypes.Duration, 2, 0, 100)) { Value = 10, Send2Flash = true, CanChangeLimits = false };
        }

        /// <summary>
        /// Default of 2: the distance outside the band within which the near-area cap applies.
        /// </summary>
        private void CreateNearArea()
        {
            NearArea = new PortConnector(this, (byte)Connectors.NearArea, false, false,
                new PortConnectorValues(PortConnectorValueTypes.Duration, 2, 0, int.MaxValue)) { Value = 2, Send2Flash = true, CanChangeLimits = false };
        }

        /// <summary>
        /// _absBase is enabled only while both the port's and the block's FreigabeExt are set.
        /// </summary>
        private void OnFreigabeExtChanged(object sender)
        {
            _absBase.FreigabeAbs = FreigabeExt && FunctionBlock.FreigabeExt;
        }

        /// <summary>
        /// Turning on starts a full run only when the port is idle (no active command, Direction
        /// STOPPED); otherwise it tells _absBase the outputs are busy and returns. With DownPos at
        /// Min the down position is the cold end, so the run goes warmer, and the other way round.
        /// Turning off drives back to the down position.
        /// </summary>
        private void OnAbsStateChanged(object sender)
        {
            lock (LockObject)
            {
                if (_absBase.StateIsOn)
                {
                    if (_activeCommand != null || Direction != MoveDirection.STOPPED)
                    {
                        if (Trace) MsgMfc.SendTraceMessage(this, ce.zs(1204912137) + _activeCommand);
                        _absBase.OnOffChanged(false);
                        return;
                    }

                    if (DownPos.Value == DownPos.Min)
                    {
                        if (Trace) MsgMfc.SendTraceMessage(this, ce.zs(1204912607));
                        MoveWarmer();
                    }
                    else
                    {
                        if (Trace) MsgMfc.SendTraceMessage(this, ce.zs(1204912631));
                        MoveColder();
                    }

                    // Queued without becoming _activeCommand, so OnAbsCommand finds _activeCommand
                    // null unless another command started meanwhile.
                    FunctionBlock.Schema.CommandQueue.EnqueueWithDelay(_absCommand);
                }
                else
                {
                    if (Trace) MsgMfc.SendTraceMessage(this, ce.zs(1204912527));
                    MoveToDownPosition();
                }
            }
        }

        /// <summary>
        /// Runs after each period of the abs cycle.
        /// </summary>
        private ResultInfo OnAbsCommand(object state)
        {
            lock (LockObject)
            {
                // A different active command wins: this callback is reported and dropped.
                if (_activeCommand != _absCommand && _activeCommand != null)
                {
                    MsgMfc.SendMessage(this, SystemMessageId.CommandQueueCommandError,
                        new string[2] {_activeCommand.ToString(), _absCommand.ToString()}, false);
                    return ResultInfo.OK;
                }

                // While the abs state stays on, the drive reverses (TO_COLD turns warmer, TO_WARM
                // colder) and the next period is queued, giving alternating full runs.
                if (_absBase.StateIsOn && Direction != MoveDirection.STOPPED)
                {
                    if (Trace) MsgMfc.SendTraceMessage(this, ce.zs(1204912548));
                    if (Direction == MoveDirection.TO_COLD)
                        MoveWarmer();
                    else if (Direction == MoveDirection.TO_WARM) MoveColder();
                    FunctionBlock.Schema.CommandQueue.EnqueueWithDelay(_absCommand);
                }
                else
                {
                    // Otherwise the run is over: the end reached is recorded from Direction before
                    // Stop sets Direction to STOPPED.
                    if (Trace) MsgMfc.SendTraceMessage(this, ce.zs(1204912497));
                    ClearActiveCommand();
                    if (Direction == MoveDirection.TO_COLD)
                        SetPosition(Values.ON_COLD);
                    else if (Direction == MoveDirection.TO_WARM) SetPosition(Values.ON_WARM);
                    Stop();
                }

                return ResultInfo.OK;
            }
        }

        /// <summary>
        /// Unsubscribes every handler before disposing _absBase, so no event reaches the disposed
        /// helper, then releases all connectors including the optional near-area pair.
        /// </summary>
        public override void Dispose()
        {
            FunctionBlock.FreigabeExtChanged -= OnFreigabeExtChanged;
            FreigabeExtChanged -= OnFreigabeExtChanged;
            _absBase.StateChanged -= OnAbsStateChanged;
            _absBase.Dispose();
            _absBase = null;
            DisposeConnector(ref Laufzeit);
            DisposeConnector(ref Messzeit);
            DisposeConnector(ref Position);
            DisposeConnector(ref DownPos);
            DisposeConnector(ref SollTemp);
            DisposeConnector(ref Waermer);
            DisposeConnector(ref Kaelter);
            DisposeConnector(ref Toleranz);
            DisposeConnector(ref Invers);
            DisposeConnector(ref MaxMove);
            DisposeConnector(ref MaxMoveNearArea);
            DisposeConnector(ref NearArea);
            DisposeConnector(ref Percentage);
            base.Dispose();
        }

        /// <summary>
        /// Clears the position, the end-position block and the deviation history, and tells
        /// _absBase the outputs are stopped; queued commands and the sample history stay as they
        /// are.
        /// </summary>
        public override void ResetValues(bool complete)
        {
            base.ResetValues(complete);
            SetPosition(Values.NOT_AVAILABLE);
            _endPositionCount = 0;
            _endPositionBlockedUntil = DateTime.MinValue;
            _absBase.OnOffChanged(true);
            _lastDeviation = 0;
            _deviation = 0;
            _lastTicks = 0;
            _currentTicks = 0;
            _firstStep = true;
        }

        /// <summary>
        /// Dispatches under the lock to one handler per changed connector; DownPos, Position,
        /// Percentage and the near-area connectors reach only the base. An exception from a handler
        /// is reported with SendCVCException and not rethrown.
        /// </summary>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            lock (LockObject)
            {
                try
                {
                    base.ConnectorValueChanged(connector);
                    if (connector == Current)
                        OnCurrentChanged(connector);
                    else if (connector == Waermer || connector == Kaelter)
                        OnOutputChanged(connector);
                    else if (connector == SollTemp)
                        OnSollTempChanged(connector);
                    else if (connector == Toleranz || connector == MaxMove)
                        OnToleranceChanged(connector);
                    else if (connector == Invers)
                        OnInversChanged(connector);
                    else if (connector == Laufzeit)
                        OnLaufzeitChanged(connector);
                    else if (connector == Messzeit) OnMesszeitChanged(connector);
                }
                catch (Exception ex)
                {
                    MsgMfc.SendCVCException(connector, ex);
                }
            }
        }

        /// <summary>
        /// Only Waermer and Kaelter connection changes are handled here; their handlers take the
        /// lock themselves.
        /// </summary>
        public override void SourceConnectionListChanged(PortConnector connector)
        {
            base.SourceConnectionListChanged(connector);
            if (connector == Kaelter)
                OnKaelterSourceConnectionListChanged(connector);
            else if (connector == Waermer) OnWaermerSourceConnectionListChanged(connector);
        }

        public override void SinkConnectionListChanged(PortConnector connector)
        {
            base.SinkConnectionListChanged(connector);
            if (connector == Current) OnCurrentSinkConnectionListChanged(connector);
        }

        /// <summary>
        /// With no connection, the former source has SignalUnchangedValues switched off and is
        /// forgotten. With exactly one, the source has it switched on and the connection's
        /// ModeProp.EmptyValue is cleared. Counts above one change nothing.
        /// </summary>
        private void OnCurrentSinkConnectionListChanged(object sender)
        {
            lock (LockObject)
            {
                if (Current.SinkConnectionsCount < 1)
                {
                    if (_currentSource != null)
                    {
                        _currentSource.SignalUnchangedValues = false;
                        _currentSource = null;
                    }
                }
                else if (Current.SinkConnectionsCount == 1)
                {
                    PortConnectionMfcList sinkConnectionList = Current.SinkConnectionList;
                    _currentSource = sinkConnectionList.Value(0).Source;
                    _currentSource.SignalUnchangedValues = true;
                    sinkConnectionList.Value(0).ModeProp.EmptyValue = null;
                }
            }
        }

        /// <summary>
        /// Acts only when the inversion really changes. The output that is on is swapped for the
        /// other, keeping the logical direction under the new mapping. A recorded end is mirrored
        /// (5 and 1 swap), then an active port restarts regulation.
        /// </summary>
        private void OnInversChanged(object sender)
        {
            var wasInverted = _isInverted;
            _isInverted = Invers.Value.HasValue && Invers.Value.Value != Invers.Min;
            if (_isInverted != wasInverted)
            {
                if (Waermer.Value.HasValue && Waermer.Value.Value != Waermer.Min)
                {
                    Waermer.Value = Waermer.Min;
                    Kaelter.Value = Kaelter.Max;
                }
                else if (Kaelter.Value.HasValue && Kaelter.Value.Value != Kaelter.Min)
                {
                    Waermer.Value = Waermer.Max;
                    Kaelter.Value = Kaelter.Min;
                }

                if (_positionValue.HasValue && _positionValue.Value == 5.0)
                    SetPosition(Values.ON_COLD);
                else if (_positionValue.HasValue && _positionValue.Value == 1.0) SetPosition(Values.ON_WARM);
                if (IsActive())
                    Restart(ce.zs(1204912390));
            }
        }

        /// <summary>
        /// Only flags the change; Regulate clears the flag.
        /// </summary>
        private void OnOutputChanged(object sender)
        {
            _outputChanged = true;
        }

        /// <summary>
        /// Sets the full-run delay to three times Laufzeit in milliseconds (120 s → 360000 ms) and
        /// restarts an active regulation; a Laufzeit without value sends the valve to the down
        /// position while the schema runs.
        /// </summary>
        private void OnLaufzeitChanged(object sender)
        {
            lock (LockObject)
            {
                if (Laufzeit.Value.HasValue)
                {
                    _fullRunCommand.DelayMS = (int)(Laufzeit.Value.Value * 3.0 * 1000.0);
                    if (IsActive())
                        Restart(ce.zs(1204912433));
                }
                else if (FunctionBlock.Schema.IsRunning)
                {
                    MoveToDownPosition();
                }
            }
        }

        /// <summary>
        /// Messzeit in seconds becomes the measure delay (20 s → 20000 ms); the rest mirrors
        /// OnLaufzeitChanged.
        /// </summary>
        private void OnMesszeitChanged(object sender)
        {
            lock (LockObject)
            {
                if (Messzeit.Value.HasValue)
                {
                    _measureCommand.DelayMS = (int)(Messzeit.Value.Value * 1000.0);
                    if (IsActive())
                        Restart(ce.zs(1204912418));
                }
                else if (FunctionBlock.Schema.IsRunning)
                {
                    MoveToDownPosition();
                }
            }
        }

        /// <summary>
        /// Any change first interrupts the regulation. With exactly one connection, the receiving
        /// port is recorded and its GetValueInterval set to 0, and a Kombi port outside schema
        /// loading gets paired. Otherwise Kombi mode is cleared while _colderPort is still set,
        /// because ClearKombiMode needs both ports, and only then is the port forgotten.
        /// </summary>
        private void OnKaelterSourceConnectionListChanged(object sender)
        {
            lock (LockObject)
            {
                Interrupt(ce.zs(1204915923));
                PortConnectionMfcList sourceConnectionList = Kaelter.SourceConnectionList;
                if (sourceConnectionList != null && sourceConnectionList.Count == 1)
                {
                    _colderPort = sourceConnectionList.Value(0).Sink.Port;
                    _colderPort.GetValueInterval = 0U;
                    if (_colderPort is KombiPortBaseMfc && !FunctionBlock.Schema.IsLoading)
                    {
                        SetKombiMode();
                        return;
                    }
                }
                else
                {
                    ClearKombiMode();
                    _colderPort = null;
                }
            }
        }

        /// <summary>
        /// Mirror of the Kaelter handler for Waermer, using SourceConnectionsCount for the
        /// one-connection test.
        /// </summary>
        private void OnWaermerSourceConnectionListChanged(object sender)
        {
            lock (LockObject)
            {
                Interrupt(ce.zs(1204915906));
                if (Waermer.SourceConnectionsCount == 1)
                {
                    PortConnectionMfcList sourceConnectionList = Waermer.SourceConnectionList;
                    _warmerPort = sourceConnectionList.Value(0).Sink.Port;
                    _warmerPort.GetValueInterval = 0U;
                    if (_warmerPort is KombiPortBaseMfc && !FunctionBlock.Schema.IsLoading)
                    {
                        SetKombiMode();
                        return;
                    }
                }
                else
                {
                    ClearKombiMode();
                    _warmerPort = null;
                }
            }
        }

        /// <summary>
        /// Undoes SetKombiMode only when both ports are Kombi ports of the same PortType: mode
        /// Clear and partner address ushort.MaxValue on each.
        /// </summary>
        private void ClearKombiMode()
        {
            if (_warmerPort != null && _colderPort != null && _warmerPort is KombiPortBaseMfc && _colderPort is KombiPortBaseMfc &&
                _warmerPort.PortType == _colderPort.PortType)
            {
                var warmerKombiPort = (KombiPortBaseMfc)_warmerPort;
                var colderKombiPort = (KombiPortBaseMfc)_colderPort;
                colderKombiPort.CurrentPortMode = KombiPortModes.Clear;
                colderKombiPort.CurrentKombiMAddress = ushort.MaxValue;
                warmerKombiPort.CurrentPortMode = KombiPortModes.Clear;
                warmerKombiPort.CurrentKombiMAddress = ushort.MaxValue;
            }
        }

        /// <summary>
        /// Pairs the two ports so each names the other's MAddress with mode Only1Of2, but only if
        /// both are Kombi ports of the same PortType and neither is in manual mode. Each side is
        /// written only when it is Clear or points at another address, so a repeated call changes
        /// nothing.
        /// </summary>
        private void SetKombiMode()
        {
            if (_warmerPort != null && _colderPort != null)
            {
                var colderManualModeIsActive = _colderPort is IManualModeMfc && ((IManualModeMfc)_colderPort).ManualModeIsActive;
                var warmerManualModeIsActive = _warmerPort is IManualModeMfc && ((IManualModeMfc)_warmerPort).ManualModeIsActive;
                if (_warmerPort is KombiPortBaseMfc && _colderPort is KombiPortBaseMfc && !colderManualModeIsActive &&
                    !warmerManualModeIsActive && _warmerPort.PortType == _colderPort.PortType)
                {
                    var warmerKombiPort = (KombiPortBaseMfc)_warmerPort;
                    var colderKombiPort = (KombiPortBaseMfc)_colderPort;
                    if (warmerKombiPort.CurrentPortMode == KombiPortModes.Clear ||
                        warmerKombiPort.CurrentKombiMAddress != colderKombiPort.MAddress)
                    {
                        warmerKombiPort.CurrentKombiMAddress = colderKombiPort.MAddress;
                        warmerKombiPort.CurrentPortMode = KombiPortModes.Only1Of2;
                    }

                    if (colderKombiPort.CurrentPortMode == KombiPortModes.Clear ||
                        colderKombiPort.CurrentKombiMAddress != warmerKombiPort.MAddress)
                    {
                        colderKombiPort.CurrentKombiMAddress = warmerKombiPort.MAddress;
                        colderKombiPort.CurrentPortMode = KombiPortModes.Only1Of2;
                    }
                }
            }
        }

        /// <summary>
        /// Enabled (FreigabeEuI) and not inside Interrupt.
        /// </summary>
        private bool IsActive()
        {
            return FreigabeEuI && !_isInterrupting;
        }

        /// <summary>
        /// Enabling starts from an empty sample history and no active command, then processes
        /// Current at once; disabling while the schema runs drives to the down position.
        /// </summary>
        public override void OnFreigabeChanged()
        {
            lock (LockObject)
            {
                if (FreigabeEuI)
                {
                    ResetHistory();
                    Interrupt(ce.zs(1204915953));
                    OnCurrentChanged(this);
                    return;
                }

                if (FunctionBlock.Schema.IsRunning)
                {
                    MoveToDownPosition();
                }
            }
        }

        /// <summary>
        /// Empties the three-sample history and restores the smallest step size; the deviation
        /// history is reset elsewhere.
        /// </summary>
        private void ResetHistory()
        {
            _time1 = 0;
            _time2 = 0;
            _time3 = 0;
            _temp1 = 0;
            _temp2 = 0;
            _temp3 = 0;
            _divisor = 8;
            _sampleCount = 0;
        }

        private void AddSample(long ticks, double value)
        {
            // The three slots hold sample times in seconds relative to the newest sample, so
            // _time3 is always 0 and the older slots are shifted back by the elapsed time.
            var nowSeconds = ticks / 10000000.0;
            var elapsed = nowSeconds - _lastSampleSeconds;
            _lastSampleSeconds = nowSeconds;
            _time1 = _time2 - elapsed;
            _time2 = _time3 - elapsed;
            _time3 = 0;
            _temp1 = _temp2;
            _temp2 = _temp3;
            _temp3 = value;
            // Capped at 5; callers only test whether it exceeds 2.
            if (_sampleCount < 5) _sampleCount++;
        }

        /// <summary>
        /// Fits the parabola a·t² + b·t + c through the three samples (quadratic = a, linear = b)
        /// and returns its derivative 2a·t + b at the newest sample and Laufzeit seconds later, in
        /// Current units per second. Example: times -20, -10, 0 with values 30, 32, 35 give a =
        /// 0.005 and b = 0.35, so slopeNow is 0.35 and, with Laufzeit 120, slopeAhead is 1.55.
        /// Laufzeit must have a value; callers test IsConfigIncomplete first.
        /// </summary>
        private void CalculateSlopes(out double slopeNow, out double slopeAhead)
        {
            var denominator = (_time1 - _time2) * (_time1 - _time3) * (_time2 - _time3);
            // Two equal slot times make the fit impossible. This holds while the slots are all
            // zero and right after the first sample following ResetHistory, and both slopes are
            // then 0.
            if (denominator == 0.0)
            {
                slopeNow = 0;
                slopeAhead = 0;
                return;
            }

            var quadratic = (_time3 * (_temp2 - _temp1) + _time2 * (_temp1 - _temp3) + _time1 * (_temp3 - _temp2)) / denominator;
            var linear = (_time3 * _time3 * (_temp1 - _temp2) + _time2 * _time2 * (_temp3 - _temp1) + _time1 * _time1 * (_temp2 - _temp3)) / denominator;
            slopeNow = 2.0 * quadratic * _time3 + linear;
            var futureTime = _time3 + Laufzeit.Value.Value;
            slopeAhead = 2.0 * quadratic * futureTime + linear;
        }

        /// <summary>
        /// Runs on Current changes, on enable and on schema start while the configuration is
        /// complete. It stores a sample and classifies the change as urgent or not. It then either
        /// defers to a running command or interrupts it and regulates.
        /// </summary>
        private void OnCurrentChanged(object sender)
        {
            if (!IsConfigIncomplete())
            {
                if (Current.Value.HasValue)
                {
                    AddSample(DateTime.Now.Ticks, Current.Value.Value);
                }

                CalculateSlopes(out var slopeNow, out var slopeAhead);
                // The trend has just started to follow the drive direction, which the last
                // Regulate had not seen, so steps return to the smallest size.
                if ((slopeAhead > 0.0 && Direction == MoveDirection.TO_WARM || slopeAhead < 0.0 && Direction == MoveDirection.TO_COLD) && !_trendMatchesDirection)
                {
                    _divisor = 8;
                }

                // A predicted slope beyond ±1.5 per second counts only with a filled history; the
                // 1.55 from the CalculateSlopes example would qualify.
                var fastChange = (slopeAhead > 1.5 || slopeAhead < -1.5) && _sampleCount > 2;
                var urgent = false;
                if (fastChange && _positionValue.HasValue)
                {
                    var position = (Values)_positionValue.Value;
                    var movingWithTrend = slopeAhead > 0.0 && position == Values.ON_THE_WAY_WARM ||
                                          slopeAhead < 0.0 && position == Values.ON_THE_WAY_COLD;
                    // Urgent when the valve is moving the way the value is already heading, or is
                    // not moving at all; urgency sets the divisor to 4.
                    if (movingWithTrend || position != Values.ON_THE_WAY_COLD && position != Values.ON_THE_WAY_WARM)
                    {
                        urgent = true;
                        _divisor = 4;
                    }
                }

                // Non-urgent readings are dropped while OnMeasureCommand runs or within 10 s of
                // the active command's start; urgent ones always go on.
                if (!urgent && (_inMeasureCommand || _activeCommand != null && DateTime.Now.Ticks < _commandBlockTicks + _activeCommand.StartTicks))
                {
                    if (Trace)
                    {
                        if (_activeCommand != null)
                        {
                            var blockedUntil = new DateTime(_activeCommand.StartTicks + _commandBlockTicks);
                            MsgMfc.SendTraceMessage(this, ce.zs(1204915943) + _activeCommand + ce.zs(1204915892) + blockedUntil + ce.zs(1204915878) + slopeAhead + ce.zs(1204842081));
                        }
                        else
                        {
                            MsgMfc.SendTraceMessage(this, ce.zs(1204915787) + slopeAhead + ce.zs(1204842081));
                        }
                    }

                    return;
                }

                lock (LockObject)
                {
                    // Past that window an active command is interrupted before regulating; the
                    // non-urgent case reports it as CommandQueueCommandError, while the urgent one
                    // only traces.
                    if (IsActive() && FunctionBlock.Schema.IsRunning)
                    {
                        if (_activeCommand != null)
                        {
                            if (urgent)
                            {
                                MsgMfc.SendTraceMessage(this, ce.zs(1204915724) + slopeAhead + ce.zs(1204842081));
                            }
                            else
                            {
                                MsgMfc.SendMessage(this, SystemMessageId.CommandQueueCommandError, new string[2] { _activeCommand.ToString(), string.Empty }, true);
                            }
                            Interrupt(ce.zs(1204916181));
                        }

                        // Interrupt clears _activeCommand, so this normally holds; Regulate also
                        // needs a Current value and no mode change in progress.
                        if (_activeCommand == null)
                        {
                            if (Current.Value.HasValue && !FunctionBlock.IsModeChanging)
                            {
                                Regulate(urgent);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// While a move or measure runs, a new setpoint is only traced and is picked up by the next
        /// Regulate. The trace tells three cases: the target moved from above Current to below it,
        /// from below to above, or neither. When idle, it regulates at once.
        /// </summary>
        private void OnSollTempChanged(object sender)
        {
            lock (LockObject)
            {
                if (IsActive() && !IsConfigIncomplete())
                {
                    if (Current.Value.HasValue)
                    {
                        if (!Current.Value.HasValue || !SollTemp.Value.HasValue)
                        {
                            Restart(ce.zs(1204916167));
                        }
                        else if (_activeCommand == _moveCommand || _activeCommand == _measureCommand)
                        {
                            if (Trace)
                            {
                                if (_targetTemp > Current.Value.Value && SollTemp.Value.Value < Current.Value.Value)
                                {
                                    MsgMfc.SendTraceMessage(this, ce.zs(1204916210));
                                }
                                else if (_targetTemp < Current.Value.Value && SollTemp.Value.Value > Current.Value.Value)
                                {
                                    MsgMfc.SendTraceMessage(this, ce.zs(1204916153));
                                }
                                else
                                {
                                    MsgMfc.SendTraceMessage(this, ce.zs(1204916032));
                                }
                            }
                        }
                        else if (_activeCommand == null && FunctionBlock.Schema.IsRunning && !FunctionBlock.IsModeChanging)
                        {
                            Regulate();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stops everything through Interrupt and, if the configuration and Current allow,
        /// regulates again right away; nothing happens while the schema is not running or the block
        /// is changing mode.
        /// </summary>
        private void Restart(string reason)
        {
            if (FunctionBlock.Schema.IsRunning && !FunctionBlock.IsModeChanging)
            {
                Interrupt(reason);
                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this, ce.zs(1204915983) + reason + ce.zs(1204916031));
                }

                if (!IsConfigIncomplete())
                {
                    if (Current.Value.HasValue)
                    {
                        Regulate();
                    }
                }
            }
        }

        /// <summary>
        /// Also handles MaxMove, since both feed Regulate's band and step cap.
        /// </summary>
        private void OnToleranceChanged(object sender)
        {
            lock (LockObject)
            {
                if (IsActive() && !IsConfigIncomplete())
                {
                    if (Current.Value.HasValue)
                    {
                        Restart(ce.zs(1204915395));
                    }
                }
            }
        }

        /// <summary>
        /// Returns false once all six inputs Regulate reads have values, and otherwise traces the
        /// missing ones; Current is not part of this test and callers check it.
        /// </summary>
        private bool IsConfigIncomplete()
        {
            if (SollTemp.Value.HasValue && Laufzeit.Value.HasValue && Messzeit.Value.HasValue &&
                DownPos.Value.HasValue &&
                MaxMove.Value.HasValue && Toleranz.Value.HasValue) return false;

            if (Trace)
            {
                MsgMfc.SendTraceMessage(this, ce.zs(1204915454)+(SollTemp.Value.HasValue ? string.Empty : ce.zs(1204915429))+(Laufzeit.Value.HasValue ? string.Empty : ce.zs(1204915349))+(Messzeit.Value.HasValue ? string.Empty : ce.zs(1204915333))+(DownPos.Value.HasValue ? string.Empty : ce.zs(1204915381))+(MaxMove.Value.HasValue ? string.Empty : ce.zs(1204915366))+(Toleranz.Value.HasValue ? string.Empty : ce.zs(1204915287)));
            }

            return true;
        }

        /// <summary>
        /// Callback at the end of the wait after a pulse.
        /// </summary>
        private ResultInfo OnMeasureCommand(object state)
        {
            lock (LockObject)
            {
                try
                {
                    var result = ResultInfo.OK;
                    // Clears itself when it is the active command; a different active command
                    // wins, and this callback is dropped with an error message.
                    if (_activeCommand == _measureCommand)
                    {
                        ClearActiveCommand();
                    }
                    else
                    {
                        if (_activeCommand != null)
                        {
                            MsgMfc.SendMessage(this, SystemMessageId.CommandQueueCommandError,
                                new string[2] { _activeCommand.ToString(), _measureCommand.ToString() }, false);
                            return ResultInfo.OK;
                        }
                    }

                    // A port disabled or interrupted meanwhile stays idle.
                    if (!IsActive())
                    {
                        return ResultInfo.OK;
                    }

                    // The finally block resets the flag on every exit, early returns included.
                    _inMeasureCommand = true;
                    if (!IsConfigIncomplete())
                    {
                        Regulate();
                    }

                    return result;
                }
                finally
                {
                    _inMeasureCommand = false;
                }
            }
        }

        private void Regulate()
        {
            Regulate(false);
        }

        /// <summary>
        /// Needs SollTemp, Toleranz, MaxMove, Messzeit, Laufzeit and Current to have values, which
        /// callers ensure. Outside the band, or when either slope exceeds ±0.1, it picks a step,
        /// chooses direction or a reverse pulse, drives one output and queues _moveCommand. Inside
        /// the band with flat slopes it stops a running drive and sets ON_POSITION.
        /// </summary>
        private void Regulate(bool urgent)
        {
            if (!FunctionBlock.Schema.IsRunning && !FunctionBlock.Schema.IsStarting)
            {
                return;
            }

            if (Trace)
            {
                MsgMfc.SendTraceMessage(this, ce.zs(1204915271));
            }

            _targetTemp = Compatibility.MathMfc.Round(SollTemp.Value.Value, SollTemp.DecimalPlaces);
            // Band example: SollTemp 50 and Toleranz 1 give 49 to 51.
            var lowerLimit = _targetTemp - Toleranz.Value.Value;
            var upperLimit = _targetTemp + Toleranz.Value.Value;
            CalculateSlopes(out var slopeNow, out var slopeAhead);
            _trendMatchesDirection = slopeAhead > 0d && Direction == MoveDirection.TO_WARM || slopeAhead < 0d && Direction == MoveDirection.TO_COLD;
            // How far Current lies beyond the nearer band edge; 0 inside the band.
            var outsideDistance = 0.0;
            var timeToTarget = double.MaxValue;
            _currentTicks = DateTime.UtcNow.Ticks;
            _deviation = Current.Value.Value - _targetTemp;
            if (Current.Value.Value > upperLimit)
            {
                outsideDistance = Current.Value.Value - upperLimit;
            }
            else if (Current.Value.Value < lowerLimit)
            {
                outsideDistance = lowerLimit - Current.Value.Value;
            }

            // Seconds since the previous Regulate and how far the deviation shrank in that time.
            var elapsedSeconds = (_currentTicks - _lastTicks) / 10000000.0;
            var deviationDelta = _lastDeviation - _deviation;
            // Seconds to cover outsideDistance at the last approach rate. Example: deviation from
            // 3 to 2.5 in 20 s, target 50, Toleranz 1, Current 52.5 (1.5 above the band) gives 20
            // / 0.5 × 1.5 = 60 s. An unchanged deviation yields infinity or NaN, which becomes
            // 1000. A negative result, with the deviation growing, is made positive without the
            // 1000 cap.
            timeToTarget = elapsedSeconds / deviationDelta * outsideDistance;
            if (double.IsNaN(timeToTarget) || timeToTarget > 1000.0)
            {
                timeToTarget = 1000.0;
            }
            else if (timeToTarget < 0.0)
            {
                timeToTarget *= -1.0;
            }

            // Acts outside the band, or inside it when the current or predicted slope exceeds ±0.1
            // per second.
            if (Current.Value.Value > upperLimit || Current.Value.Value < lowerLimit ||
                slopeNow > 0.1 || slopeNow < -0.1 ||
                slopeAhead > 0.1 || slopeAhead < -0.1)
            {
                var reverse = false;
                var deviationChange = 0.0;
                var text = ce.zs(1204884559);
                var checkEndPosition = true;
                // AdjustDivisor updates the _divisor field; the local copy below may be halved for
                // the near area without touching the field.
                AdjustDivisor(slopeAhead, outsideDistance, timeToTarget);
                var maxMove = MaxMove.Value.Value;
                var divisor = _divisor;
                // The near-area cap applies only when both connectors exist and have values,
                // |slopeAhead| is at most 0.15 and Current is within NearArea of the band. With
                // MaxMoveNearArea 10 and divisor 8 the cap becomes 10 / 4 = 2.5 %.
                if (MaxMoveNearArea != null && NearArea != null && MaxMoveNearArea.Value.HasValue &&
                    NearArea.Value.HasValue)
                {
                    if (slopeAhead > 0.15 || slopeAhead < -0.15)
                    {
                        maxMove = MaxMove.Value.Value;
                    }
                    else if (outsideDistance < NearArea.Value.Value)
                    {
                        if (Trace) MsgMfc.SendTraceMessage(this, ce.zs(1204915225));
                        maxMove = MaxMoveNearArea.Value.Value;
                        divisor /= 2;
                        if (divisor < 1) divisor = 1;
                    }
                }

                // Fresh step from standstill. The first stop at an end allows this step and starts
                // a 30-minute block. While that block runs, a stop found at the same end sets
                // moveAllowed false and computes no new step. Once it has expired, the step is
                // allowed, the count rises and an hour-long block starts.
                if (Direction == MoveDirection.STOPPED && !urgent)
                {
                    var position = (Values)_positionValue.Value;
                    var moveAllowed = true;
                    if (position == _endPosition && position != Values.NOT_AVAILABLE && _endPositionCount > 0)
                    {
                        if (DateTime.Now < _endPositionBlockedUntil)
                        {
                            moveAllowed = false;
                            if (Trace) MsgMfc.SendTraceMessage(this, ce.zs(1204915259) + position);
                        }
                        else
                        {
                            _endPositionCount++;
                            _endPositionBlockedUntil = DateTime.Now.AddHours(1.0);
                            if (Trace)
                                MsgMfc.SendTraceMessage(this,
                                    ce.zs(1204915665) + _endPositionCount + ce.zs(1204915707) + position);
                        }
                    }
                    else if (position == Values.ON_COLD || position == Values.ON_WARM)
                    {
                        _endPositionCount = 1;
                        _endPositionBlockedUntil = DateTime.Now.AddMinutes(30.0);
                        _endPosition = position;
                        if (Trace) MsgMfc.SendTraceMessage(this, ce.zs(1204915688) + position);
                    }
                    else
                    {
                        _endPositionCount = 0;
                        _endPosition = Values.NOT_AVAILABLE;
                    }

                    if (moveAllowed)
                    {
                        // A step from rest starts a new run: ON_INTERRUPTED_POSITION lets Position
                        // show the last end, and both run counters restart.
                        SetPosition(Values.ON_INTERRUPTED_POSITION);
                        _warmRunMs = 0L;
                        _coldRunMs = 0L;
                        text = ce.zs(1204915585);
                        CalculateStep(maxMove, divisor);
                    }
                    else
                    {
                        text = ce.zs(1204915645);
                    }
                }
                else
                {
                    // While driving, or when urgent: the size of the last change of deviation.
                    deviationChange = _lastDeviation - _deviation;
                    if (deviationChange < 0.0)
                    {
                        deviationChange *= -1.0;
                    }

                    // Strict limits, so a Current exactly at a band edge counts as outside here.
                    var insideBand = Current.Value < upperLimit && Current.Value > lowerLimit;
                    var sameSide = _deviation > 0.0 && _lastDeviation > 0.0 || _deviation < 0.0 && _lastDeviation < 0.0;
                    // A reverse pulse needs Current still outside the band and on the same side of
                    // the target as last time. One of three conditions must also hold: the case is
                    // urgent; the last change plus 20 % exceeds outsideDistance while the trend
                    // follows the drive (change 1.0 → 1.2 > 1.0); or timeToTarget is below
                    // Messzeit with |slopeAhead| > 0.2.
                    reverse = !insideBand && sameSide && (urgent || deviationChange + deviationChange * 0.2 > outsideDistance && _trendMatchesDirection ||
                                                          timeToTarget < Messzeit.Value.Value && (slopeAhead < -0.2 || slopeAhead > 0.2));
                    if (reverse)
                    {
                        // Both branches compute the step the same way; only a reverse pulse skips
                        // the end-position check.
                        checkEndPosition = false;
                        CalculateStep(maxMove, divisor);
                        text = ce.zs(1204915549);
                    }
                    else
                    {
                        CalculateStep(maxMove, divisor);
                        text = ce.zs(1204915529);
                    }

                    if (checkEndPosition)
                    {
                        // Whole seconds of the run are compared with Laufzeit: 125000 ms → 125 >
                        // 120 marks ON_COLD, while 120999 ms → 120 does not. Marking it before the
                        // output decision below lets that decision see 1 or 5 and stop there.
                        if (_coldRunMs / 1000L > Laufzeit.Value.Value)
                        {
                            SetPosition(Values.ON_COLD);
                        }

                        if (_warmRunMs / 1000L > Laufzeit.Value.Value)
                        {
                            SetPosition(Values.ON_WARM);
                        }
                    }
                }

                // Pulse length from the step: Laufzeit 120 and step 6.25 give 120 × 6.25 × 10 =
                // 7500 ms.
                _moveMs = (int)(Laufzeit.Value.Value * _stepPercent * 10.0);

                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this, ce.zs(1204915983) + text + ce.zs(1204915525) + _trendMatchesDirection + ce
                                                      .zs(1204915563) + _lastDeviation.ToString(ce.zs(1204915472)) + ce
                                                      .zs(1204915471) + _deviation.ToString(ce.zs(1204915472)) + ce
                                                      .zs(1204915509) + elapsedSeconds.ToString(ce.zs(1204914909)) + ce
                                                      .zs(1204914900) + slopeNow.ToString(ce.zs(1204914909)) + ce
                                                      .zs(1204914940) + slopeAhead.ToString(ce.zs(1204914909)) + ce
                                                      .zs(1204914916) + divisor + ce.zs(1204914825) + deviationChange
                        .ToString(ce.zs(1204915472)) + ce.zs(1204914867) + outsideDistance.ToString(ce.zs(1204915472)) + ce
                        .zs(1204914783) + timeToTarget.ToString(ce.zs(1204915472)) + ce.zs(1204914756) + _moveMs.ToString(ce
                        .zs(1204915472)) + ce.zs(1204914801) + _stepPercent.ToString(ce.zs(1204915472)));
                }

                // Warmer is needed below the band or when falling inside it (slopeAhead < -0.1);
                // colder is needed above the band or when rising inside it.
                if (_moveMs > 0)
                {
                    _moveCount++;
                    if (Current.Value < lowerLimit || (slopeAhead < -0.1 && Current.Value < upperLimit && Current.Value > lowerLimit))
                    {
                        // Already at ON_WARM (5): stop instead of driving further, and -1 keeps
                        // the move command from being queued.
                        if (_positionValue.Value == 5.0)
                        {
                            Stop();
                            _moveMs = -1;
                        }
                        else if (reverse)
                        {
                            if (Trace) MsgMfc.SendTraceMessage(this, ce.zs(1204914799));
                            // Reverse pulse: drives colder without changing Direction and takes
                            // the pulse off the cold run counter.
                            MoveColder(false);
                            _warmRunMs = 0L;
                            _coldRunMs -= _moveMs;
                        }
                        else
                        {
                            if (Trace) MsgMfc.SendTraceMessage(this, ce.zs(1204914694));
                            // Forward step: the warm counter grows by the pulse and the cold one
                            // restarts.
                            MoveWarmer();
                            _warmRunMs += _moveMs;
                            _coldRunMs = 0L;
                        }
                    }
                    else if (Current.Value > upperLimit || (slopeAhead > 0.1 && Current.Value < upperLimit && Current.Value > lowerLimit))
                    {
                        // Already at ON_COLD (1): stop, and -1 keeps the move command from being
                        // queued.
                        if (_positionValue.Value == 1.0)
                        {
                            Stop();
                            _moveMs = -1;
                        }
                        else if (reverse)
                        {
                            if (Trace)
                                MsgMfc.SendTraceMessage(this, ce.zs(1204915163));
                            // Reverse pulse: drives warmer without changing Direction and takes
                            // the pulse off the warm run counter.
                            MoveWarmer(false);
                            _warmRunMs -= _moveMs;
                            _coldRunMs = 0L;
                        }
                        else
                        {
                            if (Trace)
                                MsgMfc.SendTraceMessage(this, ce.zs(1204915186));
                            // Forward step: the cold counter grows by the pulse and the warm one
                            // restarts.
                            MoveColder();
                            _warmRunMs = 0L;
                            _coldRunMs += _moveMs;
                        }
                    }

                    // Still positive unless an end stop set -1; OnMoveCommand ends the pulse when
                    // the delay has passed.
                    if (_moveMs > 0)
                    {
                        _moveCommand.DelayMS = _moveMs;
                        StartCommand(_moveCommand);
                    }
                }
                else
                {
                    // No positive pulse length: both outputs off.
                    StopOutputs();
                }
            }
            else
            {
                // Settled inside the band with flat slopes; a drive still running is stopped here.
                if (Direction != MoveDirection.STOPPED)
                {
                    Stop();
                    SetPosition(Values.ON_POSITION);
                    _moveCount = 0;
                }
            }

            // Saved on both paths, so the next call measures change and elapsed time from this
            // call.
            _lastDeviation = _deviation;
            _lastTicks = _currentTicks;
            if (_outputChanged)
            {
                _outputChanged = false;
            }

            if (Trace)
            {
                MsgMfc.SendTraceMessage(this, ce.zs(1204915091) + Current.Value+ce.zs(1204915122)+_targetTemp+ce.zs(1204915107)+Position.Value);
            }
        }

        /// <summary>
        /// The first step after a reset is MaxMove / divisor: 50 / 8 = 6.25 %. Later steps are
        /// |Percentage − √(target × |Percentage + deviation|)|, clamped to at least 1 and at most
        /// max(1, maxMove / divisor). Example: Percentage 40, target 50 and deviation 2 give √(50 ×
        /// 42) ≈ 45.83, a step of 5.83, below the cap of 6.25.
        /// </summary>
        private void CalculateStep(double maxMove, int divisor)
        {
            if (_firstStep)
            {
                _stepPercent = maxMove / divisor;
                _firstStep = false;
                if (Trace)
                    MsgMfc.SendTraceMessage(this,
                        ce.zs(1204915031) + _stepPercent.ToString(ce.zs(1204915472)) + ce.zs(1204915070) +
                        maxMove.ToString(ce.zs(1204915472)) + ce.zs(1204915053) + divisor + ce.zs(1204842081));
            }
            else
            {
                double percentage = 0;
                if (Percentage.Value.HasValue)
                {
                    percentage = Percentage.Value.Value;
                }

                _scaledPercentage = percentage / 1d + _deviation;
                if (_scaledPercentage < 0)
                {
                    _scaledPercentage *= -1;
                }

                _geometricMean = Math.Sqrt(_targetTemp * _scaledPercentage);
                _stepPercent = percentage - _geometricMean;
                if (_stepPercent < 0)
                {
                    _stepPercent *= -1;
                }

                if (_stepPercent < 1)
                {
                    _stepPercent = 1;
                }

                // The cap never drops below 1 either, so a step of 1 % stays possible with any
                // divisor.
                var maxStep = maxMove / divisor;
                if (maxStep < 1)
                {
                    maxStep = 1;
                }

                if (_stepPercent > maxStep)
                {
                    _stepPercent = maxStep;
                }

                if (Trace)
                    MsgMfc.SendTraceMessage(this,
                        ce.zs(1204914975) + _scaledPercentage.ToString(ce.zs(1204915472)) + ce.zs(1204914950) +
                        _geometricMean.ToString(ce.zs(1204915472)) +
                        ce.zs(1204914987) + _stepPercent.ToString(ce.zs(1204915472)) + ce.zs(1204914983) +
                        _lastDeviation.ToString(ce.zs(1204915472)) + ce.zs(1204914385) + _deviation.ToString(ce.zs(1204915472)) +
                        ce.zs(1204914370) + maxStep + ce.zs(1204842081));
            }
        }

        /// <summary>
        /// First follows the trend: a trend against the drive halves the divisor for larger steps,
        /// and a matching trend doubles it while below 8. Then the distance from the band can
        /// override it. Close (below 3 × Toleranz, at least 1.5) with a flat slope gives 8. Farther
        /// bands give 4, 3, 2 or 1 when the target is over 30 s away or the slope is steep for that
        /// band.
        /// </summary>
        private void AdjustDivisor(double slope, double distance, double timeToTarget)
        {
            if (!_trendMatchesDirection && _divisor > 1)
            {
                // Integer halving, so 3 becomes 1.
                _divisor /= 2;
            }

            if (_trendMatchesDirection && _divisor < 8)
            {
                _divisor *= 2;
            }

            // Toleranz 1 gives 3, while Toleranz 0.2 gives 0.6, which is raised to 1.5.
            var nearLimit = Toleranz.Value.Value * 3.0;
            if (nearLimit < 1.5)
            {
                nearLimit = 1.5;
            }

            if (distance < nearLimit && slope < 0.1 && slope > -0.1)
            {
                _divisor = 8;
            }
            else if (distance < 3.0)
            {
                if (timeToTarget > 30.0 || slope > 0.1 || slope < -0.1)
                {
                    _divisor = 4;
                }
            }
            else if (distance < 5.0)
            {
                if (timeToTarget > 30.0 || slope > 0.15 || slope < -0.15)
                {
                    _divisor = 3;
                }
            }
            else if (distance < 10.0)
            {
                if (timeToTarget > 30.0 || slope > 0.25 || slope < -0.25)
                {
                    _divisor = 2;
                }
            }
            else if (distance > 10.0)
            {
                if (timeToTarget > 30.0 || slope > 0.4 || slope < -0.4)
                {
                    _divisor = 1;
                }
            }
        }

        private void MoveWarmer()
        {
            MoveWarmer(true);
        }

        /// <summary>
        /// Switches on the output that warms: Waermer normally, Kaelter when Invers is above 0.
        /// Percentage rises when Waermer turns on and falls when Kaelter does, with or without
        /// inversion. Reverse pulses pass false to keep Direction. The position becomes
        /// ON_THE_WAY_WARM, and _absBase is told the outputs are driving.
        /// </summary>
        private void MoveWarmer(bool setDirection)
        {
            if (Invers != null && Invers.Value.HasValueGT0)
            {
                Kaelter.Value = Kaelter.Max;
                Waermer.Value = Waermer.Min;
                UpdatePercentage(false);
            }
            else
            {
                Kaelter.Value = Kaelter.Min;
                Waermer.Value = Waermer.Max;
                UpdatePercentage(true);
            }

            if (setDirection)
            {
                Direction = MoveDirection.TO_WARM;
            }

            SetPosition(Values.ON_THE_WAY_WARM);
            _absBase.OnOffChanged(false);
        }

        private void MoveColder()
        {
            MoveColder(true);
        }

        /// <summary>
        /// Mirror of MoveWarmer: Kaelter normally, Waermer when inverted, position ON_THE_WAY_COLD.
        /// </summary>
        private void MoveColder(bool setDirection)
        {
            if (Invers != null && Invers.Value.HasValueGT0)
            {
                Kaelter.Value = Kaelter.Min;
                Waermer.Value = Waermer.Max;
                UpdatePercentage(true);
            }
            else
            {
                Kaelter.Value = Kaelter.Max;
                Waermer.Value = Waermer.Min;
                UpdatePercentage(false);
            }

            SetPosition(Values.ON_THE_WAY_COLD);
            if (setDirection) Direction = MoveDirection.TO_COLD;
            _absBase.OnOffChanged(false);
        }

        /// <summary>
        /// Moves Percentage by _stepPercent, rounded with Math.Round's default to-even rule (40 +
        /// 6.25 → 46, 40 + 6.5 → 46) and clamped to Min and Max. Without a value it jumps to the
        /// down-position end instead: Min when DownPos is Min, otherwise Max.
        /// </summary>
        private void UpdatePercentage(bool increase)
        {
            if (Percentage.Value.HasValue)
            {
                if (increase)
                {
                    if (Trace)
                        MsgMfc.SendTraceMessage(this,
                            ce.zs(1204914325) + Percentage.Value.ToString() + ce.zs(1204914354) + _stepPercent);
                    Percentage.Value = Math.Round(Percentage.Value.Value + _stepPercent);
                    if (Percentage.Value > Percentage.Max) Percentage.Value = Percentage.Max;
                }
                else
                {
                    if (Trace)
                        MsgMfc.SendTraceMessage(this,
                            ce.zs(1204914325) + Percentage.Value.ToString() + ce.zs(1204914349) + _stepPercent);
                    Percentage.Value = Math.Round(Percentage.Value.Value - _stepPercent);
                    if (Percentage.Value < Percentage.Min) Percentage.Value = Percentage.Min;
                }
            }
            else
            {
                if (DownPos.Value == DownPos.Min)
                    Percentage.Value = Percentage.Min;
                else
                    Percentage.Value = Percentage.Max;
                if (Trace)
                    MsgMfc.SendTraceMessage(this, ce.zs(1204914418));
            }
        }

        /// <summary>
        /// Both outputs to Min; Direction is left to the caller.
        /// </summary>
        private void StopOutputs()
        {
            if (Trace) MsgMfc.SendTraceMessage(this, ce.zs(1204914271));
            Kaelter.Value = Kaelter.Min;
            Waermer.Value = Waermer.Min;
        }

        /// <summary>
        /// Marks the command active, copies the Trace flag and queues it with its DelayMS; its
        /// callback later clears it.
        /// </summary>
        private void StartCommand(TimedCommandItem command)
        {
            _activeCommand = command;
            _activeCommand.Trace = Trace;
            FunctionBlock.Schema.CommandQueue.EnqueueWithDelay(_activeCommand);
        }

        /// <summary>
        /// The end of a move step switches the outputs off, marks the valve as waiting and queues
        /// the measurement delay. That delay runs as _activeCommand.
        /// </summary>
        private ResultInfo OnMoveCommand(object state)
        {
            lock (LockObject)
            {
                // Clears itself; if another command is active, that one wins and this callback is
                // dropped.
                if (_activeCommand == _moveCommand)
                {
                    ClearActiveCommand();
                }
                else
                {
                    if (_activeCommand != null)
                    {
                        MsgMfc.SendMessage(this, SystemMessageId.CommandQueueCommandError,
                            new string[2] { _activeCommand.ToString(), _moveCommand.ToString() }, false);
                        return ResultInfo.OK;
                    }
                }

                // A port disabled or interrupted since the pulse started only clears the command.
                if (!IsActive())
                {
                    return ResultInfo.OK;
                }

                StopOutputs();
                SetPosition(Values.ON_WAITING);
                StartCommand(_measureCommand);
                return ResultInfo.OK;
            }
        }

        private void ClearActiveCommand()
        {
            _activeCommand = null;
        }

        /// <summary>
        /// Clears the deviation history and any active command. It then drives toward the end
        /// chosen by DownPos (Min: colder with Percentage at Min, otherwise warmer with Max) and
        /// queues the full-run command, which stops the drive after three Laufzeit.
        /// </summary>
        private void MoveToDownPosition()
        {
            _lastDeviation = 0d;
            _deviation = 0d;
            _lastTicks = 0d;
            _currentTicks = 0d;
            _firstStep = true;
            CancelActiveCommand(ce.zs(1204914297));
            if (DownPos.Value == DownPos.Min)
            {
                MoveColder();
                // Set after MoveColder, so it overrides the step change made there by
                // UpdatePercentage.
                Percentage.Value = Percentage.Min;
            }
            else
            {
                MoveWarmer();
                Percentage.Value = Percentage.Max;
            }

            FunctionBlock.Schema.CommandQueue.EnqueueWithDelay(_fullRunCommand);
        }

        /// <summary>
        /// Removes the active command from the queue and forgets it; does nothing when none is
        /// active.
        /// </summary>
        private void CancelActiveCommand(string reason)
        {
            if (_activeCommand != null)
            {
                if (Trace) MsgMfc.SendTraceMessage(this, reason + ce.zs(1204914281) + _activeCommand);
                FunctionBlock.Schema.CommandQueue.Cancel(_activeCommand);
                ClearActiveCommand();
            }
        }

        /// <summary>
        /// End of the drive to the down position: records the end reached from Direction, then
        /// stops. SetPosition comes first because Stop resets Direction.
        /// </summary>
        private ResultInfo OnFullRunCommand(object state)
        {
            lock (LockObject)
            {
                if (_activeCommand == _fullRunCommand)
                {
                    ClearActiveCommand();
                }
                else
                {
                    if (_activeCommand != null)
                    {
                        MsgMfc.SendMessage(this, SystemMessageId.CommandQueueCommandError,
                            new string[2] { _activeCommand.ToString(), _fullRunCommand.ToString() }, false);
                        return ResultInfo.OK;
                    }
                }

                if (Direction == MoveDirection.TO_COLD)
                {
                    SetPosition(Values.ON_COLD);
                }
                else if (Direction == MoveDirection.TO_WARM)
                {
                    SetPosition(Values.ON_WARM);
                }

                Stop();
                return ResultInfo.OK;
            }
        }

        /// <summary>
        /// Cancels the active command, stops a running drive at ON_INTERRUPTED_POSITION and clears
        /// the end-position block. The nested finally blocks make the stop, the block reset and the
        /// flag reset happen even if cancelling throws, and _isInterrupting keeps IsActive false
        /// meanwhile.
        /// </summary>
        private void Interrupt(string reason)
        {
            _isInterrupting = true;
            try
            {
                try
                {
                    CancelActiveCommand(string.Concat(ce.zs(1204915983), reason, ce.zs(1204914201) + Direction));
                }
                finally
                {
                    if (Direction != MoveDirection.STOPPED)
                    {
                        SetPosition(Values.ON_INTERRUPTED_POSITION);
                        Stop();
                    }

                    _endPositionCount = 0;
                    _endPositionBlockedUntil = DateTime.MinValue;
                }
            }
            finally
            {
                _isInterrupting = false;
            }
        }

        /// <summary>
        /// Direction and the _absBase notice are updated in finally, so they change even if
        /// switching the outputs off throws.
        /// </summary>
        private void Stop()
        {
            try
            {
                StopOutputs();
            }
            finally
            {
                Direction = MoveDirection.STOPPED;
                _absBase.OnOffChanged(true);
            }
        }

        /// <summary>
        /// Maintains _lastEndPosition: an end is remembered when the state leaves it. When the
        /// state after that end is a move toward the other end, or the previous state was
        /// NOT_AVAILABLE, it becomes ON_POSITION. That update is skipped when the previous state
        /// was ON_POSITION while an end is still remembered. Example: ON_WARM → ON_THE_WAY_COLD
        /// remembers ON_WARM and shows 2, and the following ON_WAITING turns it into ON_POSITION
        /// and shows 3.
        /// </summary>
        private void SetPosition(Values position)
        {
            if (_positionValue.HasValue)
            {
                var previous = (Values)_positionValue.Value;
                if (previous == Values.ON_COLD || previous == Values.ON_WARM)
                {
                    _lastEndPosition = previous;
                }
                else if (previous != Values.ON_POSITION || (_lastEndPosition != Values.ON_COLD && _lastEndPosition != Values.ON_WARM))
                {
                    if ((_lastEndPosition == Values.ON_WARM && previous == Values.ON_THE_WAY_COLD) ||
                        (_lastEndPosition == Values.ON_COLD && previous == Values.ON_THE_WAY_WARM))
                    {
                        _lastEndPosition = Values.ON_POSITION;
                    }
                    else if (previous == Values.NOT_AVAILABLE)
                    {
                        _lastEndPosition = Values.ON_POSITION;
                    }
                }
            }

            _positionValue = (byte)position;
            if (position == Values.ON_INTERRUPTED_POSITION || position == Values.ON_WAITING)
            {
                Position.Value = (byte)_lastEndPosition;
            }
            else
            {
                Position.Value = (byte)position;
            }
        }

        /// <summary>
        /// Above V200 both near-area connectors are created and listed if missing, V400 and other
        /// versions alike; at V200 and below they are removed.
        /// </summary>
        public override void SetSerializeCompatiblity(SerializeVersion version)
        {
            base.SetSerializeCompatiblity(version);
            if (version > SerializeVersion.V200)
            {
                if (version == SerializeVersion.V400)
                {
                    if (MaxMoveNearArea == null)
                    {
                        CreateMaxMoveNearArea();
                        ConnectorList.Add(MaxMoveNearArea);
                    }

                    if (NearArea == null)
                    {
                        CreateNearArea();
                        ConnectorList.Add(NearArea);
                    }
                }
                else
                {
                    if (MaxMoveNearArea == null)
                    {
                        CreateMaxMoveNearArea();
                        ConnectorList.Add(MaxMoveNearArea);
                    }

                    if (NearArea == null)
                    {
                        CreateNearArea();
                        ConnectorList.Add(NearArea);
                    }
                }
            }
            else
            {
                RemoveNewFeatureConnector(ref MaxMoveNearArea);
                RemoveNewFeatureConnector(ref NearArea);
            }
        }

        /// <summary>
        /// Writes the format byte, then the base data, then _absBase, in the order DeSerialize
        /// reads them.
        /// </summary>
        public void Serialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            stream.WriteByte(_serializeVersion);
            base.Serialize(serializer, stream);
            _absBase.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            // ReadByte returns -1 at the end of the stream; the cast makes that 255, which the
            // default case rejects. Format 1 carries no _absBase data, so _absBase keeps its
            // current values.
            var version = (byte)stream.ReadByte();
            switch (version)
            {
                case 1:
                    base.DeSerialize(serializer, stream);
                    return;
                case 2:
                    base.DeSerialize(serializer, stream);
                    _absBase.DeSerialize(serializer, stream);
                    break;
                default:
                    throw new NotSupportedException(ce.zs(1204914176) + version);
            }
        }
    }
}
