using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Torvonix
{
    /// <summary>
    /// The time phase port,
    /// send on/off signals to the switch with defined on/off times
    /// </summary>
    public class TimePhasePortMfc : KombiPortBaseMfc, IOutputPort, ITimedGetValue, ISerializeMfc, IAbsPortConfig, IModbusPortConfig, IManualModeMfc
    {
        #region Publics_Connections

        /// <summary>
        /// Predefined connectors
        /// </summary>
        public enum Connectors : byte
        {
            /// <summary>The current output connector</summary>
            Current = 1,

            /// <summary>
            /// Connector id for freigabe connector
            /// </summary>
            Freigabe = 2,

            /// <summary>The input connector</summary>
            Input = 11,

            /// <summary>The maxDuration connector</summary>
            OnTimeMax = 12,

            /// <summary>The minimum time connector</summary>
            OnTimeMin = 13,

            /// <summary>
            /// The max off time connector
            /// </summary>
            OffTimeMax = 14,

            /// <summary>
            /// The min off time connector
            /// </summary>
            OffTimeMin = 15,

            /// <summary>
            /// Connector for post lifetime
            /// </summary>
            Nachlaufzeit = 16,

            /// <summary>
            /// Connector for the variable delay time
            /// </summary>
            Verzoegerung = 17,

            /// <summary>
            /// Connector for current phase time
            /// </summary>
            Laufzeit = 18,

            /// <summary>
            /// The reset switch
            /// </summary>
            Reset = 19
        }

        /// <summary>
        /// The input connector
        /// </summary>
        public PortConnector Input;

        #endregion Publics_Connections

        #region Privates_Definitions

        /// <summary>
        /// Holds the Modbus settings exposed through ModbusConfig; it is created once with the port
        /// and never replaced.
        /// </summary>
        private readonly ModbusPortConfig _modbusConfig = new ModbusPortConfig();
        private TimerBaseMfc _timer;
        /// <summary>
        /// Format byte written first by Serialize. It is 3 by default and drops to 2 when
        /// SetSerializeCompatiblity targets an older release, so the manual-mode byte is left out.
        /// </summary>
        private byte _currentSerializeVersion = 3;

        #endregion Privates_Definitions

        #region Protected_Definitions

        /// <summary>
        /// The delay and runtime AlarmObject
        /// </summary>
        protected AbsBaseMfc _absBase;

        /// <summary>
        /// The manual mode handler
        /// </summary>
        protected ManualModeTimedMfc _manualMode;

        /// <summary>
        /// The analog value for input on
        /// </summary>
        protected double _onValue = 100;

        #endregion Protected_Definitions

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TimePhasePortMfc"/> class.
        /// </summary>
        /// <param name="parent">The modul.</param>
        /// <param name="iMAddress">The modul unique identifier.</param>
        public TimePhasePortMfc(AnyModulMfc parent, ushort iMAddress) : base(parent, iMAddress, PortTypes.TimePhasePort) { ctor(); }

        /// <summary>
        /// Initializes a new instance of the <see cref="TimePhasePortMfc"/> class.
        /// </summary>
        /// <param name="fb">The function block.</param>
        /// <param name="iFBAddress">The function block unique identifier.</param>
        public TimePhasePortMfc(FunctionBlockMfc fb, ushort iFBAddress) : base(fb, iFBAddress, PortTypes.TimePhasePort) { ctor(); }

        /// <summary>
        /// ctor initialization
        /// Pin - Parameters
        /// </summary>
        private void ctor()
        {
            // Current is the output, a number from 0 to 100 with no decimals. A timed phase sets
            // it to either its minimum or a higher on value.
            Current = new PortConnector(this,
                (byte)Connectors.Current,
                false, // no input
                true, // is output
                new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0,  // decimals, min
                    100)); // max
            Current.CanChangeLimits = false;
            // On the RS485 10-IO module the combination mode is fixed. Every other module, or
            // having no module at all, allows changing it.
            if (Modul != null && Modul.ModulType == IOModuleTypes.Module10IORS485) { this.CanChangeKombiMode = false; }
            else { this.CanChangeKombiMode = true; }
            CurrentPortMode = KombiPortModes.Clear;
            // ushort.MaxValue here stands for no combination partner address, which goes with the
            // Clear mode set just above.
            CurrentKombiMAddress = ushort.MaxValue;
            CanChangeConfig = true;
            ConfigType = (byte)TimePhasePortTypes.Standard;

            Current.Value = 0;

            Input = new PortConnector(this,
                (byte)Connectors.Input,
                true, // is input
                false, // no output
                new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0,  // decimals, min
                    100));  // max
            // The input starts at its minimum (0), so the timer sees an off input until something
            // drives it.
            Input.Value = Input.Min;
            Input.CanChangeLimits = false;

            // The timer is bound to Current and Input, so both must exist before this line runs.
            _timer = new TimerBaseMfc(Current, Input);

            _absBase = new AbsBaseMfc(this);
            // The delay and runtime object is activated and subscribed to here. Dispose must
            // unsubscribe before disposing it, or the handler keeps this port reachable.
            _absBase.Activate();
            _absBase.StateChanged += AbsBase_StateChanged;

            // Manual mode is always created here, which is why several members below use
            // _manualMode without a null check.
            _manualMode = new ManualModeTimedMfc(_timer);
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// The modbusconfig of the port
        /// </summary>
        /// <value>The modbus configuration.</value>
        public ModbusPortConfig ModbusConfig { get { return _modbusConfig; } }

        /// <summary>
        /// Gets or sets the delay SEC.
        /// </summary>
        /// <value>The delay SEC.</value>
        public uint DelaySEC
        {
            get { return _absBase.DelaySEC; }
            set { _absBase.DelaySEC = value; }
        }

        /// <summary>
        /// Gets or sets the runtime SEC.
        /// </summary>
        /// <value>The runtime SEC.</value>
        public uint RuntimeSEC
        {
            get { return _absBase.RuntimeSEC; }
            set { _absBase.RuntimeSEC = value; }
        }

        /// <summary>
        /// Gets or sets the on value.
        /// </summary>
        /// <value>The on value.</value>
        public double OnValue
        {
            get { return _onValue; }
            set { _onValue = value; }
        }

        /// <summary>
        /// Gets a value indicating whether [manual mode is available].
        /// </summary>
        /// <value><c>true</c> if [manual mode is available]; otherwise, <c>false</c>.</value>
        public bool ManualModeIsAvailable => _manualMode != null;

        /// <summary>
        /// Gets or sets a value indicating whether [manual mode is active].
        /// </summary>
        /// <value><c>true</c> if [manual mode is active]; otherwise, <c>false</c>.</value>
        public bool ManualModeIsActive
        {
            get
            {
                if (_manualMode == null) return false;
                return _manualMode.IsActive;
            }
            set
            {
                if (_manualMode != null) _manualMode.IsActive = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [manual mode is connected].
        /// </summary>
        /// <value><c>true</c> if [manual mode is connected]; otherwise, <c>false</c>.</value>
        public bool ManualModeIsConnected
        {
            // Does not check for null, because ctor always creates _manualMode. After Dispose that
            // guarantee no longer holds.
            get { return _manualMode.IsConnected; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [manual mode status].
        /// </summary>
        /// <value><c>true</c> if [manual mode status]; otherwise, <c>false</c>.</value>
        public bool ManualModeStatus
        {
            get { return _manualMode.ManualModeSwitch; }
            set { _manualMode.SetManualModeSwitch(value); }
        }

        #endregion Properties

        #region Methodes

        /// <summary>
        /// This method will be called if activated sheme will be started.
        /// </summary>
        public override void SchemaStarted()
        {
            base.SchemaStarted();
            // The timer phase starts before the delay and runtime phase, and both start only after
            // the base port has started.
            _timer.SchemaStarted();
            _absBase.SchemaStarted();
        }

        /// <summary>
        /// This method will be called if the schema was stopped.
        /// </summary>
        public override void SchemaStopping()
        {
            base.SchemaStopping();
            _timer.SchemaStopping();
            _absBase.SchemaStopping();
        }

        /// <summary>
        /// Handles the StateChanged event of the AbsBase control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        private void AbsBase_StateChanged(object sender)
        {
            // Forwards to the base overload with the configured on value, so a state change from
            // the delay or runtime object drives the output to OnValue.
            AbsBase_StateChanged(_absBase, OnValue);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public override void Dispose()
        {
            // The handler is unsubscribed first so that no StateChanged callback can reach a
            // half-disposed port.
            _absBase.StateChanged -= AbsBase_StateChanged;
            _absBase.Dispose();
            _absBase = null;
            _timer.Dispose();
            _timer = null;
            DisposeConnector(ref Input);
            _manualMode.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Resets the port values to inizial state. To set output = 0 and reset all base communication
        /// LastInputValue = 0
        /// LasstOutputValue = 0
        /// TimedCount.Reset();
        /// ConnectorList.ResetAll();
        /// </summary>
        public override void ResetPort()
        {
            base.ResetPort();
            // Writes and signals only when the output is not already at its minimum, which avoids
            // a redundant port write and a spurious off event.
            if (Current.Value != Current.Min)
            {
                Current.Value = Current.Min;
                SetPortValue();
                // true tells the delay and runtime object that the output is now off.
                _absBase.OnOffChanged(true);    // change to off
            }
        }

        /// <summary>
        /// Resets the port values.
        /// </summary>
        /// <param name="complete">if set to <c>true</c> [complete].</param>
        public override void ResetValues(bool complete)
        {
            if (complete) base.ResetValues(complete);
            else
            {
                // Only a partial reset sends the trace message and clears dynamic values. A
                // complete reset goes to the base class instead.
                if (Trace)
                    MsgMfc.SendMessage(this, SystemMessageId.ResetOutput);
                if (FreigabeExt)
                {
                    // Frg Ext dyn values must clear
                    for (int i = 0; i < ConnectorList.Count; i++)
                    {
                        PortConnectorEntry Row = ConnectorList.Get(i);
                        // Laufzeit is skipped so the running phase time survives a partial reset.
                        // Every other dynamic connector is marked Overfill, meaning null, until
                        // the next value arrives.
                        if (Row.Connector.IsDynamicValue && Row.Connector.ConID != (byte)Connectors.Laufzeit)
                            Row.Connector.Value = (DoubleN)NullReasons.Overfill;
                    }
                }
            }
            // The timer is reset for both complete and partial resets.
            _timer.ResetValues(complete);
        }

        /// <summary>
        /// Gets the port value.
        /// </summary>
        /// <returns><c>true</c> if successful.</returns>
        public override bool GetPortValue()
        {
            // Without release (FreigabeEuI) the port reports no value, and the run time is not
            // refreshed.
            if (!FreigabeEuI)
                return false;

            // Updates the Laufzeit connector before the manual-mode decision, so the run time
            // stays current even in automatic mode.
            _timer.GetLaufzeit();

            // In automatic mode this returns true without reading anything. In manual mode the
            // result comes from the manual-mode connector.
            return !_manualMode.IsActive || base.GetPortValue(_manualMode.ManualMode);
        }

        /// <summary>
        /// Will be called from connector, if the value was changed.
        /// </summary>
        /// <param name="connector">the changed connecor<see cref="PortConnector"/> </param>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            // Locks the port first and then the module connection object. The finally block
            // releases them in reverse order, and other paths taking both locks must use the same
            // order to avoid deadlock.
            LockObject.Enter2(this); Modul.ConnectionObject.LockObject.Enter2(this);

            try
            {
                base.ConnectorValueChanged(connector);
                // The timer sees every change, including changes to Current, before this method
                // branches on which connector changed.
                _timer.ConnectorValueChanged(connector);

                if (connector == Current)
                {
                    FinalizeCurrentConnectorValueChanged(connector);
                }
                else
                {
                    _manualMode.ConnectorValueChanged(connector);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are reported rather than rethrown, so one bad connector update does
                // not break the caller's change notification.
                MsgMfc.SendCVCException((PortConnector)connector, ex);
            }
            finally
            {
                Monitor.Exit(Modul.ConnectionObject.LockObject); Monitor.Exit(LockObject);
            }
        }

        /// <summary>
        /// The connector values after connecor value changed.
        /// </summary>
        /// <param name="connector">The connector.</param>
        /// <exception cref="NullReferenceException">Current == null, in AbstractModul.ConnectorValueChanged() </exception>
        private void FinalizeCurrentConnectorValueChanged(PortConnector connector)
        {
            // A combination pair must not have both outputs on. Switching this output on forces
            // the partner's output to its minimum.
            if (KombiPort != null && Current.Value != Current.Min && KombiPort.Current.Value != KombiPort.Current.Min) KombiPort.Current.Value = KombiPort.Current.Min;
            SetPortValue();
            // A null value counts as off, the same as a value at the minimum.
            _absBase.OnOffChanged(!Current.Value.HasValue || Current.Value.Value == Current.Min);
        }

        /// <summary>
        /// Freigabe was changed, here the port can check variabls
        /// </summary>
        public override void OnFreigabeChanged()
        {
            LockObject.Enter2(this);

            try
            {
                base.OnFreigabeChanged();

                // A change in release always forces the output off first. The timer and the delay
                // and runtime object then pick up the new release state.
                if (Current.Value != Current.Min)
                {
                    Current.Value = Current.Min;
                    SetPortValue();
                }
                _timer.OnFreigabeChanged();
                _absBase.FreigabeAbs = FreigabeEuI;
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        /// <summary>
        /// Compute the result
        /// </summary>
        public override void ComputeResult()
        {
            try
            {
                if (!FreigabeEuI)
                {
                    return;
                }

                _timer.ComputeResult();

                if (KombiPort != null && Current.Value != Current.Min && KombiPort.Current.Value != KombiPort.Current.Min) KombiPort.Current.Value = KombiPort.Current.Min;

                // A null output is not written to the port.
                if (Current.Value.HasValue)
                {
                    SetPortValue();
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendCRException(this, ex);
            }
        }

        #region ISerializeMfc Members

        /// <summary>
        /// SetSerializeCompatiblity to old used versions
        /// </summary>
        /// <param name="version">The version.</param>
        public override void SetSerializeCompatiblity(SerializeVersion version)
        {
            base.SetSerializeCompatiblity(version);

            switch (version)
            {
                // All releases up to V380 use format 2, which has no manual-mode byte. V511 and
                // any unlisted version use format 3.
                case SerializeVersion.V380:
                case SerializeVersion.V370:
                case SerializeVersion.V360:
                case SerializeVersion.V350:
                case SerializeVersion.V340:
                case SerializeVersion.V330:
                case SerializeVersion.V320:
                case SerializeVersion.V300:
                case SerializeVersion.V290:
                case SerializeVersion.V280:
                    _currentSerializeVersion = 2;
                    break;

                case SerializeVersion.V511:
                default:
                    _currentSerializeVersion = 3;
                    break;
            }
        }

        /// <summary>
        /// Serializes the specified serializer.
        /// </summary>
        /// <param name="serializer">The serializer.</param>
        /// <param name="stream">The stream.</param>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // The format byte goes first because DeSerialize switches on it.
            stream.WriteByte(_currentSerializeVersion);
            // For format 3 the manual-mode flag comes before the base data, and DeSerialize must
            // read it at the same position.
            if (_currentSerializeVersion > 2) stream.WriteByte(serializer.SerializeBoolToByte(_manualMode.IsActive));

            base.Serialize(serializer, stream);

            // The on value comes after the base data and before the delay and runtime block. The
            // field order must match DeSerialize cases 2 and 3.
            stream.Write(serializer.SerializeDouble(_onValue));

            _absBase.Serialize(serializer, stream);
        }

        /// <summary>
        /// Deserializes the specified serializer.
        /// </summary>
        /// <param name="serializer">The serializer.</param>
        /// <param name="stream">The stream.</param>
        /// <exception cref="NotSupportedException">"Unknown TimePhasePort serialize version:" + SerialVersion</exception>
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // ReadByte returns -1 at end of stream. The cast turns that into 255, which reaches
            // the default branch and throws.
            byte serialVersion = (byte)stream.ReadByte();

            switch (serialVersion)
            {
                // Format 1 carries only base data, so the on value and the delay and runtime
                // settings keep their constructor defaults.
                case 1: base.DeSerialize(serializer, stream); break;

                case 2:
                    base.DeSerialize(serializer, stream);
                    _onValue = serializer.DeSerializeDouble(stream);
                    _absBase.DeSerialize(serializer, stream);
                    break;

                case 3:
                    _manualMode.IsActive = serializer.DeSerializeBool(stream);
                    base.DeSerialize(serializer, stream);
                    _onValue = serializer.DeSerializeDouble(stream);
                    _absBase.DeSerialize(serializer, stream);
                    break;

                default: throw new NotSupportedException("Unknown TimePhasePort serialize version:" + serialVersion);
            }
        }
        #endregion ISerializeMfc Members

        #endregion Methodes
    }
}
