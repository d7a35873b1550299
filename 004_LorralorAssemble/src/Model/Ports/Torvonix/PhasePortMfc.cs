/*
 * Defines two ports. PhasePortMfc is a switched output whose Current connector runs 0–100. When it
 * switches on, its kombi partner is forced off. An AbsBaseMfc helper receives on/off changes, the
 * enable signal and schema start/stop, and its state changes come back with OnValue. A
 * ManualModeMfc wraps Current and handles the other connector changes. RaumTAPortMfc is a
 * room-temperature port with an extra Modus output limited to 1–4 and calibration enabled. Both
 * classes write a version byte before their data.
 */
using System;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.OPCUA;
using System.IO;

namespace Lorralor.Assemble.Model.Ports.Torvonix
{
    public class PhasePortMfc : KombiPortBaseMfc, Ports.IOutputPort, ISerializeMfc, IAbsPortConfig, IModbusPortConfig, IManualModeMfc
    {
        #region Port Output Value
        public enum Connectors : byte
        {
            Current = 1,
            Freigabe = 2,
        }

        #endregion

        #region Port Connectors

        /// <summary>
        /// Created and activated in InitConnectors; Dispose sets it to null, so DelaySEC and
        /// RuntimeSEC cannot be used after disposal.
        /// </summary>
        protected AbsBaseMfc _absBase;
        protected ManualModeMfc _manualMode;

        private ModbusPortConfig _modbusConfig = new ModbusPortConfig();

        public ModbusPortConfig ModbusConfig { get { return _modbusConfig; } }

        #region ULN (PhasePort=23)

        /// <summary>
        /// Value passed with each AbsBaseMfc state change; it is serialized from version 2 on.
        /// </summary>
        protected double _onValue = 100;

        #endregion

        #endregion

        #region Constructors and clean-up

        public PhasePortMfc(AnyModulMfc parent, ushort iMAddress) : base(parent, iMAddress, PortTypes.PHASE)
        {
            InitConnectors();
        }

        public PhasePortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.PHASE)
        {
            InitConnectors();
        }

        public uint DelaySEC { get { return _absBase.DelaySEC; } set { _absBase.DelaySEC = value; } }

        public uint RuntimeSEC { get { return _absBase.RuntimeSEC; } set { _absBase.RuntimeSEC = value; } }

        public double OnValue { get { return _onValue; } set { _onValue = value; } }

        /// <summary>
        /// True from construction on, because InitConnectors always creates the manual mode.
        /// </summary>
        public bool ManualModeIsAvailable { get { return _manualMode != null; } }

        public bool ManualModeIsActive { get { return _manualMode == null ? false : _manualMode.IsActive; } set { if (_manualMode != null) _manualMode.IsActive = value; } }

        public bool ManualModeIsConnected { get { return _manualMode.IsConnected; } }

        public bool ManualModeStatus { get { return _manualMode.ManualModeStatus; } set { _manualMode.SetManualModeStatus(value); } }

        private void InitConnectors()
        {
                Current = new PortConnector(this, (byte)Connectors.Current, true, true, new PortConnectorValues(PortConnectorValueTypes.DOUBLE, 0, 0, 100));
                Current.CanChangeLimits = false;
                ConnectorList.Add(Current);

            // For module type 11 the kombi mode cannot be changed; without a module, or for any
            // other type, it can.
            if ((Modul != null) && (Modul.ModulType == 11))
                CanChangeKombiMode = false;
            else
                CanChangeKombiMode = true;
            CurrentPortMode = KombiPortModes.Clear;
            CurrentKombiMAddress = 0xFFFF;
            // The helper is activated and subscribed before any connector change can reach
            // OnOffChanged.
            _absBase = new AbsBaseMfc(this);
            _absBase.Activate();
            _absBase.StateChanged += AbsBase_StateChanged;
            CanChangeConfig = true;
            ConfigType = 0;
            // Current must already exist because the manual mode is built around it.
            _manualMode = new ManualModeMfc(Current);

            // Zero is also restored after every deserialization, so a stored interval cannot
            // override it.
            GetValueInterval = 0;
        }

        /// <summary>
        /// Schema start and stop are forwarded so the helper follows the schema's running state.
        /// </summary>
        public override void SchemaStarted()
        {
            base.SchemaStarted();
            _absBase.SchemaStarted();
        }

        public override void SchemaStopping()
        {
            base.SchemaStopping();
            _absBase.SchemaStopping();
        }

        private void AbsBase_StateChanged(object sender)
        {
            // Passes the helper and the current OnValue to the base class's two-argument handler.
            AbsBase_StateChanged(_absBase, OnValue);
        }

        public override void ConnectorValueChanged(PortConnector connector)
        {
            MonitorExt.Enter2(LockObject, this);
            MonitorExt.Enter2(Modul.ConnectionObject.LockObject, this);
            try
            {
                base.ConnectorValueChanged(connector);

                // Current changes go to the switching logic; every other connector change goes to
                // the manual mode.
                if (connector == Current)
                {
                    SchaltungValueChanged(connector);
                }
                else
                    _manualMode.ConnectorValueChanged(connector);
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

        public override void OnFreigabeChanged()
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                base.OnFreigabeChanged();
                // The helper's enable flag mirrors FreigabeEuI after the base handler has run.
                _absBase.FreigabeAbs = FreigabeEuI;
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }

        public override void ResetPort()
        {
            base.ResetPort();
            // Does work only if Current is not already at its minimum. It then sets Current to the
            // minimum, sends the value and reports the port as off.
            if (Current.Value != Current.Min)
            {
                Current.Value = Current.Min;
                SetPortValue();
                _absBase.OnOffChanged(true);
            }
        }

        private void SchaltungValueChanged(object sender)
        {
            if (KombiPort != null)
            {
                // Prevents both partners from being on at once. For example, with this Current at
                // 100 and the kombi partner at 100, the partner is set to its minimum of 0 before
                // this port's value is sent.
                if ((Current.Value != Current.Min) && (KombiPort.Current.Value != KombiPort.Current.Min))
                {
                    KombiPort.Current.Value = KombiPort.Current.Min;
                }
            }
            SetPortValue();
            // A null value counts as off, as does a value equal to the minimum.
            _absBase.OnOffChanged(!Current.Value.HasValue || (Current.Value.Value == Current.Min));
        }

        public override void Dispose()
        {
            // Unsubscribes before disposing so the helper cannot call back into a half-disposed
            // port.
            _absBase.StateChanged -= AbsBase_StateChanged;
            _absBase.Dispose();
            _absBase = null;
            _manualMode.Dispose();
            base.Dispose();
        }

        #endregion

        #region Serialize - Deserialize

        private byte _serializeBaseVersion = 3;

        public override void SetSerializeCompatiblity(SerializeVersion version)
        {
            base.SetSerializeCompatiblity(version);
            // For V500 and earlier the manual-mode byte is left out by writing version 2.
            if (version <= SerializeVersion.V500)
                _serializeBaseVersion = 2;
            else
                _serializeBaseVersion = 3;
        }

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // Layout: version byte, manual-mode flag (version 3 only), base data, OnValue, helper
            // data.
            stream.WriteByte(_serializeBaseVersion);
            if (_serializeBaseVersion > 2)
                stream.WriteByte(serializer.SerializeBoolToByte(_manualMode.IsActive));
            base.Serialize(serializer, stream);
            stream.Write(serializer.SerializeDouble(_onValue));
            _absBase.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte bVer = (byte)stream.ReadByte();
            // Version 1 holds only base data, version 2 adds OnValue and the helper state, and
            // version 3 adds a leading manual-mode flag. Any other byte, including 255 from an
            // empty stream, throws.
            switch (bVer)
            {
                case 1:
                    base.DeSerialize(serializer, stream);
                    break;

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

                default:
                    throw new System.NotSupportedException("error in " + bVer.ToString());
            }
            GetValueInterval = 0;
        }
        #endregion

    }

    public class RaumTAPortMfc : TemperaturePortMfc, ITimedGetValue, ISerializeMfc, IModbusPortConfig
    {
        #region Port Output Value

        public enum Connectors : byte
        {
            Current = 1,
            Modus = 12,
        }

        #endregion

        #region Port Input Connectors

        public PortConnector Modus;

        #endregion
        private ModbusPortConfig _modbusConfig = new ModbusPortConfig();

        public ModbusPortConfig ModbusConfig { get { return _modbusConfig; } }
        #region Constructors and clean-up
        public RaumTAPortMfc(AnyModulMfc parent, ushort iMAddress)
            : base(parent, iMAddress, PortTypes.ROOMTEMPERATURE)
        {
            InitConnectors();
        }

        public RaumTAPortMfc(FunctionBlockMfc fb, ushort iFBAddress) : base(fb, iFBAddress, PortTypes.ROOMTEMPERATURE)
        {
            InitConnectors();
        }

        private void InitConnectors()
        {
            // Resets Current's limits through SetValueTypeOrLimits while keeping the value type
            // set by the base class.
            Current.SetValueTypeOrLimits(Current.ValueType, 0, 50, 0, true);
            // Modus is marked as an output, with limits 1–4 and locked limits.
            Modus = new PortConnector(this, (byte)Connectors.Modus, false, true, new PortConnectorValues(PortConnectorValueTypes.DOUBLE, 0, 1, 4));
            Modus.IsOutput = true; Modus.CanChangeLimits = false;
            ConnectorList.Add(Modus);
            EnableKalibri();
        }

        public override void Dispose()
        {
            DisposeConnector(ref Modus);
            base.Dispose();
        }
        #endregion
        /// <summary>
        /// Empty override, so no type properties are set by this class.
        /// </summary>
        protected override void SetTypeProperties()
        {
        }
        #region Serialize - Deserialize

        private byte _serializeBaseVersion = 1;

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // Layout: version byte, then base data; DeSerialize accepts only version 1.
            stream.WriteByte(_serializeBaseVersion); // Version of serialization
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte bVer = (byte)stream.ReadByte();
            if (bVer == 1)
            {
                base.DeSerialize(serializer, stream);
            }
            else
            {
                throw new System.NotSupportedException("error in " + bVer.ToString());
            }
        }
        #endregion
    }
}
