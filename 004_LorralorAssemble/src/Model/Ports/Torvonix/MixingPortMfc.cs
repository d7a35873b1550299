/*
 * Regulates a mixing valve through two on/off outputs, Waermer and Kaelter, so that the measured
 * Current value settles inside SollTemp ± Toleranz. Each Current sample enters a three-point
 * window, and CalcHandling fits a parabola to it to get the present and the projected slope.
 * AcqusitionValueTask then picks a direction and a step length, switches an output and queues
 * _stopCommand. That command's handler stops the drive and queues _toLeftCommand, which waits
 * Messzeit before planning again. _currentTimedCommand holds the pending step command, and every
 * timed handler checks it first. Where both locks are taken, LockObject comes before
 * Modul.ConnectionObject.LockObject.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports.Torvonix;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Serializer;
using System.IO;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Ports.Torvonix
{
  /// <summary>
  /// Besides regulation, the port runs an Abs sequence through _absBase (DelaySEC, RuntimeSEC and
  /// the full-stroke run started in OnAbsStateChangedHandler). It also keeps an alarm helper on
  /// Current and a Modbus configuration object, and it writes its own version byte ahead of the
  /// base serialization data.
  /// </summary>
  public class MixingPortMfc : BasicPortBaseMfc, ITimedGetValue, ISerializeMfc, IAlarmBaseMfc, IDisposable, IAbsPortConfig, IModbusPortConfig
  {
    #region Attribute
    /// <summary>
    /// Alarm helper bound to Current. It is created in InitMixingPortMfc and told about Current
    /// changes, enable changes and schema start and stop. Dispose sets it to null, which is why
    /// ConnectorValueChanged tests it for null.
    /// </summary>
    protected AlarmBaseMfc _alarmBase = null;
    /// <summary>
    /// Abs sequence helper. OnOffChanged(true) is reported whenever the port goes idle, and
    /// OnOffChanged(false) whenever ToLeft or ToRight starts a drive. Its StateChanged event starts
    /// or ends the full-stroke run.
    /// </summary>
    protected AbsBaseMfc _absBase = null;

    /// <summary>
    /// Calibration offset between -10 and 10; SetTypeProperties keeps it in ConnectorList only for
    /// the temperature sensor types.
    /// </summary>
    public PortConnector Kalibri;
    /// <summary>
    /// Full travel time in seconds (1 to 999). It sets the _toRightCommand delay to three times its
    /// value, caps the accumulated on-time of one output, and is the look-ahead horizon for the
    /// projected slope in CalcHandling.
    /// </summary>
    public PortConnector Laufzeit;
    /// <summary>
    /// Wait in seconds (1 to 99) between the end of a step and the next planning; it becomes the
    /// _toLeftCommand delay.
    /// </summary>
    public PortConnector Messzeit;
    /// <summary>
    /// Read-only output carrying a Values code from 0 to 7, written only by
    /// CurrentPosition_ChangeTo.
    /// </summary>
    public PortConnector Position;
    /// <summary>
    /// Selects the rest end. At Min, MoveToDownPosition drives with ToLeft and sets Percentage to
    /// Min; otherwise it uses ToRight and sets Max.
    /// </summary>
    public PortConnector DownPos;
    public PortConnector SollTemp;
    public PortConnector Waermer;
    public PortConnector Kaelter;
    public PortConnector Toleranz;
    /// <summary>
    /// When its value is greater than zero, ToLeft and ToRight swap which output they switch on.
    /// Invers_ValueChanged mirrors the present outputs and the recorded end position when this
    /// changes.
    /// </summary>
    public PortConnector Invers;
    /// <summary>
    /// Upper bound, in percent, for the estimated opening change per step; CalcHandlingOfMoveValue
    /// divides it by the move factor.
    /// </summary>
    public PortConnector MaxMove;

    /// <summary>
    /// Estimated opening from 0 to 100. ToLeft and ToRight raise it by _percentagePerMinuit when
    /// they switch Waermer on and lower it when they switch Kaelter on, whatever Invers says. Its
    /// value feeds the size of the next step.
    /// </summary>
    public PortConnector Percentage;

    /// <summary>
    /// NearArea and MaxMoveNearArea exist only when the schema version is above 10 or
    /// SetSerializeCompatiblity creates them, so they may be null; AcqusitionValueTask tests both
    /// before use.
    /// </summary>
    public PortConnector NearArea;
    public PortConnector MaxMoveNearArea;

    /// <summary>
    /// Direction of the last commanded drive. It stays TO_WARM or TO_COLD through the stop-and-wait
    /// phase of a step; after construction, only SetIdle sets it back to STOPPED.
    /// </summary>
    private MachineState _currentMachineState;
    private string _nameDeleayTimedCommands;

    /// <summary>
    /// Three-sample window of Current over time: index 0 is the oldest and index 2 the newest.
    /// Times are in seconds relative to _timeBase.
    /// </summary>
    private double _time0;
    private double _time1;
    private double _time2;
    private double _value0;
    private double _value1;
    private double _value2;
    private double _timeBase;

    private int _lastValueCounter;
    /// <summary>
    /// Paces planning while the valve sits at an end position: 0 means no end recorded, 1 means an
    /// end was just reached, and higher values count hourly retries.
    /// </summary>
    private int _callAsInitSetCounter;
    /// <summary>
    /// End position recorded when _callAsInitSetCounter was set to 1; planning from STOPPED
    /// compares the present position with it.
    /// </summary>
    private Values _lastEndPosition;

    /// <summary>
    /// Fixed value returned by OnValue; its setter discards any input.
    /// </summary>
    protected double _onValue = 100.0;

    /// <summary>
    /// Time before which planning from rest does not move the valve away from a recorded end
    /// position.
    /// </summary>
    private DateTime _maxDownTime = DateTime.MinValue;
    /// <summary>
    /// Divisor for MaxMove when a step is sized, kept between 1 and 8; a larger value gives a
    /// smaller step.
    /// </summary>
    private int _maxDownCount = 8;

    /// <summary>
    /// Deviation (Current minus rounded setpoint) and UtcNow ticks at the previous and present
    /// planning; their differences give the speed of approach used in AcqusitionValueTask.
    /// </summary>
    private double _lastDiff;
    private double _currentDiff;
    private double _lastTicks;
    private double _currentTicks;

    /// <summary>
    /// Length of the present step in milliseconds. A value of -1 signals that the step was dropped
    /// because the valve is already recorded at the end it would drive to.
    /// </summary>
    private int _move;

    /// <summary>
    /// Milliseconds one output has been driven in the present run of same-direction steps, with
    /// switch-mode pulses subtracted; once this exceeds Laufzeit, the matching end counts as
    /// reached.
    /// </summary>
    private long _onTimeWarm;
    private long _onTimeCold;

    /// <summary>
    /// Absolute value of Percentage plus the deviation, from the last step computation.
    /// </summary>
    private double _percentOfTime;

    /// <summary>
    /// Opening change in percent that the next SetPercentageConnector call applies; it is also the
    /// base of the step length.
    /// </summary>
    private double _percentagePerMinuit;

    /// <summary>
    /// Square root of the setpoint times _percentOfTime, used to derive _percentagePerMinuit.
    /// </summary>
    private double _maxSpeed;

    private ModbusPortConfig _modbusConfig = new ModbusPortConfig();

    /// <summary>
    /// 10 s in 100 ns ticks. Within this time after the pending step command starts, a new Current
    /// value does not replan unless the projected slope forces it.
    /// </summary>
    private long _recalculationDelayTicks = 100000000L;

    /// <summary>
    /// Present position as a Values code. The constructor sets it through CurrentPosition_ChangeTo.
    /// </summary>
    private DoubleN _currentPosition;
    /// <summary>
    /// Last confirmed end position, or ON_POSITION when unknown; Position shows it while the port
    /// is interrupted or waiting.
    /// </summary>
    private Values _lastPositionValue;

    /// <summary>
    /// Ports fed by the Waermer and Kaelter connectors when each has exactly one source connection;
    /// used to pair Kombi ports.
    /// </summary>
    private PortBaseMfc _portWarm;
    private PortBaseMfc _portCold;

    /// <summary>
    /// Pending step command. It is only ever _stopCommand, _toLeftCommand or null, because only
    /// those two pass through StartTimedCommand. _toRightCommand and _toPositionCommand are queued
    /// directly, so CancelTimedCommand never cancels them, and their handlers check this field
    /// instead.
    /// </summary>
    private TimedCommandItem _currentTimedCommand;
    private TimedCommandItem _toLeftCommand;
    private TimedCommandItem _stopCommand;
    private TimedCommandItem _toRightCommand;
    private TimedCommandItem _toPositionCommand;

    /// <summary>
    /// True only while ValueTask_Cancel runs; ReplanMode reports false meanwhile, so nothing
    /// reached during the cancel replans.
    /// </summary>
    private bool _isStopCallingForInit;
    /// <summary>
    /// True only while ToLeftDelayTimedCommandProcess plans; Current_ValueChanged skips replanning
    /// then unless the projected slope forces it.
    /// </summary>
    private bool _isAcquisitionRunning;
    private bool _protectPositionConnector;

    /// <summary>
    /// Last seen inverted state, compared in Invers_ValueChanged so that only real changes swap the
    /// outputs.
    /// </summary>
    private bool _lastInvers;

    /// <summary>
    /// Setpoint rounded to SollTemp's decimal places at the last planning.
    /// </summary>
    private double _curPosD;

    /// <summary>
    /// Samples taken since InitCalcValue, stopping at 5; once it exceeds 2, the window holds three
    /// real samples.
    /// </summary>
    private int _cycleCounter;

    /// <summary>
    /// Whether the projected slope at the last planning pointed the same way as the drive, that is
    /// rising while TO_WARM or falling while TO_COLD.
    /// </summary>
    private bool _active;

    /// <summary>
    /// While true, the next step is sized as MaxMove divided by the move factor instead of from
    /// Percentage. It is set again whenever the slope history is cleared.
    /// </summary>
    private bool _firstPlan = true;

    /// <summary>
    /// Format byte written by Serialize; version 2 adds the Abs data after the base data.
    /// </summary>
    private byte _version = 2;
    #endregion

    /// <summary>
    /// Both constructors register the port with its parent and then run the same initialization.
    /// </summary>
    public MixingPortMfc(AnyModulMfc parent, ushort iMAddress)
      : base(parent, iMAddress, PortTypes.MixingPort)
    {
      InitMixingPortMfc();
    }

    public MixingPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
      : base(fb, iFBAddress, PortTypes.MixingPort)
    {
      InitMixingPortMfc();
    }

    /// <summary>
    /// Modbus settings object, created with the port and never replaced.
    /// </summary>
    public ModbusPortConfig ModbusConfig
    {
      get { return _modbusConfig; }
    }

    #region Implements IAlarmBaseMfc
    public object GetAlarmBase()
    {
      return _alarmBase;
    }
    #endregion

    /// <summary>
    /// The Abs delay and runtime in seconds are stored in _absBase, not in this port.
    /// </summary>
    public uint DelaySEC
    {
      get
      {
        return _absBase.DelaySEC;
      }
      set
      {
        _absBase.DelaySEC = value;
      }
    }

    public uint RuntimeSEC
    {
      get
      {
        return _absBase.RuntimeSEC;
      }
      set
      {
        _absBase.RuntimeSEC = value;
      }
    }

    public double OnValue
    {
      get
      {
        return _onValue;
      }
      set
      {
        // _onValue ist unveränderbar
      }
    }

    #region Properties Manipulate
    private MachineState CurrentMachinestate
    {
      get { return this._currentMachineState; }
      set { this._currentMachineState = value; }
    }
    #endregion

    /// <summary>
    /// Creates all connectors with their defaults, sets the ConnectorList order, builds the four
    /// timed commands and hooks the enable, config and Abs events. _absBase is built after the
    /// connector list and after _alarmBase. It is activated only when both this port and its
    /// function block are enabled.
    /// </summary>
    private void InitMixingPortMfc()
    {
      AssignFreigabe2Current = false;

      double runtime = 120;
      double measuretime = 20;

      GetValueInterval = 10;

      Laufzeit = new PortConnector(this, (byte)Connectors.Laufzeit, false, false, new PortConnectorValues(PortConnectorValueTypes.Integer, 1, (double)1, (double)999));
      // Defaults are 120 s of travel and a 20 s wait; the initial command delays below reuse these
      // values.
      Laufzeit.Value = runtime; 
      Laufzeit.Send2Flash = true;
      Laufzeit.CanChangeLimits = false;
      Laufzeit.IsImportantForLogic = true;

      Messzeit = new PortConnector(this, (byte)Connectors.Messzeit, false, false, new PortConnectorValues(PortConnectorValueTypes.Integer, 1, (double)1, (double)99));
      Messzeit.Value = measuretime; 
      Messzeit.Send2Flash = true;
      Messzeit.CanChangeLimits = false;
      Messzeit.IsImportantForLogic = true;

      DownPos = new PortConnector(this, (byte)Connectors.DownPos, false, false, new PortConnectorValues(PortConnectorValueTypes.Integer, 0, 0, 1));
      DownPos.Value = 0; // LEFT
      DownPos.Send2Flash = true;
      DownPos.CanChangeLimits = false;
      DownPos.IsImportantForLogic = true;

      MaxMove = new PortConnector(this, (byte)Connectors.MaxMove, false, false, new PortConnectorValues(PortConnectorValueTypes.Integer, 2, (double)0, 100));
      MaxMove.Value = 50.0;
      MaxMove.Send2Flash = true;
      MaxMove.CanChangeLimits = false;
      MaxMove.IsImportantForLogic = true;

      // The near-area connectors are created here only for schemas above version 10; otherwise
      // they stay null until SetSerializeCompatiblity adds them.
      if (FunctionBlock.Schema.VersionNumber > 10)
      {
        ConvertToNewFeature();
        ConvertToNewFeatureNearArea();
      }

      Invers = new PortConnector(this, (byte)Connectors.Invers, false, false, new PortConnectorValues(PortConnectorValueTypes.Boolean, 0, (double)0, (double)100));
      Invers.Value = Invers.Min;
      Invers.Send2Flash = true;
      Invers.CanChangeLimits = false;

      // Position reports Values codes, so its range of 0 to 7 matches that enum, and it cannot be
      // changed from outside.
      Position = new PortConnector(this, (byte)Connectors.Position, false, true, new PortConnectorValues(PortConnectorValueTypes.Integer, 0, (double)0, (double)7));
      Position.CanChangeLimits = false;
      Position.IsExternChangeable = false;
      Position.SendImmediately = true;

      Current = new PortConnector(this, (byte)Connectors.Current, false, true, new PortConnectorValues(PortConnectorValueTypes.Integer, 1, (double)-50, (double)200));
      Current.SignalUnchangedValues = true;
      Current.CanChangeLimits = false;
      Current.SendImmediately = true;

      CanChangeConfig = true;
      ConfigChanged += new RssEventHandler(OnConfigChangedHandler);

      SollTemp = new PortConnector(this, (byte)Connectors.SollTemp, true, false, new PortConnectorValues(PortConnectorValueTypes.Integer, 1, -50.0, 200.0));
      SollTemp.CanChangeLimits = true;
      SollTemp.IsImportantForLogic = true;

      Toleranz = new PortConnector(this, (byte)Connectors.Toleranz, false, false, new PortConnectorValues(PortConnectorValueTypes.Integer, 1, (double)0, (double)(int.MaxValue)));
      Toleranz.CanChangeLimits = true;
      Toleranz.Send2Flash = true;
      Toleranz.Value = 1.0;
      Toleranz.IsImportantForLogic = true;

      Waermer = new PortConnector(this, (byte)Connectors.Waermer, false, true, new PortConnectorValues(PortConnectorValueTypes.Boolean, 0, (double)0, (double)100));
      Waermer.CanChangeLimits = false;
      Waermer.AllowManySourceConnections = false;
      Waermer.Value = Waermer.Min; // AUS
      Waermer.SendImmediately = true;

      Kaelter = new PortConnector(this, (byte)Connectors.Kaelter, false, true, new PortConnectorValues(PortConnectorValueTypes.Boolean, 0, (double)0, (double)100));
      Kaelter.CanChangeLimits = false;
      Kaelter.AllowManySourceConnections = false;
      Kaelter.Value = Kaelter.Min; // AUS
      Kaelter.SendImmediately = true;

      Kalibri = new PortConnector(this, (byte)Connectors.Kalibri, false, false, new PortConnectorValues(PortConnectorValueTypes.Integer, 1, (double)-10, (double)10));
      Kalibri.Value = 0; // 0 Grad
      Kalibri.Send2Flash = true;
      Kalibri.CanChangeLimits = false;

      Percentage = new PortConnector(this, (byte)Connectors.Percentage, false, true, new PortConnectorValues(PortConnectorValueTypes.Integer, 0, (double)0, (double)100));
      Percentage.CanChangeLimits = false;
      // Percentage starts at DownPos's value, which is 0 by default.
      Percentage.Value = DownPos.Value;
      Percentage.SendImmediately = true;

      // Removing Current and adding it again below places it between Toleranz and Position in the
      // list order.
      ConnectorList.Remove(this.Current);

      ConnectorList.Add(this.Laufzeit);
      ConnectorList.Add(this.Messzeit);
      ConnectorList.Add(this.MaxMove);
      if (FunctionBlock.Schema.VersionNumber > 10)
      {
        ConnectorList.Add(this.MaxMoveNearArea);
        ConnectorList.Add(this.NearArea);
      }
      ConnectorList.Add(this.DownPos);
      ConnectorList.Add(this.SollTemp);
      ConnectorList.Add(this.Toleranz);
      ConnectorList.Add(this.Current);
      ConnectorList.Add(this.Position);
      ConnectorList.Add(this.Waermer);
      ConnectorList.Add(this.Kaelter);
      ConnectorList.Add(this.Invers);
      ConnectorList.Add(this.Kalibri);
      ConnectorList.Add(this.Percentage);

      CurrentMachinestate = MachineState.STOPPED;
      // No position is known until the first step or full travel.
      CurrentPosition_ChangeTo(Values.NOT_AVAILABLE);

      _nameDeleayTimedCommands = "STIROS_" + FBAddress.ToString();

      // The stop command gets its delay per step from _move. The wait command uses Messzeit (20 s
      // gives 20,000 ms), and both full-travel commands use three times Laufzeit (120 s gives
      // 360,000 ms).
      _stopCommand = new TimedCommandItem(0, new DelegateTimedCommand(ToStopDelayTimedCommandProcess), null);
      _toLeftCommand = new TimedCommandItem((long)((int)(measuretime * 1000)), new DelegateTimedCommand(ToLeftDelayTimedCommandProcess), null);
      _toRightCommand = new TimedCommandItem((long)((int)(runtime * 3 * 1000)), new DelegateTimedCommand(ToRightDelayTimedCommandProcess), null);
      _toPositionCommand = new TimedCommandItem((long)((int)(runtime * 3 * 1000)), new DelegateTimedCommand(ToPositionDelayTimedCommandProcess), null);

      _stopCommand.Name = "StiRos.ToStop:" + this._nameDeleayTimedCommands;
      _toLeftCommand.Name = "StiRos.ToLeft:" + this._nameDeleayTimedCommands;
      _toRightCommand.Name = "StiRos.ToRight:" + this._nameDeleayTimedCommands;
      _toPositionCommand.Name = "StiRos.ToPosition:" + this._nameDeleayTimedCommands;

      // A change of either enable flag recomputes the Abs release from both flags.
      FunctionBlock.FreigabeExtChanged += OnFreigabeExtChangedHandler;
      this.FreigabeExtChanged += OnFreigabeExtChangedHandler;

      _alarmBase = new AlarmBaseMfc(this.Current);
      _absBase = new AbsBaseMfc(this);

      // After creating ConnectorList ...
      this._absBase.Activate(this.FreigabeExt && FunctionBlock.FreigabeExt);
      this._absBase.StateChanged += new RssEventHandler(OnAbsStateChangedHandler);
      // Reports idle so that the Abs sequence may start.
      this._absBase.OnOffChanged(true);
    }

    /// <summary>
    /// Clears the slope history. When FreigabeEuI is set, it then replans from the present Current
    /// value; otherwise it drives to the rest end if the schema is already running. The helpers are
    /// started after the lock is released.
    /// </summary>
    public override void SchemaStarted()
    {
      base.SchemaStarted();

      Compatibility.MonitorExt.Enter2(LockObject, this);
      try
      {
        this._lastDiff = 0.0;
        this._currentDiff = 0.0;
        this._lastTicks = 0.0;
        this._currentTicks = 0.0;
        this._firstPlan = true;

        if (this.FreigabeEuI)
        {
          this.ConnectorValueChanged(this.Current);
        }
        else
          if (this.FunctionBlock.Schema.IsRunning == true)
          {
            this.MoveToDownPosition();
          }
      }
      finally
      {
        Monitor.Exit(LockObject);
      }

      _alarmBase.SchemaStarted();
      _absBase.SchemaStarted();
    }

    /// <summary>
    /// Cancels any pending step and, if a drive is active, stops both outputs before the helpers
    /// stop.
    /// </summary>
    public override void SchemaStopping()
    {
      base.SchemaStopping();

      ValueTask_Cancel("SchemaStopping");

      _alarmBase.SchemaStopping();
      _absBase.SchemaStopping();
    }

    #region Convert
    /// <summary>
    /// Near-area step limit, 10 percent by default.
    /// </summary>
    private void ConvertToNewFeature()
    {
      MaxMoveNearArea = new PortConnector(this, (byte)Connectors.MaxMoveNearArea, false, false, new PortConnectorValues(PortConnectorValueTypes.Integer, 2, (double)0, 100));
      MaxMoveNearArea.Value = 10.0;
      MaxMoveNearArea.Send2Flash = true;
      MaxMoveNearArea.CanChangeLimits = false;
    }

    /// <summary>
    /// Near-area width, 2 by default, compared with the distance to the tolerance band.
    /// </summary>
    private void ConvertToNewFeatureNearArea()
    {
      NearArea = new PortConnector(this, (byte)Connectors.NearArea, false, false, new PortConnectorValues(PortConnectorValueTypes.Integer, 2, (double)0, (double)int.MaxValue));
      NearArea.Value = 2.0;
      NearArea.Send2Flash = true;
      NearArea.CanChangeLimits = false;
    }
    #endregion

    #region Hanlding EventHandlers

    /// <summary>
    /// Abs may run only when this port and its function block are both enabled.
    /// </summary>
    private void OnFreigabeExtChangedHandler(Object sender)
    {
      this._absBase.FreigabeAbs = this.FreigabeExt && FunctionBlock.FreigabeExt;
    }

    /// <summary>
    /// Starts the Abs run only from rest. With no pending step and STOPPED, it drives away from the
    /// DownPos end (ToRight when DownPos is Min) and queues _toPositionCommand. When Abs turns off,
    /// the valve returns to the rest end.
    /// </summary>
    private void OnAbsStateChangedHandler(Object sender)
    {
      Compatibility.MonitorExt.Enter2(LockObject, this);
      try
      {
        if (this._absBase.StateIsOn)
        {
          if (this._currentTimedCommand != null || this.CurrentMachinestate != MachineState.STOPPED)
          {
            if (this.Trace)
              MsgMfc.SendTraceMessage(this, "MixingPort.AbsOn ignored because of currentCommand='" + (this._currentTimedCommand != null ? this._currentTimedCommand.ToString() : string.Empty));

            // Refuses the request by reporting the port busy again.
            this._absBase.OnOffChanged(false);

            return;
          }

          if (this.DownPos.Value == this.DownPos.Min)
          {
            if (this.Trace) MsgMfc.SendTraceMessage(this, "MixingPort.AbsEvent: ToRight!");
            this.ToRight();
          }
          else
          {
            if (this.Trace) MsgMfc.SendTraceMessage(this, "MixingPort.AbsEvent: ToLeft!");
            this.ToLeft();
          }
          // Queued directly, so _currentTimedCommand stays null while the run is going.
          this.FunctionBlock.Schema.CommandQueue.EnqueueWithDelay(this._toPositionCommand);
        }
        else
        {
          if (this.Trace) MsgMfc.SendTraceMessage(this, "MixingPort.AbsEvent: ToStop!");
          this.MoveToDownPosition();
        }
      }
      finally
      {
        Monitor.Exit(LockObject);
      }
    }

    /// <summary>
    /// Used by the Abs sequence: reverses the drive direction, re-queued every three Laufzeit
    /// periods, until Abs turns off or the port stops; then the end reached is recorded.
    /// </summary>
    private ResultInfo ToPositionDelayTimedCommandProcess(object oParam)
    {
      Compatibility.MonitorExt.Enter2(LockObject, this);
      try
      {
        // A pending step command owns the valve, so the clash is reported and the run is left
        // alone.
        if (this._currentTimedCommand != this._toPositionCommand && this._currentTimedCommand != null)
        {
          MsgMfc.SendMessage(this, SystemMessageId.CommandQueueCommandError, new string[] { this._currentTimedCommand.ToString(), this._toPositionCommand.ToString() }, false);

          return ResultInfo.OK;
        }

        // ToRight and ToLeft also flip CurrentMachinestate, so the next call turns round again.
        if (this._absBase.StateIsOn && this.CurrentMachinestate != MachineState.STOPPED)
        {
          if (this.Trace) MsgMfc.SendTraceMessage(this, "MixingPort.TimmedCommand.ToPosition!");
          if (this.CurrentMachinestate == MachineState.TO_COLD)
            this.ToRight();
          else if (this.CurrentMachinestate == MachineState.TO_WARM)
            this.ToLeft();

          this.FunctionBlock.Schema.CommandQueue.EnqueueWithDelay(this._toPositionCommand);
        }
        else
        {
          if (this.Trace) MsgMfc.SendTraceMessage(this, "MixingPort.TimmedCommand.ToStop!");

          this.CancelLastTimedCommand();

          // The direction just driven tells which end was reached; for example, TO_COLD records
          // ON_COLD.
          if (this.CurrentMachinestate == MachineState.TO_COLD)
            this.CurrentPosition_ChangeTo(Values.ON_COLD);
          else if (this.CurrentMachinestate == MachineState.TO_WARM)
            this.CurrentPosition_ChangeTo(Values.ON_WARM);

          this.SetIdle();
        }

        return ResultInfo.OK;
      }
      finally
      {
        Monitor.Exit(LockObject);
      }
    }

    /// <summary>
    /// Unsubscribes before disposing the helpers, then disposes each connector field passed by ref,
    /// and finally the base.
    /// </summary>
    public override void Dispose()
    {
      this.FunctionBlock.FreigabeExtChanged -= OnFreigabeExtChangedHandler;
      this.FreigabeExtChanged -= OnFreigabeExtChangedHandler;

      // A new delegate for the same method and target compares equal, so this removes the handler
      // added in InitMixingPortMfc.
      this._absBase.StateChanged -= new RssEventHandler(OnAbsStateChangedHandler);
      this._absBase.Dispose();
      this._absBase = null;

      this._alarmBase.Dispose();
      this._alarmBase = null;

      ConfigChanged -= new RssEventHandler(OnConfigChangedHandler);

      DisposeConnector(ref Kalibri);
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
    /// Forgets the position, the end-position pacing and the slope history, and reports idle to
    /// Abs; pending commands are not touched here.
    /// </summary>
    public override void ResetValues(bool complete)
    {
      base.ResetValues(complete);

      this.CurrentPosition_ChangeTo(Values.NOT_AVAILABLE);
      this._callAsInitSetCounter = 0;
      this._maxDownTime = DateTime.MinValue;

      this._absBase.OnOffChanged(true);

      this._lastDiff = 0.0;
      this._currentDiff = 0.0;
      this._lastTicks = 0.0;
      this._currentTicks = 0.0;
      this._firstPlan = true;
    }

    /// <summary>
    /// Dispatches a changed connector to its handler under both locks, and reports any exception
    /// against the connector instead of throwing it. Other connectors, such as Kalibri, DownPos,
    /// Percentage or the near-area pair, get only the base handling.
    /// </summary>
    public override void ConnectorValueChanged(PortConnector connector)
    {
      Compatibility.MonitorExt.Enter2(LockObject, this);
      Compatibility.MonitorExt.Enter2(Modul.ConnectionObject.LockObject, this);
      try
      {
        base.ConnectorValueChanged(connector);

        if (connector == Current)
        {
          Current_ValueChanged(connector);

          if (this._alarmBase != null)
            this._alarmBase.ConnectorValueChanged(connector);
        }
        else
          if (connector == Waermer || connector == Kaelter)
          {
            Waermer_Kaelter_ValueChanged(connector);
          }
          else
            if (connector == SollTemp)
            {
              SollTemperatur_ValueChanged(connector);
            }
            else
              if (connector == Toleranz || connector == MaxMove)
              {
                Toleranz_MaxMove_ValueChanged(connector);
              }
              else
                if (connector == Invers)
                {
                  Invers_ValueChanged(connector);
                }
                else
                  if (connector == Laufzeit)
                  {
                    Laufzeit_ValueChanged(connector);
                  }
                  else
                    if (connector == Messzeit)
                    {
                      Messzeit_ValueChanged(connector);
                    }
      }
      catch (Exception ex)
      {
        MsgMfc.SendCVCException(connector, ex);
      }
      finally
      {
        Monitor.Exit(Modul.ConnectionObject.LockObject);
        Monitor.Exit(LockObject);
      }
    }

    /// <summary>
    /// Tracks which ports are fed by Waermer and Kaelter.
    /// </summary>
    public override void SourceConnectionListChanged(PortConnector connector)
    {
      base.SourceConnectionListChanged(connector);

      if (connector == Kaelter)
      {
        Kaelter_SourceConnectionListChanged(connector);
      }
      else
        if (connector == Waermer)
        {
          Waermer_SourceConnectionListChanged(connector);
        }
    }

    /// <summary>
    /// On a real change of the inverted flag, swaps whichever output is on, mirrors a recorded
    /// ON_WARM or ON_COLD end, and replans while planning is allowed. For example, Waermer on with
    /// Kaelter off becomes Waermer off with Kaelter on.
    /// </summary>
    private void Invers_ValueChanged(object param)
    {
      bool oldInvers = this._lastInvers;
      this._lastInvers = Invers.Value.HasValue && Invers.Value.Value != Invers.Min;

      if (this._lastInvers != oldInvers)
      {
        if (this.Waermer.Value.HasValue && this.Waermer.Value.Value != this.Waermer.Min)
        {
          Waermer.Value = Waermer.Min;
          Kaelter.Value = Kaelter.Max;
        }
        else
          if (this.Kaelter.Value.HasValue && this.Kaelter.Value.Value != this.Kaelter.Min)
          {
            Waermer.Value = Waermer.Max;
            Kaelter.Value = Kaelter.Min;
          }

        if (this._currentPosition.HasValue && this._currentPosition.Value == (double)Values.ON_WARM)
        {
          CurrentPosition_ChangeTo(Values.ON_COLD);
        }
        else
          if (this._currentPosition.HasValue && this._currentPosition.Value == (double)Values.ON_COLD)
          {
            CurrentPosition_ChangeTo(Values.ON_WARM);
          }

        if (ReplanMode())
        {
          this.RecalculateState("RecalculateState, InvertsChanged");
        }
      }
    }

    /// <summary>
    /// Marks that the outputs changed; the flag is cleared at the end of the next planning.
    /// </summary>
    private void Waermer_Kaelter_ValueChanged(object param)
    {
      this._protectPositionConnector = true;
    }

    private void OnConfigChangedHandler(object param)
    {
      this.SetTypeProperties();
    }

    private void Kalibri_Add()
    {
      ConnectorList.Add(Kalibri);
    }

    private void Kalibri_Remove()
    {
      ConnectorList.Remove(Kalibri);
    }

    /// <summary>
    /// Sets the range of Current for the configured sensor type and decides whether Kalibri is
    /// offered. Temperature types use -50 to 200 with one decimal, Strahlung uses 0 to 1400, and
    /// Analog uses 0 to 10 with three decimals. Types outside these cases and outside
    /// TemCorG..TempAlarmOG keep the temperature range without reactivating the alarm.
    /// </summary>
    protected virtual void SetTypeProperties()
    {
      var type = (MixingPortType)ConfigType;
      switch (type)
      {
        case MixingPortType.KTY10:
        case MixingPortType.PT1000:
        case MixingPortType.Thermo:
          Current.SetValueTypeOrLimits(Current.ValueType, (double)-50, (double)200, 1, true);
          _alarmBase.Activate(Current.ValueType);
          Kalibri_Add();
          break;

        case MixingPortType.Strahlung:
          Current.SetValueTypeOrLimits(Current.ValueType, (double)0, (double)1400, 0, true);
          _alarmBase.Activate(Current.ValueType);
          Kalibri_Remove();
          break;

        case MixingPortType.Analog:
          Current.SetValueTypeOrLimits(Current.ValueType, (double)0, (double)10, 3, true);
          _alarmBase.Activate(Current.ValueType);
          Kalibri_Remove();
          break;

        default:
          if (type >= MixingPortType.TemCorG && type <= MixingPortType.TempAlarmOG)
          {
            Current.SetValueTypeOrLimits(Current.ValueType, (double)-50, (double)200, 1, true);
            _alarmBase.Activate(Current.ValueType);
            Kalibri_Add();
          }
          else
          {
            Current.SetValueTypeOrLimits(Current.ValueType, (double)-50, (double)200, 1, true);
            Kalibri_Remove();
          }
          break;
      }
    }

    /// <summary>
    /// A new travel time rescales the full-travel delay (90 s gives 270,000 ms) and replans while
    /// planning is allowed. A cleared value sends the valve to the rest end if the schema is
    /// running.
    /// </summary>
    private void Laufzeit_ValueChanged(object param)
    {
      if (this.Laufzeit.Value.HasValue)
      {
        this._toRightCommand.DelayMS = (int)(this.Laufzeit.Value.Value * 3.0 * 1000.0);
        if (ReplanMode())
        {
          RecalculateState("RecalculateState, RuntimeChanged!");
        }
      }
      else
        if (FunctionBlock.Schema.IsRunning == true)
        {
          MoveToDownPosition();
        }
    }

    /// <summary>
    /// A new wait time becomes the wait delay (30 s gives 30,000 ms). A cleared value sends the
    /// valve to the rest end if the schema is running.
    /// </summary>
    private void Messzeit_ValueChanged(object param)
    {
      if (this.Messzeit.Value.HasValue)
      {
        this._toLeftCommand.DelayMS = (int)(this.Messzeit.Value.Value * 1000.0);
        if (ReplanMode())
        {
          RecalculateState("RecalculateState, MeasuretimeChanged!");
        }
      }
      else
        if (FunctionBlock.Schema.IsRunning == true)
        {
          MoveToDownPosition();
        }
    }

    /// <summary>
    /// Any change cancels the pending step. With exactly one source connection, the fed port is
    /// remembered, its acquisition interval is set to 0, and Kombi ports are paired unless the
    /// schema is loading. Otherwise the pairing is cleared first, because
    /// CleanupInitializeKombiports needs both references, and then the port is forgotten.
    /// </summary>
    private void Kaelter_SourceConnectionListChanged(object param)
    {
      Compatibility.MonitorExt.Enter2(LockObject, this);
      try
      {
        this.ValueTask_Cancel("SourceConnectionChanged");

        PortConnectionMfcList connectionList = this.Kaelter.SourceConnectionList;
        if (connectionList != null && connectionList.Count == 1)
        {
          this._portCold = connectionList.Value(0).Sink.Port;
          this._portCold.GetValueInterval = 0;

          if (this._portCold is KombiPortBaseMfc)
          {
            if(!FunctionBlock.Schema.IsLoading)
            InitializeKombiports();
          }
        }
        else
        {
          CleanupInitializeKombiports();
          this._portCold = null;
        }
      }
      finally
      {
        Monitor.Exit(LockObject);
      }
    }

    /// <summary>
    /// Same handling as for Kaelter, for the port fed by Waermer.
    /// </summary>
    private void Waermer_SourceConnectionListChanged(object param)
    {
      Compatibility.MonitorExt.Enter2(LockObject, this);
      try
      {
        this.ValueTask_Cancel("SourceConnectionChanged");

        if (this.Waermer.SourceConnectionsCount == 1)
        {
          PortConnectionMfcList connectionList = this.Waermer.SourceConnectionList;
          this._portWarm = connectionList.Value(0).Sink.Port;
          this._portWarm.GetValueInterval = 0;

          if (this._portWarm is KombiPortBaseMfc)
          {
            if (!FunctionBlock.Schema.IsLoading)
            InitializeKombiports();
          }
        }

        else
        {
          CleanupInitializeKombiports();
          this._portWarm = null;
        }
      }
      finally
      {
        Monitor.Exit(LockObject);
      }
    }

    /// <summary>
    /// Releases a Kombi pair. Only when both fed ports are Kombi ports of the same type are both
    /// set back to Clear with address 0xFFFF.
    /// </summary>
    private void CleanupInitializeKombiports()
    {
      if (this._portWarm != null && _portCold != null)
      {
        if (this._portWarm is KombiPortBaseMfc && this._portCold is KombiPortBaseMfc && this._portWarm.PortType == this._portCold.PortType)
        {

          var kobiportwarm = (KombiPortBaseMfc)_portWarm;
          var kobiportcold = (KombiPortBaseMfc)_portCold;

          //Cold
          kobiportcold.CurrentPortMode = KombiPortModes.Clear;
          kobiportcold.CurrentKombiMAddress = 0xFFFF;

          //Warm
          kobiportwarm.CurrentPortMode = KombiPortModes.Clear;
          kobiportwarm.CurrentKombiMAddress = 0xFFFF;
        }
      }
    }

    /// <summary>
    /// Pairs the two fed ports in Only1Of2 mode, each pointing at the other's MAddress. This
    /// happens only when both are Kombi ports of the same type and neither is in manual mode. A
    /// side is written only when it is Clear or points elsewhere, so repeating the call changes
    /// nothing.
    /// </summary>
    private void InitializeKombiports()
    {
      if (this._portWarm != null && this._portCold != null)
      {
        IManualModeMfc icold = this._portCold as IManualModeMfc;
        bool cold = icold != null && icold.ManualModeIsActive;

        IManualModeMfc ihot = this._portWarm as IManualModeMfc;
        bool hot = ihot != null && ihot.ManualModeIsActive;

        if (this._portWarm is KombiPortBaseMfc && this._portCold is KombiPortBaseMfc && !cold && !hot && this._portWarm.PortType == this._portCold.PortType)
        {

          KombiPortBaseMfc kobiportWarm = (KombiPortBaseMfc)_portWarm;
          KombiPortBaseMfc kobiportCold = (KombiPortBaseMfc)_portCold;


          //Warm
          if (kobiportWarm.CurrentPortMode == KombiPortModes.Clear || kobiportWarm.CurrentKombiMAddress != kobiportCold.MAddress)
          {
            kobiportWarm.CurrentKombiMAddress = kobiportCold.MAddress;
            kobiportWarm.CurrentPortMode = KombiPortModes.Only1Of2;
          }

          //Cold
          if (kobiportCold.CurrentPortMode == KombiPortModes.Clear || kobiportCold.CurrentKombiMAddress != kobiportWarm.MAddress)
          {
            kobiportCold.CurrentKombiMAddress = kobiportWarm.MAddress;
            kobiportCold.CurrentPortMode = KombiPortModes.Only1Of2;
          }
        }
      }
    }

    /// <summary>
    /// Planning is allowed only when FreigabeEuI is true and no cancel is in progress.
    /// </summary>
    private bool ReplanMode()
    {
      return ((this.FreigabeEuI == true) && (this._isStopCallingForInit == false));
    }
    #endregion

    #region Handling On EigenFreigabe

    /// <summary>
    /// On enable, clears the sample window and any pending step, then handles Current as if it had
    /// just changed. On disable, drives to the rest end if the schema is running. The alarm helper
    /// is told in both cases.
    /// </summary>
    public override void OnFreigabeChanged()
    {
      Compatibility.MonitorExt.Enter2(LockObject, this);
      try
      {
        if (FreigabeEuI == true)
        {
          InitCalcValue();
          ValueTask_Cancel("EigenFreigabe >> ON");
          Current_ValueChanged(this);
        }
        else
        {
          if (this.FunctionBlock.Schema.IsRunning == true)
          {
            MoveToDownPosition();
          }
        }

        _alarmBase.OnFreigabeChanged();
      }
      finally
      {
        Monitor.Exit(LockObject);
      }
    }
    #endregion

    #region Handling Calculate Period

    /// <summary>
    /// Zeroes the window and the counter, so that the next sample sets a new time base, and
    /// restores the largest move divisor.
    /// </summary>
    private void InitCalcValue()
    {
      this._time0 = 0;
      this._time1 = 0;
      this._time2 = 0;

      this._value0 = 0;
      this._value1 = 0;
      this._value2 = 0;

      this._maxDownCount = 8;

      this._cycleCounter = 0;
    }

    /// <summary>
    /// Shifts the three-sample window by one. Ticks are 100 ns units, so dividing by 10,000,000
    /// gives seconds; e.g. 600,000,000 ticks become 60.0 s before the time of the first sample
    /// since InitCalcValue is subtracted.
    /// </summary>
    private void NewPositionValue(long ticks, double position)
    {
      // The first sample after InitCalcValue becomes time zero.
      if (this._cycleCounter == 0)
        this._timeBase = ticks / 10000000.0;

      this._time0 = this._time1;
      this._time1 = this._time2;
      this._time2 = ticks / 10000000.0 - this._timeBase;

      this._value0 = this._value1;
      this._value1 = this._value2;
      this._value2 = position;

      // Stops counting at 5; callers only test whether it exceeds 2.
      if (this._cycleCounter < 5)
        this._cycleCounter++;
    }

    /// <summary>
    /// Fits v = a*t^2 + b*t + c through the three samples in Lagrange form and returns its slope at
    /// the newest time and Laufzeit seconds later. For example, (0,20), (10,21) and (20,23) give
    /// divider -2000, a = 0.005 and b = 0.05. That is a slope of 0.25 per second now and, with
    /// Laufzeit 120, 2*0.005*140+0.05 = 1.45 later.
    /// </summary>
    private void CalcHandling(out double differenceValue, out double differenceChangeValue)
    {
      double divider = (_time0 - _time1) * (_time0 - _time2) * (_time1 - _time2);
      // Any two equal times make the fit undefined, so both slopes are reported as 0; after
      // InitCalcValue this holds until the third sample.
      if (divider == 0)
      {
        differenceValue = 0;
        differenceChangeValue = 0;
    
        return;
      }

      double a = ((_time2 * (_value1 - _value0) + _time1 * (_value0 - _value2) + _time0 * (_value2 - _value1)) / divider);
      double b = ((_time2 * _time2 * (_value0 - _value1) + _time1 * _time1 * (_value2 - _value0) + _time0 * _time0 * (_value1 - _value2)) / divider);

      differenceValue = ((2 * a * _time2) + b);

      // Laufzeit must have a value here; every caller checks it through ReplanModeGetValue first.
      double t2 = _time2 + this.Laufzeit.Value.Value;

      differenceChangeValue = ((2 * a * t2) + b);
    }
    #endregion

    #region Handling Ticks to Current Position

    /// <summary>
    /// Feeds each Current value into the window, then decides whether to replan. A running plan is
    /// normally kept while ToLeftDelayTimedCommandProcess plans, or within _recalculationDelayTicks
    /// of the pending command's start. A projected change beyond 1.5 per second after at least
    /// three samples can override that and replans with a move divisor of 4.
    /// </summary>
    private void Current_ValueChanged(object param)
    {
      if (this.ReplanModeGetValue() == true)
        return;

      if (Current.Value.HasValue)
        NewPositionValue(DateTime.Now.Ticks, Current.Value.Value);

      double differenceValue, differenceChangeValue;
      CalcHandling(out differenceValue, out differenceChangeValue);

      // If the slope turns the drive's way after a planning that was not active, the smallest
      // steps are restored.
      if ((differenceChangeValue > 0 && CurrentMachinestate == MachineState.TO_WARM || differenceChangeValue < 0 && CurrentMachinestate == MachineState.TO_COLD) && !_active)
      {
        this._maxDownCount = 8;
      }

      bool oldActive = differenceChangeValue > 1.5 || differenceChangeValue < -1.5;
      oldActive = oldActive && this._cycleCounter > 2;

      bool oldDecreasing = false;
      if (oldActive && this._currentPosition.HasValue)
      {
        Values positionvalue = (Values)this._currentPosition.Value;
        // Forcing applies when the change runs the same way as the drive (for example, rising fast
        // while on the way warm) or when no drive is under way.
        if (differenceChangeValue > 0 && positionvalue == Values.ON_THE_WAY_WARM || differenceChangeValue < 0 && positionvalue == Values.ON_THE_WAY_COLD ||
            positionvalue != Values.ON_THE_WAY_COLD && positionvalue != Values.ON_THE_WAY_WARM)
        {
          oldDecreasing = true;

          this._maxDownCount = 4;
        }
      }

      // For example, a step started 4 s ago is left running; 10 s after its start, a new value
      // replans.
      if (oldDecreasing == false &&
          (this._isAcquisitionRunning || this._currentTimedCommand != null && DateTime.Now.Ticks < this._recalculationDelayTicks + this._currentTimedCommand.StartTicks))
      {
        if (this.Trace)
        {
          if (this._currentTimedCommand != null)
          {
            DateTime maxDownTime2 = new DateTime(this._currentTimedCommand.StartTicks + this._recalculationDelayTicks);
            MsgMfc.SendTraceMessage(this, "MixingPort.RecalculateState skipped: runningCommand='" + this._currentTimedCommand.ToString() + "', nextPossibleRecalculationTime='" + maxDownTime2.ToString() + "', actDx='" + differenceChangeValue.ToString() + "'!");
            return;
          }

          MsgMfc.SendTraceMessage(this, "MixingPort.RecalculateState skipped: actDx='" + differenceChangeValue.ToString() + "'!");
        }

        return;
      }

      Compatibility.MonitorExt.Enter2(LockObject, this);
      Compatibility.MonitorExt.Enter2(Modul.ConnectionObject.LockObject, this);
      try
      {
        // A pending step is cancelled before replanning; it is reported as an error unless the
        // replanning was forced.
        if (this.ReplanMode() == true && this.FunctionBlock.Schema.IsRunning)
        {
          if (this._currentTimedCommand != null)
          {
            if (oldDecreasing)
              MsgMfc.SendTraceMessage(this, "MixingPort.RecalculateState validated because of actDx='" + differenceChangeValue.ToString() + "'!");
            else
              MsgMfc.SendMessage(this, SystemMessageId.CommandQueueCommandError, new string[] { this._currentTimedCommand.ToString(), string.Empty }, true);

            this.ValueTask_Cancel("RecalculateState");
          }

          // The cancel above clears _currentTimedCommand, so planning follows unless a function
          // block mode change is in progress.
          if (this._currentTimedCommand == null)
          {
            if (Current.Value.HasValue == true && this.FunctionBlock.IsModeChanging == false)
            {
              this.AcqusitionValueTask(oldDecreasing);
            }
          }
        }
      }
      finally
      {
        Monitor.Exit(Modul.ConnectionObject.LockObject);
        Monitor.Exit(LockObject);
      }
    }

    /// <summary>
    /// A new setpoint replans at once only when no step command is pending and the schema is
    /// running outside a mode change. During a step or its wait, the next planning picks it up, and
    /// the checks below only decide which trace line is written.
    /// </summary>
    private void SollTemperatur_ValueChanged(object param)
    {
      if (this.ReplanMode() == true && this.ReplanModeGetValue() == false)
      {
        if (this.Current.Value.HasValue == true)
        {
          if (this.Current.Value.HasValue == false || this.SollTemp.Value.HasValue == false)
          {
            this.RecalculateState("Current oder/and SollTemperature ist unavailable!");
            return;
          }

          if (this._currentTimedCommand == _stopCommand || this._currentTimedCommand == _toLeftCommand)
          {
            if (this.Trace)
            {
              if (this._curPosD > this.Current.Value.Value)
              {
                if (this.SollTemp.Value.Value < this.Current.Value.Value)
                {
                  MsgMfc.SendTraceMessage(this, "MixingPort.SollValueChangedMin: skip because of TimedCommandItemItem!");
                  return;
                }
              }
              else
                if (this._curPosD < this.Current.Value.Value)
                {
                  if (this.SollTemp.Value.Value > this.Current.Value.Value)
                  {
                    MsgMfc.SendTraceMessage(this, "MixingPort.SollValueChangedMax: skip because of TimedCommandItemItem!");
                    return;
                  }
                }

              MsgMfc.SendTraceMessage(this, "MixingPort.SollValueChanged: skip because of TimedCommandItemItem!");
            }
          }
          else
            if (this._currentTimedCommand == null && this.FunctionBlock.Schema.IsRunning && this.FunctionBlock.IsModeChanging == false)
            {
              this.AcqusitionValueTask();
            }
        }
      }
    }

    /// <summary>
    /// Cancels whatever is pending, which also stops an active drive, and plans afresh when all
    /// parameters and Current are available. It does nothing unless the schema is running outside a
    /// mode change.
    /// </summary>
    private void RecalculateState(string trace)
    {
      if (this.FunctionBlock.Schema.IsRunning && this.FunctionBlock.IsModeChanging == false)
      {
        this.ValueTask_Cancel(trace);

        if (this.Trace)
        {
          MsgMfc.SendTraceMessage(this, "MixingPort.RecalculateState by: '" + trace + "' and Freigabe1!");
        }
        if (this.ReplanModeGetValue() == false)
        {
          if (this.Current.Value.HasValue)
          {
            this.AcqusitionValueTask();
          }
        }
      }
    }

    /// <summary>
    /// Tolerance and MaxMove changes take effect through a full replanning.
    /// </summary>
    private void Toleranz_MaxMove_ValueChanged(object param)
    {
      if (this.ReplanMode() == true && this.ReplanModeGetValue() == false)
      {
        if (this.Current.Value.HasValue)
        {
          this.RecalculateState("RecalculateState, ToleranceChanged!");
        }
      }
    }

    /// <summary>
    /// Returns true when planning is impossible because a parameter has no value; the trace lists
    /// the missing ones.
    /// </summary>
    private bool ReplanModeGetValue()
    {
      if (this.SollTemp.Value.HasValue == false || this.Laufzeit.Value.HasValue == false || this.Messzeit.Value.HasValue == false || this.DownPos.Value.HasValue == false || this.MaxMove.Value.HasValue == false || this.Toleranz.Value.HasValue == false)
      {
        if (this.Trace) MsgMfc.SendTraceMessage(this, "MixingPort.ReplanGetValue: paramater of current getting the value are not available (" +
            (this.SollTemp.Value.HasValue ? string.Empty : "SollTemp.") +
            (this.Laufzeit.Value.HasValue ? string.Empty : "Laufzeit.") +
            (this.Messzeit.Value.HasValue ? string.Empty : "Messzeit.") +
            (this.DownPos.Value.HasValue ? string.Empty : "DownPos.") +
            (this.MaxMove.Value.HasValue ? string.Empty : "MaxMove.") +
            (this.Toleranz.Value.HasValue ? string.Empty : "Toleranz."));

        return true;
      }
      return false;
    }
    #endregion

    #region Current and Next Position Handling
    /// <summary>
    /// Runs when the Messzeit wait ends: it clears the wait command and, while planning is allowed,
    /// plans the next step. A different pending command is reported and left alone.
    /// </summary>
    private ResultInfo ToLeftDelayTimedCommandProcess(object oParam)
    {
      Compatibility.MonitorExt.Enter2(LockObject, this);
      Compatibility.MonitorExt.Enter2(Modul.ConnectionObject.LockObject, this);
      try
      {
        ResultInfo result = ResultInfo.OK;

        if (this._currentTimedCommand == _toLeftCommand)
        {
          this.CancelLastTimedCommand();
        }
        else
          if (this._currentTimedCommand != null)
          {
            MsgMfc.SendMessage(this, SystemMessageId.CommandQueueCommandError, new string[] { this._currentTimedCommand.ToString(), this._toLeftCommand.ToString() }, false);

            return ResultInfo.OK;
          }

        if (this.ReplanMode() == false)
          return ResultInfo.OK;

        // Set before planning and cleared in finally, so Current_ValueChanged skips replanning
        // until this returns.
        this._isAcquisitionRunning = true;
        if (this.ReplanModeGetValue() == false)
        {
          this.AcqusitionValueTask();
        }

        return result;
      }
      finally
      {
        this._isAcquisitionRunning = false;
        Monitor.Exit(Modul.ConnectionObject.LockObject);
        Monitor.Exit(LockObject);
      }
    }

    private void AcqusitionValueTask()
    {
      this.AcqusitionValueTask(false);
    }

    /// <summary>
    /// Plans one regulation step. Outside the band SollTemp ± Toleranz, or with either slope beyond
    /// 0.1 per second, it sizes a step, switches one output and queues _stopCommand after _move ms.
    /// Inside the band with flat slopes, it stops any drive and reports ON_POSITION. skipOnTime,
    /// set by forced replanning, skips the end-position pacing and forces switch mode. It returns
    /// at once unless the schema is running or starting.
    /// </summary>
    private void AcqusitionValueTask(bool skipOnTime)
    {
      if (!this.FunctionBlock.Schema.IsRunning && !this.FunctionBlock.Schema.IsStarting)
        return;

      if (this.Trace)
      {
        MsgMfc.SendTraceMessage(this, "MixingPort.AcqusitionValueTask!");
      }

      this._curPosD = Compatibility.MathMfc.Round(this.SollTemp.Value.Value, this.SollTemp.DecimalPlaces);

      // For example, setpoint 50 and Toleranz 1 give a band from 49 to 51.
      double sollMin = this._curPosD - this.Toleranz.Value.Value;
      double sollMax = this._curPosD + this.Toleranz.Value.Value;

      double differenceValue, differenceChangeValue;
      CalcHandling(out differenceValue, out differenceChangeValue);

      this._active = (differenceChangeValue > 0 && CurrentMachinestate == MachineState.TO_WARM || differenceChangeValue < 0 && CurrentMachinestate == MachineState.TO_COLD);

      double distanceToZero = 0.0;

      this._currentTicks = DateTime.UtcNow.Ticks;
      // Signed deviation; Current 47 gives -3. distanceToZero is then the gap to the nearer band
      // edge, 49 - 47 = 2, and it is 0 inside the band.
      this._currentDiff = this.Current.Value.Value - this._curPosD;

      if (this.Current.Value.Value > sollMax)
        distanceToZero = this.Current.Value.Value - sollMax;
      else
        if (this.Current.Value.Value < sollMin)
          distanceToZero = sollMin - this.Current.Value.Value;

      // Seconds since the previous planning; after a reset, _lastTicks is 0, so this is very
      // large.
      double measuredTime = (this._currentTicks - this._lastTicks) / 10000000.0;
      // Reduction of the deviation since then; going from -4 to -3 gives -1.
      double tangens = this._lastDiff - this._currentDiff;

      // projectedTicksOnZero: time until the temperature reaches the tolerance band
      double projectedTicksOnZero = measuredTime / tangens * distanceToZero;
      // For example, 20 s, -1 and 2 give -40, which is mirrored to 40 s. A zero tangens yields
      // infinity, or NaN when the distance is 0; both become 1000.
      if ((double.IsNaN(projectedTicksOnZero) == true) || projectedTicksOnZero > 1000)
      {
        projectedTicksOnZero = 1000;
      }
      else if (projectedTicksOnZero < 0)
      {
        projectedTicksOnZero *= -1;
      }

      if (this.Current.Value.Value > sollMax || this.Current.Value.Value < sollMin ||
          differenceValue > 0.1 || differenceValue < -0.1 || differenceChangeValue > 0.1 || differenceChangeValue < -0.1)
      {
        bool switchMode = false;
        double hystMove = 0.0;
        string pivot;

        // Updates _maxDownCount before it is read below.
        this.CalcMoveFactor(differenceChangeValue, distanceToZero, projectedTicksOnZero);

        double maxMove = this.MaxMove.Value.Value;
        int moveFactor = this._maxDownCount;

        // Near the band with a slow projected change (at most 0.15 per second), the near-area
        // limit applies and the divisor is halved with a floor of 1; for example, 8 becomes 4.
        if (this.MaxMoveNearArea != null && this.NearArea != null && this.MaxMoveNearArea.Value.HasValue && this.NearArea.Value.HasValue)
        {
          if (differenceChangeValue > 0.15 || differenceChangeValue < -0.15)
          {
            maxMove = this.MaxMove.Value.Value;
          }
          else if (distanceToZero < this.NearArea.Value.Value)
          {
            if (this.Trace) MsgMfc.SendTraceMessage(this, "MixingPort.AcqusitionValueTask: NearArea active!");

            maxMove = this.MaxMoveNearArea.Value.Value;
            moveFactor /= 2;
            if (moveFactor < 1)
              moveFactor = 1;
          }
        }

        // From rest, the valve is paced at an end position. The first planning that finds ON_COLD
        // or ON_WARM records it and still moves. Later plannings at the same end wait until the 30
        // minutes are over, and after that one retry per hour is made.
        if (this.CurrentMachinestate == MachineState.STOPPED && !skipOnTime)
        {
          Values position = (Values)this._currentPosition.Value;
          bool move = true;

          if (position == this._lastEndPosition && position != Values.NOT_AVAILABLE && this._callAsInitSetCounter > 0)
          {
            if (DateTime.Now < this._maxDownTime)
            {
              move = false;
              if (this.Trace) MsgMfc.SendTraceMessage(this, "MixingPort.AcqusitionValueTask: waiting at end position " + position.ToString());
            }
            else
            {
              this._callAsInitSetCounter++;
              this._maxDownTime = DateTime.Now.AddHours(1);
              if (this.Trace) MsgMfc.SendTraceMessage(this, "MixingPort.AcqusitionValueTask: retry " + this._callAsInitSetCounter + " at end position " + position.ToString());
            }
          }
          else if (position == Values.ON_COLD || position == Values.ON_WARM)
          {
            this._callAsInitSetCounter = 1;
            this._maxDownTime = DateTime.Now.AddMinutes(30);
            this._lastEndPosition = position;
            if (this.Trace) MsgMfc.SendTraceMessage(this, "MixingPort.AcqusitionValueTask: reached end position " + position.ToString());
          }
          else
          {
            this._callAsInitSetCounter = 0;
            this._lastEndPosition = Values.NOT_AVAILABLE;
          }

          if (move)
          {
            // A new run starts, so both on-time totals are cleared.
            this.CurrentPosition_ChangeTo(Values.ON_INTERRUPTED_POSITION);
            this._onTimeWarm = 0;
            this._onTimeCold = 0;
            pivot = "Activate";
            this.CalcHandlingOfMoveValue(maxMove, moveFactor);
          }
          else
          {
            pivot = "Wait";
          }
        }
        else
        {
          // While a drive is running, hystMove is how far the deviation moved since the last
          // planning.
          hystMove = this._lastDiff - this._currentDiff;
          if (hystMove < 0)
            hystMove *= -1;

          bool inTolerance = this.Current.Value < sollMax && this.Current.Value > sollMin;
          bool sameSide = this._currentDiff > 0 && this._lastDiff > 0 || this._currentDiff < 0 && this._lastDiff < 0;

          // Switch mode applies outside the band when the deviation kept its sign and one of three
          // things holds. Either planning was forced, or the last change plus 20 percent covers
          // the remaining gap while active (2 * 1.2 = 2.4 > 1.5), or the band is projected within
          // Messzeit seconds with a slope beyond 0.2.
          if (!inTolerance && sameSide)
          {
            if (skipOnTime || (hystMove + hystMove * 0.2 > distanceToZero && this._active))
              switchMode = true;
            else if (projectedTicksOnZero < this.Messzeit.Value)
              switchMode = differenceChangeValue < -0.2 || differenceChangeValue > 0.2;
            else
              switchMode = false;
          }

          if (switchMode)
          {
            this.CalcHandlingOfMoveValue(maxMove, moveFactor);
            pivot = "Deactivate";
          }
          else
          {
            this.CalcHandlingOfMoveValue(maxMove, moveFactor);
            pivot = "Itterative";

            // Integer division of the millisecond totals gives whole seconds, so 119,999 ms counts
            // as 119 s. Beyond Laufzeit, the output has run long enough to reach its end.
            double onTimeCold = this._onTimeCold / 1000;
            if (onTimeCold > this.Laufzeit.Value.Value)
            {
              CurrentPosition_ChangeTo(Values.ON_COLD);
            }

            double onTimeWarm = this._onTimeWarm / 1000;
            if (onTimeWarm > this.Laufzeit.Value.Value)
            {
              CurrentPosition_ChangeTo(Values.ON_WARM);
            }
          }
        }

        // Step time in ms is Laufzeit seconds times the percentage over 100 times 1000; 120 s and
        // 12.5 percent give 15,000 ms. The cast truncates.
        this._move = (int)(this.Laufzeit.Value.Value * this._percentagePerMinuit * 10);

        if (this.Trace) MsgMfc.SendTraceMessage(this, "MixingPort.RecalculateState by: '" + pivot +
                                              "', active='" + this._active.ToString() +
                                              "', lastDiff='" + this._lastDiff.ToString("f6") +
                                              "', currentDiff='" + this._currentDiff.ToString("f6") +
                                              "', measuredTime='" + measuredTime.ToString("f3") +
                                              "', actDx='" + differenceValue.ToString("f3") +
                                              "', projectedDx='" + differenceChangeValue.ToString("f3") +
                                              "', moveFactor='" + moveFactor.ToString() +
                                              "', hystMove='" + hystMove.ToString("f6") +
                                              "', distanceToZeroDegree='" + distanceToZero.ToString("f6") +
                                              "', projectedTicksOnZero='" + projectedTicksOnZero.ToString("f6") +
                                              "', steplengthTime='" + this._move.ToString("f6") +
                                              "', percentagePerMinuit='" + this._percentagePerMinuit.ToString("f6"));

        if (this._move > 0)
        {
          this._lastValueCounter++;

          // Below the band, or falling inside it, the drive goes toward the warm end unless
          // ON_WARM is already the position. In switch mode, a cold pulse that keeps
          // CurrentMachinestate is given instead, and its time is taken off the cold total.
          if (this.Current.Value < sollMin || differenceChangeValue < -0.1 && this.Current.Value < sollMax && this.Current.Value > sollMin)
          {
            if (this._currentPosition.Value == (double)Values.ON_WARM)
            {
              this.SetIdle();
              this._move = -1;
            }
            else if (switchMode)
            {
              if (this.Trace) MsgMfc.SendTraceMessage(this, "MixingPort.RecalculateState is in SwitchMode (Cold)!");
              this.ToLeft(false);
              this._onTimeWarm = 0;
              this._onTimeCold -= this._move;
            }
            else
            {
              if (this.Trace) MsgMfc.SendTraceMessage(this, "MixingPort.RecalculateState is in ToRight (Warm)!");
              this.ToRight();
              this._onTimeWarm += this._move;
              this._onTimeCold = 0;
            }
          }
          else if (this.Current.Value > sollMax || differenceChangeValue > 0.1 && this.Current.Value < sollMax && this.Current.Value > sollMin)
          {
            if (this._currentPosition.Value == (double)Values.ON_COLD)
            {
              this.SetIdle();
              this._move = -1;
            }
            else if (switchMode)
            {
              if (this.Trace) MsgMfc.SendTraceMessage(this, "MixingPort.RecalculateState is in SwitchMode (Warm)!");
              this.ToRight(false);
              this._onTimeWarm -= this._move;
              this._onTimeCold = 0;
            }
            else
            {
              if (this.Trace) MsgMfc.SendTraceMessage(this, "MixingPort.RecalculateState is in ToLeft (Cold)!");
              this.ToLeft();
              this._onTimeWarm = 0;
              this._onTimeCold += this._move;
            }
          }

          // The stop command ends the step after _move ms. It is queued even if neither branch
          // above switched an output, and skipped only for a dropped step.
          if (this._move > 0)
          {
            this._stopCommand.DelayMS = this._move;
            this.StartTimedCommand(this._stopCommand);
          }
        }
        else
          this.ToStop();
      }
      else if (this.CurrentMachinestate != MachineState.STOPPED)
      {
        // Inside the band with flat slopes, a running drive ends here.
        this.SetIdle();
        this.CurrentPosition_ChangeTo(Values.ON_POSITION);
        this._lastValueCounter = 0;
      }

      // Kept as the reference for the next planning's speed of approach.
      this._lastDiff = this._currentDiff;
      this._lastTicks = this._currentTicks;
      if (this._protectPositionConnector)
        this._protectPositionConnector = false;

      if (this.Trace)
      {
        MsgMfc.SendTraceMessage(this, "MixingPort.CalcHandling: " +
                                      "actT='" + this.Current.Value.ToString() +
                                      "', targT='" + this._curPosD.ToString() +
                                      "', actP='" + this.Position.Value.ToString());
      }
    }

    /// <summary>
    /// Sets _percentagePerMinuit, the opening change of the next step. The first plan after a reset
    /// uses difference / moveFactor, for example 50 / 8 = 6.25. Later plans use |Percentage -
    /// sqrt(setpoint * |Percentage + deviation|)|, clamped between 1 and the larger of 1 and
    /// difference / moveFactor. For example, Percentage 40, deviation -3 and setpoint 50 give
    /// sqrt(1850) = 43.01, so 3.01, within the 6.25 cap.
    /// </summary>
    private void CalcHandlingOfMoveValue(double difference, int moveFactor)
    {
      if (this._firstPlan)
      {
        this._percentagePerMinuit = difference / moveFactor;
        this._firstPlan = false;

        if (this.Trace)
        {
          MsgMfc.SendTraceMessage(this, "MixingPort.Set onValue='" + this._percentagePerMinuit.ToString("f6") +
                                        "' by Measuretime='" + difference.ToString("f6") +
                                        "' and repeatTime='" + moveFactor.ToString() + "'!");
        }
      }
      else
      {
        double hightValue = 0.0;

        if (this.Percentage.Value.HasValue)
          hightValue = this.Percentage.Value.Value;
        _percentOfTime = (double)hightValue / 1.0 + _currentDiff;

        if (this._percentOfTime < 0)
        {
          this._percentOfTime *= -1;
        }

        this._maxSpeed = System.Math.Sqrt(this._curPosD * this._percentOfTime);
        this._percentagePerMinuit = hightValue - this._maxSpeed;

        if (this._percentagePerMinuit < 0)
        {
          this._percentagePerMinuit *= -1;
        }

        if (this._percentagePerMinuit < 1)
          this._percentagePerMinuit = 1;

        double calculatedStepSize = difference / moveFactor;

        if (calculatedStepSize < 1)
          calculatedStepSize = 1;

        if (this._percentagePerMinuit > calculatedStepSize)
          this._percentagePerMinuit = calculatedStepSize;

        if (this.Trace)
        {
          MsgMfc.SendTraceMessage(this, "MixingPort.using onDivFac='" + this._percentOfTime.ToString("f6") +
                                        "', actMaxSpeed='" + this._maxSpeed.ToString("f6") +
                                        "', realSpeed='" + this._percentagePerMinuit.ToString("f6") +
                                        "', lastDiff='" + this._lastDiff.ToString("f6") +
                                        "', currentDiff='" + this._currentDiff.ToString("f6") +
                                        "', maxStepSize='" + calculatedStepSize.ToString() + "'!");
        }
      }
    }

    /// <summary>
    /// Adjusts _maxDownCount, the divisor of MaxMove. It is first halved when the last planning was
    /// not active and doubled when it was, within 1 to 8; then the distance to the band may
    /// override it. Within max(3 * Toleranz, 1.5) and with a projected slope under 0.1, it becomes
    /// 8. Closer than 3, 5 or 10, with over 30 s projected or a steeper slope, it becomes 4, 3 or
    /// 2; beyond 10, it becomes 1. When no rule matches, for example at exactly 10, the halved or
    /// doubled value stays.
    /// </summary>
    private void CalcMoveFactor(double differenceChangeValue, double distanceToZero, double projectedTicksOnZero)
    {
      if (!this._active && this._maxDownCount > 1)
        this._maxDownCount /= 2;

      if (this._active && this._maxDownCount < 8)
        this._maxDownCount *= 2;

      double nearDistance = this.Toleranz.Value.Value * 3;
      if (nearDistance < 1.5)
        nearDistance = 1.5;

      if (distanceToZero < nearDistance && differenceChangeValue < 0.1 && differenceChangeValue > -0.1)
      {
        this._maxDownCount = 8;
        return;
      }

      if (distanceToZero < 3 && (projectedTicksOnZero > 30 || differenceChangeValue > 0.1 || differenceChangeValue < -0.1))
      {
        this._maxDownCount = 4;
        return;
      }

      if (distanceToZero < 5 && (projectedTicksOnZero > 30 || differenceChangeValue > 0.15 || differenceChangeValue < -0.15))
      {
        this._maxDownCount = 3;
        return;
      }

      if (distanceToZero < 10 && (projectedTicksOnZero > 30 || differenceChangeValue > 0.25 || differenceChangeValue < -0.25))
      {
        this._maxDownCount = 2;
        return;
      }

      if (distanceToZero > 10 && (projectedTicksOnZero > 30 || differenceChangeValue > 0.4 || differenceChangeValue < -0.4))
      {
        this._maxDownCount = 1;
      }
    }

    private void ToLeft()
    {
      ToLeft(true);
    }

    /// <summary>
    /// Starts a drive toward the cold end: Kaelter on with Percentage down, or, when Invers is
    /// greater than zero, Waermer on with Percentage up. The position always becomes
    /// ON_THE_WAY_COLD. With changeMachineState false, the present direction is kept, which switch
    /// mode uses for a counter-pulse. Abs is told that the port is busy.
    /// </summary>
    private void ToLeft(bool changeMachineState)
    {
      if (this.Invers != null)
      {
        if (this.Invers.Value.HasValueGT0)
        {
          Kaelter.Value = Kaelter.Min;
          Waermer.Value = Waermer.Max;
          SetPercentageConnector(true);
        }
        else
        {
          Kaelter.Value = Kaelter.Max;
          Waermer.Value = Waermer.Min;
          SetPercentageConnector(false);
        }
      }
      else
      {
        Kaelter.Value = Kaelter.Max;
        Waermer.Value = Waermer.Min;
        SetPercentageConnector(false);
      }

      this.CurrentPosition_ChangeTo(Values.ON_THE_WAY_COLD);

      if (changeMachineState == true)
      {
        this.CurrentMachinestate = MachineState.TO_COLD;
      }

      this._absBase.OnOffChanged(false);
    }

    private void ToRight()
    {
      ToRight(true);
    }

    /// <summary>
    /// Mirror of ToLeft toward the warm end: Waermer on with Percentage up, unless Invers is
    /// greater than zero.
    /// </summary>
    private void ToRight(bool changeMachineState)
    {
      if (this.Invers != null)
      {
        if (this.Invers.Value.HasValueGT0)
        {
          Kaelter.Value = Kaelter.Max;
          Waermer.Value = Waermer.Min;
          SetPercentageConnector(false);
        }
        else
        {
          Kaelter.Value = Kaelter.Min;
          Waermer.Value = Waermer.Max;
          SetPercentageConnector(true);
        }
      }
      else
      {
        Kaelter.Value = Kaelter.Min;
        Waermer.Value = Waermer.Max;
        SetPercentageConnector(true);
      }

      if (changeMachineState == true)
      {
        this.CurrentMachinestate = MachineState.TO_WARM;
      }

      this.CurrentPosition_ChangeTo(Values.ON_THE_WAY_WARM);

      this._absBase.OnOffChanged(false);
    }

    /// <summary>
    /// Adjusts the estimated opening by _percentagePerMinuit, rounded and clamped to 0..100; for
    /// example, 40 + 3.01 gives 43. Without a value, it is seeded from the DownPos end and the step
    /// is not applied. Math.Round rounds halves to even, so 42.5 gives 42.
    /// </summary>
    private void SetPercentageConnector(bool plus)
    {
      if (this.Percentage.Value.HasValue == false)
      {
        if (this.DownPos.Value == this.DownPos.Min)
        {
          this.Percentage.Value = this.Percentage.Min;
        }
        else
        {
          this.Percentage.Value = this.Percentage.Max;
        }

        if (this.Trace) MsgMfc.SendTraceMessage(this, "MixingPort.SetPercentage without value");
      }
      else
        if (plus)
        {
          if (this.Trace) MsgMfc.SendTraceMessage(this, "MixingPort.SetPercentage lastValue='" + this.Percentage.Value.ToString() + "', add='" + this._percentagePerMinuit.ToString());

          this.Percentage.Value = Math.Round(this.Percentage.Value.Value + this._percentagePerMinuit);

          if (this.Percentage.Value > this.Percentage.Max)
          {
            this.Percentage.Value = this.Percentage.Max;
          }
        }
        else
        {
          if (this.Trace) MsgMfc.SendTraceMessage(this, "MixingPort.SetPercentage lastValue='" + this.Percentage.Value.ToString() + "', subtract='" + this._percentagePerMinuit.ToString());

          this.Percentage.Value = Math.Round(this.Percentage.Value.Value - this._percentagePerMinuit);
          if (this.Percentage.Value < this.Percentage.Min)
          {
            this.Percentage.Value = this.Percentage.Min;
          }
        }
    }

    /// <summary>
    /// Switches both outputs off and leaves CurrentMachinestate and the position to the caller.
    /// </summary>
    private void ToStop()
    {
      if (this.Trace)
      {
        MsgMfc.SendTraceMessage(this, "MixingPort.ToStop!");
      }

      this.Kaelter.Value = this.Kaelter.Min;
      this.Waermer.Value = this.Waermer.Min;
    }
    #endregion

    #region Command Make
    /// <summary>
    /// Makes the command the pending step command, copies the trace setting and queues it with its
    /// DelayMS.
    /// </summary>
    private void StartTimedCommand(TimedCommandItem command)
    {
      this._currentTimedCommand = command;
      this._currentTimedCommand.Trace = this.Trace;

      this.FunctionBlock.Schema.CommandQueue.EnqueueWithDelay(this._currentTimedCommand);
    }

    /// <summary>
    /// Runs when a step's time is up. It clears the step command and, while planning is allowed,
    /// switches the outputs off, reports ON_WAITING and queues the Messzeit wait.
    /// CurrentMachinestate keeps its direction, so the next planning treats the valve as moving.
    /// </summary>
    private ResultInfo ToStopDelayTimedCommandProcess(object oParam)
    {
      Compatibility.MonitorExt.Enter2(LockObject, this);
      Compatibility.MonitorExt.Enter2(Modul.ConnectionObject.LockObject, this);
      try
      {
        if (this._currentTimedCommand == this._stopCommand)
        {
          this.CancelLastTimedCommand();
        }
        else
          if (this._currentTimedCommand != null)
          {
            MsgMfc.SendMessage(this, SystemMessageId.CommandQueueCommandError, new string[] { this._currentTimedCommand.ToString(), this._stopCommand.ToString() }, false);

            return ResultInfo.OK;
          }

        if (ReplanMode() == false)
        {
          return ResultInfo.OK;
        }

        this.ToStop();
        this.CurrentPosition_ChangeTo(Values.ON_WAITING);
        this.StartTimedCommand(this._toLeftCommand);

        return ResultInfo.OK;
      }
      finally
      {
        Monitor.Exit(Modul.ConnectionObject.LockObject);
        Monitor.Exit(LockObject);
      }
    }

    /// <summary>
    /// Runs three Laufzeit periods after MoveToDownPosition queued it. Unless a step command is
    /// pending, it records the end of the last drive direction and goes idle.
    /// </summary>
    private ResultInfo ToRightDelayTimedCommandProcess(object oParam)
    {
      Compatibility.MonitorExt.Enter2(LockObject, this);
      Compatibility.MonitorExt.Enter2(Modul.ConnectionObject.LockObject, this);
      try
      {
        if (this._currentTimedCommand == this._toRightCommand)
        {
          this.CancelLastTimedCommand();
        }
        else
          if (this._currentTimedCommand != null)
          {
            MsgMfc.SendMessage(this, SystemMessageId.CommandQueueCommandError, new string[] { this._currentTimedCommand.ToString(), this._toRightCommand.ToString() }, false);

            return ResultInfo.OK;
          }

        if (this.CurrentMachinestate == MachineState.TO_COLD)
        {
          this.CurrentPosition_ChangeTo(Values.ON_COLD);
        }
        else
          if (this.CurrentMachinestate == MachineState.TO_WARM)
          {
            this.CurrentPosition_ChangeTo(Values.ON_WARM);
          }

        this.SetIdle();

        return ResultInfo.OK;
      }
      finally
      {
        Monitor.Exit(Modul.ConnectionObject.LockObject);
        Monitor.Exit(LockObject);
      }
    }

    /// <summary>
    /// Forgets the pending command without touching the queue; CancelTimedCommand also cancels it
    /// there.
    /// </summary>
    private void CancelLastTimedCommand()
    {
      this._currentTimedCommand = null;
    }

    /// <summary>
    /// Clears the slope history, cancels any step command and drives to the DownPos end. Percentage
    /// is set to the matching extreme after ToLeft or ToRight have adjusted it, and _toRightCommand
    /// later records the end.
    /// </summary>
    private void MoveToDownPosition()
    {
      this._lastDiff = 0.0;
      this._currentDiff = 0.0;
      this._lastTicks = 0.0;
      this._currentTicks = 0.0;
      this._firstPlan = true;

      this.CancelTimedCommand("MixingPort.MoveToDownPosition");

      if (this.DownPos.Value == this.DownPos.Min)
      {
        this.ToLeft();
        this.Percentage.Value = this.Percentage.Min;
      }
      else
      {
        this.ToRight();
        this.Percentage.Value = this.Percentage.Max;
      }

      this.FunctionBlock.Schema.CommandQueue.EnqueueWithDelay(this._toRightCommand);
    }

    private void CancelTimedCommand(string trace)
    {
      if (this._currentTimedCommand != null)
      {
        if (this.Trace) MsgMfc.SendTraceMessage(this, trace + " >> Cancel: " + this._currentTimedCommand.ToString());

        this.FunctionBlock.Schema.CommandQueue.Cancel(this._currentTimedCommand);
        this.CancelLastTimedCommand();
      }
    }

    /// <summary>
    /// Cancels the pending step and, if a drive is active, marks the position interrupted and goes
    /// idle; the end-position pacing is reset too. The nested finally blocks make sure idle is
    /// reached and the flag is cleared even if cancelling throws. While the flag is set, ReplanMode
    /// is false.
    /// </summary>
    private void ValueTask_Cancel(string trace)
    {
      this._isStopCallingForInit = true;
      try
      {
        try
        {
          this.CancelTimedCommand("MixingPort.RecalculateState by: '" + trace + "', state='" + this.CurrentMachinestate.ToString());
        }
        finally
        {
          if (this.CurrentMachinestate != MachineState.STOPPED)
          {
            this.CurrentPosition_ChangeTo(Values.ON_INTERRUPTED_POSITION);
            this.SetIdle();
          }

          this._callAsInitSetCounter = 0;
          this._maxDownTime = DateTime.MinValue;
        }
      }
      finally
      {
        this._isStopCallingForInit = false;
      }
    }

    /// <summary>
    /// STOPPED and the idle report to Abs are set even if switching the outputs off throws.
    /// </summary>
    private void SetIdle()
    {
      try
      {
        this.ToStop();
      }
      finally
      {
        this.CurrentMachinestate = MachineState.STOPPED;
        this._absBase.OnOffChanged(true);
      }
    }
    #endregion

    #region Handling Enum Values
    /// <summary>
    /// Stores the new position and writes Position. _lastPositionValue remembers the last end:
    /// leaving ON_COLD or ON_WARM records it, while a reverse drive from that end or NOT_AVAILABLE
    /// replaces it with ON_POSITION. For example, ON_WARM followed by ON_THE_WAY_COLD keeps
    /// ON_WARM, and the next change turns it into ON_POSITION. During ON_INTERRUPTED_POSITION and
    /// ON_WAITING, Position shows the remembered value instead.
    /// </summary>
    private void CurrentPosition_ChangeTo(Values value)
    {
      if (this._currentPosition.HasValue)
      {
        Values currenttmp = (Values)this._currentPosition.Value;
        if (currenttmp == Values.ON_COLD || currenttmp == Values.ON_WARM)
        {
          this._lastPositionValue = currenttmp;
        }
        else if (currenttmp == Values.ON_POSITION && (this._lastPositionValue == Values.ON_COLD || this._lastPositionValue == Values.ON_WARM))
        {
          // letzte richtige Position merken
        }
        else
          if ((this._lastPositionValue == Values.ON_WARM && currenttmp == Values.ON_THE_WAY_COLD) ||
              (this._lastPositionValue == Values.ON_COLD && currenttmp == Values.ON_THE_WAY_WARM))
          {
            // Mischer fährt in die andere Richtung
            this._lastPositionValue = Values.ON_POSITION;
          }
          else
            if (currenttmp == Values.NOT_AVAILABLE)
            {
              this._lastPositionValue = Values.ON_POSITION;
            }
      }

      this._currentPosition = (double)value;

      if (value == Values.ON_INTERRUPTED_POSITION || value == Values.ON_WAITING)
      {
        this.Position.Value = (double)this._lastPositionValue;
      }
      else
      {
        this.Position.Value = (double)value;
      }
    }
    #endregion

    #region Serialize

    /// <summary>
    /// SerializeVersion values up to 2 have no near-area connectors, so they are removed. Later
    /// versions create them with defaults and add them to ConnectorList if they are missing. V400
    /// and all other versions are handled alike.
    /// </summary>
    public override void SetSerializeCompatiblity(SerializeVersion version)
    {
      base.SetSerializeCompatiblity(version);

      if ((int)version <= 2)
      {
        RemoveNewFeatureConnector(ref MaxMoveNearArea);
        RemoveNewFeatureConnector(ref NearArea);
      }
      else
      {
        switch (version)
        {
          // 4.0.0
          case SerializeVersion.V400:
            if (this.MaxMoveNearArea == null)
            {
              ConvertToNewFeature();
              ConnectorList.Add(this.MaxMoveNearArea);
            }

            if (this.NearArea == null)
            {
              ConvertToNewFeatureNearArea();
              ConnectorList.Add(this.NearArea);
            }
            break;

          default:
            if (this.MaxMoveNearArea == null)
            {
              ConvertToNewFeature();
              ConnectorList.Add(this.MaxMoveNearArea);
            }

            if (this.NearArea == null)
            {
              ConvertToNewFeatureNearArea();
              ConnectorList.Add(this.NearArea);
            }
            break;
        }
      }
    }

    /// <summary>
    /// Writes _version first, then the base data, then the Abs data; DeSerialize reads them in the
    /// same order.
    /// </summary>
    public new void Serialize(SerializeMfc serializer, Stream stream)
    {
      stream.WriteByte(this._version);

      base.Serialize(serializer, stream);

      this._absBase.Serialize(serializer, stream);
    }

    /// <summary>
    /// Version 1 holds only base data, and version 2 adds Abs data. Any other byte, including the
    /// -1 that ReadByte returns at end of stream, throws.
    /// </summary>
    public new void DeSerialize(SerializeMfc serializer, Stream stream)
    {
      byte version = (byte)stream.ReadByte();

      switch (version)
      {
        case 1:
          base.DeSerialize(serializer, stream);
          break;

        case 2:
          base.DeSerialize(serializer, stream);
          this._absBase.DeSerialize(serializer, stream);
          break;

        default:
          throw new NotSupportedException("Serializer mixing!" + version);
      }
    }

    #endregion

    #region Actual Ready States
    /// <summary>
    /// Drive direction; STOPPED means no drive is commanded.
    /// </summary>
    private enum MachineState : byte
    {
      STOPPED = 101,
      TO_WARM = 102,
      TO_COLD = 103
    }

    /// <summary>
    /// Connector numbers passed to each PortConnector.
    /// </summary>
    public enum Connectors : byte
    {
      Current = 0x01,
      Freigabe = 0x02,
      Kalibri = 0x07,
      Laufzeit = 0x0b,
      Messzeit = 0x0c,
      Position = 0x0d,
      SollTemp = 0x0e,
      Waermer = 0x0f,
      Kaelter = 0x10,
      DownPos = 0x11,
      Toleranz = 0x12,
      Invers = 0x13,
      MaxMove = 0x14,
      Percentage = 0x15,
      NearArea = 0x16,
      MaxMoveNearArea = 0x17
    }

    /// <summary>
    /// Codes written to Position, matching its range of 0 to 7.
    /// </summary>
    public enum Values : byte
    {
      NOT_AVAILABLE = 0x00,
      ON_COLD = 0x01,
      ON_THE_WAY_COLD = 0x02,
      ON_POSITION = 0x03,
      ON_THE_WAY_WARM = 0x04,
      ON_WARM = 0x05,
      ON_INTERRUPTED_POSITION = 0x06,
      ON_WAITING = 0x07
    }
    #endregion
  }
}
