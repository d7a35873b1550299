/*
 * Implements a BACnet communication port behind the IComPortMfc interface. Connect stores the
 * connection info, then ConnectMid builds a ConnectBacnetIP for the IP connection type and returns
 * ComPortMissing for the other types. The port read and write methods use the connector ID to
 * select a config item and take the device address from the module. They then call GetValue or
 * SetValue on that shared connection. ConnectionType must be set before connecting, and a
 * connection must be created and initialized before any port value can be read or written. Most
 * module operations return OK without doing anything or throw NotSupportedException.
 */
using System;
using System.Data;

using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.Bacnet
{
    public class BacnetComPort : IComPortMfc
    {
        #region Attributes

        /// <summary>
        /// Created only by ConnectMid on the IP path and otherwise stays null. The port methods,
        /// Disconnect and ReConnect all check it before use.
        /// </summary>
        private ConnectBacnetBase _bacnetConnection = null;
        private ConnectionTypes _eComType;
        /// <summary>
        /// Shared by Connect, CanConnect, ReConnect and the ConnectInfo property. ReConnect reuses
        /// whatever was stored last.
        /// </summary>
        private CommunicationInterface _oConnectInfo = null;
        private bool _trace = false;
                
        #endregion

        #region Constructor


        public BacnetComPort()
        {
        }

        #endregion

        #region Functions

        /// <summary>
        /// ConnectMid switches on this value, so it must be set before Connect, ReConnect or
        /// CanConnect is called.
        /// </summary>
        public ConnectionTypes ConnectionType
        {
            get
            {
                // ----- Read ComType
                return _eComType;
            }
            set
            {
                // ----- Write ComType
                _eComType = value;
            }
        }
        #endregion

        public bool Trace { get { return _trace; } set { _trace = value; } }

        #region Connect

        /// <summary>
        /// Reuses the info stored earlier. If none was stored, the null check in ConnectMid returns
        /// ComPortMissing.
        /// </summary>
        public ResultInfo Connect()
        {
            return Connect(ConnectInfo);
        }

        /// <summary>
        /// Connect
        /// </summary>
        /// <param name="oConnectInfo"></param>
        /// <returns></returns>
        public ResultInfo Connect(CommunicationInterface oConnectInfo)
        {
            // set connectinfo
            _oConnectInfo = oConnectInfo;
            // The new info stays stored even if the connect attempt fails, so a later ReConnect
            // retries with it.
            return ConnectMid();
        }

        /// <summary>
        /// Every failure path, including a missing info, a non-IP type or an exception, ends in
        /// ComPortMissing. OK is returned only when the connection's Connect call returns without
        /// throwing. The previous connection object is replaced without being disconnected, which
        /// is why ReConnect and CanConnect call Disconnect first.
        /// </summary>
        private ResultInfo ConnectMid()
        {
            try
            {
                if (_oConnectInfo != null)
                {
                    switch (ConnectionType)
                    {
                        case ConnectionTypes.USB:
                            // not defined here
                            return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "Connection" }, true);

                        case ConnectionTypes.IP:
                            
                            // The ID is parsed as Int32 and later cast to ushort, so only its low
                            // 16 bits reach the connection. For example, "70000" becomes 70000 -
                            // 65536 = 4464. Non-numeric text throws FormatException, which the
                            // general catch logs and reports as ComPortMissing.
                            uint deviceid = (uint)Convert.ToInt32(_oConnectInfo.GetStringSetting(InterfaceSettingIndex.ID));
                            // A missing Custom1 setting yields Int32.MinValue, which is passed on
                            // after an unchecked cast to uint.
                            int port = _oConnectInfo.GetIntSetting(InterfaceSettingIndex.Custom1, Int32.MinValue);
                            
                            // Missing timeouts fall back to Int32.MinValue and are passed to
                            // ConnectBacnetIP unchanged.
                            int _iSendTimeout = _oConnectInfo.GetIntSetting(InterfaceSettingIndex.SendTimeout, Int32.MinValue);
                            int _iReceiveTimeout = _oConnectInfo.GetIntSetting(InterfaceSettingIndex.ReceiveTimeout, Int32.MinValue);
                            
                            // The value 47808 equals 0xBAC0, the same value the port methods use
                            // as their fallback slave port.
                            _bacnetConnection = new ConnectBacnetIP(_oConnectInfo, (ushort)deviceid,(uint)port, 47808 ,_iSendTimeout, _iReceiveTimeout);
                            break;

                        case ConnectionTypes.GSM:                            
                            // not defined here
                            return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "Connection" }, true);
                        default:
                            // not defined here
                            return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "Connection" }, true);

                    }
                    // ----- Create BACnet connection

                    _bacnetConnection.Connect();

                }
                else
                {
                    // No comport defined
                    return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "Connection" }, true);
                }

            }

            // ----- Not found
            catch (TimeoutException e)
            {
                // No comport defined
                return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "Connection" }, true);

            }

            // ----- Unknown error
            catch (Exception e)
            {
                // set Query info
                MsgMfc.SendExceptionMessage(GlobalsMfc.Schema, "BacnetComPort.Connect Error. ComType: " + this.ConnectionType.ToString() + "; ConnectInfo: " + ConnectInfo.ToString() +
                                          "; Error: " + e.Message, e);

                // No comport defined
                return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "Connection" }, true);
            }

            // no error -> everything's ok
            return ResultInfo.OK;
        }

        #endregion

        #region Disconnect

        /// <summary>
        /// Close the com port
        /// </summary>
        /// <returns></returns>
        public ResultInfo Disconnect()
        {
            // Only disconnects an existing object. The reference is kept, so later callers rely on
            // IsInitialize rather than on null. This method always returns OK.
            if (_bacnetConnection != null)
            {
                _bacnetConnection.Disconnect();
            }

            return ResultInfo.OK;
        }

        /// <summary>
        /// Leaves an existing initialized connection untouched and returns OK. Otherwise it
        /// disconnects and reconnects with the stored info, combining both results through
        /// ResultInfo.Add.
        /// </summary>
        public ResultInfo ReConnect()
        {
            ResultInfo _resultInfo = null;
            try
            {
                if (_bacnetConnection != null && _bacnetConnection.IsInitialize())
                {
                    _resultInfo = ResultInfo.OK;
                }
                else
                {
                    _resultInfo = ResultInfo.Add(_resultInfo, Disconnect());
                    _resultInfo = ResultInfo.Add(_resultInfo, ConnectMid());
                }
            }
            catch (Exception _e)
            {
                // Uses the null-conditional operator because the stored info may be null when the
                // reconnect throws.
                _resultInfo = ResultInfo.Add(_resultInfo, new ResultInfo(_e, new string[] { "BacnetComPort.ReConnect Error. Trying to reconnect by info: " + _oConnectInfo?.ToString() }));
            }

            return _resultInfo;
        }

        #endregion


        /// <summary>
        /// Setting this only stores the info; nothing connects until Connect or ReConnect runs.
        /// </summary>
        public CommunicationInterface ConnectInfo
        {
            get
            {
                return _oConnectInfo;
            }
            set
            {
                _oConnectInfo = value;
            }
        }

        /// <summary>
        /// Despite its name, this stores the given info and performs a full disconnect and connect,
        /// so on success the port is left connected with the new info. A null argument returns
        /// CantConnect and leaves the stored info unchanged.
        /// </summary>
        public ResultInfo CanConnect(CommunicationInterface oConnectInfo)
        {
            ResultInfo _resultInfo = ResultInfo.OK;
            try
            {
                if (oConnectInfo != null)
                {
                    _oConnectInfo = oConnectInfo;
                    _resultInfo = ResultInfo.Add(_resultInfo, Disconnect());
                    _resultInfo = ResultInfo.Add(_resultInfo, ConnectMid());
                }
                else
                {
                    _resultInfo = new ResultInfo(SystemMessageId.CantConnect, new string[] { "Connection" }, true);
                }
            }
            catch (Exception _e)
            {
                _resultInfo = ResultInfo.Add(_resultInfo, new ResultInfo(_e, new string[] { "BacnetComPort.ReConnect Error. Trying to reconnect by info: " + oConnectInfo.DetailName }));
            }

            return _resultInfo;
        }

        #region Modul
        /// <summary>
        /// No per-module setup is needed, so this returns OK.
        /// </summary>
        public ResultInfo InitializeModul(AnyModulMfc modul)
        {
            return ResultInfo.OK;
        }

        /// <summary>
        /// The address and module-type operations throw instead of returning a ResultInfo, so
        /// callers must catch NotSupportedException.
        /// </summary>
        public ResultInfo ChangeAddress(ulong iOldAddress, ulong iNewAddress)
        {
            throw new System.NotSupportedException();
        }

        public ResultInfo GetModulType(int timeout, ulong iAddress, out int iTorvonixType, out string strFirmware, out string strFullFirmware)
        {
            throw new System.NotSupportedException();
        }

        public ResultInfo GetFirstModulType(int timeout, out ulong iAddress, out int iTorvonixType, out string strFirmware, out string strFullFirmware)
        {
            throw new System.NotSupportedException();
        }

        public ResultInfo ResetModul(ulong iAddress)
        {
            throw new System.NotSupportedException();
        }

        public ResultInfo UnInitializeModul(AnyModulMfc modul)
        {
            return ResultInfo.OK;
        }
        #endregion

        #region Port

        /// <summary>
        /// Writes the port's current connector.
        /// </summary>
        public ResultInfo SetPortValue(BasicPortBaseMfc port)
        {
            return SetPortValue(port, port.Current);

        }

        public ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {

            // Both value methods return an error result when no connection has been created or
            // initialized yet, so Connect should succeed before any port is read or written.
            if (_bacnetConnection == null || !_bacnetConnection.IsInitialize())
            {
                return new ResultInfo(SystemMessageId.PortSetValueFailed, new string[] { "Connection not initialized" });
            }
            
            BacnetPortConfigItem _item;

            try
            {

                // Connector IDs start at 32, so ConID 32 selects item 0 and ConID 33 selects item
                // 1. A port that is not a BacnetPortMfc or an index out of range throws, and the
                // outer catch wraps the exception.
                _item = ((BacnetPortMfc)port).Config.Items[connector.ConID - 32]; // item index starts at 0

                // Input items are never written, and writing one still returns OK.
                if (_item.IsOutput) 
                {
                    
                    // An output connector with no value skips the write and reaches the final OK.
                    if (connector.Value.HasValue)
                    {
                        // try writing up to three times
                        for (int _iRepeat = 0; _iRepeat < 3; _iRepeat++)
                        {
                            try
                            {
                                UInt16 _iSlavePort = 0xBAC0;
                                // The slave port is stored in the module settings on first use,
                                // taken from Custom1 when it is non-empty and otherwise set to
                                // 0xBAC0. Once stored, it is reused and Custom1 is not read again.
                                if (!port.Modul.Settings.ContainsKey(CustomSettingsType.BacnetSlavePort))
                                {
                                    if(!String.IsNullOrEmpty(port.Modul.Custom1))
                                        port.Modul.Settings.Add(CustomSettingsType.BacnetSlavePort, port.Modul.Custom1);
                                    else
                                        port.Modul.Settings.Add(CustomSettingsType.BacnetSlavePort, (UInt16)0xBAC0);
                                }

                                // The stored value may be the Custom1 string, so "47809" gives
                                // 47809. A non-numeric Custom1 throws on every attempt, the inner
                                // catch absorbs it, and all three attempts fail.
                                _iSlavePort = Convert.ToUInt16(port.Modul.Settings[CustomSettingsType.BacnetSlavePort]);

                                // The module's numeric address is converted to IP text, and the
                                // connector value is narrowed to float. A false return falls
                                // through to the next attempt.
                                if (_bacnetConnection.SetValue(IPAddressFormatter.LongToIP((long)port.Modul.Address), _iSlavePort, _item.ObjectID, (uint)_item.ObjectType, (byte)_item.Priority, (float) connector.Value.Value, port.Trace))
                                {
                                    return ResultInfo.OK;
                                }
                            }
                            catch (TimeoutException e)
                            {
                                // A timeout is logged and the loop moves on to the next attempt.
                                LogMfc.Debug(String.Format("P:{0} [{1}]( {2}:{3}) Todo",port.MAddress, _item.Name, _item.ObjectID, _item.ObjectType));
                            }
                            // ----- General error
                            catch (Exception ex)
                            {
                            }
                        }

                        // Reached only after three attempts have each returned false or thrown.
                        return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { "BACnet setvalue failed on Object: " + _item.ObjectID + " at device " + port.Modul.Address }, true);
                    }

                }
                else
                {
                    // not defined here
                    return ResultInfo.OK;
                }

            }

            // ----- Unknown error
            catch (Exception ex)
            {
                return new ResultInfo(ex, new string[] { "BacnetComPort.SetPortValue" });
            }

            return ResultInfo.OK;
        }

        public ResultInfo GetPortValue(BasicPortBaseMfc port)
        {
            // Reads into the port's current connector.
            return GetPortValue(port, port.Current);
        }

        public ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {

            // Reports PortGetValueFailed, the read counterpart of the write method's check.
            if (_bacnetConnection == null || !_bacnetConnection.IsInitialize())
            {
                return new ResultInfo(SystemMessageId.PortGetValueFailed, new string[] { "Connection not initialized" });
            }

            BacnetPortConfigItem _item;

            try
            {

                var _port = ((BacnetPortMfc)port);
                // Uses the same offset of 32 as SetPortValue.
                int _iCon = connector.ConID - 32; // item index starts at 0
                _item = _port.Config.Items[_iCon];

                // Unlike the write, the read makes a single attempt with no retry.
                try
                {
                    // Uses the same lazy slave-port setup as SetPortValue, so a read or a write
                    // can be the first to store the setting.
                    UInt16 _iSlavePort = 0xBAC0;
                    if (!port.Modul.Settings.ContainsKey(CustomSettingsType.BacnetSlavePort))
                    {
                        if(!String.IsNullOrEmpty(port.Modul.Custom1))
                            port.Modul.Settings.Add(CustomSettingsType.BacnetSlavePort, port.Modul.Custom1);
                        else
                            port.Modul.Settings.Add(CustomSettingsType.BacnetSlavePort, (UInt16)0xBAC0);
                    }

                    _iSlavePort = Convert.ToUInt16(port.Modul.Settings[CustomSettingsType.BacnetSlavePort]);

                    // The whole port object is passed to GetValue, and this method does not set
                    // the connector value on success.
                    if (_bacnetConnection.GetValue(_port, IPAddressFormatter.LongToIP((long)port.Modul.Address), _iSlavePort, _item.ObjectID, (uint)_item.ObjectType, port.Trace))
                    {
                        return ResultInfo.OK;
                    }
                    else
                    {
                        return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { "BACnet GetValue failed on Object: " + _item.ObjectID + " at device " + port.Modul.Address }, true);
                    }
                }
                catch (TimeoutException e)
                {
                    LogMfc.Debug(String.Format("P:{0} [{1}]( {2}:{3}) Todo", port.MAddress, _item.Name, _item.ObjectID, _item.ObjectType));
                    // Only a timeout marks the connector with ComError. Other exceptions go to the
                    // outer catch and leave the connector value as it was.
                    connector.SetValueFromPin(NullReasons.ComError, true);
                    return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { "BACnet GetValue failed on Object: " + _item.ObjectID + "Obj "+ _item.ObjectType + " at device " + port.Modul.Address }, true);
                }

            }

            // ----- Unknown error
            catch (Exception ex)
            {
                return new ResultInfo(ex, new string[] { "BacnetComPort.GetPortValue" });
            }
        }

        #endregion

        #region Unused IComPort

        /// <summary>
        /// Only logs the BACnet API version reported by the static ConnectBacnetBase functions,
        /// then returns OK.
        /// </summary>
        public ResultInfo Initialize(SchemaMfc schema)
        {
            LogMfc.Debug(String.Format("{0}Schema.Initialize", typeof(BacnetComPort).Name));

            LogMfc.Debug(String.Format("BacnetComPort Version {0}.{1}", ConnectBacnetBase.BACnetAPI_GetAPIMajorVersion(), ConnectBacnetBase.BACnetAPI_GetAPIMinorVersion()));

            return ResultInfo.OK;
        }

        /// <summary>
        /// Port configuration and mode have no BACnet counterpart here, so all four methods return
        /// OK.
        /// </summary>
        public ResultInfo SetPortConfig(BasicPortBaseMfc port)
        {
            return ResultInfo.OK;
        }

        public ResultInfo GetPortConfig(BasicPortBaseMfc port)
        {
            return ResultInfo.OK;
        }

        public ResultInfo SetPortMode(KombiPortBaseMfc port)
        {
            return ResultInfo.OK;
        }

        public ResultInfo GetPortMode(KombiPortBaseMfc port)
        {
            return ResultInfo.OK;
        }

        #endregion

    }
}
