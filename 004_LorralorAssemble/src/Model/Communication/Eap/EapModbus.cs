/*
 * Two Modbus connection classes share one base, one over a serial RTU line and one over TCP to
 * port 502. Connect reads port and timeout settings from ConnectInfo, builds the transport into
 * the base's _modbus field and opens it. A TimeoutException or any other exception from opening
 * becomes a ComPortMissing ResultInfo instead of escaping. After a successful open, Connect calls
 * the empty Start hook and then EnableConfiguration, whose result it returns. The serial class
 * also runs an EapModbusGateway over the RTU link, keeps it across reconnects and stops it in
 * Disconnect, and its Trace setter passes the flag on to that gateway.
 */
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Eap;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Communication.Modbus;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Properties;
using System;
using System.IO.Ports;
using System.Net.Sockets;
using Lorralor.Assemble.Model.Configuration;

namespace Lorralor.Assemble.Model.Communication.Eap
{
    /// <summary>
    /// Serial RTU connection that also owns a gateway, created on the first Connect that reaches
    /// the configuration step.
    /// </summary>
    public class EapModbusComPort : EapModbusBase
    {
        /// <summary>
        /// Null until Connect creates it and again after Disconnect, so every use checks it first.
        /// </summary>
        EapModbusGateway _gateway;

        public EapModbusComPort()
        {
            // Connect passes this address to the gateway constructor together with 502.
            MODBUS_GENERAL_COM_ADDRESS = 1;
            ConnectionType = Lorralor.Assemble.Model.Communication.Modbus.ConnectionTypes.RTU;
        }

        public override Boolean Trace
        {
            get => base.Trace;
            set
            {
                base.Trace = value;

                // The gateway may not exist yet, and Connect copies Trace into it when it is
                // created, so a flag set before connecting still reaches it.
                if (_gateway != null)
                {
                    _gateway.Trace = value;
                }
            }
        }

        protected override void Start()
        {
        }

        public override ResultInfo Connect()
        {
            ResultInfo result = ResultInfo.OK;

            String serial = ConnectInfo.GetStringSetting(InterfaceSettingIndex.COM);
            Int32 timeOutTx = ConnectInfo.GetIntSetting(InterfaceSettingIndex.SendTimeout, 200);
            Int32 timeOutRx = ConnectInfo.GetIntSetting(InterfaceSettingIndex.ReceiveTimeout, 200);
            Int32 baudrate = ConnectInfo.GetIntSetting(InterfaceSettingIndex.BaudRate, 115200);
            // Enum.Parse throws unless the stored text names a Parity member or is a number. This
            // line runs before the try block, so that exception leaves Connect instead of becoming
            // a ResultInfo; the same holds for StopBits on the next line.
            Parity parity = (Parity)Enum.Parse(typeof(Parity), ConnectInfo.GetStringSetting(InterfaceSettingIndex.Parity));
            StopBits stopbits = (StopBits)Enum.Parse(typeof(StopBits), ConnectInfo.GetStringSetting(InterfaceSettingIndex.StopBits));
            Int32 databits = ConnectInfo.GetIntSetting(InterfaceSettingIndex.DataBits, 8);
            Int32 sleepTime = ConnectInfo.GetIntSetting(InterfaceSettingIndex.SleepTime, 5);

            _modbus = new ConnectModbusRTU(ConnectInfo, serial, baudrate, databits, stopbits, parity, sleepTime, timeOutTx, timeOutRx);
            // ManualRTS is switched on only when a schema is present and asks for it; otherwise
            // the RTU transport keeps its own default.
            if (_connectInfo.Schema != null && _connectInfo.Schema.ModbusSlaveManualRTS)
            {
                ((ConnectModbusRTU)_modbus).ManualRTS = true;
            }
            // Both catch branches return ComPortMissing, but only the general branch also reports
            // the exception through MsgMfc.
            try
            {
                _modbus.Connect();
            }
            catch (TimeoutException eTimeOut)
            {
                return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "Connection Type:" + ConnectInfo.ToString() + ". Timeout Error" + eTimeOut.Message + "." }, true);
            }
            catch (Exception e)
            {
                MsgMfc.SendExceptionMessage(GlobalsMfc.Schema, "Problem to open " + ConnectionType.ToString() + " port. Connection Type:" + ConnectInfo.ToString() + ". Error:" + e.Message, e);
                return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "Problem to open MODBUS RTU port." }, true);
            }

            Start();

            if (result.CanContinue)
            {
                // The gateway below is started whatever EnableConfiguration returns, because its
                // result is not checked again.
                result = EnableConfiguration();
                if (_gateway == null)
                {
                    _gateway = new EapModbusGateway(MODBUS_GENERAL_COM_ADDRESS, 502);
                    _gateway.Trace = Trace;
                }
                // The cast holds because _modbus was assigned a ConnectModbusRTU earlier in this
                // method.
                _gateway.Start((ConnectModbusRTU)_modbus);
            }

            return result;
        }

        public override ResultInfo Disconnect()
        {
            if (_gateway != null)
            {
                // The gateway is stopped and dropped before the base disconnect, so the next
                // Connect builds a new one on the new transport.
                _gateway.Stop();
                _gateway = null;
            }
            return base.Disconnect();
        }
    }

    /// <summary>
    /// TCP variant with no gateway; the target port is fixed at 502 and only the IP comes from
    /// settings.
    /// </summary>
    public class EapModbusTcpComPort : EapModbusBase
    {
        String _iPAddress;
        Int32 _timeOutTx;
        Int32 _timeOutRx;

        public EapModbusTcpComPort()
        {
            MODBUS_GENERAL_COM_ADDRESS = 230;
            ConnectionType = Lorralor.Assemble.Model.Communication.Modbus.ConnectionTypes.TCP;
        }

        public override Boolean Trace
        {
            get => base.Trace;
            set
            {
                base.Trace = value;
            }
        }

        protected override void Start()
        {
        }

        public override ResultInfo Connect()
        {
            ResultInfo result = ResultInfo.OK;

            // Unlike the serial class, missing timeouts default to Int32.MinValue instead of 200,
            // and they go to ConnectModbusTCP unchanged.
            _timeOutTx = ConnectInfo.GetIntSetting(InterfaceSettingIndex.SendTimeout, Int32.MinValue);
            _timeOutRx = ConnectInfo.GetIntSetting(InterfaceSettingIndex.ReceiveTimeout, Int32.MinValue);

            _iPAddress = _connectInfo.GetStringSetting(InterfaceSettingIndex.IP);

            _modbus = new ConnectModbusTCP(ConnectInfo, _iPAddress, 502, _timeOutTx, _timeOutRx);
            try
            {
                _modbus.Connect();
            }
            catch (TimeoutException eTimeOut)
            {
                return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "Connection Type:" + ConnectInfo.ToString() + ". Timeout Error" + eTimeOut.Message + "." }, true);
            }
            catch (Exception e)
            {
                MsgMfc.SendExceptionMessage(GlobalsMfc.Schema, "Problem to open " + ConnectionType.ToString() + " port. Connection Type:" + ConnectInfo.ToString() + ". Error:" + e.Message, e);
                return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "Problem to open MODBUS RTU port." }, true);
            }

            Start();

            if (result.CanContinue)
            {
                result = EnableConfiguration();
            }

            return result;
        }

        public override ResultInfo Disconnect()
        {
            return base.Disconnect();
        }
    }
}
