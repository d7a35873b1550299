using System;
using System.Collections.Generic;
using Lorralor.Assemble.Model.Torvonix;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Modules;
using System.IO;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Common;


namespace Lorralor.Assemble.Model.Ports.Torvonix
{
    /// <summary>
    /// Administrationsklasse für ein Temperatur-Eingabeport
    /// </summary>
    public class TemperaturePortMfc :
        BasicPortBaseMfc,
        ITimedGetValue,
        ISerializeMfc,
        IAlarmBaseMfc,
        IDisposable,
        IModbusPortConfig,
        IInterruptMfc
    {
        #region .. Connector Enum ..

        /// <summary>
        /// Alle Verbindungspunkte
        /// </summary>
        public enum Connectors : byte
        {
            /// <summary>
            /// (Rssol/Rssx) Aktuelle Eingangsspannung zw. 10V/20mA (intern)
            /// </summary>
            Current = 1,
            /// <summary>
            /// (Rssxl) Kalibrierung in Kelvin
            /// </summary>
            Kalibri = 7,
        }
        #endregion

        #region .. Felder ..

        /// <summary>
        /// Verwaltungsinstanz für Alarm-Basis-Einstellungen
        /// </summary>
        protected AlarmBaseMfc _alarmBase;

        /// <summary>
        /// Kalibrierungswert (steht auf 0)
        /// </summary>
        public PortConnector Kalibri;
        /// <summary>
        /// Interrupteingang ein-/ausschalten
        /// </summary>
        public PortConnector _interruptActive;

        // 1.Modbus Slave Config
        private ModbusPortConfig _modbusConfig = new ModbusPortConfig();
        /// <summary>
        /// Konfiguration der modularisierten Modbus Slave Einstellungen
        /// </summary>
        public ModbusPortConfig ModbusConfig
        {
            get { return this._modbusConfig; }
        }

        /// <summary>
        /// Connector für Interrupteingang aktiv
        /// </summary>
        public PortConnector InterruptActive
        {
            get
            {
                return this._interruptActive;
            }
        }

        // Serialisierungs-Version, mit der seit Assemble 5.0.0 geschrieben wird.
        private byte ExportVersion = 1;
        #endregion

        #region .. Construction ..
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="parent">Liegt der Port auf einem Modul (sonst null).</param>
        /// <param name="iMAddress">Beim Ctor auf einem Modul, gibt die lfndNr innerhalb
        /// des Moduls an.</param>
        /// <param name="portType">Port-Type TEMPERATUR</param>
        public TemperaturePortMfc(Modules.AnyModulMfc parent, ushort iMAddress, PortTypes portType)
            : base(parent, iMAddress, portType)
        {
            TemperaturePortMfc_Init();
        }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="parent">Liegt der Port auf einem Modul (sonst null).</param>
        /// <param name="iMAddress">Beim Ctor auf einem Modul, gibt die lfndNr innerhalb
        /// des Moduls an.</param>
        public TemperaturePortMfc(Modules.AnyModulMfc parent, ushort iMAddress)
            : this(parent, iMAddress, PortTypes.EA_TEMPERATURE)
        {
        }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="fb">Liegt der Port auf einem FB (sonst null).</param>
        /// <param name="iFBAddress">Beim Ctor auf einem FB, gibt die lfdne Nr
        /// der Portadr im Baustein an.</param>
        public TemperaturePortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : this(fb, iFBAddress, PortTypes.EA_TEMPERATURE)
        {
        }

        /// <summary>
        /// Ctor Fb Input Port
        /// </summary>
        public TemperaturePortMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType)
            : base(fb, iFBAddress, portType)
        {
            TemperaturePortMfc_Init();
        }

        private void TemperaturePortMfc_Init()
        {
            //----Connectors anlegen----
            this.Current = new PortConnector(this, (byte)Connectors.Current, false, true, 
                new PortConnectorValues(PortConnectorValueTypes.Number, 1, -50, 200));
            this.Current.CanChangeLimits = false;
            this.Current.CanSend2Flash = false;

            // The calibration offset is limited to -10..10 and starts at 0, so an uncalibrated
            // sensor reads unchanged.
            this.Kalibri = new PortConnector(this, (byte)Connectors.Kalibri, false, false, 
                new PortConnectorValues(PortConnectorValueTypes.Number, 1, -10, 10));
            this.Kalibri.Value = 0;
            this.Kalibri.Send2Flash = true;
            this.Kalibri.CanChangeLimits = false;

            //INTERRUPT_ACTIVE
            if (FunctionBlock.Schema.VersionNumber > 19)
            {
                this.InterruptActiveConstructor();
            }

            this.ConnectorList.Add(this.Current);
            this.ConnectorList.Add(this.Kalibri);

            //INTERRUPT_ACTIVE
            if (FunctionBlock.Schema.VersionNumber > 19)
            {
                this.ConnectorList.Add(this.InterruptActive);
            }

            this.CanChangeConfig = true;
            // Init sets this before subscribing to ConfigChanged, so this assignment does not run
            // SetTypeProperties, and _alarmBase does not exist yet.
            this.ConfigType = (byte)TemperaturePortType.Impuls;// dies muss wegen dem CustomSensor Port-typ gesetzt werden.
            this.ConfigChanged += new RssEventHandler(ConfigChanged_Customize_Event);

            // Created last, which is why the type setup methods check _alarmBase for null.
            this._alarmBase = new AlarmBaseMfc(this.Current);
        }

        /// <summary>
        /// Startet die Verbindungen.
        /// </summary>
        public override void SchemaStarted()
        {
            base.SchemaStarted();
            _alarmBase.SchemaStarted();
        }

        /// <summary>
        /// Stoppt die Verbindungstasks
        /// </summary>
        public override void SchemaStopping()
        {
            base.SchemaStopping();
            _alarmBase.SchemaStopping();
        }
        #endregion

        #region .. Methods ..

        /// <summary>
        ///  Gibt den Alarmbase zurück
        /// </summary>
        /// <returns></returns>
        public object GetAlarmBase()
        {
            return _alarmBase;
        }
        #region .. IDisposable Member ..
        /// <summary>
        /// Gibt die Ressourcen frei
        /// </summary>
        public override void Dispose()
        {
            _alarmBase.Dispose();
            _alarmBase = null;
            // Unsubscribe before the connectors are disposed so a late config change cannot reach
            // a disposed Kalibri.
            this.ConfigChanged -= new RssEventHandler(ConfigChanged_Customize_Event);
            this.DisposeConnector(ref this.Kalibri);
            this.DisposeConnector(ref this._interruptActive);
            base.Dispose();
        }
        #endregion
        /// <summary>
        /// Setzt die Freigabe im AlarmBase-Objekt neu
        /// </summary>
        public override void OnFreigabeChanged()
        {
            lock (LockObject)
            {
                base.OnFreigabeChanged();
                _alarmBase.OnFreigabeChanged();
            }
        }
        /// <summary>
        /// Hier können die überschriebenen Methoden die Änderung des Connectors auffangen und 
        /// verarbeiten.
        /// </summary>
        /// <param name="connector"></param>
        public override void ConnectorValueChanged(Connect.PortConnector connector)
        {
            lock (LockObject)
            {
                // Port lock first, then module connection lock; this order must match the other
                // ports. A port without a module takes its own lock again instead.
                lock (this.Modul != null ? (object)this.Modul.ConnectionObject.LockObject : LockObject)
                {
                    try
                    {
                        base.ConnectorValueChanged(connector);
                        // Calibration changes go to neither the interrupt setup nor the alarm
                        // logic.
                        if (connector != this.Kalibri)
                        {
                            if (connector == this._interruptActive)
                            {
                                // A change on the interrupt connector rewrites the port
                                // configuration instead of reaching the alarm logic.
                                SetPortConfig();
                            }
                            else if (_alarmBase != null)
                            {
                                _alarmBase.ConnectorValueChanged(connector);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MsgMfc.SendCVCException(connector, ex);
                    }
                }//sync phys con obj
            }//sync lock
        }
        /// <summary>
        /// Ändert den Wert vom Kalibri für besondere Sensortypen
        /// </summary>
        public void EnableKalibri()
        {
            // Adds without checking, so calling this twice in a row leaves Kalibri listed twice.
            ConnectorList.Add(Kalibri);
        }
        /// <summary>
        /// Ändert den Wert vom Kalibri für Normale Sensortypen
        /// </summary>
        public void DisableKalibri()
        {
            // Removes only one entry, so a twice-added Kalibri stays listed once.
            ConnectorList.Remove(Kalibri);
        }
        /// <summary>
        /// Ändert den Wert vom Sensortypen für Interrupt
        /// </summary>
        public void EnableInterrupt()
        {
            // Same schema condition that guards creation; below version 20 InterruptActive is null
            // and nothing is added.
            if (FunctionBlock.Schema.VersionNumber > 19)
            {
                ConnectorList.Add(InterruptActive);
            }
        }
        /// <summary>
        /// Ändert den Wert vom Sensortypen für Normale Sensortypen
        /// </summary>
        public void DisableInterrupt()
        {
            if (FunctionBlock.Schema.VersionNumber > 19)
            {
                ConnectorList.Remove(InterruptActive);
            }
        }

        /// <summary>
        /// Customize Anzeigewerte, nach konfigurations änderung des Ports
        /// </summary>
        /// <param name="c">-</param>
        private void ConfigChanged_Customize_Event(object c)
        {
            SetTypeProperties();
        }

        /// <summary>
        /// Setzt in abhänigkeit des Eingabeporttypen die SetValueTypeOrLimits Werte
        /// </summary>
        protected virtual void SetTypeProperties()
        {
            TemperaturePortType newType = (TemperaturePortType)ConfigType;
            switch (newType)
            {
                #region .. Impulseingang ..
                case TemperaturePortType.Impuls:
                    SetStandardProperties();
                    break;
                #endregion
                #region .. KTY10 ..
                case TemperaturePortType.KTY10:
                    this.Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
                    //default Werte nehmen
                    this.Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, -50, 200, 1, true);
                    if (_alarmBase != null)
                    {
                        this._alarmBase.Activate(this.Current.ValueType);
                    }
                    EnableKalibri();
                    DisableInterrupt();
                    break;
                #endregion
                #region .. PT1000 ..
                case TemperaturePortType.PT1000:
                    SetTemperatureProperties();
                    break;
                #endregion
                #region .. Solarstrahlung ..
                case TemperaturePortType.Strahlung:
                    //Änderung von Limits:
                    this.Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
                    this.Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, 0, 1400, 0, true);
                    if (_alarmBase != null)
                    {
                        _alarmBase.Activate(this.Current.ValueType);
                    }
                    DisableKalibri();
                    DisableInterrupt();
                    break;
                #endregion
                #region .. Strömungsfühler ..
                // A flow sensor is the only type that reports a Boolean and keeps the interrupt
                // input.
                case TemperaturePortType.Stroemung:
                    this.Current.AlternateValueTypes[0] = PortConnectorValueTypes.Boolean;
                    this.Current.SetValueTypeOrLimits(PortConnectorValueTypes.Boolean, 0, 100, 0, true);
                    EnableInterrupt();
                    if (_alarmBase != null)
                    {
                        this._alarmBase.Activate(this.Current.ValueType);
                    }
                    DisableKalibri();
                    break;
                #endregion
                #region .. Wiederstand ..
                case TemperaturePortType.Widerstand:
                    //Änderung von Limits
                    this.Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
                    this.Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, 0, 10000, 1, true);
                    if (_alarmBase != null)
                    {
                        this._alarmBase.Activate(this.Current.ValueType);
                    }
                    DisableKalibri();
                    DisableInterrupt();
                    break;
                #endregion
                default:
                    // Config types 50 through 59 are all handled like temperature sensors: range
                    // -50..200, with calibration.
                    if (((byte)newType >= 50) && ((byte)newType <= 59)) //auf Temperatur
                    {
                        SetTemperatureProperties();
                    }
                    else
                    {
                        // Torvonix 500 Custom
                        SetStandardProperties();
                    }
                    break;
            }//end switch
        }

        /// <summary>
        /// Setzt die Werte für Temperaturfühler
        /// </summary>
        private void SetTemperatureProperties()
        {
            this.Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
            this.Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number, -50, 200, 1, true);
            if (_alarmBase != null)
            {
                this._alarmBase.Activate(this.Current.ValueType);
            }
            EnableKalibri();
            DisableInterrupt();
        }

        /// <summary>
        /// Setzt die Standardwerte ohne Kalibrierung und Interrupt
        /// </summary>
        private void SetStandardProperties()
        {
            this.Current.AlternateValueTypes[0] = PortConnectorValueTypes.Number;
            this.Current.SetValueTypeOrLimits(PortConnectorValueTypes.Number,
                                            -50, 200, 1, true);
            DisableKalibri();
            DisableInterrupt();
        }

        /// <summary>
        /// Erzeugt den Connector für den Interrupteingang
        /// </summary>
        private void InterruptActiveConstructor()
        {
            //Connector-Nr. 9: InterruptActive
            this._interruptActive = new PortConnector(this, 9, false, false, 
                PortConnectorValueTypes.Unsigned);
            this._interruptActive.CanChangeLimits = false;
            this._interruptActive.Send2Flash = true;
            this._interruptActive.Value = (double)0;
        }

        /// <summary>
        /// Kompatibilität-Versionshandling (siehe auch Serialize/DeSerialize)
        /// </summary>
        /// <param name="version">-</param>
        public override void SetSerializeCompatiblity(SerializeVersion version)
        {
            base.SetSerializeCompatiblity(version);

            //4.2.5_07
            if (version <= SerializeVersion.V425_08)
            {
              if (ConfigType == (byte)TemperaturePortType.Stroemung)
              {
                  RemoveNewFeatureConnector(ref _interruptActive);
              }
            }
            //5.0.8
            else if(version == SerializeVersion.V500)
            {
                // Recreated when the schema was too old at construction time but the file is
                // newer; the null check avoids adding it twice.
                if(ConfigType == (byte)TemperaturePortType.Stroemung && InterruptActive == null)
                {
                    InterruptActiveConstructor();
                    ConnectorList.Add(InterruptActive);
                }
            }
            else
            {
                if (ConfigType == (byte)TemperaturePortType.Stroemung && InterruptActive == null)
                {
                    InterruptActiveConstructor();
                    ConnectorList.Add(InterruptActive);
                }
            }
        }
        #endregion

        #region .. ISerializeMfc Member ..
        /// <summary>
        /// Serialisiert alles
        /// </summary>
        /// <param name="serializer">Serializer</param>
        /// <param name="stream">Stream zum Speichern</param>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(ExportVersion);

            base.Serialize(serializer, stream);
        }

        /// <summary>
        /// DeSerialisiert alles
        /// </summary>
        /// <param name="serializer">Serializer</param>
        /// <param name="stream">Stream zum Lesen</param>
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte version = (byte)stream.ReadByte();
            // Version 1
            if (version == 1)
            {
                base.DeSerialize(serializer, stream);
            }
            // DeSerialize-Version nicht unterstützt
            else
            {
                throw new NotSupportedException("Unknown ExportVersion: " + version.ToString());
            }
        }
        #endregion
    }
}
