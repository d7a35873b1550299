using System;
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
    /// Ein Relaisport Administrationsklasse
    /// </summary>
    public class RelaisPortMfc : 	KombiPortBaseMfc,//Basis fuer Kombi-Ports
        IOutputPort,// Der Port ist ein Ausgabeport (hat alarm_base_mgt)
        ISerializeMfc, //Kann serialisiert werden
        IAbsPortConfig, //Hat eine benutzerwählbare Abschaltzeitfunktion im OnOff-Modus
        IManualModeMfc, //Kann Manuell geschaltet werden
        IModbusPortConfig //Hat diverse Einstellmöglichkeiten für Modbus Slave
    {
        #region .. Connectors Enum ..
        /// <summary>
        /// Alle Verbindungspunkte
        /// </summary>
        public enum Connectors : byte
        {
            /// <summary>
            /// (Rssxl) Aktueller Wert/Zustand des Ausgabeports, State oder Wert 0..100%
            /// </summary>
            Current = 1,
            /// <summary>
            /// (Rsi) Freigabe-Eingang
            /// </summary>
            Freigabe = 2,
        }
        #endregion

        #region .. Felder ..
        /// <summary>
        /// Verwaltungsinstanz für Alarm-Basis-Einstellungen
        /// </summary>
        protected AbsBaseMfc _absBase;

        /// <summary>
        /// Die Verwaltung für den Manual Modus
        /// </summary>
        protected ManualModeMfc _manualMode;
        // 1.Modbus Slave Config
        private ModbusPortConfig _modbusConfig = new ModbusPortConfig();

        /// <summary>
        /// Einschaltwert des Ports
        /// </summary>
        protected double _onValue = 100;

        // Serialisierungs-Version, mit der seit Assemble 5.0.0 geschrieben wird.
        private byte _ExportVersion = 2;
        #endregion

        #region .. Properties ..

        /// <summary>
        /// Konfiguration der modularisierten Modbus Slave Einstellungen
        /// </summary>
        public ModbusPortConfig ModbusConfig
        {
            get { return this._modbusConfig; }
        }

        /// <summary>
        /// Einschaltverzoegerung in Sekunden
        /// </summary>
        public uint DelaySEC
        {
            get { return _absBase.DelaySEC; }
            set { _absBase.DelaySEC = value; }
        }
        /// <summary>
        /// Zeit bis zum Abschalten des Ausgangssignales
        /// </summary>
        public uint RuntimeSEC
        {
            get { return _absBase.RuntimeSEC; }
            set { _absBase.RuntimeSEC = value; }
        }

        /// <summary>
        /// Einschaltwert des Ports (nicht änderbar)
        /// </summary>
        public double OnValue
        {
            get { return _onValue; }
            // The setter ignores the assigned value, so the on value stays 100 whatever callers or
            // deserialization try to set.
            set { }
        }

        /// <summary>
        /// Gibt an, ob der Manuell-Modus für diesen Port aktuell zur Verfügung steht
        /// (Also ob überhaupt ein HAND-Anschluss an den Modul-Klemmen vorhanden ist)
        /// </summary>
        public bool ManualModeIsAvailable
        {
            // A missing manual-mode object means no manual mode; every manual-mode member below
            // then reads false and ignores writes.
            get { return (_manualMode != null); }
        }
        /// <summary>
        /// Setzt oder Liest ob der Port im Manual-Modus eingestellt ist
        /// </summary>
        public bool ManualModeIsActive
        {
            get
            {
                if (_manualMode == null) { return false; }
                return _manualMode.IsActive;
            }
            set
            {
                if (_manualMode != null)
                {
                    _manualMode.IsActive = value;
                    // The value is read back from the manual-mode object rather than taken from
                    // the argument, so ConfigType follows what that object actually accepted.
                    if (_manualMode.IsActive)
                    {
                        // Changing ConfigType raises ConfigChanged, which runs
                        // ConfigChanged_Customize_Event2 and may set ConfigType again from the
                        // manual-mode state.
                        ConfigType = (byte)RelaisPortTypes.Manual;
                    }
                    else
                    {
                        ConfigType = (byte)RelaisPortTypes.Standard;
                    }
                }
            }
        }
        /// <summary>
        /// Gibt an ob die Hardware für den Manuell-Modus verfügbar ist
        /// </summary>
        public bool ManualModeIsConnected
        {
            get
            {
                if (_manualMode == null) { return false; }
                return _manualMode.IsConnected;
            }
        }
        /// <summary>
        /// Setzt oder liest den Status des Manuell-Modus
        /// </summary>
        public bool ManualModeStatus
        {
            get
            {
                if (_manualMode == null) { return false; }
                return _manualMode.ManualModeStatus;
            }
            set
            {
                if (_manualMode != null)
                {
                    _manualMode.SetManualModeStatus(value);
                }
            }
        }
        #endregion

        #region .. Construction ..
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="parent">Liegt der Port auf einem Modul (sonst null).</param>
        /// <param name="iMAddress">Beim Ctor auf einem Modul, gibt die lfndNr innerhalb
        /// des Moduls an.</param>
        public RelaisPortMfc(Modules.AnyModulMfc parent, ushort iMAddress)
            : base(parent, iMAddress, PortTypes.EA_RELAIS)
        {
            Init();
        }
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="fb">Liegt der Port auf einem FB (sonst null).</param>
        /// <param name="iFBAddress">Beim Ctor auf einem FB, gibt die lfdne Nr
        /// der Portadr im Baustein an.</param>
        public RelaisPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.EA_RELAIS)
        {
            Init();
        }

        /// <summary>
        /// Shared by both constructors; a port on a function block has no module, so every module
        /// check here must tolerate a null Modul.
        /// </summary>
        private void Init()
        {
            //--------Connectors anlegen--------
            //Current: (Rssl/Rssx) Aktueller Wert/Zustand des Ausgabeports:
            //_ConfigType.....hier angegebene Einheit: [% bzw State]
            this.Current = new PortConnector(this, (byte)Connectors.Current, true, true, 
                new PortConnectorValues(PortConnectorValueTypes.State, 0, 0, 100));
            this.ConnectorList.Add(this.Current);

            //ConfigType/Portbetriebsart:
            this.CanChangeConfig = true;

            //Hinweis: Nur bei Torvonix-Powermodulen kann der Port als "Motor" konfiguriert werden,
            //bei sonstigen Modulen nicht:
            if ((this.Modul != null) && (this.Modul.ModulType == (ushort)Modules.ModulTypes.TorvonixPower))
            {
                // Only TorvonixPower modules lock the combination mode; ports without a module stay
                // changeable.
                this.CanChangeKombiMode = false;
            }
            else
            {
                this.CanChangeKombiMode = true;
            }

            // The schema version check applies even without a module, so any schema above version
            // 24 locks the config type.
            if (((this.Modul != null) &&
                ((this.Modul.HWSerie == Modules.HWSeries.Torvonix2000) ||
                (this.Modul.HWSerie == Modules.HWSeries.MECIO)))
                ||
                (FunctionBlock.Schema.VersionNumber > 24))
            {
                this.CanChangeConfig = false;
            }

            this.CurrentPortMode = KombiPortModes.Clear;
            // 0xFFFF marks that no combined port address is assigned.
            this.CurrentKombiMAddress = 0xFFFF; //keine Kombi-Adresse

            //----ab hier ist alles neu (DeSerialize und Server-Portbase verwenden diese Instanzen)!-----
            this._absBase = new AbsBaseMfc(this);
            this._absBase.Activate();
            this._absBase.StateChanged += new RssEventHandler(ConfigChanged_Customize_Event);
            // Setting the value here happens before any event handlers on Current are wired, so it
            // is not passed on to a source.
            this.Current.Value = 0; //ohne Weitergabe an aktuelle Quelle

            this.GetValueInterval = 0; //sofort verwenden

            // Created after Current so the manual-mode object is bound to the final connector
            // instance.
            this._manualMode = new ManualModeMfc(this.Current);

            //Bei Änderungen des ConfigType (jetzt nach Deserialize abgelegt, da DeSerialize die Optionen erst liest). Da
            //der 2. Konstuktor den DelaySec/RuntimeSEC (wenn OnOff) ohne Event-Aufruf neu setzt fehlt 
            //im FB der ExtraConfiguration-Text
            this.ConfigChanged += new RssEventHandler(ConfigChanged_Customize_Event2);
        }

        /// <summary>
        /// Setzt zusätzlich die Manual_Mode etc.
        /// </summary>
        /// <param name="modul">> Das Modul (darf NIC sein)</param>
        /// <param name="newMAddress">> Die neue Modul-Adresse (kann 0xFFFF=NIC sein)</param>
        public override void SetModul(Modules.AnyModulMfc modul, ushort newMAddress)
        {
            base.SetModul(modul, newMAddress);
            // Repeats the rule from Init because moving the port to another module can change
            // whether the config type may be edited.
            if (((modul != null) &&
                (modul.HWSerie == Modules.HWSeries.Torvonix2000 || modul.HWSerie == Modules.HWSeries.MECIO))
                ||
                (FunctionBlock.Schema.VersionNumber > 24))
            {
                this.CanChangeConfig = false;
            }
            else
            {
                this.CanChangeConfig = true;
            }
        }

        /// <summary>
        /// With manual-mode hardware connected, the manual-mode object decides and ConfigType is
        /// forced to match it; without the hardware, ConfigType decides and the manual-mode object
        /// follows.
        /// </summary>
        private void ConfigChanged_Customize_Event2(object sender)
        {
            bool handled = true;
            if (_manualMode.IsConnected)
            {
                // Leaving handled false sends the flow into the block below, which writes
                // ConfigType from the manual-mode state.
                handled = false; //rausund weiter in bass event
            }
            else
            {
                //else ohne Manual Mode
                switch ((RelaisPortTypes)ConfigType)
                {
                    case RelaisPortTypes.Standard:
                        _manualMode.IsActive = false;
                        break;
                    case RelaisPortTypes.Manual:
                        _manualMode.IsActive = true;
                        break;
                    // Any other ConfigType value leaves the manual-mode state untouched.
                    default:
                        break;
                }
            }
            if (!handled)
            {
                if (_manualMode.IsActive)
                {
                    // Writing ConfigType raises ConfigChanged again; the second pass writes the
                    // same value, so the recursion ends as long as setting an unchanged ConfigType
                    // does not loop.
                    ConfigType = (byte)RelaisPortTypes.Manual;
                }
                else
                {
                    ConfigType = (byte)RelaisPortTypes.Standard;
                }
            }
        }

        /// <summary>
        /// Startet die Verbindungen.
        /// </summary>
        public override void SchemaStarted()
        {
            base.SchemaStarted();
            _absBase.SchemaStarted();
        }

        /// <summary>
        /// Stoppt die Verbindungstasks
        /// </summary>
        public override void SchemaStopping()
        {
            base.SchemaStopping();
            _absBase.SchemaStopping();
        }

        private void ConfigChanged_Customize_Event(object sender)
        {
            // Any AbsBase state change is forwarded with the fixed on value of 100.
            AbsBase_StateChanged(_absBase, (DoubleN)OnValue);
        }
        #endregion

        #region .. Methods ..
        /// <summary>
        /// State zurücksetzen auf Kl 30
        /// </summary>
        public override void ResetPort()
        {
            base.ResetPort();
            // Only a port that is not already at its minimum is reset, so an idle port raises no
            // value change or off notification.
            if (Current.Value != Current.Min)
            {
                Current.Value = Current.Min;
                SetPortValue();
                // true tells the switch-off timer the output is now off.
                _absBase.OnOffChanged(true);
            }
        }

        /// <summary>
        /// Setzt die Freigabe der PortBase und gibt diese ggf. an den Modul und 
        /// alle Unterobjekte weiter. Die PortBase selbst ist nur umschaltbar
        /// wenn sie auch Unterobjekte (Vergleich, Flankenerkennung) besitzt.
        /// </summary>
        public override void OnFreigabeChanged()
        {
            // Both locks guard the enable state so AbsBase sees the same enable value the base
            // class just computed.
            lock (LockObject)
            {
                base.OnFreigabeChanged();
                _absBase.FreigabeAbs = FreigabeEuI;
            }
        }

        /// <summary>
        /// Switching this relay on forces the coupled port to its minimum, so both ports are never
        /// on at the same time.
        /// </summary>
        private void CurrentValueChanged(object sender)
        {
            if ((KombiPort != null) && (Current.Value != Current.Min))
            {
                //ggf. KombiPort aushebeln
                if (KombiPort.Current.Value != KombiPort.Current.Min)
                {
                    KombiPort.Current.Value = KombiPort.Current.Min;
                }
            }

            SetPortValue();
            // A missing value counts as off, just like the minimum.
            _absBase.OnOffChanged((!Current.Value.HasValue) || (Current.Value == Current.Min));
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
                // Takes the port lock first and then the module connection lock; other ports use
                // the same order, and reversing it risks a deadlock. A port without a module
                // takes its own lock again instead.
                lock (this.Modul != null ? (object)this.Modul.ConnectionObject.LockObject : LockObject)
                {
                    try
                    {
                        base.ConnectorValueChanged(connector);
                        if (connector == Current)
                        {
                            CurrentValueChanged(connector);
                        }
                        else
                        {
                            #region .. Freigabe ..
                            //zum ManualModeConnected => Manual Mode nur deaktiveren wenn dieser connected ist
                            _manualMode.ConnectorValueChanged(connector);
                            #endregion
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are reported per connector instead of propagating out of the
                        // event chain.
                        MsgMfc.SendCVCException(connector, ex);
                    }
                }//sync phys con obj
            }//sync lock
        }

        /// <summary>
        /// Gibt die Ressourcen frei
        /// </summary>
        public override void Dispose()
        {
            // Unsubscribes before disposing so no handler runs against a released _absBase.
            // Removing a new delegate works because delegates compare equal by target and method.
            ConfigChanged -= new RssEventHandler(ConfigChanged_Customize_Event2);
            _absBase.StateChanged -= new RssEventHandler(ConfigChanged_Customize_Event);
            _absBase.Dispose();
            _absBase = null;
            _manualMode.Dispose();
            base.Dispose();
        }
        #endregion

        #region .. ISerializeMfc Members ..

        /// <summary>
        /// Loest ggf. die Kompatibilität aus dem Schemaconfigfile aus.
        /// </summary>
        /// <param name="version">-</param>
        public override void SetSerializeCompatiblity(SerializeVersion version)
        {
            base.SetSerializeCompatiblity(version);
        }

        /// <summary>
        /// Serialisieren incl. modularem Modbus Config
        /// </summary>
        /// <param name="serializer">exe</param>
        /// <param name="stream">exe</param>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // The version byte goes first so DeSerialize can choose the layout before reading
            // anything else.
            stream.WriteByte(this._ExportVersion);
            base.Serialize(serializer, stream);
            _absBase.Serialize(serializer, stream);
        }
        /// <summary>
        /// DeSerialize incl. modularem Modbus Config
        /// </summary>
        /// <param name="serializer">exe</param>
        /// <param name="stream">exe</param>
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte version = (byte)stream.ReadByte();
            switch (version)
            {
                case 1:
                    // Version 1 streams carry no AbsBase block, so the AbsBase keeps the defaults
                    // set in Init.
                    base.DeSerialize(serializer, stream);
                    break;
                case 2:
                    base.DeSerialize(serializer, stream);
                    _absBase.DeSerialize(serializer, stream);
                    break;
                default:
                    // Also hit at end of stream, where ReadByte returns -1 and the cast makes it
                    // 255.
                    throw new NotSupportedException("Unknown ExportVersion: " + version.ToString());
            }

            // Reset after loading because the base deserialization may overwrite the interval.
            GetValueInterval = 0; //sofort verwenden
        }
        #endregion
    }
}
