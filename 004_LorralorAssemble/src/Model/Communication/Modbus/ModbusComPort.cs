/*
 * Opens and drives a Modbus link over TCP or serial RTU, and moves port values between the
 * application's port and connector objects and Modbus registers. Connect, CanConnect and ReConnect
 * all go through DoConnect. DoConnect reads the stored CommunicationInterface settings, builds a
 * TCP or RTU connection object for the current ConnectionType, opens it and then calls the Start
 * hook. SetPortValue and GetPortValue need that connection to be open. They look up the port's
 * ModbusPortConfigItem, scale values by its Divisor, and then write or read one register or a
 * group of registers. Subclasses can extend it through the virtual Start, Stop, CreateIndexes and
 * conversion hooks.
 */
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports.Extensions;
using System;
using System.IO.Ports;
using System.Net.Sockets;
using Lorralor.Assemble.Model.Common;

using Lorralor.Assemble.Model.Ports;

namespace Lorralor.Assemble.Model.Communication.Modbus
{
    public class ModbusComPort : IComPortMfc
    {
        

        #region Member

        /// <summary>
        /// The live connection object. DoConnect replaces it on every connect, and it stays null
        /// until the first connect gets past the type switch.
        /// </summary>
        protected ConnectModbusBase _modbus = null;
        /// <summary>
        /// Picks the TCP or RTU branch in DoConnect, so it must be set before any connect call.
        /// </summary>
        private ConnectionTypes _ConnectionType;
        /// <summary>
        /// Settings used by every connect and reconnect. Connect(info) and CanConnect overwrite it
        /// before connecting, even if the connect then fails.
        /// </summary>
        protected CommunicationInterface _connectInfo = null;

        /// <summary>
        /// Copied into the TCP connection's HandleTimeout only while DoConnect runs. Changing it
        /// later has no effect until the next connect.
        /// </summary>
        public bool DisconnectAtTimeout = true;

        #endregion

        #region Constructor

        public ModbusComPort()
        {
        }

        #endregion

        #region Properties
        public ConnectionTypes ConnectionType
        {
            get { return _ConnectionType; }
            set { _ConnectionType = value; }
        }
        

        private bool _Trace = false;
        public virtual bool Trace { get => _Trace; set => _Trace = value; }

        /// <summary>
        /// Acts only when the current connection is RTU. A later DoConnect builds a new RTU object,
        /// which takes its ManualRTS only from the schema flag, so a value set here is not kept.
        /// </summary>
        public void SetManualRTS(bool value)
        {
            if (_modbus != null && _modbus is ConnectModbusRTU)
                ((ConnectModbusRTU)_modbus).ManualRTS = value;
        }

        #endregion
        #region Methods

        /// <summary>
        /// Connects with the info already stored in ConnectInfo.
        /// </summary>
        public virtual ResultInfo Connect()
        {
            return Connect(ConnectInfo);
        }

        /// <summary>
        /// Stores the info first, so DoConnect and any later ReConnect use it.
        /// </summary>
        public ResultInfo Connect(CommunicationInterface oConnectInfo)
        {
            _connectInfo = oConnectInfo;

            return DoConnect();
        }

        /// <summary>
        /// Returns a ComPortMissing result instead of throwing on missing info, a missing
        /// connection type, a timeout or any other exception. It returns OK only after the
        /// connection opened and Start ran.
        /// </summary>
        private ResultInfo DoConnect()
        {
            string DebugInfos = string.Empty;

            try
            {
                if (_connectInfo != null)
                {
                    // Timeouts that are not configured come through as Int32.MinValue and are
                    // passed on unchanged to the connection constructors.
                    int iSendTimeout = _connectInfo.GetIntSetting(InterfaceSettingIndex.SendTimeout, Int32.MinValue);
                    int iReceiveTimeout = _connectInfo.GetIntSetting(InterfaceSettingIndex.ReceiveTimeout, Int32.MinValue);

                    switch (this.ConnectionType)
                    {
                        // TCP/IP-Connection               

                        case ConnectionTypes.TCP:
                            string sIP = _connectInfo.GetStringSetting(InterfaceSettingIndex.IP);
                            // Defaults to the standard Modbus TCP port 502. The configured Port
                            // setting is read only when the settings dictionary holds key 2.
                            int iPort = 502;
                            if (_connectInfo.Settings.ContainsKey((byte)2))
                            {
                                iPort = _connectInfo.GetIntSetting(InterfaceSettingIndex.Port, Int32.MinValue);
                            }
                            DebugInfos = sIP + "\r\n" + iPort.ToString();

                            // ConnectInfo returns the same object as _connectInfo, so the
                            // connection gets the info stored above.
                            _modbus = new ConnectModbusTCP(ConnectInfo, sIP, iPort, iSendTimeout, iReceiveTimeout);
                            ((ConnectModbusTCP)_modbus).HandleTimeout = DisconnectAtTimeout;

                            break;

                        case ConnectionTypes.RTU:
                            string sWindowsCOM = _connectInfo.GetStringSetting(InterfaceSettingIndex.COM);
                            // Missing serial settings default to 9600 baud, 8 data bits and a
                            // sleep time of 5.
                            int iBaudRate = _connectInfo.GetIntSetting(InterfaceSettingIndex.BaudRate, 9600);
                            // Parity is parsed case-insensitively from its string setting. A
                            // missing or unknown name makes Enum.Parse throw, which lands in the
                            // general catch below.
                            Parity ParityValue = (Parity)Enum.Parse(typeof(Parity), _connectInfo.GetStringSetting(InterfaceSettingIndex.Parity), true);

                            StopBits StopBits = StopBits.One;
                            // StopBits stays One unless the settings dictionary holds key 7. The
                            // name is then parsed like Parity.
                            if (_connectInfo.Settings.ContainsKey((byte)7))
                            {
                                StopBits = (StopBits)Enum.Parse(typeof(StopBits), _connectInfo.GetStringSetting(InterfaceSettingIndex.StopBits), true);
                            }
                            int iDatabits = _connectInfo.GetIntSetting(InterfaceSettingIndex.DataBits, 8);
                            int iSleepTime = _connectInfo.GetIntSetting(InterfaceSettingIndex.SleepTime, 5);

                            // Only the port name, baud rate and parity are kept for the timeout
                            // message. They are separated by CR LF.
                            DebugInfos = sWindowsCOM + "\r\n" + iBaudRate.ToString() + "\r\n" + ParityValue.ToString();

                            _modbus = new ConnectModbusRTU(ConnectInfo, sWindowsCOM, iBaudRate, iDatabits, StopBits, ParityValue, iSleepTime, iSendTimeout, iReceiveTimeout);

                            // The schema flag turns on manual RTS for the new RTU connection. With
                            // no schema, the connection keeps its own default.
                            if (_connectInfo.Schema != null && _connectInfo.Schema.ModbusSlaveManualRTS)
                            {
                                ((ConnectModbusRTU)_modbus).ManualRTS = true;
                            }

                            break;

                        case ConnectionTypes.None:
                        default:
                            return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "(Com Port Type missing)" }, true);
                    }
                    // Start runs only after Connect returns without throwing, so subclass start
                    // logic can rely on an opened connection.
                    _modbus.Connect();

                    this.Start();
                }
                else
                {
                    return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "(Com Port Information is missing)" }, true);
                }
            }
            catch (TimeoutException ex)
            {
                // The timeout message includes the TCP address and port, or the serial settings
                // gathered above, so the failing endpoint can be seen.
                return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "Com: " + DebugInfos + "; Timeout: " + ex.Message + "!" }, true);
            }
            catch (Exception ex)
            {
                // Other failures are reported through the exception channel with the connection
                // type and info, while the caller gets only a generic ComPortMissing result.
                MsgMfc.SendExceptionMessage(GlobalsMfc.Schema, "ModbusTCP ConnectionType: " + ConnectionType.ToString() + "; ConnectInfo: " + ConnectInfo.ToString() + "; Exception: " + ex.Message, ex);

                return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "(Missing Exception)" }, true);
            }

            return ResultInfo.OK;
        }

        /// <summary>
        /// Hook for subclasses, called after a successful open. It does nothing here.
        /// </summary>
        protected virtual void Start()
        {
        }

        /// <summary>
        /// Hook for subclasses, called by Disconnect before the connection is closed.
        /// </summary>
        protected virtual void Stop()
        {
        }


        /// <summary>
        /// Is false before any successful connect attempt, because _modbus is still null then.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return (_modbus != null && _modbus.IsOpen());
            }
        }

        /// <summary>
        /// Returns OK even when nothing was connected. The Stop hook runs before the connection
        /// closes, so subclass work can finish while the link is still up.
        /// </summary>
        public virtual ResultInfo Disconnect()
        {
            if (_modbus != null)
            {
                this.Stop();
                _modbus.Disconnect();
            }
            return ResultInfo.OK;
        }

        /// <summary>
        /// Reconnects only when there is no connection or it is closed. An open connection is left
        /// as it is and the result is OK.
        /// </summary>
        public virtual ResultInfo ReConnect()
        {
            // Starts as null, so the ResultInfo.Add calls build the combined result from the
            // Disconnect and DoConnect outcomes.
            ResultInfo result = null;

            try
            {
                if (_modbus == null || !_modbus.IsOpen())
                {
                    // Closing first makes sure any half-open connection and the Stop hook are
                    // handled before DoConnect replaces _modbus.
                    result = ResultInfo.Add(result, Disconnect());
                    result = ResultInfo.Add(result, DoConnect());
                }
                else
                {
                    result = ResultInfo.OK;
                }
            }
            catch (Exception ex)
            {
                // DoConnect catches its own errors, so this catch mainly sees exceptions that
                // escape Disconnect or the result merging.
                result = ResultInfo.Add(result, new ResultInfo(ex, new string[] { "unable to reconnect Modbus, before ConnectInfoString: " + _connectInfo?.ToString() }));
            }

            return result;
        }

        public CommunicationInterface ConnectInfo
        {
            get
            {
                return _connectInfo;
            }
            set
            {
                _connectInfo = value;
            }
        }

        /// <summary>
        /// Always tears down the current connection and tries a fresh one with the given info,
        /// which stays stored afterwards.
        /// </summary>
        public ResultInfo CanConnect(CommunicationInterface oConnectInfo)
        {
            ResultInfo result = ResultInfo.OK;

            try
            {
                if (oConnectInfo != null)
                {
                    _connectInfo = oConnectInfo;
                    result = ResultInfo.Add(result, Disconnect());
                    result = ResultInfo.Add(result, DoConnect());
                }
                else
                {
                    result = new ResultInfo(SystemMessageId.CantConnect, new string[] { "(Can Connect Info is missing)" }, true);
                }
            }
            catch (Exception ex)
            {
                result = ResultInfo.Add(result, new ResultInfo(ex, new string[] { "unable to cant connect Modbus, before ConnectInfoName: " + oConnectInfo.DetailName }));
            }

            return result;
        }

        /// <summary>
        /// Module setup hooks. They do nothing here and return OK.
        /// </summary>
        public virtual ResultInfo InitializeModul(AnyModulMfc modul)
        {
            return ResultInfo.OK;
        }

        public virtual ResultInfo UnInitializeModul(AnyModulMfc modul)
        {
            return ResultInfo.OK;
        }

        /// <summary>
        /// Writes the port's current connector.
        /// </summary>
        public virtual ResultInfo SetPortValue(BasicPortBaseMfc port)
        {
            return SetPortValue(port, port.Current);
        }

        /// <summary>
        /// Returns OK without writing when the config has no write function, or when a
        /// single-register config has no connector value. Any error outside the inner write tries
        /// becomes a ResultInfo built from the exception.
        /// </summary>
        public virtual ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            // If Connect was never called, _modbus is still null and the port counts as not open.
            // The check is outside the try.
            if (_modbus == null || !_modbus.IsOpen())
            {
                return new ResultInfo(SystemMessageId.PortSetValueFailed, new string[] { "(FollowationConnected not open)" });
            }

            ModbusPortConfigItem config;

            try
            {
                IModbusPortConfig mbconf = (IModbusPortConfig)port;

                int index = 0;

                if (port is ModbusPortMfc)
                {
                    // Only ModbusPortMfc ports pick the config item from the connector id. For
                    // example, ConID 33 selects Items[1], and other ports always use Items[0].
                    index = connector.ConID - 32;
                }

                config = mbconf.ModbusConfig.Items[index];

                if (config.FunctionWrite > 0)
                {
                    // write Multiple Registers
                    if (config.MultiConfigs.Count > 0)
                    {
                        // One register per grouped config, in list order. Slots whose connector
                        // has no value stay 0 and are still written.
                        ushort[] data = new ushort[config.MultiConfigs.Count];
                        for (ushort i = 0; i < config.MultiConfigs.Count; i++)
                        {
                            ModbusPortConfigItem cfg = config.MultiConfigs[i];
                            PortConnector connec = cfg.AssignedConnector;
                            if (connec.Value.HasValue)
                            {
                                double regValue = ConvertDoubleNToModbusValue(connec.Value, cfg, connec, port);
                                ushort finalRegValue;

                                // Negative values are sent as 16-bit two's complement. For
                                // example, -5 becomes 65531, and a fractional value such as -5.7
                                // is first truncated to -5.
                                if (regValue < 0)
                                {
                                    finalRegValue = (ushort)(short)regValue;
                                }
                                else
                                {
                                    finalRegValue = (ushort)regValue;
                                }

                                data[i] = finalRegValue;
                            }
                        }

                        try
                        {
                            if (_modbus.WriteMultiRegister((byte)port.Modul.Address, config.RegisterID, data, port.Trace))
                            {
                                // Clearing the group after a successful write means later calls
                                // for this config take the single-register branch until the list
                                // is filled again.
                                config.MultiConfigs.Clear();
                                return ResultInfo.OK;
                            }
                        }
                        catch (TimeoutException)
                        {
                            // Timeouts are only logged at debug level. Other exceptions are
                            // swallowed. Both, like a write that returns false, end in the
                            // ComPortCommandError result below.
                            LogMfc.Debug($"Modul: {port.Modul.Address}, Config: {config.Name}, Register: {config.RegisterID}, Mode: {config.FunctionWrite} - timeout");
                        }
                        catch (Exception)
                        {
                        }

                        return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { "(Register: " + config.RegisterID + ", Modul: " + port.Modul.Address }, true);
                    }
                    else if (connector.Value.HasValue)
                    {
                        // The value is scaled to a register value first. For example, 12.5 with
                        // Divisor 10 is written as 125.
                        double regValue = ConvertDoubleNToModbusValue(connector.Value, config, connector, port);
                        try
                        {
                            if (_modbus.Write((byte)port.Modul.Address, config, regValue, port.Trace))
                            {
                                if (port != null)
                                {
                                    // Stores the scaled register value, not the application value,
                                    // and always on the port's Current connector.
                                    port.Current.PinValue = regValue;
                                }

                                return ResultInfo.OK;
                            }
                        }
                        catch (TimeoutException)
                        {
                            LogMfc.Debug($"Modul: {port.Modul.Address}, Config: {config.Name}, Register: {config.RegisterID}, Mode: {config.FunctionWrite} - timeout");
                        }
                        catch (Exception)
                        {
                        }

                        return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { "(Register: " + config.RegisterID + ", Modul: " + port.Modul.Address }, true);
                    }
                }

                return ResultInfo.OK;
            }
            catch (Exception e)
            {
                return new ResultInfo(e, new string[] { "(Unexpected Execption while Setting Port Value)" });
            }
        }

        /// <summary>
        /// Reads into the port's current connector.
        /// </summary>
        public virtual ResultInfo GetPortValue(BasicPortBaseMfc port)
        {
            return GetPortValue(port, port.Current);
        }

        /// <summary>
        /// Reading needs an open connection. Without one, the failure is returned and is logged
        /// only when port tracing is on.
        /// </summary>
        public virtual ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            if (_modbus == null || !_modbus.IsOpen())
            {
                if (port.Trace)
                {
                    LogMfc.Debug("    _modbus is not open!");
                }
                return new ResultInfo(SystemMessageId.PortGetValueFailed, new string[] { "(FollowationConnected not open)" });
            }

            ModbusPortConfigItem config;

            try
            {
                IModbusPortConfig mbconf = (IModbusPortConfig)port;

                int index = 0;
                config = null;

                // The config comes from the connector itself for ModbusPortMfc ports. Other ports
                // use Items[ConID - 32], so ConID 32 selects Items[0].
                index = connector.ConID - 32;

                if (port is ModbusPortMfc)
                {
                    config = ((ModbusPortMfc.ModbusPortConnector)connector).Config;
                }
                else
                {
                    config = mbconf.ModbusConfig.Items[index];
                }


                if (config.FunctionRead > 0)
                {
                    try
                    {
                        if (config.MultiConfigs.Count > 0)
                        {
                            // One call reads the whole group. Each returned value goes to the
                            // connector assigned to the grouped config at the same position, and
                            // no calibration offset is added.
                            DoubleN[] multiValue = _modbus.ReadMulti((byte)port.Modul.Address, config, port.Trace);

                            for (ushort i = 0; i < multiValue.Length; i++)
                            {
                                ModbusPortConfigItem cfg = config.MultiConfigs[i];

                                PortConnector connec = cfg.AssignedConnector;

                                DoubleN singleValue = multiValue[i];

                                DoSetPortValue(singleValue, cfg, connec, port, null);
                            }

                        }
                        else
                        {
                            DoubleN regValue = _modbus.Read((byte)port.Modul.Address, config, port.Trace);

                            // Only single-register reads add the port's calibration value, passed
                            // as the offset to DoSetPortValue.
                            DoubleN kali = port.GetKalibri();

                            DoSetPortValue(regValue, config, connector, port, kali);
                        }
                    }
                    catch (TimeoutException)
                    {
                        LogMfc.Debug($"Modul: {port.Modul.Address}, Config: {config.Name}, Register: {config.RegisterID}, Mode: {config.FunctionRead} - timeout");

                        // The connector is only marked with a timeout diagnostic once its
                        // TimeoutErrorCount is above 1, so a single failure leaves the last value
                        // in place. Either way the call reports a command error.
                        if (connector.TimeoutErrorCount > 1)
                        {
                            connector.SetValueFromPin(NullReasons.DIAG_TimeOut, true);
                        }

                        return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { "Register: " + config.RegisterID + ", Modul: " + port.Modul.Address }, true);
                    }
                    catch (CRCException)
                    {
                        LogMfc.Debug($"Modul: {port.Modul.Address}, Config: {config.Name}, Register: {config.RegisterID}, Mode: {config.FunctionRead} - Exception ocurred");


                        if (connector.TimeoutErrorCount > 1)
                        {
                            connector.SetValueFromPin(NullReasons.DIAG_TimeOut, true);
                        }

                        return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { "Register: " + config.RegisterID + ", Modul: " + port.Modul.Address }, true);
                    }
                }
                else
                {
                    // A config without a read function is skipped and still returns OK.
                    if (port.Trace)
                    {
                        LogMfc.Debug("    config.FunctionRead < 0!");
                    }
                }


                return ResultInfo.OK;
            }
            catch (Exception e)
            {
                return new ResultInfo(e, new string[] { "(Unexpected Execption while Setting Port Value)" });
            }
        }

        /// <summary>
        /// Converts a raw register value, adds the optional offset, and range-checks the result
        /// against the connector's limits before storing it. For example, raw 250 with Divisor 10
        /// and offset 1 gives 26, which is stored only if it lies within Min and Max.
        /// </summary>
        private void DoSetPortValue(
            DoubleN regValue,
            ModbusPortConfigItem cfg,
            PortConnector conn,
            BasicPortBaseMfc port,
            DoubleN offset)
        {
            DoubleN value = ConvertModbusValueToDoubleN(regValue, cfg, conn, port);

            if (port.Trace)
            {
                LogMfc.Debug($"Modul: {port.Modul.Address}, Register: {cfg.RegisterID}, Mode: {cfg.FunctionRead} -  Value: {regValue}, Min: {conn.Min}, Max: {conn.Max}, Result: {value}");
            }

            if (offset != null && offset.HasValue)
            {
                value = value + offset.Value;
            }

            // A value outside Min..Max is not stored. The connector gets the hardware-value
            // diagnostic instead.
            if (value > conn.Max || value < conn.Min)
            {
                conn.SetValueFromPin(NullReasons.DIAG_HardwareValue, port.ReadBeforeWrite);
            }
            else
            {
                conn.SetValueFromPin(value, port.ReadBeforeWrite, true);
            }
        }



        #endregion

        #region Basic Communication
        /// <summary>
        /// Logs the driver and stack versions, then runs the CreateIndexes hook. Errors from that
        /// hook are only logged, so this always returns OK once it gets past reading the COM
        /// setting.
        /// </summary>
        public ResultInfo Initialize(SchemaMfc schema)
        {
            LogMfc.Debug(string.Format("Modbus (driver v.{0}) ", "1.0"));
            LogMfc.Debug(string.Format("  ModbusMaster-v.{0}.{1}", ConnectModbusBase.ModbusStack_GetAPIMajorVersion(), ConnectModbusBase.ModbusStack_GetAPIMinorVersion()));

            // The COM setting is read only to label the error log line.
            string comPort = _connectInfo.GetStringSetting(InterfaceSettingIndex.COM);
            try
            {
                CreateIndexes(_connectInfo);
            }
            catch (Exception ex)
            {
                LogMfc.Debug("Error on modbus initialize | Port: " + comPort + " | Exception: " + ex.Message);
            }

            return ResultInfo.OK;
        }

        /// <summary>
        /// Hook for subclasses to build lookup data from the interface settings. It does nothing
        /// here.
        /// </summary>
        public virtual void CreateIndexes(CommunicationInterface interf)
        {

        }

        /// <summary>
        /// Write scaling used by SetPortValue: the value times the config Divisor. Callers check
        /// HasValue before calling.
        /// </summary>
        protected virtual double ConvertDoubleNToModbusValue(
            DoubleN value,
            ModbusPortConfigItem config,
            PortConnector connector,
            BasicPortBaseMfc port)
        {
            return (value.Value * config.Divisor);
        }

        /// <summary>
        /// Scaling by connector type. Booleans become 1 or 0, and numbers are shifted by
        /// DecimalPlaces, so 1.23 with 2 places gives 123. Other types pass through unchanged.
        /// </summary>
        protected virtual double ConvertDoubleNToModbusValue(
            DoubleN value,
            PortConnector connector)
        {
            switch (connector.ValueType)
            {
                case PortConnectorValueTypes.Boolean:
                    return value > 0.0 ? 1 : 0;
                case PortConnectorValueTypes.Number:
                    return value.Value * Math.Pow(10, connector.DecimalPlaces);
                default:
                    return value.Value;
            }
        }

        /// <summary>
        /// Read scaling used by DoSetPortValue and the inverse of the write path. For example, 125
        /// with Divisor 10 gives 12.5.
        /// </summary>
        protected virtual DoubleN ConvertModbusValueToDoubleN(
            DoubleN value,
            ModbusPortConfigItem config,
            PortConnector connector,
            BasicPortBaseMfc port)
        {
            return (value / (double)config.Divisor);
        }

        /// <summary>
        /// Inverse of the type-based write scaling, except that a true Boolean reads back as 100.0,
        /// not 1. A number with 2 decimal places turns 123 into 1.23.
        /// </summary>
        protected virtual DoubleN ConvertModbusValueToDoubleN(
            DoubleN value,
            PortConnector connector)
        {
            switch (connector.ValueType)
            {
                case PortConnectorValueTypes.Boolean:
                    return value > 0.0 ? 100.0 : 0.0;
                case PortConnectorValueTypes.Number:
                    return value / Math.Pow(10, connector.DecimalPlaces);
                default:
                    return value;
            }
        }

        /// <summary>
        /// These module management calls are not supported by this base class and throw unless a
        /// subclass overrides them.
        /// </summary>
        public virtual ResultInfo ChangeAddress(ulong iOldAddress, ulong iNewAddress)
        {
            throw new NotSupportedException();
        }

        public virtual ResultInfo GetModulType(int timeout, ulong iAddress, out int iTorvonixType, out string strFirmware, out string strFullFirmware)
        {
            throw new NotSupportedException();
        }

        public virtual ResultInfo GetFirstModulType(int timeout, out ulong iAddress, out int iTorvonixType, out string strFirmware, out string strFullFirmware)
        {
            throw new NotSupportedException();
        }

        public virtual ResultInfo ResetModul(ulong iAddress)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns a 125-slot array in which every entry is null.
        /// </summary>
        public virtual string[] GetAllModules()
        {

            return new string[125];
        }

        /// <summary>
        /// Does nothing for port types other than OblerioRBG. For those ports, a failed watchdog
        /// write or any exception returns InitializePortError.
        /// </summary>
        public virtual ResultInfo SetPortConfig(BasicPortBaseMfc port)
        {
            try
            {
                if (port.PortType == PortTypes.OblerioRBG)
                {
                    ModbusPortConfigItem config = ((IModbusPortConfig)port).ModbusConfig.Items[0];

                    // This is the watchdog for OblerioRBG ports. It reads one unsigned register at
                    // address 12, XORs it with a fixed key and writes the result to register 38.
                    // The config item fetched above it is not used.
                    DoubleN temp = _modbus.Read((byte)port.Modul.Address, 12, ReadFunctions.F3_Read_Holding_Registers, 1, port.Trace, DataTypes.Register, false, ByteOrders.Low_Reg_High_Byte);

                    // The XOR result is truncated to 16 bits by the ushort cast before it is
                    // written.
                    int tempN = (int)temp.Value ^ 45022;

                    if (!_modbus.WriteRegister((byte)port.Modul.Address, 38, (ushort)tempN, port.Trace))
                    {
                        return new ResultInfo(SystemMessageId.InitializePortError, new string[] { "(while sending Watchdog)" });
                    }
                }
            }
            catch (Exception ex)
            {
                return new ResultInfo(SystemMessageId.InitializePortError, new string[] { "(while sending Watchdog)" });
            }

            return ResultInfo.OK;
        }

        /// <summary>
        /// Config read and mode hooks. They do nothing here and return OK.
        /// </summary>
        public virtual ResultInfo GetPortConfig(BasicPortBaseMfc port)
        {
            return ResultInfo.OK;
        }

        public virtual ResultInfo SetPortMode(KombiPortBaseMfc port)
        {
            return ResultInfo.OK;
        }

        public virtual ResultInfo GetPortMode(KombiPortBaseMfc port)
        {
            return ResultInfo.OK;
        }

        #endregion
    }
}
