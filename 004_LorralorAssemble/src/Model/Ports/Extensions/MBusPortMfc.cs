using System;
using System.Linq;
using System.IO;

using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// Modbus Konfiguration des MBusPortMfc
    /// </summary>
    public class ModbusPortConfig : Lorralor.Assemble.Model.Serializer.ISerializableList
    {
        #region SerializeMfc Fields

        public ModbusPortConfigItem[] Items = new ModbusPortConfigItem[] { };

        #endregion


        /// <summary>
        /// Initializes a new instance of the <see cref="ModbusPortConfig"/> class.
        /// </summary>
        public ModbusPortConfig() { }


        #region ISerializableList Members


        /// <summary>
        /// Setzt die von dieser Umgebung jeweils unterstützte Kompatibilität, als Hilfestellung für die
        /// konkrete Serializer Klasse
        /// </summary>
        /// <param name="version">Version.</param>
        public void SetSerializeCompatiblity(Lorralor.Assemble.Model.Connect.SerializeVersion version)
        {
            for (int i = 0; i < this.Items.Length; i++)
            {
                ModbusPortConfigItem item = this.Items[i];
                // Null entries are skipped, so a partially filled array can still receive the
                // version.
                if (item != null)
                    item.SetSerializeCompatiblity(version);
            }
        }


        /// <summary>
        /// Erzeugt ein neues Array mit iCount Items
        /// </summary>
        /// <param name="iCount">I count.</param>
        public void Create(Int32 iCount)
        {
            // Every slot is filled with a new item, so after Create the array holds no null
            // entries; a negative count throws.
            this.Items = new ModbusPortConfigItem[iCount];
            for (Int32 i = 0; i < this.Items.Length; i++)
                this.Items[i] = new ModbusPortConfigItem();
        }

        /// <summary>
        /// Gets all items as Array. The Serializer can cast/convert it to any type of Array he expects
        /// </summary>
        public Array Array { get { return this.Items; } }

        #endregion
    }


    /// <summary>
    /// Konfigurationsdetails des MBusPortMfc für Firefly Linux
    /// </summary>
    public class MBusPortMfc : Lorralor.Assemble.Model.Ports.BasicPortBaseMfc, ITimedGetValue, Lorralor.Assemble.Model.Serializer.ISerializeMfc, IDisposable, IModbusPortConfig
    {
        #region SerializeMfc Fields

        /// <summary>
        /// Version tag written ahead of the serialized port data; changing it makes earlier saved
        /// data unreadable by DeSerialize.
        /// </summary>
        byte VERSION = 0x01;
        #endregion

        #region IModbusPortConfig, BasicPortBaseMfc Members

        public Lorralor.Assemble.Model.Communication.MBus.VariableDataResponse MultiMessagePart = null;

        /// <summary>
        /// Control Nr 11. triggers a GetPortValue when set to Max
        /// </summary>
        private Lorralor.Assemble.Model.Connect.PortConnector conRefreshTrigger = null;



        public Lorralor.Assemble.Model.Communication.MBus.CFields MultiMessageNextCommand = Lorralor.Assemble.Model.Communication.MBus.CFields.CF7B;
        private ModbusPortConfig MBConfig = new ModbusPortConfig();
        private MBusPortConfig ValueConfig = new MBusPortConfig();
        public Lorralor.Assemble.Model.Connect.PortConnector[] MultiInputs = new Lorralor.Assemble.Model.Connect.PortConnector[0];

        /// <summary>Gets the modbus config.</summary>
        public ModbusPortConfig ModbusConfig { get { return MBConfig; } }
        /// <summary>Gets the config.</summary>
        public MBusPortConfig Config { get { return ValueConfig; } }

        /// <summary>
        /// Initialisiert die Connectoren.
        /// Wird in jedem Konstruktor aufgerufen
        /// </summary>
        void InitMBusPortMfc()
        {
            // 43200 seconds is 12 hours; TimedGetValue counts it down in steps of 60.
            GetValueInterval = 43200;//Default jeden 12h
        
            CanChangeConfig = false;
            Current = new Lorralor.Assemble.Model.Connect.PortConnector(this, 1, false, true, Lorralor.Assemble.Model.Connect.PortConnectorValueTypes.Number);
            Current.CanChangeLimits = false;
            // Trigger and value connectors start at Min so that the first change of the trigger to
            // Max counts as a refresh request.
            Current.Value = Current.Min;
            Current.CanSend2Flash = false;

            conRefreshTrigger = new Lorralor.Assemble.Model.Connect.PortConnector(this, 11, false, false, Lorralor.Assemble.Model.Connect.PortConnectorValueTypes.Number);
            conRefreshTrigger.CanChangeLimits = false;
            conRefreshTrigger.Value = conRefreshTrigger.Min;
            conRefreshTrigger.CanSend2Flash = false;

            ConnectorList.Add(Current);
            ConnectorList.Add(conRefreshTrigger);

            ConnectorCountChanged += new Lorralor.Assemble.Model.Common.RssEventHandler(HandleConnectorCountChanged);
            // Setting the count after the handler is attached makes it the path through which
            // multi-inputs are managed; with the count starting at zero nothing is created yet.
            ConnectorCount = 0;

        }

        /// <summary>
        /// Von der UI aus können wir festlegen welche AdressKombinationen benötigt werden
        /// </summary>
        public enum Connectors : byte
        {
            ///<summary>Gibt den eigentlichen Konstantenwert am Port </summary>
            Current = 1,
            /// <summary>Freigabe des Ports</summary>
            Freigabe = 2,
            /// <summary>Wird dieser Port auf Max gesetzt, wird ein GetValue ausgeführt</summary>
            Refresh = 11,
            /// <summary>Das sind die Konnectoren, welche den MBusAdresspacken entsprechen</summary>
            MultiInputs = 32

        }

        /// <summary>
        /// Legt die resultierenden InputPorts an.
        /// </summary>
        /// <param name="c">The c.</param>
        void HandleConnectorCountChanged(object c)
        {
            // The multi-input array is passed by ref because managing the connectors may replace
            // it to match ConnectorCount.
            ManageMultiPortConnector(ref MultiInputs, new CreateMultiPortConnector(CreateConnector));
        }

        /// <summary>
        /// Called if ConnectorCount changed.
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        PortConnector CreateConnector(int i)
        {
            // Multi-input connector numbers start at 32, so index i becomes connector 32 + i; the
            // byte cast wraps for indexes of 224 and above.
            PortConnector c = new PortConnector(this, (Byte)( (Byte ) Connectors.MultiInputs + (Byte)i), false, true, PortConnectorValueTypes.ByteEnum_2);
            // The connector is created as ByteEnum_2 and then immediately switched to a scalable
            // number with the full Int32 range and 3 decimals.
            c.SetValueTypeOrLimits(PortConnectorValueTypes.Number, (Double)Int32.MinValue, (Double)Int32.MaxValue, 3, true);
            c.CanScale = true;
            return c;
        }


        /// <summary>
        /// Values the config changed.
        /// </summary>
        /// <param name="config">The config.</param>
        public void LoadMBusConfig(MBusPortConfig config)
        {
            ValueConfig = config;
            ValueConfigChanged();
        }


        /// <summary>
        /// Nimmt das geerbte LoadConfig außer Betrieb so dass der ValueConfig hier stimmt
        /// </summary>
        /// <param name="pConfig"></param>
        public override void LoadConfig(Byte[] pConfig)
        {
            // Deserializing into a fresh object means a failing stream leaves the current
            // ValueConfig unchanged.
            MBusPortConfig _config = new MBusPortConfig();

            using (MemoryStream ms = new MemoryStream(pConfig))
            {
                FunctionBlock.Serializer.DeSerialize(ms, _config);
            }
            // Replacing ValueConfig must be followed by ValueConfigChanged so the multi-input
            // connectors match the new address count.
            ValueConfig = _config;
            ValueConfigChanged();
        }


        /// <summary>
        /// Passt den ConnectorCount an die Konfiguration an
        /// </summary>
        void ValueConfigChanged()
        {
            // The connector count always follows the number of configured addresses; an empty
            // configuration yields zero multi-inputs.
            ConnectorCount = (UInt16)ValueConfig.Array.Length;
        }

        /// <summary>
        /// Jemand (UI oder im DesignMode die Manager DLL) will die PortRowTitel updaten (z.B. nach einer FBX Load Aktion)
        /// </summary>
        public void UpdateConnectors()
        {
        }


        /// <summary>
        /// Überschrieben, um allenfalls Changed zu feuern...
        /// </summary>
        public override UInt16 ConnectorCount
        {
            get { return base.ConnectorCount; }
            set
            {
                // The change event fires only on a real change, so setting the same count again
                // does not rebuild the multi-input connectors.
                if (value != _connectorCount)
                {
                    _connectorCount = value;
                    SignalConnectorCountChanged();
                }
            }
        }

        #endregion


        /// <summary>
        /// Initializes a new instance of the <see cref="MBusPortMfc"/> class.
        /// </summary>
        /// <param name="parent">The parent.</param>
        /// <param name="iMAddress">MAdr</param>
        /// <param name="portType">Type of the port.</param>
        public MBusPortMfc(Lorralor.Assemble.Model.Modules.AnyModulMfc parent, UInt16 iMAddress, Lorralor.Assemble.Model.Ports.PortTypes portType)
            : base(parent, iMAddress, portType)
        {
            InitMBusPortMfc();
        }

        /// <summary>
        /// Initializes a new instance of the class mit PortType = MBus
        /// </summary>
        /// <param name="parent">The parent.</param>
        /// <param name="iMAddress">MAdr</param>
        public MBusPortMfc(Lorralor.Assemble.Model.Modules.AnyModulMfc parent, UInt16 iMAddress)
            : base(parent, iMAddress, Lorralor.Assemble.Model.Ports.PortTypes.MBus)
        {
            InitMBusPortMfc();
        }


        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="fb">pParent als FBMfc</param>
        /// <param name="iFBAddress">FBAdr</param>
        public MBusPortMfc(Lorralor.Assemble.Model.Connect.FunctionBlockMfc fb, UInt16 iFBAddress)
            : base(fb, iFBAddress, Lorralor.Assemble.Model.Ports.PortTypes.MBus)
        {
            InitMBusPortMfc();
        }

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="fb">pParent als FB</param>
        /// <param name="iFBAddress">FBAdr</param>
        /// <param name="portType">Type of the pPort.</param>
        public MBusPortMfc(Lorralor.Assemble.Model.Connect.FunctionBlockMfc fb, UInt16 iFBAddress, Lorralor.Assemble.Model.Ports.PortTypes portType)
            : base(fb, iFBAddress, portType)
        {
            InitMBusPortMfc();
        }



        #region ModulMfc Events

        /// <summary>
        /// Disposes of the resources (other than memory) used by the port.
        /// </summary>
        public override void Dispose()
        {
            // The handler is detached before the connectors are disposed, so disposal cannot
            // trigger a rebuild of the multi-inputs.
            ConnectorCountChanged -= new Lorralor.Assemble.Model.Common.RssEventHandler(HandleConnectorCountChanged);
            DisposeConnector(ref conRefreshTrigger);
            DisposeConnectors(MultiInputs);

            base.Dispose();
        }

        #endregion

        #region PortMfc Base Events

        /// <summary>
        /// Erstellt bei Freigabe allenfalls einen neuen Socket am OblerioModbusComPort
        /// </summary>
        public override void OnFreigabeChanged()
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                base.OnFreigabeChanged();

                // A new socket is only created when the port is enabled and the module's port is a
                // Oblerio Modbus port.
                if (this.FreigabeEuI && this.Modul != null && this.Modul.ComPort != null && this.Modul.ComPort is Lorralor.Assemble.Model.Communication.Oblerio.OblerioModbusComPort)
                {
                    //we know we are working for FireFly. So a FireFly ModbusComPort is the desired ComPort type
                    Lorralor.Assemble.Model.Communication.Oblerio.OblerioModbusComPort mbusPort = (Lorralor.Assemble.Model.Communication.Oblerio.OblerioModbusComPort)this.Modul.ComPort;
                    // An established tunnel reuses its connection; without a DataModul or tunnel a
                    // fresh socket is opened for the module.
                    if (Modul.Parameter == null)
                        mbusPort.MBusInitializeModul(Modul);
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(LockObject);

            }
        }

        /// <summary>
        /// Löst bei Refresh Connector = Max einen GetPortValue aus.
        /// </summary>
        /// <param name="connector"></param>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            // Locks are always taken in the order port lock, then connection lock, and released in
            // reverse; GetPortValue and SetPortValue use the same order, so the nested
            // GetPortValue call below re-enters locks this thread already holds.
            MonitorExt.Enter2(LockObject, this);
            if (this.Modul == null)
            {
                try
                {
                    base.ConnectorValueChanged(connector);
                }
                finally
                {
                    System.Threading.Monitor.Exit(LockObject);
                }
                return;
            }
            MonitorExt.Enter2(Modul.ConnectionObject.LockObject, this);
            try
            {
                base.ConnectorValueChanged(connector);

                if (connector == conRefreshTrigger)/*Damit Generic WCOM.GetValue ausgelöst werden kann*/
                {
                    // Only the transition to exactly Max triggers a read; a null value or any
                    // other value is ignored.
                    if (conRefreshTrigger.Value.HasValue && conRefreshTrigger.Value == conRefreshTrigger.Max)
                    {
                        if (Trace)
                            MsgMfc.SendTraceMessage(this, "Connector ValueChanged erkannt, break GetPortValue from Class MBusPortMfc (Die tiefer geschachtelte Acess Ebene im Oblerio Port (Smart D8) übernimmt den Einstieg IFF IsTrunnelEstablished)");
                        GetPortValue();
                    }
                }
            }
            catch (Exception pExept)
            {
                // Exceptions from the read are reported against the connector and swallowed, so a
                // failing meter does not propagate out of the value-changed notification.
                Lorralor.Assemble.Model.Communication.MsgMfc.SendCVCException(connector, pExept);
            }
            finally
            {
                System.Threading.Monitor.Exit(Modul.ConnectionObject.LockObject);
                System.Threading.Monitor.Exit(LockObject);
            }
        }


        /// <summary>
        /// Holt die Werte über den ComPort des Moduls.
        /// </summary>
        /// <returns></returns>
        public override bool GetPortValue()
        {
            MonitorExt.Enter2(LockObject, this);
            MonitorExt.Enter2(this.Modul.ConnectionObject.LockObject, this);
            try
            {
                if (!FreigabeEIC)
                    return false;

                // _isReading blocks SetPortValue while a read is in progress. It is reset on both
                // return paths below and also in the finally block if the call throws.
                this._isReading = true;
                //Request
                if (Modul.ComPort != null)
                {
                    ResultInfo result = ResultInfo.OK;
                    // Module type 649 on a Oblerio Modbus port uses the dedicated M-Bus request;
                    // every other combination goes through the generic port read.
                    if (Modul.ModulType == 649 && Modul.ComPort is Lorralor.Assemble.Model.Communication.Oblerio.OblerioModbusComPort)
                    {
                        if (Trace)
                            MsgMfc.SendTraceMessage(this, "Connector ValueChanged erkannt, break GetMBusValue from Class MBusPortMfc");
                        result = ((Lorralor.Assemble.Model.Communication.Oblerio.OblerioModbusComPort)Modul.ComPort).MBusGetPortValue(this);
                    }
                    else
                    {
                        if (Trace)
                            MsgMfc.SendTraceMessage(this, "Connector ValueChanged erkannt, break GetPortValue from Class MBusPortMfc (fremde Ports)");
                        result = this.Modul.ComPort.GetPortValue(this);
                    }
                    Lorralor.Assemble.Model.Communication.MsgMfc.SendResult(this, result, Trace, false);

                    this._isReading = false;
                    return result.CanContinue;
                }

                this._isReading = false;
                return false;
            }
            finally
            {
                this._isReading = false;
                System.Threading.Monitor.Exit(this.Modul.ConnectionObject.LockObject);
                System.Threading.Monitor.Exit(LockObject);
            }

        }

        /// <summary>
        /// Sendet den Wert über den ComPort des Moduls.
        /// </summary>
        /// <returns></returns>
        public override bool SetPortValue()
        {
            MonitorExt.Enter2(LockObject, this);
            MonitorExt.Enter2(this.Modul.ConnectionObject.LockObject, this);
            try
            {

                if (!FreigabeErr)
                    return false;
                // Writes are refused while a read is running and return false without contacting
                // the port.
                if (!_isReading)
                {
                    if (Modul.ComPort != null)
                    {
                        ResultInfo result = this.Modul.ComPort.SetPortValue(this);
                        if (result.CanContinue)
                            SetValueOkTicks = System.DateTime.Now.Ticks;

                        return result.CanContinue;
                    }

                    return false;
                }
                return false;

            }
            finally
            {
                System.Threading.Monitor.Exit(this.Modul.ConnectionObject.LockObject);
                System.Threading.Monitor.Exit(LockObject);
            }
        }

        /// <summary>
        /// Called by function block thread.
        /// Please implement timed specific task for this connector here.
        /// Is the instance GetValueInterval = 0 there will be no situation where TimedGetValue will called!
        /// </summary>
        public override bool TimedGetValue()
        {
            // Modul is checked before locking because its ConnectionObject lock is taken next and
            // would throw on null.
            if (this.Modul == null)
                return false;
            MonitorExt.Enter2(LockObject, this);
            MonitorExt.Enter2(this.Modul.ConnectionObject.LockObject, this);
            try
            {
                if (!FreigabeEIC)
                    return false;


                Boolean result = false;
                // An interval below 1 switches timed reading off entirely; the countdown is left
                // untouched.
                if (GetValueInterval < 1)
                {
                    if (Trace)
                        MsgMfc.SendTraceMessage(this, "TimedGetValue() --> Abort");
                    return result;
                }

                // A countdown below 2 triggers a read and reloads it with GetValueInterval;
                // otherwise it drops by 60 per call. With the default 43200 and one call per
                // minute, a read happens about every 720 calls, roughly every 12 hours.
                if (_getTimedValueCount < 2)
                {
                    if (Trace)
                        MsgMfc.SendTraceMessage(this, "TimedGetValue() --> GetPortValue()");
                    _getTimedValueCount = GetValueInterval;
                    result = GetPortValue();
                }
                else
                {
                    // Returning true here reports that polling was merely postponed, not that a
                    // value was read, so the caller does not treat a skipped cycle as a failure.
                    result = true;//Es geht also darum das Polling um diese Zeit hinauszögern. Nicht ob der Wert geholt wird
                    _getTimedValueCount-=60;
                    if (Trace)
                        Lorralor.Assemble.Model.Communication.MsgMfc.SendTraceMessage(this, "TimedGetValue() --> Count: " + _getTimedValueCount.ToString() + " (OK)");
                }

                return result;
            }
            finally
            {
                System.Threading.Monitor.Exit(this.Modul.ConnectionObject.LockObject);
                System.Threading.Monitor.Exit(LockObject);
            }

        }

        #endregion

        #region ISerializeMfc PortBaseMfc Members

        /// <summary>
        /// Sets the serialize compatiblity.
        /// </summary>
        /// <param name="version">The version.</param>
        public override void SetSerializeCompatiblity(SerializeVersion version)
        {
            base.SetSerializeCompatiblity(version);

            switch (version)
            {
                case SerializeVersion.V312:
                    ValueConfig.SetSerializeCompatiblity(version);
                    break;

                case SerializeVersion.V32x:
                case SerializeVersion.V33x:
                    ValueConfig.SetSerializeCompatiblity(version);
                    break;

                case SerializeVersion.V400:
                    {
                        ValueConfig.SetSerializeCompatiblity(version);
                        break;
                    }
                default:
                    {
                        ValueConfig.SetSerializeCompatiblity(version);
                        break;
                    }
            }


        }

        /// <summary>
        /// Serializes the specified serializer.
        /// </summary>
        /// <param name="serializer">The serializer.</param>
        /// <param name="stream">The stream.</param>
        public void Serialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            // The version byte is written first and checked first on load; ValueConfig then
            // precedes the base data, and DeSerialize must read in the same order.
            stream.WriteByte(VERSION);

            serializer.Serialize(stream, ValueConfig); 
            base.Serialize(serializer, stream);

        }

        /// <summary>
        /// DeSerializes the specified serializer.
        /// </summary>
        /// <param name="serializer">The serializer.</param>
        /// <param name="stream">The stream.</param>
        public void DeSerialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            Byte cVersion = (Byte)stream.ReadByte();
            if (cVersion == VERSION)
            {
                serializer.DeSerialize(stream, ValueConfig);
                base.DeSerialize(serializer, stream);

                return;
            }

            // Any version byte other than VERSION is rejected, including -1 from an empty stream,
            // which the byte cast turns into 0xFF.
            throw new NotSupportedException("Version nicht unterstützt: 0x" + cVersion.ToString());
        }

        #endregion
    }
}
