/*
 * Drives DALI lighting modules for the IComPortMfc interface, over either a TCP or an RS232 link,
 * depending on ConnectionType. Connect stores the settings, and OpenConnection builds a
 * ConnectDaliTCP or ConnectDaliRS232 into _dali, connects it, and then runs the Start hook. Every
 * port operation first calls ReConnect, which rebuilds the link only when there is no transport or
 * it reports closed. The operation then turns the connector into a DALI command through
 * DaliCommandGenerator and writes or reads it on _dali, addressed by the module address. Dimming
 * and blinking run on their own threads, which loop until the Stop methods or a write failure
 * clear the shared _dimming or _blinking flags.
 */
using System;
using System.Linq;
using Lorralor.Assemble.Model.Or.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Ports.Oblerio;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Connect;
using System.Threading;
using System.IO.Ports;
using Lorralor.Assemble.Model.Common.Types;
using Lorralor.Assemble.Model.Compatibility;  // for log


namespace Lorralor.Assemble.Model.Communication.Dali
{
    /// <summary>
    /// Holds one transport at a time in _dali, shared by caller threads and by the dimming and
    /// blinking threads this class starts.
    /// </summary>
    public class DaliComPort : IComPortMfc
    {

        /// <summary>
        /// Built by OpenConnection and replaced on each rebuild, so it stays null until the first
        /// attempt gets past the connection type check. Disconnect closes it but keeps the
        /// reference, which lets ReConnect ask it IsOpen.
        /// </summary>
        protected ConnectDaliBase _dali;
        /// <summary>
        /// Read only by OpenConnection, so a change takes effect at the next connect or rebuild
        /// rather than immediately.
        /// </summary>
        private ConnectionTypes _connectionType;
        /// <summary>
        /// Only TCP and RS232 produce a transport; any other value makes OpenConnection return a
        /// ComPortMissing result without touching _dali.
        /// </summary>
        public ConnectionTypes ConnectionType
        {
            get
            {
                return _connectionType;
            }

            set
            {
                _connectionType = value;
            }
        }

        /// <summary>
        /// Nothing in this class reads this flag: the reads and writes below pass each port's own
        /// Trace value to the transport instead.
        /// </summary>
        private bool _trace = false;
        public bool Trace
        {
            get
            {
                return _trace;
            }

            set
            {
                _trace = value;
            }
        }


        /// <summary>
        /// The settings source from which OpenConnection reads timeouts, the IP or COM name and the
        /// serial parameters. It is set by Connect(oConnectInfo), by CanConnect or by the
        /// ConnectInfo setter.
        /// </summary>
        protected CommunicationInterface _connectInfo;

        /// <summary>
        /// Reuses the stored settings; when none have been set, OpenConnection returns
        /// ComPortMissing.
        /// </summary>
        public ResultInfo Connect()
        {
            return Connect(ConnectInfo);
        }

        /// <summary>
        /// Replaces the settings and opens at once, without calling Disconnect on an existing
        /// transport first, unlike CanConnect.
        /// </summary>
        public ResultInfo Connect(CommunicationInterface oConnectInfo)
        {
            _connectInfo = oConnectInfo;
            return OpenConnection();
        }

        // function always tries to connect or reconnect
        // returns ok if connect was sucessful
        private ResultInfo OpenConnection()
        {
            // Every failure while reading settings, parsing enums, constructing or connecting ends
            // as a ComPortMissing result instead of an exception reaching the caller.
            try
            {
                if (_connectInfo != null)
                {
                    // Both timeouts are read for either transport and passed as the last two
                    // constructor arguments.
                    int Senson = _connectInfo.GetIntSetting(InterfaceSettingIndex.SendTimeout);
                    int Renson = _connectInfo.GetIntSetting(InterfaceSettingIndex.ReceiveTimeout);
                    ConnectionTypes oType = ConnectionType;
                    switch (oType)
                    {
                        case ConnectionTypes.TCP:
                            // The IP string setting is the only address information handed to the
                            // TCP transport.
                            string strValue = _connectInfo.GetStringSetting(InterfaceSettingIndex.IP);
                            _dali = new ConnectDaliTCP(ConnectInfo, strValue, Senson, Renson);
                            break;
                        case ConnectionTypes.RS232:
                            string str2Value = _connectInfo.GetStringSetting(InterfaceSettingIndex.COM);
                            int iBaudRate = _connectInfo.GetIntSetting(InterfaceSettingIndex.BaudRate);
                            // Parity and StopBits come from string settings parsed
                            // case-insensitively against the System.IO.Ports enum names, so "none"
                            // gives Parity.None and "one" gives StopBits.One; an unknown name
                            // throws ArgumentException, which the general handler below catches.
                            Parity iParity = (Parity)Enum.Parse(typeof(Parity), _connectInfo.GetStringSetting(InterfaceSettingIndex.Parity), true);
                            StopBits iStopBits = (StopBits)Enum.Parse(typeof(StopBits), _connectInfo.GetStringSetting(InterfaceSettingIndex.StopBits), true);
                            int iDataBits = _connectInfo.GetIntSetting(InterfaceSettingIndex.DataBits);
                            // SleepTime is used only by the RS232 transport.
                            int iSleepTime = _connectInfo.GetIntSetting(InterfaceSettingIndex.SleepTime);

                            _dali = new ConnectDaliRS232(ConnectInfo, str2Value, iBaudRate, iDataBits, iStopBits, iParity, iSleepTime, Senson, Renson);
                            break;
                        // Returns before Connect and Start, leaving whatever transport _dali held
                        // before in place.
                        default:
                            return new ResultInfo(SystemMessageId.ComPortMissing, DaliStrings.InterfaceMissing.zs(), true);
                    }
                    // Start runs only after the transport's Connect returned; if Connect throws,
                    // _dali already refers to the new, unconnected object and Start is skipped.
                    _dali.Connect();
                    Start();
                }
                else
                {
                    return new ResultInfo(SystemMessageId.ComPortMissing, DaliStrings.InterfaceMissing.zs(), true);
                }
            }
            catch (System.TimeoutException e)
            {
                return new ResultInfo(SystemMessageId.ComPortMissing, DaliStrings.InterfaceMissing.zs(), true);
            }
            catch (Exception e)
            {
                // ConnectInfo cannot be null here, because the null case returned earlier; the
                // message names the connection type and the settings that failed.
                MsgMfc.SendExceptionMessage(GlobalsMfc.Schema, DaliStrings.InternalCommunicationError.zs() + __.__ + DaliStrings.Failure_in_Function_InitializeExt.zs() + ConnectionType.ToString() + ": " + DaliStrings.Com.zs() + ConnectInfo.ToString() + ": " + DaliStrings.Exception_.zs() + e.Message, e);
                return new ResultInfo(SystemMessageId.ComPortMissing, DaliStrings.InterfaceMissing.zs(), true);
            }
            // Reached only when a transport was built, its Connect returned and Start completed.
            return ResultInfo.OK;
        }

        /// <summary>
        /// Empty hook run right after a successful connect; subclasses can override it to begin
        /// their own work on the open link.
        /// </summary>
        protected virtual void Start()
        {
        }

        /// <summary>
        /// Empty hook run by Disconnect before the transport is closed, paired with Start.
        /// </summary>
        protected virtual void Stop()
        {
        }

        /// <summary>
        /// Does nothing when no transport exists yet and always reports OK; exceptions from Stop or
        /// the transport propagate, and ReConnect and CanConnect catch them.
        /// </summary>
        public ResultInfo Disconnect()
        {
            if (_dali != null)
            {
                Stop();
                _dali.Disconnect();
            }
			return ResultInfo.OK;
        }
        /// <summary>
        /// Called at the top of every port operation, which continues only if the result's
        /// CanContinue is set. An open transport is left untouched and OK comes back; otherwise the
        /// old link is closed and a new one opened, with both results combined through
        /// ResultInfo.Add.
        /// </summary>
        public ResultInfo ReConnect()
        {
            ResultInfo oResult = null;
            try
            {
                if (_dali == null || (!_dali.IsOpen()))
                {
                    oResult = ResultInfo.Add(oResult, Disconnect());
                    oResult = ResultInfo.Add(oResult, OpenConnection());
                }
                else
                {
                    oResult = ResultInfo.OK;
                }
            }
            catch (Exception e)
            {
				// Exceptions such as those from IsOpen or Disconnect are folded into the partial
				// result; the null-conditional keeps the message buildable when no settings are
				// stored.
				return ResultInfo.Add(oResult, new ResultInfo(e, DaliStrings.Failure_in_Function_ReconnectExt.zs() + _connectInfo?.ToString()));
            }
            return oResult;
        }

        /// <summary>
        /// The setter only stores the settings; nothing connects until Connect() or the next
        /// ReConnect finds the link closed.
        /// </summary>
        public CommunicationInterface ConnectInfo
        {
            get { return _connectInfo; }
            set { _connectInfo = value; }
        }

        #region IComPortMfc Members

        /// <summary>
        /// Unlike ReConnect, this always tears down and reopens the link with the given settings,
        /// even when the current one is open. A null argument returns CantConnect and leaves both
        /// the stored settings and the connection as they were.
        /// </summary>
        public ResultInfo CanConnect(CommunicationInterface oConnectInfo)
        {
            ResultInfo oResult = ResultInfo.OK;
            try
            {
                if (oConnectInfo != null)
                {
                    _connectInfo = oConnectInfo;
                    oResult = ResultInfo.Add(oResult, Disconnect());
					oResult = ResultInfo.Add(oResult, OpenConnection());
                }
                else
                {
                    // This result uses CantConnect, while OpenConnection reports missing settings
                    // as ComPortMissing.
                    oResult = new ResultInfo(SystemMessageId.CantConnect, DaliStrings.DaliInformationMissingExt.zs(), true);
                }
            }
            catch (Exception e)
            {
				oResult = ResultInfo.Add(oResult, new ResultInfo(e, DaliStrings.Failure_in_Function_CanConnectToExt.zs() + oConnectInfo.DetailName));
            }
            return oResult;
        }

        /// <summary>
        /// Returns OK without contacting the module; being virtual, a subclass can add per-module
        /// setup.
        /// </summary>
        public virtual ResultInfo InitializeModul(AnyModulMfc modul)
        {
            return ResultInfo.OK;
        }

        /// <summary>
        /// Returns OK without contacting the module and, unlike InitializeModul, cannot be
        /// overridden.
        /// </summary>
        public ResultInfo UnInitializeModul(AnyModulMfc modul)
        {
            return ResultInfo.OK;
        }

        /// <summary>
        /// Delegates to the overload below with the port's Current connector.
        /// </summary>
        public virtual ResultInfo SetPortValue(BasicPortBaseMfc port)
        {
            return SetPortValue(port, port.Current);
        }

        /// <summary>
        /// Turns one connector value into one DALI write. The command defaults to DirectArcPower in
        /// the DALIStandard16Bit protocol; Custom ports take both command and protocol from their
        /// config item, while other port types pick the command by connector.
        /// </summary>
        public virtual ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            if (ReConnect().CanContinue)
            {
                try
                {
                    DaliPortMfc daliPort = (DaliPortMfc)port;

                    DaliCommandNumber cmd = DaliCommandNumber.DirectArcPower;
                    DaliProtocolTypes iProtocolType = DaliProtocolTypes.DALIStandard16Bit;
                    // For Custom ports, connectors from Custom1 onward map by offset to
                    // Config.Items; for example Custom1 plus 2 selects Items[2]. A Boolean
                    // connector whose value is not above 0 sends nothing, so only a true value
                    // triggers its command.
                    if (daliPort.ConfigType == (byte)DaliPortType.Custom) 
                    {
                        DaliPortConfigItem item = null;
                        if (connector.ValueType == PortConnectorValueTypes.Boolean && !connector.Value.HasValueGT0) {
                            return ResultInfo.OK;
                        }
                        // An offset past the end of Items, or an empty slot, marks the connector
                        // NotApplicable and returns OK, so unconfigured custom connectors never
                        // reach the bus.
                        if (connector.ConID - (int)DaliPortMfc.Connectors.Custom1 >= daliPort.Config.Items.Length) {
                            connector.SetValueFromPin(NullReasons.NotApplicable);
                            return ResultInfo.OK;
                        }
                        item = daliPort.Config.Items[connector.ConID - (int)DaliPortMfc.Connectors.Custom1];
                        if (item == null) {
                            connector.SetValueFromPin(NullReasons.NotApplicable);
                            return ResultInfo.OK;
                        }
                        cmd = item.Command;
                        iProtocolType = item.Type;

                    } else {
                        // OnDimmUp and OffDimmDown send RecallMaxLevel or Off whatever the value,
                        // and OnOff picks between those two by whether the value is above 0.
                        // OnAndStepUp, StepDownAndOff and Switch act only on a value above 0 and
                        // otherwise return OK without sending.
                        switch ((DaliPortMfc.Connectors)connector.ConID)
                        {
                            case DaliPortMfc.Connectors.OnDimmUp:
                                cmd = DaliCommandNumber.RecallMaxLevel;
                                break;
                            case DaliPortMfc.Connectors.OffDimmDown:
                                cmd = DaliCommandNumber.Off;
                                break;
                            case DaliPortMfc.Connectors.OnOff:
                                if (connector.Value.HasValueGT0)
                                    cmd = DaliCommandNumber.RecallMaxLevel;
                                else
                                    cmd = DaliCommandNumber.Off;
                                break;
                            case DaliPortMfc.Connectors.OnAndStepUp:
                                if (connector.Value.HasValueGT0)
                                    cmd = DaliCommandNumber.OnAndStepUp;
                                else
                                    return ResultInfo.OK;
                                break;
                            case DaliPortMfc.Connectors.StepDownAndOff:
                                if (connector.Value.HasValueGT0)
                                    cmd = DaliCommandNumber.StepDownAndOff;
                                else
                                    return ResultInfo.OK;
                                break;
                            // Percentage keeps DirectArcPower, with the connector value sent as
                            // the level byte; connectors not listed here do the same through the
                            // default branch.
                            case DaliPortMfc.Connectors.Percentage:
                                cmd = DaliCommandNumber.DirectArcPower;
                                break;
                            // Switch recalls scene 0 on a value above 0, so a 0 value, such as a
                            // release, sends nothing.
                            case DaliPortMfc.Connectors.Switch:
                                if (connector.Value.HasValueGT0)
                                    cmd = DaliCommandNumber.GoToScene0;
                                else
                                    return ResultInfo.OK;
                                break;
                            default:
                                break;
                        }
                    } 

                    // The port's MAddress is truncated to a byte and then mapped to the bus
                    // address by GetDaliAdressFromMAdress, which receives the port as well.
                    byte cAdd = (byte)port.MAddress;
                    // A connector without a value sends nothing and returns OK.
                    if (connector.Value.HasValue)
                    {
                        try
                        {
                            cAdd = DaliCommandGenerator.GetDaliAdressFromMAdress(port, cAdd);
                            // The connector value is cast to byte as the command's data, dropping
                            // any fraction: 75.6 becomes 75.
                            DaliCommand oCommand = DaliCommandGenerator.Create(iProtocolType, cmd, (DaliPortType)daliPort.ConfigType, cAdd, (byte)connector.Value.Value);
                            // The frame goes to the module whose address is truncated to a byte,
                            // and OK is returned only when Write reports true. A false return or
                            // any exception falls through to the ComPortCommandError result below;
                            // only a timeout is logged.
                            if (_dali.Write((byte)(daliPort.Modul.Address), oCommand, port.Trace))
                            {
                                return ResultInfo.OK;
                            }
                        }
                        catch (TimeoutException e)
                        {
                            LogMfc.Debug("DALI Command Error on Modul " + port.Modul.Address + " and Port: " + port.Name + " [" + (DaliPortType)port.ConfigType + ":" + cAdd + ":" + cmd.ToString() + "]");
                        }
                        catch (Exception e)
                        {
                        }
                        return new ResultInfo(SystemMessageId.ComPortCommandError, DaliStrings.DALICommandError.zs() + port.Modul.Address + DaliStrings.and_Port.zs() + port.Name + __.BS + (DaliPortType)port.ConfigType + ":" + cAdd + ":" + cmd.ToString() + "]", true);
                    }
                    return ResultInfo.OK;
                }
                catch (Exception e)
                {
                    // Covers failures outside the write, such as a port that is not a DaliPortMfc
                    // failing the cast, or a Custom port whose config has no Items.
                    return new ResultInfo(e, DaliStrings.AFailureInFunction.zs() + DaliStrings.SetPortValue.zs());
                }
            }
            else
            {
                // ReConnect could not provide an open link, so nothing was attempted.
                return new ResultInfo(SystemMessageId.CantConnect, DaliStrings.CantConnectToModulRelatedTo.zs() + _connectInfo?.DetailName);
            }
        }


        /// <summary>
        /// Sets the flag before the thread starts, so the thread's loop sees it already true, then
        /// returns at once without waiting for any write. The thread takes its port from
        /// connector.Port.
        /// </summary>
        public ResultInfo StartDimming(BasicPortBaseMfc port, PortConnector connector)
        {
            if (ReConnect().CanContinue)
            {
                try
                {
                    _dimming = true;
                    // Each call starts a new thread; all dimming threads of this instance share
                    // the single _dimming flag.
                    Thread mythread = new Thread(new ParameterizedThreadStart(DimmingThread));
                    mythread.Start(connector);
                    return ResultInfo.OK;
                }
                catch (Exception e)
                {
                    return new ResultInfo(e, DaliStrings.AFailureInFunction.zs() + DaliStrings.DoDimming.zs());
                }

            }
            else
            {
                return new ResultInfo(SystemMessageId.CantConnect, DaliStrings.CantConnectToModulRelatedTo.zs() + _connectInfo?.DetailName);
            }

        }

        /// <summary>
        /// Only clears the flag and sends no command. A running dimming thread ends once its
        /// current pass and 200 ms sleep finish, and so does every other dimming thread of this
        /// instance.
        /// </summary>
        public ResultInfo StopDimming(BasicPortBaseMfc port, PortConnector connector)
        {
            try
            {
                _dimming = false;
                return ResultInfo.OK;
            }
            catch (Exception e)
            {
                return new ResultInfo(e, DaliStrings.AFailureInFunction.zs() + DaliStrings.StopDimming.zs());
            }


        }

        /// <summary>
        /// Shared between StopDimming and the dimming threads; a thread also clears it itself when
        /// a write throws.
        /// </summary>
        private bool _dimming = false;
        private void DimmingThread(object c)
        {
            // Caps the loop at 110 passes; with a 200 ms sleep per pass, dimming stops on its own
            // after about 22 seconds plus write time, even if StopDimming is never called.
            int timeout = 110;
            PortConnector connector = (PortConnector)c;
            DaliPortMfc port = (DaliPortMfc)connector.Port;

            DaliCommandNumber cmd = DaliCommandNumber.DirectArcPower;
            DaliProtocolTypes iProtocolType = DaliProtocolTypes.DALIStandard16Bit;

            // OnDimmUp repeats Up and OffDimmDown repeats Down; any other connector repeats
            // DirectArcPower with its own value.
            switch ((DaliPortMfc.Connectors)connector.ConID)
            {
                case DaliPortMfc.Connectors.OnDimmUp:
                    cmd = DaliCommandNumber.Up;
                    break;
                case DaliPortMfc.Connectors.OffDimmDown:
                    cmd = DaliCommandNumber.Down;
                    break;
                default:
                    break;
            }
            byte cAdd = (byte)port.MAddress;
            // A connector without a value ends the thread at once without touching the bus.
            if (connector.Value.HasValue)
            {
                try
                {
                    // The command is built once before the loop and the same frame is resent on
                    // each pass.
                    cAdd = DaliCommandGenerator.GetDaliAdressFromMAdress(port, cAdd);
                    DaliCommand oCommand = DaliCommandGenerator.Create(iProtocolType, cmd, (DaliPortType)port.ConfigType, cAdd, (byte)connector.Value.Value);
                    // Makes each of the two one-time commands below go out at most once per thread
                    // run; it is set only when a write returns true, so a failed write is tried
                    // again on the next pass.
                    bool bStopped = false;
                    do
                    {
                        try
                        {
                            // While dimming up and the port's current value is above 0 but below
                            // 150, Off is sent once before the Up command of the same pass.
                            if (!bStopped && port.Value.Value.HasValueGT0 && port.Value.Value.Value < 150 && connector.ConID == (int)DaliPortMfc.Connectors.OnDimmUp) {
                                DaliCommand DaliCmd = DaliCommandGenerator.Create(iProtocolType, DaliCommandNumber.Off, (DaliPortType)port.ConfigType, cAdd, (byte)connector.Value.Value);
                                if (_dali.Write((byte)(port.Modul.Address), DaliCmd, port.Trace))
                                {
                                    bStopped = true;
                                }
                            }
                            
                            // While dimming down and the port's current value is not above 0,
                            // OnAndStepUp is sent once before the Down command of the same pass.
                            if (!bStopped && !port.Value.Value.HasValueGT0 && connector.ConID == (int)DaliPortMfc.Connectors.OffDimmDown) {
                                DaliCommand DaliCmd = DaliCommandGenerator.Create(iProtocolType, DaliCommandNumber.OnAndStepUp, (DaliPortType)port.ConfigType, cAdd, (byte)connector.Value.Value);
                                if (_dali.Write((byte)(port.Modul.Address), DaliCmd, port.Trace))
                                {
                                    bStopped = true;
                                }
                            }

                            // Sent on every pass whatever happened above, and its return value is
                            // not checked, so a false result does not stop the loop.
                            _dali.Write((byte)(port.Modul.Address), oCommand, port.Trace);
                        }
                        catch (TimeoutException e)
                        {
                            LogMfc.Debug("DALI Command Error on Modul " + port.Modul.Address + " and Port: " + port.Name + " [" + (DaliPortType)port.ConfigType + ":" + cAdd + ":" + cmd.ToString() + "]");
                            _dimming = false;
                        }
                        catch (Exception e)
                        {
                            _dimming = false;
                        }
                        // The do-while tests the flag and counter only after the sleep, so at
                        // least one pass always runs, even when StopDimming came first.
                        timeout--;
                        Thread.Sleep(200);
                    }
                    while (_dimming && timeout > 0);
                }
                catch (Exception e)
                {
                    LogMfc.Debug("DALI Command Error on Modul " + port.Modul.Address + " and Port: " + port.Name + " [" + (DaliPortType)port.ConfigType + ":" + cAdd + ":" + cmd.ToString() + "]");
                }
            }
        }

        /// <summary>
        /// Shared between StopBlinking and the blinking threads, and cleared by a thread itself
        /// when a write throws; it works like _dimming but with no pass limit.
        /// </summary>
        private bool _blinking = false;
        /// <summary>
        /// Sets the flag, hands the connector to a new blinking thread and returns immediately;
        /// each call starts another thread on the same flag.
        /// </summary>
        public ResultInfo StartBlinking(BasicPortBaseMfc port, PortConnector connector)
        {
            if (ReConnect().CanContinue)
            {
                try
                {
                    _blinking = true;
                    Thread mythread = new Thread(new ParameterizedThreadStart(BlinkingThread));
                    mythread.Start(connector);
                    return ResultInfo.OK;
                }
                catch (Exception e)
                {
                    return new ResultInfo(e, DaliStrings.AFailureInFunction.zs() + DaliStrings.DoBlinking.zs());
                }
            }
            else
            {
                return new ResultInfo(SystemMessageId.CantConnect, DaliStrings.CantConnectToModulRelatedTo.zs() + _connectInfo?.DetailName);
            }

        }

        /// <summary>
        /// Only clears the flag. The running cycle still finishes its Off write before the thread
        /// ends, so a normal stop leaves the light after an Off attempt.
        /// </summary>
        public ResultInfo StopBlinking(BasicPortBaseMfc port, PortConnector connector)
        {
            try
            {
                _blinking = false;
                return ResultInfo.OK;
            }
            catch (Exception e)
            {
                return new ResultInfo(e, DaliStrings.AFailureInFunction.zs() + DaliStrings.StopBlinking.zs());
            }


        }

        /// <summary>
        /// Builds a RecallMaxLevel frame and an Off frame once, then alternates them about once per
        /// second: On, 1 s, Off, 1 s. The cycle repeats until _blinking is cleared, since there is
        /// no counter.
        /// </summary>
        private void BlinkingThread(object c)
        {
            PortConnector connector = (PortConnector)c;
            DaliPortMfc port = (DaliPortMfc)connector.Port;

            DaliCommandNumber cmd = DaliCommandNumber.DirectArcPower;
            DaliProtocolTypes iProtocolType = DaliProtocolTypes.DALIStandard16Bit;


            byte cAdd = (byte)port.MAddress;
            if (connector.Value.HasValue)
            {
                try
                {
                    cAdd = DaliCommandGenerator.GetDaliAdressFromMAdress(port, cAdd);
                    DaliCommand oCommandOn = DaliCommandGenerator.Create(iProtocolType, DaliCommandNumber.RecallMaxLevel, (DaliPortType)port.ConfigType, cAdd, (byte)connector.Value.Value);
                    DaliCommand oCommand = DaliCommandGenerator.Create(iProtocolType, DaliCommandNumber.Off, (DaliPortType)port.ConfigType, cAdd, (byte)connector.Value.Value);
                    do
                    {
                        try
                        {
                            // A failed On write clears the flag, but the sleep and the Off write
                            // below still run, so each pass ends with an Off attempt.
                            _dali.Write((byte)(port.Modul.Address), oCommandOn, port.Trace);
                        }
                        catch (TimeoutException e)
                        {
                            LogMfc.Debug("DALI Command Error on Modul " + port.Modul.Address + " and Port: " + port.Name + " [" + (DaliPortType)port.ConfigType + ":" + cAdd + ":" + cmd.ToString() + "]");
                            _blinking = false;
                        }
                        catch (Exception e)
                        {
                            _blinking = false;
                        }
                        // Runs even after a failure, which keeps the one-second gap before the Off
                        // write.
                        Thread.Sleep(1000);
                        try
                        {
                            _dali.Write((byte)(port.Modul.Address), oCommand, port.Trace);
                        }
                        catch (TimeoutException e)
                        {
                            LogMfc.Debug("DALI Command Error on Modul " + port.Modul.Address + " and Port: " + port.Name + " [" + (DaliPortType)port.ConfigType + ":" + cAdd + ":" + cmd.ToString() + "]");
                            _blinking = false;
                        }
                        catch (Exception e)
                        {
                            _blinking = false;
                        }
                        // When the flag was cleared during the pass, the second sleep is skipped,
                        // so the thread exits right after Off.
                        if (_blinking)
                        {
                            Thread.Sleep(1000);
                        }
                    }
                    while (_blinking);
                }
                catch (Exception e)
                {
                    // Catches failures in address mapping or command creation before the loop; the
                    // thread logs them and ends without writing.
                    LogMfc.Debug("DALI Command Error on Modul " + port.Modul.Address + " and Port: " + port.Name + " [" + (DaliPortType)port.ConfigType + ":" + cAdd + ":" + cmd.ToString() + "]");
                }
            }
        }

        /// <summary>
        /// Sends AddToGroup0 to the port's address, with the connector value cast to a byte as
        /// data, so a value of 3 passes 3. The port comes from connector.Port, not from the port
        /// argument.
        /// </summary>
        public ResultInfo AddToGroup(BasicPortBaseMfc port, PortConnector connector)
        {
            if (ReConnect().CanContinue)
            {
                try
                {
                    DaliPortMfc daliPort = (DaliPortMfc)connector.Port;

                    DaliCommandNumber cmd = DaliCommandNumber.DirectArcPower;
                    DaliProtocolTypes iProtocolType = DaliProtocolTypes.DALIStandard16Bit;
                    cmd = DaliCommandNumber.AddToGroup0;
                    byte cAdd = (byte)daliPort.MAddress;
                    // A connector without a value returns OK without sending.
                    if (connector.Value.HasValue)
                    {
                        try
                        {
                            cAdd = DaliCommandGenerator.GetDaliAdressFromMAdress(daliPort, cAdd);
                            DaliCommand oCommand = DaliCommandGenerator.Create(iProtocolType, cmd, (DaliPortType)daliPort.ConfigType, cAdd, (byte)connector.Value.Value);
                            // The frame is written twice; the non-short-circuit & runs the second
                            // write even when the first returns false, and OK comes back only if
                            // both return true.
                            if (_dali.Write((byte)(daliPort.Modul.Address), oCommand, daliPort.Trace) & _dali.Write((byte)(daliPort.Modul.Address), oCommand, daliPort.Trace))
                            {
                                return ResultInfo.OK;
                            }
                        }
                        catch (TimeoutException e)
                        {
                            LogMfc.Debug("DALI Command Error on Modul " + daliPort.Modul.Address + " and Port: " + daliPort.Name + " [" + (DaliPortType)daliPort.ConfigType + ":" + cAdd + ":" + cmd.ToString() + "]");
                        }
                        catch (Exception e)
                        {
                            LogMfc.Debug("DALI Command Error on Modul " + daliPort.Modul.Address + " and Port: " + daliPort.Name + " [" + (DaliPortType)daliPort.ConfigType + ":" + cAdd + ":" + cmd.ToString() + "]");
                        }
                        // A false write result returns this without a log entry; a thrown
                        // exception is logged first.
                        return new ResultInfo(SystemMessageId.ComPortCommandError, DaliStrings.DALICommandError.zs() + daliPort.Modul.Address + DaliStrings.and_Port.zs() + daliPort.Name + __.BS + (DaliPortType)daliPort.ConfigType + ":" + cAdd + ":" + cmd.ToString() + "]", true);
                    }
                    return ResultInfo.OK;
                }
                catch (Exception e)
                {
                    return new ResultInfo(e, DaliStrings.AFailureInFunction.zs() + DaliStrings.SetPortValue.zs());
                }
            }
            else
            {
                return new ResultInfo(SystemMessageId.CantConnect, DaliStrings.CantConnectToModulRelatedTo.zs() + _connectInfo?.DetailName);
            }
        }

        /// <summary>
        /// The group comes from the parameter instead of the connector value and is cast to a byte,
        /// so 5.0 becomes 5; there is no value check, so a frame is always attempted.
        /// </summary>
        public ResultInfo RemoveFromGroup(BasicPortBaseMfc port, PortConnector connector, double group)
        {
            if (ReConnect().CanContinue)
            {
                try
                {
                    DaliPortMfc daliPort = (DaliPortMfc)connector.Port;

                    DaliCommandNumber cmd = DaliCommandNumber.DirectArcPower;
                    DaliProtocolTypes iProtocolType = DaliProtocolTypes.DALIStandard16Bit;
                    cmd = DaliCommandNumber.RemoveFromGroup0;
                    byte cAdd = (byte)daliPort.MAddress;
                    try
                    {
                        cAdd = DaliCommandGenerator.GetDaliAdressFromMAdress(daliPort, cAdd);
                        DaliCommand oCommand = DaliCommandGenerator.Create(iProtocolType, cmd, (DaliPortType)daliPort.ConfigType, cAdd, (byte)group);
                        // As in AddToGroup, both writes always run and both must return true for
                        // OK.
                        if (_dali.Write((byte)(daliPort.Modul.Address), oCommand, daliPort.Trace) & _dali.Write((byte)(daliPort.Modul.Address), oCommand, daliPort.Trace))
                        {
                            return ResultInfo.OK;
                        }
                    }
                    catch (TimeoutException e)
                    {
                        LogMfc.Debug("DALI Command Error on Modul " + daliPort.Modul.Address + " and Port: " + daliPort.Name + " [" + (DaliPortType)daliPort.ConfigType + ":" + cAdd + ":" + cmd.ToString() + "]");
                    }
                    catch (Exception e)
                    {
                        LogMfc.Debug("DALI Command Error on Modul " + daliPort.Modul.Address + " and Port: " + daliPort.Name + " [" + (DaliPortType)daliPort.ConfigType + ":" + cAdd + ":" + cmd.ToString() + "]");
                    }
                    // Reached after a false write result or a logged exception from the address
                    // mapping, command creation or either write.
                    return new ResultInfo(SystemMessageId.ComPortCommandError, DaliStrings.DALICommandError.zs() + daliPort.Modul.Address + DaliStrings.and_Port.zs() + daliPort.Name + __.BS + (DaliPortType)daliPort.ConfigType + ":" + cAdd + ":" + cmd.ToString() + "]", true);

                }
                catch (Exception e)
                {
                    return new ResultInfo(e, DaliStrings.AFailureInFunction.zs() + DaliStrings.SetPortValue.zs());
                }
            }
            else
            {
                return new ResultInfo(SystemMessageId.CantConnect, DaliStrings.CantConnectToModulRelatedTo.zs() + _connectInfo?.DetailName);
            }
        }
        /// <summary>
        /// Delegates to the overload below with the port's Current connector.
        /// </summary>
        public virtual ResultInfo GetPortValue(BasicPortBaseMfc port)
        {
            return GetPortValue(port, port.Current);
        }

        /// <summary>
        /// Sends one DALI query and stores the reply on one or more connectors. The address is
        /// mapped before the command is chosen, and QueryActualLevel in DALIStandard16Bit is the
        /// default.
        /// </summary>
        public virtual ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            if (ReConnect().CanContinue)
            {
                try
                {
                    DaliCommandNumber cmd = DaliCommandNumber.DirectArcPower;
                    DaliPortMfc daliPort = (DaliPortMfc)port;

                    byte cAdd = (byte)port.MAddress;
                    cAdd = DaliCommandGenerator.GetDaliAdressFromMAdress(port, cAdd);

                    cmd = DaliCommandNumber.QueryActualLevel;
                    DaliProtocolTypes iProtocolType = DaliProtocolTypes.DALIStandard16Bit;
                    // Same offset mapping onto Config.Items as in SetPortValue, without the
                    // Boolean shortcut; out-of-range or empty slots mark the connector
                    // NotApplicable without querying.
                    if (daliPort.ConfigType == (byte)DaliPortType.Custom) 
                    {
                        DaliPortConfigItem item = null;
                        if (connector.ConID - (int)DaliPortMfc.Connectors.Custom1 >= daliPort.Config.Items.Length) {
                            connector.SetValueFromPin(NullReasons.NotApplicable);
                            return ResultInfo.OK;
                        }
                        item = daliPort.Config.Items[connector.ConID - (int)DaliPortMfc.Connectors.Custom1];
                        if (item == null) {
                            connector.SetValueFromPin(NullReasons.NotApplicable);
                            return ResultInfo.OK;
                        }
                        cmd = item.Command;
                        iProtocolType = item.Type;

                    } else {

                        // For fixed types, Value asks for the actual level, and Error asks for
                        // lamp failure. State asks for the status byte on Scene ports and for the
                        // actual level on all others, and any other connector keeps the default
                        // actual-level query.
                        switch ((DaliPortMfc.Connectors)connector.ConID)
                        {
                            case DaliPortMfc.Connectors.Value:
                                cmd = DaliCommandNumber.QueryActualLevel;
                                break;
                            case DaliPortMfc.Connectors.State:
                                if (port.ConfigType == (byte)DaliPortType.Scene)
                                {
                                    cmd = DaliCommandNumber.QueryStatus;
                                }
                                else
                                {
                                    cmd = DaliCommandNumber.QueryActualLevel;
                                }
                                break;
                            case DaliPortMfc.Connectors.Error:
                                cmd = DaliCommandNumber.QueryLampFailure;
                                break;
                            default:
                                break;
                        }

                    }
                    try
                    {
                        // Built without a data byte, because a query carries none; the reply comes
                        // back from Read as a DoubleN.
                        DaliCommand oCommand = DaliCommandGenerator.Create(iProtocolType, cmd, (DaliPortType)port.ConfigType, cAdd);
                        DoubleN iValue = _dali.Read((byte)(port.Modul.Address), oCommand, port.Trace);
                        if (port.Trace) 
                        {
                            LogMfc.Debug("DALI Command Success on Modul " + port.Modul.Address + " and Port: " + cAdd + "/" + port.Name + " [" + (DaliPortType)port.ConfigType + ":" + cmd.ToString() + "]: " + iValue+ " =p "+connector.Min+" =z "+connector.Max);
                        }

                        // The reply is truncated to one byte; everything stored below derives from
                        // this byte.
                        byte bData = (byte)iValue.Value;
                        // Custom connectors take the raw reply byte unchanged.
                        if (daliPort.ConfigType == (byte)DaliPortType.Custom) 
                        {
                            connector.SetValueFromPin(bData, port.ReadBeforeWrite);
                        }
                        else
                        {
                            switch (cmd)
                            {
                                // The raw status byte goes to State, and Error becomes 100 when
                                // bit 0, 1 or 7 is set, else 0; for example 0x02 sets bit 1 and
                                // gives 100, while 0x04 gives 0.
                                case DaliCommandNumber.QueryStatus:
                                    daliPort.State.SetValueFromPin(bData, port.ReadBeforeWrite);
                                    if (Bits.IsBitSet(bData, 0) || Bits.IsBitSet(bData, 1) || Bits.IsBitSet(bData,7))
                                    {
                                        daliPort.Error.SetValueFromPin(100.0, port.ReadBeforeWrite);
                                    }
                                    else
                                    {
                                        daliPort.Error.SetValueFromPin(0, port.ReadBeforeWrite);
                                    }
                                    break;
                                // A Percentage connector stores the level itself; otherwise, on
                                // non-Scene ports the level goes to State whichever connector
                                // asked, so a Value query updates State. On Scene ports the level
                                // is not stored.
                                case DaliCommandNumber.QueryActualLevel:
                                    if (connector.ConID == (int)DaliPortMfc.Connectors.Percentage)
                                    {
                                        connector.SetValueFromPin(bData, port.ReadBeforeWrite);
                                    }
                                    else if (daliPort.ConfigType != (byte)DaliPortType.Scene)
                                    {
                                        daliPort.State.SetValueFromPin(bData, port.ReadBeforeWrite);
                                    }
                                    break;
                                // Any non-zero lamp-failure reply becomes 100 and zero becomes 0.
                                case DaliCommandNumber.QueryLampFailure:
                                    if (bData > 0)
                                        connector.SetValueFromPin(100.0, port.ReadBeforeWrite);
                                    else
                                        connector.SetValueFromPin(0, port.ReadBeforeWrite);
                                    break;
                                default:
                                    break;
                            }
                        }

                    }
                    catch (TimeoutException e)
                    {
                        LogMfc.Debug("DALI Command Timeout on Modul " + port.Modul.Address + " and Port: " + port.Name + " [" + (DaliPortType)port.ConfigType + ":" + cAdd + ":" + cmd.ToString() + "]");
                        if (connector.ErrorCount > 1)
                        {
                            connector.SetValueFromPin(NullReasons.NotAvailable);
                        }
                        return new ResultInfo(SystemMessageId.ComPortCommandError, DaliStrings.DALICommandError.zs() + port.Modul.Address + DaliStrings.and_Port.zs() + port.Name + __.BS + (DaliPortType)port.ConfigType + ":" + cAdd + ":" + cmd.ToString() + "]", true);
                    }
                    return ResultInfo.OK;

                }
                catch (Exception e)
                {
                    return new ResultInfo(e, DaliStrings.AFailureInFunction.zs() + DaliStrings.GetPortValue.zs());
                }
            }
            else
            {
                return new ResultInfo(SystemMessageId.CantConnect, DaliStrings.CantConnectToModulRelatedTo.zs() + _connectInfo?.DetailName);
            }
        }

        /// <summary>
        /// Returns OK without using the schema or touching the link.
        /// </summary>
        public ResultInfo Initialize(SchemaMfc schema)
        {
            return ResultInfo.OK;
        }

        /// <summary>
        /// Not offered for DALI: this call and the three module-query calls below always throw
        /// NotSupportedException, so callers must catch it.
        /// </summary>
        public ResultInfo ChangeAddress(ulong iOldAddress, ulong iNewAddress)
        {
			throw new System.NotSupportedException();
        }

        public ResultInfo ResetModul(ulong iAddress)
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

        /// <summary>
        /// Returns a fresh 125-element array whose entries are all null; being virtual, a subclass
        /// can list real modules.
        /// </summary>
        public virtual string[] GetAllModules()
        {
            return new string[125];
        }

        /// <summary>
        /// Returns OK without sending anything; port configuration is not written to DALI modules
        /// here unless a subclass overrides it.
        /// </summary>
        public virtual ResultInfo SetPortConfig(BasicPortBaseMfc port)
        {
            return ResultInfo.OK;
        }

        /// <summary>
        /// Returns OK without querying, as do the two port-mode calls below.
        /// </summary>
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
