/*
 * Links EnOcean port objects to a serial-attached gateway and routes their value reads and writes
 * through a protocol processor. Ports are registered in a dictionary keyed by sender id and radio
 * type, and that dictionary is handed to the processor built on each connect: an ESP3Processor or
 * an EVCProcessor, chosen by the connection type fixed in the constructor. Connecting stops any
 * old processor, reads the port settings, builds a serial connector and the new processor, then
 * starts listening. Get and set requests go to the port's EEP parser, and any answer packet it
 * produces is sent back through the processor. Teach-in pauses listening, switches the gateway
 * mode and arms a 60 second timer that later asks the processor to leave teach-in.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;

namespace Lorralor.Assemble.Model.Communication.EnOcean
{
    using Common;
    using Communication.EnOcean.Core.Address;
    using Communication.EnOcean.Core.EEP;
    using Communication.EnOcean.common;    
    using Communication.Interfaces;
    using Compatibility;
    using Connect;
    using Modules;
    using Ports;
    using Ports.Extensions;

    /// <summary>
    /// Implements IComPortMfc for EnOcean; the address, module-type and reset members throw
    /// NotSupportedException, and the port config and mode members do nothing and return OK.
    /// </summary>
    public class EnoceanComPort : IComPortMfc
    {
        #region Variables

        /// <summary>
        /// Connection settings, replaced by Connect(info), CanConnect and the ConnectInfo setter,
        /// and read by internConnect when the serial connector is built.
        /// </summary>
        private CommunicationInterface _connectInfo = null;
        /// <summary>
        /// Null until internConnect first reaches processor construction; Disconnect stops it but
        /// keeps the reference, so later null checks still pass and IsOpen decides whether it is
        /// usable.
        /// </summary>
        private IProcessor _processor = null;
        /// <summary>
        /// Registry of ports known to this gateway, keyed by sender id plus radio type; this
        /// instance is passed to the processor constructor and is emptied on every Connect(info).
        /// </summary>
        IDictionary<EnoceanIdOrg, EnoceanPortMfc> elements = new Dictionary<EnoceanIdOrg, EnoceanPortMfc>();
        /// <summary>
        /// Assigned only on the ESP3 path of internConnect and stays null for EVC connections.
        /// </summary>
        private EnoceanId _controllerId = null;
        /// <summary>
        /// Set by Initialize; the ESP3 connect log and the ESP3 branch of InitializeModul read it,
        /// so Initialize has to run first for ESP3.
        /// </summary>
        private SchemaMfc _schema = null;
        /// <summary>
        /// Created in the constructor without being started; each successful teach-in restarts it,
        /// and when it fires OnTeachInTimerExpired runs.
        /// </summary>
        private TimerMfc _teachInTimer = null;
        private ConnectionTypes _connectionType; 
        private bool _Trace = false;
        /// <summary>
        /// Lets the ESP3 gateway initialization in InitializeModul run only once; that branch
        /// clears it and UnInitializeModul sets it back to true.
        /// </summary>
        private bool initializeModul = true;

        #endregion
        #region Constructor
        /// <summary>
        /// The connection type can only be set here, because SetConnectionType is private and has
        /// no other caller, so ESP3 or EVC stays fixed for the life of the object.
        /// </summary>
        public EnoceanComPort(ConnectionTypes connectionType)
        {
            SetConnectionType(connectionType);
            _teachInTimer = new TimerMfc(OnTeachInTimerExpired, null); // ohne Start, also inactiv
        }

        #endregion

        #region Properties

        public EnoceanId ControllerID
        {
            get { return _controllerId; }
        }

        private void SetControllerID(EnoceanId c)
        {
            _controllerId = c;
        }

        public ConnectionTypes ConnectionType
        {
            get { return _connectionType; }
        }

        private void SetConnectionType(ConnectionTypes c)
        {
            _connectionType = c;
        }

        /// <summary>
        /// The key combines sender id and radio type, so two ports with the same sender but
        /// different radio types are both kept; a second port with an identical key is skipped and
        /// only logged, so the first one stays registered.
        /// </summary>
        public void AddPort(EnoceanPortMfc ePort)
        {
            EnoceanIdOrg eId = new EnoceanIdOrg(ePort.SenderID, ePort.EEPParser.RadioType);
            if (!this.elements.ContainsKey(eId))
            {
                this.elements.Add(eId, ePort);
                LogMfc.Debug(string.Format("Add Port to enocean list with id={0}", eId));
            }
            else
            {
                LogMfc.Debug(string.Format("Enocean ID already exists id={0}", eId));
            }
        }
        
        /// <summary>
        /// Builds the same key as AddPort and removes it; a key that is not present leaves the
        /// dictionary unchanged, and the log line is written either way.
        /// </summary>
        public void RemovePort(EnoceanPortMfc ePort)
        {
            EnoceanIdOrg eId = new EnoceanIdOrg(ePort.SenderID, ePort.EEPParser.RadioType);
            this.elements.Remove(eId);
            LogMfc.Debug("Removed Port from enocean list with enocean id=" + eId + "");
        }

        #endregion

        /// <summary>
        /// Setting the flag also pushes it to the current processor, if one exists.
        /// </summary>
        public bool Trace
        {
            get { return this._Trace; }
            set
            {
                this._Trace = value;
                if (this._processor != null)
                {
                    this._processor.Trace = value;
                }
            }
        }

        /// <summary>
        /// Reconnects with the stored settings, which also empties the port registry.
        /// </summary>
        public ResultInfo Connect()
        {
            return Connect(ConnectInfo);
        }

        /// <summary>
        /// The order matters: store the settings, stop the old processor, empty the registry, then
        /// build the new processor. Ports registered before this call must be added again through
        /// InitializePort or InitializeModul.
        /// </summary>
        public ResultInfo Connect(CommunicationInterface oConnectInfo)
        {
            if (this.Trace)
            {
                LogMfc.Debug("Connect");
            }
            this._connectInfo = oConnectInfo;
            Disconnect();
            elements.Clear();
            return internConnect();
        }

        /// <summary>
        /// Returns ComPortMissing when there are no settings or when any exception escapes
        /// connector or processor setup; otherwise it returns OK.
        /// </summary>
        private ResultInfo internConnect()
        {
            ResultInfo resInfo;
            try
            {
                if (_connectInfo != null)
                {
                    // ComPort
                    string sPort = _connectInfo.GetStringSetting(InterfaceSettingIndex.COM);

                    SerialPortProtocolConnector _protocolConnector;

                    // BaudRate
                    int iBaudRate = 57600;
                    Parity par = System.IO.Ports.Parity.None;
                    StopBits stop = StopBits.One;

                    try
                    {
                        string baseID = _connectInfo.GetStringSetting(InterfaceSettingIndex.ID);
                        // Which System is available
                        if (ConnectionType == ConnectionTypes.ESP3)
                        {
                            // If the ID setting cannot be parsed, the controller id falls back to
                            // 1 and the fallback is logged.
                            uint intControllerId = (uint)1;
                            if (!baseID.TryParseHexUInt(out intControllerId))
                            {
                                intControllerId = 1;
                                LogMfc.Debug("Enocean EVC System ID Settings disappears: name=" + _connectInfo.DetailName + " id=" + baseID);
                            }
                            SetControllerID(EnoceanId.FromUint(intControllerId));
                            LogMfc.Debug("Enocean EvC System Settings for: " + ControllerID?.ToString());

                        }
                        else
                        {
                            // The defaults are overwritten one after another. If a later
                            // Enum.Parse throws, the catch below only logs, and the connection
                            // goes ahead with what was already set. For example, a valid baud rate
                            // followed by an unknown parity name leaves that baud rate with parity
                            // None and stop bits One.
                            iBaudRate = _connectInfo.GetIntSetting(InterfaceSettingIndex.BaudRate, int.MinValue);
                            par = (Parity)Enum.Parse(typeof(Parity), _connectInfo.GetStringSetting(InterfaceSettingIndex.Parity),true);
                            stop = (StopBits)Enum.Parse(typeof(StopBits), _connectInfo.GetStringSetting(InterfaceSettingIndex.StopBits),true);
                        }

                    }
                    catch (Exception exin1)
                    {
                        LogMfc.Debug("Enocean EVC System ID Settings disappears: name=" + _connectInfo.DetailName + " " + exin1.Message);
                    }

                    

                    // The connector gets the settings object as well as the port parameters.
                    _protocolConnector = new SerialPortProtocolConnector(sPort, iBaudRate, par, stop);
                    _protocolConnector.ConnectInfo = _connectInfo;
                    // ControllerID und ConnectionType müssen hier schon stimmen
                    if (ConnectionType == ConnectionTypes.ESP3)
                    {
                        // ControllerID and _schema are read here, so for ESP3 both SetControllerID
                        // above and an earlier Initialize call are needed; any exception here is
                        // reported by the outer catch as ComPortMissing.
                        LogMfc.Debug(string.Format("EnOcean VC System {0} Processor {1}", ControllerID.ToString(), _schema.ControlSystemGuid.ToString()));
                        // The ESP3 processor also gets the controller id, while the EVC processor
                        // below gets only the connector and the registry.
                        _processor = new ESP3Processor(_protocolConnector, elements, ControllerID);
                    }
                    else
                    {
                        _processor = new EVCProcessor(_protocolConnector, elements);
                    }

      
                    // The processor is connected first and only then starts listening.
                    _processor.Connect();
                    
                    _processor.StartListen();
                }
                else
                {
                    // With no settings, nothing is built and the caller receives ComPortMissing
                    // along with this class's type name.
                    resInfo = new ResultInfo(SystemMessageId.ComPortMissing, new string[] { GetType().ToString() }, true);
                    return resInfo;
                }
            }
            catch (Exception exIn)
            {
                MsgMfc.SendExceptionMessage(GlobalsMfc.Schema, "EnoceanComPort.internConnect() on ConnectInfo=" + ConnectInfo.ToString() + "): " + exIn.Message, exIn);
                resInfo = new ResultInfo(SystemMessageId.ComPortMissing, new string[] { GetType().ToString() }, true);
                return resInfo;
            }

            return ResultInfo.OK; // meldet o.k. auch wenn nicht Aufgelöst;
        }

        /// <summary>
        /// Only stores the schema and logs its guid; it opens no connection.
        /// </summary>
        public ResultInfo Initialize(SchemaMfc schema)
        {
            this._schema = schema;
            LogMfc.Debug(string.Format("EnOcean Initialize Schema Model {0}", schema.ControlSystemGuid.ToString()));
            return ResultInfo.OK;
        }

        /// <summary>
        /// Stops listening before disconnecting and always returns OK, even when there is no
        /// processor.
        /// </summary>
        public ResultInfo Disconnect()
        {
            if (_processor != null)
            {
                _processor.StopListen();
                _processor.Disconnect();
            }

            return ResultInfo.OK;
        }
        
        /// <summary>
        /// Rebuilds the connection only when there is no processor or it is not open. Unlike
        /// Connect, it leaves the port registry as it is, so registered ports survive a reconnect.
        /// </summary>
        public ResultInfo ReConnect()
        {
            ResultInfo resInfo = null;
            try
            {
                if ((_processor == null) || (!_processor.IsOpen()))
                {
                    // ResultInfo.Add merges the disconnect and connect results into one value that
                    // is returned to the caller.
                    resInfo = ResultInfo.Add(resInfo, Disconnect());
                    resInfo = ResultInfo.Add(resInfo, internConnect());
                }
                else
                {
                    resInfo = ResultInfo.OK;
                }
            }
            catch (Exception exIn)
            {
                resInfo = ResultInfo.Add(resInfo, new ResultInfo(exIn, new string[] { "EnoceanComPort.ReConnect() " + _connectInfo?.ToString() }));
            }
            return resInfo;
        }

        public CommunicationInterface ConnectInfo
        {
            get { return _connectInfo; }
            set { _connectInfo = value; }
        }

        /// <summary>
        /// Actually connects with the given settings and keeps them as the current ones; the
        /// registry is not emptied. Null settings return CantConnect without touching the current
        /// connection.
        /// </summary>
        public ResultInfo CanConnect(CommunicationInterface oConnectInfo)
        {
            ResultInfo resInfo = ResultInfo.OK;
            try
            {
                if (oConnectInfo != null)
                {
                    _connectInfo = oConnectInfo;
                    resInfo = ResultInfo.Add(resInfo, Disconnect());
                    resInfo = ResultInfo.Add(resInfo, internConnect());
                }
                else
                {
                    resInfo = new ResultInfo(SystemMessageId.CantConnect, new string[] { "Can't connect to Interface!" }, true);
                }
            }
            catch (Exception exIn)
            {
                resInfo = ResultInfo.Add(resInfo, new ResultInfo(exIn, new string[] { "EnoceanComPort.CanConnect() " + oConnectInfo.DetailName }));
            }
            return resInfo;
        }

        /// <summary>
        /// Uses the port's current connector.
        /// </summary>
        public ResultInfo GetPortValue(BasicPortBaseMfc port)
        {
            return GetPortValue(port, port.Current);

        }

        /// <summary>
        /// Acts only for an EnOcean port, an output connector, an existing processor and a parser
        /// that implements IEnoceanGetValue; in every other case it returns OK and does nothing.
        /// The connector is cast to EnoceanPortConnector without a type check.
        /// </summary>
        public ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            ResultInfo resInfo = ResultInfo.OK;

            if ((port is EnoceanPortMfc) && connector.IsOutput && _processor!=null)
            {
                EnoceanPortMfc ePort = port as EnoceanPortMfc;
                if (ePort.EEPParser is IEnoceanGetValue)
                {
                    AnswerPacket answer;
                    resInfo = (ePort.EEPParser as IEnoceanGetValue).GetValue((EnoceanPortConnector)connector, out answer);
                    // A parser may return no answer packet, in which case nothing is sent and only
                    // its result is returned.
                    if (answer != null)
                    {
                        SendAnswer(answer, ePort);
                    }
                }
            }

            return resInfo;
        }

        /// <summary>
        /// Uses the port's current connector.
        /// </summary>
        public ResultInfo SetPortValue(BasicPortBaseMfc port)
        {
            return SetPortValue(port, port.Current);

        }

        /// <summary>
        /// Same flow as GetPortValue, except that it needs IEnoceanSetValue and does not check
        /// whether the connector is an output.
        /// </summary>
        public ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            ResultInfo resInfo = ResultInfo.OK;

            if (port is EnoceanPortMfc  && _processor != null)
            {
                EnoceanPortMfc ePort = port as EnoceanPortMfc;
                if (ePort.EEPParser is IEnoceanSetValue)
                {
                    AnswerPacket answer;
                    resInfo = (ePort.EEPParser as IEnoceanSetValue).SetValue((EnoceanPortConnector)connector, out answer);
                    if (answer != null)
                    {
                        SendAnswer(answer, ePort);
                    }
                }
            }

            return resInfo;
        }

        /// <summary>
        /// ESP3 answers are addressed by sender id only; EVC answers also need the module address
        /// cut to a byte and the port's send channel.
        /// </summary>
        private void SendAnswer(AnswerPacket answer, EnoceanPortMfc ePort)
        {
            if (ConnectionType == ConnectionTypes.ESP3)
            {
                (_processor as ESP3Processor).SendAnswer(answer, ePort.SenderID);
            }
            else
            {
                (_processor as EVCProcessor).SendAnswer(answer, ePort.SenderID, (byte)ePort.Modul.Address, ePort.SendChannelThermokon);
            }
        }

        /// <summary>
        /// For EVC, each call registers the enabled ports of one module and sends them to the
        /// gateway at that module's address. For ESP3, only the first call after connect or
        /// UnInitializeModul scans the whole schema tree and sends every matching port to the
        /// gateway. With no processor, neither branch does anything, and the result is always OK.
        /// </summary>
        public ResultInfo InitializeModul(AnyModulMfc modul)
        {
            if (ConnectionType == ConnectionTypes.EVC)
            {
                if (_processor != null)
                {
                    // AddEnoceanPorts returns null when the module is not an EnOcean module or
                    // belongs to another connection, and that null is passed on unchanged.
                    List<EnoceanPortMfc> newEnoceanPorts = AddEnoceanPorts(modul);
                    (_processor as EVCProcessor).InitializeGateway((byte)modul.Address, newEnoceanPorts);
                }
            }
            else // USB300
            {
                // prüfen ob USB300 bereits init ist!

                if ((ConnectionType == ConnectionTypes.ESP3)&&(initializeModul)&&(_processor != null))
                {
                    // Filled by the recursive scan below, starting at the schema's root function
                    // block.
                    List<EnoceanPortMfc> newEnoceanPorts = new List<EnoceanPortMfc>();

                    if (Trace)
                    {
                        LogMfc.Debug("InitializeProcessor");
                    }
                    // find all pots with Enoceanmodule in Schema Model User
                    FindEnoceanPorts(_schema.FunctionBlock,newEnoceanPorts);

                    // initialize all ports with Senderid and eepparser
                    if (Trace)
                    {
                        LogMfc.Debug("InitializeProcessor..()");
                    }
                    (_processor as ESP3Processor).InitializeGateway(newEnoceanPorts);
                    // Cleared only after InitializeGateway returns, so if that call throws, the
                    // next module call tries again.
                    initializeModul = false;
                }

            }
            return ResultInfo.OK;
        }

        /// <summary>
        /// Ports without FreigabeExt are neither registered nor initialized. For EVC an enabled
        /// port is sent to the gateway at once, followed by its parser's Initialize; for ESP3 it is
        /// only registered here and reaches the gateway through InitializeModul.
        /// </summary>
        public ResultInfo InitializePort(EnoceanPortMfc enoPort)
        {
            // if port freigabeext, else do not initialize port
            if (enoPort.FreigabeExt)
            {
                AddPort(enoPort);
                // problem - during LoadUserDocuments init is called once for each port
                // when initializeModule is called sometimes not all ports are present
                if ((_processor != null)&&(_processor is EVCProcessor))
                {
                    (_processor as EVCProcessor).InitializePort(enoPort);
                    // Runs after the processor has initialized the port.
                    enoPort.EEPParser.Initialize();
                }
            }
            return ResultInfo.OK;
        }

        /// <summary>
        /// Address changes are not supported for this port type.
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

        /// <summary>
        /// Port configuration and mode calls have no EnOcean effect and report success.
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

        /// <summary>
        /// Ignores the module argument: it clears the processor's port list and re-arms the
        /// one-time ESP3 initialization. The registry dictionary is not cleared.
        /// </summary>
        public ResultInfo UnInitializeModul(AnyModulMfc modul)
        {

            if (_processor != null)
            {
                _processor.ResetPortList();
            }
            initializeModul = true;

            return ResultInfo.OK;
        }

        /// <summary>
        /// A module counts as EnOcean only for these three fixed type codes.
        /// </summary>
        public static bool IsEnoceanModul(AnyModulMfc modul)
        {
            if ((modul.ModulType == 97) ||
               (modul.ModulType == 105) ||
               (modul.ModulType == 3475))
            {
                return true;
            }
            return false;
        }

        // Achtung schema.functionblock hat noch eine Referenz auf Modul.subfunctionblock
        // im Schema User ist das subfunctionblock aus den ports geholt
        private void FindEnoceanPorts(FunctionBlockMfc fblock, List<EnoceanPortMfc> newEnoceanPorts)
        {
            // Depth-first walk of the function block tree. A null block or port list ends this
            // branch, including its child blocks.
            if ((fblock == null) || (fblock.PortListMfc == null))
            {
                if (Trace)
                {
                    LogMfc.Debug("FindEnoceanPorts Block or Portlist is null");
                }
                return;
            }

            // Without a processor nothing is collected, at any level of the tree.
            if (_processor == null)
            {
                if (Trace)
                {
                    LogMfc.Debug("FindEnoceanPorts no Processor found for " + fblock.Name);
                }
                return;
            }

            foreach (PortBaseMfc p in fblock.PortListMfc.Values)
            {
                if (p == null)
                    continue;

                if ((p.PortType == PortTypes.Enocean) && (p is EnoceanPortMfc))
                {
                    EnoceanPortMfc ePort = (EnoceanPortMfc)p;
                    // The port must sit on an EnOcean module whose connection object id matches
                    // this port's settings, so ports of other gateways are skipped. Unlike
                    // AddEnoceanPorts, this scan does not check FreigabeExt.
                    if ((IsEnoceanModul(ePort.Modul)) && (ePort.Modul.ConnectionObject.ID == ConnectInfo.ID))
                    {
                        // port freigabe
                        LogMfc.Debug(string.Format("Find Enocean Point {0} ID {1}", p.Name, ePort.SenderID.ToString()));
                        // AddPort skips keys that are already registered, but the port is still
                        // added to the list, so the gateway gets every matching port found in the
                        // walk, including ones registered earlier.
                        AddPort(ePort);
                        newEnoceanPorts.Add(ePort);
                    }
                    else
                    {
                        if (Trace)
                        {
                            LogMfc.Debug("FindEnoceanPorts port=" + fblock.Name + " " + p.Name + " is not Enocean " + IsEnoceanModul(ePort.Modul).ToString() + " " + ePort.Modul.ConnectionObject.ID.ToString() + " " + ConnectInfo.ID.ToString());
                        }
                    }
                }
            }

            // After this block's own ports, the scan goes into each non-null child block with the
            // same list.
            if ((fblock.FunctionBlockList != null) && (fblock.FunctionBlockList.Count > 0))
            {
                if (Trace)
                {
                    LogMfc.Debug("FindEnoceanPorts Functionblock count=" + fblock.FunctionBlockList.Count.ToString() + " search Functionblocks");
                }
                foreach (FunctionBlockMfc fb in fblock.FunctionBlockList.Values)
                {
                    if (fb != null)
                    {
                        FindEnoceanPorts(fb, newEnoceanPorts);
                    }
                }
            }
        }



        /// <summary>
        /// Returns null when there is no processor or when the module does not qualify; otherwise
        /// it returns a list, which may be empty, of enabled EnOcean ports that were registered
        /// along the way.
        /// </summary>
        public List<EnoceanPortMfc> AddEnoceanPorts(AnyModulMfc modul)
        {
            if (_processor == null)
                return null;
            //hier habe ich die neu angelegten modulports
            if (Trace)
            {
                LogMfc.Debug("ADDEnoceanPorts ModulID=" + modul.ID.ToString());
            }
            List<EnoceanPortMfc> newEnoceanPorts = null;

            if ((IsEnoceanModul(modul)) && (modul.ConnectionObject.ID == ConnectInfo.ID))
            {
                newEnoceanPorts = new List<EnoceanPortMfc>();
                for (int i = 0; i < modul.PortListMfc.Count; i++)
                {
                    PortBaseMfc p = modul.PortListMfc.Values[i];
                    // no port because sender id not known...init via addchildlist
                    if (p == null)
                        continue;
                    // Only ports with FreigabeExt that are EnoceanPortMfc instances are registered
                    // and returned.
                    if ((p.FreigabeExt) && (p is EnoceanPortMfc))
                    {
                        EnoceanPortMfc ePort = (EnoceanPortMfc)p;
                        AddPort(ePort);
                        newEnoceanPorts.Add(ePort);
                    }
                }
            }
            return newEnoceanPorts;
        }


        // globale einmalige Teach-in Messages. Für EVC muss gatewayaddress angegeben werden
        // diese Funktion wird von der Geräteverwaltung aufgerufen
        public bool SmackTeachInAny(byte gatewayaddress)
        {
            // Teach-in with no particular port and no callback.
            return TeachInOneEVC(gatewayaddress, null, null);
        }

        // globale einmalige Teach-in Messages. Für EVC muss gatewayaddress angegeben werden
        // diese Funktion wird von der Einstellungssoftware aufgerufen
        public bool TeachInOneEVC(byte gatewayaddress, EnoceanPortMfc port, RssEventHandler callback)
        {
            // Stays false unless the processor accepts the teach-in; this value alone decides
            // whether the timer is armed.
            bool result = false;
            try
            {
                if ((_processor != null) && (_processor.IsOpen()))
                {
                    // Listening is paused during the mode change, and the finally block resumes it
                    // even if InitializeTeachIn throws. That exception is then caught by the outer
                    // handler and logged, so the method returns false.
                    _processor.StopListen(); // listen from the same thread
                    try
                    {
                        // Only the EVC path uses the gateway address; the ESP3 path takes just the
                        // port and the callback.
                        if ((_processor is EVCProcessor) && ((_processor as EVCProcessor).InitializeTeachIn(gatewayaddress, port, callback)))
                        {
                            LogMfc.Debug("Enocean Teach-In active " + gatewayaddress.ToString() + " for 60seconds");
                            result = true;
                        }
                        else if ((_processor is ESP3Processor) && ((_processor as ESP3Processor).InitializeTeachIn(port, callback)))
                        {
                            LogMfc.Debug("Enocean ESP3 Teach-In active for 60seconds");
                            result = true;
                        }
                        else
                        {
                            LogMfc.Debug("Enocean Teach-In can not set bidirectional gateway mode " + gatewayaddress.ToString() + " Processor:" + _processor.ToString());
                        }
                    }
                    finally
                    {
                        _processor.StartListen(); // listen from the same thread
                    }
                }
                else
                {
                    LogMfc.Debug("Enocean Teach: No open processor found for gateway " + gatewayaddress.ToString());
                }
            }
            catch (Exception)
            {
                LogMfc.Debug("Enocean Teach-In Exception during gateway mode change " + gatewayaddress.ToString());
            } // try

            if (result)
            {
                // Stopping before starting restarts a teach-in that is already running, giving it
                // a full 60000 ms from now.
                _teachInTimer.Stop();
                _teachInTimer.Start(60000); //60000
            }
            return result;

        } // TeachIn


        /// <summary>
        /// Runs when the timer fires, with the null state given in the constructor. It asks the
        /// processor to leave teach-in, logs if that succeeds, and swallows any exception so
        /// nothing escapes the timer callback.
        /// </summary>
        private void OnTeachInTimerExpired(object item)
        {
            try
            {
                if ((_processor != null) && (_processor is ProcessorBase) && (_processor as ProcessorBase).TeachInExpired())
                {
                    LogMfc.Debug("Enocean Teach-In expired Leave Gateway Mode");
                }
            }
            catch (Exception)
            {
                LogMfc.Debug("Enocean Teach-In Exception at Leave Gateway Mode");
            }
        }

        /// <summary>
        /// Works only with an open EVC processor; ESP3 or a closed connection returns false.
        /// Listening is paused around the clear-all and resumes in the finally block. Unlike
        /// teach-in, an exception from SmackClearAll reaches the caller, and the teach-in timer is
        /// not touched.
        /// </summary>
        public bool SmackTeachOutAllEVC(byte gatewayaddress)
        {
            if ((_processor != null) && (_processor.IsOpen())&&(_processor is EVCProcessor))
            {
                _processor.StopListen(); // listen from the same thread
                try
                {
                    if ((_processor as EVCProcessor).SmackClearAll(gatewayaddress))
                    {
                        LogMfc.Debug("Enocean Teach-Out all leave Gateway Mode " + gatewayaddress.ToString() + " for 10 seconds");
                        return true;
                    }
                    else
                    {
                        LogMfc.Debug("Enocean Teach-Out gateway mode change not successfull " + gatewayaddress.ToString());
                    }
                }
                finally
                {
                    _processor.StartListen(); // listen from the same thread
                }
            }
            else
            {
                LogMfc.Debug("Enocean Teach: No open processor found for gateway " + gatewayaddress.ToString());
            }
            return false;
        }

        /// <summary>
        /// Same pattern as SmackTeachOutAllEVC but removes a single sender id. The port must not be
        /// null, because its SenderID is read before the call.
        /// </summary>
        public bool TeachOutOneSmackEVC(byte gatewayaddress, EnoceanPortMfc port)
        {
            if ((_processor != null) && (_processor.IsOpen()) && (_processor is EVCProcessor))
            {
                _processor.StopListen(); // listen from the same thread
                try
                {
                    if ((_processor as EVCProcessor).SmackClearOne(gatewayaddress,port.SenderID))
                    {
                        LogMfc.Debug("Enocean Teach-Out " + port.SenderID?.ToString() + "leave Gateway Mode " + gatewayaddress.ToString() + " for 10 seconds");
                        return true;
                    }
                    else
                    {
                        LogMfc.Debug("Enocean Teach-Out not successfull " + port.SenderID?.ToString() + "leave Gateway Mode " + gatewayaddress.ToString());
                    }
                }
                finally
                {
                    _processor.StartListen(); // listen from the same thread
                }
            }
            else
            {
                LogMfc.Debug("Enocean Teach: No open processor found for gateway " + gatewayaddress.ToString());
            }
            return false;
        }
    }
}
