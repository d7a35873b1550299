using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Ports
{
    /// <summary>
    /// Basis der Ports mit Multi-Connectoren an einem Gerät (BACnet, SNMP, Modbus, EnOcean, DALI): ein geänderter Eingang,
    /// der an das Gerät geht, wird über den ComPort des Moduls geschrieben; ConnectorCount meldet nur Änderungen.
    /// </summary>
    public abstract class MultiPortBaseMfc : BasicPortBaseMfc
    {
        protected MultiPortBaseMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType)
            : base(fb, iFBAddress, portType)
        {
        }

        /// <summary>
        /// Der Eingang geht an das Gerät.
        /// </summary>
        protected abstract bool IsDeviceInput(PortConnector connector);

        protected virtual ResultInfo SetConnectorValue(PortConnector connector)
        {
            return Modul.ComPort.SetPortValue(this, connector);
        }

        public override void ConnectorValueChanged(PortConnector connector)
        {
            lock (LockObject)
            {
                try
                {
                    base.ConnectorValueChanged(connector);
                    if (connector.IsInput && IsDeviceInput(connector) && !_isReading && FreigabeErr
                        && Modul != null && Modul.ComPort != null)
                    {
                        ResultInfo ri = SetConnectorValue(connector);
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
    }
}
