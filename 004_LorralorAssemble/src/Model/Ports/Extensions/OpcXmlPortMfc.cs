/*
 * Exposes a configurable list of OPC XML items as connectors of a port, alongside the fixed
 * connectors Current, SamplingRate, HoldTime and Subscribe. Loading a configuration sums the item
 * counts into ConnectorCount, and the overridden setter signals a change only when the value
 * differs. That signal runs CountChanged, which rebuilds MultiInputs through
 * CreateMultiPortConnector, one connector per index. Writes to input connectors go through the
 * module's ComPort.SetPortValue, and reads go through GetPortValue. Both run under the module's
 * connection lock and report the outcome by setting Current to 100 or 0. Serialization writes a
 * version byte, then the config, then the base state.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Modules;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public class OpcXmlPortMfc : BasicPortBaseMfc, ISerializeMfc, IDisposable, ITimedGetValue
    {
        /// <summary>
        /// Connector IDs used by this port. MultiInputs is the base ID of the dynamic connectors,
        /// which get 32 plus their index.
        /// </summary>
        public enum Connectors : byte
        {
            Current = 1,
            Freigabe = 2,
            SamplingRate = 11,
            HoldTime = 12,
            Subscribe = 13,
            MultiInputs = 32
        }

        #region Felder 
        /// <summary>
        /// LoadOpcXmlConfig and LoadConfig replace this instance outright, while DeSerialize fills
        /// the existing one in place.
        /// </summary>
        private OpcXmlPortConfig _config = new OpcXmlPortConfig();
        /// <summary>
        /// Written first by Serialize; DeSerialize accepts only the value 1.
        /// </summary>
        private byte _serializeVersion = 1;
        #endregion

        #region Konstruktoren

        public OpcXmlPortMfc(AnyModulMfc parent, ushort iMAddress, PortTypes portType)
            : base(parent, iMAddress, portType)
        {
            Init();
        }

        public OpcXmlPortMfc(AnyModulMfc parent, ushort iMAddress)
            : base(parent, iMAddress, PortTypes.OpcXml)
        {
            Init();
        }

        public OpcXmlPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.OpcXml)
        {
            Init();
        }

        public OpcXmlPortMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType)
            : base(fb, iFBAddress, portType)
        {
            Init();
        }
        #endregion

        #region Port-Parameter
        /// <summary>
        /// Dynamic connector bound to a single configuration item; SubIndex is its position inside
        /// that item, as returned by GetItemByConIndex.
        /// </summary>
        public class OpcXmlPortConnector : PortConnector
        {
            private int _subIndex;
            private OpcXmlPortConfigItem _config;

            public OpcXmlPortConnector(OpcXmlPortConfigItem config, PortBaseMfc pPort, byte iConID, bool bIsInput, bool bIsOutput, PortConnectorValueTypes conType)
                : base(pPort, iConID, bIsInput, bIsOutput, conType)
            {
                _config = config;
            }

            public OpcXmlPortConnector(OpcXmlPortConfigItem config, PortBaseMfc pPort, byte iConID, bool bIsInput, bool bIsOutput, Model.Connect.PortConnectorValues portMode)
                : base(pPort, iConID, bIsInput, bIsOutput, portMode)
            {
                _config = config;
            }

            public OpcXmlPortConfigItem Config
            {
                get
                {
                    return _config;
                }
            }

            public int SubIndex
            {
                get
                {
                    return _subIndex;
                }
                set
                {
                    _subIndex = value;
                }
            }

            /// <summary>
            /// Subtracting SubIndex from ConID gives the same id to every connector of one item.
            /// For example, ConID 35 with SubIndex 1 yields 34, formatted as "34||FBAddress||Guid",
            /// or "34||FBAddress||" when there is no function block, or "34|||||||" when there is
            /// no port.
            /// </summary>
            public string GetClientId()
            {
                int custId = ConID - SubIndex;
                if (Port != null && Port.FunctionBlock != null)
                {
                    return custId + "||" + Port.FBAddress + "||" + Port.FunctionBlock.Guid;
                }
                else if (Port == null)
                {
                    return custId + "|||||||";

                }
                return custId + "||" + Port.FBAddress + "||";
            }
        }
        /// <summary>
        /// Parameter connectors created in Init and released in Dispose.
        /// </summary>
        public PortConnector SamplingRate;
        public PortConnector HoldTime;
        public PortConnector Subscribe;
        /// <summary>
        /// Starts empty and is resized by ManageMultiPortConnector each time ConnectorCount
        /// changes.
        /// </summary>
        public PortConnector[] MultiInputs = new PortConnector[0];

        #endregion

        #region Eigenschaften

        public override bool Trace
        {
            get
            {
                return base.Trace;
            }
            // Also passes the flag to the module's ComPort, when one exists, so that communication
            // tracing follows this port.
            set
            {
                if (Modul != null && Modul.ComPort != null)
                    Modul.ComPort.Trace = value;
                base.Trace = value;
            }
        }

        public OpcXmlPortConfig Config
        {
            get
            {
                return _config;
            }
        }

        #endregion

        #region Methoden

        /// <summary>
        /// Builds the four fixed connectors and registers them in ConnectorList. Current is an
        /// output-only boolean set to its minimum and is kept out of flash, while the three
        /// parameters are sent to flash.
        /// </summary>
        private void Init()
        {
            CanChangeConfig = false;

            Current = new PortConnector(this, 1, false, true, PortConnectorValueTypes.Boolean);
            Current.CanChangeLimits = false;
            Current.Value = Current.Min;
            Current.CanSend2Flash = false;

            SamplingRate = new PortConnector(this, (byte)Connectors.SamplingRate, false, false, new Model.Connect.PortConnectorValues(PortConnectorValueTypes.Integer, 0, 0, 100000));
            SamplingRate.CanChangeLimits = false;
            SamplingRate.Send2Flash = true;

            HoldTime = new PortConnector(this, (byte)Connectors.HoldTime, false, false, new Model.Connect.PortConnectorValues(PortConnectorValueTypes.Integer, 0, 0, 10000));
            HoldTime.CanChangeLimits = false;
            HoldTime.Send2Flash = true;

            Subscribe = new PortConnector(this, (byte)Connectors.Subscribe, false, false, PortConnectorValueTypes.Boolean);
            Subscribe.CanChangeLimits = false;
            Subscribe.Send2Flash = true;

            ConnectorList.Add(Current);
            ConnectorList.Add(SamplingRate);
            ConnectorList.Add(HoldTime);
            ConnectorList.Add(Subscribe);
            // The handler must be attached before any ConnectorCount assignment, because later
            // counts from loaded configs rebuild MultiInputs only through this event.
            this.ConnectorCountChanged += this.CountChanged;
            ConnectorCount = 0;
        }

        public override void SchemaStarted()
        {
            base.SchemaStarted();
        }

        /// <summary>
        /// After the base stop logic, the module is reinitialised on its ComPort. Modul itself must
        /// be non-null here, as only ComPort is checked.
        /// </summary>
        public override void SchemaStopping()
        {
            base.SchemaStopping();
            if (Modul.ComPort != null)
                Modul.ComPort.InitializeModul(Modul);
        }

        /// <summary>
        /// Detaches the count handler before releasing the fixed and dynamic connectors, then lets
        /// the base clean up its own state.
        /// </summary>
        public override void Dispose()
        {
            this.ConnectorCountChanged -= this.CountChanged;
            DisposeConnector(ref SamplingRate);
            DisposeConnector(ref HoldTime);
            DisposeConnector(ref Subscribe);
            DisposeConnectors(MultiInputs);
            base.Dispose();
        }

        /// <summary>
        /// Under the module's connection lock, the module is reinitialised whenever FreigabeEuI
        /// ends up false after the base handling.
        /// </summary>
        public override void OnFreigabeChanged()
        {
            MonitorExt.Enter2(Modul.ConnectionObject.LockObject, this);
            try
            {
                base.OnFreigabeChanged();

                if (!this.FreigabeEuI)
                {
                    Modul.ComPort.InitializeModul(Modul);
                }
            }
            finally
            {
                Monitor.Exit(Modul.ConnectionObject.LockObject);
            }
        }

        /// <summary>
        /// Uses the module's connection lock when a module exists and otherwise the port's own
        /// LockObject. The same expression in finally releases the same object. A change to
        /// Subscribe reinitialises the module, and input values on dynamic connectors are written
        /// to the server. Exceptions are reported, not rethrown.
        /// </summary>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            MonitorExt.Enter2(Modul != null ? (object)Modul.ConnectionObject.LockObject : LockObject, this);
            try
            {
                try
                {
                    base.ConnectorValueChanged(connector);
                    if (connector.IsParameter)
                    {
                        if (connector == this.Subscribe)
                        {
                            Modul.ComPort.InitializeModul(this.Modul);
                        }
                    }
                    else if (connector.IsInput && connector is OpcXmlPortConnector)
                    {
                        OpcXmlPortConnector con = (OpcXmlPortConnector)connector;
                        SetPortValue(con);
                        if (Trace)
                            MsgMfc.SendTraceMessage(this, "Set Value " + (con.Config.SetValueOk ? "fine" : "failed"));
                    }
                }
                catch (Exception ex)
                {
                    MsgMfc.SendCVCException(connector, ex);
                }
            }
            finally
            {
                Monitor.Exit(Modul != null ? (object)Modul.ConnectionObject.LockObject : LockObject);
            }
        }

        /// <summary>
        /// Succeeds only when the module and its ComPort exist and base.GetPortValue returns true.
        /// It then applies the read values through the parameterless SetPortValue and sets Current
        /// to 100. Any other result, including an exception, which is reported, sets Current to 0
        /// and returns false.
        /// </summary>
        public override bool GetPortValue()
        {
            MonitorExt.Enter2(Modul.ConnectionObject.LockObject, this);
            try
            {
                try
                {
                    if (this.Modul != null && this.Modul.ComPort != null && base.GetPortValue())
                    {
                        if (Trace)
                            MsgMfc.SendTraceMessage(this, "Read Values from Server");
                        SetPortValue();
                        Current.Value = 100;
                        return true;
                    }
                    else
                    {
                        if (Trace)
                            MsgMfc.SendTraceMessage(this, "Communication not ready");
                        Current.Value = 0;
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    if (Trace)
                        MsgMfc.SendTraceMessage(this, "Communication error:" + ex.Message);
                    Current.Value = 0;
                    MsgMfc.SendCRException(this, ex);
                    return false;
                }
            }
            finally
            {
                Monitor.Exit(Modul.ConnectionObject.LockObject);
            }
        }

        /// <summary>
        /// Writes one connector's value only when FreigabeErr is set, no read is in progress, and
        /// the module and ComPort exist; otherwise it just marks the item as not written.
        /// </summary>
        private void SetPortValue(OpcXmlPortConnector c)
        {
            MonitorExt.Enter2(Modul != null ? (object)Modul.ConnectionObject.LockObject : LockObject, this);
            try
            {
                try
                {
                    if (this.FreigabeErr && !_isReading && this.Modul != null && this.Modul.ComPort != null)
                    {
                        ResultInfo res;
                        res = this.Modul.ComPort.SetPortValue(this, c);
                        if (res.CanContinue)
                        {
                            // Remembers the time of the last successful write in ticks.
                            this.SetValueOkTicks = System.DateTime.Now.Ticks;
                            Current.Value = 100;
                            c.Config.SetValueOk = true;
                        }
                        else
                        {
                            Current.Value = 0;
                            c.Config.SetValueOk = false;
                        }
                        // Runs for both outcomes, so a failed result is handled as well as a
                        // successful one.
                        CheckResult(res);
                    }
                    else
                    {
                        c.Config.SetValueOk = false;
                    }
                }
                catch (Exception ex)
                {
                    // A thrown write counts as failure both for the item and for Current.
                    c.Config.SetValueOk = false;
                    Current.Value = 0;
                    MsgMfc.SendCRException(this, ex);
                }
            }
            finally
            {
                Monitor.Exit(Modul != null ? (object)Modul.ConnectionObject.LockObject : LockObject);
            }
        }

        private void CountChanged(object c)
        {
            this.ManageMultiPortConnector(ref this.MultiInputs, new CreateMultiPortConnector(this.CreateMultiPortConnector));
        }

        /// <summary>
        /// The parameter c is the index of the connector within MultiInputs. If no item maps to
        /// that index, no connector is created.
        /// </summary>
        private PortConnector CreateMultiPortConnector(int c)
        {
            int subIndex;
            OpcXmlPortConfigItem confItem = this._config.GetItemByConIndex(c, out subIndex);
            if (confItem == null)
                return null;

            // For example, c = 3 gives ConID 32 + 3 = 35.
            OpcXmlPortConnector conn = new OpcXmlPortConnector(confItem, this, (byte)((byte)Connectors.MultiInputs + c), confItem.IsInput, confItem.IsOutput, Model.Connect.PortConnectorValueTypes.Integer);
            conn.SubIndex = subIndex;
            conn.CanChangeLimits = false;
            // Boolean items get a 0 to 100 range with no decimals, and numeric items take Min, Max
            // and DecimalPlaces from their item. UpdateConnectors repeats this choice, so both
            // places must stay in step.
            if (confItem.IsBoolean)
            {
                conn.SetValueTypeOrLimits(PortConnectorValueTypes.Boolean, 0, 100, 0, true);
                conn.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Boolean };
            }
            else
            {
                conn.SetValueTypeOrLimits(PortConnectorValueTypes.Number, confItem.Min, confItem.Max, confItem.DecimalPlaces, true);
                conn.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };
            }
            return conn;
        }


        /// <summary>
        /// Replaces the config and recomputes the count; connectors are rebuilt only if the total
        /// changes.
        /// </summary>
        public void LoadOpcXmlConfig(OpcXmlPortConfig config)
        {
            this._config = config;
            ResetConnectorCount();
        }

        /// <summary>
        /// Deserializes into a fresh object and assigns it only afterwards, so a failing stream
        /// leaves the previous config and connectors in place.
        /// </summary>
        public override void LoadConfig(byte[] pConfig)
        {
            OpcXmlPortConfig config = new OpcXmlPortConfig();
            using (MemoryStream memStream = new MemoryStream(pConfig))
            {
                FunctionBlock.Serializer.DeSerialize(memStream, config);
            }
            _config = config;
            ResetConnectorCount();
        }

        /// <summary>
        /// Each item can contribute several connectors. For example, items with ItemCount 2 and 3
        /// give ConnectorCount 5.
        /// </summary>
        private void ResetConnectorCount()
        {
            int counter = 0;
            for (int i = 0; i < _config.Items.Length; i++)
            {
                counter += _config.Items[i].ItemCount;
            }

            this.ConnectorCount = (ushort)counter;
        }

        /// <summary>
        /// Reapplies the type and limits of every existing dynamic connector from its current item,
        /// without rebuilding MultiInputs. Each entry is cast to OpcXmlPortConnector.
        /// </summary>
        public void UpdateConnectors()
        {
            for (int i = 0; i < this.MultiInputs.Length; i++)
            {
                OpcXmlPortConnector c = (OpcXmlPortConnector)this.MultiInputs[i];
                OpcXmlPortConfigItem confItem = c.Config;
                if (confItem.IsBoolean)
                {
                    c.SetValueTypeOrLimits(PortConnectorValueTypes.Boolean, 0, 100, 0, true);
                    c.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Boolean };
                }
                else
                {
                    c.SetValueTypeOrLimits(PortConnectorValueTypes.Number, confItem.Min, confItem.Max, confItem.DecimalPlaces, true);
                    c.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };
                }
            }
        }

        #endregion

        #region Serialisierung
        /// <summary>
        /// The getter reads the base value, while the setter compares against the backing field and
        /// signals only on a real change, which is what triggers CountChanged.
        /// </summary>
        public override ushort ConnectorCount
        {
            get
            {
                return base.ConnectorCount;
            }
            set
            {
                if (value != _connectorCount)
                {
                    _connectorCount = value;
                    SignalConnectorCountChanged();
                }
            }
        }

        public override void SetSerializeCompatiblity(SerializeVersion version)
        {
            base.SetSerializeCompatiblity(version);
        }

        /// <summary>
        /// The order is version byte, config, then base. DeSerialize reads them back in the same
        /// order.
        /// </summary>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(_serializeVersion);
            serializer.Serialize(stream, _config);

            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // ReadByte returns -1 at the end of the stream, which the cast turns into 255, so an
            // empty stream is rejected as unsupported.
            byte version = (byte)stream.ReadByte();

            if (version == 1)
            {
                // Fills the current config in place without calling ResetConnectorCount, so
                // ConnectorCount is not recomputed here.
                serializer.DeSerialize(stream, _config);

                base.DeSerialize(serializer, stream);
            }
            else
                throw new NotSupportedException("SerializeVersion nicht unterstützt:" + version.ToString());
        }

        #endregion
    }
}
