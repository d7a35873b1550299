/*
 * Moves a two-output drive by time. It switches the digital outputs MoveUp and MoveDown and keeps
 * an estimated travel position in Current and an estimated LamellenPos, both 0..100, where larger
 * values are reached by moving down. Connector changes, FreigabeEuI changes and schema start and
 * stop all take lock_object and lead into CalculateNextJalousieState. That method picks a target
 * from Alarm, the manual channel 0, the lowest active automatic channel or the defaults, and
 * reports whether the estimate differs from it. OnNeutralStepFound and SetTargetPosition then run
 * the move in timed slices: each slice switches an output, arms Watchdog, and WatchdogCallback
 * books the finished slice into the estimate and computes the next one. An unknown position, as
 * after ClearAll, is resolved by a full run to one end before any other target counts, while
 * ManualUp and ManualDown derive the position from how long an output stayed on.
 */
using System;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Communication;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    /// <summary>
    /// The connector value, FreigabeEuI, schema, connection and timer callbacks take lock_object
    /// before touching the private motion fields, so the private helpers below run with that lock
    /// already held.
    /// </summary>
    public class JalousiePortMfc : LogicPortBaseMfc, ISerializeMfc
    {
        /// <summary>
        /// INIT marks a reset or unknown state, UP and DOWN mean a timed slice in that direction is
        /// running, WAIT and MWAIT are pauses timed by Watchdog, and STOP means idle with no slice
        /// pending.
        /// </summary>
        private enum JalousieState : byte
        {
            INIT = 1, //0x01
            STOP,     //0x02
            UP,       //0x03
            DOWN,     //0x04
            WAIT,     //0x05
            MWAIT     //0x06
        }

        /// <summary>
        /// Connector addresses are passed to PortConnector as bytes. Active, Move2Pos and
        /// MoveLamellen are base addresses to which the channel index is added, so Move2Pos for
        /// channel 2 gets address 50.
        /// </summary>
        public enum Connectors : byte
        {
            Current = 1,
            Freigabe = 2,
            MoveUp = 11,    //0x0B
            MoveDown = 12,  //0x0C
            LamellenPos = 13, //0x0D
            RunTimeUp = 14, //0x0E
            RunTimeDown = 15, //0x0F
            RotateTime = 16, //0x10
            WaitTime = 17, //0x11
            ManualTimeout = 18,
            AutoMode = 19, //0x13
            DefaultPos = 20, // 0x14
            DefaultLamellen = 21, // 0x15
            Alarm = 22, // 0x16
            ManualUp = 23, //0x17
            ManualDown = 24, //0x18
            LongClickDuration = 25, //0x19
            DelayUp = 26, //0x1A
            DelayDown = 27, //0x1B
            ToPosition = 28, //0x1C
            ToLamellen = 29, // 0x1D
            Active = 32, //0x20
            Move2Pos = 48, //0x30
            MoveLamellen = 64, // 0x40
        }

        /// <summary>
        /// Full travel times in seconds (0..999); OnRunTimeChanged converts them to RunTimeMsUp and
        /// RunTimeMsDown, and nothing moves while either is 0.
        /// </summary>
        public PortConnector RunTimeUp;
        public PortConnector RunTimeDown;
        public PortConnector RotateTime;
        public PortConnector WaitTime; //0-n [s] 0=Aus
        /// <summary>
        /// The outputs that actually drive the motion; the LastModifiedTicks of each is the start
        /// time for the elapsed-time position update in StopLoopManualMoveUp and
        /// StopLoopManualMoveDown.
        /// </summary>
        public PortConnector MoveUp;
        public PortConnector MoveDown;
        public PortConnector ManualTimeout;
        public PortConnector LongClickDuration;//0-999[s] 0=Aus
        public PortConnector ManualUp;    //Fahre manuell nach Oben
        public PortConnector ManualDown;  //Fahre manuell nach Unten
        /// <summary>
        /// When on, automatic channels and DefaultPos/DefaultLamellen take part in target
        /// selection; Init switches it on.
        /// </summary>
        public PortConnector AutoMode;
        public PortConnector LamellenPos; //Lamellenstellung: 0-100
        /// <summary>
        /// When on, it overrides every other source: the target becomes 0 with LamellenPos 0,
        /// starting from an assumed Current.Max so the run spans the full travel.
        /// </summary>
        public PortConnector Alarm;
        /// <summary>
        /// Only used as target once ExternalSetting is true and no manual or automatic channel
        /// supplied one.
        /// </summary>
        public PortConnector DefaultPos;
        public PortConnector DefaultLamellen;
        public PortConnector DelayUp;
        public PortConnector DelayDown;
        /// <summary>
        /// Outputs mirroring the last chosen TargetPos and TargetLam; SetSerializeCompatiblity can
        /// leave them null for older formats, so every write checks for null.
        /// </summary>
        public PortConnector ToPosition;
        public PortConnector ToLamellen;
        /// <summary>
        /// Per-channel arrays resized by OnConnectorCountChanged. Index 0 is the manual channel
        /// written by OnManualValueChanged, and indices from 1 up are automatic channels whose
        /// Active[i] decides whether Move2Pos[i] and MoveLamellen[i] are used.
        /// </summary>
        public PortConnector[] Active = new PortConnector[0];
        public PortConnector[] Move2Pos = new PortConnector[0];
        public PortConnector[] MoveLamellen = new PortConnector[0];
        public int ConnectorsAdded;
        public PortConnector[] ConnectorsRemoved;

        private TraceLockObject lock_object;
        /// <summary>
        /// Read by WatchdogCallback and OnNeutralStepFound to decide how the slice that just ended
        /// is booked into Current and LamellenPos.
        /// </summary>
        private JalousieState jalousieState;
        private string tskName;
        private TimerMfc Watchdog;
        private long WdTimer = 100000000L; //10 Sekunden in Ticks
        /// <summary>
        /// SetJalousieState sets it to Watchdog.StartTicks plus WdTimer and WatchdogCallback resets
        /// it to 0; OnNextStep treats a current time beyond it as a lost timer.
        /// </summary>
        private long WdTimeout; //0 oder Ticks
        /// <summary>
        /// WaitTime in milliseconds; 0 removes the pause that LogNewProgramm and direction
        /// reversals in SetTargetPosition would insert.
        /// </summary>
        private long WaitTimer;
        /// <summary>
        /// One percent of upward travel costs RunTimeMsUp / 100 ms, e.g. 600 ms for a 60 s run
        /// time.
        /// </summary>
        private long RunTimeMsUp;
        /// <summary>
        /// One percent of slat rotation costs RotateTimeMs / 100 ms in the slice sizing.
        /// </summary>
        private long RotateTimeMs; //Schaltzeit in Millisekunden
        private long DelayTimeMsUp;
        private long DelayTimeMsDown;
        private long RunTimeMsDown; //Laufzeit in Millisekunden
        /// <summary>
        /// Tick time at which the manual channel was last activated in CalculateNextJalousieState.
        /// </summary>
        private long manualMoveTicks;
        /// <summary>
        /// Tick time until which the manual channel Active[0] stays valid; StopLoopManualMove waits
        /// in MWAIT for the rest of this span.
        /// </summary>
        private long lastManualMoveTicks;
        /// <summary>
        /// Holds milliseconds despite its name; CalculateNextJalousieState multiplies it by 10000
        /// to get DateTime ticks.
        /// </summary>
        private long ManualTimeoutTicks;
        /// <summary>
        /// LongClickDuration in DateTime ticks (seconds times 10^7); a button released within this
        /// span stops the manual move where it is.
        /// </summary>
        private long DownClickTicks;
        /// <summary>
        /// Tick time of the last ManualUp or ManualDown press, shared by both directions.
        /// </summary>
        private long manualMoveUpTime;

        /// <summary>
        /// Percent of slat and travel movement that the running slice covers; SetNewInit adds them
        /// and LogLearningTime subtracts them once the slice ends.
        /// </summary>
        private double RemainingLamellen;
        private double RemainingBewegung;
        private int TargetPos; //0 .. 100
        private int TargetLam; //0 .. 100
        /// <summary>
        /// Fraction that SetCurrentValue drops when it truncates Current to an integer, carried
        /// into the next elapsed-time position update.
        /// </summary>
        private double wdAufrundungsFehler;
        /// <summary>
        /// Value of Current when StartManualMoveUp or StartManualMoveDown switched its output on;
        /// base for the elapsed-time update when that output stops.
        /// </summary>
        private double lastPosUp;
        private double lastPosDown;
        /// <summary>
        /// Last elapsed-time movement in percent, negative for up; reset to 0 when an output starts
        /// or SetCurrentValue stores a position.
        /// </summary>
        private double Step;
        /// <summary>
        /// OnNextStep ignores all changes but a rising Alarm while it is set, and the next
        /// CalculateNextJalousieState call only clears it without picking a target.
        /// </summary>
        private bool lockPos; //LockPosition: Aktuelle Position darf nicht überschrieben werden
        /// <summary>
        /// False after ClearAll; becomes true once the first Current.Min target has been reached,
        /// and from then on automatic channel targets and the defaults are honoured.
        /// </summary>
        private bool ExternalSetting;
        /// <summary>
        /// Set when CalculateNextJalousieState falls back to Current.Min; LogNewProgramm turns it
        /// into ExternalSetting when that target is reached.
        /// </summary>
        private bool SettingsAdjusted;
        /// <summary>
        /// True while the matching button is held; the stop helpers then compute position from
        /// elapsed time, and StopLoopManualMove leaves that output running.
        /// </summary>
        private bool manualMoveUp;
        private bool manualMoveDown;
        /// <summary>
        /// Milliseconds of the current run spent on slat rotation or start delay; subtracted from
        /// the elapsed time so that only travel moves Current.
        /// </summary>
        private double lostRunTimeDown;
        private double lostRunTimeUp;
        /// <summary>
        /// Port at the other end of the single MoveDown or MoveUp connection, or null when there is
        /// none or more than one.
        /// </summary>
        private PortBaseMfc destinationDown;
        private PortBaseMfc destinationUp;
        /// <summary>
        /// Leading byte of the serialized form; DeSerialize accepts only 1.
        /// </summary>
        private readonly byte FileVersion = 1;

        public JalousiePortMfc(FunctionBlockMfc fb, ushort iFBAddress) : base(fb, iFBAddress, PortTypes.Jalousie)
        {
            Init();
        }

        private void Init()
        {
            lock_object = new TraceLockObject("Jalousie_Port" + FBAddress);
            // Current is the estimated travel position, whole percent from 0 to 100; ClearAll
            // leaves it Null so the first target starts a reference run.
            Current = new PortConnector(this, (byte)Connectors.Current, false, true,
                new PortConnectorValues(PortConnectorValueTypes.NumberInt, 0, 0.0, 100.0));
            Current.AlternateValueTypes = new[] { PortConnectorValueTypes.Number };
            Current.CanChangeLimits = false;

            Alarm = new PortConnector(this, (byte)Connectors.Alarm, true, false, PortConnectorValueTypes.Digital);
            Alarm.CanChangeLimits = false;
            Alarm.Value = (DoubleN)Alarm.Min;

            LamellenPos = new PortConnector(this, (byte)Connectors.LamellenPos, false, true,
                new PortConnectorValues(PortConnectorValueTypes.NumberInt, 0, 0.0, 100.0));
            LamellenPos.AlternateValueTypes = new[] { PortConnectorValueTypes.Number };
            LamellenPos.CanChangeLimits = false;

            MoveUp = new PortConnector(this, (byte)Connectors.MoveUp, false, true, PortConnectorValueTypes.Digital);
            MoveUp.CanChangeLimits = false;
            MoveUp.Value = (DoubleN)MoveUp.Min;

            MoveDown = new PortConnector(this, (byte)Connectors.MoveDown, false, true, PortConnectorValueTypes.Digital);
            MoveDown.CanChangeLimits = false;
            MoveDown.Value = (DoubleN)MoveDown.Min;

            ManualUp = new PortConnector(this, (byte)Connectors.ManualUp, true, false, PortConnectorValueTypes.Digital);
            ManualUp.CanChangeLimits = false;
            ManualUp.Value = (DoubleN)ManualUp.Min;

            ManualDown = new PortConnector(this, (byte)Connectors.ManualDown, true, false,
                PortConnectorValueTypes.Digital);
            ManualDown.CanChangeLimits = false;
            ManualDown.Value = (DoubleN)ManualDown.Min;

            // Both run times are kept in flash and flagged IsImportantForLogic;
            // IsCompletelyConfigured needs both above zero before any move is calculated.
            RunTimeUp = new PortConnector(this, (byte)Connectors.RunTimeUp, false, false,
                new PortConnectorValues(PortConnectorValueTypes.NumberInt, 0, 0.0, 999.0));
            RunTimeUp.Send2Flash = true;
            RunTimeUp.CanChangeLimits = false;
            RunTimeUp.IsImportantForLogic = true;

            RunTimeDown = new PortConnector(this, (byte)Connectors.RunTimeDown, false, false,
                new PortConnectorValues(PortConnectorValueTypes.NumberInt, 0, 0.0, 999.0));
            RunTimeDown.Send2Flash = true;
            RunTimeDown.CanChangeLimits = false;
            RunTimeDown.IsImportantForLogic = true;

            // RotateTime, WaitTime, DelayUp and DelayDown allow decimals, so fractions of a second
            // reach the millisecond conversions in OnTimeChanged.
            RotateTime = new PortConnector(this, (byte)Connectors.RotateTime, false, false,
                new PortConnectorValues(PortConnectorValueTypes.NumberInt, 1, 0.0, 99.9));
            RotateTime.Send2Flash = true;
            RotateTime.CanChangeLimits = false;

            DelayUp = new PortConnector(this, (byte)Connectors.DelayUp, false, false,
                new PortConnectorValues(PortConnectorValueTypes.NumberInt, 2, 0.0, 9.9));
            DelayUp.Send2Flash = true;
            DelayUp.CanChangeLimits = false;

            DelayDown = new PortConnector(this, (byte)Connectors.DelayDown, false, false,
                new PortConnectorValues(PortConnectorValueTypes.NumberInt, 2, 0.0, 9.9));
            DelayDown.Send2Flash = true;
            DelayDown.CanChangeLimits = false;

            WaitTime = new PortConnector(this, (byte)Connectors.WaitTime, false, false,
                new PortConnectorValues(PortConnectorValueTypes.NumberInt, 1, 0.0, 99.9));
            WaitTime.Send2Flash = true;
            WaitTime.CanChangeLimits = false;

            ManualTimeout = new PortConnector(this, (byte)Connectors.ManualTimeout, false, false,
                new PortConnectorValues(PortConnectorValueTypes.NumberInt, 0, 0.0, 99999.0));
            ManualTimeout.Send2Flash = true;
            ManualTimeout.CanChangeLimits = false;

            LongClickDuration = new PortConnector(this, (byte)Connectors.LongClickDuration, false, false,
                new PortConnectorValues(PortConnectorValueTypes.NumberInt, 2, 0.0, 999.0));
            LongClickDuration.Send2Flash = true;
            LongClickDuration.CanChangeLimits = false;

            AutoMode = new PortConnector(this, (byte)Connectors.AutoMode, false, false,
                PortConnectorValueTypes.Digital);
            AutoMode.Send2Flash = true;
            AutoMode.CanChangeLimits = false;
            // AutoMode starts switched on, so automatic channels are considered unless the user
            // turns it off.
            AutoMode.Value = (DoubleN)AutoMode.Max;

            DefaultPos = new PortConnector(this, (byte)Connectors.DefaultPos, false, false,
                new PortConnectorValues(PortConnectorValueTypes.NumberInt, 0, 0.0, 100.0));
            DefaultPos.CanChangeLimits = false;
            DefaultPos.Send2Flash = true;

            DefaultLamellen = new PortConnector(this, (byte)Connectors.DefaultLamellen, false, false,
                new PortConnectorValues(PortConnectorValueTypes.NumberInt, 0, 0.0, 100.0));
            DefaultLamellen.CanChangeLimits = false;
            DefaultLamellen.Send2Flash = true;

            CreateToPosition();
            CreateToLamellen();

            // The order of ConnectorList is the order in which the connectors are listed for the
            // port.
            ConnectorList.Add(Alarm);
            ConnectorList.Add(ManualUp);
            ConnectorList.Add(ManualDown);
            ConnectorList.Add(MoveUp);
            ConnectorList.Add(MoveDown);
            ConnectorList.Add(Current);
            ConnectorList.Add(LamellenPos);

            // ToPosition and ToLamellen are always created but only listed for schemas of version
            // 19 or later; SetSerializeCompatiblity can add or remove them afterwards.
            if (FunctionBlock != null && FunctionBlock.Schema != null && FunctionBlock.Schema.VersionNumber >= 19)
            {
                ConnectorList.Add(ToPosition);
                ConnectorList.Add(ToLamellen);
            }

            ConnectorList.Add(AutoMode);
            ConnectorList.Add(RunTimeUp);
            ConnectorList.Add(RunTimeDown);
            ConnectorList.Add(WaitTime);
            ConnectorList.Add(RotateTime);
            ConnectorList.Add(DelayUp);
            ConnectorList.Add(DelayDown);
            ConnectorList.Add(ManualTimeout);
            ConnectorList.Add(DefaultPos);
            ConnectorList.Add(DefaultLamellen);
            ConnectorList.Add(LongClickDuration);


            CanChangeConfig = false;
            // The handler is attached before ConnectorCount is set, and ClearAll comes last,
            // because ClearAll reads Active[0], which exists only after OnConnectorCountChanged
            // has filled the channel arrays.
            ConnectorCountChanged += OnConnectorCountChanged;
            ConnectorCount = 1;
            tskName = "Jalousie_Port" + FBAddress;
            // Every timed slice and pause ends in WatchdogCallback; SetJalousieState arms this
            // timer and StopTimer cancels it.
            Watchdog = new TimerMfc(WatchdogCallback, null);
            Watchdog.Name = "Watchdog_" + tskName;
            ClearAll();
        }

        private void CreateToLamellen()
        {
            ToLamellen = new PortConnector(this, (byte)Connectors.ToLamellen, false, true,
                new PortConnectorValues(PortConnectorValueTypes.NumberInt, 0, 0.0, 100.0));
            ToLamellen.AlternateValueTypes = new[] { PortConnectorValueTypes.Number };
            ToLamellen.CanChangeLimits = false;
        }

        private void CreateToPosition()
        {
            ToPosition = new PortConnector(this, (byte)Connectors.ToPosition, false, true,
                new PortConnectorValues(PortConnectorValueTypes.NumberInt, 0, 0.0, 100.0));
            ToPosition.AlternateValueTypes = new[] { PortConnectorValueTypes.Number };
            ToPosition.CanChangeLimits = false;
        }

        /// <summary>
        /// After the base class has run, the port restarts from a clean state under the lock: with
        /// FreigabeEuI, RunNextStep resets and schedules the first calculation, otherwise StopAll
        /// only resets.
        /// </summary>
        public override void SchemaStarted()
        {
            base.SchemaStarted();
            MonitorExt.Enter2(lock_object, this);
            try
            {
                if (FreigabeEuI)
                    RunNextStep();
                else
                    StopAll();
            }
            finally
            {
                Monitor.Exit(lock_object);
            }
        }

        /// <summary>
        /// Motion is stopped and the state reset under the lock after the base class has handled
        /// the stop.
        /// </summary>
        public override void SchemaStopping()
        {
            base.SchemaStopping();
            MonitorExt.Enter2(lock_object, this);
            try
            {
                StopAll();
            }
            finally
            {
                Monitor.Exit(lock_object);
            }
        }

        /// <summary>
        /// Detaches the count handler and disposes the Watchdog before releasing the connectors and
        /// channel arrays, then lets the base class finish.
        /// </summary>
        public override void Dispose()
        {
            ConnectorCountChanged -= OnConnectorCountChanged;
            Watchdog.Dispose();

            DisposeConnector(ref RunTimeUp);
            DisposeConnector(ref RunTimeDown);
            DisposeConnector(ref RotateTime);
            DisposeConnector(ref DelayUp);
            DisposeConnector(ref DelayDown);
            DisposeConnector(ref WaitTime);
            DisposeConnector(ref MoveUp);
            DisposeConnector(ref MoveDown);
            DisposeConnector(ref ManualTimeout);
            DisposeConnector(ref AutoMode);
            DisposeConnector(ref LamellenPos);
            DisposeConnector(ref ManualDown);
            DisposeConnector(ref ManualUp);
            DisposeConnector(ref Alarm);
            DisposeConnector(ref DefaultPos);
            DisposeConnector(ref DefaultLamellen);
            DisposeConnector(ref LongClickDuration);
            DisposeConnectors(Active);
            DisposeConnectors(Move2Pos);
            DisposeConnectors(MoveLamellen);
            base.Dispose();
        }

        /// <summary>
        /// Resizes the channel arrays to the new count. Move2Pos and MoveLamellen are managed as
        /// one pair, and the automatic channel loop in CalculateNextJalousieState indexes them with
        /// the indices of Active, so all three need the same length.
        /// </summary>
        private void OnConnectorCountChanged(object c)
        {
            ManageMultiPortConnector(ref Active, CreateActive);
            ManageMultiPortConnector(ref Move2Pos, ref MoveLamellen, CreateMove2Pos, CreateMoveLamellen);
        }

        /// <summary>
        /// Channel 0 gets the flag pair reversed compared with the other channels; each channel is
        /// kept in flash. Addresses are 32 + c, so indices up to 15 stay below the Move2Pos base
        /// 48.
        /// </summary>
        private PortConnector CreateActive(int c)
        {
            PortConnector connector;
            if (c == 0)
            {
                connector = new PortConnector(this, (byte)((byte)Connectors.Active + c), false, true,
                    PortConnectorValueTypes.Digital);
            }
            else
            {
                connector = new PortConnector(this, (byte)((byte)Connectors.Active + c), true, false,
                    PortConnectorValueTypes.Digital);
            }

            connector.Send2Flash = true;
            return connector;
        }

        /// <summary>
        /// Target travel position for channel c, whole percent from 0 to 100, at address 48 + c.
        /// </summary>
        private PortConnector CreateMove2Pos(int c)
        {
            return new PortConnector(this, (byte)((byte)Connectors.Move2Pos + c), true, false,
                    new PortConnectorValues(PortConnectorValueTypes.NumberInt, 0, 0.0, 100.0))
                { CanChangeLimits = false, Send2Flash = true };
        }

        /// <summary>
        /// Target LamellenPos for channel c, whole percent from 0 to 100, at address 64 + c.
        /// </summary>
        private PortConnector CreateMoveLamellen(int c)
        {
            return new PortConnector(this, (byte)((byte)Connectors.MoveLamellen + c), true, false,
                    new PortConnectorValues(PortConnectorValueTypes.NumberInt, 0, 0.0, 100.0))
                { CanChangeLimits = false, Send2Flash = true };
        }

        /// <summary>
        /// Returns to the unknown-position state: both outputs off, Current and LamellenPos Null,
        /// state INIT and lockPos set, so the next target leads to a reference run in
        /// CalculateNextJalousieState.
        /// </summary>
        private void ClearAll()
        {
            ExternalSetting = false;
            SettingsAdjusted = false;
            jalousieState = JalousieState.INIT;
            MoveDown.Value = (DoubleN)MoveDown.Min;
            MoveUp.Value = (DoubleN)MoveUp.Min;
            lockPos = true;
            manualMoveUp = false;
            manualMoveDown = false;
            ManualUp.Value = (DoubleN)MoveDown.Min;
            ManualDown.Value = (DoubleN)MoveUp.Min;
            Active[0].Value = (DoubleN)Active[0].Min;
            Current.Value = (DoubleN)NullReasons.Null;
            LamellenPos.Value = (DoubleN)NullReasons.Null;
            manualMoveTicks = 0;
            lastManualMoveTicks = 0;
            if (Trace)
            {
                LogMfc.Debug(tskName + " Clear values");
            }
        }

        /// <summary>
        /// Same reaction as SchemaStarted, without the base call: FreigabeEuI on restarts from a
        /// clean state, off stops and resets.
        /// </summary>
        public override void OnFreigabeChanged()
        {
            MonitorExt.Enter2(lock_object, this);
            try
            {
                if (FreigabeEuI)
                    RunNextStep();
                else
                    StopAll();
            }
            finally
            {
                Monitor.Exit(lock_object);
            }
        }

        /// <summary>
        /// The finally makes sure the reset runs even if stopping the timer throws; ClearAll is
        /// skipped when the state is already INIT.
        /// </summary>
        private void StopAll()
        {
            try
            {
                StopTimer();
            }
            finally
            {
                if (jalousieState != JalousieState.INIT)
                {
                    ClearAll();
                }
            }
        }

        /// <summary>
        /// StopAll leaves the state at INIT, so this schedules a WAIT of WaitTimer + 1000 ms; for
        /// WaitTime 5.0 s that is 6000 ms, after which WatchdogCallback switches to STOP and makes
        /// the first calculation.
        /// </summary>
        private void RunNextStep()
        {
            StopAll();
            if (jalousieState == JalousieState.INIT)
            {
                SetJalousieState(JalousieState.WAIT, WaitTimer + 1000);
                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this,
                        "Start failed => Move positions after Wait-Time: " + (WaitTimer + 1000) + " [ms]");
                }
            }
            else if (Trace)
            {
                MsgMfc.SendTraceMessage(this, "Neutral position not found: Activation deactivated: "
                                              + jalousieState.ToString());
            }
        }

        private bool IsActive()
        {
            return FreigabeEuI;
        }

        /// <summary>
        /// Both run times must be above zero; OnNextStep resets the port and OnRunTimeChanged skips
        /// the restart until this holds, and the elapsed-time updates divide by them.
        /// </summary>
        private bool IsCompletelyConfigured()
        {
            if (RunTimeUp.Value.HasValueGT0)
                return RunTimeDown.Value.HasValueGT0;

            return false;
        }

        /// <summary>
        /// Routes each change under lock_object: run times, the other time parameters, the two
        /// buttons, and everything else (Alarm, AutoMode, channels, defaults) into OnNextStep.
        /// Exceptions go to SendCVCException and are not rethrown, and the lock is always released.
        /// </summary>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            MonitorExt.Enter2(lock_object, this);
            try
            {
                base.ConnectorValueChanged(connector);

                if (ReferenceEquals(connector, RunTimeUp) || ReferenceEquals(connector, RunTimeDown))
                {
                    OnRunTimeChanged(connector);
                }
                else if (ReferenceEquals(connector, RotateTime) || ReferenceEquals(connector, WaitTime) ||
                         ReferenceEquals(connector, ManualTimeout) ||
                         ReferenceEquals(connector, LongClickDuration) ||
                         ReferenceEquals(connector, DelayUp) || ReferenceEquals(connector, DelayDown))
                {
                    OnTimeChanged(connector);
                }
                else if (ReferenceEquals(connector, ManualUp) || ReferenceEquals(connector, ManualDown))
                {
                    OnManualValueChanged(connector);
                }
                else
                {
                    OnNextStep(connector);
                }
            }
            catch (Exception e)
            {
                MsgMfc.SendCVCException(connector, e);
            }
            finally
            {
                Monitor.Exit(lock_object);
            }
        }

        /// <summary>
        /// Seconds become milliseconds, e.g. 45 s gives 45000. A value of 0 or Null keeps the
        /// previous milliseconds, unlike OnTimeChanged, which sets 0.
        /// </summary>
        private void OnRunTimeChanged(object c)
        {
            if (ReferenceEquals(c, RunTimeUp))
            {
                if (RunTimeUp.Value.HasValueGT0)
                {
                    RunTimeMsUp = (long)(RunTimeUp.Value.Value * 1000);
                }
            }
            else if (ReferenceEquals(c, RunTimeDown))

            {
                if (RunTimeDown.Value.HasValueGT0)
                {
                    RunTimeMsDown = (long)(RunTimeDown.Value.Value * 1000);
                }
            }

            // A change while running, with FreigabeEuI and both times set, restarts through
            // RunNextStep, which also discards the estimated position.
            if (FunctionBlock.Schema.IsRunning && IsActive() && IsCompletelyConfigured())
            {
                RunNextStep();
            }
        }

        /// <summary>
        /// Converts the other timing parameters; any value that is not above zero becomes 0 and
        /// switches that feature off. No restart follows, so the new values apply from the next
        /// slice or press.
        /// </summary>
        private void OnTimeChanged(object c)
        {
            if (ReferenceEquals(c, WaitTime))
            {
                if (WaitTime.Value.HasValueGT0)
                {
                    WaitTimer = (long)(WaitTime.Value.Value * 1000);
                }
                else
                {
                    WaitTimer = 0;
                }
            }
            else if (ReferenceEquals(c, ManualTimeout))
            {
                if (ManualTimeout.Value.HasValueGT0)
                {
                    ManualTimeoutTicks = (long)(ManualTimeout.Value.Value * 1000);
                }
                else
                {
                    ManualTimeoutTicks = 0;
                }
            }
            else if (ReferenceEquals(c, LongClickDuration))
            {
                if (LongClickDuration.Value.HasValueGT0)
                {
                    // Stored directly as DateTime ticks: 2.5 s gives 25,000,000.
                    DownClickTicks = (long)(LongClickDuration.Value.Value * 10000000.0);
                }
                else
                {
                    DownClickTicks = 0;
                }
            }
            else if (ReferenceEquals(c, RotateTime))
            {
                if (RotateTime.Value.HasValueGT0)
                {
                    RotateTimeMs = (long)(RotateTime.Value.Value * 1000);
                }
                else
                {
                    RotateTimeMs = 0;
                }
            }
            else if (ReferenceEquals(c, DelayUp))
            {
                if (DelayUp.Value.HasValueGT0)
                {
                    DelayTimeMsUp = (long)(DelayUp.Value.Value * 1000);
                }
                else
                {
                    DelayTimeMsUp = 0;
                }
            }
            else if (ReferenceEquals(c, DelayDown))
            {
                if (DelayDown.Value.HasValueGT0)
                {
                    DelayTimeMsDown = (long)(DelayDown.Value.Value * 1000);
                }
                else
                {
                    DelayTimeMsDown = 0;
                }
            }
        }

        private void OnManualValueChanged(PortConnector c)
        {
            // Button changes while the schema is not running are ignored, including a release, so
            // no position is booked for them.
            if (FunctionBlock.Schema.IsRunning == false) return;

            if (Object.ReferenceEquals(c, ManualUp))
            {
                if (c.Value.HasValueGT0 == true)
                {
                    if (Trace)
                    {
                        MsgMfc.SendTraceMessage(this, string.Format("Manuel UP pressed"));
                    }

                    manualMoveUp = true;
                    manualMoveDown = false;
                    manualMoveUpTime = DateTime.Now.Ticks;
                    // The opposite button and the manual targets are written through
                    // ChangeValueWithoutSignal; target 0 is the upper end that a held Up press
                    // heads for.
                    ManualDown.ChangeValueWithoutSignal((DoubleN)0.0, manualMoveUpTime);
                    MoveLamellen[0].ChangeValueWithoutSignal((DoubleN)0.0, manualMoveUpTime);
                    Move2Pos[0].ChangeValueWithoutSignal((DoubleN)0.0, manualMoveUpTime);

                    // With an unknown position, Up assumes the lower end (100), so the
                    // elapsed-time update has a starting point.
                    if (Current.Value.HasValue == false)
                    {
                        Current.Value = (DoubleN)100.0;
                    }

                    if (LamellenPos.Value.HasValue == false)
                    {
                        LamellenPos.Value = (DoubleN)100.0;
                    }

                    StartManualMoveUp();
                }
                else if (Current.Value.HasValue && (manualMoveUp == true))
                {
                    if (Trace)
                    {
                        MsgMfc.SendTraceMessage(this, string.Format("Manuel UP released"));
                    }

                    StopLoopManualMoveUp();
                    manualMoveUp = false;

                    // Short click: with LongClickDuration 0, or a release within it, the manual
                    // targets are set to the current estimate so the move ends here; after a
                    // longer press they stay at the end. Example: duration 2 s, release after 1 s
                    // stops, release after 3 s keeps going.
                    if ((DownClickTicks == 0) || ((manualMoveUpTime + DownClickTicks) > DateTime.Now.Ticks))
                    {
                        MoveLamellen[0].ChangeValueWithoutSignal((DoubleN)LamellenPos.Value.Value, DateTime.Now.Ticks);
                        Move2Pos[0].ChangeValueWithoutSignal((DoubleN)Current.Value.Value, DateTime.Now.Ticks);
                    }
                }
            }

            if (Object.ReferenceEquals(c, ManualDown))
            {
                if (c.Value.HasValueGT0 == true)
                {
                    if (Trace)
                    {
                        MsgMfc.SendTraceMessage(this, string.Format("Manuel DOWN pressed"));
                    }

                    manualMoveDown = true;
                    manualMoveUp = false;
                    manualMoveUpTime = DateTime.Now.Ticks;
                    ManualUp.ChangeValueWithoutSignal((DoubleN)0.0, manualMoveUpTime);
                    // Down mirrors Up with targets at 100, the lower end, and assumes the upper
                    // end (0) when the position is unknown.
                    MoveLamellen[0].ChangeValueWithoutSignal((DoubleN)100.0, manualMoveUpTime);
                    Move2Pos[0].ChangeValueWithoutSignal((DoubleN)100.0, manualMoveUpTime);

                    if (Current.Value.HasValue == false)
                    {
                        Current.Value = (DoubleN)0.0;
                    }

                    if (LamellenPos.Value.HasValue == false)
                    {
                        LamellenPos.Value = (DoubleN)0.0;
                    }

                    StartManualMoveDown();
                }
                else if (Current.Value.HasValue && (manualMoveDown == true))
                {
                    if (Trace)
                    {
                        MsgMfc.SendTraceMessage(this, string.Format("Manuel DOWN released"));
                    }

                    StopLoopManualMoveDown();
                    manualMoveDown = false;

                    if ((DownClickTicks == 0) || ((manualMoveUpTime + DownClickTicks) > DateTime.Now.Ticks))
                    {
                        MoveLamellen[0].ChangeValueWithoutSignal((DoubleN)LamellenPos.Value.Value, DateTime.Now.Ticks);
                        Move2Pos[0].ChangeValueWithoutSignal((DoubleN)Current.Value.Value, DateTime.Now.Ticks);
                    }
                }
            }

            // Each button event that gets past the schema check is passed on as a change of
            // Move2Pos[0], so CalculateNextJalousieState can activate the manual channel with the
            // targets written above.
            OnNextStep(Move2Pos[0]);
        }

        /// <summary>
        /// Switches both outputs off, booking elapsed travel for a held direction;
        /// StopLoopManualMove, by contrast, leaves held directions running.
        /// </summary>
        private void StopManualMove()
        {
            StopLoopManualMoveUp();
            StopLoopManualMoveDown();
        }

        private void StopLoopManualMoveDown()
        {
            if (MoveDown.Value.HasValueGT0)
            {
                if (manualMoveDown)
                {
                    // Elapsed milliseconds since MoveDown was switched on, minus time spent on
                    // slats or delay. Example: held 6 s with RunTimeMsDown 60000 gives Step 10, so
                    // lastPosDown 30 becomes 40, plus any carried fraction.
                    var diff = (DateTime.Now.Ticks - MoveDown.LastModifiedTicks) / 10000L - lostRunTimeDown;
                    lostRunTimeDown = 0;

                    if (diff > 0)
                    {
                        Step = diff / RunTimeMsDown * 100;
                        MoveDown.Value = (DoubleN)0.0;
                        SetCurrentValue(lastPosDown + Step + wdAufrundungsFehler);
                    }
                    else
                    {
                        MoveDown.Value = (DoubleN)0.0;
                    }
                }
                else
                {
                    lostRunTimeDown = 0;
                    MoveDown.Value = (DoubleN)0.0;
                }
            }
        }

        /// <summary>
        /// An output that is already on is left alone, so consecutive slices form one continuous
        /// run and lastPosDown keeps the position from the start of that run.
        /// </summary>
        private void StartManualMoveDown()
        {
            //Derzeit läuft nichts
            if (!MoveDown.Value.HasValueGT0)
            {
                lastPosDown = Current.Value.Value;
                Step = 0;
                MoveDown.Value = (DoubleN)100.0;
            }
        }

        private void StopLoopManualMoveUp()
        {
            if (MoveUp.Value.HasValueGT0)
            {
                if (manualMoveUp)
                {
                    //Rest-Blockiert-Zeit eintragen
                    var diff = (DateTime.Now.Ticks - MoveUp.LastModifiedTicks) / 10000L - lostRunTimeUp;
                    lostRunTimeUp = 0;

                    if (diff > 0)
                    {
                        // Upward travel lowers the position: 6 s with RunTimeMsUp 60000 gives Step
                        // -10.
                        Step = diff / RunTimeMsUp * -100;
                        MoveUp.Value = (DoubleN)0.0;
                        SetCurrentValue(lastPosUp + Step + wdAufrundungsFehler);
                    }
                    else
                    {
                        MoveUp.Value = (DoubleN)0.0;
                    }
                }
                else
                {
                    lostRunTimeUp = 0;
                    MoveUp.Value = (DoubleN)0.0;
                }
            }
        }

        /// <summary>
        /// As with StartManualMoveDown, a running output is kept and lastPosUp holds the position
        /// from the start of the run.
        /// </summary>
        private void StartManualMoveUp()
        {
            //Derzeit läuft nichts
            if (!MoveUp.Value.HasValueGT0)
            {
                lastPosUp = Current.Value.Value;
                Step = 0;
                MoveUp.Value = (DoubleN)100.0;
            }
        }

        private void OnNextStep(PortConnector c)
        {
            // While the schema is not running no target is calculated.
            if (FunctionBlock.Schema.IsRunning == false) return;

            bool stop = false;

            // A timer that should have fired more than WdTimer ago, outside STOP, counts as lost:
            // it is stopped and a recalculation is forced even for a change that would otherwise
            // be ignored.
            if ((WdTimeout > 0) && (jalousieState != JalousieState.STOP))
            {
                if (DateTime.Now.Ticks > WdTimeout)
                {
                    MsgMfc.SendTraceMessage(this, "Watchdog: " + Watchdog.ToString());
                    StopTimer();
                    stop = true;
                }
            }

            // Apart from that forced case, only input and parameter changes while FreigabeEuI is
            // on are considered.
            if (stop || (IsActive() == true && (c.IsInput || c.IsParameter)))
            {
                if (IsCompletelyConfigured() == false)
                {
                    StopAll();
                }
                else if (!lockPos || ((c == (object)Alarm) && c.Value.HasValueGT0))
                {
                    // Alarm, and AutoMode switched on before ExternalSetting, assume the lower end
                    // (Current.Max), so the following move to 0 covers the whole travel.
                    if ((c == (object)Alarm) && (c.Value.HasValueGT0))
                    {
                        Current.Value = (DoubleN)Current.Max;
                    }
                    else if ((c == (object)AutoMode) && (c.Value.HasValueGT0) && (ExternalSetting == false))
                    {
                        Current.Value = (DoubleN)Current.Max;
                    }

                    // True means the estimate differs from the target; OnNeutralStepFound then
                    // starts the next slice and its result is forwarded.
                    if (CalculateNextJalousieState(c))
                    {
                        ResultInfo ri = OnNeutralStepFound();
                        MsgMfc.SendResult(this, ri);
                    }
                }
            }
        }

        /// <summary>
        /// Picks TargetPos and TargetLam and returns whether the estimate differs from them.
        /// Priority: Alarm; then, unless this call only clears lockPos, the manual channel 0 while
        /// valid; then the lowest active automatic channel under AutoMode; then Current.Min before
        /// the first completed run, or the defaults afterwards. A value of -1 means no target
        /// chosen.
        /// </summary>
        private bool CalculateNextJalousieState(PortConnector c)
        {
            DoubleN val;
            int target = -1;
            int lamellenPos = -1;
            bool loop = true; //Bedingung für next Step
            val = Alarm.Value;
            if (val.HasValueGT0)
            {
                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this, "Alarm is active => Stop (0)");
                }

                target = 0;
                lamellenPos = 0;
                loop = false;
            }
            else
            {
                if (lockPos == false)
                {
                    if ((c == (object)Move2Pos[0]) || (c == (object)MoveLamellen[0]))
                    {
                        val = c.Value;
                        if (val.HasValue && FunctionBlock.Schema.IsRunning)
                        {
                            if (Trace)
                            {
                                MsgMfc.SendTraceMessage(this, "ADAP-M: One manual move => Loop");
                            }

                            // A manual target activates channel 0 and sets how long it stays
                            // valid: ManualTimeout, or else both run times plus WaitTimer.
                            // Example: ManualTimeout 300 s gives 300000 ms times 10000, i.e.
                            // 3,000,000,000 ticks, 300 s from now.
                            Active[0].Value = (DoubleN)Active[0].Max;
                            manualMoveTicks = DateTime.Now.Ticks;
                            if (ManualTimeoutTicks > 0)
                            {
                                lastManualMoveTicks = manualMoveTicks + ManualTimeoutTicks * 10000;
                            }
                            else
                            {
                                lastManualMoveTicks = manualMoveTicks + (RunTimeMsDown + RunTimeMsUp + WaitTimer) * 10000;
                            }

                            UseCurrentMove2Pos(ref loop, ref target, ref lamellenPos);
                        }
                    }
                    else
                    {
                        val = Active[0].Value;
                        if (val.HasValueGT0)
                        {
                            // Once that span has passed, channel 0 is switched off and
                            // lower-priority sources take over.
                            if (DateTime.Now.Ticks > lastManualMoveTicks)
                            {
                                Active[0].Value = (DoubleN)Active[0].Min;
                                if (Trace)
                                {
                                    MsgMfc.SendTraceMessage(this, "Neutral position: Wait-Time has expired (0)");
                                }
                            }
                            else
                            {
                                UseCurrentMove2Pos(ref loop, ref target, ref lamellenPos);
                                if (Trace)
                                {
                                    MsgMfc.SendTraceMessage(this, "Neutral position: One manual position (0)");
                                }
                            }
                        }

                        val = AutoMode.Value;
                        if (val.HasValueGT0)
                        {
                            val = Active[0].Value;
                            // Automatic channels count only while the manual channel is inactive;
                            // the first index from 1 with Active[i] on and a Move2Pos[i] value
                            // wins.
                            if (!val.HasValueGT0 && FunctionBlock.Schema.IsRunning)
                            {
                                for (int i = 1; i < Active.Length; i++)
                                {
                                    val = Active[i].Value;
                                    if (val.HasValueGT0)
                                    {
                                        val = Move2Pos[i].Value;
                                        if (val.HasValue)
                                        {
                                            if (Trace)
                                            {
                                                MsgMfc.SendTraceMessage(this,
                                                    "Neutral position: Automatic-Active found: \"" +
                                                    "\": " + i + " => auto-default-position => (1)");
                                            }

                                            val = Move2Pos[i].Value;
                                            target = (int)val.Value;
                                            val = MoveLamellen[i].Value;
                                            if (val.HasValue)
                                            {
                                                val = MoveLamellen[i].Value;
                                                lamellenPos = (int)val.Value;
                                            }

                                            // Before ExternalSetting is set, loop stays true and
                                            // the block below replaces this target with
                                            // Current.Min.
                                            loop = ExternalSetting == false;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (loop)
                    {
                        val = AutoMode.Value;
                        // Runs under AutoMode, or when the position is unknown.
                        if (val.HasValueGT0 || Current.Value.HasValue == false)
                        {
                            val = Current.Value;

                            // Until the first run has completed, or while the position is unknown,
                            // both targets become Current.Min; SettingsAdjusted records this so
                            // LogNewProgramm can set ExternalSetting once it is reached.
                            if (val.HasValue == false || ExternalSetting == false)
                            {
                                target = (int)Current.Min;
                                lamellenPos = (int)Current.Min;
                                SettingsAdjusted = true;
                            }
                            else
                            {
                                // After that run, DefaultPos and DefaultLamellen apply, each only
                                // if it holds a value.
                                val = DefaultPos.Value;
                                if (val.HasValue)
                                {
                                    val = DefaultPos.Value;
                                    target = (int)val.Value;
                                    if (Trace)
                                    {
                                        MsgMfc.SendTraceMessage(this,
                                            "Neutral position: Default-Position is used => Next(1)");
                                    }
                                }

                                val = DefaultLamellen.Value;
                                if (val.HasValue)
                                {
                                    val = DefaultLamellen.Value;
                                    lamellenPos = (int)val.Value;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A locked call picks nothing and only releases the lock, so the TargetPos set
                    // up for the reference run stays in force.
                    lockPos = false;
                }
            }

            if (target >= 0)
            {
                TargetPos = target;
                if (ToPosition != null) ToPosition.Value = (DoubleN)(double)target;
                val = Current.Value;
                // Unknown position: assume the end away from the target and drive to the end
                // nearer it, with lockPos set. Target 30 is below 50, so Current and LamellenPos
                // become 100 and TargetPos 0, a full upward run; target 70 assumes 0 and drives to
                // 100.
                if (val.HasValue == false)
                {
                    lockPos = true;
                    if (TargetPos < Current.Max / 2)
                    {
                        Current.Value = (DoubleN)Current.Max;
                        LamellenPos.Value = (DoubleN)LamellenPos.Max;
                        TargetPos = (int)Current.Min;
                    }
                    else
                    {
                        Current.Value = (DoubleN)Current.Min;
                        LamellenPos.Value = (DoubleN)LamellenPos.Min;
                        TargetPos = (int)Current.Max;
                    }
                }
            }
            else
            {
                // Without a new target and with an unknown position there is nothing to compare,
                // so nothing moves.
                val = Current.Value;
                if (val.HasValue == false)
                {
                    return false;
                }
            }

            bool jalLearning = TargetPos != ((int)Current.Value.Value);
            if (lamellenPos >= 0)
            {
                TargetLam = lamellenPos;
                if (ToLamellen != null) ToLamellen.Value = (DoubleN)(double)lamellenPos;
                val = LamellenPos.Value;
                // An unknown LamellenPos is placed a full range beyond the target so a full
                // rotation follows: TargetLam 20 gives 120, which is then turned up, and TargetLam
                // 80 gives -20, which is turned down.
                if (val.HasValue == false)
                {
                    if (TargetLam < LamellenPos.Max / 2)
                    {
                        LamellenPos.Value = (DoubleN)(TargetLam + LamellenPos.Max);
                    }
                    else
                    {
                        LamellenPos.Value = (DoubleN)(TargetLam - LamellenPos.Max);
                    }
                }
            }

            // Slats whose angle is still unknown and that got no target here do not count as away.
            return jalLearning || (LamellenPos.Value.HasValue && TargetLam != ((int)LamellenPos.Value.Value));
        }

        /// <summary>
        /// Takes the target and, if set, LamellenPos from channel 0 and ends the search; if
        /// Move2Pos[0] is Null, nothing changes and lower-priority sources are tried.
        /// </summary>
        private void UseCurrentMove2Pos(ref bool loop, ref int target, ref int lamellenPos)
        {
            if (Move2Pos[0].Value.HasValue)
            {
                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this, "ADAP-M: Position gefunden => DirectTarget");
                }

                target = (int)Move2Pos[0].Value.Value;
                if (MoveLamellen[0].Value.HasValue)
                {
                    lamellenPos = (int)MoveLamellen[0].Value.Value;
                }

                loop = false;
            }
        }

        /// <summary>
        /// Runs when a slice or pause ends. It books the finished slice through OnNeutralStepFound
        /// and starts the next one, or, when no move is needed, hands over to StopLoopManualMove.
        /// Exceptions are reported and not rethrown, and the lock is always released.
        /// </summary>
        private void WatchdogCallback(object c)
        {
            Watchdog.IsRunning = false;
            MonitorExt.Enter2(lock_object, this);
            try
            {
                WdTimeout = 0; //Stop timer (not used anymore)
                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this, "Watchdog: " + jalousieState.ToString());
                }

                switch (jalousieState)
                {
                    case JalousieState.STOP:
                        MsgMfc.SendTraceMessage(this, "Watchdog expired and state=STOP");
                        break;

                    // A finished pause becomes STOP first, so OnNeutralStepFound starts afresh
                    // through SetTargetPosition(false, false) without a reversal wait.
                    case JalousieState.WAIT:
                    case JalousieState.MWAIT:
                        jalousieState = JalousieState.STOP;
                        if (CalculateNextJalousieState(Active[0]))
                        {
                            OnNeutralStepFound();
                        }
                        else
                        {
                            StopLoopManualMove();
                        }

                        break;

                    // UP and DOWN keep their state here, so OnNeutralStepFound books the slice
                    // that just ran.
                    default:
                        if (CalculateNextJalousieState(Active[0]))
                        {
                            OnNeutralStepFound();
                        }
                        else
                        {
                            StopLoopManualMove();
                        }

                        break;
                }
            }
            catch (Exception e)
            {
                MsgMfc.SendExceptionMessage(this, "JalousieTimer", e);
            }
            finally
            {
                Monitor.Exit(lock_object);
            }
        }

        /// <summary>
        /// Books the previous slice according to the state and asks SetTargetPosition for the next
        /// one. The flags name the direction that would be a reversal: after DOWN an upward move,
        /// after UP a downward one.
        /// </summary>
        private ResultInfo OnNeutralStepFound()
        {
            // While either estimate is still Null there is nothing to book or move.
            if (!Current.Value.HasValue || !LamellenPos.Value.HasValue)
            {
                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this, "Not complete configured => quit");
                }

                return ResultInfo.OK; //Warte auf Initialisierung oder aufs Stop....
            }

            switch (jalousieState)
            {
                case JalousieState.STOP:
                case JalousieState.MWAIT:
                    SetTargetPosition(false, false);
                    break;

                case JalousieState.DOWN:
                    SetNewInit(); //Position erreicht
                    SetTargetPosition(true, false);
                    break;

                case JalousieState.UP:
                    LogLearningTime(); //Position erreicht
                    SetTargetPosition(false, true);
                    break;
            }

            return ResultInfo.OK;
        }

        /// <summary>
        /// Books a finished upward slice by subtracting its share from the truncated values:
        /// Current 40 with RemainingBewegung 1 becomes 39.
        /// </summary>
        private void LogLearningTime()
        {
            if (RemainingBewegung > 0)
            {
                Current.Value = (DoubleN)((int)(double)Current.Value - RemainingBewegung);
                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this,
                        "     Position= " + Current.Value + " RemainingBewegung= " + RemainingLamellen);
                }
            }

            if (RemainingLamellen > 0)
            {
                LamellenPos.Value = (DoubleN)((int)(double)LamellenPos.Value - RemainingLamellen);
            }
        }

        /// <summary>
        /// Clamps to 0..100, stores the integer part and keeps the fraction: 40.7 gives Current 40
        /// and wdAufrundungsFehler 0.7. Step and RemainingBewegung are reset so the same travel is
        /// not booked twice.
        /// </summary>
        private void SetCurrentValue(double c)
        {
            if (c < 0)
            {
                c = 0.0;
            }
            else if (c > 100)
            {
                c = 100.0;
            }

            Current.Value = (DoubleN)(double)(int)c;
            wdAufrundungsFehler = c - Current.Value.Value;
            Step = 0;
            RemainingBewegung = 0;

            if (Trace)
            {
                MsgMfc.SendTraceMessage(this, string.Format("SetCurValue {0} RemainBewegDown {1}", Current.Value, c));
            }
        }

        /// <summary>
        /// Books a finished downward slice by adding its shares to the truncated values;
        /// StartJalousieDown also calls it directly for a slice of 0 ms.
        /// </summary>
        private void SetNewInit()
        {
            if (RemainingBewegung > 0)
            {
                Current.Value = (DoubleN)((int)(double)Current.Value + RemainingBewegung);
                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this,
                        string.Format("SetNewInit {0} RemainingBewegung {1}", Current.Value, RemainingLamellen));
                }
            }

            if (RemainingLamellen > 0)
            {
                LamellenPos.Value = (DoubleN)((int)(double)LamellenPos.Value + RemainingLamellen);
            }

            if (Trace)
            {
                MsgMfc.SendTraceMessage(this, string.Format("INIT-Finished. {0} {1}", RemainingBewegung,
                    RemainingLamellen));
            }
        }

        /// <summary>
        /// Called when the target is reached or a reversal needs a pause. It releases lockPos,
        /// turns SettingsAdjusted into ExternalSetting, then either stops both outputs and waits
        /// WaitTimer in WAIT, or recalculates at once from STOP.
        /// </summary>
        private void LogNewProgramm()
        {
            lockPos = false;
            if (SettingsAdjusted)
            {
                ExternalSetting = true;
                SettingsAdjusted = false;
            }

            if (WaitTimer > 0)
            {
                StopManualMove();
                SetJalousieState(JalousieState.WAIT, WaitTimer);
                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this, "STOP fehlgeschlagen => New Init after: " + WaitTimer);
                }
            }
            else
            {
                jalousieState = JalousieState.STOP;
                if (CalculateNextJalousieState(Active[0]))
                {
                    StopManualMove();
                    OnNeutralStepFound();
                }
                else
                {
                    StopLoopManualMove();
                }
            }
        }

        /// <summary>
        /// Ends a run when no move is needed. Outputs not held by a button are switched off, and
        /// while the manual channel is still valid the port waits in MWAIT for the rest of its span
        /// (120000 ms left gives a 120 s wait), so it re-evaluates when channel 0 expires.
        /// </summary>
        private void StopLoopManualMove()
        {
            if (manualMoveDown == false)
            {
                StopLoopManualMoveDown();
            }

            if (manualMoveUp == false)
            {
                StopLoopManualMoveUp();
            }

            long w = (lastManualMoveTicks - DateTime.Now.Ticks) / 10000L;

            if (w > 0)
            {
                SetJalousieState(JalousieState.MWAIT, w);
                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this, "WD-Neu gesetzt. WaitTimeS=" + w);
                }
            }
            else
            {
                jalousieState = JalousieState.STOP;
                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this, "Watchdog STOP: No Wait Remaining");
                }
            }
        }

        /// <summary>
        /// Chooses the direction by comparing the integer part of Current with TargetPos. A travel
        /// move resets TargetLam to 100 going down or 0 going up; LamellenPos alone is adjusted
        /// only when the positions match, and when both match the target is reached.
        /// </summary>
        private void SetTargetPosition(bool up, bool down)
        {
            RemainingBewegung = 0;
            RemainingLamellen = 0;

            double cp = (int)Current.Value.Value;
            double cl = LamellenPos.Value.Value;

            if (Trace)
            {
                MsgMfc.SendTraceMessage(this,
                    string.Format(
                        "Watchdog Start: JState= {0} Tp= {1} TL= {2} CurVal= {3} CurLam= {4} Up= {5} Down= {6}",
                        jalousieState, TargetPos, TargetLam, cp, cl, up, down));
            }

            if (cp < TargetPos)
            {
                //Down
                if (down && WaitTimer > 0)
                {
                    LogNewProgramm();
                    return;
                }

                TargetLam = 100;
                StartJalousieDown(cp, cl);
            }
            else if (cp > TargetPos)
            {
                //Up
                if (up && WaitTimer > 0)
                {
                    LogNewProgramm();
                    return;
                }

                TargetLam = 0;
                StartJalousieUp(cp, cl);
            }
            else
            {
                //Labellen-Position
                if (cl > TargetLam)
                {
                    if (up && WaitTimer > 0)
                    {
                        LogNewProgramm();
                        return;
                    }

                    StartJalousieUp(cp, cl);
                }
                else if (cl < TargetLam)
                {
                    if (down && WaitTimer > 0)
                    {
                        LogNewProgramm();
                        return;
                    }

                    StartJalousieDown(cp, cl);
                }
                else
                {
                    LogNewProgramm();
                }
            }
        }

        /// <summary>
        /// Sizes the next downward slice: whole-percent steps are added until at least 100 ms are
        /// used or the remaining distance is covered, then MoveDown is kept on for that time.
        /// </summary>
        private void StartJalousieDown(double cp, double cl)
        {
            long wdUsed = 0;
            // Start delay: with LamellenPos below 0.01 and DelayDown set, the slice only lasts
            // DelayTimeMsDown, and 0.01 is booked as slat movement, which SetNewInit adds when the
            // delay ends.
            if ((cl < 0.01) && (DelayTimeMsDown > 0))
            {
                wdUsed = DelayTimeMsDown;
                RemainingLamellen = 0.01;
                RemainingBewegung = 0;
                lostRunTimeDown += wdUsed + RotateTimeMs / 10000L;

                MsgMfc.SendTraceMessage(this, String.Format(
                    "FlowAnaylsysPosition: State= {0} RemainingBewegungUp= {1} RemainingBewegungDown= {2} WdUsed= {3}",
                    jalousieState, RemainingBewegung, RemainingLamellen, wdUsed));
            }
            else
            {
                RemainingBewegung = TargetPos - cp;
                RemainingLamellen = TargetLam - cl;
                int i;
                long stepMs;

                // LamellenPos first, RotateTimeMs / 100 ms per percent, with the time also added
                // to lostRunTimeDown. RotateTime 1.0 s gives 10 ms per percent, so at most 10
                // percent fit in one slice and that slice has no time left for travel.
                if (RemainingLamellen > 0)
                {
                    i = 0;
                    stepMs = RotateTimeMs / 100;
                    while (i < RemainingLamellen && wdUsed < 100)
                    {
                        wdUsed += stepMs;
                        i++;
                        lostRunTimeDown += stepMs;
                    }

                    RemainingLamellen = i;
                }

                // Then travel at RunTimeMsDown / 100 ms per percent: a 60 s run time gives 600 ms
                // per percent, so the slice covers one percent and lasts 600 ms.
                if (wdUsed < 100)
                {
                    stepMs = RunTimeMsDown / 100;
                    for (i = 0; i < RemainingBewegung && wdUsed < 100; i++)
                    {
                        wdUsed += stepMs;
                    }

                    RemainingBewegung = i;
                }
                else
                {
                    RemainingBewegung = 0;
                }
            }

            // A slice of 0 ms, e.g. nothing left to do or RotateTime below 0.1 s making each step
            // cost 0 ms, is booked at once and the next state is calculated without the timer.
            if (wdUsed > 0)
            {
                // MoveUp is stopped before MoveDown is kept or started, so the two outputs are not
                // on together here.
                StopLoopManualMoveUp();
                StartManualMoveDown();
                SetJalousieState(JalousieState.DOWN, wdUsed);
                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this, String.Format(
                        "FlowAnaylsysPosition: State= {0} RemainingBewegungUp= {1} RemainingBewegungDown= {2} WdUsed= {3}",
                        jalousieState, RemainingBewegung, RemainingLamellen, wdUsed));
                }
            }
            else
            {
                jalousieState = JalousieState.DOWN;
                SetNewInit();
                if (CalculateNextJalousieState(Active[0]))
                {
                    OnNeutralStepFound();
                }
                else
                {
                    StopLoopManualMove();
                }
            }
        }

        /// <summary>
        /// Mirror of StartJalousieDown for the upward direction, using RunTimeMsUp, DelayTimeMsUp
        /// and lostRunTimeUp.
        /// </summary>
        private void StartJalousieUp(double cp, double cl)
        {
            long wdUsed = 0;
            // Start delay when LamellenPos is above 99.99 and DelayUp is set.
            if ((cl > 99.99) && (DelayTimeMsUp > 0))
            {
                wdUsed = DelayTimeMsUp;
                RemainingLamellen = 0.01;
                RemainingBewegung = 0;
                lostRunTimeUp += wdUsed + RotateTimeMs / 10000L;

                MsgMfc.SendTraceMessage(this, String.Format(
                    "FlowAnaylsysPosition Up: State= {0} RemainingBewegungUp= {1} RemainingBewegungDown= {2} WdUsed= {3}",
                    jalousieState, RemainingBewegung, RemainingLamellen, wdUsed));
            }
            else
            {
                RemainingBewegung = cp - TargetPos;
                RemainingLamellen = cl - TargetLam;
                int i;
                long stepMs;

                if (RemainingLamellen > 0)
                {
                    i = 0;
                    stepMs = RotateTimeMs / 100;
                    while (i < RemainingLamellen && wdUsed < 100)
                    {
                        wdUsed += stepMs;
                        i++;
                        lostRunTimeUp += stepMs;
                    }

                    RemainingLamellen = i;
                }

                if (wdUsed < 100)
                {
                    stepMs = RunTimeMsUp / 100;
                    for (i = 0; i < RemainingBewegung && wdUsed < 100; i++)
                    {
                        wdUsed += stepMs;
                    }

                    RemainingBewegung = i;
                }
                else
                {
                    RemainingBewegung = 0;
                }
            }

            if (wdUsed > 0)
            {
                StopLoopManualMoveDown();
                StartManualMoveUp();
                SetJalousieState(JalousieState.UP, wdUsed);
                if (Trace)
                {
                    MsgMfc.SendTraceMessage(this, String.Format(
                        "FlowAnaylsysPosition Up: State= {0} RemainingBewegungUp= {1} RemainingBewegungDown= {2} WdUsed= {3}",
                        jalousieState, RemainingBewegung, RemainingLamellen, wdUsed));
                }
            }
            else
            {
                jalousieState = JalousieState.UP;
                LogLearningTime();
                if (CalculateNextJalousieState(Active[0]))
                {
                    OnNeutralStepFound();
                }
                else
                {
                    StopLoopManualMove();
                }
            }
        }

        /// <summary>
        /// Arms Watchdog for ms milliseconds, cast to int, and sets the overdue limit WdTimer past
        /// its start, which OnNextStep checks.
        /// </summary>
        private void SetJalousieState(JalousieState s, long ms)
        {
            jalousieState = s;
            Watchdog.Name = s.ToString() + " _";
            Watchdog.Start((int)ms);
            WdTimeout = WdTimer + Watchdog.StartTicks; //Zum Schutz
            if (Trace)
            {
                MsgMfc.SendTraceMessage(this, "Watchdog gestartet: " + Watchdog.ToString());
            }
        }

        private void StopTimer()
        {
            Watchdog.Stop();
            if (Trace)
            {
                MsgMfc.SendTraceMessage(this, "Watchdog Stop: " + Watchdog.ToString());
            }
        }

        /// <summary>
        /// Only rewiring of MoveUp or MoveDown matters here; both handlers take lock_object
        /// themselves.
        /// </summary>
        public override void SourceConnectionListChanged(PortConnector connector)
        {
            base.SourceConnectionListChanged(connector);
            if (connector == (object)MoveUp)
            {
                SourceMoveUpListChanged(connector);
            }
            else if (connector == (object)MoveDown)
            {
                SourceMoveDownListChanged(connector);
            }
        }

        /// <summary>
        /// Any rewiring of MoveUp stops motion and resets the state. With exactly one connection
        /// the sink port is kept and, if it is a Kombi port and the schema is not loading, paired
        /// with the MoveDown sink.
        /// </summary>
        private void SourceMoveUpListChanged(object c)
        {
            MonitorExt.Enter2(lock_object, this);
            try
            {
                StopAll();
                PortConnectionMfcList l = MoveUp.SourceConnectionList;
                if ((l != null) && (l.Count == 1))
                {
                    destinationUp = (PortBaseMfc)l.Value(0).Sink.Port; //Source

                    destinationUp.GetValueInterval = 0;

                    if (destinationUp is KombiPortBaseMfc && FunctionBlock.Schema.IsLoading == false)
                    {
                        CheckKombiSource();
                    }
                }
                else
                {
                    // ClearKombiSource runs before the field is set to null, because it needs both
                    // ports to release the pair.
                    ClearKombiSource();
                    destinationUp = null;
                }
            }
            finally
            {
                Monitor.Exit(lock_object);
            }
        }

        /// <summary>
        /// Same handling for MoveDown, keyed on SourceConnectionsCount.
        /// </summary>
        private void SourceMoveDownListChanged(object c)
        {
            MonitorExt.Enter2(lock_object, this);
            try
            {
                StopAll();
                if (MoveDown.SourceConnectionsCount == 1)
                {
                    PortConnectionMfcList l = MoveDown.SourceConnectionList;

                    destinationDown = (PortBaseMfc)l.Value(0).Sink.Port; //Source

                    destinationDown.GetValueInterval = 0;

                    if (destinationDown is KombiPortBaseMfc && FunctionBlock.Schema.IsLoading == false)
                    {
                        CheckKombiSource();
                    }
                }
                else
                {
                    ClearKombiSource();
                    destinationDown = null;
                }
            }
            finally
            {
                Monitor.Exit(lock_object);
            }
        }


        /// <summary>
        /// Releases a pairing only when both sinks are Kombi ports of the same PortType, setting
        /// each back to Clear with address 65535.
        /// </summary>
        private void ClearKombiSource()
        {
            if ((destinationUp != null) && (destinationDown != null) && (destinationUp is KombiPortBaseMfc) &&
                (destinationDown is KombiPortBaseMfc))
            {
                if (destinationUp.PortType == destinationDown.PortType)
                {
                    KombiPortBaseMfc p = (KombiPortBaseMfc)destinationUp;
                    KombiPortBaseMfc v = (KombiPortBaseMfc)destinationDown;
                    v.CurrentPortMode = KombiPortModes.Clear;
                    v.CurrentKombiMAddress = 65535;
                    p.CurrentPortMode = KombiPortModes.Clear;
                    p.CurrentKombiMAddress = 65535;
                }
            }
        }

        /// <summary>
        /// Pairs the two sinks in mode Only1Of2, each pointing at the other's MAddress, only when
        /// both are Kombi ports of one PortType and neither reports ManualModeIsActive. A port
        /// already pointing at its partner in a mode other than Clear is left unchanged.
        /// </summary>
        private void CheckKombiSource()
        {
            IManualModeMfc y;
            IManualModeMfc z;
            if ((destinationUp != null) && (destinationDown != null) && (destinationUp is KombiPortBaseMfc) &&
                (destinationDown is KombiPortBaseMfc))
            {
                bool a = ((y = destinationUp as IManualModeMfc) != null) && (y.ManualModeIsActive);

                bool b = ((z = destinationDown as IManualModeMfc) != null) && (z.ManualModeIsActive);

                if (destinationUp.PortType == destinationDown.PortType && !a && !b)
                {
                    KombiPortBaseMfc p = (KombiPortBaseMfc)destinationUp;
                    KombiPortBaseMfc v = (KombiPortBaseMfc)destinationDown;

                    if ((p.CurrentPortMode == KombiPortModes.Clear) || (p.CurrentKombiMAddress != v.MAddress))
                    {
                        p.CurrentKombiMAddress = v.MAddress;
                        p.CurrentPortMode = KombiPortModes.Only1Of2;
                    }

                    if ((v.CurrentPortMode == KombiPortModes.Clear) || (v.CurrentKombiMAddress != p.MAddress))
                    {
                        v.CurrentKombiMAddress = p.MAddress;
                        v.CurrentPortMode = KombiPortModes.Only1Of2;
                    }
                }
            }
        }

        /// <summary>
        /// Formats older than V450 have no ToPosition or ToLamellen, so both are removed; for newer
        /// ones they are recreated and appended to ConnectorList if missing.
        /// </summary>
        public override void SetSerializeCompatiblity(SerializeVersion version)
        {
            base.SetSerializeCompatiblity(version);
            if ((int)version < (int)SerializeVersion.V450)
            {
                RemoveNewFeatureConnector(ref ToPosition);
                RemoveNewFeatureConnector(ref ToLamellen);
            }
            else
            {
                if (ToPosition == null)
                {
                    CreateToPosition();
                    ConnectorList.Add(ToPosition);
                }

                if (ToLamellen == null)
                {
                    CreateToLamellen();
                    ConnectorList.Add(ToLamellen);
                }
            }
        }

        /// <summary>
        /// FileVersion goes ahead of the base data; DeSerialize reads the same byte first.
        /// </summary>
        public void Serialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            stream.WriteByte(FileVersion);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            // Stream.ReadByte returns -1 at end of stream, which this cast turns into 255, so an
            // empty stream ends in the NotSupportedException below.
            byte v = (byte)stream.ReadByte();
            if (v == 1)
            {
                base.DeSerialize(serializer, stream);
                // A loaded port starts with an unknown position and no pending slice.
                ClearAll();
            }
            else
            {
                throw new NotSupportedException("Wrong file version: " + v);
            }
        }
    }
}
