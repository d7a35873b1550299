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
    public class ModbusPortMfc : ConfigPortBaseMfc<ModbusPortConfig>, IModbusPortConfig
    {
        #region Constructor / Init
        public ModbusPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Modbus)
        {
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
        protected override bool IsDeviceInput(PortConnector connector)
        {
            return connector is ModbusPortConnector;
        }

        /// <summary>
        /// Gelesen werden die Datenpunkte mit Lesefunktion.
        /// </summary>
        protected override bool IsRead(int n)
        {
            ModbusPortConnector mc = MultiInputs[n] as ModbusPortConnector;
            return mc != null && mc.Config != null && mc.Config.FunctionRead > 0;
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
        protected override PortConnector CreateMultiConnector(int n)
        {
            ModbusPortConfigItem item = _config.Items[n];
            ModbusPortConnector c = new ModbusPortConnector(item, this, (byte)((byte)Connectors.MultiInputs + n),
                                                            item.FunctionWrite > 0, item.FunctionRead > 0);
            return c;
        }
        #endregion

        #region ISerializeMfc
        protected override void SerializeSettings(SerializeMfc serializer, Stream stream)
        {
            stream.Write(serializer.SerializeBool(IsBusMaster));
        }

        protected override void DeSerializeSettings(SerializeMfc serializer, Stream stream)
        {
            IsBusMaster = serializer.DeSerializeBool(stream);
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
