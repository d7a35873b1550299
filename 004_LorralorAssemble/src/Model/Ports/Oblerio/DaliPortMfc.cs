using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Dali;
using Lorralor.Assemble.Model.Communication.Oblerio;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Oblerio
{
    /// <summary>
    /// DALI Port (Aktor, Gruppe, Szene, Broadcast, Sensor, Individual): feste Connectoren je Befehl, bei Custom,
    /// Individual und MultiSensor je Eintrag der Config ein Connector (32 + Index). Geschrieben und gelesen über den
    /// ComPort des Moduls (DaliComPort, OblerioSrcDaliComPort oder OblerioModbusComPort).
    /// </summary>
    public class DaliPortMfc : MultiPortBaseMfc, ITimedGetValue, ISerializeMfc, IDisposable, IModbusPortConfig
    {
        private byte _serializeVersion = 1;
        private DaliPortConfig _config = new DaliPortConfig();
        private ModbusPortConfig _modbusConfig = new ModbusPortConfig();
        public PortConnector State;
        public PortConnector Error;
        public PortConnector Value;
        public PortConnector Switch;
        public PortConnector OnOff;
        public PortConnector Percentage;
        public PortConnector OnAndStepUp;
        public PortConnector OnDimmUp;
        public PortConnector OffDimmDown;
        public PortConnector StepDownAndOff;
        public PortConnector[] MultiInputs = new PortConnector[0];

        /// <summary>
        /// Switch 12, OnOff 13, Value 14, Percentage 15 und OnDimmUp 17 sind von den Treibern vorgegeben, Custom1 32
        /// (Config.Items[ConID - 32]).
        /// </summary>
        public enum Connectors : byte
        {
            Current = 1,
            Freigabe = 2,
            State = 3,
            Error = 4,
            Switch = 12,
            OnOff = 13,
            Value = 14,
            Percentage = 15,
            OnAndStepUp = 16,
            OnDimmUp = 17,
            OffDimmDown = 18,
            StepDownAndOff = 19,
            Custom1 = 32
        }

        #region Constructor / Init
        public DaliPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.OblerioDali)
        {
            InitPort();
        }

        private void InitPort()
        {
            CanChangeConfig = false;
            Current = NewConnector(Connectors.Current, false, PortConnectorValueTypes.Number);
            State = NewConnector(Connectors.State, false, PortConnectorValueTypes.Number);
            Error = NewConnector(Connectors.Error, false, PortConnectorValueTypes.Number);
            Value = NewConnector(Connectors.Value, false, PortConnectorValueTypes.Number);
            Switch = NewConnector(Connectors.Switch, true, PortConnectorValueTypes.Boolean);
            OnOff = NewConnector(Connectors.OnOff, true, PortConnectorValueTypes.Boolean);
            Percentage = NewConnector(Connectors.Percentage, true, PortConnectorValueTypes.Number);
            OnAndStepUp = NewConnector(Connectors.OnAndStepUp, true, PortConnectorValueTypes.Boolean);
            OnDimmUp = NewConnector(Connectors.OnDimmUp, true, PortConnectorValueTypes.Boolean);
            OffDimmDown = NewConnector(Connectors.OffDimmDown, true, PortConnectorValueTypes.Boolean);
            StepDownAndOff = NewConnector(Connectors.StepDownAndOff, true, PortConnectorValueTypes.Boolean);

            ConnectorCountChanged += DaliPortMfc_ConnectorCountChanged;
            ConnectorCount = 0;
        }

        private PortConnector NewConnector(Connectors id, bool isInput, PortConnectorValueTypes type)
        {
            PortConnector pc = new PortConnector(this, (byte)id, isInput, !isInput, type);
            pc.CanSend2Flash = false;
            ConnectorList.Add(pc);
            return pc;
        }

        public override void Dispose()
        {
            ConnectorCountChanged -= DaliPortMfc_ConnectorCountChanged;
            DisposeConnectors(MultiInputs);
            base.Dispose();
        }
        #endregion

        #region Properties
        public DaliPortConfig Config { get { return _config; } }

        public ModbusPortConfig ModbusConfig { get { return _modbusConfig; } }

        private bool IsDimmConnector(PortConnector connector)
        {
            return connector.ConID == (byte)Connectors.OnDimmUp || connector.ConID == (byte)Connectors.OffDimmDown;
        }
        #endregion

        #region Port Values
        protected override bool IsDeviceInput(PortConnector connector)
        {
            return connector.ConID != FreigabeConID;
        }

        /// <summary>
        /// Dimm-Connectoren starten bei Wert > 0 das Dimmen und beenden es bei 0; alle anderen senden den Befehl des
        /// Connectors. Am Oblerio Modbus-Koppler mit Registerabbild (ModbusConfig) wird für Ein/Aus das Statusbit gesetzt.
        /// </summary>
        protected override ResultInfo SetConnectorValue(PortConnector connector)
        {
            bool start = connector.Value.HasValueGT0;
            OblerioModbusComPort oblerio = Modul.ComPort as OblerioModbusComPort;
            if (oblerio != null)
            {
                if (IsDimmConnector(connector))
                    return start ? oblerio.DaliStartDimming(this, connector) : oblerio.DaliStopDimming(this, connector);
                if (_modbusConfig.Items.Length > 0 && (connector == OnOff || connector == Switch))
                {
                    oblerio.DaliSetStateBit(this, connector);
                    return ResultInfo.OK;
                }
                return oblerio.DaliSetPortValue(this, connector);
            }
            if (IsDimmConnector(connector))
            {
                DaliComPort dali = Modul.ComPort as DaliComPort;
                if (dali != null)
                    return start ? dali.StartDimming(this, connector) : dali.StopDimming(this, connector);
                OblerioSrcDaliComPort src = Modul.ComPort as OblerioSrcDaliComPort;
                if (src != null)
                    return start ? src.StartDimming(this, connector) : src.StopDimming(this, connector);
            }
            return Modul.ComPort.SetPortValue(this, connector);
        }

        /// <summary>
        /// Liest Wert, Status, Fehler und die Ausgänge der Config.
        /// </summary>
        public override bool GetPortValue()
        {
            lock (LockObject)
            {
                if (!FreigabeEIC || IsNotAvailable || Modul == null || Modul.ComPort == null)
                    return false;
                OblerioModbusComPort oblerio = Modul.ComPort as OblerioModbusComPort;
                if (oblerio != null && _modbusConfig.Items.Length > 0)
                {
                    oblerio.DaliGetStateFromRegister(this);
                    return true;
                }
                bool ok = true;
                foreach (PortConnector c in new PortConnector[] { Value, State, Error })
                    ok &= GetConnectorValue(oblerio, c);
                foreach (PortConnector c in MultiInputs)
                {
                    if (c.IsOutput)
                        ok &= GetConnectorValue(oblerio, c);
                }
                return ok;
            }
        }

        private bool GetConnectorValue(OblerioModbusComPort oblerio, PortConnector connector)
        {
            if (oblerio == null)
                return base.GetPortValue(connector);
            _isReading = true;
            ResultInfo ri = oblerio.DaliGetPortValue(this, connector);
            CheckResult(ri);
            _isReading = false;
            return ri.CanContinue;
        }
        #endregion

        #region Multi Ports
        private void DaliPortMfc_ConnectorCountChanged(object sender)
        {
            ManageMultiPortConnector(ref MultiInputs, CreateMultiConnector);
        }

        private PortConnector CreateMultiConnector(int n)
        {
            DaliPortConfigItem item = n < _config.Items.Length ? _config.Items[n] : new DaliPortConfigItem();
            PortConnector c = new PortConnector(this, (byte)((byte)Connectors.Custom1 + n), item.IsInput, item.IsOutput, PortConnectorValueTypes.Number);
            c.CanSend2Flash = false;
            return c;
        }

        public override void LoadConfig(byte[] pConfig)
        {
            DaliPortConfig config = new DaliPortConfig();
            using (MemoryStream m = new MemoryStream(pConfig))
            {
                FunctionBlock.Serializer.DeSerialize(m, config);
            }
            _config = config;
            ConnectorCount = (ushort)_config.Items.Length;
        }
        #endregion

        #region ISerializeMfc
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(_serializeVersion);
            serializer.Serialize(stream, _config);
            serializer.Serialize(stream, _modbusConfig);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte i = (byte)stream.ReadByte();
            if (i != 1)
                throw new NotSupportedException("DaliPortMfc.DeSerialize, unsupported version:" + i);
            serializer.DeSerialize(stream, _config);
            serializer.DeSerialize(stream, _modbusConfig);
            base.DeSerialize(serializer, stream);
        }
        #endregion
    }
}
