using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// SNMP Port: je Variable der Config ein Connector (32 + Index), gelesen und geschrieben über den SnmpComPort des Moduls.
    /// </summary>
    public class SnmpPortMfc : BasicPortBaseMfc, ITimedGetValue, ISerializeMfc, IDisposable
    {
        private byte _serializeVersion = 1;
        private SnmpPortConfig _config = new SnmpPortConfig();
        public PortConnector[] MultiInputs = new PortConnector[0];

        public enum Connectors : byte
        {
            Current = 1,
            Freigabe = 2,
            MultiInputs = 32
        }

        #region Constructor / Init
        public SnmpPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Snmp)
        {
            InitPort();
        }

        private void InitPort()
        {
            CanChangeConfig = false;
            Current = new PortConnector(this, (byte)Connectors.Current, false, true, PortConnectorValueTypes.Boolean);
            Current.CanChangeLimits = false;
            Current.Value = (DoubleN)Current.Min;
            Current.CanSend2Flash = false;
            ConnectorList.Add(Current);

            ConnectorCountChanged += SnmpPortMfc_ConnectorCountChanged;
            ConnectorCount = 0;
        }

        public override void Dispose()
        {
            ConnectorCountChanged -= SnmpPortMfc_ConnectorCountChanged;
            DisposeConnectors(MultiInputs);
            base.Dispose();
        }
        #endregion

        public SnmpPortConfig Config { get { return _config; } }

        #region Port Values
        public override void ConnectorValueChanged(PortConnector connector)
        {
            lock (LockObject)
            {
                try
                {
                    base.ConnectorValueChanged(connector);
                    if (connector.IsInput && connector.ConID >= (byte)Connectors.MultiInputs && !_isReading && FreigabeErr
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
        /// Liest alle Variablen mit IsOutput; Current zeigt, ob alle gelesen wurden.
        /// </summary>
        public override bool GetPortValue()
        {
            lock (LockObject)
            {
                bool ok = true;
                for (int i = 0; i < MultiInputs.Length && i < _config.Items.Length; i++)
                {
                    if (_config.Items[i].IsOutput)
                        ok &= base.GetPortValue(MultiInputs[i]);
                }
                Current.Value = ok ? Current.Max : Current.Min;
                return ok;
            }
        }
        #endregion

        #region Multi Ports
        private void SnmpPortMfc_ConnectorCountChanged(object sender)
        {
            ManageMultiPortConnector(ref MultiInputs, CreateMultiConnector);
        }

        private PortConnector CreateMultiConnector(int n)
        {
            SnmpPortConfigItem item = _config.Items[n];
            PortConnector c = new PortConnector(this, (byte)((byte)Connectors.MultiInputs + n), item.IsInput, item.IsOutput, PortConnectorValueTypes.Number);
            c.CanChangeLimits = false;
            if (item.IsBoolean)
                c.SetValueTypeOrLimits(PortConnectorValueTypes.Boolean, 0, 100, 0, true);
            else
                c.SetValueTypeOrLimits(PortConnectorValueTypes.Number, item.Min, item.Max, item.DecimalPlaces, true);
            return c;
        }

        public override void LoadConfig(byte[] pConfig)
        {
            SnmpPortConfig config = new SnmpPortConfig();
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
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte i = (byte)stream.ReadByte();
            if (i != 1)
                throw new NotSupportedException("DeSerialize, unsupported version:" + i);
            serializer.DeSerialize(stream, _config);
            base.DeSerialize(serializer, stream);
        }
        #endregion
    }
}
