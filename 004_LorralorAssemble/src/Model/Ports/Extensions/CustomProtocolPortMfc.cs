/*
 * A port that reads and writes values through its module's communication port, using a
 * configurable text message, an answer prefix and a list of per-item connectors. Constructors call
 * InitPortFB, which creates the status connector Current and a refresh input and subscribes to
 * connector-count changes. Loading a configuration sets ConnectorCount; the count-changed handler
 * rebuilds MultiInputs from the config items and re-initialises both decode managers with them.
 * GetPortValue, SetPortValue and TimedGetValue each take the port lock and then the connection
 * lock, and release them in reverse order. Serialize writes a version byte first, and DeSerialize
 * accepts versions 1 and 2.
 */
using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Micro.Framework.Extensions;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public class CustomProtocolPortMfc : BasicPortBaseMfc , ITimedGetValue, ISerializeMfc
    {
        /// <summary>
        /// Connector numbers used when creating connectors; MultiInputs is the base number, so
        /// config item i gets 32 + i (item 0 is 32, item 5 is 37).
        /// </summary>
        public enum Connectors:byte
        {
            /// <summary>
            /// Current value
            /// </summary>
            Current=1,
            Freigabe=2,
            Refresh = 11,
            MultiInputs = 32
        }
        /// <summary>
        /// Replaced as a whole by LoadCustomProtocolConfig and LoadConfig, but DeSerialize fills
        /// the existing instance in place.
        /// </summary>
        CustomProtocolPortConfig customProtocolPortConfig=new CustomProtocolPortConfig();
        /// <summary>
        /// Written directly by DeSerialize, which skips the setter, so the message manager is only
        /// initialised again by SetPortConfig or a connector-count change.
        /// </summary>
        string _Message = string.Empty;
        string _answerBegin = string.Empty;
        /// <summary>
        /// Defaults to 8 and is saved by Serialize; MessageLengthFixed below is not part of the
        /// serialized data.
        /// </summary>
        public int MessageAnswerLength = 8;
        /// <summary>
        /// 应答是否与预设值完全相符
        /// </summary>
        public bool MessageLengthFixed = true;
        /// <summary>
        /// Set by InitPortFB to a start position of 8, a quantity of 4 and low byte first; only
        /// version-2 data replaces these values.
        /// </summary>
        CustomProtocolPortAddressItem _address;        
        PortConnector _refreshInput;
        /// <summary>
        /// True after a refresh-triggered read, so the next value change on any other connector can
        /// drop the refresh input back to Min.
        /// </summary>
        bool _refreshInputValueLow;
        /// <summary>
        /// Written as one byte after the address; version-1 data leaves it unchanged.
        /// </summary>
        public byte Seperator;
        DecodeMessageManager _messgeManager = new DecodeMessageManager();
        DecodeMessageManager _answerManager = new DecodeMessageManager();
        /// <summary>
        /// Use individual connector for each answer
        /// </summary>
        public PortConnector[] MultiInputs = new PortConnector[0];
        /// <summary>
        /// Version byte written first by Serialize; DeSerialize reads the address and Seperator
        /// fields only for versions above 1.
        /// </summary>
        private byte _clientVersion = 2;

        public CustomProtocolPortMfc(AnyModulMfc parent, ushort iMAddress, PortTypes portType) : base(parent, iMAddress, portType) {
            InitPortFB();
        }

        public CustomProtocolPortMfc(AnyModulMfc parent, ushort iMAddress) : base(parent, iMAddress, PortTypes.CustomProtocol) {
            InitPortFB();
        }
        public CustomProtocolPortMfc(FunctionBlockMfc fb, ushort iFBAddress) : base(fb, iFBAddress, PortTypes.CustomProtocol) {
            InitPortFB();
        }

        public CustomProtocolPortMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType) : base(fb, iFBAddress, portType) {
            InitPortFB();
        }

        public CustomProtocolPortConfig Config
        {
            get
            {
                return customProtocolPortConfig;
            }
        }
        /// <summary>
        /// Message to be write to port each cycle.
        /// If <see cref="Message"/> empty, this port is a slave port.
        /// </summary>
        public string Message
        {
            get
            {
                return _Message;
            }
            set
            {
                _Message = value;
                // The manager is skipped when there is no module or the module address is 65535;
                // SetPortConfig initialises it later without the address check.
                if (Modul != null && Modul.Address != 65535)
                    _messgeManager.Init(_Message, MultiInputs, Modul.Address);
            }
        }
        /// <summary>
        /// 本端口读取第一个字符位置
        /// String begin of the answer
        /// </summary>
        public string MessageAnswerBegin
        {
            get
            {
                return _answerBegin;
            }
            set
            {
                _answerBegin = value;
                if (Modul != null && Modul.Address != 65535)
                    _answerManager.Init(_answerBegin, MultiInputs, Modul.Address);
            }
        }
        /// <summary>
        /// Station address
        /// </summary>
        public CustomProtocolPortAddressItem Address
        {
            get
            {
                return _address;
            }
            set
            {
                _address = value;
            }
        }

        /// <summary>
        /// Decode message manager
        /// </summary>
        internal DecodeMessageManager _messageManager
        {
            get
            {
                return _messgeManager;
            }
        }
        internal DecodeMessageManager _messageAnswerManager
        {
            get
            {
                return _answerManager;
            }
        }
        private  void InitPortFB()
        {
            // These defaults stay in place until version-2 data is deserialized or Address is
            // assigned.
            Address = new CustomProtocolPortAddressItem(){Quantity = 4,StartPos = 8,ByteOrder = Lorralor.Assemble.Model.Communication.CustomProtocol.ByteOrders.Low_Byte_First};
            CanChangeConfig = true;
            // Current reports the outcome of the last transfer: GetPortValue and SetPortValue set
            // it to Max on success and to Min on failure.
            Current = new PortConnector(this, (byte)Connectors.Current, false, true, PortConnectorValueTypes.Bool);
            Current.CanChangeLimits = false;
            Current.Value = (DoubleN)Current.Min;
            Current.CanSend2Flash = false;
            // When this input reaches Max, ConnectorValueChanged triggers an immediate read.
            _refreshInput = new PortConnector(this, (byte)Connectors.Refresh, false, false, PortConnectorValueTypes.Bool);
            _refreshInput.CanChangeLimits = false;
            _refreshInput.Value = (DoubleN)_refreshInput.Min;
            _refreshInput.CanSend2Flash = false;
            ConnectorList.Add(Current);
            ConnectorList.Add(_refreshInput);
            // The handler is subscribed before ConnectorCount is set. The setter signals only when
            // the new count differs from the stored one, so setting 0 has an effect only if the
            // stored count is not already 0.
            ConnectorCountChanged += CustomProtocolPortMfc_ConnectorCountChanged;
            ConnectorCount = 0;
        }

        public bool IsSlave
        {
            get
            {
                // Null and empty both count as no message.
                return string.IsNullOrEmpty(_Message);
            }
        }
        public override bool SetPortConfig()
        {
            if (Modul != null)
            {
                // Both managers are re-initialised from the current message, answer prefix and
                // MultiInputs before the base configuration is applied.
                _messgeManager.Init(_Message, MultiInputs, Modul.Address);
                _answerManager.Init(_answerBegin, MultiInputs, Modul.Address);
            }
            return base.SetPortConfig();
        }
        public override void Dispose()
        {
            // Unsubscribes first, then clears each config item and disposes the refresh and
            // per-item connectors before the base disposal.
            ConnectorCountChanged -= CustomProtocolPortMfc_ConnectorCountChanged;
            for (int i = 0;i<customProtocolPortConfig.Items.Length;i++)
            {
                customProtocolPortConfig.Items[i] = null;
            }
            DisposeConnector(ref _refreshInput);
            DisposeConnectors(MultiInputs);
            base.Dispose();
        }
        public override void OnFreigabeChanged()
        {
            // Holds the port lock while the base class handles the change, and releases it in
            // finally even if the base throws.
            MonitorExt.Enter2((object)LockObject, this);
            try
            {
                base.OnFreigabeChanged();
            }
            finally
            {
                Monitor.Exit((object)LockObject);
            }
        }

        public override void ConnectorValueChanged(PortConnector connector)
        {
            MonitorExt.Enter2((object)LockObject, this);
            // The second lock is the module's connection lock. Without a module it takes the port
            // lock again, and the finally block mirrors this choice so both acquisitions are
            // released.
            MonitorExt.Enter2(Modul != null ? (object)Modul.ConnectionObject.LockObject : LockObject, this);
            try 
            { 
                base.ConnectorValueChanged(connector);
                if (connector == _refreshInput)
                {
                    // A refresh reads once when the input equals Max. The flag then lets the next
                    // change on another connector reset the input to Min, so a later Max triggers
                    // a new read.
                    if (_refreshInput.Value.HasValue && _refreshInput.Value == (DoubleN)_refreshInput.Max)
                    {
                        GetPortValue();
                        _refreshInputValueLow = true;
                    }
                }
                else if (_refreshInputValueLow)
                {
                    _refreshInput.Value = (DoubleN)_refreshInput.Min;
                    _refreshInputValueLow = false;
                }
            }
            catch(Exception ex) 
            { 
                // Exceptions are reported through MsgMfc and are not rethrown; the locks are still
                // released in finally.
                MsgMfc.SendCVCException(connector, ex); 
            }
            finally
            {
                Monitor.Exit(Modul != null ? (object)Modul.ConnectionObject.LockObject : LockObject);
                Monitor.Exit((object)LockObject);
            } 
        }

        /// <summary>
        /// Gets value from Port.
        /// </summary>
        /// <returns>Result of the GetPortValue.TRUE if read value was sucessfull.</returns>
        public override bool GetPortValue()
        {
            // Checked before locking because the second lock is taken from Modul.ConnectionObject.
            if (Modul == null)
                return false;
            MonitorExt.Enter2((object)LockObject, this);
            MonitorExt.Enter2((object)Modul.ConnectionObject.LockObject, this);
            try
            {
                // Without FreigabeEIC the method returns false and leaves Current unchanged.
                if (!FreigabeEIC)
                    return false;
                // While this flag is true, SetPortValue skips writing and returns false.
                _isReading = true;
                if (Modul.ComPort != null)
                {
                    // The read is attempted only if reconnecting reports CanContinue; otherwise
                    // the reconnect result itself decides Current and the return value.
                    ResultInfo resultInfo = Modul.ComPort.ReConnect();
                    if (resultInfo.CanContinue)
                        resultInfo = Modul.ComPort.GetPortValue(this);
                    Current.Value = (DoubleN)(resultInfo.CanContinue ? Current.Max : Current.Min);
                    // The result is reported whether it succeeded or not, with the port's Trace
                    // setting passed along.
                    MsgMfc.SendResult(this, resultInfo, Trace, false);
                    _isReading = false;
                    return resultInfo.CanContinue;
                }
                // With no ComPort the read counts as failed, so Current goes to Min.
                Current.Value = (DoubleN)Current.Min;
                _isReading = false;
                return false;
            }
            finally
            {
                Monitor.Exit((object)Modul.ConnectionObject.LockObject);
                Monitor.Exit((object)LockObject);
            }
        }

        /// <summary>
        /// 写入端口值
        /// </summary>
        /// <returns>Result of the SetPortValue.TRUE if write value was sucessfull.</returns>
        public override bool SetPortValue()
        {
            MonitorExt.Enter2((object)LockObject, this);
            MonitorExt.Enter2((object)Modul.ConnectionObject.LockObject, this);
            try
            {
                // Writing is gated by FreigabeErr, while reading is gated by FreigabeEIC.
                if (!FreigabeErr)
                    return false;
                if (!_isReading)
                {
                    if (Modul.ComPort != null)
                    {
                        // Follows the same reconnect-then-transfer pattern as GetPortValue, but
                        // does not report the result through MsgMfc.
                        ResultInfo resultInfo = Modul.ComPort.ReConnect();
                        if (resultInfo.CanContinue)
                            resultInfo = Modul.ComPort.SetPortValue(this);
                        Current.Value = (DoubleN)(resultInfo.CanContinue ? Current.Max : Current.Min);
                        if (resultInfo.CanContinue)
                            SetValueOkTicks = DateTime.Now.Ticks;
                        return resultInfo.CanContinue;
                    }
                    Current.Value = (DoubleN)Current.Min;
                    return false;
                }
                return false;
            }
            finally
            {
                Monitor.Exit((object)Modul.ConnectionObject.LockObject);
                Monitor.Exit((object)LockObject);
            }
        }
        /// <summary>
        ///定时获取设备
        /// </summary>
        /// <returns>TRUE:读取正常;FALSE:读取失败</returns>
        public override bool TimedGetValue()
        {
            if (Modul == null)
                return false;
            MonitorExt.Enter2((object)LockObject, this);
            MonitorExt.Enter2((object)Modul.ConnectionObject.LockObject, this);
            try
            {
                if (Modul == null)
                    return false;
                if (!FreigabeEIC)
                    return false;
                bool TimedGetValue = false;
                // An interval of 0 disables timed reads: the method returns false without reading.
                if (GetValueInterval < 1U)
                {
                    if (Trace)
                        MsgMfc.SendTraceMessage(this, "TimedGetValue-->GetValueInterval<1");
                    return TimedGetValue;
                }
                // This is a countdown. For example, with an interval of 3, a read reloads the
                // counter to 3; the next calls decrement it to 2 and then 1 and return true; the
                // call after that sees 1 (below 2) and reads again. So a read happens every third
                // call, and an interval of 1 reads on every call.
                if (_getTimedValueCount < 2U)
                {
                    if (Trace)
                        MsgMfc.SendTraceMessage(this, "TimedGetValue-->");
                    _getTimedValueCount = GetValueInterval;
                    TimedGetValue = GetPortValue();
                }
                else
                {
                    TimedGetValue = true;
                    --_getTimedValueCount;
                    if (Trace)
                        MsgMfc.SendTraceMessage(this, "TimedGetValue检验-->_getTimedValueCount=" + _getTimedValueCount.ToString() + "-->");
                }
                return TimedGetValue;
            }
            finally
            {
                Monitor.Exit((object)Modul.ConnectionObject.LockObject);
                Monitor.Exit((object)LockObject);
            }
        }

        private void CustomProtocolPortMfc_ConnectorCountChanged(object sender)
        {
            // Rebuilds MultiInputs to the new count, creating missing connectors through
            // CreateConnectorMethod, and then re-initialises both managers with the new array.
            ManageMultiPortConnector(ref MultiInputs,CreateConnectorMethod);
            if (Modul != null)
            {
                _messgeManager.Init(_Message, MultiInputs, Modul.Address);
                _answerManager.Init(_answerBegin, MultiInputs, Modul.Address);
            }
        }
        private PortConnector CreateConnectorMethod(int i)
        {
            // Requires the config to hold an item at index i; the new connector is also stored on
            // that item.
            CustomProtocolPortConfigItem item = customProtocolPortConfig.Items[i];
            PortConnector connector;
            // The three string byte orders produce String connectors and BoolBytes produces a Bool
            // connector; every other order produces a number limited to the item's Min, Max and
            // DecimalPlaces.
            if (item.ByteOrder == Lorralor.Assemble.Model.Communication.CustomProtocol.ByteOrders.StringAscii ||
                item.ByteOrder == Lorralor.Assemble.Model.Communication.CustomProtocol.ByteOrders.StringUnicodeNT ||
                item.ByteOrder == Lorralor.Assemble.Model.Communication.CustomProtocol.ByteOrders.StringAsciiDelimited)
                connector = new PortConnector(this, (byte)((int)Connectors.MultiInputs + i), item.IsInput, item.IsOutput, PortConnectorValueTypes.String);
            else if(item.ByteOrder == Lorralor.Assemble.Model.Communication.CustomProtocol.ByteOrders.BoolBytes)
                connector = new PortConnector(this, (byte)((int)Connectors.MultiInputs + i), item.IsInput, item.IsOutput, PortConnectorValueTypes.Bool);
            else
            {
                connector = new PortConnector(this, (byte)((int)Connectors.MultiInputs + i), item.IsInput, item.IsOutput, PortConnectorValueTypes.Double);
                connector.SetValueTypeOrLimits(PortConnectorValueTypes.Number, item.Min, item.Max,item.DecimalPlaces, true);
            }
            connector.CanChangeLimits = false;
            item.Connector = connector;
            return connector;
        }
        /// <summary>
        /// Set the communication configuration in the port memory
        /// </summary>
        public void LoadCustomProtocolConfig(CustomProtocolPortConfig config)
        {
            // Keeps a reference to the given object rather than a copy, so later changes to it by
            // the caller are seen by this port.
            customProtocolPortConfig = config;
            CustomConfigApply();
        }
        public override void LoadConfig(byte[] pConfig)
        {
            CustomProtocolPortConfig config = new CustomProtocolPortConfig();
            using (MemoryStream stream = new MemoryStream(pConfig))
            {
                // Uses the function block's serializer to fill a new config object before it
                // replaces the current one.
                FunctionBlock.Serializer.DeSerialize(stream, config);
            }
            customProtocolPortConfig = config;            
            CustomConfigApply();
        }
        private void CustomConfigApply()
        {
            // The new count comes from Array.Length. The loop below then expects MultiInputs to
            // hold at least Items.Length entries once the count has been applied.
            ConnectorCount = (ushort)customProtocolPortConfig.Array.Length;
            for (int i = 0; i < customProtocolPortConfig.Items.Length; i++)
            {
                customProtocolPortConfig.Items[i].Connector = MultiInputs[i];
            }
        }
        public void UpdateConnectors()
        {
        }
        public override ushort ConnectorCount
        {
            get
            {
                return base.ConnectorCount;
            }
            set
            {
                // An unchanged count neither stores nor signals anything, so the connectors are
                // not rebuilt.
                if (value != _connectorCount)
                {
                    _connectorCount = value;
                    SignalConnectorCountChanged();
                }
            }
        }

        public void Serialize(SerializeMfc serializer, Stream stream)
        {            
            // The field order here must match DeSerialize: version, config, message, answer
            // prefix, answer length, start position, quantity, byte order, separator, then the
            // base data.
            stream.WriteByte(_clientVersion);
            serializer.Serialize(stream, customProtocolPortConfig);
            stream.Write(serializer.SerializeString(_Message));
            stream.Write(serializer.SerializeString(_answerBegin));
            stream.Write(serializer.SerializeInt(MessageAnswerLength));
            stream.Write(serializer.SerializeUshort(Address.StartPos));
            stream.Write(serializer.SerializeUshort(Address.Quantity));
            stream.WriteByte((byte)Address.ByteOrder);
            stream.WriteByte(Seperator);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // At end of stream ReadByte returns -1, which the cast turns into 255, so DeSerialize
            // then throws NotSupportedException.
            byte bVersion = (byte)stream.ReadByte();
            if (bVersion == 1 || bVersion == 2)
            {
                serializer.DeSerialize(stream, customProtocolPortConfig);
                _Message = serializer.DeSerializeString(stream);
                _answerBegin = serializer.DeSerializeString(stream);
                MessageAnswerLength = serializer.DeSerializeInt(stream);
                // Version 1 ends after MessageAnswerLength, so the address and Seperator keep
                // their current values.
                if (bVersion > 1)
                {
                    Address.StartPos = serializer.DeSerializeUshort(stream);
                    Address.Quantity = serializer.DeSerializeUshort(stream);
                    Address.ByteOrder = (Lorralor.Assemble.Model.Communication.CustomProtocol.ByteOrders)(byte)stream.ReadByte();
                    Seperator = (byte)stream.ReadByte();
                }
                base.DeSerialize(serializer, stream);
                return;
            }
            throw new NotSupportedException("Unsupported version: " + bVersion.ToString());
        }
    }
    
}
