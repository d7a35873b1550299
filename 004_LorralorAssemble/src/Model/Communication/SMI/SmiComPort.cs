/*
 * Drives SMI motor modules over a serial line: one serial protocol connector is shared by up to
 * sixteen SmiProcessor objects, one per module, indexed by module address in the aModul and
 * Processor arrays. Connect or CanConnect opens the connector from the communication interface
 * settings, and Initialize stores the schema. InitializeModul then creates a processor for each
 * matching module and copies its motor status into the module's ports. Status comes back two ways:
 * processors call Processor_OnSmiStatus with fresh motor data, and GetPortValue pulls the
 * processor's status on demand. SetPortValue turns connector writes into motor actions, and
 * ReConnect rebuilds every processor when the connector is missing or closed.
 */
using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Communication.Interfaces;
using System.IO.Ports;
using Lorralor.Assemble.Model.Communication.Raspberry.Timers;

namespace Lorralor.Assemble.Model.Communication.SMI
{
    /// <summary>
    /// SmiCom port.
    /// </summary>
    public class SmiComPort : IComPortMfc
    {
        /// <summary>
        /// Communication interface whose COM, baud rate, parity and stop bit settings open the
        /// serial connector; its ID is also what a module's connection object must match to be
        /// handled here.
        /// </summary>
        CommunicationInterface ci;
        /// <summary>
        /// Serial connector shared by every processor; null until a connection attempt gets far
        /// enough to create it.
        /// </summary>
        IProtocolConnector connector;
        /// <summary>
        /// Schema from Initialize; module types are written into it, so Initialize must run before
        /// a module is initialized, auto-addressed or has its settings loaded.
        /// </summary>
        SchemaMfc cs;
        /// <summary>
        /// Modules indexed by their address, 0 to 15; the status callback finds a module here by
        /// the address its processor reports.
        /// </summary>
        AnyModulMfc[] aModul = new AnyModulMfc[16];
        /// <summary>
        /// One processor per module address, parallel to aModul; a null slot means that module has
        /// no live processor.
        /// </summary>
        SmiProcessor[] Processor = new SmiProcessor[16];
       
        bool trace;

        /// <summary>
        /// SmiCom port.
        /// </summary>
        public SmiComPort() : base()
        {
        }

        /// <summary>
        /// Gets or sets a value indicating whether trace is enabled.
        /// </summary>
        /// <value><c>true</c> if trace; otherwise, <c>false</c>.</value>
        public bool Trace
        {
            get
            {
                return trace;
            }
            set
            {
                trace = value;
                // Only processors present at this moment receive the new flag.
                for (int i = 0; i < 16; i++)
                    if (Processor[i] != null)
                        Processor[i].Trace = value;
            }
        }

        #region COMPortBase Member

        /// <summary>
        /// Connects to Com port settings from last call to <see cref="CanConnect"/>, <see cref="ConnectInfo"/> property, default values or empty.
        /// </summary>
        /// <returns></returns>
        public ResultInfo Connect()
        {
            // Uses whatever interface is stored; with none stored the call ends in the
            // ComPortMissing result rather than an exception.
            return Connect(ConnectInfo);
        }

        /// <summary>
        /// Connects to Com port defined in communication interface oConnectInfo.
        /// </summary>
        /// <param name="oConnectInfo">Communication interface.</param>
        /// <returns></returns>
        public ResultInfo Connect(CommunicationInterface oConnectInfo)
        {
            if (trace)
                LogMfc.Debug("Connect.");
            // The stored interface is replaced before opening, so after a failed attempt
            // ConnectInfo still returns this interface.
            ci = oConnectInfo;
            return OpenRawCOMConnectionAndCreateProcessors();
        }

        /// <summary>
        /// Only builds and opens the serial connector; processors are created per module by
        /// InitializeModul and bind to whichever connector is stored in the field at that time.
        /// </summary>
        ResultInfo OpenRawCOMConnectionAndCreateProcessors()
        {
            ResultInfo ret = ResultInfo.OK;
            try
            {
                if (ci != null)
                {
                    // The COM port name is read outside the inner try, so a failure here goes to
                    // the outer handler and yields ComPortMissing.
                    string sName = ci.GetStringSetting(InterfaceSettingIndex.COM);
                    int baudRate = 19200;
                    Parity parity = Parity.None;
                    StopBits stopBits = StopBits.One;
                    // The optional settings are read in order: if parity fails to parse, stop bits
                    // are never read and keep One, and the port is still opened with whatever
                    // values were reached.
                    try
                    {
                        // Without the setting this keeps the 19200 default as the baud rate.
                        baudRate = ci.GetIntSetting(InterfaceSettingIndex.BaudRate, baudRate);
                        // Parsing ignores case, so a stored value of "even" maps to Parity.Even.
                        parity = (Parity)Enum.Parse(typeof(Parity), ci.GetStringSetting(InterfaceSettingIndex.Parity), true);
                        stopBits = (StopBits)Enum.Parse(typeof(StopBits), ci.GetStringSetting(InterfaceSettingIndex.StopBits), true);
                    }
                    catch (Exception e1)
                    {
                        LogMfc.Debug("Connection: " + ci.DetailName + " - " + e1.Message);
                    }
                    // A new connector replaces the previous one in the field without closing it
                    // here; ReConnect and CanConnect call Disconnect before coming here.
                    connector = new SerialPortProtocolConnector(sName, baudRate, parity, stopBits);
                    connector.ConnectInfo = ci;
                    // The connector's own result is returned as is; exceptions from building or
                    // opening it are turned into ComPortMissing below.
                    ret = connector.Connect();
                }
                else
                    ret = new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "No Com port information." }, true);
            }
            catch (Exception e)
            {
                MsgMfc.SendExceptionMessage(GlobalsMfc.Schema,"Connection: " + ConnectInfo.ToString() + " - " + e.Message, e);
                ret = new ResultInfo(SystemMessageId.ComPortMissing, new string[] { "No Com port information." }, true);
            }
            return ret;
        }

        /// <summary>
        /// Callback handed to every processor; it receives one record per motor of the module at
        /// address and writes each into the matching SMI port.
        /// </summary>
        void Processor_OnSmiStatus(byte address, SmiProcessor.SmiMotorData[] receivPortData)
        {
            AnyModulMfc mod = aModul[address];
            // Reports from a processor whose module slot has been cleared, for example by
            // UnInitializeModul, are dropped here.
            if (mod == null)
                return;
            for (byte i = 0; i < 16; i++)
            {
                // Motor index i is translated to an MAddress because ports are found by that
                // address, not by motor number.
                byte mAdress = SmiProcessor.Motornr2MAddress(i);
                PortBaseMfc port = mod.FindMAddress(mAdress);
                // Missing ports and ports of another type are skipped, so records for motors the
                // module has no SMI port for are ignored.
                if (port is SmiPortMfc)
                    SetValuesToSMIPort((SmiPortMfc)port, receivPortData[i]);
            }
        }

        /// <summary>
        /// Sets the values to SMI port.
        /// </summary>
        /// <param name="port">SMI port.</param>
        /// <param name="receivPortData">Receive port data.</param>
        static void SetValuesToSMIPort(SmiPortMfc port, SmiProcessor.SmiMotorData receivPortData)
        {
            // Current encodes readiness: a ready motor gives Current.Min and one that is not ready
            // gives Current.Max.
            if (receivPortData.MotorPresent)
            {
                port.Current.Value = receivPortData.MotorReady ? port.Current.Min : port.Current.Max;
                port.OutPosition.Value = receivPortData.Position;
                port.OutRotation.Value = receivPortData.Rotation;
                port.OutZyklus.Value = receivPortData.Zyklus;
                port.OutStatus.Value = (double)receivPortData.Status;
            }
            else
            {
                // An absent motor gets null-reason values instead of numbers, so consumers can
                // tell a lost motor from a zero reading; Status is copied in both branches.
                port.Current.Value = NullReasons.NoConnections;
                port.OutPosition.Value = NullReasons.NullByTransmissionErrorOrDisconnection;
                port.OutRotation.Value = NullReasons.NullByTransmissionErrorOrDisconnection;
                port.OutZyklus.Value = NullReasons.NullByTransmissionErrorOrDisconnection;
                port.OutStatus.Value = (double)receivPortData.Status;
            }
        }

        /// <summary>
        /// Fills the IO positions at most once: a value the port already holds is never
        /// overwritten, and nothing is set for an absent motor. Only SetValuesToModul calls this,
        /// not the status callback.
        /// </summary>
        static void SetIOPositionToSMIPort(SmiPortMfc port, SmiProcessor.SmiMotorData receivPortData)
        {
            if (receivPortData.MotorPresent)
            {
                if (!port.IOPosition1.Value.HasValue)
                    if (receivPortData.MotorPos1.HasValue)
                        port.IOPosition1.Value = receivPortData.Position1;
                if (!port.IOPosition2.Value.HasValue)
                    if (receivPortData.MotorPos2.HasValue)
                        port.IOPosition2.Value = receivPortData.Position2;
            }
        }


        #region VisualMfc Member

        /// <summary>
        /// From <see cref="VisualMfc"/>.
        /// Initializes VisualMfc object with respect to SchematronControlSystem configuration.
        /// </summary>
        /// <param name="schema">SchematronControlSystem schema.</param>
        /// <returns>Result information.</returns>
        public ResultInfo Initialize(SchemaMfc schema)
        {
            // Only the schema is kept and no connection is made.
            cs = schema;

            if (trace)
                LogMfc.Debug("Initialize SMI ComPort, ID=" + schema.ControlSystemGuid.ToString());
            return ResultInfo.OK;
        }

        /// <summary>
        /// From <see cref="VisualMfc"/>.
        /// Un initialized VisualMfc object.
        /// If opened releas all system resources depending on this object and close the object down.
        /// </summary>
        /// <returns></returns>
        public ResultInfo Disconnect()
        {
            // Closes only the connector; processors and modules stay in their arrays, which is why
            // ReConnect rebuilds them afterwards.
            if (connector != null)
                connector.Disconnect();
            return ResultInfo.OK;
        }


        /// <summary>
        /// Test and restore Modules.
        /// </summary>
        /// <returns></returns>
        public ResultInfo ReConnect()
        {
            // Starts from null so that ResultInfo.Add merges the results of every step below into
            // one.
            ResultInfo ret = null;
            try
            {
                // An open connector counts as healthy and nothing is rebuilt; otherwise the port
                // is closed and reopened, and every known module is torn down and initialized
                // again so its processor binds to the new connector.
                if (connector == null || !connector.IsOpen())
                {
                    ret = ResultInfo.Add(ret, Disconnect());
                    ret = ResultInfo.Add(ret, OpenRawCOMConnectionAndCreateProcessors());
                    for (int i = 0; i < 16; i++)
                        if (aModul[i] != null)
                        {
                            // The module is kept in a local because UnInitializeModul clears its
                            // slot in aModul before InitializeModul stores it again.
                            AnyModulMfc m = aModul[i];
                            UnInitializeModul(m);
                            ret = ResultInfo.Add(ret, InitializeModul(m));
                            // The current trace flag is copied into the rebuilt processor.
                            if (Processor[i] != null)
                                Processor[i].Trace = trace;
                        }
                }
                else
                    ret = ResultInfo.OK;
            }
            catch (Exception e)
            {
                // The interface may be null here, hence the null-conditional access.
                ret = ResultInfo.Add(ret, new ResultInfo(e, new string[] { "ReConnect COM=" + ci?.ToString() }));
            }
            return ret;
        }
        #endregion
        #region COMPortBase Member

        /// <summary>
        /// Actual communication interface.
        /// </summary>
        /// <value>Actual communication interface.</value>
        public CommunicationInterface ConnectInfo
        {
            get { return ci; }
            set { ci = value; }
        }

        /// <summary>
        /// Test connection
        /// </summary>
        /// <param name="oConnectInfo">Communication interface</param>
        /// <returns>Result information.</returns>
        public ResultInfo CanConnect(CommunicationInterface oConnectInfo)
        {
            // Unlike Connect, a null interface is rejected before the stored one changes, and any
            // existing connection is closed before the new one is tried.
            ResultInfo ret = ResultInfo.OK;
            try
            {
                if (oConnectInfo != null)
                {
                    ci = oConnectInfo;
                    ret = ResultInfo.Add(ret, Disconnect());
                    ret = ResultInfo.Add(ret, OpenRawCOMConnectionAndCreateProcessors());
                }
                else
                    ret = new ResultInfo(SystemMessageId.CantConnect, new string[] { "No communication interface." }, true);
            }
            catch (Exception e)
            {
                ret = ResultInfo.Add(ret, new ResultInfo(e, new string[] { "CanConnect COM=" + oConnectInfo.DetailName }));
            }
            return ret;
        }

        /// <summary>
        /// Gets the port value.
        /// </summary>
        /// <param name="port">Port address.</param>
        /// <returns>Result information.</returns>
        public ResultInfo GetPortValue(BasicPortBaseMfc port)
        {
            // Delegates with the port's Current connector.
            return GetPortValue(port, port.Current);
        }

        /// <summary>
        /// Gets the port value.
        /// </summary>
        /// <param name="port">Port address.</param>
        /// <param name="connector">Port connector object.</param>
        /// <returns>Result information.</returns>
        public ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            ResultInfo ret = ResultInfo.OK;
            // The processor is picked by the port's module address; for a non-SMI port or an
            // address without a processor nothing is read and OK is still returned.
            SmiProcessor p = Processor[port.Modul.Address];
            if (port is SmiPortMfc && p != null)
                SetValuesToSMIPort((SmiPortMfc)port, p);
            return ret;
        }

        /// <summary>
        /// Fetches the processor's status for the port's MAddress and applies it the same way the
        /// status callback does.
        /// </summary>
        static void SetValuesToSMIPort(SmiPortMfc port, SmiProcessor p)
        {
            SmiProcessor.SmiMotorData rpd = p.GetStatus(port.MAddress);
            SetValuesToSMIPort(port, rpd);
        }

        /// <summary>
        /// Sets the port value.
        /// </summary>
        /// <param name="port">Port address.</param>
        /// <returns>Result information.</returns>
        public ResultInfo SetPortValue(BasicPortBaseMfc port)
        {
            return SetPortValue(port, port.Current);
        }


        /// <summary>
        /// Sets the port value.
        /// </summary>
        /// <param name="port">Port address.</param>
        /// <param name="connector">Port connector object.</param>
        /// <returns>Result information.</returns>
        public ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            ResultInfo ret = ResultInfo.OK;
            // Without a processor for this module, or for a non-SMI port, the write is dropped and
            // OK is returned.
            SmiProcessor p = Processor[port.Modul.Address];
            if (port is SmiPortMfc && p != null)
            {
                SmiPortMfc smiport = port as SmiPortMfc;
                // ConID picks the motor action and the connector value acts as trigger or target.
                // Moves, Home and Halt need a value above zero, while Position, Rotation, Zyklus
                // and Reset send any value present, zero included. An unknown ConID sends nothing.
                switch (connector.ConID)
                {
                    // Up and Down are the only cases that send Stop when the value is not above
                    // zero; for example ConID 12 with 3 sends MoveUp with 3, and with 0 sends
                    // Stop.
                    case        12: if (connector.Value.HasValueGT0) p.Action(port.MAddress, SmiProcessor.SmiMotorActions.MoveUp, connector.Value.Value); else p.Action(port.MAddress, SmiProcessor.SmiMotorActions.Stop, connector.Value.Value); break; // Up
                    case        11: if (connector.Value.HasValueGT0) p.Action(port.MAddress, SmiProcessor.SmiMotorActions.MoveDown, connector.Value.Value); else p.Action(port.MAddress, SmiProcessor.SmiMotorActions.Stop, connector.Value.Value); break; // Down
                    // Step moves send the port's PSteps2Move count instead of the trigger value
                    // and need both above zero; a trigger of 1 with 200 steps sends MoveUpSteps
                    // with 200.
                    case        15: if (connector.Value.HasValueGT0 && smiport.PSteps2Move.Value.HasValueGT0) p.Action(port.MAddress, SmiProcessor.SmiMotorActions.MoveUpSteps, smiport.PSteps2Move.Value.Value); break; // Up+Step
                    case        14: if (connector.Value.HasValueGT0 && smiport.PSteps2Move.Value.HasValueGT0) p.Action(port.MAddress, SmiProcessor.SmiMotorActions.MoveDownSteps, smiport.PSteps2Move.Value.Value); break; // Down+Step
                    case        16: if (connector.Value.HasValue) p.Action(port.MAddress, SmiProcessor.SmiMotorActions.GotoPosition, connector.Value.Value); break; // Position
                    case        17: if (connector.Value.HasValue) p.Action(port.MAddress, SmiProcessor.SmiMotorActions.GotoRotation, connector.Value.Value); break; // Rotation
                    case        20: if (connector.Value.HasValue) p.Action(port.MAddress, SmiProcessor.SmiMotorActions.GotoZyklus, connector.Value.Value); break; // Zyklus
                    case        18: if (connector.Value.HasValueGT0) p.Action(port.MAddress, SmiProcessor.SmiMotorActions.Home, connector.Value.Value); break; // Home
                    case        21: if (connector.Value.HasValue) p.Action(port.MAddress, SmiProcessor.SmiMotorActions.GotoReset, connector.Value.Value); break; // Reset
                    case        19: if (connector.Value.HasValueGT0) p.Action(port.MAddress, SmiProcessor.SmiMotorActions.Halt, connector.Value.Value); break; // Stop
                }
            }
            return ret;
        }

        /// <summary>
        /// Prepare the new Modul to handle the COM Port.
        /// </summary>
        /// <param name="modul">Module.</param>
        /// <returns></returns>
        public ResultInfo InitializeModul(AnyModulMfc modul)
        {
            // Modules of another type or bound to another connection are ignored, and OK is
            // returned in every case.
            if (IsSmiModul(modul) && modul.ConnectionObject.ID == ConnectInfo.ID)
            {
                // The module is stored only when its address fits the 16-entry array.
                if (modul.Address < 16)
                    aModul[modul.Address] = modul;
                // A processor is made only once a connector exists; a module initialized before
                // any connection is stored and gets its processor when ReConnect runs.
                if (connector != null && modul != null && modul.Address < 16)
                {
                    SmiProcessor p = Processor[modul.Address];
                    if (p == null)
                    {
                        // The processor is stored before Initialize, so after a failed
                        // initialization it stays in the slot and the next call initializes it
                        // again through the else branch.
                        p = new SmiProcessor(connector, (byte)modul.Address, Processor_OnSmiStatus);
                        Processor[modul.Address] = p;
                        if (p.Initialize(modul.ExtraList))
                        {
                            // Only a newly created processor that initializes successfully writes
                            // the module type to the schema; re-initialization just refreshes the
                            // port values.
                            cs.SetModuleType(modul);
                            SetValuesToModul(modul, p);
                        }
                    }
                    else if (p.Initialize(modul.ExtraList))
                    {
                        SetValuesToModul(modul, p);
                    }
                }
            }
            return ResultInfo.OK;
        }

        /// <summary>
        /// Every port in the module is cast to SmiPortMfc, so an SMI module must hold only SMI
        /// ports or the cast throws.
        /// </summary>
        static void SetValuesToModul(AnyModulMfc modul, SmiProcessor p)
        {
            foreach (PortBaseMfc port in modul.PortListMfc.Values)
            {
                SmiProcessor.SmiMotorData rpd = p.GetStatus(port.MAddress);
                SetValuesToSMIPort((SmiPortMfc)port, rpd);
                SetIOPositionToSMIPort((SmiPortMfc)port, rpd);
            }
        }

        /// <summary>
        /// Automatically set the modules address.
        /// </summary>
        /// <param name="modul">Module.</param>
        /// <returns>Result information.</returns>
        public ResultInfo AutoAddressModul(AnyModulMfc modul)
        {
            // Auto-addressing needs a connector; when the module has no processor, a temporary one
            // is created with Initialize(null) for the length of this call.
            if (IsSmiModul(modul) && modul.ConnectionObject.ID == ConnectInfo.ID && connector != null)
            {
                bool fakeOn = false;
                if (Processor[modul.Address] == null)
                {
                    aModul[modul.Address] = modul;
                    Processor[modul.Address] = new SmiProcessor(connector, (byte)modul.Address, Processor_OnSmiStatus);
                    Processor[modul.Address].Initialize(null);
                    fakeOn = true;
                }
                try
                {
                    if (Processor[modul.Address].AutoAddressMotors(modul.ExtraList))
                    {
                        cs.SetModuleType(modul);
                        SetValuesToModul(modul, Processor[modul.Address]);
                    }
                }
                finally
                {
                    // The finally removes only a temporary processor and its module slot, so an
                    // existing processor stays live and the arrays are restored even when
                    // AutoAddressMotors throws.
                    if (fakeOn)
                        UnInitializeModul(modul);
                }
            }
            return ResultInfo.OK;
        }

        /// <summary>
        /// Loads module settings stored in SMI module.
        /// </summary>
        /// <param name="modul">Module object.</param>
        /// <returns>Result information.</returns>
        public ResultInfo LoadSettings(AnyModulMfc modul)
        {
            // Same temporary-processor pattern as AutoAddressModul; the module type is written to
            // the schema after loading without checking a result.
            if (IsSmiModul(modul) && modul.ConnectionObject.ID == ConnectInfo.ID && connector != null)
            {
                bool fakeOn = false;
                if (Processor[modul.Address] == null)
                {
                    aModul[modul.Address] = modul;
                    Processor[modul.Address] = new SmiProcessor(connector, (byte)modul.Address, Processor_OnSmiStatus);
                    Processor[modul.Address].Initialize(null);
                    fakeOn = true;
                }
                try
                {
                    Processor[modul.Address].LoadSettings(modul.ExtraList);
                    cs.SetModuleType(modul);
                }
                finally
                {
                    if (fakeOn)
                        UnInitializeModul(modul);
                }
            }
            return ResultInfo.OK;
        }

        /// <summary>
        /// Address changes, module type queries and module resets are not available on this port
        /// and throw NotSupportedException.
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
        /// Port configuration and mode calls do nothing here and report OK.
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

        /// <summary>
        /// Unizes the modul.
        /// </summary>
        /// <param name="modul">Module object.</param>
        /// <returns>Result information.</returns>
        public ResultInfo UnInitializeModul(AnyModulMfc modul)
        {
            // Stops the processor and clears both slots, after which the module can be initialized
            // again; for an empty slot only the arrays are cleared.
            if (Processor[modul.Address] != null)
                Processor[modul.Address].Stop();
            Processor[modul.Address] = null;
            aModul[modul.Address] = null;
            return ResultInfo.OK;
        }

        /// <summary>
        /// Sets the port configuration.
        /// </summary>
        /// <param name="port">Port.</param>
        /// <returns>Result information.</returns>
        public ResultInfo SetPortConfig(BasicPortBaseMfc port)
        {
            return ResultInfo.OK;
        }

        /// <summary>
        /// Test COM module.
        /// </summary>
        /// <returns></returns>
        public static bool IsSmiModul(AnyModulMfc modul)
        {
            // A module counts as SMI when its type matches one of three fixed type codes.
            if (modul.ModulType == 1630 || modul.ModulType == 1631 || modul.ModulType == 0x6b)
                return true;
            return false;
        }
        #endregion
        #endregion
    }
}
