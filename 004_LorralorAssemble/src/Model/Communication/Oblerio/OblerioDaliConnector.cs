/*
 * Turns lighting-bus operations (switching, dimming, group and scene assignment, addressing,
 * memory banks, configuration) into byte messages sent through a mailbox tunnel over Modbus TCP,
 * and reads and writes its output process image. Each request builds an MbxMessage whose first
 * byte is a sequence id from GetNextEncryptedSequenceCounter. That call also records the calling
 * PortConnector, so GetConnectorForSequenceId can later map a reply back to it. Requests that need
 * an answer set _isWaitForResponse before SendData; MailboxEventOccured then copies received
 * messages into _responseList, and WaitForResponse polls that list for the matching protocol and
 * sequence id until its timeout. Mailbox STATE and ERROR events drive _mState, a sync watchdog and
 * thread-pool reconnect work, while a timer bumps a life-sign byte every 7 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using Lorralor.Assemble.Model.Communication.Dali;
using Lorralor.Assemble.Model.Communication.Oblerio;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Dali.Plugin;
using Lorralor.Assemble.Model.Ports.Oblerio;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.OBLERIO.Dali;
using Oblerio.DaliConfiguration.Communication;
using Oblerio.MBusConnector.MBusTunnelProtocol.Mailbox;
using Oblerio.MBusConnector.MBusTunnelProtocol.Exceptions;
using Ports = Lorralor.Assemble.Model.Ports;
using MBX_2_0;

namespace Lorralor.Assemble.Model.Communication.Oblerio
{
    /// <summary>
    /// All request state lives in instance fields shared by every caller of one instance; only
    /// _responseList and the reconnect paths take a lock. Each waiting request clears the whole
    /// _responseList when it returns, whether it matched or timed out.
    /// </summary>
    public class OblerioDaliConnector
    {
        /// <summary>
        /// Backing field for Trace. When true, Dbg writes to the debug log, OnMessageOccur dumps
        /// message bytes in hex, and OnMailboxEvent logs each port lookup.
        /// </summary>
        private bool _trace;
        /// <summary>
        /// Life-sign timer. It is created disabled with a 7000 ms interval, switched on by
        /// StartMailBox and off by StopMailBox. Each tick calls InkrementLifeSign through
        /// tm_Elapsed on a timer thread.
        /// </summary>
        private System.Timers.Timer _tunnelChecker;
        /// <summary>
        /// Sequence id of the last addressing run started by StartPhysicalSelectionAddressing or
        /// StartRandomAddressing. The matching stop method sends its message under this same id so
        /// the reply pairs with the running macro. Both kinds of addressing share this one slot, so
        /// starting one overwrites the id of the other.
        /// </summary>
        private byte _physicalAddressingSequenceId;
        /// <summary>
        /// Tunnel used for every send and every process-image read and write. Most methods check
        /// that it is non-null and IsMailboxRunning before building a message.
        /// </summary>
        private MailboxOverModbusTCP _mailbox;
        /// <summary>
        /// Last sequence id handed out per ProtocolId, kept between 0 and 127 by
        /// GetNextEncryptedSequenceCounter. It starts at 0, so the first id for each protocol is 1.
        /// </summary>
        private Dictionary<ProtocolId, byte> _maximalSequenceCounter;
        /// <summary>
        /// While true, MailboxEventOccured stores each received message in _responseList. Request
        /// methods set it before SendData, so a reply that arrives before WaitForResponse starts
        /// polling is not lost. One flag serves all requests.
        /// </summary>
        private bool _isWaitForResponse;
        /// <summary>
        /// Watchdog for long synchronisation. It is started for 10000 ms when a
        /// SynchronizationRunning state arrives and stopped on Ready; if it fires first,
        /// CheckForReconnect forces a reconnect.
        /// </summary>
        private TimerMfc _reconnectTimer;
        /// <summary>
        /// Last mailbox state. It is copied from each STATE event's Info value and set to MBX_ERROR
        /// on ERROR events. IsTunnelEstablished needs MBX_READY, and the reconnect worker tests it
        /// for the timeout, closed and wait-reset states.
        /// </summary>
        private MbxEnumerations.enmMBXState _mState;
        /// <summary>
        /// Signalled by MailBoxOnline when the mailbox reports state 3. It exists only while
        /// InnerStartMailBox is waiting and is null otherwise.
        /// </summary>
        private ManualResetEventSlim _threadWaitEvent;
        /// <summary>
        /// Both Reconnect and ForceReconnect queue work only while this is true.
        /// </summary>
        private bool _isReconnect;
        /// <summary>
        /// Prevents queuing a second reconnect worker. It is set under _reconnectLocker before
        /// queuing and reset in the worker's finally block.
        /// </summary>
        private bool isReconnectRunning;
        /// <summary>
        /// Set by ForceReconnect so the worker restarts the mailbox whatever _mState holds. The
        /// worker clears it when done.
        /// </summary>
        private bool _needForceReconnect;
        /// <summary>
        /// Replies gathered while _isWaitForResponse is true. The mailbox event thread adds to it
        /// and WaitForResponse reads it, both under a lock on the list itself.
        /// </summary>
        private List<QueryResult> _responseList = new List<QueryResult>();        
        /// <summary>
        /// Object für Thread-Sicherheit der Reconnect-Methoden.
        /// </summary>
        private TraceLockObject _reconnectLocker = new TraceLockObject(LorralorString.OblerioDaliConnector_OblerioDaliConnector_Dali);

        /// <summary>
        /// Fired, when a error or a timeout occured.
        /// </summary>
        public event EventHandler<BoolEventArgs> OnMailBoxError;
        /// <summary>
        /// Fired, when new data was received through the mailbox.
        /// </summary>
        public event EventHandler<MbxRcvMessage> OnMailBoxMessageRcvd;

        /// <summary>
        /// Raised for MESSAGE events whose Info is not 1, which MailboxEventOccured treats as sent
        /// messages. The constructor attaches an empty handler.
        /// </summary>
        public event EventHandler<MbxSndMessage> OnMailBoxMessageSend;

        /// <summary>
        /// Raised on every STATE event with its Info value. The constructor attaches
        /// MailBoxSynchronizeOccured, which runs the sync watchdog.
        /// </summary>
        public event EventHandler<MbxSync> OnMailBoxSynchronize;

        /// <summary>
        /// Fired, when the mailbox is ready.
        /// </summary>
        private event EventHandler<System.EventArgs> OnMailBoxOnline;
        /// <summary>
        /// Communication timeout in ms.
        /// </summary>
        private int _commTimeout = 15;
        /// <summary>
        /// For each ProtocolId, a 128-slot array indexed by sequence id that holds the connector
        /// that issued that request. GetNextEncryptedSequenceCounter fills a slot and
        /// GetConnectorForSequenceId empties it.
        /// </summary>
        private Dictionary<ProtocolId, PortConnector[]> _portConnectorBySeqid = new Dictionary<ProtocolId, PortConnector[]>();
        /// <summary>
        /// Konstruktor.
        /// </summary>
        public OblerioDaliConnector(MailboxOverModbusTCP mailbox, UInt16 communicationTimeout = 15)
        {
            // Enables the automatic reconnect paths from the start.
            this._isReconnect = true;
            this.isReconnectRunning = false;
            // The argument is in seconds and the field in milliseconds. The default 15 gives 15000
            // ms, the time InnerStartMailBox waits for the mailbox to come online. The largest
            // UInt16, 65535, gives 65535000, which still fits an int. This assignment replaces the
            // field initialiser value.
            this._commTimeout = communicationTimeout * 1000;
            // Counters and connector slots must exist before any request, since
            // GetNextEncryptedSequenceCounter returns 0 when the counter dictionary is null.
            this.CreateSequenceCounterList();
            // The watchdog is only armed later, by MailBoxSynchronizeOccured.
            this._reconnectTimer = new TimerMfc(this.CheckForReconnect, null);
            // Created disabled, so no life-sign write happens before StartMailBox enables it.
            System.Timers.Timer timer = new System.Timers.Timer() { Enabled = false, Interval = 7000.0 };
            this._mailbox = mailbox;
            this._tunnelChecker = timer;
            this._tunnelChecker.Elapsed += new ElapsedEventHandler(this.tm_Elapsed);
            // The connector subscribes its own handlers first, so on each raised event they run
            // before any handler added from outside.
            this.OnMailBoxSynchronize += new EventHandler<MbxSync>(this.MailBoxSynchronizeOccured);
            this.OnMailBoxError += new EventHandler<BoolEventArgs>(this.MailBoxErrorOccured);
            this.OnMailBoxMessageRcvd += new EventHandler<MbxRcvMessage>(this.MbxRcvMessage);
            this.OnMailBoxMessageSend += new EventHandler<MbxSndMessage>(this.MbxOnMailBoxMessageSend);
            // Bumps the life sign once at construction. This does nothing and returns -1 unless
            // the passed mailbox is already running.
            this.InkrementLifeSign();
        }

        /// <summary>
        /// Toggles if the connctor should be verbose, when sending queries over the mailbox
        /// </summary>
        public bool Trace
        {
            get { return this._trace; }
            set { this._trace = value; }
        }

        /// <summary>
        /// Finalizer that releases the life-sign timer. Exceptions are swallowed because an
        /// exception escaping a finalizer ends the process.
        /// </summary>
        ~OblerioDaliConnector()
        {
            try
            {
                this._tunnelChecker.Close();
                this._tunnelChecker.Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs on a timer thread every 7 seconds while enabled. The life sign only changes while
        /// the mailbox is running, so the counter holds still while it is down.
        /// </summary>
        private void tm_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (this._mailbox != null && this._mailbox.IsMailboxRunning)
            {
                this.InkrementLifeSign();
            }
        }

        private void MbxOnMailBoxMessageSend(object sender, MbxSndMessage e)
        {
        }

        private void MbxRcvMessage(object sender, MbxRcvMessage e)
        {
        }

        private void MailBoxErrorOccured(Object sender, BoolEventArgs e)
        {
            // e.Value carries wasConnected from MailboxEventOccured: true unless the mailbox was
            // in the synchronisation-timeout state. The log line is written only in that case, but
            // Reconnect is called every time and itself decides whether to queue work.
            if (e == null || e.Value)
            {
                LogMfc.Debug(LorralorString.OblerioDaliConnector_MailBoxErrorOccured_connection_tunnel_disconnected___reconnect_);
            }
            this.Reconnect();
        }

        /// <summary>
        /// Handles the mailbox synchronize events.
        /// </summary>
        private void MailBoxSynchronizeOccured(object sender, MbxSync e)
        {
            LogMfc.Debug(String.Format(LorralorString.OblerioDaliConnector_MailBoxSynchronizeOccured___0____________, e.State));
            // SynchronizationRunning arms the 10-second watchdog and Ready disarms it, so a
            // synchronisation that does not reach Ready within 10 s ends in CheckForReconnect.
            // Other states leave the timer as it is.
            if (e.State == MbxSync.MbxState.SynchronizationRunning)
            {// if sync => start timer
                this._reconnectTimer.Start(10000);
            }
            else if (e.State == MbxSync.MbxState.Ready)
            {// if syn done => stop timer
                this._reconnectTimer.Stop();
            }
        }

        /// <summary>
        /// Is called by timer to force a sync.
        /// </summary>
        private void CheckForReconnect(object state)
        {
            // Takes the reconnect lock. ForceReconnect takes the same lock object again on this
            // thread before this one is released.
            MonitorExt.Enter(this._reconnectLocker);
            try
            {
                LogMfc.Debug(LorralorString.OblerioDaliConnector_CheckForReconnect_Forcing_the_reconnect_because_of_long_sync_times___);
                this.ForceReconnect();
            }
            finally { Monitor.Exit(this._reconnectLocker); }
        }

        /// <summary>
        /// Sendet ein Broadcast mit einem Konfigurations-Kommando.
        /// </summary>
        public bool BroadcastConfig(PortConnector connector, byte dtrValue, byte eClass, byte cmd)
        {
            // True when the broadcast was handed to the mailbox. With waitForResponse false, the
            // inner overload returns an empty QueryResult on success and null when the mailbox is
            // down or SendData fails.
            return this.BroadcastConfig(connector, dtrValue, eClass, cmd, false) != null;
        }

        /// <summary>
        /// Sendet ein Broadcast mit einem Konfigurations-Kommando.
        /// </summary>
        public QueryResult BroadcastConfig(PortConnector connector, byte dtrValue, byte eClass, byte cmd, bool waitForResponse, byte controlType = 0x40)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;

            MbxMessage myConfirmMessage = new MbxMessage((uint)ProtocolId.MacroTridonic);
            byte sequenceID = this.GetNextEncryptedSequenceCounter(ProtocolId.MacroTridonic, connector);
            // Payload layout: sequence id, a zero byte, macro byte 0x16, the DTR value,
            // controlType (0x40 unless given), eClass and cmd. The id and this connector are
            // recorded first, so a reply can be routed back.
            myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x16, dtrValue, controlType, eClass, cmd });


            //waiting..
            this._isWaitForResponse = waitForResponse;
            // The wait flag is set just above, before sending, because the reply may arrive on the
            // event thread before WaitForResponse begins polling.
            if (!this._mailbox.SendData(myConfirmMessage))
            {
                return null;
            }
            QueryResult mbxAnswer;
            if (waitForResponse)
            {
                // Accepts only a reply with this protocol and sequence id whose first data byte
                // equals MacroCode.BroadcastConfig, within the default 1000 ms; otherwise the
                // result is null.
                mbxAnswer = WaitForResponse(ProtocolId.MacroTridonic, sequenceID, MacroCode.BroadcastConfig);
            }
            else
            {
                // An empty result means the message was sent but not awaited, so callers can tell
                // it apart from the null of a failed send.
                mbxAnswer = new QueryResult();
            }
            this._isWaitForResponse = false;
            return mbxAnswer;
        }

        /// <summary>
        /// Sends a broadcast with a configuration command to allow only one node toggle its indexed mode. Set the address with the indirect shortaddress
        /// </summary>
        public bool BroadcastEnableIndirectMode(PortConnector connector, bool enable)
        {
            // Step one is a configuration command to the broadcast address (encoded as 0xFF) with
            // data byte 192 and command 39 to enable or 40 to disable.
            var result = this.SendConfigurationCommand(connector, KindOfControl.ControlOsram, 0, AddressType.BcastAddressCmd, 192, enable ? (byte)39 : (byte)40);
            // 150 ms pauses separate the two broadcasts and follow the second before returning.
            System.Threading.Thread.Sleep(150);
            // Step two sends DTR 0xFF to enable or 0xEF to disable. &= evaluates both sides, so
            // the second broadcast is sent even when the first failed, and the result is true only
            // if both succeeded.
            result &= this.BroadcastConfig(connector, enable ? (byte)0xff : (byte)0xef, 0x0f, 0xd0);                                                                         
            System.Threading.Thread.Sleep(150);
            return result;
        }

        /// <summary>
        /// Sends the command to enable or disable the silentmode oif all nodes
        /// </summary>
        public bool BroadcastSilent(PortConnector connector, bool shutUp)
        {
            // The first command is awaited (waitForResponse true) and uses command 41 to silence
            // or 42 to release. It counts as success only when a result came back.
            var result = this.SendConfigurationCommand(connector, KindOfControl.ControlOsram, 0, AddressType.BcastAddressCmd, 192, shutUp ? (byte)41 : (byte)42, true) != null;
            // Silencing adds two awaited broadcasts that differ only in the control-type byte:
            // 0x40 by default in the first and 0x41 in the second. Releasing sends neither.
            if (shutUp)
            {
                result &= this.BroadcastConfig(connector, 0xff, 0x0f, 0xd0, true) != null;
                result &= this.BroadcastConfig(connector, 0xff, 0x0f, 0xd0, true, 0x41) != null;
            }
            // One 150 ms pause follows in both cases.
            System.Threading.Thread.Sleep(150);
            return result;
        }

        /// <summary>
        /// Sends the query for bus-scan in diagnostics mode.
        /// </summary>
        /// <param name="connector">The connector.</param>
        /// <param name="kod">The type of Bus.</param>
        /// <param name="address">The address.</param>
        /// <param name="deviceType">Type of the device.</param>
        /// <param name="retries">The retries.</param>
        public QueryResult BusScanDiagnosticsQuery(PortConnector connector, KindOfControl kod, byte address, byte deviceType, byte eDaliType, int retries)
        {
            byte[] cmd = null;
            // Selects the command bytes per bus kind. QueryCommand later inserts the encoded
            // address after deviceType for single-byte commands, or between the two bytes for the
            // kind that takes a pair.
            switch (kod)
            {
                case KindOfControl.ControlGear:
                case KindOfControl.ControlDevice:
                    cmd = new byte[] { 0x90 };
                    break;
                case KindOfControl.ControlOsram:
                    cmd = new byte[] { 0xC0, 0x90 };
                    break;
                case KindOfControl.ControlTridonic:
                    // The type 0x32 gets its own fixed pair; any other eDaliType is sent as the
                    // first byte followed by 0xD8. For address 3 the message becomes sequence id,
                    // deviceType, eDaliType, 0x07, 0xD8.
                    if (eDaliType == 0x32)
                    {
                        cmd = new byte[] { 0x05, 0x3A };
                    }
                    else
                    {
                        cmd = new byte[] { eDaliType, 0xD8 };
                    }
                    break;
                default:
                    // Unknown kinds fall back to the single 0x90 command used for gear and device.
                    cmd = new byte[] { 0x90 };
                    break;
            }
            // This six-argument overload also retries at frame errors, that is result codes 4 and
            // 5.
            return this.QueryCommand(connector, kod, address, deviceType, cmd, retries);
        }

        /// <summary>
        /// Sends the query for bus-scan.
        /// </summary>
        /// <param name="connector">The connector.</param>
        /// <param name="kod">The type of Bus.</param>
        /// <param name="address">The address.</param>
        /// <param name="deviceType">Type of the device.</param>
        /// <param name="retries">The retries.</param>
        public QueryResult BusScanQuery(PortConnector connector, KindOfControl kod, byte address, byte deviceType, byte eDaliType, int retries)
        {
            byte[] cmd = null;
            switch (kod)
            {
                case KindOfControl.ControlGear:
                case KindOfControl.ControlDevice:
                    cmd = new byte[] { 0x90 };
                    break;
                case KindOfControl.ControlOsram:
                    cmd = new byte[] { 0xC0, 0x90 };
                    break;
                case KindOfControl.ControlTridonic:
                    // Same selection as BusScanDiagnosticsQuery, except that the pair kind always
                    // sends eDaliType with 0x31 and has no special case for 0x32.
                    cmd = new byte[] { eDaliType, 0x31 };
                    break;
                default:
                    cmd = new byte[] { 0x90 };
                    break;
            }
            return this.QueryCommand(connector, kod, address, deviceType, cmd, retries);
        }

        /// <summary>
        /// Clears the given virtual group.
        /// </summary>
        /// <param name="group">The group.</param>
        /// <returns></returns>
        public bool ClearVirtualGroup(PortConnector connector, byte group)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return false;
            MbxMessage myConfirmMessage = new MbxMessage((uint)ProtocolId.MacroGear);
            byte sequenceID = this.GetNextEncryptedSequenceCounter(ProtocolId.MacroGear, connector);
            // Payload: sequence id, zero, macro byte 0x0B and the group number as given, not
            // encoded through GetDaliAdressType. No reply is awaited; the return value only
            // reports SendData.
            myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x0B, group });
            return this._mailbox.SendData(myConfirmMessage);
        }

        /// <summary>
        /// Closes the connection of the connector.
        /// </summary>
        public bool CloseConnection()
        {
            this.StopMailBox();
            // After the mailbox is stopped, 24 zero bytes are written to the output image at
            // ProcessDataOutputByteOffset. This also zeroes the life-sign byte that
            // InkrementLifeSign keeps at the second position.
            this.WriteOutputBytes(new byte[24], false);
            // Returns false regardless of what the stop and the write did.
            return false;
        }
        private void OnMessageOccur(StringBuilder sb, MailboxEvent me)
        {
            // Nothing is appended unless Trace is on and the event carries a message, so callers
            // can build the StringBuilder unconditionally.
            if (this.Trace && me.Message != null)
            {
                // Header line with protocol id, priority and message length, then the bytes.
                sb.Append(String.Format(LorralorString.OblerioDaliConnector_OnMessageOccur__0_____1______2_, me.Message.ProtokollID, me.Message.Priority, me.Message.MessageLength, Environment.NewLine));
                byte[] message = me.Message.ToArray();
                int count = 1;
                foreach (byte b in message)
                {
                    sb.AppendFormat(LorralorString.OblerioDaliConnector_OnMessageOccur__3_2_X_, b);
                    // A separator follows every byte except the last, since count runs from 1 and
                    // the test is count <= Length - 1. A line break follows every 16th byte. For
                    // 20 bytes there are separators after bytes 1 to 19 and a break after byte 16.
                    sb.Append((count <= message.Length - 1) ? LorralorString.OblerioDaliConnector_OnMessageOccur_Space : string.Empty);
                    sb.Append((count % 16) == 0 ? Environment.NewLine : string.Empty);
                    count++;
                }
            }
        }

        /// <summary>
        /// Deletes the the address instead of assign a freee one.
        /// </summary>
        /// <param name="eDaliClass">The E daliclass</param>
        public bool DeleteShortAddress(PortConnector connector, KindOfControl kod, byte address, byte eDaliClass)
        {
            bool returnValue = false;
            if (kod == KindOfControl.ControlGear)
            {
                // This kind sends the 0x19 configuration macro with DTR1 0, DTR 0xFF, the encoded
                // short address as param0 and the bytes 0x80, 0x00. Address 2 encodes to 0x05.
                return this.SendConfigurationCommand(connector, kod, 0, 0xFF, (byte)GetDaliAdressType(AddressType.ShortAddressCmd, address), 0x80, 0x00);
            }
            else if (kod == KindOfControl.ControlOsram)
            {
                // Same macro with the final two bytes 0xC0, 0x80.
                return this.SendConfigurationCommand(connector, kod, 0, 0xFF, (byte)GetDaliAdressType(AddressType.ShortAddressCmd, address), 0xC0, 0x80);
            }
            else if (kod == KindOfControl.ControlTridonic)
            {
                //deletion dosen't allow deletion of a large class, only single classes
                if (eDaliClass == 0xFA)
                {
                    // Class 0xFA is not sent as one class. The loop sends the same delete once
                    // each for classes 3, 4 and 5, and returnValue keeps only the outcome of the
                    // class-5 send.
                    for (byte c = 3; c < 6; c++)
                    {
                        returnValue = this.SendConfigurationCommand(connector, kod, 0, 0xFF, c, (byte)GetDaliAdressType(AddressType.ShortAddressCmd, address), 0x21);
                    }
                    return returnValue;
                }
                // Any other class is sent as a single delete, with the class as param0 and the
                // encoded address as param1.
                return this.SendConfigurationCommand(connector, kod, 0, 0xFF, eDaliClass, (byte)GetDaliAdressType(AddressType.ShortAddressCmd, address), 0x21);
            }
            // Kinds not listed above send nothing and return false.
            return returnValue;
        }

        public bool DeviceOsramConfig(PortConnector connector, byte dtr1Value, byte dtrValue, bool isPlugAndPlayAddress, byte address, byte extendedDataByte, byte channelByte, bool waitForResponse)
        {
            if (this._mailbox != null && this._mailbox.IsMailboxRunning)
            {
                // The plug-and-play flag chooses the group DAPC form (address << 1 | 0x80) over
                // the short DAPC form (address << 1). Address 4 gives 0x88 or 0x08.
                byte adrt = GetDaliAdressType(isPlugAndPlayAddress == true ? AddressType.GroupAddressDapc : AddressType.ShortAddressDapc, address);
                // Resolves to the private eight-argument overload, so the message is the 0x19
                // macro with dtr1Value, dtrValue, the address byte, extendedDataByte and
                // channelByte as its last five bytes.
                return this.SendConfigurationCommand(connector, KindOfControl.ControlOsram, dtr1Value, dtrValue, adrt, extendedDataByte, channelByte, waitForResponse) != null;
            }
            return false;
        }

        public bool DeviceTridonicConfig(PortConnector connector, byte dtrValue, byte eDaliClass, byte address, byte cmd, bool waitForResponse)
        {
            if (this._mailbox != null && this._mailbox.IsMailboxRunning)
            {
                // Same 0x19 macro with DTR1 0. The class goes into param0 and the encoded short
                // address into param1, ahead of cmd.
                return this.SendConfigurationCommand(connector, KindOfControl.ControlTridonic, 0, dtrValue, eDaliClass, (byte)GetDaliAdressType(AddressType.ShortAddressCmd, address), cmd, waitForResponse) != null;
            }
            return false;
        }

        public bool DirectArcPowerGear(PortConnector connector, byte address, AddressType adrt, byte level)
        {
            if (this._mailbox != null && this._mailbox.IsMailboxRunning)
            {
                MbxMessage myConfirmMessage = new MbxMessage((uint)ProtocolId.CommandGear);
                byte sequenceID = this.GetNextEncryptedSequenceCounter(ProtocolId.CommandGear, connector);
                // Direct-level message on CommandGear: sequence id, zero, the address byte in the
                // requested form, and the level. It is not awaited.
                myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, GetDaliAdressType(adrt, address), level });

                return this._mailbox.SendData(myConfirmMessage);
            }
            return false;
        }

        /// <summary>
        /// Sends the given gear comamnd twice.
        /// </summary>
        public QueryResult DoubleQuery(PortConnector connector, KindOfControl kod, byte deviceType, byte address, byte param0, byte param1, byte param2, byte param3, int retries, bool retryAtFrameError)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;

            // Uses the macro protocol id for the kind, with the gear macro id as fallback.
            ProtocolId pid = this.GetMacroIdFromControl(kod);

            QueryResult result = null;
            do
            {
                // Each attempt draws a fresh sequence id, so a late reply to an earlier attempt
                // cannot satisfy the current wait.
                byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
                MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
                // Payload: sequence id, deviceType, macro byte 0x1B, the encoded short address and
                // the four parameters.
                myConfirmMessage.Enqueue(new byte[] { sequenceID, deviceType, 0x1B, GetDaliAdressType(AddressType.ShortAddressCmd, address), param0, param1, param2, param3 });
                // waiting..
                this._isWaitForResponse = true;
                // SendData's result is not checked here. A failed send ends in a null result after
                // the 1000 ms wait and counts as a retry.
                this._mailbox.SendData(myConfirmMessage);
                result = this.WaitForResponse(pid, sequenceID);
                this._isWaitForResponse = false;
                // A null result always loops. Code 5 is always retried, code 4 only when
                // retryAtFrameError is true, and any other code is returned at once.
                if (result != null)
                {
                    if (!retryAtFrameError)
                    {
                        if (result.ResultCode != 5)
                            return result;
                    }
                    else if (result.ResultCode != 4 && result.ResultCode != 5)
                    {
                        return result;
                    }
                }
                // retries counts extra attempts: 0 gives one attempt and 2 gives three. The loop
                // ends when retries drops below zero, with a 1 ms pause between attempts.
                retries--;
                Thread.Sleep(1);
            } while (retries >-1);
            // After the last attempt the final result is returned, even if it is null or still
            // carries code 4 or 5.
            return result;
        }

        /// <summary>
        /// Sends any query to the given device-type with the dtr1. Do not use it for setting DTR values.
        /// </summary>
        public QueryResult DtrQueryCommand(PortConnector connector, byte dtrValue, KindOfControl kod, byte address, byte deviceType, byte[] cmd, int retries, bool retryAtFrameError)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;

            // SetNewDtr only reports that the DTR message was sent; no reply is awaited before the
            // query goes out. A failed send returns null without querying.
            if (!this.SetNewDtr(connector, dtrValue))
                return null;


            // The query itself follows the normal QueryCommand retry rules.
            return this.QueryCommand(connector, kod, address, deviceType, cmd, retries, retryAtFrameError);
        }

        /// <summary>
        /// Sends any query to the given device-type with the dtr1. Do not use if for setting DTR values.
        /// </summary>
        public QueryResult DtrQueryGear(PortConnector connector, byte deviceType, byte address, byte dtrValue, byte command, int retries, bool retryAtFrameError)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;

            if (!this.SetNewDtr(connector, dtrValue))
                return null;

            // Wraps the single command byte for a gear query on CommandGear.
            return this.QueryCommand(connector, KindOfControl.ControlGear, address, deviceType, new byte[] { command }, retries, retryAtFrameError);
        }

        /// <summary>
        /// Enables the "Control-Mode" for the given node.
        /// </summary>
        /// <returns></returns>
        public bool EnableControlMode()
        {
            return false;
        }

        /// <summary>
        /// Removes given shortaddress from nodes operating time.
        /// </summary>
        /// <param name="shortAddress">The node addr.</param>
        /// <returns></returns>
        public bool EraseOperatingTime(PortConnector connector, byte shortAddress)
        {
            if (this._mailbox != null && this._mailbox.IsMailboxRunning)
            {
                MbxMessage myConfirmMessage = new MbxMessage((uint)ProtocolId.MacroGear);
                byte sequenceID = this.GetNextEncryptedSequenceCounter(ProtocolId.MacroGear, connector);
                // This macro takes the plain short address, not the encoded address byte. It is
                // fire and forget.
                myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x12, shortAddress});

                return this._mailbox.SendData(myConfirmMessage);
            }
            return false;
        }

        public QueryResult ExtGearConfiguration(PortConnector connector, byte deviceType, byte dtr, byte dtr1, byte dtr2, byte address, byte cmd, DtrMode dtrMode, bool waitForResponse)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;

            QueryResult mbxAnswer;
            // Always the gear macro id, whatever the bus.
            ProtocolId pid = this.GetMacroIdFromControl(KindOfControl.ControlGear);
            byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
            MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
            // The three DTR values go out in reverse order: dtr2, dtr1, then dtr, followed by the
            // encoded address, cmd and the DtrMode value. When SetDTR0AndDTR1andStore passes dtr
            // 0x72, dtr1 0x01 and dtr2 0, they are sent as 0x00, 0x01, 0x72.
            myConfirmMessage.Enqueue(new byte[] { sequenceID, deviceType, 0x1D, dtr2, dtr1, dtr, GetDaliAdressType(AddressType.ShortAddressCmd, address), cmd, (byte)dtrMode });


            //waiting..
            this._isWaitForResponse = waitForResponse;
            if (!this._mailbox.SendData(myConfirmMessage))
            {
                return null;
            }
            if (waitForResponse)
            {
                // Matches only a reply whose first byte is MacroCode.ExtGearConfig.
                mbxAnswer = WaitForResponse(pid, sequenceID, MacroCode.ExtGearConfig);
            }
            else
            {
                mbxAnswer = new QueryResult();
            }
            this._isWaitForResponse = false;
            return mbxAnswer;
        }
        /// <summary>
        /// Returns the DALI-adreessbyte for a given type and address
        /// </summary>
        byte GetDaliAdressType(AddressType c, byte adr)
        {
            // Maps an address number and form to the address byte. For address 10: short command
            // 0x15, group command 0x95, short DAPC 0x14, group DAPC 0x94. The broadcast forms
            // ignore the address and give 0xFF or 0xFE.
            switch (c)
            {
                case AddressType.ShortAddressCmd:
                    return this.GetDaliAdressTypeShortCmd(adr);
                case AddressType.GroupAddressCmd:
                    return this.GetDaliAdressTypeGroupCmd(adr);
                case AddressType.BcastAddressCmd:
                    return this.GetDaliAdressTypeBcastCmd();
                case AddressType.ShortAddressDapc:
                    return this.GetDaliAdressTypeShort(adr);
                case AddressType.GroupAddressDapc:
                    return this.GetDaliAdressTypeGroup(adr);
                case AddressType.BcastAddressDapc:
                    return this.GetDaliAdressTypeBcast();
            }
            // An AddressType outside the six cases passes the address through unchanged.
            return adr;
        }
        /// <summary>
        /// Create an broadcast command from the 2 data bytes.
        /// </summary>
        byte GetDaliAdressTypeBcastCmd()
        {
            return 0xFF;
        }
        /// <summary>
        /// Create an group command from the 2 data bytes.
        /// </summary>
        byte GetDaliAdressTypeGroupCmd(byte dataByte)
        {
            // Shift, then OR. The byte cast keeps eight bits, so group numbers above 15 reach bit
            // 5 and up (16 gives 0xA1). SendDaliCommand and SwitchGearOnOff route such groups to
            // VirtualGroupCommand instead.
            return (byte)(dataByte << 1 | 0x81); // always adress type "GroupAddress"
        }
        /// <summary>
        /// Create a short command from the 2 data bytes. 
        /// </summary>
        byte GetDaliAdressTypeShortCmd(byte dataByte)
        {
            // Address 5 gives 0x0B. Addresses above 127 lose their top bit in the byte cast.
            return (byte)(dataByte << 1 | 0x01);
        }

        /// <summary>
        /// gets the configuration protocol id from control.
        /// </summary>
        ProtocolId GetProtocolIdFromControl(KindOfControl c)
        {
            // Used by group assignment and the public configuration command. ControlGear and
            // unknown kinds fall back to CommandGear.
            ProtocolId id = ProtocolId.CommandGear;
            switch (c)
            {
                case KindOfControl.ControlDevice:
                    return ProtocolId.ConfigurationCommandDevice;
                case KindOfControl.ControlOsram:
                    return ProtocolId.ConfigurationCommandOsram;
                case KindOfControl.ControlTridonic:
                    return ProtocolId.ConfigurationCommandTridonic;
                default:
                    return id;
            }
        }

        /// <summary>
        /// gets the control protocol id from control.
        /// </summary>
        ProtocolId GetProtocolIdFromControlQuery(KindOfControl c)
        {
            // Used by SendDeviceCommand and the terminate command; the fallback is again
            // CommandGear.
            ProtocolId id = ProtocolId.CommandGear;
            switch (c)
            {
                case KindOfControl.ControlDevice:
                    return ProtocolId.ControlCommandDevice;
                case KindOfControl.ControlOsram:
                    return ProtocolId.ControlCommandOsram;
                case KindOfControl.ControlTridonic:
                    return ProtocolId.ControlCommandTridonic;
                default:
                    return id;
            }
        }
        /// <summary>
        /// Create an broadcast-unaddressed command from the 2 data bytes.
        /// </summary>
        byte GetDaliAdressTypeBcast()
        {
            return 0xFE;
        }

        /// <summary>
        /// Create an group-dapc from the 2 data bytes.
        /// </summary>
        byte GetDaliAdressTypeGroup(byte dataByte)
        {
            return (byte)(dataByte << 1 | 0x80);
        }

        /// <summary>
        /// Create an short-dapc command from the 2 data bytes.
        /// </summary>
        byte GetDaliAdressTypeShort(byte dataByte)
        {
            // Differs from the short command form only in bit 0, which stays clear: address 4
            // gives 0x08.
            return (byte)(dataByte << 1);
        }
        
        /// <summary>
        /// Sends the CTRL/QUERY-command to get the content of the virtual group. Use this before renaming nodes after replacing them to be abel to rebuild the virtual groups based on the new node-addresses
        /// </summary>
        public QueryResult GetGroupMember(PortConnector connector, byte groupIndex)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;

            ProtocolId pid = ProtocolId.MacroGear;
            byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
            MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
            // Macro byte 0x1C with the group index as given. The reply must start with
            // MacroCode.GetGroupMember.
            myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x1C, groupIndex});

            //waiting..
            this._isWaitForResponse = true;
            if (!this._mailbox.SendData(myConfirmMessage))
            {
                return null;
            }
            QueryResult mbxAnswer = WaitForResponse(pid, sequenceID, MacroCode.GetGroupMember);
            this._isWaitForResponse = false;
            return mbxAnswer;
        }

        /// <summary>
        /// gets the macro id from control.
        /// </summary>
        private ProtocolId GetMacroIdFromControl(KindOfControl c)
        {
            // Macro protocol id per kind. ControlGear and unknown kinds use MacroGear.
            ProtocolId id = ProtocolId.MacroGear;
            switch (c)
            {
                case KindOfControl.ControlDevice:
                    return ProtocolId.MacroDevice;
                case KindOfControl.ControlOsram:
                    return ProtocolId.MacroOsram;
                case KindOfControl.ControlTridonic:
                    return ProtocolId.MacroTridonic;
                default:
                    return id;
            }
        }

        /// <summary>
        /// Requests the operating time of the node.
        /// </summary>
        /// <param name="shortAddress">The node addr.</param>
        public QueryResult GetOperatingTime(PortConnector connector, byte shortAddress)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;

            MbxMessage myConfirmMessage = new MbxMessage((uint)ProtocolId.MacroGear);
            byte sequenceID = this.GetNextEncryptedSequenceCounter(ProtocolId.MacroGear, connector);
            // Macro byte 0x11 with the plain short address. The reply must start with
            // MacroCode.GetOperationTimeGear within 1000 ms.
            myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x11, shortAddress });
            // waiting..
            this._isWaitForResponse = true;
            if (!this._mailbox.SendData(myConfirmMessage))
            {
                return null;
            }
            QueryResult result = this.WaitForResponse(ProtocolId.MacroGear, sequenceID, MacroCode.GetOperationTimeGear);
            this._isWaitForResponse = false;
            return result;
        }

        /// <summary>
        /// gets the query id from control.
        /// </summary>
        ProtocolId GetQueryIdFromControl(KindOfControl c)
        {
            // ControlGear would map to QueryCommandDevice here, but QueryCommand picks CommandGear
            // for gear itself before calling this.
            ProtocolId id = ProtocolId.QueryCommandDevice;
            switch (c)
            {
                case KindOfControl.ControlOsram:
                    return ProtocolId.QueryCommandOsram;
                case KindOfControl.ControlTridonic:
                    return ProtocolId.QueryCommandTridonic;
                default:
                    return id;
            }
        }

        ProtocolId GetProtocolUploadIdFromControl(KindOfControl c)
        {
            // ControlGear and unknown kinds use RequestModuleDataBaseGear.
            ProtocolId id = ProtocolId.RequestModuleDataBaseGear;
            switch (c)
            {
                case KindOfControl.ControlDevice:
                    return ProtocolId.RequestModuleDataBaseDevice;
                case KindOfControl.ControlOsram:
                    return ProtocolId.RequestModuleDataBaseOsram;
                case KindOfControl.ControlTridonic:
                    return ProtocolId.RequestModuleDataBaseTridonic;
                default:
                    return id;
            }
        }

        /// <summary>
        /// Requests the serial number of the node.
        /// </summary>
        public QueryResult GetSerialNumber(PortConnector connector, KindOfControl kod, byte address, bool fromDataBase)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;

            ProtocolId pid = this.GetMacroIdFromControl(kod);
            byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
            MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
            // Macro byte 0x05 with the address as given, then 0x01 when the value should come from
            // the database or 0x00 otherwise.
            myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x05, address, (fromDataBase == true ? (byte) 0x01 : (byte)0x00) });
            //waiting..
            this._isWaitForResponse = true;
            if (!this._mailbox.SendData(myConfirmMessage))
            {
                return null;
            }
            QueryResult mbxAnswer = WaitForResponse(pid, sequenceID, MacroCode.GetSerialNumber);
            this._isWaitForResponse = false;
            return mbxAnswer;
        }

        /// <summary>
        /// Sends the Group-Assignment-Command for the given node.
        /// </summary>
        /// <param name="group">The group number - valid between 0 to 15</param>
        /// <param name="add">true for add the node, false for remove.</param>
        /// <returns>true on success.</returns>
        public bool GroupAssignementStandard(PortConnector connector, KindOfControl kod, byte address, AddressType adrt, byte group, bool add)
        {
            // True when the assignment was sent; no reply is awaited.
            return this.GroupAssignementStandard(connector, kod, address, adrt, group, add, false) != null;
        }

        /// <summary>
        /// Sendet das Group-Assignment Kommando an das Gerät.
        /// </summary>
        /// <param name="group">Die Nummer der Gruppe welche angezeigt oder zurückgegeben werden soll. Werte sind zwischen 0 und 15.</param>
        /// <param name="add">true wenn sie hinzugefügt werden soll, false wenn sie gelöscht werden soll.</param>
        /// <param name="waitForResponse">true wenn auf Antwort gewartet werden soll.</param>
        /// <returns>QueryResult.</returns>
        public QueryResult GroupAssignementStandard(PortConnector connector, KindOfControl kod, byte address, AddressType adrt, byte group, bool add, bool waitForResponse)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;
            // Configuration protocol id for the kind, which is CommandGear for ControlGear.
            ProtocolId pid = this.GetProtocolIdFromControl(kod);
            byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
            MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
            // The group number is ORed into the GearCommand value for add or remove, so it must
            // stay within the documented 0 to 15. The address byte uses the requested form.
            int iGroupCmdVal = (add == true ? (int)GearCommand.AddToGroup : (int)GearCommand.RemoveFromGroup);
            myConfirmMessage.Enqueue(new byte[] { 
                                                sequenceID, 
                                                0x00, 
                                                GetDaliAdressType(adrt, address), 
                                                (byte) (iGroupCmdVal | group) 
            });

            //waiting..
            this._isWaitForResponse = waitForResponse;
            if (!this._mailbox.SendData(myConfirmMessage))
            {
                return null;
            }
            QueryResult mbxAnswer;
            if (waitForResponse)
            {
                // Waits for any reply with this protocol and sequence id, without checking a macro
                // code.
                mbxAnswer = WaitForResponse(pid, sequenceID);
            }
            else
            {
                mbxAnswer = new QueryResult();
            }
            this._isWaitForResponse = false;
            return mbxAnswer;
        }

        /// <summary>
        /// Erstellt die Liste der nächsten Sequenz-Zähler.
        /// </summary>
        private void CreateSequenceCounterList()
        {
            // Builds one counter starting at 0 and one empty 128-slot connector array for every
            // ProtocolId value. The 128 slots match the 0 to 127 range of sequence ids.
            this._maximalSequenceCounter = new Dictionary<ProtocolId, byte>();
            this._portConnectorBySeqid = new Dictionary<ProtocolId, PortConnector[]>();
            foreach (ProtocolId val in Enum.GetValues(typeof(ProtocolId)))
            {
                this._maximalSequenceCounter.Add(val, 0x00);
                this._portConnectorBySeqid.Add(val, new PortConnector[128]);
            }
        }

        public int InkrementLifeSign()
        {
            if (this._mailbox != null && this._mailbox.IsMailboxRunning)
            {
                byte[] outData = new byte[2];
                // Reads the two bytes at ProcessDataOutputByteOffset; the second one is the
                // life-sign counter.
                ReadOutputBytes(_mailbox.ProcessDataOutputByteOffset, ref outData);
                // The byte cast wraps 255 to 0.
                outData[1] = (byte)(outData[1] + 1);
                // Writes both bytes back at the same offset, since useMailbox false adds no
                // mailbox offset. The method returns -1 on a failed write or while the mailbox is
                // down, otherwise the new counter value from 0 to 255.
                if (!WriteOutputBytes(outData, false))
                {
                    return -1;
                }
                return outData[1];
            }
            return -1;
        }

        /// <summary>
        /// Returns and removes the port connector from the queue
        /// </summary>
        /// <returns></returns>
        public PortConnector GetConnectorForSequenceId(ProtocolId pid, byte id)
        {
            // Reads and clears the slot, so each connector can be fetched once per request and a
            // second call for the same id returns null. Ids above 127 lie outside the 128-slot
            // array and throw.
            if (this._portConnectorBySeqid != null && this._portConnectorBySeqid.ContainsKey(pid))
            {
                PortConnector conn = this._portConnectorBySeqid[pid][id];
                this._portConnectorBySeqid[pid][id] = null;
                return conn;
            }
            return null;
        }

        /// <summary>
        /// Returns 0 without recording the connector when the counter dictionary is missing or has
        /// no entry for pid.
        /// </summary>
        private byte GetNextEncryptedSequenceCounter(ProtocolId pid, PortConnector conn)
        {
            if (this._maximalSequenceCounter == null)
            {
                return 0;
            }
            byte maximalSequenceId;
            if (!this._maximalSequenceCounter.TryGetValue(pid, out maximalSequenceId))
            {
                return 0;
            }
            // Increment and wrap: after 127 the next id is 0, so ids per protocol run 1, 2, ...,
            // 127, 0, 1 and so on.
            maximalSequenceId++;
            if (maximalSequenceId > 127)
            {
                maximalSequenceId = 0;
            }
            this._maximalSequenceCounter[pid] = maximalSequenceId;
            // The connector is stored under the new id, replacing whatever an unanswered request
            // 128 ids earlier left there.
            this._portConnectorBySeqid[pid][maximalSequenceId] = conn;
            return this._maximalSequenceCounter[pid];
        }

        /// <summary>
        /// Sends a device configuration macro.
        /// </summary>
        private bool SendConfigurationCommand(PortConnector connector, KindOfControl kod, byte dtr1Value, byte dtrValue, byte param0, byte param1, byte cmd)
        {
            // True when the macro was sent; no reply is awaited.
            return this.SendConfigurationCommand(connector, kod, dtr1Value, dtrValue, param0, param1, cmd, false) != null;
        }

        /// <summary>
        /// Sends a device configuration macro.
        /// </summary>
        private QueryResult SendConfigurationCommand(PortConnector connector, KindOfControl kod, byte dtr1Value, byte dtrValue, byte param0, byte param1, byte cmd, bool waitForResponse)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;

            ProtocolId pid = this.GetMacroIdFromControl(kod);
            byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
            MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
            // Payload: sequence id, zero, macro byte 0x19, then DTR1, DTR, param0, param1 and cmd
            // exactly as passed. Callers encode addresses themselves.
            myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x19, dtr1Value, dtrValue, param0, param1, cmd });

            //waiting..
            this._isWaitForResponse = waitForResponse;
            if (!this._mailbox.SendData(myConfirmMessage))
            {
                return null;
            }
            QueryResult mbxAnswer;
            if (waitForResponse)
            {
                // Matches only a reply starting with MacroCode.DeviceConfig.
                mbxAnswer = WaitForResponse(pid, sequenceID, MacroCode.DeviceConfig);
            }
            else
            {
                mbxAnswer = new QueryResult();
            }
            this._isWaitForResponse = false;
            return mbxAnswer;
        }

        /// <summary>
        /// Handles the events of the mailbox.
        /// </summary>
        private void MailboxEventOccured(object sender, MailboxEventArgs e)
        {
            // Runs on the mailbox's event thread. The StringBuilder collects trace text and is
            // written out through Dbg only when Trace is on.
            StringBuilder sb = new StringBuilder();
            switch (e.MailboxEvent.EventType)
            {
                case MbxEnumerations.enmMBXEventID.MESSAGE:
                    // Info 1 marks a received message; every other MESSAGE event is handled
                    // further down as a sent one.
                    if (e.MailboxEvent.Info == 1)
                    {
                        if (this.OnMailBoxMessageRcvd != null)
                        {
                            this.OnMailBoxMessageRcvd(this, new MbxRcvMessage(e.MailboxEvent));
                        }
                        sb.AppendLine(LorralorString.OblerioDaliConnector_MailboxEventOccured_Message_received);
                        this.OnMessageOccur(sb, e.MailboxEvent);
                        this.Dbg(sb.ToString());
                        // Replies are kept only while a request is waiting; otherwise they are
                        // dropped here and cannot be matched later.
                        if (this._isWaitForResponse)
                        {
                            lock (this._responseList)
                            {
                                this._responseList.Add(new QueryResult(e.MailboxEvent));
                            }
                        }
                        return;
                    }
                    if (this.OnMailBoxMessageSend != null)
                    {
                        this.OnMailBoxMessageSend(this, new MbxSndMessage(e.MailboxEvent));
                    }
                    sb.AppendLine(LorralorString.OblerioDaliConnector_MailboxEventOccured_Message_sent);
                    this.OnMessageOccur(sb, e.MailboxEvent);
                    this.Dbg(sb.ToString());
                    return;
                case MbxEnumerations.enmMBXEventID.ERROR:
                    // wasConnected is false only when the previous state was the synchronisation
                    // timeout. A second ERROR in a row still reports true, because the state is
                    // then MBX_ERROR.
                    bool wasConnected = this._mState != MbxEnumerations.enmMBXState.MBX_ERR_SYNCHRONIZE_TIMEOUT;
                    this._mState = MbxEnumerations.enmMBXState.MBX_ERROR;
                    this.Dbg(LorralorString.OblerioDaliConnector_MailboxEventOccured_Error);
                    // The error message to the schema is sent only if the connection was up. The
                    // event below goes out in both cases and leads through MailBoxErrorOccured to
                    // Reconnect.
                    if (wasConnected)
                    {
                        MsgMfc.SendErrorMessage(this._mailbox.Klemme.Schema, LorralorString.OblerioDaliConnector_OblerioDaliConnector_Dali, LorralorString.OblerioDaliConnector_MailboxEventOccured_Error_message, false);
                    }
                    if (this.OnMailBoxError != null)
                    {
                        this.OnMailBoxError(this, new BoolEventArgs(wasConnected));
                    }
                    return;
                case MbxEnumerations.enmMBXEventID.STATE:
                    // The raw Info value is stored as the new state before handlers run, so
                    // MailBoxSynchronizeOccured and IsTunnelEstablished already see it.
                    this._mState = (MbxEnumerations.enmMBXState)e.MailboxEvent.Info;
                    if (this.OnMailBoxSynchronize != null)
                    {
                        this.OnMailBoxSynchronize(this, new MbxSync(e.MailboxEvent.Info));
                    }
                    switch (e.MailboxEvent.Info)
                    {
                        // Info 0 also sends an error message to the schema; the other known values
                        // only log.
                        case 0:
                            MsgMfc.SendErrorMessage(this._mailbox.Klemme.Schema, LorralorString.OblerioDaliConnector_OblerioDaliConnector_Dali, LorralorString.OblerioDaliConnector_MailboxEventOccured_State0_message, false);
                            LogMfc.Debug(LorralorString.OblerioDaliConnector_MailboxEventOccured_State0);
                            return;
                        case 1:
                            LogMfc.Debug(LorralorString.OblerioDaliConnector_MailboxEventOccured_State1);
                            return;
                        case 2:
                            LogMfc.Debug(LorralorString.OblerioDaliConnector_MailboxEventOccured_State2);
                            return;
                        // Info 3 releases the waiting InnerStartMailBox through OnMailBoxOnline.
                        case 3:
                            LogMfc.Debug(LorralorString.OblerioDaliConnector_MailboxEventOccured_State3);
                            this.RaiseMailBoxOnline();
                            return;
                        case 4:
                            LogMfc.Debug(LorralorString.OblerioDaliConnector_MailboxEventOccured_State4);
                            return;
                        default:
                            return;
                    }
                // Fragment events are ignored.
                case MbxEnumerations.enmMBXEventID.FRAGMENT:
                    return;
            }
            // Only event types not handled above reach this dump.
            sb.AppendLine(LorralorString.OblerioDaliConnector_MailboxEventOccured_Unknown_event);
            this.OnMessageOccur(sb, e.MailboxEvent);
            this.Dbg(sb.ToString());
        }

        /// <summary>
        /// Raises the online event of the mailbox.
        /// </summary>
        private void RaiseMailBoxOnline()
        {
            // OnMailBoxOnline has a subscriber only while InnerStartMailBox waits, so outside that
            // window this does nothing.
            if (this.OnMailBoxOnline != null)
            {
                this.OnMailBoxOnline(this, System.EventArgs.Empty);
            }
        }

        public bool OpenConnection()
        {
            return true;
        }

        /// <summary>
        /// Requests the address status.
        /// </summary>
        public QueryResult QueryAddressStatus(PortConnector connector, KindOfControl kod)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;

            ProtocolId pid = this.GetMacroIdFromControl(kod);
            byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
            MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
            // Macro byte 0x0C with no arguments. The reply must start with MacroCode.GetStatus.
            myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x0C });
            //waiting..
            this._isWaitForResponse = true;
            if (!this._mailbox.SendData(myConfirmMessage))
            {
                return null;
            }
            QueryResult mbxAnswer = WaitForResponse(pid, sequenceID, MacroCode.GetStatus);
            this._isWaitForResponse = false;
            return mbxAnswer;
        }

        /// <summary>
        /// Requests the state of the bus.
        /// </summary>
        public bool QueryBusState(PortConnector connector)
        {
            if (this._mailbox != null && this._mailbox.IsMailboxRunning)
            {
                MbxMessage myConfirmMessage = new MbxMessage((uint)ProtocolId.StateBus);
                byte sequenceID = this.GetNextEncryptedSequenceCounter(ProtocolId.StateBus, connector);
                // Bus-state request: sequence id, zero and 0x01. It is fire and forget.
                myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x01 });
                return this._mailbox.SendData(myConfirmMessage);
            }
            return false;
        }

        /// <summary>
        /// Requests the state of the bus.
        /// </summary>
        public QueryResult QueryBusState(PortConnector connector, bool waitForResponse)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;

            QueryResult mbxAnswer;
            MbxMessage myConfirmMessage = new MbxMessage((uint)ProtocolId.StateBus);
            byte sequenceID = this.GetNextEncryptedSequenceCounter(ProtocolId.StateBus, connector);
            myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x01 });
            //waiting..
            this._isWaitForResponse = waitForResponse;
            if (!this._mailbox.SendData(myConfirmMessage))
            {
                return null;
            }
            if (waitForResponse)
            {
                // Matched by protocol and sequence id only.
                mbxAnswer = WaitForResponse(ProtocolId.StateBus, sequenceID);
            }
            else
            {
                mbxAnswer = new QueryResult();
            }
            this._isWaitForResponse = false;
            return mbxAnswer;
        }

        /// <summary>
        /// Sends a query to the given node.
        /// </summary>
        public QueryResult QueryCommand(PortConnector connector, KindOfControl kod, byte address, byte deviceType, byte[] cmd, int retries)
        {
            // Retries at frame errors by default.
            return this.QueryCommand(connector, kod, address, deviceType, cmd, retries, true);
        }

        /// <summary>
        /// Sends a query to the given node.
        /// </summary>
        public QueryResult QueryCommand(PortConnector connector, KindOfControl kod, byte address, byte deviceType, byte[] cmd, int retries, bool retryAtFrameError)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;

            // Gear queries use CommandGear directly; other kinds use their query protocol id.
            ProtocolId pid = ProtocolId.CommandGear;
            if (kod != KindOfControl.ControlGear)
            {
                pid = this.GetQueryIdFromControl(kod);
            }
            QueryResult result = null;
            do
            {
                // A fresh id per attempt, as in DoubleQuery.
                byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
                MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
                myConfirmMessage.Enqueue(new byte[] { sequenceID, deviceType });
                if (kod == KindOfControl.ControlTridonic)
                {
                    // The pair kind needs two command bytes. With fewer, the method returns null
                    // from inside the loop after a sequence id has already been drawn.
                    if (cmd.Length < 2)
                    {
                        return null;
                    }
                    // Pair layout: sequence id, deviceType, cmd[0], encoded address, cmd[1]. Any
                    // further command bytes are ignored.
                    myConfirmMessage.Enqueue(cmd[0]);
                    myConfirmMessage.Enqueue(GetDaliAdressType(AddressType.ShortAddressCmd, address));
                    myConfirmMessage.Enqueue(cmd[1]);
                }
                else
                {
                    // Other kinds send sequence id, deviceType, encoded address, then every
                    // command byte. Address 3 with command 0x90 gives seq, deviceType, 0x07, 0x90.
                    myConfirmMessage.Enqueue(GetDaliAdressType(AddressType.ShortAddressCmd, address));
                    foreach (byte c in cmd)
                    {
                        myConfirmMessage.Enqueue(c);
                    }
                }
                // waiting..
                this._isWaitForResponse = true;
                if (this._mailbox == null)
                {
                    return null;
                }
                // The send result is not checked; a lost message shows up as a timeout and is
                // retried.
                this._mailbox.SendData(myConfirmMessage);
                result = this.WaitForResponse(pid, sequenceID);
                this._isWaitForResponse = false;
                if (result != null)
                {
                    // Same retry rules as DoubleQuery: null and code 5 loop, code 4 loops only
                    // with retryAtFrameError, and anything else returns.
                    if (!retryAtFrameError)
                    {
                        if (result.ResultCode != 5)
                            return result;
                    }
                    else if (result.ResultCode != 4 && result.ResultCode != 5)
                    {
                        return result;
                    }
                }
                retries--;
                Thread.Sleep(1);
            } while (retries > -1);
            return result;
        }

        /// <summary>
        /// Requests the configuration id of the node.
        /// </summary>
        public QueryResult QueryConfigurationId(PortConnector connector, byte address, int retries, bool retryAtFrameError)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;

            // Uses one fixed macro protocol id, whatever the node.
            ProtocolId pid = ProtocolId.MacroOsram;
            QueryResult result = null;
            do
            {
                byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
                MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
                // Same 0x1B layout as DoubleQuery, with four fixed parameter bytes.
                myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x1B, GetDaliAdressType(AddressType.ShortAddressCmd, address), 0xC6, 0x01, 0xC0, 0x98 });
                // waiting..
                this._isWaitForResponse = true;
                this._mailbox.SendData(myConfirmMessage);
                result = this.WaitForResponse(pid, sequenceID);
                this._isWaitForResponse = false;
                if (result != null)
                {
                    if (!retryAtFrameError)
                    {
                        if (result.ResultCode != 5)
                            return result;
                    }
                    else if (result.ResultCode != 4 && result.ResultCode != 5)
                    {
                        return result;
                    }
                }
                retries--;
                Thread.Sleep(1);
            } while (retries > -1);
            return result;
        }

        /// <summary>
        /// Requests the extended version of a device type 0 node.
        /// </summary>
        public QueryResult QueryExtendedVersionForDt0(PortConnector connector, byte address)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;

            ProtocolId pid = ProtocolId.CommandGear;
            byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
            MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
            // A preliminary gear message (0xC1, 0x00 after sequence id and zero) is sent without
            // waiting. The query that follows goes out only if this send succeeded.
            myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0xC1, 0x00 });
            if (!this._mailbox.SendData(myConfirmMessage))
            {
                return null;
            }
            // Single attempt (retries 0) with command 0xFF to the address on CommandGear.
            return this.QueryCommand(connector, KindOfControl.ControlGear, address, 0, new byte[] { 0xFF }, 0);
        }

        /// <summary>
        /// Requests the data base of the module.
        /// </summary>
        public QueryResult QueryModuleDataBase(PortConnector connector, KindOfControl kod, byte address, GearCommand cmd)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;

            // Upload protocol id per kind. The payload is sequence id, zero, encoded address and
            // the GearCommand byte, and the reply is matched by ids only.
            ProtocolId pid = this.GetProtocolUploadIdFromControl(kod);
            byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
            MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
            myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, GetDaliAdressType(AddressType.ShortAddressCmd, address), (byte)cmd });
            //waiting..
            this._isWaitForResponse = true;
            if (!this._mailbox.SendData(myConfirmMessage))
            {
                return null;
            }
            QueryResult mbxAnswer = WaitForResponse(pid, sequenceID);
            this._isWaitForResponse = false;
            return mbxAnswer;
        }

        /// <summary>
        /// Reads a parameter of the given channel.
        /// </summary>
        public QueryResult QueryParameterByChannel(PortConnector connector, byte deviceType, byte addressDevice, byte channel, byte addressParameter)
        {
            // Three-step read: select the channel with 0x50, then the parameter address with 0x51,
            // each awaited. A missing reply at either step returns null before the query is sent.
            if (this.SendConfigurationCommand(connector, KindOfControl.ControlTridonic, 0, channel, deviceType, GetDaliAdressType(AddressType.ShortAddressCmd, addressDevice), 0x50, true) == null)
            {
                return null;
            }
            if (this.SendConfigurationCommand(connector, KindOfControl.ControlTridonic, 0, addressParameter, deviceType, GetDaliAdressType(AddressType.ShortAddressCmd, addressDevice), 0x51, true) == null)
            {
                return null;
            }
            // The final query's pair is deviceType then 0x43, with the address inserted between
            // them by QueryCommand. It is a single attempt.
            return this.QueryCommand(connector, KindOfControl.ControlTridonic, addressDevice, deviceType, new byte[] { deviceType, 0x43 }, 0);
        }

        /// <summary>
        /// Requests the virtual groups of the node.
        /// </summary>
        public QueryResult QueryVirtualGroup(PortConnector connector, byte shortAddress)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;

            MbxMessage myConfirmMessage = new MbxMessage((uint)ProtocolId.MacroGear);
            byte sequenceID = this.GetNextEncryptedSequenceCounter(ProtocolId.MacroGear, connector);
            myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x15, shortAddress });
            // waiting..
            this._isWaitForResponse = true;
            if (!this._mailbox.SendData(myConfirmMessage))
            {
                return null;
            }
            QueryResult result = this.WaitForResponse(ProtocolId.MacroGear, sequenceID, MacroCode.QueryVirtualGroupGear);
            this._isWaitForResponse = false;
            return result;
        }

        public byte[] ReadCompleteInputBytes()
        {
            return null;
        }

        /// <summary>
        /// Liest die Eingabedaten.
        /// </summary>
        public bool ReadInputBytes(ref byte[] bytes, bool useMailbox)
        {
            int iCompensate = 0;
            bool read = false;
            var inputOffset = this._mailbox.ProcessDataInputByteOffset;
            long mailboxOffset;
            if (!useMailbox)
            {
                mailboxOffset = 0;
            }
            else
            {
                mailboxOffset = _mailbox.MailboxByteOffset;
            }
            long lInDataByteOffset = (long)inputOffset + mailboxOffset;
            int additionalWord = 1;
            if (bytes.Length != 1 && bytes.Length % 2 == 0 && lInDataByteOffset % 2 == 0)
            {
                additionalWord = 0;
            }
            ushort[] uiInInfo = new ushort[bytes.Length / 2 + additionalWord];
            byte[] bNewInfo = new byte[bytes.Length + 2];
            if (lInDataByteOffset % 2 != 0)
            {
                iCompensate = 1;
            }
            System.Threading.Thread.Sleep(10);
            int index = 0;
            foreach (ushort word in uiInInfo)
            {
                bNewInfo[index] = (byte)word;
                index++;
                bNewInfo[index] = (byte)(word >> 8);
                index++;
            }
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = bNewInfo[i + iCompensate];
            }
            return read;
        }

        /// <summary>
        /// Sends the command to read the memory bank of the node.
        /// </summary>
        public QueryResult ReadMemoryBank(PortConnector connector, KindOfControl kod, byte shortAddress, byte bankNumber, byte offset, byte count)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;
            ProtocolId pid = this.GetMacroIdFromControl(kod);
            byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
            MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
            // Macro byte 0x0D with the plain short address, bank, offset and count.
            myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x0D, shortAddress, bankNumber, offset, count });
            this._isWaitForResponse = true;
            if (!this._mailbox.SendData(myConfirmMessage))
            {
                return null;
            }
            // The timeout grows with the byte count: 1000 ms plus 100 ms per byte, so 16 bytes
            // allow 2600 ms.
            QueryResult mbxAnswer = WaitForResponse(pid, sequenceID, MacroCode.ReadMemoryBank, 1000 + count * 100);
            this._isWaitForResponse = false;
            return mbxAnswer;
        }

        /// <summary>
        /// Liest die Ausgabedaten.
        /// </summary>
        public bool ReadOutputBytes(uint byteOffset, ref byte[] bytes)
        {
            int iCompensate = 0;
            bool read = false;
            int additionalWord = 1;
            // The data is read as 16-bit words. An extra word is needed unless the length and the
            // start are both even; 3 bytes at an odd offset take 3/2 + 1 = 2 words.
            if (bytes.Length != 1 && bytes.Length % 2 == 0 && (byteOffset & 1) == 0)
            {
                additionalWord = 0;
            }
            ushort[] uiOutInfo = new ushort[bytes.Length / 2 + additionalWord];
            byte[] bNewInfo = new byte[bytes.Length + 2];
            // An odd start means the first wanted byte is the high byte of the first word, so
            // copying starts one byte in.
            if ((byteOffset & 1) != 0)
            {
                iCompensate = 1;
            }
            if (this._mailbox != null)
            {
                // The mailbox is given the byte offset minus 512. If the mailbox is null, the
                // words stay zero and false is returned.
                read = this._mailbox.ReadOutputBytes((ushort)(byteOffset - 512), ref uiOutInfo);
            }
            int index = 0;
            // Words are unpacked low byte first. Two bytes at offset 513 read words w0 and w1,
            // giving low0, high0, low1, high1, and the result is high0, low1.
            foreach (ushort word in uiOutInfo)
            {
                bNewInfo[index] = (byte)word;
                index++;
                bNewInfo[index] = (byte)(word >> 8);
                index++;
            }
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = bNewInfo[i + iCompensate];
            }
            return read;
        }

        public ushort[] ReadRegister(uint tableNo, uint startRegister, uint count)
        {
            return null;
        }

        /// <summary>
        /// Recalls the given color temperature.
        /// </summary>
        public void RecallByTcValue(PortConnector connector, byte adr, ushort mired)
        {
            // The colour temperature is stored through an unawaited extended configuration
            // message. Then Activate is sent with device type 8 to the short address.
            this.SetDTR0AndDTR1andStore(connector, adr, mired);
            this.SendDaliCommand(connector, adr, AddressType.ShortAddressCmd, 8, GearCommand.Activate);
        }

        /// <summary>
        /// Recalls the given XY coordinate.
        /// </summary>
        public void RecallByXyCoordinate(PortConnector connector, byte adr, UInt16 xCoordinate, UInt16 yCoordinate)
        {
            // Same pattern with two store messages, X then Y, before Activate.
            this.SetDTR0AndDTR1andStore(connector, adr, xCoordinate, yCoordinate);
            this.SendDaliCommand(connector, adr, AddressType.ShortAddressCmd, 8, GearCommand.Activate);
        }

        /// <summary>
        /// Replaces the short address of a node.
        /// </summary>
        public QueryResult ReplaceShortAddress(PortConnector connector, KindOfControl kod, byte oldAddress, byte newAddress, byte freeAddress, byte oldDeviceClass, byte newDeviceClass)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;

            ProtocolId pid = this.GetMacroIdFromControl(kod);
            byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
            MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
            // Macro byte 0x03 with the old and new address as given.
            myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x03, oldAddress, newAddress });
            // Kinds other than gear and device take three more bytes: a free address and the old
            // and new device classes.
            if (kod != KindOfControl.ControlGear && kod != KindOfControl.ControlDevice)
            {
                myConfirmMessage.Enqueue(new byte[] { freeAddress, oldDeviceClass, newDeviceClass });
            }
            //waiting..
            this._isWaitForResponse = true;
            if (!this._mailbox.SendData(myConfirmMessage))
            {
                return null;
            }
            QueryResult mbxAnswer = WaitForResponse(pid, sequenceID, MacroCode.ReplaceShortAddress);
            this._isWaitForResponse = false;
            return mbxAnswer;
        }

        public void ResetConnectionSettings(uint modulePosition, uint inOffset, uint outOffset)
        {
        }

        /// <summary>
        /// Restores the parameters to the RAM.
        /// </summary>
        public bool RestoreParamsToRam(PortConnector connector, KindOfControl kod)
        {
            if (this._mailbox != null && this._mailbox.IsMailboxRunning)
            {
                ProtocolId pid = this.GetMacroIdFromControl(kod);
                byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
                MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
                // Macro byte 0x10, fire and forget.
                myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x10 });
                return this._mailbox.SendData(myConfirmMessage);
            }
            return false;
        }

        /// <summary>
        /// Saves the parameters to the EEPROM.
        /// </summary>
        public QueryResult SaveParamsToEeprom(PortConnector connector, KindOfControl kod)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;

            ProtocolId pid = this.GetMacroIdFromControl(kod);
            byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
            MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
            // Macro byte 0x0F. The reply must start with MacroCode.SaveLine.
            myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x0F });
            //waiting..
            this._isWaitForResponse = true;
            if (!this._mailbox.SendData(myConfirmMessage))
            {
                return null;
            }
            QueryResult mbxAnswer = WaitForResponse(pid, sequenceID, MacroCode.SaveLine);
            this._isWaitForResponse = false;
            // A 600 ms pause follows whether or not a reply came, before the caller can send
            // anything else.
            System.Threading.Thread.Sleep(600);
            return mbxAnswer;
        }

        public List<uint> ScanForNodeSubBusId(out string couplerDescription)
        {
            couplerDescription = string.Empty;
            return null;
        }

        /// <summary>
        /// Sends the Scene-Assignment-Command for the given node.
        /// </summary>
        public bool SceneAssignement(PortConnector connector, byte address, AddressType adrt, byte scene, byte level, bool add)
        {
            return this.SceneAssignement(connector, address, adrt, scene, level, add, false) != null;
        }

        /// <summary>
        /// Sends the Scene-Assignment-Command for the given node.
        /// </summary>
        public QueryResult SceneAssignement(PortConnector connector, byte address, AddressType adrt, byte scene, byte level, bool add, bool waitForResponse)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;

            // Only adding needs the level, which is put in the DTR first; removing skips that
            // step.
            bool dtrSet = true;
            if (add)
            {
                dtrSet = this.SetNewDtr(connector, level);
            }
            MbxMessage myConfirmMessage = new MbxMessage((uint)ProtocolId.CommandGear);
            byte sequenceID = this.GetNextEncryptedSequenceCounter(ProtocolId.CommandGear, connector);
            // Scene command byte: 0x40 or 0x50 ORed with the scene, so scene 3 gives 0x43 to add
            // and 0x53 to remove. The scene belongs in the low four bits.
            int iSceneCmdVal = (add == true ? 0x40 : 0x50);
            myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, GetDaliAdressType(adrt, address), (byte)(iSceneCmdVal | scene) });

            //waiting..
            this._isWaitForResponse = waitForResponse;
            // & evaluates both sides, so the scene command is sent even if the DTR send failed.
            // Either failure returns null.
            if (!(dtrSet & this._mailbox.SendData(myConfirmMessage)))
            {
                return null;
            }
            QueryResult mbxAnswer;
            if (waitForResponse)
            {
                mbxAnswer = WaitForResponse(ProtocolId.CommandGear, sequenceID);
            }
            else
            {
                mbxAnswer = new QueryResult();
            }
            this._isWaitForResponse = false;
            return mbxAnswer;
        }

        /// <summary>
        /// Sets the new DTR value.
        /// </summary>
        private bool SetNewDtr(PortConnector connector, byte dtrValue)
        {
            if (this._mailbox != null && this._mailbox.IsMailboxRunning)
            {
                byte sequenceID = this.GetNextEncryptedSequenceCounter(ProtocolId.CommandGear, connector);
                MbxMessage myConfirmMessage = new MbxMessage((uint)ProtocolId.CommandGear);
                // DTR message on CommandGear: sequence id, zero, 0xA3 and the value. Only the send
                // is reported.
                myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0xA3, dtrValue });
                return this._mailbox.SendData(myConfirmMessage);
            }
            return false;
        }

        /// <summary>
        /// Toggles all nodes by using the broadcast adress.
        /// </summary>
        /// <param name="on">true or false.</param>
        /// <returns>true on success.</returns>
        public bool SendBroadcastOnOff(PortConnector connector, bool on)
        {
            if (this._mailbox != null && this._mailbox.IsMailboxRunning)
            {
                MbxMessage myConfirmMessage = new MbxMessage((uint)ProtocolId.CommandGear);
                byte sequenceID = this.GetNextEncryptedSequenceCounter(ProtocolId.CommandGear, connector);
                // Broadcast byte 0xFF with command 0x05 for on and 0x00 for off.
                myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0xFF, on ? (byte)0x05 : (byte)0x00 });
                return this._mailbox.SendData(myConfirmMessage);
            }
            // When the mailbox is not running, the request goes into byte 23 of a 24-byte output
            // image instead: 0x01 for on, 0x02 for off, and the other 23 bytes zero.
            byte[] outData = new byte[24];
            outData[23] = on ? (byte)0x01 : (byte)0x02;
            return this.WriteOutputBytes(outData, false);
        }

        /// <summary>
        /// Sends the given configuration cmd.
        /// </summary>
        /// <param name="dataByte">The data byte.</param>
        /// <param name="cmd">The command.</param>
        /// <returns>true on success.</returns>
        public bool SendConfigurationCommand(PortConnector connector, KindOfControl kod, byte address, AddressType adrt, byte dataByte, byte cmd)
        {
            // True when the command was sent; no reply is awaited.
            return this.SendConfigurationCommand(connector, kod, address, adrt, dataByte, cmd, false) != null;
        }

        /// <summary>
        /// Sends the given configuration cmd.
        /// </summary>
        /// <param name="dataByte">The data byte.</param>
        /// <param name="cmd">The command.</param>
        /// <param name="waitForResponse">true if wait for response.</param>
        /// <returns>QueryResult.</returns>
        public QueryResult SendConfigurationCommand(PortConnector connector, KindOfControl kod, byte address, AddressType adrt, byte dataByte, byte cmd, bool waitForResponse)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;

            // Only two bus kinds are accepted. ControlGear and ControlDevice return null, or false
            // from the wrapper, without sending.
            if (kod == KindOfControl.ControlTridonic || kod == KindOfControl.ControlOsram)
            {
                ProtocolId pid = this.GetProtocolIdFromControl(kod);
                byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
                MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
                myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00 });
                // The kind that takes the data byte first sends data, address, command; the other
                // sends address, data, command. Broadcast with data 192 and command 39 gives 192,
                // 0xFF, 39 or 0xFF, 192, 39 after sequence id and zero.
                if (kod == KindOfControl.ControlTridonic)
                {
                    myConfirmMessage.Enqueue(dataByte);
                    myConfirmMessage.Enqueue(GetDaliAdressType(adrt, address));
                    myConfirmMessage.Enqueue(cmd);
                }
                else
                {
                    myConfirmMessage.Enqueue(new byte[] { GetDaliAdressType(adrt, address), dataByte, cmd });
                }

                //waiting..
                this._isWaitForResponse = waitForResponse;
                if (!this._mailbox.SendData(myConfirmMessage))
                {
                    return null;
                }
                QueryResult mbxAnswer;
                if (waitForResponse)
                {
                    // Matched by ids only.
                    mbxAnswer = WaitForResponse(pid, sequenceID);
                }
                else
                {
                    mbxAnswer = new QueryResult();
                }
                this._isWaitForResponse = false;
                return mbxAnswer;
            }
            return null;
        }

        /// <summary>
        /// Sends the DALI-command.
        /// </summary>
        /// <param name="address">The node adr.</param>
        /// <param name="adrt">The adrt.</param>
        /// <param name="cmd">The level.</param>
        /// <returns>true on success.</returns>
        public bool SendDaliCommand(PortConnector connector, byte address, AddressType adrt, byte deviceType, GearCommand cmd)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return false;

            //Control-Gear dienst nur für Commands mit Intensitäten (bzw. mit 16-er Adresse), man schickt es aber auch 
            //für alle anderen Befehle raus, da die 0-16-er Adr. funktioniert es deswegen hier immer. 
            if ((adrt == AddressType.GroupAddressCmd || adrt == AddressType.GroupAddressDapc) && address > 15)
                return this.VirtualGroupCommand(connector, address, cmd);

            // Groups 0 to 15 and all other address forms go out as a plain CommandGear message
            // with the given device type: sequence id, deviceType, address byte, command.
            ProtocolId pid = ProtocolId.CommandGear;
            byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
            MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
            byte[] byteArray = new byte[] { sequenceID, deviceType, GetDaliAdressType(adrt, address), (byte)cmd };
            myConfirmMessage.Enqueue(byteArray);

            return this._mailbox.SendData(myConfirmMessage);
        }

        /// <summary>
        /// Sends command to any kind of control.
        /// </summary>
        /// <param name="kod">The type of bus.</param>
        /// <param name="address">The node adr.</param>
        /// <param name="adrt">The adrt.</param>
        /// <param name="cmd">The command.</param>
        /// <returns>true on success.</returns>
        public bool SendDeviceCommand(PortConnector connector, KindOfControl kod, byte address, AddressType adrt, params byte[] cmd)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return false;
            // Control protocol id for the kind; ControlGear falls back to CommandGear.
            ProtocolId pid = this.GetProtocolIdFromControlQuery(kod);
            MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
            byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
            myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00 });
            if (kod == KindOfControl.ControlTridonic)
            {
                // The pair kind needs two command bytes. With fewer, false is returned after a
                // sequence id has already been drawn.
                if (cmd.Length < 2)
                {
                    return false;
                }
                myConfirmMessage.Enqueue(cmd[0]);
                myConfirmMessage.Enqueue(GetDaliAdressType(adrt, address));
                myConfirmMessage.Enqueue(cmd[1]);
            }
            else
            {
                // Other kinds send the address byte, then every command byte in order.
                myConfirmMessage.Enqueue(GetDaliAdressType(adrt, address));

                foreach (byte c in cmd)
                {
                    myConfirmMessage.Enqueue(c);
                }
            }

            return this._mailbox.SendData(myConfirmMessage);
        }

        /// <summary>
        /// Sends the special command to configure a Dali gear.
        /// </summary>
        public bool SendGearConfigCommand(PortConnector connector, byte deviceType, byte dtrValue, byte address, byte storeCmd)
        {
            return this.SendGearConfigCommand(connector, deviceType, dtrValue, address, storeCmd, false) != null;
        }

        /// <summary>
        /// Sends the special command to configure a Dali gear
        /// </summary>
        public QueryResult SendGearConfigCommand(PortConnector connector, byte deviceType, byte dtrValue, byte address, byte storeCmd, bool waitForResponse)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;

            // The DTR send result is ignored; the store command follows in any case.
            SetNewDtr(connector, dtrValue);
            ProtocolId pid = ProtocolId.CommandGear;
            byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
            MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
            // Store message: sequence id, deviceType, encoded short address, storeCmd.
            myConfirmMessage.Enqueue(new byte[] { sequenceID, deviceType, GetDaliAdressType(AddressType.ShortAddressCmd, address), storeCmd });

            // waiting..
            this._isWaitForResponse = waitForResponse;
            if (!this._mailbox.SendData(myConfirmMessage))
            {
                return null;
            }
            QueryResult result;
            if (waitForResponse)
            {
                result = this.WaitForResponse(pid, sequenceID);
            }
            else
            {
                result = new QueryResult();
            }
            this._isWaitForResponse = false;
            return result;
        }

        /// <summary>
        /// Sends command to reset the node to system-failure.
        /// </summary>
        public bool SendGearResetCommand(PortConnector connector, byte address, AddressType adrt)
        {
            if (this._mailbox != null && this._mailbox.IsMailboxRunning)
            {
                MbxMessage myConfirmMessage = new MbxMessage((uint)ProtocolId.CommandGear);
                byte sequenceID = this.GetNextEncryptedSequenceCounter(ProtocolId.CommandGear, connector);
                // Command byte 0x20 to the address in the requested form. It is fire and forget.
                myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, GetDaliAdressType(adrt, address), 0x20 });
                return this._mailbox.SendData(myConfirmMessage);

            }
            return false;
        }

        /// <summary>
        /// Sends the terminate command to disable special commands.
        /// </summary>
        public bool SendOsramTerminateCommand(PortConnector connector)
        {
            if (this._mailbox != null && this._mailbox.IsMailboxRunning)
            {
                ProtocolId pid = this.GetProtocolIdFromControlQuery(KindOfControl.ControlOsram);
                byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
                MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
                // Fixed payload 0xA1, 0xFF, 0x00 after sequence id and zero, on the control
                // protocol id.
                myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0xA1, 0xFF, 0x00 });
                return this._mailbox.SendData(myConfirmMessage);
            }
            return false;
        }

        /// <summary>
        /// Sends the special command to configure a Dali gear.
        /// </summary>
        public bool SendTripleGearConfigCommand(PortConnector connector, byte deviceType, byte address, byte[] dtrValue, byte[] storeCmd)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return false;

            bool result = true;
            // Both arrays must exist and have equal length. Two empty arrays return true with
            // nothing sent.
            if (dtrValue == null || storeCmd == null || dtrValue.Length != storeCmd.Length)
            {
                return false;
            }
            int count = 0;
            foreach (byte b in dtrValue)
            {
                // result is reassigned on each pass, so the returned value reflects only the last
                // DTR and store pair.
                result = SetNewDtr(connector, b);
                ProtocolId pid = ProtocolId.CommandGear;
                byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
                MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
                // Each store command goes out right after its own DTR value, pairing dtrValue[n]
                // with storeCmd[n].
                myConfirmMessage.Enqueue(new byte[] { sequenceID, deviceType, GetDaliAdressType(AddressType.ShortAddressCmd, address), storeCmd[count] });
                result &= this._mailbox.SendData(myConfirmMessage);
                count++;
            }

            return result;
        }

        /// <summary>
        /// Set gives node a new operation time.
        /// </summary>
        /// <param name="shortAddress">The node addr.</param>
        /// <param name="operatingTime">The time in seconds.</param>
        /// <returns></returns>
        public QueryResult SetOperatingTime(PortConnector connector, byte shortAddress, uint operatingTime)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;

            MbxMessage myConfirmMessage = new MbxMessage((uint)ProtocolId.MacroGear);
            byte sequenceID = this.GetNextEncryptedSequenceCounter(ProtocolId.MacroGear, connector);
            // The time is sent as three bytes, lowest first, and bits above 24 are dropped. 100000
            // seconds (0x0186A0) gives 0xA0, 0x86, 0x01.
            myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x1E, shortAddress, (byte)operatingTime, (byte)(operatingTime >> 8), (byte)(operatingTime >> 16) });
            // waiting..
            this._isWaitForResponse = true;
            if (!this._mailbox.SendData(myConfirmMessage))
            {
                return null;
            }
            QueryResult result = this.WaitForResponse(ProtocolId.MacroGear, sequenceID, MacroCode.SetOperatingTime);
            this._isWaitForResponse = false;
            return result;
        }
        /// <summary>
        /// Sends a command to store a color temperature value.
        /// </summary>
        /// <param name="adr">The node addr.</param>
        /// <param name="mired">The mired.</param>
        /// <returns></returns>
        private bool SetDTR0AndDTR1andStore(PortConnector connector, byte adr, ushort mired)
        {
            // Splits mired into low and high bytes. They land in the dtr and dtr1 parameters with
            // dtr2 0, so the wire order is 0x00, high, low. Mired 370 (0x0172) sends 0x00, 0x01,
            // 0x72 with command 0xE7 to device type 8. The message is not awaited and true is
            // returned regardless.
            var dtr1 = (byte)mired;
            var dtr2 = (byte)(mired >> 8);
            this.ExtGearConfiguration(connector, (byte)8, dtr1, dtr2, 0, adr, 0xE7, DtrMode.WithoutDtr2, false);
            return true;
        }

        /// <summary>
        /// Sends a command to store a XY value.
        /// </summary>
        /// <param name="adr">The node addr.</param>
        /// <param name="xCoordinate">The x coordinate.</param>
        /// <param name="yCoordinate">The y coordinate.</param>
        /// <returns></returns>
        private bool SetDTR0AndDTR1andStore(PortConnector connector, byte adr, UInt16 xCoordinate, UInt16 yCoordinate)
        {
            // X goes with command 0xE0 and Y with 0xE1, each split into low and high bytes like
            // the mired value. Both messages are unawaited, and true is returned regardless.
            var dtr1 = (byte)xCoordinate;
            var dtr2 = (byte)(xCoordinate >> 8);

            this.ExtGearConfiguration(connector, (byte)8, dtr1, dtr2, 0, adr, 0xE0, DtrMode.WithoutDtr2, false);


            dtr1 = (byte)yCoordinate;
            dtr2 = (byte)(yCoordinate >> 8);
            this.ExtGearConfiguration(connector, (byte)8, dtr1, dtr2, 0, adr, 0xE1, DtrMode.WithoutDtr2, false);
            return true;
        }

        /// <summary>
        /// Toggles the indirect mode of the node.
        /// </summary>
        public bool SingleEnableIndirectMode(PortConnector connector, KindOfControl kod, byte address, byte eDaliClass, bool enable)
        {
            bool result = false;
            if (kod == KindOfControl.ControlOsram)
            {
                // One kind uses the public configuration command to the short address with data
                // 192 and command 39 or 40, the same values BroadcastEnableIndirectMode
                // broadcasts.
                return this.SendConfigurationCommand(connector, KindOfControl.ControlOsram, address, AddressType.ShortAddressCmd, 192, enable ? (byte)39 : (byte)40);
            }
            if (kod == KindOfControl.ControlTridonic)
            {
                // The pair kind uses the 0x19 macro with DTR 0xFF or 0xEF, the class, the encoded
                // address and command 0xD0. Other kinds return false.
                result = this.SendConfigurationCommand(connector, KindOfControl.ControlTridonic, 0, enable ? (byte)0xFF : (byte)0xEF, eDaliClass, GetDaliAdressType(AddressType.ShortAddressCmd, address), 0xD0);
            }
            return result;
        }

        /// <summary>
        /// Toggles the silent mode of the node.
        /// </summary>
        public bool SingleSilent(PortConnector connector, KindOfControl kod, byte address, byte eDaliClass, bool shutUp)
        {
            bool result = false;
            if (kod == KindOfControl.ControlOsram)
            {
                // Data 192 with command 41 or 42 to the short address, as in BroadcastSilent.
                return this.SendConfigurationCommand(connector, KindOfControl.ControlOsram, address, AddressType.ShortAddressCmd, 192, shutUp ? (byte)41 : (byte)42);
            }
            if (kod == KindOfControl.ControlTridonic)
            {
                // The pair kind sends DTR 127 to silence or 0xFF to release, with command 0xD0.
                // Other kinds return false.
                result = this.SendConfigurationCommand(connector, KindOfControl.ControlTridonic, 0, shutUp ? (byte)127 : (byte)0xFF, eDaliClass, GetDaliAdressType(AddressType.ShortAddressCmd, address), 0xD0);
            }
            return result;
        }

         /// <summary>
        /// Starts the blinking of a single node.
        /// </summary>
        /// <param name="address">The node addr.</param>
        /// <returns></returns>
        public bool StartBlink(PortConnector connector, byte address)
        {
            // Blink time 0xFF.
            return this.SendBlink(connector, address, 0xFF);
        }

        /// <summary>
        /// Notifies the node to blink.
        /// </summary>
        /// <param name="adr">The node addr. 255 = broadcast</param>
        /// <param name="time">Time in seconds 0-255 </param>
        /// <returns></returns>
        private bool SendBlink(PortConnector connector, byte adr, byte time)
        {
            if (this._mailbox != null && this._mailbox.IsMailboxRunning)
            {
                MbxMessage myConfirmMessage = new MbxMessage((uint)ProtocolId.MacroGear);
                byte sequenceID = this.GetNextEncryptedSequenceCounter(ProtocolId.MacroGear, connector);
                // Macro byte 0x07 with the plain address and the time byte.
                myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x07, adr, time });
                return this._mailbox.SendData(myConfirmMessage);
            }
            return false;
        }

        /// <summary>
        /// Notifies the node to dim.
        /// </summary>
        /// <param name="address">The node addr. 255 = broadcast</param>
        /// <returns></returns>
        public bool StartDimming(PortConnector connector, byte address, bool checkMinMaxValue, bool offAtMinLevel, bool directionUp, DimmCondition condition)
        {
            if (this._mailbox != null && this._mailbox.IsMailboxRunning)
            {
                // Options as bit flags: 0x10 check min/max, 0x08 off at minimum, 0x04 direction
                // up, plus the condition value. All three flags with a condition value of 1 give
                // 0x1D.
                byte cmd = (byte)((checkMinMaxValue == true ? 0x10 : 0x00) + (offAtMinLevel == true ? 0x08 : 0x00) + (directionUp == true ? 0x04 : 0x00) + (byte)condition);
                MbxMessage myConfirmMessage = new MbxMessage((uint)ProtocolId.MacroGear);
                byte sequenceID = this.GetNextEncryptedSequenceCounter(ProtocolId.MacroGear, connector);
                // Macro byte 0x09, fire and forget.
                myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x09, address, cmd });
                return this._mailbox.SendData(myConfirmMessage);
            }
            return false;
        }

        /// <summary>
        /// Startet the mailbox.
        /// </summary>
        /// <returns>true on success</returns>
        public bool StartMailBox()
        {
            try
            {
                // Stopping first closes a running mailbox and drops its handler.
                this.StopMailBox();
                // Remove, then add, keeps exactly one subscription even when StopMailBox skipped
                // the removal because the mailbox was not running.
                this._mailbox.OnMailboxEvent -= this.MailboxEventOccured;
                this._mailbox.OnMailboxEvent += this.MailboxEventOccured;
                this._tunnelChecker.Enabled = true; // turn on of lifesign auto inkrementation..
                return this.InnerStartMailBox();
            }
            catch (global::Oblerio.MBusConnector.MBusTunnelProtocol.Exceptions.TimeoutException)
            {
                // Only the tunnel's timeout exception is caught; other exceptions reach the
                // caller. The life-sign timer stays enabled after a failed start.
                LogMfc.Debug(LorralorString.OblerioDaliConnector_StartMailBox_timeout_on_open_MBX____retry_);
            }

            return false;
        }

        private bool InnerStartMailBox()
        {
            // A fresh event for each start; MailBoxOnline sets it when state 3 arrives.
            this._threadWaitEvent = new ManualResetEventSlim();

            // Configure the rcv and send message queues.
            MbxConfig rcvMtMbxConfig = new MbxConfig(1, 4, 23);
            MbxConfig sndMbxConfig = new MbxConfig(1, 4, 23);

            // The handler is attached before InitMailbox, so a state-3 event raised during
            // initialisation is not missed.
            EventHandler<System.EventArgs> local = new EventHandler<System.EventArgs>(this.MailBoxOnline);
            this.OnMailBoxOnline += local;
            // A fixed 1000 ms pause precedes initialisation on each start.
            System.Threading.Thread.Sleep(1000);
            bool init = this._mailbox.InitMailbox(rcvMtMbxConfig, sndMbxConfig);
            if (init)
            {
                // Success needs both InitMailbox and the online signal within _commTimeout ms,
                // 15000 by default.
                init = this._threadWaitEvent.Wait(this._commTimeout);
            }
            // The handler is detached before the event is disposed and cleared, so a late state-3
            // event finds no subscriber instead of a disposed event.
            this.OnMailBoxOnline -= local;
            this._threadWaitEvent.Dispose();
            this._threadWaitEvent = null;
            return init;
        }

        /// <summary>
        /// Sends the identification-command for the given node. All other nodes will stop blinking or - if the modules supports it - will be dimmed to minimum except the node. The node will not stop its current state.
        /// </summary>
        /// <param name="address">The node addr.</param>
        /// <returns></returns>
        public bool StartOsramIdentification(PortConnector connector, byte address, AddressType adrt)
        {
            if (this._mailbox != null && this._mailbox.IsMailboxRunning)
            {
                ProtocolId pid = this.GetMacroIdFromControl(KindOfControl.ControlOsram);
                byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
                MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
                // Macro byte 0x04 with fixed bytes, then a device command 0xC0, 0x0C to the node.
                // & sends both even if the first fails. The matching stop method sends the same
                // macro with 0x00 where this one has 0x01.
                myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x04, 0xa3, 0xff, 0x01, 0xff, 0xc3, 0x01, 0x00 });
                return this._mailbox.SendData(myConfirmMessage) & this.SendDeviceCommand(connector, KindOfControl.ControlOsram, address, adrt, new byte[] { 0xc0, 0x0c });
            }
            return false;
        }

        /// <summary>
        /// Starts the automatic addressing-algorithm.
        /// </summary>
        public QueryResult StartPhysicalSelectionAddressing(PortConnector connector, KindOfControl kod, bool factorySettings, bool onlyNewDevices, bool localizeDevice, byte eDClass)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;

            ProtocolId pid = this.GetMacroIdFromControl(kod);
            MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
            byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
            // Saved so the stop method can reuse this id.
            this._physicalAddressingSequenceId = sequenceID;
            // The first two flags are inverted: factorySettings true sends 0x00 and onlyNewDevices
            // true sends 0x00, while localizeDevice true sends 0x01. Then come 0x00 and the class.
            myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x02, (byte)(factorySettings == true ? 0x00 : 0x01), (byte)(onlyNewDevices == true ? 0x00 : 0x01), (byte)(localizeDevice == true ? 0x01 : 0x00), 0x00, eDClass });
            // waiting..
            this._isWaitForResponse = true;
            if (!this._mailbox.SendData(myConfirmMessage))
            {
                return null;
            }
            // Only the start acknowledgement is awaited, within the default 1000 ms.
            QueryResult mbxAnswer = WaitForResponse(pid, sequenceID, MacroCode.AddressingByPhysicalSelection);
            this._isWaitForResponse = false;
            return mbxAnswer;
        }

        /// <summary>
        /// Starts the automatic addressing-algorithm.
        /// </summary>
        public QueryResult StartRandomAddressing(PortConnector connector, KindOfControl kod, bool factorySettings, bool onlyNewDevices, bool localizeDevice, byte eDClass)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;

            ProtocolId pid = this.GetMacroIdFromControl(kod);
            MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
            byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
            this._physicalAddressingSequenceId = sequenceID;
            // Same layout as physical selection, with macro byte 0x01 instead of 0x02.
            myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x01, (byte)(factorySettings == true ? 0x00 : 0x01), (byte)(onlyNewDevices == true ? 0x00 : 0x01), (byte)(localizeDevice == true ? 0x01 : 0x00), 0x00, eDClass });
            // waiting..
            this._isWaitForResponse = true;
            if (!this._mailbox.SendData(myConfirmMessage))
            {
                return null;
            }
            QueryResult mbxAnswer = WaitForResponse(pid, sequenceID, MacroCode.AddressingByRandom);
            this._isWaitForResponse = false;
            return mbxAnswer;
        }

        /// <summary>
        /// Stops the blinking of a single node.
        /// </summary>
        public QueryResult StopBlink(PortConnector connector, byte address)
        {
            if (this._mailbox != null && this._mailbox.IsMailboxRunning)
            {
                MbxMessage myConfirmMessage = new MbxMessage((uint)ProtocolId.MacroGear);
                byte sequenceID = this.GetNextEncryptedSequenceCounter(ProtocolId.MacroGear, connector);
                myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x08, address });
                // waiting..
                this._isWaitForResponse = true;
                if (!this._mailbox.SendData(myConfirmMessage))
                {
                    return null;
                }
                // Macro byte 0x08. The reply must start with MacroCode.StopBlinking, and the
                // method returns null while the mailbox is down.
                QueryResult result = this.WaitForResponse(ProtocolId.MacroGear, sequenceID, MacroCode.StopBlinking);
                this._isWaitForResponse = false;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Notifies the node to stop dimming.
        /// </summary>
        /// <param name="address">The node addr. 255 = broadcast</param>
        /// <returns></returns>
        public bool StopDimming(PortConnector connector, byte address)
        {
            if (this._mailbox != null && this._mailbox.IsMailboxRunning)
            {
                MbxMessage myConfirmMessage = new MbxMessage((uint)ProtocolId.MacroGear);
                byte sequenceID = this.GetNextEncryptedSequenceCounter(ProtocolId.MacroGear, connector);
                // Macro byte 0x0A, fire and forget.
                myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x0A, address });
                return this._mailbox.SendData(myConfirmMessage);
            }
            return false;
        }

        /// <summary>
        /// Stops the mailbox.
        /// </summary>
        public void StopMailBox()
        {
            // The life-sign timer stops even when the mailbox is already down.
            this._tunnelChecker.Enabled = false;
            if (this._mailbox != null && this._mailbox.IsMailboxRunning)
            {
                // Handler removal and close happen only for a running mailbox.
                this._mailbox.OnMailboxEvent -= this.MailboxEventOccured; 
                this._mailbox.CloseMailbox(false);
            }
        }

        /// <summary>
        /// Terminates the identification-command for the given node.
        /// </summary>
        /// <param name="address">The node addr</param>
        /// <returns></returns>
        public bool StopOsramIdentification(PortConnector connector, byte address, AddressType adrt)
        {
            if (this._mailbox != null && this._mailbox.IsMailboxRunning)
            {
                // Sends the terminate command first, then the identification macro with 0x00 in
                // the sixth byte. Both are sent, and the result is true only if both sends
                // succeeded.
                bool result = this.SendOsramTerminateCommand(connector);
                ProtocolId pid = this.GetMacroIdFromControl(KindOfControl.ControlOsram);
                byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
                MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
                myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x04, 0xa3, 0xff, 0x00, 0xff, 0xc3, 0x01, 0x00 });
                result &= this._mailbox.SendData(myConfirmMessage);
                return result;
            }
            return false;
        }

        /// <summary>
        /// Stops the automatic addressing-algorithm.
        /// </summary>
        public QueryResult StopPhysicalSelectionAddressing(KindOfControl kod)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;
            ProtocolId pid = this.GetMacroIdFromControl(kod);
            // No new sequence id is drawn and no connector is recorded. The stop reuses the id
            // saved by the start, with a 7-byte payload ending in 0x01.
            byte seqidtoclose = this._physicalAddressingSequenceId;
            MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
            myConfirmMessage.Enqueue(new byte[] { seqidtoclose, 0x00, 0x02, 0x00, 0x00, 0x00, 0x01 });
            // waiting..
            this._isWaitForResponse = true;
            if (!this._mailbox.SendData(myConfirmMessage))
            {
                return null;
            }
            // The stop reply may take longer, so the wait allows 5000 ms.
            QueryResult mbxAnswer = WaitForResponse(pid, seqidtoclose, MacroCode.AddressingByPhysicalSelection, 5000);
            this._isWaitForResponse = false;
            return mbxAnswer;
        }

        /// <summary>
        /// Stops the automatic addressing-algorithm.
        /// </summary>
        public QueryResult StopRandomAddressing(KindOfControl kod)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;
            ProtocolId pid = this.GetMacroIdFromControl(kod);
            // Random stop: same saved id, macro byte 0x01 and an 8-byte payload.
            byte seqidtoclose = this._physicalAddressingSequenceId;
            MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
            myConfirmMessage.Enqueue(new byte[] { seqidtoclose, 0x00, 0x01, 0x00, 0x00, 0x00, 0x01, 0x00 });
            // waiting..
            this._isWaitForResponse = true;
            if (!this._mailbox.SendData(myConfirmMessage))
            {
                return null;
            }
            QueryResult mbxAnswer = WaitForResponse(pid, seqidtoclose, MacroCode.AddressingByRandom, 5000);
            this._isWaitForResponse = false;
            return mbxAnswer;
        }

        public bool StoreParameterByChannel(PortConnector connector, byte deviceType, byte addressDevice, byte channel, byte addressParameter, byte value)
        {
            // Three awaited steps: channel with 0x50, parameter address with 0x51, value with
            // 0x52. The first missing reply returns false.
            if (this.SendConfigurationCommand(connector, KindOfControl.ControlTridonic, 0, channel, deviceType, GetDaliAdressType(AddressType.ShortAddressCmd, addressDevice), 0x50, true) != null)
            {
                if (this.SendConfigurationCommand(connector, KindOfControl.ControlTridonic, 0, addressParameter, deviceType, GetDaliAdressType(AddressType.ShortAddressCmd, addressDevice), 0x51, true) == null)
                {
                    return false;
                }
                return this.SendConfigurationCommand(connector, KindOfControl.ControlTridonic, 0, value, deviceType, GetDaliAdressType(AddressType.ShortAddressCmd, addressDevice), 0x52, true) != null;
            }
            return false;
        }

        /// <summary>
        /// Send a command to store a color temperature value.
        /// </summary>
        /// <param name="adr">The node addr.</param>
        /// <param name="mired">The mired.</param>
        /// <param name="dimmValue">The dimm level.</param>
        /// <param name="cmd">The DALI-command.</param>
        /// <returns></returns>
        public bool StoreTcValue(PortConnector connector, byte adr, ushort mired, byte dimmValue, byte cmd)
        {
            // The value is stored without waiting. Then the dim level is written as DTR and cmd is
            // sent to device type 8, awaited, and only that last reply decides the result.
            this.SetDTR0AndDTR1andStore(connector, adr, mired);
            return this.SendGearConfigCommand(connector, 8, dimmValue, adr, cmd, true) != null;
        }

        /// <summary>
        /// Send a command to store a XY value.
        /// </summary>
        /// <param name="adr">The node addr.</param>
        /// <param name="xCoordinate">The x coordinate.</param>
        /// <param name="yCoordinate">The y coordinate.</param>
        /// <param name="dimmValue">The dimm level.</param>
        /// <param name="cmd">The DALI-command.</param>
        /// <returns></returns>
        public bool StoreXyCoordinate(PortConnector connector, byte adr, UInt16 xCoordinate, UInt16 yCoordinate, byte dimmValue, byte cmd)
        {
            this.SetDTR0AndDTR1andStore(connector, adr, xCoordinate, yCoordinate);
            return this.SendGearConfigCommand(connector, 8, dimmValue, adr, cmd, true) != null;
        }

        /// <summary>
        /// Toggles the Lamps on/off.
        /// </summary>
        /// <param name="on">true for ON or false for OFF.</param>
        /// <returns>true on success.</returns>
        public bool SwitchGearOnOff(PortConnector connector, byte address, AddressType adrt, bool on)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return false;

            //Lamps (Control-Gears) dienst nur für Commands mit Intensitäten (bzw. mit 16-er Adresse), man schickt es aber auch 
            //für alle anderen Befehle raus, da die 0-16-er Adr. funktioniert es deswegen hier immer. 
            if ((adrt == AddressType.GroupAddressCmd || adrt == AddressType.GroupAddressDapc) && address > 15)
                return this.VirtualGroupCommand(connector, address, (on == true) ? GearCommand.Recall : GearCommand.Off);

            // Recall for on and Off for off, as a CommandGear message with device type 0.
            ProtocolId pid = ProtocolId.CommandGear;
            byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
            MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
            byte[] byteArray = new byte[] { sequenceID, 0x00, GetDaliAdressType(adrt, address), (byte)(on == true ? GearCommand.Recall : GearCommand.Off) };
            myConfirmMessage.Enqueue(byteArray);

            return this._mailbox.SendData(myConfirmMessage);
        }

        /// <summary>
        /// Tells the node to sync its database.
        /// </summary>
        /// <param name="withResponse">true if expects a response</param>
        /// <returns>true on success</returns>
        public bool SynchronizeDatabase(PortConnector connector, KindOfControl kod, bool withResponse)
        {
            if (this._mailbox != null && this._mailbox.IsMailboxRunning)
            {
                ProtocolId pid = this.GetMacroIdFromControl(kod);
                byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
                MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
                // Macro byte 0x06, then 0x01 when a response is wanted. The connector itself does
                // not wait.
                myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x06, (withResponse == true ? (byte)0x01 : (byte)0x00) });
                return this._mailbox.SendData(myConfirmMessage);
            }
            return false;
        }


        /// <summary>
        /// Adds the node to or removes it from a virtual group.
        /// </summary>
        /// <param name="shortAddress"></param>
        /// <param name="group">valid between 0 and 15</param>
        /// <param name="add"></param>
        /// <returns></returns>
        public QueryResult VirtualGroupAssignment(PortConnector connector, byte shortAddress, byte group, bool add, bool waitForResponse)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;
            MbxMessage myConfirmMessage = new MbxMessage((uint)ProtocolId.MacroGear);
            byte sequenceID = this.GetNextEncryptedSequenceCounter(ProtocolId.MacroGear, connector);
            // 0x13 adds and 0x14 removes. The same byte is cast to MacroCode for the reply match,
            // so the reply must echo it.
            byte addRemCmd = add == true ? (byte)0x13 : (byte)0x14;
            // shortAddress and group go out as given.
            myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, addRemCmd, shortAddress, group});


            //waiting..
            this._isWaitForResponse = waitForResponse;
            if (!this._mailbox.SendData(myConfirmMessage))
            {
                return null;
            }
            QueryResult mbxAnswer;
            if (waitForResponse)
            {
                mbxAnswer = WaitForResponse(ProtocolId.MacroGear, sequenceID, (MacroCode)addRemCmd);
            }
            else
            {
                mbxAnswer = new QueryResult();
            }

            this._isWaitForResponse = false;
            return mbxAnswer;
        }

        /// <summary>
        /// Controls a virtual group of nodes
        /// </summary>
        /// <param name="groupNo">0-15</param>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public bool VirtualGroupCommand(PortConnector connector, byte groupNo, GearCommand cmd)
        {
            ProtocolId pid = ProtocolId.VirtualGroupCommandGear;
            // The sequence id is drawn and the connector recorded before the running check, so a
            // call while the mailbox is down still advances the counter.
            var seqID = this.GetNextEncryptedSequenceCounter(pid, connector);
            if (this._mailbox != null && this._mailbox.IsMailboxRunning)
            {
                MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
                // Payload: sequence id, zero, group number, command byte and 0x00.
                // VirtualGroupDapcCommand sends the level and 0x01 in the last two positions
                // instead.
                myConfirmMessage.Enqueue(new byte[] { seqID, 0x00, groupNo, (byte)cmd, 0x00 });
                return this._mailbox.SendData(myConfirmMessage);
            }
            return false;
        }

        /// <summary>
        /// Controls a virtual group of nodes to the given level.
        /// </summary>
        /// <param name="groupNo">0-15</param>
        /// <param name="level">0-255</param>
        /// <returns></returns>
        public bool VirtualGroupDapcCommand(PortConnector connector, byte groupNo, byte level)
        {
            ProtocolId pid = ProtocolId.VirtualGroupCommandGear;
            var seqID = this.GetNextEncryptedSequenceCounter(pid, connector);
            if (this._mailbox != null && this._mailbox.IsMailboxRunning)
            {
                MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
                myConfirmMessage.Enqueue(new byte[] { seqID, 0x00, groupNo, level, 0x01 });
                return this._mailbox.SendData(myConfirmMessage);
            }
            return false;
        }

        private QueryResult WaitForResponse(ProtocolId pid, byte sequenceId, MacroCode code)
        {
            // Default timeout of 1000 ms.
            return this.WaitForResponse(pid, sequenceId, code, 1000);
        }

        private QueryResult WaitForResponse(ProtocolId pid, byte sequenceId, MacroCode code, int timeout)
        {
            // Polls under the list lock, yielding with Thread.Sleep(0) between passes, until
            // timeout ms have passed since entry.
            int iTickStart = Environment.TickCount;
            do
            {
                lock (this._responseList)
                {
                    if (this._responseList.Count > 0)
                    {
                        // Find returns the first entry with this sequence and protocol id. If its
                        // first data byte is not code, later entries with the same ids are not
                        // tried in that pass.
                        var result = this._responseList.Find(m => m.SequenceId == sequenceId && m.ProtocolId == pid);
                        if (result != null && result.ResponseData != null && result.ResponseData[0] == (byte)code)
                        {
                            this._isWaitForResponse = false;
                            // On a match the wait flag is dropped and the whole list is cleared,
                            // including replies meant for other requests.
                            this._responseList.Clear();
                            return result;
                        }
                    }
                }
                Thread.Sleep(0);
            } while (iTickStart + timeout > Environment.TickCount);
            // On timeout the list is cleared as well, so stale replies cannot match a later
            // request.
            lock (this._responseList)
            {
                this._responseList.Clear();
            }
            return null;
        }
        /// <summary>
        /// Same polling loop with a fixed 1000 ms and no macro-code check.
        /// </summary>
        private QueryResult WaitForResponse(ProtocolId pid, byte sequenceId)
        {
            int iTickStart = Environment.TickCount;
            do
            {
                lock (this._responseList)
                {
                    if (this._responseList.Count > 0)
                    {
                        var result = this._responseList.Find(m => m.SequenceId == sequenceId && m.ProtocolId == pid);
                        if (result != null)
                        {
                            this._isWaitForResponse = false;
                            this._responseList.Clear();
                            return result;
                        }
                    }
                }
                Thread.Sleep(0);
            } while (iTickStart + 1000 > Environment.TickCount);
            lock (this._responseList)
            {
                this._responseList.Clear();
            }
            return null;
        }

        /// <summary>
        /// Sends the command to write the memory bank of the node.
        /// </summary>
        public QueryResult WriteMemoryBank(PortConnector connector, KindOfControl kod, byte shortAddress, byte bankNumber, byte offset, byte[] data)
        {
            if (this._mailbox == null || !this._mailbox.IsMailboxRunning)
                return null;
            ProtocolId pid = this.GetMacroIdFromControl(kod);
            byte sequenceID = this.GetNextEncryptedSequenceCounter(pid, connector);
            MbxMessage myConfirmMessage = new MbxMessage((uint)pid);
            // Payload: sequence id, zero, macro byte 0x0E, plain short address, bank, offset, the
            // data length as one byte, then the data.
            List<byte> bytes = new List<byte>(new byte[] { sequenceID, 0x00, 0x0E, shortAddress, bankNumber, offset, (byte)data.Length });
            bytes.AddRange(data);
            myConfirmMessage.Enqueue(bytes.ToArray());
            this._isWaitForResponse = true;
            if (!this._mailbox.SendData(myConfirmMessage))
            {
                return null;
            }
            // 1000 ms plus 100 ms per data byte, so 8 bytes allow 1800 ms.
            QueryResult mbxAnswer = WaitForResponse(pid, sequenceID, MacroCode.WriteMemoryBank, 1000 + (data.Length * 100));
            this._isWaitForResponse = false;
            return mbxAnswer;
        }

        /// <summary>
        /// Schreibt die Ausgabedaten.
        /// </summary>
        public bool WriteOutputBytes(byte[] bytes, bool useMailbox)
        {
            int i;
            ushort[] uiOutInfo;
            byte[] bNewInfo;
            int iCompensate = 0;
            long lOutDataEvenByteOffset;

            i = 0;
            uiOutInfo = new ushort[bytes.Length / 2 + 1];
            var numArray = this._mailbox.ProcessDataOutputByteOffset;
            long mailboxOffset;
            if (!useMailbox)
            {
                mailboxOffset = 0;
            }
            else
            {
                mailboxOffset = _mailbox.MailboxByteOffset;
            }
            // Absolute byte offset of the first byte to write: the process-data output offset,
            // plus the mailbox offset when useMailbox is set.
            lOutDataEvenByteOffset = (long)numArray + mailboxOffset;
            // An odd offset means the first byte belongs in the high half of a word whose low half
            // must be kept.
            if (lOutDataEvenByteOffset % 2 != 0)
            {
                iCompensate = 1;
            }
            if (iCompensate > 0)
            {
                // Even length at an odd offset. The current bytes are read from the even offset
                // just below, so the low byte of the first word and the high byte of the last word
                // can be written back unchanged.
                if (bytes.Length % 2 == 0)
                {
                    //if datasize are even . we could read one high byte in and then we have an even range to send back..
                    bNewInfo = new byte[bytes.Length + 2];
                    uiOutInfo = new ushort[bytes.Length / 2 + 1];
                    this.ReadOutputBytes(((UInt16)(lOutDataEvenByteOffset - 1)), ref bNewInfo);
                    uiOutInfo[0] = (UInt16)(bytes[0] << 8 | bNewInfo[0]);
                    //2 . byte is the nodeaddress for dali ... this is not written...
                    for (i = 1; i < uiOutInfo.Length - 1; i++)
                    {
                        uiOutInfo[i] = (UInt16)(bytes[2 * i] << 8 | bytes[2 * i - 1]);
                    }
                    // Example with two bytes b0, b1: word 0 = b0 << 8 | old byte 0, and word 1 =
                    // old byte 3 << 8 | b1.
                    uiOutInfo[i] = (UInt16)(bNewInfo[2 * i + 1] << 8 | bytes[2 * i - 1]);
                }
                else
                {
                    //use the low byte of the start bits and toggle a byte at the end.
                    bNewInfo = new byte[bytes.Length + 1];
                    uiOutInfo = new ushort[bytes.Length / 2 + 1];
                    this.ReadOutputBytes((ushort)(lOutDataEvenByteOffset - 1), ref bNewInfo);
                    // Odd length at an odd offset ends on a word boundary, so only the first
                    // word's low byte is kept. Three bytes give b0 << 8 | old0 and b2 << 8 | b1.
                    uiOutInfo[0] = (ushort)((bytes[0] << 8) + bNewInfo[0]);
                    for (i = 1; i < uiOutInfo.Length; i++)
                    {
                        uiOutInfo[i] = (ushort)((bytes[2 * i] << 8) + bytes[2 * i - 1]);
                    }
                }
            }
            else if (bytes.Length % 2 != 0)
            {
                // Odd length at an even offset: bytes pair up low byte first, and the last word
                // keeps its current high byte, read back first. Three bytes give b1 << 8 | b0 and
                // old3 << 8 | b2.
                bNewInfo = new byte[bytes.Length + 1];
                uiOutInfo = new ushort[bytes.Length / 2 + 1];
                this.ReadOutputBytes((ushort)lOutDataEvenByteOffset, ref bNewInfo);
                for (i = 0; i < uiOutInfo.Length - 1; i++)
                {
                    uiOutInfo[i] = (ushort)((bytes[2 * i + 1] << 8) + bytes[2 * i]);
                }
                uiOutInfo[i] = (ushort)((bNewInfo[2 * i + 1] << 8) + bytes[2 * i]);
            }
            else
            {
                // Even length at an even offset needs no read-back: 24 bytes become 12 words, low
                // byte first.
                uiOutInfo = new ushort[bytes.Length / 2];
                for (i = 0; i < uiOutInfo.Length; i++)
                {
                    uiOutInfo[i] = (ushort)((bytes[2 * i + 1] << 8) + bytes[2 * i]);
                }
            }
            bool write= false;
            if(this._mailbox !=null)
            {
                // Words are written starting at the computed byte offset, followed by a 10 ms
                // pause. Returns false when the mailbox is null.
                write = this._mailbox.WriteMultipleWords((ushort)lOutDataEvenByteOffset, uiOutInfo);
                System.Threading.Thread.Sleep(10);
            }
            return write;
        }

        /// <summary>
        /// Writes the given value into the register.
        /// </summary>
        /// <param name="tableNo">Numer des Tabelle. Nur 0 wird unterstützt</param>
        /// <param name="startRegister">Beginn an dem die Register geschrieben werden. Nicht größer 131 minus die Anzahl der zu schreibenden Registern</param>
        /// <param name="regs">Die neuen Werte.</param>
        /// <returns></returns>
        public bool WriteRegister(uint tableNo, uint startRegister, ushort[] regs)
        {
            return false;
        }

        public bool WriteRegisterByMbx(PortConnector connector, byte registerNumber, ushort value)
        {
            if (this._mailbox != null && this._mailbox.IsMailboxRunning)
            {
                MbxMessage myConfirmMessage = new MbxMessage((uint)ProtocolId.MacroGear);
                byte sequenceID = this.GetNextEncryptedSequenceCounter(ProtocolId.MacroGear, connector);
                int iHigh = (0xff00 & value) / 256;
                int iLow = (0xff & value);
                // The value is split high byte first, so 0x1234 sends 0x12 then 0x34, the opposite
                // order to SetOperatingTime. Macro byte 0x18 precedes the register number.
                myConfirmMessage.Enqueue(new byte[] { sequenceID, 0x00, 0x18, registerNumber, (byte)iHigh, (byte)iLow });
                return this._mailbox.SendData(myConfirmMessage);
            }
            return false;
        }

        private void Dbg(string text)
        {
            // Output only while Trace is on.
            if (this.Trace)
            {
                LogMfc.Debug(LorralorString.OblerioDaliConnector_Dbg_Write_bytes___ + text);
            }
        }

        /// <summary>
        /// Returns if the mailbox is open and the synchrnous is done.
        /// </summary>
        public bool IsTunnelEstablished
        {
            get
            {
                // Needs a running mailbox and MBX_READY as the last reported state. An ERROR event
                // makes it false until a later STATE event reports ready.
                return this._mailbox != null && this._mailbox.IsMailboxRunning && this._mState == MbxEnumerations.enmMBXState.MBX_READY;
            }
        }

        /// <summary>
        /// Returns if the connection is open.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                // Same result as IsTunnelEstablished.
                return this._mailbox != null && this.IsTunnelEstablished;
            }
        }

        public void ForceReconnect()
        {
            MonitorExt.Enter(this._reconnectLocker);
            try
            {
                // Queues work only when the tunnel is not ready, reconnects are enabled, no worker
                // is already queued, and the mailbox, its Klemme and a running schema all exist.
                if (!this.IsTunnelEstablished && this._isReconnect && !this.isReconnectRunning)
                {
                    if (this._mailbox != null && this._mailbox.Klemme != null && this._mailbox.Klemme.Schema != null && this._mailbox.Klemme.Schema.IsRunning)
                    {
                        // Both flags are set under the lock before queuing, so a concurrent caller
                        // sees the worker as running. The force flag makes the worker restart the
                        // mailbox whatever _mState holds.
                        this.isReconnectRunning = true;
                        this._needForceReconnect = true;
                        ThreadPool.QueueUserWorkItem(this.Reconnect);
                    }
                }
            }
            finally
            {
                Monitor.Exit(this._reconnectLocker);
            }
        }

        public void Reconnect()
        {
            MonitorExt.Enter(this._reconnectLocker);
            try
            {
                // Same checks as ForceReconnect but without the force flag, so the worker restarts
                // only for the sync-timeout, closed and wait-reset states.
                if (!this.IsTunnelEstablished && this._isReconnect && !this.isReconnectRunning)
                {
                    if (this._mailbox != null && this._mailbox.Klemme != null && this._mailbox.Klemme.Schema != null && this._mailbox.Klemme.Schema.IsRunning)
                    {
                        this.isReconnectRunning = true;
                        // Resolves to the Reconnect(object) overload, which matches the
                        // thread-pool callback signature.
                        ThreadPool.QueueUserWorkItem(this.Reconnect);
                    }
                }
            }
            finally
            { Monitor.Exit(this._reconnectLocker); }
        }

        /// <summary>
        /// Tells the SPS to reestablish the connection.
        /// </summary>
        void Reconnect(object state)
        {
            try
            {
                if (this._mailbox != null && this._mailbox.IsMailboxRunning)
                {
                    // Restarts only a mailbox that still reports running; StartMailBox stops and
                    // reinitialises it.
                    if (this._needForceReconnect || this._mState == MbxEnumerations.enmMBXState.MBX_ERR_SYNCHRONIZE_TIMEOUT || this._mState == MbxEnumerations.enmMBXState.MBX_CLOSED || this._mState == MbxEnumerations.enmMBXState.MBX_WAIT_RESET)
                        StartMailBox();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Exceptions are swallowed, and the flags are cleared in every case, so the next
                // error or watchdog tick can queue a new attempt.
                this.isReconnectRunning = false;
                this._needForceReconnect = false;
            }
        }
        public bool MbxIsConnected
        {
            // True for any running mailbox, even before synchronisation reaches MBX_READY, unlike
            // IsTunnelEstablished.
            get { return this._mailbox != null && this._mailbox.IsMailboxRunning; }
        }
        /// <summary>
        /// Handles a raw response and updates the status input of the addressed port.
        /// </summary>
        internal void OnMailboxEvent(byte[] responseData)
        {
            // Accepts only arrays of at least three bytes whose first byte is 0x01 or has bit 0x20
            // set. Anything else only reaches the trace line at the end.
            if (responseData != null && responseData.Count() >= 3 && (responseData[0] == 0x01 || (responseData[0] & 0x20) == 0x20))
            {
                // Shift binds tighter than &, so this is (byte >> 1) & 0x3F; 0x0B gives 5.
                int addr = responseData[1] >> 1 & 0x3F;
                var address = DaliCommandGenerator.GetMAdressFromDaliActorAdress((byte) addr);
                byte id = responseData[2];
                // The 6-bit address is converted and looked up in the module. The found port is
                // cast to BasicPortBaseMfc and later to DaliPortMfc, and either cast throws for
                // other port types.
                Ports.BasicPortBaseMfc baseport = (Ports.BasicPortBaseMfc)this._mailbox.Klemme.FindMAddress(address);
                if (baseport != null)
                {
                    if (baseport.Trace || this.Trace)
                    {
                        LogMfc.Debug(String.Format(LorralorString.OblerioDaliConnector_OnMailboxEvent__0__seqid__1___for_address___2___found__3___ConfigType_4_, id, baseport.Modul.Address, baseport.MAddress, baseport.Name, (DaliPortType)baseport.ConfigType));
                    }
                    DaliPortMfc port = (DaliPortMfc)baseport;
                    // Only ports with ConfigType 4 and at least one multi-input are updated. Input
                    // 0 gets the third response byte, and Current is set to 100.
                    if (baseport.ConfigType == 4 && port.MultiInputs.Length > 0)
                    {
                        port.MultiInputs[0].SetValueFromPin(id, port.ReadBeforeWrite, true);
                        if (baseport.Trace || this.Trace)
                        {
                            LogMfc.Debug(String.Format(LorralorString.OblerioDaliConnector_OnMailboxEvent__0__seqid__1___for_address___2___found__3___ConfigType_4_, id, port.Modul.Address, port.MAddress, baseport.Name, (DaliPortType)baseport.ConfigType));
                        }
                        baseport.Current.SetValueFromPin(100, false);
                    }
                }
                else
                {
                    if (this.Trace)
                    {
                        LogMfc.Debug(String.Format(LorralorString.OblerioDaliConnector_OnMailboxEvent_Address___0____converted__1____not_found, addr, address));
                    }
                }
            }
            if (this.Trace)
            {
                LogMfc.Debug(String.Format(LorralorString.OblerioDaliConnector_OnMailboxEvent_Response_handled));
            }
        }

        /// <summary>
        /// Called if client is started.
        /// </summary>
        void MailBoxOnline(object state, System.EventArgs e)
        {
            // Releases the wait in InnerStartMailBox. It is attached only during that wait, so the
            // event is never null here.
            this._threadWaitEvent.Set();
        }
    }
}
