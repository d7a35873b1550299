using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model
{
    /// <summary>
    /// Modbus Port: je Datenpunkt der ModbusConfig ein Connector (32 + Index), gelesen und geschrieben über den ComPort des Moduls.
    /// </summary>
    public class ModbusPortMfc : BasicPortBaseMfc, ITimedGetValue, ISerializeMfc, IDisposable, IModbusPortConfig
    {
        private byte _serializeVersion = 1;
        private ModbusPortConfig _config = new ModbusPortConfig();
        public PortConnector[] MultiInputs = new PortConnector[0];

        #region Constructor / Init
        public ModbusPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Modbus)
        {
            InitPort();
        }

        public enum Connectors : byte
        {
            Current = 1,
            Freigabe = 2,
            MultiInputs = 32
        }

        private void InitPort()
        {
            CanChangeConfig = false;
            Current = new PortConnector(this, (byte)Connectors.Current, false, true, PortConnectorValueTypes.Boolean);
            Current.CanChangeLimits = false;
            Current.Value = (DoubleN)Current.Min;
            Current.CanSend2Flash = false;
            ConnectorList.Add(Current);

            ConnectorCountChanged += ModbusPortMfc_ConnectorCountChanged;
            ConnectorCount = 0;
        }

        public override void Dispose()
        {
            ConnectorCountChanged -= ModbusPortMfc_ConnectorCountChanged;
            DisposeConnectors(MultiInputs);
            base.Dispose();
        }
        #endregion

        #region Properties
        public ModbusPortConfig ModbusConfig { get { return _config; } }

        /// <summary>
        /// Der Port ist selbst Busmaster (seine Datenpunkte werden nicht als Modbus Punkte gezählt)
        /// </summary>
        public bool IsBusMaster { get; set; }
        #endregion

        #region Port Values
        public override void ConnectorValueChanged(PortConnector connector)
        {
            lock (LockObject)
            {
                try
                {
                    base.ConnectorValueChanged(connector);
                    if (connector.IsInput && connector is ModbusPortConnector && !_isReading && FreigabeErr
                        && Modul != null && Modul.ComPort != null)
                    {
                        ResultInfo ri = Modul.ComPort.SetPortValue(this, connector);
                        if (ri.CanContinue)
                            SetValueOkTicks = DateTime.Now.Ticks;
                        CheckResult(ri);
                    }
                }
                catch (Exception ex)
                {
                    MsgMfc.SendCVCException(connector, ex);
                }
            }
        }

        /// <summary>
        /// Liest alle Datenpunkte mit Lesefunktion; Current zeigt, ob alle gelesen wurden.
        /// </summary>
        public override bool GetPortValue()
        {
            lock (LockObject)
            {
                bool ok = true;
                foreach (PortConnector c in MultiInputs)
                {
                    ModbusPortConnector mc = c as ModbusPortConnector;
                    if (mc != null && mc.Config != null && mc.Config.FunctionRead > 0)
                        ok &= base.GetPortValue(mc);
                }
                Current.Value = ok ? Current.Max : Current.Min;
                return ok;
            }
        }

        /// <summary>
        /// Schreibt alle Datenpunkte mit Schreibfunktion.
        /// </summary>
        public override bool SetPortValue()
        {
            lock (LockObject)
            {
                if (!FreigabeErr || _isReading || Modul == null || Modul.ComPort == null)
                    return false;
                bool ok = true;
                foreach (PortConnector c in MultiInputs)
                {
                    ModbusPortConnector mc = c as ModbusPortConnector;
                    if (mc != null && mc.Config != null && mc.Config.FunctionWrite > 0)
                    {
                        ResultInfo ri = Modul.ComPort.SetPortValue(this, mc);
                        CheckResult(ri);
                        ok &= ri.CanContinue;
                    }
                }
                if (ok)
                    SetValueOkTicks = DateTime.Now.Ticks;
                return ok;
            }
        }
        #endregion

        #region Multi Ports
        private void ModbusPortMfc_ConnectorCountChanged(object sender)
        {
            ManageMultiPortConnector(ref MultiInputs, CreateMultiConnector);
        }

        private PortConnector CreateMultiConnector(int n)
        {
            ModbusPortConfigItem item = _config.Items[n];
            ModbusPortConnector c = new ModbusPortConnector(item, this, (byte)((byte)Connectors.MultiInputs + n),
                                                            item.FunctionWrite > 0, item.FunctionRead > 0);
            return c;
        }

        public override void LoadConfig(byte[] pConfig)
        {
            ModbusPortConfig config = new ModbusPortConfig();
            using (MemoryStream m = new MemoryStream(pConfig))
            {
                FunctionBlock.Serializer.DeSerialize(m, config);
            }
            _config = config;
            ConnectorCount = (ushort)_config.Array.Length;
        }

        public override ushort ConnectorCount
        {
            get { return base.ConnectorCount; }
            set
            {
                if (value != _connectorCount)
                {
                    _connectorCount = value;
                    SignalConnectorCountChanged();
                }
            }
        }
        #endregion

        #region ISerializeMfc
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(_serializeVersion);
            serializer.Serialize(stream, _config);
            stream.Write(serializer.SerializeBool(IsBusMaster));
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte i = (byte)stream.ReadByte();
            if (i != 1)
                throw new NotSupportedException("DeSerialize, unsupported version:" + i);
            serializer.DeSerialize(stream, _config);
            IsBusMaster = serializer.DeSerializeBool(stream);
            base.DeSerialize(serializer, stream);
        }
        #endregion

        /// <summary>
        /// Connector eines Datenpunkts
        /// </summary>
        public class ModbusPortConnector : PortConnector
        {
            public ModbusPortConnector(ModbusPortConfigItem config, PortBaseMfc parent, byte n, bool isInput, bool isOutput)
                : base(parent, n, isInput, isOutput, PortConnectorValueTypes.Number)
            {
                Config = config;
            }

            public ModbusPortConfigItem Config { get; set; }
        }
    }
}
