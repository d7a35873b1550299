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
    /// Time relay output with a digital Current. On schemas newer than version 24, manual mode is
    /// handled by a timed manual-mode object. On older schemas it is handled by an extra
    /// ManualSwitch connector.
    /// </summary>
    public class TimeRelaisPortMfc : KombiPortBaseMfc, IOutputPort, ITimedGetValue, ISerializeMfc, IAbsPortConfig, IModbusPortConfig, IManualModeMfc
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
            Reset = 19,

            /// <summary>
            /// The manual switch on
            /// </summary>
            ManualSwitch = 20
        }

        /// <summary>
        /// The input connector
        /// </summary>
        public PortConnector Input;

        /// <summary>
        /// The manual switch connector
        /// </summary>
        public PortConnector ManualSwitch;

        #endregion Publics_Connections

        #region Privates_Definitions

        private readonly ModbusPortConfig _modbusConfig = new ModbusPortConfig();
        private TimerBaseMfc _timer;
        /// <summary>
        /// Always 2. SetSerializeCompatiblity here does not change it.
        /// </summary>
        private byte _currentSerializeVersion = 2;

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
        /// Initializes a new instance of the <see cref="TimeRelaisPortMfc"/> class.
        /// </summary>
        /// <param name="parent">The modul.</param>
        /// <param name="iMAddress">The modul unique identifier.</param>
        public TimeRelaisPortMfc(AnyModulMfc parent, ushort iMAddress) : base(parent, iMAddress, PortTypes.TimeRelaisPort) { ctor(); }

        /// <summary>
        /// Initializes a new instance of the <see cref="TimeRelaisPortMfc"/> class.
        /// </summary>
        /// <param name="fb">The function block.</param>
        /// <param name="iFBAddress">The function block unique identifier.</param>
        public TimeRelaisPortMfc(FunctionBlockMfc fb, ushort iFBAddress) : base(fb, iFBAddress, PortTypes.TimeRelaisPort) { ctor(); }

        /// <summary>
        /// ctor initialization
        /// Pin - Parameters
        /// </summary>
        private void ctor()
        {
            Current = new PortConnector(this,
                         (byte)Connectors.Current,
                         false, // no input
                         true, // is output
                         new PortConnectorValues(PortConnectorValueTypes.Digital, 0, 0, // decimals, min
                         100)); // max
            Current.CanChangeLimits = false;
            // Unlike the time phase port, this port adds Current to the ConnectorList explicitly.
            ConnectorList.Add(Current);
            CanChangeConfig = true;
            if (Modul != null && Modul.ModulType == IOModuleTypes.Module10IORS485) { this.CanChangeKombiMode = false; }
            else { this.CanChangeKombiMode = true; }
            // Configuration is locked on Torvonix2000 and MECIO hardware and on schemas newer than
            // version 24. SetModul reapplies the same rule when the module changes.
            if ((Modul != null && (Modul.HWSerie == HWSeries.Torvonix2000 || Modul.HWSerie == HWSeries.MECIO)) || FunctionBlock.Schema.VersionNumber > 24) CanChangeConfig = false;
            CurrentPortMode = KombiPortModes.Clear;
            CurrentKombiMAddress = ushort.MaxValue;

            _absBase = new AbsBaseMfc(this);
            _absBase.Activate();
            _absBase.StateChanged += AbsBase_StateChanged;

            Current.Value = 0;

            Input = new PortConnector(this,
                (byte)Connectors.Input,
                true, // is input
                false, // no output
                PortConnectorValueTypes.Digital);
            Input.Value = Input.Min;
            Input.CanChangeLimits = false;

            _timer = new TimerBaseMfc(Current, Input);

            // Exactly one manual-mode mechanism exists. _manualMode is set only for schema
            // versions above 24, and ManualSwitch only for versions 24 and below. The other one
            // stays null.
            if (FunctionBlock.Schema.VersionNumber > 24)
            {
                _manualMode = new ManualModeTimedMfc(_timer);
            }
            else
            {
                // On older schemas the manual switch connector is created and added to the list
                // here. OnConfigChanged later removes it or re-adds it depending on the
                // configuration type.
                ManualSwitch = AddConnector((byte)Connectors.ManualSwitch);
            }

            // OnConfigChanged is subscribed only after all connectors and helpers exist, because
            // the handler uses them.
            ConfigChanged += OnConfigChanged;
        }

        /// <summary>
        /// Sets the modul.
        /// </summary>
        /// <param name="modul">The modul.</param>
        /// <param name="newMAddress">The new m address.</param>
        public override void SetModul(AnyModulMfc modul, ushort newMAddress)
        {
            base.SetModul(modul, newMAddress);
            // Same rule as in ctor. This reruns it because the hardware series can change after
            // construction.
            if ((modul != null && (modul.HWSerie == HWSeries.Torvonix2000 || modul.HWSerie == HWSeries.MECIO)) || FunctionBlock.Schema.VersionNumber > 24) CanChangeConfig = false;
            else CanChangeConfig = true;

        }

        /// <summary>
        /// Adds a new <see cref="PortConnector" /> with the given ConnectorId to the ConnectorList
        /// </summary>
        /// <param name="conId">The con identifier.</param>
        /// <returns>
        /// The new added <see cref="PortConnector" />
        /// </returns>
        private PortConnector AddConnector(byte conId)
        {
            PortConnector result = new PortConnector(this,
                       conId,
                       false, // no input
                       true, // is output
                       PortConnectorValueTypes.Digital);

            result.CanChangeLimits = false;
            result.Value = 0;
            // This connector is kept out of flash storage.
            result.CanSend2Flash = false;
            ConnectorList.Add(result);
            return result;
        }

        /// <summary>
        /// Called when [configuration changed].
        /// </summary>
        /// <param name="sender">The sender.</param>
        private void OnConfigChanged(object sender)
        {
            // noError is false when the configuration change is refused. The configuration type is
            // then rolled back to match whether ManualSwitch is still in the list.
            bool noError = true;
            RelaisPortTypes currentRelaisPortType = (RelaisPortTypes)ConfigType;

            if (FunctionBlock.Schema.VersionNumber > 24)
            {
                switch (currentRelaisPortType)
                {
                    case RelaisPortTypes.Standard:
                        // On new schemas the configuration type only turns manual mode on or off.
                        // No connectors are added or removed.
                        _manualMode.IsActive = false;
                        break;
                    case RelaisPortTypes.Manual:
                        _manualMode.IsActive = true;
                        break;
                }
            }
            else
            {
                // A connected manual switch cannot be removed or re-added, so the requested change
                // is undone below.
                if (ManualSwitch.IsConnected) noError = false; // back = no error if manual switch is connected
                else
                {
                    switch (currentRelaisPortType)
                    {
                        case RelaisPortTypes.Standard:
                            ConnectorList.Remove(ManualSwitch);
                            CanChangeKombiMode = true;
                            break;

                        case RelaisPortTypes.Manual:
                            ConnectorList.Add(ManualSwitch);
                            // Manual mode clears any combination pairing and locks the combination
                            // mode, so a partner port cannot override the manual switch.
                            if (KombiPort != null) CurrentPortMode = KombiPortModes.Clear;
                            CanChangeKombiMode = false;
                            break;
                    }
                }
                if (!noError)
                {
                    // Setting ConfigType here probably raises ConfigChanged again. With the switch
                    // still connected, that repeats the same rollback.
                    if (ConnectorList.FindConnectorByConID((byte)Connectors.ManualSwitch) != null) //switch back to manual mode if manual connector is still present
                    {
                        ConfigType = (byte)RelaisPortTypes.Manual;
                    }
                    else
                    {
                        ConfigType = (byte)RelaisPortTypes.Standard;
                    }
                }
            }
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
            // The setter ignores the assigned value, so the relay always switches to its default
            // on value of 100.
            set { }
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
                if (_manualMode != null)
                {
                    _manualMode.IsActive = value;
                    // Keeps ConfigType in step with manual mode. Through OnConfigChanged this sets
                    // IsActive to the same value again.
                    if (_manualMode.IsActive) ConfigType = (byte)RelaisPortTypes.Manual;
                    else ConfigType = (byte)RelaisPortTypes.Standard;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether [manual mode is connected].
        /// </summary>
        /// <value><c>true</c> if [manual mode is connected]; otherwise, <c>false</c>.</value>
        public bool ManualModeIsConnected
        {
            get
            {
                if (_manualMode == null) return false;
                return _manualMode.IsConnected;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [manual mode status].
        /// </summary>
        /// <value><c>true</c> if [manual mode status]; otherwise, <c>false</c>.</value>
        public bool ManualModeStatus
        {
            get
            {
                if (_manualMode == null) return false;
                return _manualMode.ManualModeSwitch;
            }
            set
            {
                if (_manualMode != null) _manualMode.SetManualModeSwitch(value);
            }
        }
        #endregion Properties

        #region Methodes

        /// <summary>
        /// This method will be called if activated sheme will be started.
        /// </summary>
        public override void SchemaStarted()
        {
            base.SchemaStarted();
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
            AbsBase_StateChanged(_absBase, OnValue);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public override void Dispose()
        {
            ConfigChanged -= OnConfigChanged;
            _absBase.StateChanged -= AbsBase_StateChanged;
            _absBase.Dispose();
            _absBase = null;
            _timer.Dispose();
            _timer = null;
            DisposeConnector(ref Input);
            // Either ManualSwitch or _manualMode exists depending on schema version, so both are
            // null-checked.
            if (ManualSwitch != null) DisposeConnector(ref ManualSwitch);
            if (_manualMode != null) _manualMode.Dispose();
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

            if (Current.Value != Current.Min)
            {
                Current.Value = Current.Min;
                SetPortValue();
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
                if (Trace)
                    MsgMfc.SendMessage(this, SystemMessageId.ResetOutput);
                if (FreigabeExt)
                {
                    // Frg Ext dyn values must clear
                    for (int i = 0; i < ConnectorList.Count; i++)
                    {
                        PortConnectorEntry Row = ConnectorList.Get(i);
                        if (Row.Connector.IsDynamicValue && Row.Connector.ConID != (byte)Connectors.Laufzeit)
                            Row.Connector.Value = (DoubleN)NullReasons.Overfill;
                    }
                }
            }
            _timer.ResetValues(complete);
        }

        /// <summary>
        /// Gets the port value.
        /// </summary>
        /// <returns><c>true</c> if successful.</returns>
        public override bool GetPortValue()
        {
            if (!FreigabeEuI)
                return false;

            _timer.GetLaufzeit();
            // Only manual configuration reads a value: from _manualMode on new schemas, or from
            // ManualSwitch on old ones. Standard configuration returns true without reading.
            if ((RelaisPortTypes)ConfigType == RelaisPortTypes.Manual)
            {
                if (FunctionBlock.Schema.VersionNumber > 24)
                {
                    return base.GetPortValue(_manualMode.ManualMode);
                }
                else
                {
                    return base.GetPortValue(ManualSwitch);
                }
            }
            return true;
        }

        /// <summary>
        /// Will be called from connector, if the value was changed.
        /// </summary>
        /// <param name="connector">the changed connecor<see cref="PortConnector"/> </param>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            LockObject.Enter2(this); Modul.ConnectionObject.LockObject.Enter2(this);

            try
            {
                base.ConnectorValueChanged(connector);
                _timer.ConnectorValueChanged(connector);

                if (connector == Current)
                {
                    FinalizeCurrentConnectorValueChanged(connector);
                }
                else if (_manualMode != null)
                {
                    _manualMode.ConnectorValueChanged(connector);
                }
            }
            catch (Exception ex)
            {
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
            if (KombiPort != null && Current.Value != Current.Min && KombiPort.Current.Value != KombiPort.Current.Min) KombiPort.Current.Value = KombiPort.Current.Min;
            SetPortValue();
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

                // Unlike the time phase port, this writes the output even when its value is null.
                SetPortValue();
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
        }

        /// <summary>
        /// Serializes the specified serializer.
        /// </summary>
        /// <param name="serializer">The serializer.</param>
        /// <param name="stream">The stream.</param>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // Writes the format byte through the serializer, while DeSerialize reads it with a raw
            // ReadByte. The two must stay byte-compatible.
            serializer.Serialize(stream, _currentSerializeVersion);

            base.Serialize(serializer, stream);

            _absBase.Serialize(serializer, stream);
        }

        /// <summary>
        /// Deserializes the specified serializer.
        /// </summary>
        /// <param name="serializer">The serializer.</param>
        /// <param name="stream">The stream.</param>
        /// <exception cref="NotSupportedException">"Unknown TimeRelaisPort serialize version:" + serialVersion</exception>
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte serialVersion = (byte)stream.ReadByte();

            switch (serialVersion)
            {
                // Format 1 has no delay and runtime block, so those settings keep their defaults.
                case 1: base.DeSerialize(serializer, stream); break;

                case 2:
                    base.DeSerialize(serializer, stream);
                    _absBase.DeSerialize(serializer, stream);
                    break;

                default: throw new NotSupportedException("Unknown TimeRelaisPort serialize version:" + serialVersion);
            }
        }

        #endregion ISerializeMfc Members

        #endregion Methodes
    }
}
