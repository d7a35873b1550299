/*
 * Wraps one RS485 connection object and turns the module and port operations of IComPortMfc into
 * calls on ModulIO and PortIO, passing that connection on every call. Connect or CanConnect reads
 * the port name and baud rate from a CommunicationInterface and opens the connection through
 * OpenTorvonixRS485; ReConnect and Disconnect work from the stored name. Port configuration is
 * written and read as numeric mode codes: GetPortConfig decodes the same codes that SetPortConfig
 * sends, so SetPortConfig can skip a write when the module already holds the wanted type.
 * GetPortValue passes readings through two SetResult helpers, which turn sentinel values, range
 * violations and communication errors into null reasons on the connectors. State kept across calls
 * includes the first open-error time, one read-cycle counter per CPU-PID address and a flag, set
 * after a successful port configuration, that SetPortValue checks.
 */
using System;
using AssemblyCommunication = Lorralor.Assemble.Model.Communication.Interfaces;
using AssemblyCompatibility = Lorralor.Assemble.Model.Compatibility;
using AssemblyConfiguration = Lorralor.Assemble.Model.Common;
using AssemblyConnect = Lorralor.Assemble.Model.Connect;
using AssemblyModules = Lorralor.Assemble.Model.Modules;
using AssemblyPorts = Lorralor.Assemble.Model.Ports;

namespace Lorralor.Assemble.Model.Communication.Torvonix
{
    /// <summary>
    /// Verwaltet den seriellen COM-Port eines PCs.
    /// <para>- Ausführen von Befehlen am COM-Port.</para>
    /// </summary>
    public class TorvonixRS485ComPort : IComPortMfc
    {
        #region Attributes (8) 

        /// <summary>
        /// Copied into the connection object by the constructor and by the Trace setter, so the two
        /// match after either runs. The Trace property, which reads this field, also decides
        /// whether SetPortConfig and GetPortMode send trace messages.
        /// </summary>
        private bool _trace = false;
        /// <summary>
        /// Set by Connect when the configured port name is not empty. ReConnect opens nothing while
        /// it is false and returns ComPortMissing. It is protected, so a subclass can read or reset
        /// it.
        /// </summary>
        protected bool _comPortFound = false;
        /// <summary>
        /// The single connection passed to every ModulIO and PortIO call. It is assigned only in
        /// the constructor. Most members use it without a null check, and the constructor itself
        /// sets its Trace, so the constructor argument must not be null.
        /// </summary>
        private IConnectRS485 _rs485Instance;
        /// <summary>
        /// Settings last given to Connect(CommunicationInterface) or the ConnectInfo setter. The
        /// parameterless Connect passes this value back in, so it only works after settings have
        /// been stored once.
        /// </summary>
        private AssemblyCommunication.CommunicationInterface oConnectInfo;
        /// <summary>
        /// Wird nach erfolgreicher Port-Konfiguration gesetzt.
        /// </summary>
        private bool _bClearSchaltzeitEnabled;
        /// <summary>
        /// Lesezyklus der CPU-PID an Adresse 6.
        /// </summary>
        private int _pid1ReadCycle;
        /// <summary>
        /// Lesezyklus der CPU-PID an Adresse 7.
        /// </summary>
        private int _pid2ReadCycle;
        /// <summary>
        /// DateTime.MaxValue means no open failure is pending. OpenTorvonixRS485 records the
        /// current time only on the first failure in a row and restores MaxValue after a successful
        /// Open, so a caller can measure how long opening has been failing.
        /// </summary>
        private System.DateTime _firstOpenError = System.DateTime.MaxValue;
        #endregion Attributes 
		 
        #region Constructors (1) 

        /// <summary>
        /// Konstruktor: COM-Port initialisieren.
        /// </summary>
        /// <param name="rs485Instance"> </param>
        public TorvonixRS485ComPort(IConnectRS485 rs485Instance)
        {
            // Repeats the field initializers, so a new instance counts as having no port and no
            // name until Connect supplies one.
            this._comPortFound = false;
            this._comPortName = string.Empty;
            // The instance is kept for the whole lifetime of this object. Dispose releases it, and
            // OpenTorvonixRS485 reuses it after SetSerial.
            this._rs485Instance = rs485Instance;
            // Sends the initial trace setting, false, to the connection so it matches this object
            // before any Trace assignment.
            this._rs485Instance.Trace = this._trace;
        }

        #endregion Constructors 

        #region Properties (6) 
        /// <summary>
        /// Static backing value shared by all instances of this class. Changing only this field
        /// would leave the timeouts of PortIO and ModulIO unchanged, so all changes go through the
        /// NormalTimeout property.
        /// </summary>
        private static int _normalTimeout = 200;
        /// <summary>
        /// Allgemeiner Timeout vor einem Befehl, wenn grosse Datenmengen übertragen werden sollen sollte der Wert höher sein.
        /// <para>- 200: Normale Datenmengen, normal.</para>
        /// <para>- ggf. 500: Grosse Datenmengen.</para>
        /// <para>- ggf. 20: Wenn es schnell gehen soll.</para>
        /// <para>- Gilt für alle RS485-Schnittstellen.</para>
        /// </summary>
        public static int NormalTimeout
        {
            get
            {
                return TorvonixRS485ComPort._normalTimeout;
            }
            set
            {
                // Stores the value and then copies it into the static timeouts of PortIO and
                // ModulIO, so the three stay equal. The getter returns only this class's copy and
                // does not read the value back from those classes.
                TorvonixRS485ComPort._normalTimeout = value;
                PortIO.NormalTimeout = TorvonixRS485ComPort._normalTimeout;
                ModulIO.NormalTimeout = TorvonixRS485ComPort._normalTimeout;
            }
        }

        /// <summary>
        /// COM-Port-Name im System.
        /// <para>-z.B. COM1 und unter Linux /dev/ttymxc3 (Apf-Live)</para>
        /// </summary>
        protected string _comPortName = string.Empty;

        /// <summary>
        /// COM-Port Baud. <para>- Standard: 9600 Baud</para>
        /// </summary>
        protected int _baudRate = 9600;

        /// <summary>
        /// Auf Anfrage true liefern um Log-Einträge zu schreiben.
        /// </summary>
        public bool Trace
        {
            get
            {
                return this._trace;
            }

            set
            {
                // The value is forwarded only when a connection exists, so the connection's
                // logging follows this object's setting from that point on.
                this._trace = value;
                if (this._rs485Instance != null)
                {
                    this._rs485Instance.Trace = value;
                }
            }
        }

        /// <summary>
        /// Bietet den Zugriff auf die zugehörige Instanz Derjenige, der einen Port verwendet,
        /// holt sich bitte die die Instanz, ruft open() und close() auf, wenn fertig.
        /// </summary>
        public IConnectRS485 Rs485Instance
        {
            get
            {
                // Returns the same object that this class opens, closes and disposes. If a caller
                // closes it directly, that changes what IsOpen reports to InitializeModul,
                // Disconnect and OpenTorvonixRS485.
                return this._rs485Instance;
            }
        }

        /// <summary>
        /// Ruft das Objekt zur Kommunikationsmethode ab.
        /// </summary>
        public AssemblyCommunication.CommunicationInterface ConnectInfo
        {
            get
            {
                return this.oConnectInfo;
            }

            set
            {
                // Only stores the settings. Nothing is opened until Connect or CanConnect runs.
                this.oConnectInfo = value;
            }
        }

        /// <summary>
        /// Zeitpunkt des ersten Fehlers beim Öffnen der Schnittstelle.
        /// </summary>
        public DateTime FirstOpenError
        {
            get
            {
                return this._firstOpenError;
            }
        }

        /// <summary>
        /// Letzter erfolgreicher Kontakt.
        /// </summary>
        public DateTime LastSuccessFullCommand
        {
            get
            {
                // Without a connection the getter returns DateTime.MaxValue, the same "no value"
                // sentinel that FirstOpenError uses.
                if (this._rs485Instance != null)
                {
                    return this._rs485Instance.LastSuccessFullCommand;
                }
                else
                {
                    return DateTime.MaxValue;
                }
            }
        }

        #endregion Properties 

        #region Methods (30) 
		 
        #region methods for IComPortMfc (24)

        /// <summary>
        /// Öffnet die RS485-Instanz mit der zuletzt verwendeten Baudrate.
        /// </summary>
        /// <param name="comPortName"> COM-Schnittstelle. </param>
        /// <returns> </returns>
        private AssemblyConfiguration.ResultInfo OpenTorvonixRS485(string comPortName)
        {
            // Uses the baud rate stored by the last Connect, or 9600 if Connect never ran.
            // ReConnect uses this overload, so a reconnect keeps the earlier rate.
            return this.OpenTorvonixRS485(comPortName, this._baudRate);
        }

        /// <summary>
        /// Methode um die RS485-Instanz zu oeffnen.
        /// </summary>
        /// <param name="comPortName"> COM-Schnittstelle. </param>
        /// <param name="baudRate"> Baudrate. </param>
        /// <returns> </returns>
        private AssemblyConfiguration.ResultInfo OpenTorvonixRS485(string comPortName, int baudRate)
        {
            
            // Starts as OK and collects informational results such as the disconnect and connect
            // messages. Only the failure paths below replace it with a new error result.
            AssemblyConfiguration.ResultInfo resultOpen = AssemblyConfiguration.ResultInfo.OK;
            try
            {
                // hasSerial means SetSerial must be called, and portstateOpen means Open must be
                // called. setSerialResult stays true when SetSerial is not called, so reusing an
                // already configured port counts as success.
                bool hasSerial = false;
                bool portstateOpen = false;
                bool setSerialResult = true;

                // Three cases: no serial port configured yet, a port configured under another
                // name, or the requested port already configured. Example: the connection is set
                // up for COM1 and COM2 is asked for; the connection is closed, disposed and then
                // set up again for COM2 at the given baud rate.
                if (!this._rs485Instance.HasSerial)
                {
                    hasSerial = true;
                }
                else if (this._rs485Instance.PortName != comPortName)
                {
                    // Disconnect runs before Dispose so that the close is reported as
                    // ComPortDisconnected. Its result is merged into resultOpen rather than
                    // replacing it.
                    resultOpen = AssemblyConfiguration.ResultInfo.Add(resultOpen, this.Disconnect());
                    this.Dispose();
                    hasSerial = true;
                }
                else
                {
                    // The requested port is already configured, so the connection is only reopened
                    // if it is closed. SetSerial is not called on this path, so the baudRate
                    // argument has no effect here.
                    portstateOpen = !this._rs485Instance.IsOpen;
                }

                if (hasSerial)
                {
                    setSerialResult = this._rs485Instance.SetSerial(comPortName, baudRate);

                    // Read after SetSerial, so the decision to open reflects the state of the
                    // newly configured connection.
                    portstateOpen = !this._rs485Instance.IsOpen;
                    // The connected message is added whenever SetSerial was called, even before
                    // Open runs. If SetSerial returned false, the CantConnect result below
                    // replaces the whole collected result.
                    resultOpen = AssemblyConfiguration.ResultInfo.Add(resultOpen, new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.ComPortConnected, new string[] { this._rs485Instance.PortName }, true));
                }

                if (portstateOpen)
                {
                    // If Open throws, control moves to the catch and the recorded error time is
                    // kept. Reaching the reset below means the port opened.
                    this._rs485Instance.Open();
                    this._firstOpenError = System.DateTime.MaxValue; //Reset fehler bei Fehler beim Öffnen
                }

                // A failed SetSerial is still reported only after the Open attempt. The failure
                // sets the LED red and returns CantConnect with the port name the connection
                // reports.
                if (setSerialResult)
                {
                    return resultOpen;
                }

                AssemblyCompatibility.LED.SetState(AssemblyCompatibility.LEDState.Red);
                return new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.CantConnect, new string[] { this._rs485Instance.PortName }, true);
            }
            catch (System.Exception e)
            {
                // Only the first failure in a row records a time. Later failures keep it until a
                // successful Open sets it back to MaxValue.
                if (this._firstOpenError == System.DateTime.MaxValue)
                {
                    this._firstOpenError = System.DateTime.Now;
                }
                // Exceptions do not leave this method. They are logged with the requested port
                // name and returned as CantConnect, and the LED is set red.
                AssemblyCompatibility.LogMfc.Debug("OpenComPort: " + comPortName + ": " + e.Message);
                resultOpen = new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.CantConnect, new string[] { this._rs485Instance.PortName }, true);
                AssemblyCompatibility.LED.SetState(AssemblyCompatibility.LEDState.Red);
            }

            return resultOpen;
        }

        /// <summary>
        /// Fragt den Typ eines Moduls ab.
        /// </summary>
        /// <param name="address"> Modul-Adresse. </param>
        /// <param name="timeout"> Timeout der Abfrage. </param>
        /// <param name="modulType"> Modultyp. </param>
        /// <returns> Informationen über den Erfolg der Abfrage. </returns>
        private AssemblyConfiguration.ResultInfo AskTypeTorvonixRS485(ulong address, int timeout, out int modulType)
        {
            // The argument order differs from this method's own parameters: ModulIO.AskType takes
            // the out value before the timeout.
            return ModulIO.AskType(this._rs485Instance, address, out modulType, timeout);
        }

        /// <summary>
        /// Ruft die Firmwarenversion vom Modul ab.
        /// <para>- COM-Port muss vorher mit OpenComPort geöffnet werden.</para>
        /// </summary>
        /// <param name="address"> Modul-Adresse. </param>
        /// <param name="firmware"> Firmware Version. </param>
        /// <param name="fullFirmware"> Full Firmware Version. </param>
        /// <returns> Informationen über den Erfolg der Abfrage. </returns>
        private AssemblyConfiguration.ResultInfo AskFirmwareTorvonixRS485(ulong address, out string firmware, out string fullFirmware)
        {
            // Reads NormalTimeout when it is called, so a changed static timeout applies at once.
            // GetModulType uses the overload below with its own timeout instead.
            return ModulIO.AskFirmware(this._rs485Instance, address, out firmware, out fullFirmware, TorvonixRS485ComPort.NormalTimeout);
        }

        /// <summary>
        /// Ruft die Firmwarenversion vom Modul ab.
        /// <para>- COM-Port muss vorher mit OpenComPort geöffnet werden.</para>
        /// </summary>
        /// <param name="address"> Modul-Adresse. </param>
        /// <param name="firmware"> Firmware Version. </param>
        /// <param name="fullFirmware"> Full Firmware Version. </param>
        /// <param name="timeout"> Timeout der Abfrage. </param>
        /// <returns> Informationen über den Erfolg der Abfrage. </returns>
        private AssemblyConfiguration.ResultInfo AskFirmwareTorvonixRS485(ulong address, out string firmware, out string fullFirmware, int timeout)
        {
            return ModulIO.AskFirmware(this._rs485Instance, address, out firmware, out fullFirmware, timeout);
        }
        
        /// <summary>
        /// Such nach der ersten Adresse am RS485-Port.
        /// </summary>
        /// <param name="address"> Gefundene Adresse. </param>
        /// <param name="modulType"> Gefundener Modultyp. </param>
        /// <param name="timeout"> Timeout der Suche. </param>
        /// <returns> </returns>
        private AssemblyConfiguration.ResultInfo SearchModulTorvonixRS485(out ulong address, out int modulType, int timeout)
        {
            // Searches the bus without a known address. GetFirstModulType then asks for the
            // firmware at the address found here.
            return ModulIO.SearchModul(this._rs485Instance, out address, out modulType, timeout);
        }

        /// <summary>
        /// Verbindet mit der COM-Schnittstelle und prüft ob ein Modul angeschlossen ist.
        /// </summary>
        /// <returns> true bei Erfolg. </returns>
        public AssemblyConfiguration.ResultInfo Connect()
        {
            // Reuses the stored settings. If none were ever stored, the overload below gets null,
            // fails inside its try on the first setting lookup, and the catch turns that into an
            // error result.
            return this.Connect(this.ConnectInfo);
        }

        /// <summary>
        /// Verbindet die Instanz der RS485 für die Buskommunikation
        /// </summary>
        /// <param name="oConnectInfo"> Verbindungsinfo für Kommunikationsmethode. </param>
        /// <returns> </returns>
        public AssemblyConfiguration.ResultInfo Connect(AssemblyCommunication.CommunicationInterface oConnectInfo)
        {
            // Stored before any setting is read, so a later parameterless Connect sees these
            // settings even if this attempt fails.
            this.oConnectInfo = oConnectInfo;
            AssemblyConfiguration.ResultInfo result = null;
            try
            {
                string comPortName = oConnectInfo.GetStringSetting(AssemblyCommunication.InterfaceSettingIndex.COM);
                // The baud rate defaults to 9600 and is replaced only when the settings contain
                // key 3. GetIntSetting gets int.MinValue as its fallback value.
                int iBaudrate = 9600;
                if (oConnectInfo.Settings.ContainsKey((byte)3))
                {
                    iBaudrate = oConnectInfo.GetIntSetting(AssemblyCommunication.InterfaceSettingIndex.BaudRate, int.MinValue);
                }
                // Both values are saved before the name is checked, so ReConnect, the no-argument
                // OpenTorvonixRS485 and the error texts use what this call read.
                this._comPortName = comPortName;
                this._baudRate = iBaudrate;

                // An empty or null name leaves _comPortFound false and result null. That case
                // falls through to the ComPortMissing result below without touching the
                // connection.
                if (AssemblyConfiguration.StringExt.IsNullOrEmpty(this._comPortName))
                {
                    this._comPortFound = false;
                }
                else
                {
                    //Port gefunden, finde Modul + Firmware über Port:
                    this._comPortFound = true;
                }
                if (this._comPortFound)
                {
                    // CanConnect reads the port name and baud rate again and opens the port. Its
                    // result becomes this method's result.
                    result = this.CanConnect(oConnectInfo);
                }
            }
            catch (Exception exc)
            {
                // Exceptions from reading the settings or opening the port are wrapped with the
                // port name instead of being passed to the caller.
                result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(exc, new string[] { "TorvonixRS485ComPort.Connect (ComPortName " + this._comPortName }));
            }

            // Still null only when no port name was configured and no exception was caught, so the
            // missing port is reported explicitly.
            if (result == null)
            {
                result = new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.ComPortMissing, new string[] { "COM" }, true);
            }

            return result;
        }

        /// <summary>
        /// Verbindet erneut mit der COM-Schnittstelle.
        /// </summary>
        /// <returns> Informationen über den Erfolg der Verbindung. </returns>
        public AssemblyConfiguration.ResultInfo ReConnect()
        {
            AssemblyConfiguration.ResultInfo result = null;
            try
            {
                // Only a port found by an earlier Connect is reopened. Otherwise ComPortMissing is
                // returned with the stored name, which may be empty.
                if (this._comPortFound)
                {
                    AssemblyCompatibility.LogMfc.Debug("ReConnect: " + this._comPortName);
                    // The stored name is checked as a file path before opening. If no such file
                    // exists, an error result built from a NullReferenceException is returned and
                    // the connection is left as it is.
                    if (!System.IO.File.Exists(this._comPortName))
                    {
                        AssemblyCompatibility.LogMfc.Debug("ReConnect: File not exist!:" + this._comPortName);
                        result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(new System.NullReferenceException(), new string[] { "TorvonixRS485ComPort.ReConnect (ComPortName " + this._comPortName }));
                        return result;
                    }

                    // Opens with the stored baud rate. If the connection is still set up for this
                    // name, it is reopened only if it is closed.
                    result = this.OpenTorvonixRS485(this._comPortName);
                }
                else
                {
                    return new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.ComPortMissing, new string[] { this._comPortName }, true);
                }
            }
            catch (Exception exc)
            {
                result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(exc, new string[] { "TorvonixRS485ComPort.ReConnect (ComPortName " + this._comPortName }));
            }

            return result;
        }

        /// <summary>
        /// Schliesst den COM-Port.
        /// </summary>
        public AssemblyConfiguration.ResultInfo Disconnect()
        {
            AssemblyConfiguration.ResultInfo result = AssemblyConfiguration.ResultInfo.OK;
            try
            {
                // Closing is skipped for a connection that is already closed, so the result stays
                // OK and carries no disconnect message.
                if (this._rs485Instance.IsOpen)
                {
                    this._rs485Instance.Close();
                    result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.ComPortDisconnected, new string[] { this._rs485Instance.PortName }));
                }
            }
            catch (Exception exc)
            {
                result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(exc, new string[] { "TorvonixRS485ComPort.Disconnect (ComPortName " + this._comPortName }));
            }

            return result;
        }

        /// <summary>
        /// Gibt Ressourcen frei.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Exceptions are logged with the port name and swallowed. This lets
                // OpenTorvonixRS485 call Dispose while switching ports and still go on to set up
                // the new port.
                this._rs485Instance.Dispose();
            }
            catch (Exception e)
            {
                AssemblyCompatibility.LogMfc.Debug("COMportmanager: Dispose: " + this._comPortName + ": " + e.Message);
            }
        }

        /// <summary>
        /// Configuration for connectionType
        /// </summary>
        /// <param name="schema"> </param>
        /// <returns> </returns>
        public AssemblyConfiguration.ResultInfo Initialize(AssemblyConnect.SchemaMfc schema)
        {
            // Ignores the schema and always returns OK. The try/catch cannot change the outcome.
            try
            {
                return AssemblyConfiguration.ResultInfo.OK;
            }
            catch (System.Exception)
            {
                return AssemblyConfiguration.ResultInfo.OK;
            }
        }

        /// <summary>
        /// Änderung der Modul-Adresse.
        /// </summary>
        /// <param name="iOldAddress"> Alte Adresse. </param>
        /// <param name="iNewAddress"> Neue Adresse. </param>
        public AssemblyConfiguration.ResultInfo ChangeAddress(ulong iOldAddress, ulong iNewAddress)
        {
            AssemblyConfiguration.ResultInfo result = AssemblyConfiguration.ResultInfo.OK;
            try
            {
                result = ModulIO.ChangeAddress(this._rs485Instance, iOldAddress, iNewAddress);
            }
            catch (Exception exc)
            {
                result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(exc, new string[] { "TorvonixRS485ComPort.ChangeAddress (ComPortName " + this._comPortName }));
            }

            return result;
        }

        /// <summary>
        /// Setzt ein im Busbetrieb befindliches Modul neu.
        /// </summary>
        /// <param name="iAddress"> Ziel-Modul-Adresse. </param>
        public AssemblyConfiguration.ResultInfo ResetModul(ulong iAddress)
        {
            AssemblyConfiguration.ResultInfo result = AssemblyConfiguration.ResultInfo.OK;
            try
            {
                result = ModulIO.ResetModul(this._rs485Instance, iAddress);
            }
            catch (Exception exc)
            {
                result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(exc, new string[] { "TorvonixRS485ComPort.ResetModul (ComPortName " + this._comPortName }));
            }

            return result;
        }

        /// <summary>
        /// Initialisiert Modul.
        /// </summary>
        /// <param name="modul"> Initialisierungsdaten. </param>
        public AssemblyConfiguration.ResultInfo InitializeModul(AssemblyModules.AnyModulMfc modul)
        {
            // Stays OK unless an exception is thrown. The outcome of each step is reported to the
            // module through MsgMfc messages, not through this result.
            AssemblyConfiguration.ResultInfo result = AssemblyConfiguration.ResultInfo.OK;
            try
            {
                //Alle Ports beim Starten initialisieren
                for (int i = 0; i < modul.PortListMfc.Count; i++)
                {
                    // The cast requires every entry in PortListMfc to be a BasicPortBaseMfc or
                    // null. The null-conditional call skips null entries, and a wrong type throws
                    // into the catch.
                    AssemblyPorts.BasicPortBaseMfc port = (AssemblyPorts.BasicPortBaseMfc)modul.PortListMfc.Values[i];
                    port?.GetFixedModulAddress();
                }

                // Module type 11: both PIDs are stopped, and each stop needs an open connection.
                // "0" is reported for PID1 and "1" for PID2. A closed connection or a MustStop
                // result from StopPid produces InitializePortError, marked as an error.
                if (modul.ModulType == 11)
                {
                    if (this.Rs485Instance.IsOpen && !ModulIO.StopPid(this._rs485Instance, modul.Address, ModulIO.PidID.PID1, false).MustStop)
                    {
                        MsgMfc.SendMessage(modul, AssemblyConfiguration.SystemMessageId.InitializePort, new string[] { "0" });
                    }
                    else
                    {
                        MsgMfc.SendMessage(modul, AssemblyConfiguration.SystemMessageId.InitializePortError, new string[] { "0" }, true);
                    }
                    if (this.Rs485Instance.IsOpen && !ModulIO.StopPid(this._rs485Instance, modul.Address, ModulIO.PidID.PID2, false).MustStop)
                    {
                        MsgMfc.SendMessage(modul, AssemblyConfiguration.SystemMessageId.InitializePort, new string[] { "1" });
                    }
                    else
                    {
                        MsgMfc.SendMessage(modul, AssemblyConfiguration.SystemMessageId.InitializePortError, new string[] { "1" }, true);
                    }
                }
                else if (modul.ModulType == 71 || modul.ModulType == 72 || modul.ModulType == 16 || modul.ModulType == 17 || (modul.ModulType == 12 && modul.FirmwareID > 7))
                {
                    // Needs both an open connection and a Frequence entry in the module settings.
                    // If either is missing, an error message is sent without contacting the
                    // module.
                    if (this.Rs485Instance.IsOpen && modul.Settings.ContainsKey(AssemblyModules.CustomSettingsType.Frequence))
                    {
                        // Convert.ToInt32 throws on a value it cannot convert. The catch then
                        // records the exception in the returned result, and no frequency message
                        // is sent.
                        int iFreq = System.Convert.ToInt32(modul.Settings[AssemblyModules.CustomSettingsType.Frequence]);
                        if (!ModulIO.SetFrequence(this._rs485Instance, modul.Address, iFreq, false).MustStop)
                        {
                            MsgMfc.SendMessage(modul, AssemblyConfiguration.SystemMessageId.InitializePort, new string[] { "Frequence" });
                        }
                        else
                        {
                            MsgMfc.SendMessage(modul, AssemblyConfiguration.SystemMessageId.InitializePortError, new string[] { "Frequence" }, true);
                        }
                    }
                    else
                    {
                        MsgMfc.SendMessage(modul, AssemblyConfiguration.SystemMessageId.InitializePortError, new string[] { "Frequence" }, true);
                    }
                }
             }
            catch (Exception exc)
            {
                result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(exc, new string[] { "TorvonixRS485ComPort.InitializeModul (ComPortName " + this._comPortName }));
            }
            return result;
        }

        public AssemblyConfiguration.ResultInfo UnInitializeModul(AssemblyModules.AnyModulMfc modul)
        {
            // Nothing is undone on the module. The result is always OK.
            return AssemblyConfiguration.ResultInfo.OK;
        }

        /// <summary>
        /// Prüft, ob die COM-Schnittstelle des PC`s direkt verwendet werden kann und öffnet sie.
        /// </summary>
        /// <param name="oConnectInfo"> Verbindungsinfo für Kommunikationsmethode. </param>
        /// <returns> </returns>
        public AssemblyConfiguration.ResultInfo CanConnect(AssemblyCommunication.CommunicationInterface oConnectInfo)
        {
            AssemblyConfiguration.ResultInfo result = AssemblyConfiguration.ResultInfo.OK;
            try
            {
                // A null settings object is answered with CantConnect instead of an exception.
                if (oConnectInfo != null)
                {
                    string comPortName = oConnectInfo.GetStringSetting(AssemblyCommunication.InterfaceSettingIndex.COM);
                    int iBaudrate = 9600;
                    if (oConnectInfo.Settings.ContainsKey((byte)3))
                    {
                        iBaudrate = oConnectInfo.GetIntSetting(AssemblyCommunication.InterfaceSettingIndex.BaudRate, int.MinValue);
                    }
                    // The port is opened here. Connect itself only checks whether a port name
                    // exists before calling this method.
                    result = this.OpenTorvonixRS485(comPortName, iBaudrate);
                }
                else
                {
                    result = new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.CantConnect, new string[] { "COM" }, true);
                }
            }
            catch (Exception exc)
            {
                result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(exc, new string[] { "TorvonixRS485ComPort.CanConnect: " + oConnectInfo.DetailName }));
            }

            return result;
        }

        /// <summary>
        /// Ruft Typ und Firmware eines Moduls ab.
        /// </summary>
        /// <returns> </returns>
        public AssemblyConfiguration.ResultInfo GetModulType(int timeout, ulong iModulAddress, out int iTorvonixType, out string strFirmware, out string strFullFirmware)
        {
            // The outputs are set first, so callers get 0 and empty strings when the type query
            // fails or throws.
            iTorvonixType = 0;
            strFirmware = string.Empty;
            strFullFirmware = string.Empty;
            AssemblyConfiguration.ResultInfo result = null;

            try
            {
                result = this.AskTypeTorvonixRS485(iModulAddress, timeout, out iTorvonixType);
                // The firmware is queried only when the type result allows continuing, using the
                // same timeout. Both results are merged into the return value.
                if (result.CanContinue)
                {
                    result = AssemblyConfiguration.ResultInfo.Add(result, this.AskFirmwareTorvonixRS485(iModulAddress, out strFirmware, out strFullFirmware, timeout)); //auf Funktioniert prüfen
                }
            }
            catch (Exception exc)
            {
                result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(exc, new string[] { "TorvonixRS485ComPort.GetModulType (ComPortName " + this._comPortName }));
            }

            return result;
        }

        /// <summary>
        /// Sucht ein Modul und holt Typ und Firmware zurück.
        /// </summary>
        /// <returns> </returns>
        public AssemblyConfiguration.ResultInfo GetFirstModulType(int timeout, out ulong address, out int iTorvonixType, out string strFirmware, out string strFullFirmware)
        {
            // Defaults are set before the search, so a timeout or other exception still leaves
            // address 0 and empty firmware strings for the caller.
            address = 0;
            iTorvonixType = 0;
            strFirmware = string.Empty;
            strFullFirmware = string.Empty;
            AssemblyConfiguration.ResultInfo result = null;

            try
            {
                result = this.SearchModulTorvonixRS485(out address, out iTorvonixType, timeout);
                if (result.CanContinue)
                {
                    result = AssemblyConfiguration.ResultInfo.Add(result, this.AskFirmwareTorvonixRS485(address, out strFirmware, out strFullFirmware, timeout)); //auf Funktioniert prüfen
                }
            }
            catch (System.TimeoutException)
            {
                // A TimeoutException is reported as ComPortTimeout with the timeout in
                // milliseconds, for example "500 [ms]" for a timeout of 500, plus "Search". Other
                // exceptions are wrapped with "Search" only.
                result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.ComPortTimeout, new string[] { timeout.ToString() + " [ms]", "Search" }));
            }
            catch (Exception exc)
            {
                result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(exc, new string[] { "Search" }));
            }
            return result;

        }

        /// <summary>
        /// Setzt ggf. den Port-Modus.
        /// </summary>
        /// <param name="port">Der zu verwaltende Port.</param>
        public AssemblyConfiguration.ResultInfo SetPortConfig(AssemblyPorts.BasicPortBaseMfc port)
        {
            try
            {
                // Without a module there is no bus address, so no command is sent and
                // ComPortMissing is returned.
                if (port.Modul == null)
                {
                    return new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.ComPortMissing, new string[] { "SetPortConfig" }, true);
                }

                // CPU-PID ports are always written, without first comparing with the module's
                // stored configuration. They finish by sending all PID parameters through
                // InitializeModulCpuId.
                if (port.PortType == AssemblyPorts.PortTypes.CpuPID || port.PortType == AssemblyPorts.PortTypes.CpuPID010V)
                {
                    AssemblyConfiguration.ResultInfo result = AssemblyConfiguration.ResultInfo.OK;
                    ushort iPortAType;
                    ushort iPortBType;
                    ushort iPortP;
                    ushort iPortV = 0;
                    // Port address 6 uses sub-port numbers 1, 2 and 6, plus 8 for the CpuPID010V
                    // type. Address 7 uses 3, 4 and 7. Any other address is rejected before a
                    // command is sent.
                    if (port.MAddress == 6)
                    {
                        iPortAType = 1;
                        iPortBType = 2;
                        iPortP = 6;
                        if (port.PortType == AssemblyPorts.PortTypes.CpuPID010V)
                        {
                            iPortV = 8;
                        }
                    }
                    else if (port.MAddress == 7)
                    {
                        iPortAType = 3;
                        iPortBType = 4;
                        iPortP = 7;
                    }
                    else
                    {
                        return new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.AddressOutOfRange, new string[] { " CPU-PID (6 or 7)" });
                    }

                    // ConfigType picks two commands. 1 sends 34 to the first sub-port and 16/33
                    // with the phase sub-port. 2 sends 33 and 16/33. 3 sends 34 and 16/34. 4 sends
                    // 33 and 16/34. Any other value sends neither and goes on with the common
                    // steps below.
                    switch (port.ConfigType)
                    {
                        case 1:
                            if (this.Trace)
                            {
                                MsgMfc.SendTraceMessage(port, "Port as PID.");
                            }

                            result = AssemblyConfiguration.ResultInfo.Add(result, PortIO.SetConfiguration(this._rs485Instance, port, 34, iPortAType));
                            result = AssemblyConfiguration.ResultInfo.Add(result, PortIO.SetConfiguration(this._rs485Instance, port, 16, 33, iPortP));
                            break;
                        case 2:
                            if (this.Trace)
                            {
                                MsgMfc.SendTraceMessage(port, "Port as PPM.");
                            }

                            result = AssemblyConfiguration.ResultInfo.Add(result, PortIO.SetConfiguration(this._rs485Instance, port, 33, iPortAType));
                            result = AssemblyConfiguration.ResultInfo.Add(result, PortIO.SetConfiguration(this._rs485Instance, port, 16, 33, iPortP));
                            break;
                        case 3:
                            if (this.Trace)
                            {
                                MsgMfc.SendTraceMessage(port, "Port as PWM.");
                            }

                            result = AssemblyConfiguration.ResultInfo.Add(result, PortIO.SetConfiguration(this._rs485Instance, port, 34, iPortAType));
                            result = AssemblyConfiguration.ResultInfo.Add(result, PortIO.SetConfiguration(this._rs485Instance, port, 16, 34, iPortP));
                            break;
                        case 4:
                            if (this.Trace)
                            {
                                MsgMfc.SendTraceMessage(port, "Port as PPM_Invert.");
                            }

                            result = AssemblyConfiguration.ResultInfo.Add(result, PortIO.SetConfiguration(this._rs485Instance, port, 33, iPortAType));
                            result = AssemblyConfiguration.ResultInfo.Add(result, PortIO.SetConfiguration(this._rs485Instance, port, 16, 34, iPortP));
                            break;
                    }

                    // Sent for every ConfigType, including values the switch above does not
                    // handle.
                    result = AssemblyConfiguration.ResultInfo.Add(result, PortIO.SetConfiguration(this._rs485Instance, port, 36, iPortBType));

                    if (port.PortType == AssemblyPorts.PortTypes.CpuPID010V)
                    {
                        // Only the CpuPID010V type configures the extra sub-port, using the number
                        // chosen above.
                        result = AssemblyConfiguration.ResultInfo.Add(result, PortIO.SetConfiguration(this._rs485Instance, port, 32, iPortV));
                    }
                    // The cast requires CpuPID and CpuPID010V ports to be CpuPIDPortMfc instances.
                    // Any other class throws, and the catch returns that exception as the result.
                    AssemblyPorts.Torvonix.CpuPIDPortMfc cpuTorvonixPort = (AssemblyPorts.Torvonix.CpuPIDPortMfc)port;
                    // Sets PinFreigabe to the opposite of FreigabeInt, so InitializeModulCpuId
                    // sees a difference and sends the enable state to the module again.
                    cpuTorvonixPort.PinFreigabe = !cpuTorvonixPort.FreigabeInt;
                    // The results of all writes above are merged. A failed write does not stop the
                    // later ones, and only InitializeModulCpuId can return early.
                    result = AssemblyConfiguration.ResultInfo.Add(result, this.InitializeModulCpuId(port));
                    return result;
                }

                AssemblyConfiguration.ResultInfo resultSetConfig = AssemblyConfiguration.ResultInfo.OK;
                // GetPortConfig overwrites port.ConfigType with what the module reports, so the
                // wanted value is saved first. Example: wanted 2, module reports 1; the two
                // differ, ConfigType is set back to 2, and the matching command is sent.
                byte oldConfigType = port.ConfigType;
                AssemblyConfiguration.ResultInfo resultGet = this.GetPortConfig(port);
                // The write is skipped when the module already holds the wanted type and the read
                // succeeded. A failed read always forces a write.
                if (oldConfigType != port.ConfigType || resultGet.MustStop)
                {
                    port.ConfigType = oldConfigType;

                    // For Analog and FastDI, each ConfigType is sent as the code that
                    // GetPortConfig decodes back to the same type. For example, 7 sends 145, and
                    // reading 145 gives 7. A type with no case leaves resultSetConfig OK without
                    // sending anything.
                    if (port.PortType == AssemblyPorts.PortTypes.Analog || port.PortType == AssemblyPorts.PortTypes.FastDI)
                    {
                        switch (port.ConfigType)
                        {
                            case 2:
                                if (this.Trace)
                                {
                                    MsgMfc.SendTraceMessage(port, "Port as AusgangAnalog.");
                                }

                                resultSetConfig = PortIO.SetConfiguration(this._rs485Instance, port, 32);
                                break;
                            case 1:
                                if (this.Trace)
                                {
                                    MsgMfc.SendTraceMessage(port, "Port as EingangAnalog.");
                                }

                                resultSetConfig = PortIO.SetConfiguration(this._rs485Instance, port, 112);
                                break;
                            case 3:
                                if (this.Trace)
                                {
                                    MsgMfc.SendTraceMessage(port, "Port as EingangAnalog.");
                                }

                                resultSetConfig = PortIO.SetConfiguration(this._rs485Instance, port, 128);
                                break;
                            case 7:
                                if (this.Trace)
                                {
                                    MsgMfc.SendTraceMessage(port, "Port as AusgangAnalog.");
                                }

                                resultSetConfig = PortIO.SetConfiguration(this._rs485Instance, port, 145);
                                break;
                            case 6:
                                if (this.Trace)
                                {
                                    MsgMfc.SendTraceMessage(port, "Port as EingangPWM.");
                                }

                                resultSetConfig = PortIO.SetConfiguration(this._rs485Instance, port, 144);
                                break;
                            case 5:
                                if (this.Trace)
                                {
                                    MsgMfc.SendTraceMessage(port, "Port as Impuls.");
                                }

                                resultSetConfig = PortIO.SetConfiguration(this._rs485Instance, port, 37);
                                break;
                            case 4:
                                if (this.Trace)
                                {
                                    MsgMfc.SendTraceMessage(port, "Port as DigitalIn.");
                                }

                                resultSetConfig = PortIO.SetConfiguration(this._rs485Instance, port, 36);
                                break;
                        }
                    }
                    else if (port.PortType == AssemblyPorts.PortTypes.Temperature || port.PortType == AssemblyPorts.PortTypes.TemperatureCustom || port.PortType == AssemblyPorts.PortTypes.Impuls || port.PortType == AssemblyPorts.PortTypes.Wmz || port.PortType == AssemblyPorts.PortTypes.Mixing)
                    {
                        // For the temperature-like types, ConfigType 0 returns InvalidPortType at
                        // once and skips the follow-up steps at the end. Types 1 to 7 send 34, 33,
                        // 35, 36, 37, 39 and 40, which again match GetPortConfig's table.
                        switch (port.ConfigType)
                        {
                            case 0:
                                if (this.Trace)
                                {
                                    MsgMfc.SendTraceMessage(port, "Port as None.");
                                }

                                return new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.InvalidPortType, new string[] { AssemblyPorts.Torvonix.TemperaturePortType.None.ToString() }, true);
                            case 1:
                                if (this.Trace)
                                {
                                    MsgMfc.SendTraceMessage(port, "Port as PTC.");
                                }

                                resultSetConfig = PortIO.SetConfiguration(this._rs485Instance, port, 34);
                                break;
                            case 2:
                                if (this.Trace)
                                {
                                    MsgMfc.SendTraceMessage(port, "Port as KTY.");
                                }

                                resultSetConfig = PortIO.SetConfiguration(this._rs485Instance, port, 33);
                                break;
                            case 3:
                                if (this.Trace)
                                {
                                    MsgMfc.SendTraceMessage(port, "Port as Globalstrahlung.");
                                }

                                resultSetConfig = PortIO.SetConfiguration(this._rs485Instance, port, 35);
                                break;
                            case 4:
                                if (this.Trace)
                                {
                                    MsgMfc.SendTraceMessage(port, "Port as Luftstrom.");
                                }

                                resultSetConfig = PortIO.SetConfiguration(this._rs485Instance, port, 36);
                                break;
                            case 5:
                                if (this.Trace)
                                {
                                    MsgMfc.SendTraceMessage(port, "Port as Drucksensor.");
                                }
                                
                                resultSetConfig = PortIO.SetConfiguration(this._rs485Instance, port, 37);
                                break;
                            case 6:
                                if (this.Trace)
                                {
                                    MsgMfc.SendTraceMessage(port, "Port as ohmsch.");
                                }

                                resultSetConfig = PortIO.SetConfiguration(this._rs485Instance, port, 39);
                                break;
                            case 7:
                                if (this.Trace)
                                {
                                    MsgMfc.SendTraceMessage(port, "Port as GFmz.");
                                }

                                resultSetConfig = PortIO.SetConfiguration(this._rs485Instance, port, 40);
                                break;
                        }
                    }
                    else if (port.PortType == AssemblyPorts.PortTypes.RaumTA)
                    {
                        // RaumTA accepts only ConfigType 1, sent as 41. ConfigType 0 is rejected
                        // as above, and other values send nothing.
                        switch (port.ConfigType)
                        {
                            case 0:
                                if (this.Trace)
                                {
                                    MsgMfc.SendTraceMessage(port, "Port as None.");
                                }

                                return new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.InvalidPortType, new string[] { AssemblyPorts.Torvonix.TemperaturePortType.None.ToString() }, true);
                            case 1:
                                if (this.Trace)
                                {
                                    MsgMfc.SendTraceMessage(port, "Port as RaumTA.");
                                }

                                resultSetConfig = PortIO.SetConfiguration(this._rs485Instance, port, 41);
                                break;
                        }
                    }
                    else if (port.PortType == AssemblyPorts.PortTypes.Phase || port.PortType == AssemblyPorts.PortTypes.TimePhase)
                    {
                        // Phase ports send 16 with 33 or 34 and their own address. GetPortConfig
                        // maps 33 back to 0 and 34 to 1.
                        switch (port.ConfigType)
                        {
                            case 0:
                                if (this.Trace)
                                {
                                    MsgMfc.SendTraceMessage(port, "Port as 0 Phase.");
                                }

                                resultSetConfig = PortIO.SetConfiguration(this._rs485Instance, port, 16, 33, port.MAddress);
                                break;
                            case 1:
                                if (this.Trace)
                                {
                                    MsgMfc.SendTraceMessage(port, "Port as 1 Phase.");
                                }

                                resultSetConfig = PortIO.SetConfiguration(this._rs485Instance, port, 16, 34, port.MAddress);
                                break;
                        }
                    }
                }
                else if (port.Current.IsInput)
                {
                    // Reached when the module already holds the wanted type. An input port then
                    // has value 0 written with 6 as the last argument. An output port sends
                    // nothing here.
                    resultSetConfig = PortIO.SetValue(this._rs485Instance, port, 0, 6);
                }

                // After any path that can continue, including the no-write path, the flag checked
                // by SetPortValue for analog ConfigType 2 is turned on, and the cached pin value
                // is set to 0. Nothing in this class turns the flag off again.
                if (resultSetConfig.CanContinue)
                {
                    this._bClearSchaltzeitEnabled = true;
                    port.Current.PinValue = 0;
                    if (port.Current.IsInput)
                    {
                        // Input ports then push their value through the port's own SetPortValue
                        // method.
                        port.SetPortValue();
                    }
                }

                return resultSetConfig;
            }
            catch (Exception exc)
            {
                // Exceptions, including failed casts, are returned as an error result tagged with
                // this method's name.
                return new AssemblyConfiguration.ResultInfo(exc, new string[] { "TorvonixRS485ComPort.SetPortConfig" });
            }
        }

        /// <summary>
        /// Sends a CPU-PID port's settings to its module and then starts the PID. Each parameter is
        /// sent only when its wanted Value differs from the cached PinValue. PinValue is updated
        /// only after a successful send. A MustStop result ends the method early, so StartPID is
        /// skipped. Used by SetPortConfig and by SetPortValue for CPU-PID ports.
        /// </summary>
        private AssemblyConfiguration.ResultInfo InitializeModulCpuId(AssemblyPorts.BasicPortBaseMfc port)
        {
            ModulIO.PidID pid;
            if (port.MAddress == 6)
            {
                pid = ModulIO.PidID.PID1;
            }
            else if (port.MAddress == 7)
            {
                pid = ModulIO.PidID.PID2;
            }
            else
            {
                return new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.AddressOutOfRange, new string[] { " CPU-PID (6 or 7)" });
            }

            AssemblyConfiguration.ResultInfo cpuResult = AssemblyConfiguration.ResultInfo.OK;

            AssemblyPorts.Torvonix.CpuPIDPortMfc cpuPort = (AssemblyPorts.Torvonix.CpuPIDPortMfc)port;
            // With no temperature value or with FreigabeExt false, the PID is stopped instead, no
            // parameter is sent, and StopPid's result is returned as it is.
            if (!cpuPort.Temperatur.Value.HasValue || !cpuPort.FreigabeExt)
            {
                return ModulIO.StopPid(this._rs485Instance, port.Modul.Address, pid, cpuPort.Trace);
            }

            // iPortV is passed to StartPID: 100 for the CpuPID010V class, plus 50 when P is
            // negative. Example: a CpuPID010V port with ParaP -12 sends P as 12, and StartPID gets
            // 150. A plain CpuPID port with ParaP 8 sends 8, and StartPID gets 0.
            double fValue = 0;
            int iPortV = 0;
            if (port is AssemblyPorts.Torvonix.CpuPID010VPortMfc)
            {
                iPortV = 100;
            }

            if (cpuPort.ParaP.Value.HasValue)
            {
                fValue = (double)cpuPort.ParaP.Value;
                if (fValue < 0)
                {
                    iPortV += 50;
                    fValue = -fValue;
                }
            }
            // The comparison uses the absolute value, and that value is what gets cached, so a
            // negative P is not sent again on every call. P is truncated to int when sent; 12.7
            // becomes 12.
            if (cpuPort.ParaP.Value.HasValue && cpuPort.ParaP.PinValue != (AssemblyConfiguration.DoubleN)fValue)
            {
                AssemblyConfiguration.ResultInfo resultPidP = ModulIO.SetPidPar(this._rs485Instance, port.Modul.Address, pid, ModulIO.PidPar.P, (int)fValue, cpuPort.Trace);
                if (resultPidP.CanContinue)
                {
                    cpuPort.ParaP.PinValue = fValue;
                }


                cpuResult = AssemblyConfiguration.ResultInfo.Add(cpuResult, resultPidP);
                if (cpuResult.MustStop)
                {
                    return cpuResult;
                }
            }

            if (cpuPort.ParaI.Value.HasValue && cpuPort.ParaI.PinValue != cpuPort.ParaI.Value)
            {
                AssemblyConfiguration.ResultInfo resultPidI = ModulIO.SetPidPar(this._rs485Instance, port.Modul.Address, pid, ModulIO.PidPar.I, (int)(double)cpuPort.ParaI.Value, cpuPort.Trace);
                if (resultPidI.CanContinue)
                {
                    cpuPort.ParaI.PinValue = cpuPort.ParaI.Value;
                }


                cpuResult = AssemblyConfiguration.ResultInfo.Add(cpuResult, resultPidI);
                if (cpuResult.MustStop)
                {
                    return cpuResult;
                }
            }
            if (cpuPort.ParaD.Value.HasValue && cpuPort.ParaD.PinValue != cpuPort.ParaD.Value)
            {
                AssemblyConfiguration.ResultInfo resultPidD = ModulIO.SetPidPar(this._rs485Instance, port.Modul.Address, pid, ModulIO.PidPar.D, (int)(double)cpuPort.ParaD.Value, cpuPort.Trace);
                if (resultPidD.CanContinue)
                {
                    cpuPort.ParaD.PinValue = cpuPort.ParaD.Value;
                }


                cpuResult = AssemblyConfiguration.ResultInfo.Add(cpuResult, resultPidD);
                if (cpuResult.MustStop)
                {
                    return cpuResult;
                }

            }
            // The mode is sent on every call, without comparing with a cached value. A failure is
            // merged but does not end the method early.
            AssemblyConfiguration.ResultInfo resultPidMode = ModulIO.SetPidMode(this._rs485Instance, port.Modul.Address, pid, (byte)cpuPort.CurrentPortMode, cpuPort.Trace);
            if (resultPidMode.CanContinue)
            {
                cpuPort.PinPortMode = cpuPort.CurrentPortMode;
            }
            cpuResult = AssemblyConfiguration.ResultInfo.Add(cpuResult, resultPidMode);

            // Pattern variable; cpu010vPort is the same object as cpuPort, seen as the CpuPID010V
            // class with its extra parameters.
            if (port is AssemblyPorts.Torvonix.CpuPID010VPortMfc cpu010vPort)
            {
                if (cpu010vPort.Interval.Value.HasValue && cpu010vPort.Interval.PinValue != cpu010vPort.Interval.Value)
                {
                    // The cast happens before the multiplication. An Interval of 2.5 is truncated
                    // to 2 and sent as 20. GetPortConfig divides the value it reads by 10 with
                    // integer division, so 20 reads back as 2.
                    AssemblyConfiguration.ResultInfo resultPidInt = ModulIO.SetPidPar(this._rs485Instance, port.Modul.Address, pid, ModulIO.PidPar.Interval, (int)(double)cpu010vPort.Interval.Value * 10, cpu010vPort.Trace);
                    if (resultPidInt.CanContinue)
                    {
                        cpu010vPort.Interval.PinValue = cpu010vPort.Interval.Value;
                    }


                    cpuResult = AssemblyConfiguration.ResultInfo.Add(cpuResult, resultPidInt);
                    if (cpuResult.MustStop)
                    {
                        return cpuResult;
                    }

                }
                if (cpu010vPort.Runtime.Value.HasValue && cpu010vPort.Runtime.PinValue != cpu010vPort.Runtime.Value)
                {
                    AssemblyConfiguration.ResultInfo resultPidRun = ModulIO.SetPidPar(this._rs485Instance, port.Modul.Address, pid, ModulIO.PidPar.Runtime, (int)(double)cpu010vPort.Runtime.Value, cpu010vPort.Trace);
                    if (resultPidRun.CanContinue)
                    {
                        cpu010vPort.Runtime.PinValue = cpu010vPort.Runtime.Value;
                    }

                    cpuResult = AssemblyConfiguration.ResultInfo.Add(cpuResult, resultPidRun);
                    if (cpuResult.MustStop)
                    {
                        return cpuResult;
                    }
                }
            }
            else if (cpuPort.Mindestdrehzahl != null)
            {
                // Other CPU-PID ports send Mindestdrehzahl whenever it has a value. There is no
                // comparison with PinValue, so it is written on every call.
                if (cpuPort.Mindestdrehzahl.Value.HasValue)
                {
                    AssemblyConfiguration.ResultInfo resultPidMin = ModulIO.SetPidPar(this._rs485Instance, port.Modul.Address, pid, ModulIO.PidPar.Mindestdrehzahl, (int)(double)cpuPort.Mindestdrehzahl.Value, cpuPort.Trace);
                    if (resultPidMin.CanContinue)
                    {
                        cpuPort.Mindestdrehzahl.PinValue = cpuPort.Mindestdrehzahl.Value;
                    }

                    cpuResult = AssemblyConfiguration.ResultInfo.Add(cpuResult, resultPidMin);
                    if (cpuResult.MustStop)
                    {
                        return cpuResult;
                    }
                }
            }
            // Sent when the internal enable differs from the cached one. SetPortConfig inverts
            // PinFreigabe beforehand, so after a configuration this send always happens.
            if (cpuPort.FreigabeInt != cpuPort.PinFreigabe)
            {
                AssemblyConfiguration.ResultInfo resultPidFreigabe = ModulIO.SetPidFreigabe(this._rs485Instance, port.Modul.Address, pid, cpuPort.FreigabeInt, cpuPort.Trace);
                if (resultPidFreigabe.CanContinue)
                {
                    cpuPort.PinFreigabe = cpuPort.FreigabeInt;
                }

                cpuResult = AssemblyConfiguration.ResultInfo.Add(cpuResult, resultPidFreigabe);
                if (cpuResult.MustStop)
                {
                    return cpuResult;
                }

            }

            // The start uses the temperature truncated to int and the iPortV value built above.
            // Its result is merged with everything collected so far.
            return AssemblyConfiguration.ResultInfo.Add(cpuResult, ModulIO.StartPID(this._rs485Instance, port.Modul.Address, pid, (int)(double)cpuPort.Temperatur.Value, iPortV, cpuPort.Trace));
        }

        /// <summary>
        /// Übernimmt einen gemessenen Eingangswert in den Anschluss.
        /// <para>- DummyClass, da Double nicht im Destruktor gesetzt werden kann.</para>
        /// </summary>
        /// <param name="connector"> Anschluss des Ports. </param>
        /// <param name="measure"> Messwert. </param>
        /// <param name="result"> Ergebnis der Abfrage. </param>
        /// <param name="setValue"> </param>
        /// <param name="kalibri"> Kalibrierwert. </param>
        /// <returns> </returns>
        private AssemblyConfiguration.ResultInfo SetResult(AssemblyConnect.PortConnector connector, double measure, AssemblyConfiguration.ResultInfo result, bool setValue, AssemblyConfiguration.DoubleN kalibri)
        {
            // Input variant, used with a calibration value. A communication error only marks the
            // connector through SetNullValue, so one failed read can pass before the stored value
            // is replaced.
            if (result.MustStop)
            {
                SetNullValue(connector, AssemblyConfiguration.NullReasons.ComError, setValue);
                return result;
            }
            // Each sentinel adds its message only when the connector is not already in that null
            // state. A fault that persists is therefore reported once, not on every poll.
            if (measure == -272)
            {
                // -272 = NoSensor
                if (connector.NullReason != AssemblyConfiguration.NullReasons.NoInputSensor)
                {
                    result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.SensorNotConnected, true));
                }
                SetNullValue(connector, AssemblyConfiguration.NullReasons.NoInputSensor, setValue);
            }
            else if (measure == -273)
            {
                // -273 = NoResult
                if (connector.NullReason != AssemblyConfiguration.NullReasons.NoInputResult)
                {
                    result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.InputNotConnected, true));
                }
                SetNullValue(connector, AssemblyConfiguration.NullReasons.NoInputResult, setValue);
            }
            else
            {
                // The calibration is added before the range check, so the corrected value is what
                // gets clamped or rejected. Callers pass a null DoubleN to skip it.
                if (kalibri != null && kalibri.HasValue)
                {
                    measure += (double)kalibri.Value;
                }
                // Values just outside Min..Max are clamped; values beyond the port's tolerances
                // become OutOfRange. Example: Min 0, Max 100, both tolerances 5. A reading of -3
                // is stored as 0, 104 as 100, and -6 and 106 are rejected.
                if (measure < connector.Min || measure > connector.Max)
                {
                    if (measure < connector.Min - connector.Port.OutOfRangeToleranceDown || measure > connector.Max + connector.Port.OutOfRangeToleranceUp)
                    {
                        SetNullValue(connector, AssemblyConfiguration.NullReasons.OutOfRange, setValue);
                        result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.ValueOutOfRange, new string[] { measure.ToString(), connector.Port.GetModulInfo() }, true));
                    }
                    else if (measure < connector.Min)
                    {
                        // SetNull is cleared on every accepted value, so the next failure is again
                        // allowed once before the value is replaced.
                        connector.SetNull = false;
                        measure = connector.Min;
                        connector.SetValueFromPin(measure, setValue);
                    }
                    else if (measure > connector.Max)
                    {
                        connector.SetNull = false;
                        measure = connector.Max;
                        connector.SetValueFromPin(measure, setValue);
                    }
                }
                else
                {
                    connector.SetValueFromPin(measure, setValue);
                    connector.SetNull = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Gives a connector one grace read. The first failure in a row only sets SetNull and keeps
        /// the last value. A second failure in a row writes the reason as the value. Any value
        /// SetResult accepts clears SetNull again.
        /// </summary>
        private static void SetNullValue(AssemblyConnect.PortConnector connector, AssemblyConfiguration.NullReasons reason, bool setValue)
        {
            if (connector.SetNull)
            {
                connector.SetValueFromPin((AssemblyConfiguration.DoubleN)reason, setValue);
            }
            else
            {
                connector.SetNull = true;
            }
        }

        /// <summary>
        /// Output variant. It has no calibration, no tolerance and no grace read. -1 means no
        /// result, and any value outside Min..Max is replaced at once by OutOfRange. Used for
        /// analog ConfigType 2 and 7, phase readings and the CpuPID010V valve reading.
        /// </summary>
        private AssemblyConfiguration.ResultInfo SetResult(AssemblyConnect.PortConnector connector, double measure, AssemblyConfiguration.ResultInfo result, bool setValue)
        {
            if (result.MustStop)
            {
                // Unlike the input variant, a communication error is written to the connector
                // immediately.
                connector.SetValueFromPin((AssemblyConfiguration.DoubleN)AssemblyConfiguration.NullReasons.ComError, setValue);
                return result;
            }
            if (measure == -1)
            {
                // -1 = NoResult
                if (connector.NullReason != AssemblyConfiguration.NullReasons.NoOutputResult)
                {
                    // Added only when the connector is not already in the NoOutputResult state, so
                    // a fault that persists is reported once.
                    result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.OutputNotConnected, true));
                }
                
                connector.SetValueFromPin((AssemblyConfiguration.DoubleN)AssemblyConfiguration.NullReasons.NoOutputResult, setValue);
            }
            else if (measure < connector.Min || measure > connector.Max)
            {
                connector.SetValueFromPin((AssemblyConfiguration.DoubleN)AssemblyConfiguration.NullReasons.OutOfRange, setValue);
                result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.ValueOutOfRange, new string[] { measure.ToString(), connector.Port.GetModulInfo() }, true));
            }
            else
            {
                connector.SetValueFromPin(measure, setValue);
            }
            return result;
        }

        /// <summary>
        /// Liest die Konfiguration des übergebenen Ports aus dem Modul.
        /// </summary>
        /// <param name="port"> Der zu verwaltende Port. </param>
        /// <returns> true = Der Port kann verwendet werden. </returns>
        public AssemblyConfiguration.ResultInfo GetPortConfig(AssemblyPorts.BasicPortBaseMfc port)
        {
            // Decodes module codes into port.ConfigType, overwriting the caller's value;
            // SetPortConfig relies on this to detect differences. An unknown code leaves
            // ConfigType unchanged and adds ComPortCommandError with the code it received.
            AssemblyConfiguration.ResultInfo result = AssemblyConfiguration.ResultInfo.OK;
            try
            {
                // Without a module there is nothing to ask, so ComPortMissing is returned before
                // any read.
                if (port.Modul == null)
                {
                    return new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.ComPortMissing, true);
                }
                if (port.PortType == AssemblyPorts.PortTypes.Analog || port.PortType == AssemblyPorts.PortTypes.FastDI)
                {
                    int portModeState = -1;
                    // The reply for Analog and FastDI maps 32 to 2, 112 to 1, 128 to 3, 145 to 7,
                    // 144 to 6, 36 to 4 and 37 to 5. This is the reverse of SetPortConfig's table
                    // for the same types.
                    result = AssemblyConfiguration.ResultInfo.Add(result, PortIO.GetConfiguration(this._rs485Instance, port, 80, out portModeState));
                    switch (portModeState)
                    {
                        case 32:
                            port.ConfigType = 2;
                            break;
                        case 112:
                            port.ConfigType = 1;
                            break;
                        case 128:
                            port.ConfigType = 3;
                            break;
                        case 145:
                            port.ConfigType = 7;
                            break;
                        case 144:
                            port.ConfigType = 6;
                            break;
                        case 36:
                            port.ConfigType = 4;
                            break;
                        case 37:
                            port.ConfigType = 5;
                            break;
                        default:
                            result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.ComPortCommandError, new string[] { "PortIO.GetConfiguration(P_ModulPortModus):" + portModeState.ToString() + "]" }, true));
                            break;
                    }

                    return result;
                }
                else if (port.PortType == AssemblyPorts.PortTypes.Phase || port.PortType == AssemblyPorts.PortTypes.TimePhase)
                {
                    int basePortMode = -1;
                    // Phase types are read with 96 instead of 80. A reply of 33 maps to 0 and 34
                    // to 1.
                    result = AssemblyConfiguration.ResultInfo.Add(result, PortIO.GetConfiguration(this._rs485Instance, port, 96, out basePortMode));
                    switch (basePortMode)
                    {
                        case 33:
                            port.ConfigType = 0;
                            break;
                        case 34:
                            port.ConfigType = 1;
                            break;
                        default:
                            result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.ComPortCommandError, new string[] { "PortIO.GetConfiguration(P_VAel):" + basePortMode.ToString() + "]" }, true));
                            break;
                    }

                    return result;
                }
                else if (port.PortType == AssemblyPorts.PortTypes.Temperature || port.PortType == AssemblyPorts.PortTypes.TemperatureCustom || port.PortType == AssemblyPorts.PortTypes.Impuls || port.PortType == AssemblyPorts.PortTypes.Wmz || port.PortType == AssemblyPorts.PortTypes.Mixing)
                {
                    int portModeState = -1;
                    // Reply table: 40 to 7, 37 to 5, 34 to 1, 33 to 2, 35 to 3, 36 to 4, 39 to 6
                    // and 32 to 0. SetPortConfig never sends 32 for these types, because it
                    // rejects ConfigType 0 there.
                    result = AssemblyConfiguration.ResultInfo.Add(result, PortIO.GetConfiguration(this._rs485Instance, port, 80, out portModeState));
                    switch (portModeState)
                    {
                        case 40:
                            port.ConfigType = 7;
                            break;
                        case 37:
                            port.ConfigType = 5;
                            break;
                        case 34:
                            port.ConfigType = 1;
                            break;
                        case 33:
                            port.ConfigType = 2;
                            break;
                        case 35:
                            port.ConfigType = 3;
                            break;
                        case 36:
                            port.ConfigType = 4;
                            break;
                        case 32:
                            port.ConfigType = 0;
                            break;
                        case 39:
                            port.ConfigType = 6;//Ohmscher Wert.
                            break;
                        default:
                            result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.ComPortCommandError, new string[] { "PortIO.GetConfiguration(P_ModulPortModus):" + portModeState.ToString() + "]" }, true));
                            break;
                    }

                    return result;
                }
                else if (port.PortType == AssemblyPorts.PortTypes.RaumTA)
                {
                    int iCmdValue = -1;
                    // RaumTA: 32 maps to 0 and 41 to 1. Any other reply is a command error.
                    result = AssemblyConfiguration.ResultInfo.Add(result, PortIO.GetConfiguration(this._rs485Instance, port, 80, out iCmdValue));
                    switch (iCmdValue)
                    {
                        case 32:
                            port.ConfigType = 0; //None
                            break;
                        case 41:
                            port.ConfigType = 1;
                            break;
                        default:
                            result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.ComPortCommandError, new string[] { "PortIO.GetConfiguration(P_ModulPortModus):" + iCmdValue.ToString() + "]" }, true));
                            break;
                    }

                    return result;
                }
                else if (port.PortType == AssemblyPorts.PortTypes.CpuPID || port.PortType == AssemblyPorts.PortTypes.CpuPID010V)
                {
                    // CPU-PID ports read every PID parameter into the port, continue after a
                    // failure and merge all results. Each value is applied only when its own read
                    // succeeded.
                    ModulIO.PidID pid;

                    if (port.MAddress == 6)
                    {
                        pid = ModulIO.PidID.PID1;
                    }
                    else if (port.MAddress == 7)
                    {
                        pid = ModulIO.PidID.PID2;
                    }
                    else
                    {
                        return new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.AddressOutOfRange, new string[] { " CPU-PID (6 or 7)" });
                    }

                    AssemblyPorts.Torvonix.CpuPIDPortMfc cpuPort = (AssemblyPorts.Torvonix.CpuPIDPortMfc)port;

                    int iCmdValue = 0;
                    AssemblyConfiguration.ResultInfo resultPidP = ModulIO.GetPidPar(this._rs485Instance, port.Modul.Address, pid, ModulIO.PidPar.P, out iCmdValue, port.Trace);
                    if (resultPidP.CanContinue)
                    {
                        // port.ReadBeforeWrite is passed as the second argument of SetValueFromPin
                        // here and in the reads below, as it is in GetPortValue.
                        cpuPort.ParaP.SetValueFromPin(iCmdValue, port.ReadBeforeWrite);
                    }

                    result = AssemblyConfiguration.ResultInfo.Add(result, resultPidP);

                    AssemblyConfiguration.ResultInfo resultPidI = ModulIO.GetPidPar(this._rs485Instance, port.Modul.Address, pid, ModulIO.PidPar.I, out iCmdValue, port.Trace);
                    if (resultPidI.CanContinue)
                    {
                        cpuPort.ParaI.SetValueFromPin(iCmdValue, port.ReadBeforeWrite);
                    }

                    result = AssemblyConfiguration.ResultInfo.Add(result, resultPidI);

                    AssemblyConfiguration.ResultInfo resultPidD = ModulIO.GetPidPar(this._rs485Instance, port.Modul.Address, pid, ModulIO.PidPar.D, out iCmdValue, port.Trace);
                    if (resultPidD.CanContinue)
                    {
                        cpuPort.ParaD.SetValueFromPin(iCmdValue, port.ReadBeforeWrite);
                    }

                    result = AssemblyConfiguration.ResultInfo.Add(result, resultPidD);

                    AssemblyConfiguration.ResultInfo resultPidMode = ModulIO.GetPidMode(this._rs485Instance, port.Modul.Address, pid, out iCmdValue, port.Trace);
                    if (resultPidMode.CanContinue)
                    {
                        // Only PinPortMode is updated. CurrentPortMode keeps the wanted mode that
                        // InitializeModulCpuId sends.
                        cpuPort.PinPortMode = (AssemblyPorts.Torvonix.CpuPIDPortModes)(byte)iCmdValue;
                    }

                    result = AssemblyConfiguration.ResultInfo.Add(result, resultPidMode);

                    if (port is AssemblyPorts.Torvonix.CpuPID010VPortMfc cpu010vPort)
                    {
                        AssemblyConfiguration.ResultInfo resultPidInt = ModulIO.GetPidPar(this._rs485Instance, port.Modul.Address, pid, ModulIO.PidPar.Interval, out iCmdValue, port.Trace);
                        if (resultPidInt.CanContinue)
                        {
                            // Integer division reverses the factor of 10 applied when writing. A
                            // value of 25 read from the module becomes 2.
                            cpu010vPort.Interval.SetValueFromPin(iCmdValue / 10, port.ReadBeforeWrite);
                        }

                        result = AssemblyConfiguration.ResultInfo.Add(result, resultPidInt);

                        AssemblyConfiguration.ResultInfo resultPidRun = ModulIO.GetPidPar(this._rs485Instance, port.Modul.Address, pid, ModulIO.PidPar.Runtime, out iCmdValue, port.Trace);
                        if (resultPidRun.CanContinue)
                        {
                            cpu010vPort.Runtime.SetValueFromPin(iCmdValue, port.ReadBeforeWrite);
                        }

                        result = AssemblyConfiguration.ResultInfo.Add(result, resultPidRun);
                    }
                    else if (cpuPort.Mindestdrehzahl != null)
                    {
                        AssemblyConfiguration.ResultInfo resultPidMin = ModulIO.GetPidPar(this._rs485Instance, port.Modul.Address, pid, ModulIO.PidPar.Mindestdrehzahl, out iCmdValue, port.Trace);
                        if (resultPidMin.CanContinue)
                        {
                            cpuPort.Mindestdrehzahl.SetValueFromPin(iCmdValue, port.ReadBeforeWrite);
                        }

                        result = AssemblyConfiguration.ResultInfo.Add(result, resultPidMin);
                    }


                    bool bState = false;
                    byte bStatus = 0;
                    // The temperature from the state read goes into Temperatur only when the
                    // merged result so far allows continuing, so an earlier failed parameter read
                    // also keeps it out.
                    AssemblyConfiguration.ResultInfo resultPidString = ModulIO.GetPidState(this._rs485Instance, port.Modul.Address, pid, out bState, out bStatus, out iCmdValue, port.Trace);
                    if (AssemblyConfiguration.ResultInfo.Add(result, resultPidString).CanContinue)
                    {
                        cpuPort.Temperatur.SetValueFromPin(iCmdValue, port.ReadBeforeWrite);
                    }
                    result = AssemblyConfiguration.ResultInfo.Add(result, resultPidD);
                }
                else
                {
                    // Any other port type has no readable configuration and is reported as
                    // InvalidPortType.
                    result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.InvalidPortType, new string[] { port.PortType.ToString() }, true));
                }
            }
            catch (Exception exc)
            {
                result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(exc, new string[] { "TorvonixRS485ComPort.GetPortConfig" }));
            }

            return result;
        }

        /// <summary>
        /// Setzt den Kombi-Modus eines Ports.
        /// </summary>
        /// <param name="port"> Der zu verwaltende Port. </param>
        /// <returns> true = Der Port kann verwendet werden. </returns>
        public AssemblyConfiguration.ResultInfo SetPortMode(AssemblyPorts.KombiPortBaseMfc port)
        {
            try
            {
                if (port.Modul == null)
                {
                    return new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.ComPortMissing, new string[] { "SetPortMode" }, true);
                }

                AssemblyConfiguration.ResultInfo resultSetPortModus = null;
                // Only1Of2 sends 41 with the partner port's address, and every other mode sends 40
                // with 0. GetPortMode treats a reported 41 as Only1Of2.
                if (port.CurrentPortMode == AssemblyPorts.KombiPortModes.Only1Of2)
                {
                    resultSetPortModus = PortIO.SetKombiMode(this._rs485Instance, port, 41, port.CurrentKombiMAddress);
                }
                else
                {
                    resultSetPortModus = PortIO.SetKombiMode(this._rs485Instance, port, 40, 0);
                }

                // On success the cached pin values of both the port and its partner are set to 0.
                if (resultSetPortModus.CanContinue)
                {
                    port.Current.PinValue = 0;
                    if (port.KombiPort != null)
                    {
                        port.KombiPort.Current.PinValue = 0;
                    }
                }
                return resultSetPortModus;
            }
            catch (Exception exc)
            {
                return new AssemblyConfiguration.ResultInfo(exc, new string[] { "TorvonixRS485ComPort.SetPortMode" });
            }
        }

        /// <summary>
        /// Ruft den Port-Modus der entsprechenden Instanz ab.
        /// </summary>
        /// <param name="port"> Der zu verwaltende Port.</param>
        /// <returns> true = Daten wurden erfolgreich empfangen.</returns>
        public AssemblyConfiguration.ResultInfo GetPortMode(AssemblyPorts.KombiPortBaseMfc port)
        {
            try
            {
                if (port.Modul == null)
                {
                    return new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.ComPortMissing, new string[] { "GetPortMode" }, true);
                }

                int fState, r;
                // fState and r come back from the module. r is remapped below before it is looked
                // up as a port address.
                AssemblyConfiguration.ResultInfo result = PortIO.GetKombiMode(this._rs485Instance, port, out fState, out r);
                if (result.CanContinue)
                {
                    // Type 71 adds 24 to any positive r when FirmwareID is below 1; otherwise it
                    // adds 12 only for r of 1 or 2. Type 72 adds 12 to any positive r. Example:
                    // type 71 with firmware 0 and r 2 gives 26; with firmware 1, r 2 gives 14 and
                    // r 3 stays 3; type 72 with r 5 gives 17.
                    if (port.Modul.ModulType == 71 && r > 0)
                    {
                        if (port.Modul.FirmwareID < 1)
                        {
                            r += 24;
                        }
                        else if (r < 3)
                        {
                            r += 12;
                        }
                    }
                    if (port.Modul.ModulType == 72 && r > 0)
                    {
                        r += 12;
                    }
                    // The cast requires the found port to be a KombiPortBaseMfc. An r of 0 is
                    // looked up without change.
                    AssemblyPorts.KombiPortBaseMfc p = (AssemblyPorts.KombiPortBaseMfc)port.Modul.FindMAddress(r);
                    // Nothing changes when no port matches or the match is already the recorded
                    // partner. Otherwise the mode is cleared first and set back to Only1Of2 with
                    // the new partner only when fState is 41.
                    if (p != null && p.MAddress != port.CurrentKombiMAddress)
                    {
                        port.CurrentPortMode = AssemblyPorts.KombiPortModes.Clear;
                        if (fState == 41)
                        {
                            if (this.Trace)
                            {
                                MsgMfc.SendTraceMessage(p, "Modul " + port.Modul.Address.ToString() + " is Kombimodul an current port is " + port.MAddress.ToString());
                            }

                            port.CurrentKombiMAddress = p.MAddress;
                            port.CurrentPortMode = AssemblyPorts.KombiPortModes.Only1Of2;
                        }
                    }
                }
                return result;
            }
            catch (Exception exc)
            {
                return new AssemblyConfiguration.ResultInfo(exc, new string[] { "TorvonixRS485ComPort.GetPortMode" });
            }
        }

        /// <summary>
        /// Setze neuen Schaltwert, Eingang auf Ausgang setzen (Sollwert).
        /// </summary>
        /// <param name="port"> Der Port auf den der Wert am Modul gsetzt werden soll. </param>
        /// <returns> true = Datum wurde zum COM-Port gesendet. </returns>
        public AssemblyConfiguration.ResultInfo SetPortValue(AssemblyPorts.BasicPortBaseMfc port)
        {
            return this.SetPortValue(port, port.Current);
        }

        /// <summary>
        /// Setze neuen Schaltwert, Eingang auf Ausgang setzen (Sollwert).
        /// </summary>
        /// <param name="port"> Der Port auf den der Wert am Modul gsetzt werden soll. </param>
        /// <returns> true = Datum wurde zum COM-Port gesendet. </returns>
        public AssemblyConfiguration.ResultInfo SetPortValue(AssemblyPorts.BasicPortBaseMfc port, AssemblyConnect.PortConnector connector)
        {
            try
            {
                if (port.Modul == null)
                {
                    return new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.ComPortMissing, new string[] { "SetPortConfig" }, true);
                }
                AssemblyConfiguration.ResultInfo result = null;
                // With ReadBeforeWrite the module value is read first. A failed read is reported
                // through MsgMfc but does not stop the write.
                if (port.ReadBeforeWrite)
                {
                    result = this.GetPortValue(port);
                    if (!result.CanContinue)
                    {
                        MsgMfc.SendResult(port, result);
                    }
                }

                // The value is taken from port.Current. A null value is replaced by Min, so an
                // unset output is driven to its minimum.
                AssemblyConfiguration.DoubleN value = port.Current.Value;
                if (!value.HasValue)
                {
                    value = port.Current.Min;
                }
                if (port.PortType == AssemblyPorts.PortTypes.Phase || port.PortType == AssemblyPorts.PortTypes.TimePhase)
                {
                    // Unless IgnoreSameValue is set, a value equal to the cached pin value is not
                    // sent again. PinValue is updated only after a successful write, so a failed
                    // write is tried again on the next call.
                    if (!port.IgnoreSameValue && value == port.Current.PinValue)
                    {
                        return AssemblyConfiguration.ResultInfo.OK;
                    }

                    result = PortIO.SetValue(this._rs485Instance, port, (double)value.Value, 6);
                    if (result.CanContinue)
                    {
                        port.Current.PinValue = value;
                    }
                    if (port.Trace)
                    {
                        MsgMfc.SendMessage(port, AssemblyConfiguration.SystemMessageId.CurrentPortValue, new string[] { value.ToString() });
                    }

                    return result;
                }
                if (port.PortType == AssemblyPorts.PortTypes.Relais || port.PortType == AssemblyPorts.PortTypes.TimeRelais)
                {
                    if (!port.IgnoreSameValue && value == port.Current.PinValue)
                    {
                        return AssemblyConfiguration.ResultInfo.OK;
                    }

                    // Relays have two states: Min sends 0 and any other value sends 100.
                    // GetPortValue maps 100 back to Max and 0 to Min. Example: Min 0, Max 1, value
                    // 1 sends 100.
                    if (value == port.Current.Min)
                    {
                        result = PortIO.SetValue(this._rs485Instance, port, 0, 6);
                    }
                    else
                    {
                        result = PortIO.SetValue(this._rs485Instance, port, 100, 6);
                    }
                    if (result.CanContinue)
                    {
                        port.Current.PinValue = value;
                    }
                    if (port.Trace)
                    {
                        MsgMfc.SendMessage(port, AssemblyConfiguration.SystemMessageId.CurrentPortValue, new string[] { value.ToString() });
                    }

                    return result;
                }
                else if (port.PortType == AssemblyPorts.PortTypes.Analog || port.PortType == AssemblyPorts.PortTypes.FastDI)
                {
                    if (!port.IgnoreSameValue && value == port.Current.PinValue)
                    {
                        return AssemblyConfiguration.ResultInfo.OK;
                    }

                    switch (port.ConfigType)
                    {
                        case 2:
                            // Only after a successful SetPortConfig: a value above Max is replaced
                            // by Min before sending and caching. Example: Min 0, Max 10, value 12
                            // sends 0. Before that flag is set, the value is sent unchanged.
                            if (this._bClearSchaltzeitEnabled && value.HasValue)
                            {
                                if (value.Value > port.Current.Max)
                                {
                                    value = port.Current.Min;
                                }
                            }
                            result = PortIO.SetValueAnalog(this._rs485Instance, port, (double)value.Value, 6);
                            if (result.CanContinue)
                            {
                                port.Current.PinValue = value;
                            }
                            if (port.Trace)
                            {
                                MsgMfc.SendMessage(port, AssemblyConfiguration.SystemMessageId.CurrentPortValue, new string[] { value.ToString() });
                            }

                            return result;
                        // ConfigType 7 uses the plain SetValue command instead of SetValueAnalog
                        // and has no Max correction. Input configurations fall through to
                        // InvalidConfigType.
                        case 7:
                            result = PortIO.SetValue(this._rs485Instance, port, (double)value.Value, 6);
                            if (result.CanContinue)
                            {
                                port.Current.PinValue = value;
                            }
                            if (port.Trace)
                            {
                                MsgMfc.SendMessage(port, AssemblyConfiguration.SystemMessageId.CurrentPortValue, new string[] { value.ToString() });
                            }
                            return result;
                        default:
                            return new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.InvalidConfigType, new string[] { port.ConfigType.ToString() });
                    }
                }
                else if (port.PortType == AssemblyPorts.PortTypes.CpuPID || port.PortType == AssemblyPorts.PortTypes.CpuPID010V)
                {
                    // CPU-PID ports have no single output value. Writing them means sending all
                    // PID parameters again.
                    return this.InitializeModulCpuId(port);
                }
                else
                {
                    return new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.InvalidPortType, new string[] { port.PortType.ToString() }, true);
                }
            }
            catch (Exception exc)
            {
                return new AssemblyConfiguration.ResultInfo(exc, new string[] { "TorvonixRS485ComPort.SetPortValue" });
            }
        }

        /// <summary>
        /// Ruft die Ist-Werte im Modul ab.
        /// </summary>
        /// <param name="port"> Der zu verwaltende Port. </param>
        /// <returns> true = Daten wurden erfolgreich empfangen. </returns>
        public AssemblyConfiguration.ResultInfo GetPortValue(AssemblyPorts.BasicPortBaseMfc port)
        {
            // Reads into port.Current, the connector that the totals and range checks below use.
            return this.GetPortValue(port, port.Current);
        }

        /// <summary>
        /// Ruft die Ist-Werte im Modul ab.
        /// </summary>
        /// <param name="port"> Der zu verwaltende Port. </param>
        /// <param name="connector"> Welcher Anschluss am Port. </param>
        /// <returns> true = Daten wurden erfolgreich empfangen. </returns>
        public AssemblyConfiguration.ResultInfo GetPortValue(AssemblyPorts.BasicPortBaseMfc port, AssemblyConnect.PortConnector connector)
        {
            // Checked before the try, so this early return also skips the trace message at the
            // end.
            if (port.Modul == null)
            {
                return new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.ComPortMissing, new string[] { "TBS" }, true);
            }
            AssemblyConfiguration.ResultInfo result = null;
            try
            {
                // measure holds the main reading, iImpulse the raw count for the counter cases,
                // and iTotal the running total built from it.
                double measure = 0, iTotal = 0, iImpulse = 0;
                if (port.PortType == AssemblyPorts.PortTypes.Temperature || port.PortType == AssemblyPorts.PortTypes.Impuls || port.PortType == AssemblyPorts.PortTypes.Wmz)
                {
                    switch (port.ConfigType)
                    {
                        // ConfigType 1 and 2 read a temperature and apply the port's Kalibri. The
                        // cast requires a TemperaturePortMfc, also for Impuls and Wmz ports
                        // configured this way.
                        case 1://Temperatur
                        case 2:
                            result = PortIO.GetValueTemperatur(this._rs485Instance, port, out measure);
                            result = this.SetResult(port.Current, measure, result, port.ReadBeforeWrite, ((AssemblyPorts.Torvonix.TemperaturePortMfc)port).Kalibri.Value);
                            break;
                        case 6://Ohmscher Wert
                            result = PortIO.GetValueWiderstand(this._rs485Instance, port, out measure);
                            // Casting a null DummyClass gives a null DoubleN, so the calibrated
                            // overload runs without calibration.
                            result = this.SetResult(port.Current, measure, result, port.ReadBeforeWrite, (AssemblyConfiguration.DoubleN)(AssemblyConfiguration.DummyClass)null);
                            break;
                        case 3://Globalstrahlung
                            result = PortIO.GetValueStrahlung(this._rs485Instance, port, out measure);
                            result = this.SetResult(port.Current, measure, result, port.ReadBeforeWrite, (AssemblyConfiguration.DoubleN)(AssemblyConfiguration.DummyClass)null);
                            break;
                        case 4://Luftstrom
                            result = PortIO.GetValueStroemung(this._rs485Instance, port, out measure);
                            result = this.SetResult(port.Current, measure, result, port.ReadBeforeWrite, (AssemblyConfiguration.DoubleN)(AssemblyConfiguration.DummyClass)null);
                            break;
                        case 5://Impulseingang
                            // For this port group the counting is handed to the port's
                            // Total_Impulse, which gets the merged result and the raw count.
                            result = PortIO.GetValueImpuls(this._rs485Instance, port, out measure, out iImpulse);
                            AssemblyPorts.Torvonix.ImpulsPortMfc p7 = (AssemblyPorts.Torvonix.ImpulsPortMfc)port;
                            result = this.SetResult(port.Current, measure, result, port.ReadBeforeWrite, (AssemblyConfiguration.DoubleN)(AssemblyConfiguration.DummyClass)null);
                            p7.Total_Impulse(result, iImpulse);
                            if (p7.Reset.Value == p7.Reset.Max)
                            {
                                //Reset flag must be set again
                                AssemblyConfiguration.ResultInfo resetResult = PortIO.SetConfiguration(this._rs485Instance, port, 37);
                                // Resetted records whether the re-sent configuration succeeded.
                                // The totalling code for Analog ports reads this flag on the next
                                // poll.
                                p7.Resetted = resetResult.CanContinue;
                            }
                            break;
                        case 7://Wmz-Eingang
                            AssemblyPorts.Torvonix.WmzPortMfc p9 = (AssemblyPorts.Torvonix.WmzPortMfc)port;
                            result = PortIO.GetValueImpuls(this._rs485Instance, port, out measure, out iImpulse);
                            // Liter scales both the rate and the count; Liter 0.5 turns a count of
                            // 40 into 20. With no Liter value the raw numbers are used.
                            AssemblyConfiguration.DoubleN d = p9.Liter.Value;
                            if (d.HasValue)
                            {
                                measure *= d.Value;
                                iImpulse *= d.Value;
                            }
                            result = this.SetResult(port.Current, measure, result, port.ReadBeforeWrite, (AssemblyConfiguration.DoubleN)(AssemblyConfiguration.DummyClass)null);

                            // On failure the totals stay as they are and the flow reading is
                            // skipped.
                            if (!result.CanContinue)
                            {
                                break;//Ausgang
                            }
                            // Total grows by how much the module counter rose since the last poll.
                            // Example: Total 500, TotStart 120, count 150 gives 530, and TotStart
                            // becomes 150. If the count drops to 10, the counter restarted, so 10
                            // is added, giving 510. After a reset, Total restarts at the raw
                            // count.
                            if (p9.Resetted)
                            {
                                iTotal = iImpulse;
                                if (port.Trace)
                                {
                                    MsgMfc.SendTraceMessage(port, "TotStart: " + iTotal, false);
                                }
                            }
                            else
                            {
                                iTotal = 0;
                                d = p9.Total.Value;
                                if (d.HasValue)
                                {
                                    d = p9.Total.Value;
                                    iTotal = (double)d.Value;
                                }

                                d = p9.TotStart.Value;
                                if (d.HasValue)
                                {
                                    d = p9.TotStart.Value;
                                    if (d.Value > iImpulse)
                                    {
                                        iTotal += iImpulse;
                                        if (port.Trace)
                                        {
                                            MsgMfc.SendTraceMessage(port, "PrimaryWert reset: " + iTotal + "; " + d.Value + " > " + iImpulse, false);
                                        }
                                    }
                                    else
                                    {
                                        iTotal += (iImpulse - (double)d.Value);
                                        if (port.Trace)
                                        {
                                            MsgMfc.SendTraceMessage(port, "PrimaryWert ok: " + iTotal + "; " + d.Value + " <= " + iImpulse, false);
                                        }
                                    }
                                }
                                else
                                {
                                    iTotal += iImpulse;
                                    if (port.Trace)
                                    {
                                        MsgMfc.SendTraceMessage(port, "PrimaryWert none: " + iTotal + "; " + iImpulse, false);
                                    }
                                }
                            }
                            // TotStart keeps the raw count as the base for the next poll.
                            p9.Total.SetValueFromPin(iTotal, port.ReadBeforeWrite);
                            p9.TotStart.SetValueFromPin(iImpulse, port.ReadBeforeWrite);


                            // A second reading for the flow connector DFCurrent. It is scaled by
                            // Liter the same way and added into DFTotal by the same rules.
                            result = PortIO.GetValueDurchfluss(this._rs485Instance, port, out measure, out iImpulse);
                            d = p9.Liter.Value;
                            if (d.HasValue)
                            {
                                measure *= d.Value;
                                iImpulse *= d.Value;
                            }
                            result = this.SetResult(p9.DFCurrent, measure, result, port.ReadBeforeWrite, (AssemblyConfiguration.DoubleN)(AssemblyConfiguration.DummyClass)null);

                            if (!result.CanContinue)
                            {
                                break;//Ausgang
                            }
                            // Resetted is cleared only here, after both totals restarted in the
                            // same call, and Reset goes back to Min so the reset is not repeated.
                            if (p9.Resetted)
                            {
                                p9.Resetted = false;
                                iTotal = iImpulse;
                                p9.Reset.Value = p9.Reset.Min;
                                if (port.Trace)
                                {
                                    MsgMfc.SendTraceMessage(port, "TotStart: " + iTotal, false);
                                }
                            }
                            else
                            {
                                iTotal = 0;
                                d = p9.DFTotal.Value;
                                if (d.HasValue)
                                {
                                    d = p9.DFTotal.Value;
                                    iTotal = (double)d.Value;
                                }

                                d = p9.DFTotStart.Value;
                                if (d.HasValue)
                                {
                                    d = p9.DFTotStart.Value;
                                    if (d.Value > iImpulse)
                                    {
                                        iTotal += iImpulse;
                                        if (port.Trace)
                                        {
                                            MsgMfc.SendTraceMessage(port, "PrimaryWert reset: " + iTotal + "; " + d.Value + " > " + iImpulse, false);
                                        }
                                    }
                                    else
                                    {
                                        iTotal += (iImpulse - (double)d.Value);
                                        if (port.Trace)
                                        {
                                            MsgMfc.SendTraceMessage(port, "PrimaryWert ok: " + iTotal + "; " + d.Value + " <= " + iImpulse, false);
                                        }
                                    }
                                }
                                else
                                {
                                    iTotal += iImpulse;
                                    if (port.Trace)
                                    {
                                        MsgMfc.SendTraceMessage(port, "PrimaryWert none: " + iTotal + "; " + iImpulse, false);
                                    }
                                }
                            }
                            p9.DFTotal.SetValueFromPin(iTotal, port.ReadBeforeWrite);
                            p9.DFTotStart.SetValueFromPin(iImpulse, port.ReadBeforeWrite);

                            // When Reset is at Max, code 40 is sent again. GetPortConfig maps 40
                            // to the Wmz ConfigType 7.
                            if (p9.Reset.Value == p9.Reset.Max)
                            {
                                //Reset flag must be set again
                                AssemblyConfiguration.ResultInfo resetResult = PortIO.SetConfiguration(this._rs485Instance, port, 40);
                                p9.Resetted = resetResult.CanContinue;
                            }

                            break;
                        case 0:
                            // ConfigType 0 and unknown values mark the connector ConfigError. The
                            // message is produced only on the first poll in that state.
                            if (port.Current.NullReason != AssemblyConfiguration.NullReasons.ConfigError)
                            {
                                result = new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.InvalidPortType, new string[] { AssemblyPorts.Torvonix.TemperaturePortType.None.ToString() });
                            }
                            port.Current.SetValueFromPin((AssemblyConfiguration.DoubleN)AssemblyConfiguration.NullReasons.ConfigError, port.ReadBeforeWrite);
                            break;
                        default:
                            if (port.Current.NullReason != AssemblyConfiguration.NullReasons.ConfigError)
                            {
                                result = new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.InvalidPortType, new string[] { port.ConfigType.ToString() });
                            }
                            port.Current.SetValueFromPin((AssemblyConfiguration.DoubleN)AssemblyConfiguration.NullReasons.ConfigError, port.ReadBeforeWrite);
                            break;
                    }
                }
                else if (port.PortType == AssemblyPorts.PortTypes.TemperatureCustom)
                {
                    // Reads a resistance and converts it through the port's scale list. The value
                    // starts as NoScaleResult.
                    AssemblyConfiguration.DoubleN scaledValue = (AssemblyConfiguration.DoubleN)AssemblyConfiguration.NullReasons.NoScaleResult;
                    AssemblyPorts.Torvonix.TemperaturePortCustomMfc p8 = (AssemblyPorts.Torvonix.TemperaturePortCustomMfc)port;
                    result = PortIO.GetValueWiderstand(this._rs485Instance, port, out measure);
                    if (result.MustStop)
                    {
                        port.Current.SetValueFromPin((AssemblyConfiguration.DoubleN)AssemblyConfiguration.NullReasons.ComError, port.ReadBeforeWrite);
                        return result;
                    }
                    else
                    {
                        // -272 = NoSensor
                        if (measure == -272)
                        {
                            if (port.Current.NullReason != AssemblyConfiguration.NullReasons.NoInputSensor)
                            {
                                result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.SensorNotConnected, true));
                            }
                            port.Current.SetValueFromPin((AssemblyConfiguration.DoubleN)AssemblyConfiguration.NullReasons.NoInputSensor, port.ReadBeforeWrite);
                        }
                        else if (measure == -273)
                        {
                            // -273 = NoResult
                            if (port.Current.NullReason != AssemblyConfiguration.NullReasons.NoInputResult)
                            {
                                result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.InputNotConnected, true));
                            }
                            port.Current.SetValueFromPin((AssemblyConfiguration.DoubleN)AssemblyConfiguration.NullReasons.NoInputResult, port.ReadBeforeWrite);
                        }
                        else if (p8.ScaleList.Count > 1)
                        {
                            // The conversion needs at least two points in the list. With one point
                            // or none, the connector gets NoScaleResult.
                            scaledValue = p8.ScaleList.ConvertLine(measure, port.Current.DecimalPlaces);

                            if (port.Trace)
                            {
                                MsgMfc.SendTraceMessage(this, "Messwert: " + scaledValue.Value + " von " + measure);
                            }

                            // The calibration is added after scaling. The range check here has no
                            // tolerance and no grace read, unlike SetResult.
                            AssemblyConfiguration.DoubleN kal = p8.Kalibri.Value;
                            if (kal != null && kal.HasValue)
                            {
                                scaledValue += kal.Value;
                            }

                            if (scaledValue < port.Current.Min || scaledValue > port.Current.Max)
                            {
                                port.Current.SetValueFromPin((AssemblyConfiguration.DoubleN)AssemblyConfiguration.NullReasons.OutOfRange, port.ReadBeforeWrite);
                                result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.ValueOutOfRange, new string[] { scaledValue.ToString(), port.GetModulInfo() }, true));
                            }
                            else
                            {
                                port.Current.SetValueFromPin(scaledValue, port.ReadBeforeWrite);
                            }
                        }
                        else
                        {
                            port.Current.SetValueFromPin((AssemblyConfiguration.DoubleN)AssemblyConfiguration.NullReasons.NoScaleResult, port.ReadBeforeWrite);
                        }
                    }
                }
                else if (port.PortType == AssemblyPorts.PortTypes.RaumTA)
                {
                    // Only ConfigType 1 is read. Other values mark ConfigError, with the message
                    // only on the first poll.
                    if (port.ConfigType == 1)
                    {
                        result = PortIO.GetValueTemperatur(this._rs485Instance, port, out measure);
                        if (result.MustStop)
                        {
                            port.Current.SetValueFromPin((AssemblyConfiguration.DoubleN)AssemblyConfiguration.NullReasons.ComError, port.ReadBeforeWrite);
                            return result;
                        }

                        AssemblyPorts.Torvonix.RaumTAPortMfc prta = (AssemblyPorts.Torvonix.RaumTAPortMfc)port;
                        // The reading falls into a mode band. 0 to 50 gives Modus 4 and the value
                        // as it is; above 50 to 100 gives Modus 3 and the value minus 50; above
                        // 100 to 150 gives Modus 2 and the value minus 100. Example: 73.5 gives
                        // Modus 3 and 23.5 plus Kalibri. Sentinels, negatives and values above 150
                        // give Modus 1 and NoInputResult.
                        if (measure == -272 || measure == -273 || measure < 0 || measure > 150)
                        {
                            prta.Modus.SetValueFromPin((AssemblyConfiguration.DoubleN)1, port.ReadBeforeWrite);
                            prta.Current.SetValueFromPin((AssemblyConfiguration.DoubleN)AssemblyConfiguration.NullReasons.NoInputResult, port.ReadBeforeWrite);
                        }
                        else if (measure <= 50)
                        {
                            //Raum, Aussen -50 - +50°C
                            prta.Modus.SetValueFromPin((AssemblyConfiguration.DoubleN)4F, port.ReadBeforeWrite);
                            AssemblyConfiguration.DoubleN val2 = prta.Kalibri.Value;
                            if (val2.HasValue)
                            {
                                measure += val2.Value;
                            }

                            prta.Current.SetValueFromPin((AssemblyConfiguration.DoubleN)measure, port.ReadBeforeWrite);
                        }
                        else if (measure <= 100)
                        {
                            measure -= 50;
                            //Aussen - Raum
                            prta.Modus.SetValueFromPin((AssemblyConfiguration.DoubleN)3F, port.ReadBeforeWrite);
                            AssemblyConfiguration.DoubleN val2 = prta.Kalibri.Value;
                            if (val2.HasValue)
                            {
                                measure += val2.Value;
                            }

                            prta.Current.SetValueFromPin((AssemblyConfiguration.DoubleN)measure, port.ReadBeforeWrite);
                        }
                        else if (measure <= 150)
                        {
                            measure -= 100;
                            //Aussen
                            prta.Modus.SetValueFromPin((AssemblyConfiguration.DoubleN)2F, port.ReadBeforeWrite);
                            AssemblyConfiguration.DoubleN val2 = prta.Kalibri.Value;
                            if (val2.HasValue)
                            {
                                measure += val2.Value;
                            }

                            prta.Current.SetValueFromPin((AssemblyConfiguration.DoubleN)measure, port.ReadBeforeWrite);
                        }
                    }
                    else
                    {
                        if (port.Current.NullReason != AssemblyConfiguration.NullReasons.ConfigError)
                        {
                            result = new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.InvalidConfigType, new string[] { port.ConfigType.ToString() });
                        }
                        port.Current.SetValueFromPin((AssemblyConfiguration.DoubleN)AssemblyConfiguration.NullReasons.ConfigError, port.ReadBeforeWrite);
                    }
                }
                else if ((port.PortType == AssemblyPorts.PortTypes.Analog || port.PortType == AssemblyPorts.PortTypes.FastDI))
                {
                    // Configurations 2 and 7 use the output variant of SetResult. The input
                    // configurations use the calibrated variant without a calibration value.
                    switch (port.ConfigType)
                    {
                        case 2://0-10V Ausgang Ist
                            result = PortIO.GetValueAusgang_010V(this._rs485Instance, port, out measure);
                            result = this.SetResult(port.Current, measure, result, port.ReadBeforeWrite);
                            break;
                        case 1:
                            result = PortIO.GetValueEingang_010V(this._rs485Instance, port, out measure);
                            result = this.SetResult(port.Current, measure, result, port.ReadBeforeWrite, (AssemblyConfiguration.DoubleN)(AssemblyConfiguration.DummyClass)null);
                            break;
                        case 3:
                            result = PortIO.GetValueEingang_420MA(this._rs485Instance, port, out measure);
                            result = this.SetResult(port.Current, measure, result, port.ReadBeforeWrite, (AssemblyConfiguration.DoubleN)(AssemblyConfiguration.DummyClass)null);
                            break;
                        case 7:
                            result = PortIO.GetValueAusgang_PWM(this._rs485Instance, port, out measure);
                            result = this.SetResult(port.Current, measure, result, port.ReadBeforeWrite);
                            break;
                        case 6:
                            result = PortIO.GetValueEingang_PWM(this._rs485Instance, port, out measure);
                            result = this.SetResult(port.Current, measure, result, port.ReadBeforeWrite, (AssemblyConfiguration.DoubleN)(AssemblyConfiguration.DummyClass)null);
                            break;
                        case 4:
                            result = PortIO.GetValueStroemung(this._rs485Instance, port, out measure);
                            result = this.SetResult(port.Current, measure, result, port.ReadBeforeWrite, (AssemblyConfiguration.DoubleN)(AssemblyConfiguration.DummyClass)null);
                            break;
                        case 5:
                            result = PortIO.GetValueImpuls(this._rs485Instance, port, out measure, out iImpulse);
                            AssemblyPorts.Torvonix.AnalogPortMfc pi5 = (AssemblyPorts.Torvonix.AnalogPortMfc)port;
                            result = this.SetResult(port.Current, measure, result, port.ReadBeforeWrite, (AssemblyConfiguration.DoubleN)(AssemblyConfiguration.DummyClass)null);
                            if (!result.CanContinue)
                            {
                                break;
                            }
                            // The same counter totalling as the Wmz branch. Here Resetted is
                            // cleared in the same block that restarts the total.
                            if (pi5.Resetted)
                            {
                                pi5.Resetted = false;
                                iTotal = iImpulse;
                                pi5.Reset.Value = pi5.Reset.Min;
                                if (port.Trace)
                                {
                                    MsgMfc.SendTraceMessage(port, "TotStart: " + iTotal, false);
                                }
                            }
                            else
                            {
                                iTotal = 0;
                                AssemblyConfiguration.DoubleN d = pi5.Total.Value;
                                if (d.HasValue)
                                {
                                    d = pi5.Total.Value;
                                    iTotal = (double)d.Value;
                                }

                                d = pi5.TotStart.Value;
                                if (d.HasValue)
                                {
                                    d = pi5.TotStart.Value;
                                    if (d.Value > iImpulse)
                                    {
                                        iTotal += iImpulse;
                                        if (port.Trace)
                                        {
                                            MsgMfc.SendTraceMessage(port, "Zaehlerstand reset: " + iTotal + "; " + d.Value + " > " + iImpulse, false);
                                        }
                                    }
                                    else
                                    {
                                        iTotal += (iImpulse - (double)d.Value);
                                        if (port.Trace)
                                        {
                                            MsgMfc.SendTraceMessage(port, "Zaehlerstand ok: " + iTotal + "; " + d.Value + " <= " + iImpulse, false);
                                        }
                                    }
                                }
                                else
                                {
                                    iTotal += iImpulse;
                                    if (port.Trace)
                                    {
                                        MsgMfc.SendTraceMessage(port, "Zaehlerstand none: " + iTotal + "; " + iImpulse, false);
                                    }
                                }
                            }
                            pi5.Total.SetValueFromPin(iTotal, port.ReadBeforeWrite);
                            pi5.TotStart.SetValueFromPin(iImpulse, port.ReadBeforeWrite);
                            // Re-arms with 37, the code SetPortConfig sends for ConfigType 5.
                            if (pi5.Reset.Value == pi5.Reset.Max)
                            {
                                //Reset flag must be set again
                                AssemblyConfiguration.ResultInfo resetResult = PortIO.SetConfiguration(this._rs485Instance, port, 37);
                                pi5.Resetted = resetResult.CanContinue;
                            }

                            break;
                        case 0:
                            if (port.Current.NullReason != AssemblyConfiguration.NullReasons.ConfigError)
                            {
                                result = new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.InvalidPortType, new string[] { AssemblyPorts.Torvonix.AnalogPortType.None.ToString() });
                            }
                            port.Current.SetValueFromPin((AssemblyConfiguration.DoubleN)AssemblyConfiguration.NullReasons.ConfigError, port.ReadBeforeWrite);
                                break;
                        default:
                            if (port.Current.NullReason != AssemblyConfiguration.NullReasons.ConfigError)
                            {
                                result = new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.InvalidPortType, new string[] { port.ConfigType.ToString() });
                            }
                            port.Current.SetValueFromPin((AssemblyConfiguration.DoubleN)AssemblyConfiguration.NullReasons.ConfigError, port.ReadBeforeWrite);
                                break;
                    }
                }
                else if (port.PortType == AssemblyPorts.PortTypes.Mixing)
                {
                    AssemblyPorts.Torvonix.MixingPortMfc p12 = (AssemblyPorts.Torvonix.MixingPortMfc)port;
                    // ConfigType 1, 2 and 5 read a temperature, 3 reads radiation and 4 uses
                    // GetValueEingang_010V. All of them apply the port's Kalibri.
                    switch (port.ConfigType)
                    {
                        case 1:
                        case 2:
                        case 5:
                            result = PortIO.GetValueTemperatur(this._rs485Instance, port, out measure);
                            result = this.SetResult(port.Current, measure, result, port.ReadBeforeWrite, p12.Kalibri.Value);
                            break;
                        case 3:
                            result = PortIO.GetValueStrahlung(this._rs485Instance, port, out measure);
                            result = this.SetResult(port.Current, measure, result, port.ReadBeforeWrite, p12.Kalibri.Value);
                            break;
                        case 4:
                            result = PortIO.GetValueEingang_010V(this._rs485Instance, port, out measure);
                            result = this.SetResult(port.Current, measure, result, port.ReadBeforeWrite, p12.Kalibri.Value);
                            break;
                        case 0:
                            if (port.Current.NullReason != AssemblyConfiguration.NullReasons.ConfigError)
                            {
                                result = new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.InvalidPortType, new string[] { AssemblyPorts.Torvonix.MixingPortType.None.ToString() });
                            }
                            port.Current.SetValueFromPin((AssemblyConfiguration.DoubleN)AssemblyConfiguration.NullReasons.ConfigError, port.ReadBeforeWrite);
                            break;
                        default:
                            if (port.Current.NullReason != AssemblyConfiguration.NullReasons.ConfigError)
                            {
                                result = new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.InvalidPortType, new string[] { port.ConfigType.ToString() });
                            }
                            port.Current.SetValueFromPin((AssemblyConfiguration.DoubleN)AssemblyConfiguration.NullReasons.ConfigError, port.ReadBeforeWrite);
                            break;
                    }
                }
                else if (port.PortType == AssemblyPorts.PortTypes.Thermo)
                {
                    // Thermo ports have no configuration switch. They are always read as a
                    // temperature without calibration.
                    result = PortIO.GetValueTemperatur(this._rs485Instance, port, out measure);
                    result = this.SetResult(port.Current, measure, result, port.ReadBeforeWrite, (AssemblyConfiguration.DoubleN)(AssemblyConfiguration.DummyClass)null);
                }
                else if (port.PortType == AssemblyPorts.PortTypes.CpuPID || port.PortType == AssemblyPorts.PortTypes.CpuPID010V)
                {
                    // The same sub-port numbers as SetPortConfig: 1, 2 and 6 (plus 8 for
                    // CpuPID010V) at address 6, and 3, 4 and 7 at address 7.
                    ushort portPhase = 0;
                    ushort portVentil = 0;
                    int readCycle = 0;
                    ushort portTemperature;
                    ushort portStroemung;
                    if (port.MAddress == 6)
                    {
                        portTemperature = 1;
                        portStroemung = 2;
                        portPhase = 6;
                        if (port.PortType == AssemblyPorts.PortTypes.CpuPID010V)
                        {
                            portVentil = 8;
                        }
                        // The counters are kept per address, not per module, so every port with
                        // address 6 on this connection shares one counter.
                        readCycle = this._pid1ReadCycle;
                    }
                    else if (port.MAddress == 7)
                    {
                        portTemperature = 3;
                        portStroemung = 4;
                        portPhase = 7;
                        readCycle = this._pid2ReadCycle;
                    }
                    else
                    {
                        return new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.AddressOutOfRange, new string[] { " CPU-PID (6 or 7)" });
                    }
                    AssemblyPorts.Torvonix.CpuPIDPortMfc cpuPort = (AssemblyPorts.Torvonix.CpuPIDPortMfc)port;
                    // The temperature is read on every call. A MustStop result here ends the call
                    // before the less frequent readings.
                    result = PortIO.GetValueTemperatur(this._rs485Instance, port, portTemperature, out measure);
                    result = this.SetResult(cpuPort.Current, measure, result, port.ReadBeforeWrite, (AssemblyConfiguration.DoubleN)(AssemblyConfiguration.DummyClass)null);
                    if (result.MustStop)
                    {
                        return result;
                    }

                    // Phase and valve are read when the counter is even, and flow when it is
                    // divisible by 3. The counter runs 0 to 6; at 6 both readings happen, it
                    // resets to 0 and is then incremented to 1. After the first round the values 1
                    // to 6 repeat: phase at 2, 4 and 6, flow at 3 and 6.
                    if (readCycle % 2 == 0)
                    {
                        AssemblyConfiguration.ResultInfo localResult = PortIO.GetValueBaseAusgang(this._rs485Instance, port, portPhase, out measure);
                        localResult = this.SetResult(cpuPort.Phase, measure, localResult, port.ReadBeforeWrite);
                        result = AssemblyConfiguration.ResultInfo.Add(result, localResult);
                        if (result.MustStop)
                        {
                            return result;
                        }

                        AssemblyPorts.Torvonix.CpuPID010VPortMfc cpuPort010V = port as AssemblyPorts.Torvonix.CpuPID010VPortMfc;
                        if (cpuPort010V != null)
                        {
                            localResult = PortIO.GetValueAusgang_010V(this._rs485Instance, port, portVentil, out measure);
                            localResult = this.SetResult(cpuPort010V.Ventil, measure, localResult, port.ReadBeforeWrite);
                            result = AssemblyConfiguration.ResultInfo.Add(result, localResult);
                            if (result.MustStop)
                            {
                                return result;
                            }
                        }
                    }

                    if (readCycle % 3 == 0)
                    {
                        AssemblyConfiguration.ResultInfo localResult = PortIO.GetValueStroemung(this._rs485Instance, port, portStroemung, out measure);
                        localResult = this.SetResult(cpuPort.Stroemung, measure, localResult, port.ReadBeforeWrite, (AssemblyConfiguration.DoubleN)(AssemblyConfiguration.DummyClass)null);
                        result = AssemblyConfiguration.ResultInfo.Add(result, localResult);
                        if (result.MustStop)
                        {
                            return result;
                        }

                        if (readCycle >= 6)
                        {
                            readCycle = 0;
                        }
                    }
                    // The incremented counter is written back to the field for the port's address.
                    readCycle++;
                    if (port.MAddress == 6)
                    {
                        this._pid1ReadCycle = readCycle;
                    }
                    else if (port.MAddress == 7)
                    {
                        this._pid2ReadCycle = readCycle;
                    }
                }
                else if (port.PortType == AssemblyPorts.PortTypes.Phase || port.PortType == AssemblyPorts.PortTypes.TimePhase)
                {
                    // Phase values are read with the output variant of SetResult: -1 means no
                    // result, and no tolerance applies.
                    result = PortIO.GetValueBaseAusgang(this._rs485Instance, port, out measure);
                    result = this.SetResult(port.Current, measure, result, port.ReadBeforeWrite);

                }
                else if (port.PortType == AssemblyPorts.PortTypes.Relais || port.PortType == AssemblyPorts.PortTypes.TimeRelais)
                {
                    result = PortIO.GetValueBaseAusgang(this._rs485Instance, port, out measure);
                    if (result.CanContinue)
                    {
                        // Only 100 and 0 are valid relay readings. Anything else becomes
                        // OutOfRange, reported once for as long as that state lasts.
                        if (measure == 100)
                        {
                            port.Current.SetValueFromPin((AssemblyConfiguration.DoubleN)port.Current.Max, port.ReadBeforeWrite);
                        }
                        else if (measure == 0)
                        {
                            port.Current.SetValueFromPin((AssemblyConfiguration.DoubleN)port.Current.Min, port.ReadBeforeWrite);
                        }
                        else
                        {
                            if (port.Current.NullReason != AssemblyConfiguration.NullReasons.OutOfRange)
                            {
                                result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.ValueOutOfRange, new string[] { measure.ToString(), port.GetModulInfo() }, true));
                            }
                            port.Current.SetValueFromPin((AssemblyConfiguration.DoubleN)AssemblyConfiguration.NullReasons.OutOfRange, port.ReadBeforeWrite);
                        }
                    }
                    else
                    {
                        // A failed read writes ComError at once, without a grace read.
                        port.Current.SetValueFromPin((AssemblyConfiguration.DoubleN)AssemblyConfiguration.NullReasons.ComError, port.ReadBeforeWrite);
                    }
                }
                else
                {
                    result = new AssemblyConfiguration.ResultInfo(AssemblyConfiguration.SystemMessageId.InvalidPortType, new string[] { port.PortType.ToString() }, true);
                }
            }
            catch (Exception exc)
            {
                result = AssemblyConfiguration.ResultInfo.Add(result, new AssemblyConfiguration.ResultInfo(exc, new string[] { "TorvonixRS485ComPort.GetPortValueOhneFirmwarendung" }));
            }
            
            // Traces the final value of port.Current after every path that reached the try,
            // including failures.
            if (port.Trace)
            {
                MsgMfc.SendMessage(port, AssemblyConfiguration.SystemMessageId.ActualPortValue, new string[] { port.Current.Value.ToString() });
            }
            return result;
        }

        #endregion 

        #endregion Methods 
		 
    }
}
