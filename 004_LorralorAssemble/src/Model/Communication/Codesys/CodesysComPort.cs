/*
 * Adapts the IComPortMfc port interface to a single SRCodesysNetVars network-variable channel,
 * whose IP address comes from the stored CommunicationInterface. Connect, CanConnect and ReConnect
 * all store or reuse that interface and then go through OpenConnection, which reads the IP setting
 * and opens the channel. Port reads and writes require the channel to be open. SetPortValue scales
 * input connector values into config items and sends them, while GetPortValue receives items and
 * scales, clamps or flags output values back into the connectors. Module addressing, reset and
 * type queries throw NotSupportedException, while configuration and mode calls succeed without
 * doing anything.
 */
using System;
using System.Linq;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Communication.CodesysNetVars;

namespace Lorralor.Assemble.Model.Communication.Codesys
{
    public class CodesysComPort : IComPortMfc
    {
        #region Properties

        #region "Trace"

        private bool _trace;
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
        #endregion
        #region "Connect"

        /// <summary>
        /// Set by Connect(CommunicationInterface), CanConnect and the ConnectInfo setter;
        /// OpenConnection reads it, and a null value makes it return a ComPortMissing result
        /// instead of opening.
        /// </summary>
        protected CommunicationInterface _connectInfo;

        #endregion
        #region "NetworkVariables"

        /// <summary>
        /// One channel is created with the object and shared by every port handled here, so
        /// per-port settings such as CobID must be set again before each transfer.
        /// </summary>
        protected SRCodesysNetVars _netvars = new SRCodesysNetVars();

        public ResultInfo Connect()
        {
            // Uses whatever interface was stored earlier; if none was stored, OpenConnection
            // reports ComPortMissing rather than throwing.
            return Connect(ConnectInfo);
        }

        public ResultInfo Connect(CommunicationInterface oConnectInfo)
        {
            // Stored before opening, so later ReConnect calls reuse this interface even if this
            // attempt fails.
            _connectInfo = oConnectInfo;

            return OpenConnection();
        }

        private ResultInfo OpenConnection()
        {
            try
            {
                if (_connectInfo != null)
                {
                    // IpAddress is assigned before Connect because the channel opens with the
                    // address read from the interface's IP setting.
                    _netvars.IpAddress = _connectInfo.GetStringSetting(InterfaceSettingIndex.IP);
                    
                    _netvars.Connect();

                    if (Trace)
                        MsgMfc.SendTraceMessage(this, ce.zs(1204843164));

                }
                else
                    return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { ce.zs(1204843190) }, true);
            }
            catch (Exception ex)
            {
                // Failures while reading the setting or opening are sent as an exception message
                // and turned into the same ComPortMissing result as a missing interface, so
                // callers see one kind of failure.
                MsgMfc.SendExceptionMessage(GlobalsMfc.Schema, ce.zs(1204843097) + ConnectInfo.ToString() + ce.zs(1204840356) + ex.Message, ex);

                return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { ce.zs(1204843190) }, true);
            }

            return ResultInfo.OK;
        }

        public ResultInfo Disconnect()
        {
            if (_netvars != null)
            {
                // Disconnect returns OK whatever happens here, since the channel's Disconnect
                // gives no result to pass on.
                _netvars.Disconnect();

                if (Trace)
                    MsgMfc.SendTraceMessage(this, ce.zs(1204843073));
            }

            return ResultInfo.OK;
        }

        public ResultInfo ReConnect()
        {
            ResultInfo re = null;

            try
            {
                // The channel is rebuilt only when it is not open; an open channel is kept and OK
                // is returned, so repeated calls do no reconnect work.
                if (_netvars == null || !_netvars.IsOpen())
                {
                    // Closing first means OpenConnection starts from a closed channel; both
                    // results are merged, so CanContinue reflects a failure in either step.
                    re = ResultInfo.Add(re, Disconnect());
                    re = ResultInfo.Add(re, OpenConnection());

                    if (Trace)
                        MsgMfc.SendTraceMessage(this, ce.zs(1204843110) + (re.CanContinue ? ce.zs(1204835037) : ce.zs(1204843014)));

                }
                else
                {
                    if (Trace)
                        MsgMfc.SendTraceMessage(this, ce.zs(1204843058));

                    re = ResultInfo.OK;
                }
            }
            catch (Exception ex)
            {
                // The null-conditional keeps message building from throwing when no interface has
                // been stored.
                re = ResultInfo.Add(re, new ResultInfo(ex, new string[] { ce.zs(1204840276) + _connectInfo?.ToString() }));
            }

            return re;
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
        #endregion

        public ResultInfo CanConnect(CommunicationInterface oConnectInfo)
        {
            ResultInfo re = ResultInfo.OK;

            try
            {
                if (oConnectInfo != null)
                {
                    // The checked interface replaces the stored one before the attempt, and a
                    // successful check leaves the channel open on it; a failed check still leaves
                    // it stored.
                    _connectInfo = oConnectInfo;

                    re = ResultInfo.Add(re, Disconnect());
                    re = ResultInfo.Add(re, OpenConnection());

                    if (Trace)
                        MsgMfc.SendTraceMessage(this, ce.zs(1204843457) + (re.CanContinue ? ce.zs(1204835037) : ce.zs(1204843014)));
                }
                else
                    re = new ResultInfo(SystemMessageId.CantConnect, new string[] { ce.zs(1204835101) }, true);
            }
            catch (Exception ex)
            {
                re = ResultInfo.Add(re, new ResultInfo(ex, new string[] { ce.zs(1204840315) + oConnectInfo.DetailName }));
            }

            return re;
        }

        /// <summary>
        /// Nothing has to be set up per module; a trace message is sent only when tracing is on.
        /// </summary>
        public ResultInfo InitializeModul(AnyModulMfc modul)
        {
            if (Trace)
                MsgMfc.SendTraceMessage(modul, ce.zs(1204843488));

            return ResultInfo.OK;
        }

        public ResultInfo ChangeAddress(ulong iOldAddress, ulong iNewAddress)
        {
            // Address changes, resets and module type queries throw rather than returning a failed
            // ResultInfo, so callers must not invoke them on this port type.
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

        public ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            // The connector argument is ignored; every item of the port is written.
            return this.SetPortValue(port);
        }

        public ResultInfo SetPortValue(BasicPortBaseMfc port)
        {
            // The channel must be open before any write; a closed channel gives PortSetValueFailed
            // without touching the items.
            if (!_netvars.IsOpen())
                return new ResultInfo(SystemMessageId.PortSetValueFailed, new string[] { ce.zs(1204840297) });

            if (!(port is CodesysPortMfc))
                return new ResultInfo(SystemMessageId.InvalidPortType);

            try
            {
                CodesysPortMfc port2 = (CodesysPortMfc)port;

                // Items is indexed in step with MultiInputs, so the config needs at least as many
                // items as the port has inputs, or the IndexOutOfRangeException is caught and
                // returned as a failure.
                for (int i = 0; i < port2.MultiInputs.Length; i++)
                {
                    CodesysPortConfigItem city = port2.Config.Items[i];
                    PortConnector inputPort = port2.MultiInputs[i];

                    // Only input items with a value are scaled; the rest keep their previous
                    // PinValue and are sent unchanged.
                    if (city.IsInput && inputPort.Value.HasValue)
                    {
                        // Scaling multiplies by Divisor, e.g. a connector value of 12.5 with
                        // Divisor 10 gives PinValue 125; GetPortValue divides by the same Divisor.
                        city.PinValue = (double)inputPort.Value.Value * city.Divisor;

                        if (Trace)
                            MsgMfc.SendTraceMessage(port, ce.zs(1204843440) + i.ToString() + ce.zs(1204836055) + city.Name + ce.zs(1204843349) + city.PinValue.ToString() + ce.zs(1204843384) + inputPort.Value.Value.ToString());
                    }
                    else if (Trace)
                        MsgMfc.SendTraceMessage(port, ce.zs(1204843440) + i.ToString() + ce.zs(1204836055) + city.Name + ce.zs(1204843374) + city.PinValue.ToString());
                }

                // Set on every call because the shared channel keeps the last CobID; the cast from
                // ulong keeps only the low 32 bits under default unchecked arithmetic.
                _netvars.CobID = (int)port.Modul.Address;
                _netvars.SendValues((PortBaseMfc)port2, port2.Config.Items, port.Trace);

                return ResultInfo.OK;
            }
            catch (Exception ex)
            {
                return new ResultInfo(ex, new string[] { ce.zs(1204839653) });
            }
        }

        public ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            return this.GetPortValue(port);
        }

        public ResultInfo GetPortValue(BasicPortBaseMfc port)
        {
            if (!_netvars.IsOpen())
                return new ResultInfo(SystemMessageId.PortGetValueFailed, new string[] { ce.zs(1204840297) });

            if (!(port is CodesysPortMfc))
                return new ResultInfo(SystemMessageId.InvalidPortType);

            CodesysPortMfc port2 = (CodesysPortMfc)port;

            try
            {
                _netvars.CobID = (int)port.Modul.Address;
                // Values are received before the loop, so each output item holds a fresh PinValue
                // before conversion.
                _netvars.ReceiveValues(port2, port2.Config.Items, port.Trace);

                for (int i = 0; i < port2.MultiInputs.Length; i++)
                {
                    CodesysPortConfigItem city = port2.Config.Items[i];
                    PortConnector inputPort = port2.MultiInputs[i];

                    if (city.IsOutput)
                    {
                        // Boolean outputs are copied raw, with no Divisor or clamping; a PinValue
                        // of double.MinValue marks a hardware error rather than a reading.
                        if (city.IsBoolean)
                            inputPort.Value = city.PinValue;
                        else if (city.PinValue == double.MinValue)
                            inputPort.Value = NullReasons.HardwareError;

                        else
                        {
                            // Example: PinValue 2500 with Divisor 10 gives 250, which a Max of 200
                            // clamps to 200; a result below Min is raised to Min.
                            double pinValueDouble = city.PinValue / city.Divisor;

                            if (pinValueDouble > city.Max)
                                pinValueDouble = city.Max;

                            else if (pinValueDouble < city.Min)
                                pinValueDouble = city.Min;

                            inputPort.Value = pinValueDouble;
                        }

                        if (Trace)
                            MsgMfc.SendTraceMessage(port, ce.zs(1204843281) + i.ToString() + ce.zs(1204836055) + city.Name + ce.zs(1204843318) + inputPort.Value.ToString() + ce.zs(1204843300) + city.PinValue.ToString());
                    }
                    else if (Trace)
                        MsgMfc.SendTraceMessage(port, ce.zs(1204843281) + i.ToString() + ce.zs(1204836055) + city.Name + ce.zs(1204842699) + inputPort.Value.ToString());
                }

                return ResultInfo.OK;
            }
            catch (Exception ex)
            {
                // On any failure the current value and every input connector are marked as
                // communication failures, so no connector keeps a stale value that looks valid.
                port2.Current.SetValueFromPin(NullReasons.CommWithHardwareFailed, true);

                for (int i = 0; i < port2.MultiInputs.Length; i++)
                {
                    port2.MultiInputs[i].SetValueFromPin(NullReasons.CommWithHardwareFailed, true);
                }

                return new ResultInfo(ex, new string[] { ce.zs(1204839486) });
            }
        }

        /// <summary>
        /// Port configuration, port mode and schema setup need no work for this channel and report
        /// success.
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

        public ResultInfo Initialize(SchemaMfc schema)
        {
            return ResultInfo.OK;
        }
        #endregion
    }
}
