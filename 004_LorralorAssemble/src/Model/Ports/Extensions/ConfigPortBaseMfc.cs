using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// Port mit einem Connector je Eintrag der Config (32 + Index), gelesen und geschrieben über den ComPort des Moduls;
    /// Current zeigt, ob alle gelesen wurden. Basis von BacnetPortMfc, SnmpPortMfc und ModbusPortMfc.
    /// </summary>
    public abstract class ConfigPortBaseMfc<TConfig> : MultiPortBaseMfc, ITimedGetValue, ISerializeMfc, IDisposable
        where TConfig : ISerializableList, new()
    {
        private byte _serializeVersion = 1;
        protected TConfig _config = new TConfig();
        public PortConnector[] MultiInputs = new PortConnector[0];

        public enum Connectors : byte
        {
            Current = 1,
            Freigabe = 2,
            MultiInputs = 32
        }

        #region Constructor / Init
        protected ConfigPortBaseMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType)
            : base(fb, iFBAddress, portType)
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

            ConnectorCountChanged += ConfigPortBaseMfc_ConnectorCountChanged;
            ConnectorCount = 0;
        }

        public override void Dispose()
        {
            ConnectorCountChanged -= ConfigPortBaseMfc_ConnectorCountChanged;
            DisposeConnectors(MultiInputs);
            base.Dispose();
        }
        #endregion

        #region Port Values
        protected override bool IsDeviceInput(PortConnector connector)
        {
            return connector.ConID >= (byte)Connectors.MultiInputs;
        }

        /// <summary>
        /// Der Eintrag n wird gelesen.
        /// </summary>
        protected abstract bool IsRead(int n);

        /// <summary>
        /// Liest alle Einträge, die gelesen werden; Current zeigt, ob alle gelesen wurden.
        /// </summary>
        public override bool GetPortValue()
        {
            lock (LockObject)
            {
                bool ok = true;
                for (int i = 0; i < MultiInputs.Length; i++)
                {
                    if (IsRead(i))
                        ok &= base.GetPortValue(MultiInputs[i]);
                }
                Current.Value = ok ? Current.Max : Current.Min;
                return ok;
            }
        }
        #endregion

        #region Multi Ports
        private void ConfigPortBaseMfc_ConnectorCountChanged(object sender)
        {
            ManageMultiPortConnector(ref MultiInputs, CreateMultiConnector);
        }

        protected abstract PortConnector CreateMultiConnector(int n);

        /// <summary>
        /// Connector des Eintrags n mit den Grenzen des Eintrags; ein Boolean-Eintrag geht von 0 bis 100.
        /// </summary>
        protected PortConnector CreateMultiConnector(int n, bool isInput, bool isOutput, bool isBoolean, double min, double max, byte decimalPlaces)
        {
            PortConnector c = new PortConnector(this, (byte)((byte)Connectors.MultiInputs + n), isInput, isOutput, PortConnectorValueTypes.Number);
            c.CanChangeLimits = false;
            if (isBoolean)
                c.SetValueTypeOrLimits(PortConnectorValueTypes.Boolean, 0, 100, 0, true);
            else
                c.SetValueTypeOrLimits(PortConnectorValueTypes.Number, min, max, decimalPlaces, true);
            return c;
        }

        public override void LoadConfig(byte[] pConfig)
        {
            TConfig config = new TConfig();
            using (MemoryStream m = new MemoryStream(pConfig))
            {
                FunctionBlock.Serializer.DeSerialize(m, config);
            }
            _config = config;
            ConnectorCount = (ushort)_config.Array.Length;
        }
        #endregion

        #region ISerializeMfc
        /// <summary>
        /// Einstellungen des Ports zwischen Config und Basis.
        /// </summary>
        protected virtual void SerializeSettings(SerializeMfc serializer, Stream stream)
        {
        }

        protected virtual void DeSerializeSettings(SerializeMfc serializer, Stream stream)
        {
        }

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(_serializeVersion);
            serializer.Serialize(stream, _config);
            SerializeSettings(serializer, stream);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte i = (byte)stream.ReadByte();
            if (i != 1)
                throw new NotSupportedException("DeSerialize, unsupported version:" + i);
            serializer.DeSerialize(stream, _config);
            DeSerializeSettings(serializer, stream);
            base.DeSerialize(serializer, stream);
        }
        #endregion
    }
}
