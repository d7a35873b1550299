using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using System.Collections;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication.EnOcean;
using Lorralor.Assemble.Model.Communication.EnOcean.common;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets.SmartAck;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.EnOcean
{
    /// <summary>
    /// THis is the base class for every Processor.
    /// </summary>
    /// <remarks>
    /// History
    /// <list type="table">
    ///  <listheader>
    ///    <term>Date</term>
    ///    <description>Description</description>
    ///  </listheader>
    ///  <item>
    ///    <term>Tuesday, September 29, 2015</term>
    ///    <description>Initial Version</description>
    ///  </item>
    /// </list>
    /// </remarks>
    public abstract class ProcessorBase
    {
        #region members
        /// <summary>
        /// Cleared only by Run's finally block, so a non-null value means the receive thread has
        /// not yet ended.
        /// </summary>
        private System.Threading.Thread _thread;
        /// <summary>
        /// Read by the receive loop without taking _lock, so clearing it stops the thread only
        /// after the current read returns.
        /// </summary>
        private bool _runMessageListener;

        /// <summary>
        /// Connector for processing
        /// </summary>
        protected IProtocolConnector _connector;

        /// <summary>
        /// EnOcean id of this receiver
        /// </summary>
        private EnoceanId _controllerId;

        /// <summary>
        /// represents that there is no channel set
        /// </summary>
        protected const byte _noChannelFound = 255;

        /// <summary>
        /// Filters provided through teach-in
        /// </summary>
        protected uint[] _activeSmackFilters;

        /// <summary>
        /// Port that must create next teach-in answer
        /// </summary>
        protected EnoceanPortMfc Port2Teachin;

        /// <summary>
        /// Callback used for the pending teach-in
        /// </summary>
        protected RssEventHandler TeachinCallback;

        /// <summary>
        /// Read packet per Receiver-Thread and assign it to all connected ports (time consuming)
        /// </summary>
        /// <returns>processed part</returns>
        /// <remarks>
        /// This method must be implemented by derived classes to read a
        /// single packet from the underlying transport.
        /// </remarks>
        public abstract IBasicPacket ReadSinglePacket();

        /// <summary>
        /// Process the data per FunctionBlock (relatively quick)
        /// <param name="input">incoming data</param>
        /// </summary>
        /// <remarks>
        /// This method must be implemented by derived classes to process a
        /// single packet from the underlying transport.
        /// </remarks>
        public abstract void ProcessPackage(IBasicPacket input);

        /// <summary>
        /// Waits for synchronisation within the given timeout
        /// </summary>
        /// <remarks>
        /// This method must be implemented by derived classes.
        /// </remarks>
        public abstract bool Wait4Sync(int timeout);

        // Zugriffsmonitor für die Listenliste
        private TraceLockObject _lock = new TraceLockObject(
            "ProcessorBase");

        // List that contains all ports to be updated on receive
        /// <summary>
        /// List with all FunctionBlocks to inform after incoming data
        /// </summary>
        protected IDictionary<EnoceanIdOrg, EnoceanPortMfc> _receivePortList;

        /// <summary>
        /// Defines a timeout for expected answer (ready, error)
        /// </summary>
        protected readonly int cTimeout = 1000;

        /// <summary>
        /// Keep track of the sent packages
        /// </summary>
        protected IRawPacket _rawPacket;
        #endregion

        #region Constructor

        /// <summary>
        /// Creates a ProcessorBase object
        /// </summary>
        public ProcessorBase(IProtocolConnector connector, IRawPacket rawpacket)
        {
            // Both are stored as given, and Connect, IsOpen and Disconnect reach the connector
            // without a null check.
            _connector = connector;
            _rawPacket = rawpacket;
        }
        #endregion

        #region Properties
        /// <summary>
        /// EnOcean id of this receiver.
        /// </summary>
        /// <value>
        /// EnOcean id of this receiver.
        /// </value>
        /// <remarks>
        /// May be set to <see langword="null"/> if an enoceanId is not to be used.
        /// </remarks>
        public EnoceanId ControllerID
        {
            get { return _controllerId; }
            protected set { _controllerId = value; }
        }
        /// <summary>
        /// Connector used by this adapter.
        /// </summary>
        public IProtocolConnector Connector
        {
            get { return _connector; }
        }
        /// <summary>
        /// Indicates whether the thread is running
        /// </summary>
        public bool IsListening
        {
            // This stays true during the short window after StopListen clears the flag, because
            // the thread only nulls _thread once its loop exits.
            get { return _runMessageListener && (_thread != null); }
        }
        #endregion

        // Methoden

        /// <summary>
        /// Connects to the underlying transport.
        /// </summary>
        /// <remarks>
        /// This method will call the equal method on the 
        /// <see cref="IProtocolConnector">Connector</see>.
        /// </remarks>
        public ResultInfo Connect()
        {
            return _connector.Connect();
        }

        /// <summary>
        /// Closes the connection to the underlying transport.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                _connector.Disconnect();
            }
            catch (Exception e)
            {
                LogMfc.DebugExc("ProcessorBase_disconnect", e);
            }
        }

        /// <summary>
        /// Starts function block
        /// </summary>
        public void StartListen()
        {
            // The lock keeps two StartListen calls from both seeing _thread as null and starting
            // two receive threads.
            MonitorExt.Enter(_lock);
            try
            {
                // The flag is set before the null check, so calling this while the old thread is
                // still ending lets that thread keep running instead of starting a new one.
                _runMessageListener = true;
                if (_thread == null)
                {
                    // The thread is started exactly once here, and only Run's finally block resets
                    // _thread to allow a restart.
                    _thread = new System.Threading.Thread(Run);
                    _thread.Name = "EnOcean";
                    _thread.Start();
                }
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Stops function block
        /// </summary>
        public void StopListen()
        {
            MonitorExt.Enter(_lock);
            try
            {
                // Clearing the flag ends both the Run loop and the retry loop in ReceivePackage,
                // but a read that is blocked inside ReadSinglePacket must return first.
                _runMessageListener = false;
                //der Thread bleibt beim FB Opc-Client bei terminate hängen
                // als Abhilfe wird die Laufzeit des Threads auf 10s gesetzt 
                for (int i = 100; _thread != null && i > 0; i--)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Used to check whether connect state
        /// </summary>
        /// <returns>true if the connector is open</returns>
        public bool IsOpen()
        {
            return _connector.IsOpen();
        }

        /// <summary>
        /// Reads a packet from underlying transport.
        /// </summary>
        /// <returns>Received packet or null</returns>
        public IBasicPacket ReceivePackage()
        {
            IBasicPacket result = null;
            // This keeps retrying until a packet arrives or listening stops, so a null return
            // means only that listening was stopped.
            while (_runMessageListener && result == null)
            {
                try
                {
                    result = ReadSinglePacket();
                }
                catch (Exception e)
                {
                    LogMfc.DebugExc("ProcessorBase_receive", e);
                    // The pause after a failed read keeps a broken transport from spinning the
                    // thread while it logs exception after exception.
                    Thread.Sleep(500);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the number of SmartAck-ports in the learnt list
        /// </summary>
        /// <param name="learnList">list to check</param>
        /// <returns>number of elements</returns>
        protected int CountSmackPorts(List<EnoceanPortMfc> learnList)
        {
            int result = 0;
            foreach (EnoceanPortMfc port in learnList)
            {
                // Only ports flagged SMACK are counted, so the result is between 0 and
                // learnList.Count.
                if (port.SMACK)
                {
                    result++;
                }
            }
            return result;
        }

        /// <summary>
        /// Shows the number of SmartAck-ports in the learnt list
        /// </summary>
        /// <param name="learnList">list to check</param>
        protected void ShowSmackPorts(List<EnoceanPortMfc> learnList)
        {
            foreach (EnoceanPortMfc port in learnList)
            {
                if (port.SMACK)
                {
                    // A SMACK port whose sender holds no filter channel is reported as "Smartack
                    // found"; one that holds a channel is reported as "Teach-In found".
                    if (GetChannel4SenderId(port.SenderID) == _noChannelFound)
                    {
                        MsgMfc.SendTraceMessage(port, "Smartack found: " + port.Name + " SenderId " + port.SenderID.ToString());
                    }
                    else
                    {
                        MsgMfc.SendTraceMessage(port, "Teach-In found: " + port.Name + " SenderId " + port.SenderID.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Initializes list containing ActiveFilters
        /// </summary>
        protected void ClearActiveSmackFilters()
        {
            //Initialize first
            for (int i = 0; i < _activeSmackFilters.Length; i++)
            {
                // Zero marks a free slot, so a sender whose id converts to 0 would match the first
                // cleared slot in GetChannel4SenderId.
                _activeSmackFilters[i] = 0;
            }
        }

        /// <summary>
        /// Find channel with matching sender id
        /// </summary>
        protected byte GetChannel4SenderId(EnoceanId senderId)
        {
            // A null sender is treated as having no channel rather than causing an exception.
            if (senderId == null)
            {
                return _noChannelFound;
            }
            uint sender32Id = senderId.ToUint();
            // The slot index is the channel number, and the first match wins if an id appears in
            // more than one slot. Channels are returned as a byte, and 255 means none, so only
            // indexes up to 254 can be returned distinctly.
            for (int i = 0; i < _activeSmackFilters.Length; i++)
            {
                if (_activeSmackFilters[i] == sender32Id)
                {
                    return (byte)i;
                }
            }
            return _noChannelFound;
        }

        /// <summary>
        /// Receiver Thread, checks for incoming packages
        /// </summary>
        public virtual void Run()
        {
            try
            {
                LogMfc.Debug("ProcessorBase.Run");
                // Short pause before the first read after the thread starts.
                Thread.Sleep(100);
                IBasicPacket input = null;
                while (_runMessageListener)
                {
                    input = ReceivePackage();
                    if (input != null)
                    {
                        try
                        {
                            ProcessPackage(input);
                        }
                        catch (Exception ex)
                        {
                            LogMfc.DebugExc("ProcessorBase_Process", ex);
                        }
                    }
                }
                LogMfc.Debug("ProcessorBase.Run End");
            }
            catch (Exception e)
            {
                // Any exception that escapes the loop ends the receive thread; it is logged, not
                // rethrown.
                LogMfc.DebugExc("ProcessorBase_Run", e);
            }
            finally
            {
                // Resetting _thread here is what lets StopListen's wait finish and lets
                // StartListen create a new thread.
                _thread = null;
            }
        }

#region Utilities
        /// <summary>
        /// Initializes listener item of portlist
        /// </summary>
        /// <param name="senderId">senderId connected with port</param>
        /// <param name="orgSent">orgnisation type send by module</param>
        /// <param name="parser">parser for packet</param>
        /// <returns>true if defined/valid parser found</returns>
        protected bool InitializeSenderInPortlist(EnoceanId senderId, byte orgSent, out EEPParser parser)
        {
            // The parser is initialized even when the method returns false, as long as one was
            // found.
            bool bResult = SenderInPortlist(senderId, orgSent, out parser);
            if (parser != null)
            {
                parser.Initialize();
            }
            return bResult;
        }

        /// <summary>
        /// Checks whether SenderId is assigned to parser for RadioType
        /// </summary>
        /// <param name="senderId">senderId connected with port</param>
        /// <param name="orgSent">orgnisation type send by module</param>
        /// <param name="parser">parser for packet</param>
        /// <returns>true if defined and assigned parser found</returns>
        protected bool SenderInPortlist(EnoceanId senderId, byte orgSent, out EEPParser parser)
        {
            EnoceanPortMfc portiter;
            // Entries are keyed by sender id together with the org byte, so one sender can hold a
            // separate port for each radio type.
            EnoceanIdOrg key = new EnoceanIdOrg(senderId, orgSent);
            if (_receivePortList.ContainsKey(key))
            {
                portiter = _receivePortList[key];
                parser = portiter.EEPParser;
                // The org byte is already part of the key; this check also requires the port's
                // parser to agree with it, otherwise the sender is treated as not found.
                if (parser.RadioType == orgSent)
                {
                    // Update Timestamp
                    try
                    {
                        // The timestamp is written only for schema version 21 or later. It is
                        // minutes since local midnight in the schema's time zone, for example
                        // 13:30 gives 810.
                        if (portiter.FunctionBlock != null && portiter.FunctionBlock.Schema != null && portiter.FunctionBlock.Schema.VersionNumber >= 21)
                        {
                            System.DateTime now = System.TimeZoneInfo.ConvertTimeFromUtc(System.DateTime.UtcNow, portiter.FunctionBlock.Schema.SchemaTimeZone);
                            portiter.Timestamp.Value = (DoubleN)now.TimeOfDay.TotalMinutes;
                        }
                    }
                    catch (System.Exception e)
                    {
                        // A failed timestamp update is logged and does not stop the port from
                        // being returned as found.
                        LogMfc.DebugExc("ReceivePortListUpdateTimestamp", e);
                    }

                    // Return with correct port found
                    return true;
                }
            }
            // The out parameter is always null when the method returns false.
            parser = null;
            return false;
        }

        /// <summary>
        /// Removes sender with given organisation type from list
        /// </summary>
        /// <param name="senderId">senderId connected with port</param>
        /// <param name="orgSent">orgnisation type send by module</param>
        protected bool RemovedFromPortlist(EnoceanId senderId, byte orgSent)
        {
            EnoceanIdOrg key = new EnoceanIdOrg(senderId, orgSent);
            if (_receivePortList.ContainsKey(key))
            {
                _receivePortList.Remove(key);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Send Teach-In results to outstation
        /// </summary>
        /// <param name="result">true for every result != TeachInStates.None</param>
        protected void SendTeachInResult(bool result)
        {
            SendTeachInResult(result, false);
        }

        /// <summary>
        /// Send Teach-In results to outstation
        /// </summary>
        /// <param name="result">true for every result != TeachInStates.None</param>
        /// <param name="differentType">true if the device was taught in with a different type</param>
        protected void SendTeachInResult(bool result, bool differentType)
        {
            // No result maps to Failure; result with differentType maps to
            // SuccessButDifferentType.
            TeachInStates state = TeachInStates.Failure;
            if (result)
            {
                state = TeachInStates.Success;
                if (differentType)
                {
                    state = TeachInStates.SuccessButDifferentType;
                }
            }
            SendTeachInResult(state);
        }

        protected void SendTeachInResult(TeachInStates state)
        {
            // The result is queued only when connect info is present and the schema sends to
            // offline visualization; otherwise it is dropped without notice.
            if (_connector.ConnectInfo != null && _connector.ConnectInfo.Schema.SendVisual2Offline)
            {
                _connector.ConnectInfo.Schema.Packs.OfflineVisualizationPack.Enqueue(
                new DataItem(
                   ConfigProperties.ConfigTeachInResult,
                   _connector.ConnectInfo.Schema.Serializer.SerializeByte((byte)state),
                   _connector.ConnectInfo.Schema.ControlSystemGuid),
                   DateTime.Now.Ticks, false
                );
            }
        }

        /// <summary>
        /// Stops sending of Teach-In Answer
        /// </summary>
        public virtual bool TeachInExpired()
        {
            // None is queued even when no teach-in was pending.
            SendTeachInResult(TeachInStates.None);
            if (Port2Teachin != null)
            {
                // Clearing both fields ends the pending teach-in; the return value tells the
                // caller whether one was pending.
                this.Port2Teachin = null;
                TeachinCallback = null;
                return true;
            }
            return false;
        }

#endregion
    }
}
