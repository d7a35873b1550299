/*
 * Drives a DALI gateway over a serial line using framed packets. Each packet has the sync byte
 * 0x99, a total length and its complement, a type, a length-or-action byte, a transaction ID, a
 * payload and a closing checksum. Connect opens a serial connector, starts MainLoop on its own
 * thread as the only code here that reads from it, and then sends three system commands. A query
 * takes a transaction ID from 0x80 to 0xFF, parks its connector in portIndices at ID − 0x80, and
 * polls protocolConnectorIndices at that index until MainLoop stores the reply there.
 * setProtocolValue then decodes that reply onto the port and frees both slots. Writes, dimming,
 * blinking and group commands send DWR frames without waiting for a reply, and dimming and
 * blinking repeat on background threads until a shared flag is cleared.
 */
using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using System.Threading;
using Lorralor.Assemble.Model.Ports.Oblerio;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Communication.Dali;


namespace Lorralor.Assemble.Model.Communication.Oblerio
{

    /// <summary>
    /// Comunication Port class
    /// </summary>
    public class OblerioSrcDaliComPort : IComPortMfc
    {
        #region Private Fields

        /// <summary>
        /// The trace lock
        /// </summary>
        TraceLockObject traceLock = new TraceLockObject("OblerioSrcDaliComPort");

        /// <summary>
        /// The trace flag
        /// </summary>
        private bool trace = false;

        /// <summary>
        /// The connect information
        /// </summary>
        private CommunicationInterface connectInfo;

        /// <summary>
        /// The protocol connector
        /// </summary>
        private IProtocolConnector protocolConnector;

        /// <summary>
        /// The receive thread
        /// </summary>
        private Thread receiveThread;

        /// <summary>
        /// The modul
        /// </summary>
        private AnyModulMfc modul;

        /// <summary>
        /// The is dimming
        /// </summary>
        private bool isDimming = false;

        /// <summary>
        /// The blinking
        /// </summary>
        private bool isBlinking = false;

        /// <summary>
        /// The oblerio transaction identifier
        /// OblerioID = Index + 128
        /// </summary>
        private byte OblerioTransactionID = 0x80;

        /// <summary>
        /// The port indices
        /// </summary>
        private PortConnector[] portIndices = new PortConnector[128];

        /// <summary>
        /// The protocol connector indices
        /// </summary>
        private byte[][] protocolConnectorIndices = new byte[128][];

        /// <summary>
        /// The empty data
        /// </summary>
        private static byte[] emptyData = new byte[0];

        /// <summary>
        /// The sync bytes of a packet
        /// </summary>
        private static byte[] syncBytes = new byte[] { 0x99 };

        #endregion


        #region Private Enums

        /// <summary>
        /// INTERN enumerator
        /// To identify DALI protocol content typ
        /// </summary>
        private enum OblerioDaliProtocolTypes : byte
        {
            /// <summary>
            /// NULL is only the value MainLoop holds before a frame's type byte is read. SYS frames
            /// go out from setAllFree and DWR frames carry DALI commands. DWR, DRD, STATUS and SYS
            /// frames are decoded when they arrive.
            /// </summary>
            NULL = 0x00,
            SYS = 0x01,
            DRD = 0x02,
            DWR = 0x03,
            STATUS = 0x04
        }

        #endregion


        #region Konstruktoren

        /// <summary>
        /// Initializes a new instance Comunication of the Port class.
        /// </summary>
        public OblerioSrcDaliComPort()
        {
        }
        #endregion


        #region Public Properties

        #region IComPortMfc

        /// <summary>
        /// Trace Flag
        /// </summary>
        public bool Trace
        {
            get { return this.trace; }
            set { this.trace = value; }

        }

        /// <summary>
        /// connecting info
        /// </summary>
        public CommunicationInterface ConnectInfo
        {
            get { return this.connectInfo; }
            set { this.connectInfo = value; }
        }

        /// <summary>
        /// The protocol connector
        /// </summary>
        public IProtocolConnector ProtocolConnector
        {
            get { return this.protocolConnector; }
            set { this.protocolConnector = value; }
        }
        #endregion IComPortMfc


        /// <summary>
        /// Connects with the stored connect information.
        /// </summary>
        public ResultInfo Connect()
        {
            // Uses whatever ConnectInfo was last assigned; when that is null, the overload returns
            // a ComPortMissing result instead of throwing.
            return this.Connect(this.ConnectInfo);
        }
        #endregion



        #region Sonstiges Methoden

        #region Protcol specific methods
        #region IComPortMfc

        /// <summary>
        /// Connects the specified o connect information.
        /// </summary>
        /// <param name="oConnectInfo">The o connect information.</param>
        /// <returns></returns>
        public ResultInfo Connect(CommunicationInterface oConnectInfo)
        {
            // The settings are stored first, so the parameterless Connect, the catch block below
            // and later error messages that read ConnectInfo all see this same object.
            this.connectInfo = oConnectInfo;

            try
            {
                if (this.connectInfo != null)
                {
                    // Integer settings fall back to int.MinValue when absent. The receive and send
                    // timeouts are handed straight to the framework SerialPort, which rejects
                    // negative timeouts other than its infinite value, so a missing timeout
                    // setting throws there and ends in the catch block.
                    string szCOMName = this.connectInfo.GetStringSetting(InterfaceSettingIndex.COM);
                    int iBaudrate = this.connectInfo.GetIntSetting(InterfaceSettingIndex.BaudRate, int.MinValue);
                    // Enum.Parse turns the stored text into the framework's Parity and StopBits
                    // values; text that names no member throws and ends in the catch block, which
                    // reports ComPortMissing.
                    System.IO.Ports.Parity baudParity = (System.IO.Ports.Parity)Enum.Parse(typeof(System.IO.Ports.Parity), this.connectInfo.GetStringSetting(InterfaceSettingIndex.Parity));
                    System.IO.Ports.StopBits baudStopBits = (System.IO.Ports.StopBits)Enum.Parse(typeof(System.IO.Ports.StopBits), this.connectInfo.GetStringSetting(InterfaceSettingIndex.StopBits));
                    int iBaudDatabits = this.connectInfo.GetIntSetting(InterfaceSettingIndex.DataBits, int.MinValue);
                    int iSleepTime = this.connectInfo.GetIntSetting(InterfaceSettingIndex.SleepTime, int.MinValue);
                    int iSendTimeout = this.connectInfo.GetIntSetting(InterfaceSettingIndex.SendTimeout, int.MinValue);
                    int iRecieveTimeout = this.connectInfo.GetIntSetting(InterfaceSettingIndex.ReceiveTimeout, int.MinValue);

                    // A new serial connector replaces any previous one on every call. Its timeouts
                    // are set on the SerialPort after construction and before Connect opens it.
                    ProtocolConnector = new SerialPortProtocolConnector(szCOMName, iBaudrate, baudParity, baudStopBits);
                    ProtocolConnector.ConnectInfo = this.connectInfo;
                    (ProtocolConnector as SerialPortProtocolConnector).SerialPort.ReadTimeout = iRecieveTimeout;
                    (ProtocolConnector as SerialPortProtocolConnector).SerialPort.WriteTimeout = iSendTimeout;

                    // The connect result is returned unchanged, but the receive thread and
                    // setAllFree run whether or not the port opened. If it did not open, MainLoop
                    // exits at once and ReConnect can start a fresh loop later.
                    ResultInfo oConnectResult = ProtocolConnector.Connect();

                    // The reader thread is started before setAllFree, so replies to those first
                    // system commands are consumed by MainLoop.
                    this.receiveThread = new Thread(new ThreadStart(MainLoop));
                    this.receiveThread.Start();
                    setAllFree();
                    return oConnectResult;
                }
                else
                    return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { IComPortMfcConst.Messages.NotSerialHandlerComponent }, true);
            }
            catch (Exception exception)
            {
                // ConnectInfo is non-null here, because the null case returns through the else
                // branch without throwing, so its text can be added to the message.
                GlobalsMfc.Schema.SendExceptionMessage(IComPortMfcConst.Messages.ComPortConnectionError + this.ConnectInfo.ToString() + ": " + exception.Message, exception);
                return new ResultInfo(SystemMessageId.ComPortMissing, new string[] { IComPortMfcConst.Messages.NotSerialHandlerComponent }, true);
            }
        }

        /// <summary>
        /// Runs worker thread to connect dali connectors with incomming commands
        /// </summary>
        private void MainLoop()
        {
            // This loop is the only reader of the serial line. It stops as soon as the connector
            // is replaced by null or closed; ReConnect starts another reader once the port is open
            // again.
            while (ProtocolConnector != null && ProtocolConnector.IsOpen())
            {
                // Each pass handles at most one frame. An exception from decoding or from a
                // handler is caught below and logged, and the while condition then decides whether
                // to read on.
                try
                {

                    byte[] data;
                    byte len = 0;
                    PortConnector port;
                    string status = string.Empty;
                    byte transaction;
                    OblerioDaliProtocolTypes type = OblerioDaliProtocolTypes.NULL;

                    // Waits for the 0x99 sync byte with a limit of 1000. On false the pass ends
                    // without reading, so the open-port condition is rechecked about once per wait
                    // even on a silent line.
                    bool bWait4Sync = ProtocolConnector.Wait4Sync(syncBytes, 1000);
                    if (bWait4Sync)
                    {
                        // After sync come the total frame length, which counts sync and checksum,
                        // and its complement. For example, 0x0C and 0xF3 add to 0xFF. 7 is the
                        // size sendCommand gives a frame with no payload.
                        len = ProtocolConnector.ReadByte();
                        byte check = ProtocolConnector.ReadByte();

                        // A bad length or complement is rejected before anything is allocated. The
                        // two bytes are dropped and the next pass hunts for sync again, so a stray
                        // 0x99 inside other data is not taken as a frame start.
                        if (len < 7 || len + check != 0xFF)
                        {
                            LogMfc.Debug("Received new message: length=" + len.ToString("X2") + " checksum=" + check.ToString("X2"));
                            continue;
                        }

                        // The consumed header bytes are put back in place, so calcCheckSum and the
                        // offsets below use the same layout as a sent frame: type at 3, length or
                        // action at 4, transaction at 5, payload from 6 and checksum last.
                        data = new byte[len];
                        data[0] = 0x99;
                        data[1] = len;
                        data[2] = (byte)check;
                        // Reads the remaining len − 3 bytes with a limit of 100; for len 12 that
                        // is 9 bytes, stored in positions 3 to 11. On timeout the partial frame is
                        // dropped.
                        if (!ProtocolConnector.ReadBytes(data, 3, (byte)(len - 3), 100))
                        {
                            LogMfc.Debug("Receive timeout: length=" + len.ToString("X2"));
                            continue;
                        }

                        // The last byte must equal 255 minus the low byte of the sum of all other
                        // bytes, which is the rule sendCommand follows when it writes.
                        byte cs = calcCheckSum(data);
                        if (data[len - 1] != cs)
                        {
                            LogMfc.TraceBytes(data, len, "Receive Error: Caclulated Checksum " + cs.ToString("X2") + " received Checksum " + data[len - 1].ToString("X2"));
                            continue;
                        }

                        // Replies echo the request's transaction ID in byte 5. IDs from 0x80 map
                        // to a portIndices slot; lower IDs give no connector, and GetPortInfo then
                        // prints Port:null.
                        type = (OblerioDaliProtocolTypes)data[3];
                        transaction = data[5];
                        port = getOblerioCon(transaction);

                        // DWR frames are only logged. They have the layout sendDaliCommand writes,
                        // with the payload byte at offset 8 equal to 0x10 and followed by the two
                        // DALI command bytes.
                        if (type == OblerioDaliProtocolTypes.DWR)
                        {
                            int iDataLen = data[4];
                            // A DWR payload must hold at least the five bytes sendDaliCommand puts
                            // into one, and byte 4 must equal the frame length minus the seven
                            // framing bytes. For example, payload length 5 needs len 12.
                            if (iDataLen < 5 || iDataLen + 7 != len)
                            {
                                LogMfc.Debug($"DWR {GetPortInfo(port)}: len={len:X2} sendlen={iDataLen:X2}");
                                continue;
                            }
                            byte kk = data[6];
                            byte cc = data[7];
                            byte aa = data[8];
                            if (aa == 16)
                            {
                                // With 0x10 at offset 8, the next two bytes are the DALI command
                                // bytes in the order sendDaliCommand wrote them, logged as a and
                                // b.
                                byte a = data[9];
                                byte b = data[10];
                                LogMfc.TraceBytes(data, len, $"DWR {GetPortInfo(port)} TID #{transaction}; {a:X2},{b:X2}");
                            }
                            else
                            {
                                LogMfc.TraceBytes(data, len, $"DWR {GetPortInfo(port)} TID #{transaction}; AA={aa:X2}");
                            }
                        }
                        else if (type == OblerioDaliProtocolTypes.DRD)
                        {
                            // For DRD, byte 6 is a status byte. Bit 5 adds a framing error, bit 7
                            // adds an overflow, and a clear bit 4 adds a collision to the status
                            // text. Bit 0 set is held in isRetry and is required before any
                            // payload is passed on.
                            int dataLen = data[4];
                            byte gg = data[6];
                            bool isRetry = false;
                            status = string.Empty;

                            if ((gg & 32) == 32)
                                status = "Framing Error ";
                            if ((gg & 128) == 128)
                                status += "Overflow ";

                            setOblerioState(gg);
                            if ((gg & 1) == 1)
                            {
                                isRetry = true;
                                if ((gg & 16) != 16)
                                    status += "Collision ";
                            }
                            else
                            {
                                isRetry = false;
                                if ((gg & 16) != 16)
                                    status += "Collision ";
                            }

                            // A payload is passed on only when bit 0 is set, there is no error
                            // text and at least one byte lies between the header and the checksum
                            // (len > 8). With trace off, it is logged only for IDs below 128 or
                            // frames shorter than 10.
                            if (isRetry && status == string.Empty && len > 8)
                            {
                                if (trace || transaction < 128 || len < 10)
                                {
                                    LogMfc.TraceBytes(data, len, $"DRD {GetPortInfo(port)} ({transaction});"
                                        + " len=" + len + $" AA={dataLen}");
                                }
                                // retData always starts with a width code for setProtocolValue.
                                // Frames of 10 or more bytes take len − 8 bytes from offset 7,
                                // whose first byte is the gateway's width byte. A 9-byte frame
                                // holds one data byte and is given width 8, as {8, data[7]}.
                                byte[] retData;
                                if (len > 9)
                                    retData = ArrayExt.CopyFromByteArray(data, 7, (byte)(len - 8));
                                else
                                    retData = new byte[2] { 8, data[7] };
                                // Only stores the payload in the slot for this ID. The thread
                                // polling in sendDaliCommand then picks it up and decodes it
                                // through setProtocolValue.
                                getMessageFromOblerio(transaction, retData);
                            }
                            else if (isRetry || status != string.Empty)
                            {
                                LogMfc.TraceBytes(data, len, $"DRD {GetPortInfo(port)} Failed: {status}" +
                                    $" ID=${transaction}" + " len=" + len + $" AA={dataLen} {(isRetry ? "OK" : "RETRY")}");
                            }
                            else if (transaction < 128)
                            {
                                byte aa = data[7];
                                byte[] dali_data = ArrayExt.CopyFromByteArray(data, 8, (byte)(len - 9));
                                bool ok = false;
                                if (aa == 0x19)
                                    ok = StashChangedPort(dali_data);
                                if (this.trace || !ok)
                                {
                                    LogMfc.TraceBytes(data, len, "Unknown DALI Daemon Set DRD " + (ok ? "OK" : "Failed") +
                                        $" ID=${transaction}" + $" AA={aa:X2}");
                                }

                            }
                            else if (len > 8)
                            {
                                LogMfc.TraceBytes(data, len, "Unknown DALI Daemon Set DRD " + GetPortInfo(port) +
                                    $" ID=${transaction}" + " len=" + len);
                            }
                        }
                        else if (type == OblerioDaliProtocolTypes.STATUS)
                        {
                            // STATUS frames must carry exactly one result byte, at position 6.
                            // Bits 3 and 4 form daliError (0x18 gives 3), and setOblerioState
                            // gives the preset value printed in the log.
                            int resultLen = data[4];

                            if (resultLen != 1)
                            {
                                LogMfc.Debug($"Oblerio {GetPortInfo(port)}: len={len:X2} reslen={resultLen:X2}");
                                continue;
                            }

                            byte oblerioResultByte = data[6];
                            byte preset = setOblerioState(oblerioResultByte);
                            int daliError = ((oblerioResultByte) >> 3) & 0x03;

                            status = string.Empty;

                            // The text names a collision for bit 0, a framing error for bit 5, an
                            // overflow for bit 6 and a pending transmission for bit 7. Unlike DRD,
                            // where bit 7 is the overflow, bit 6 is tested here.
                            if ((oblerioResultByte & 1) == 1)
                                status += "Collision ";
                            if ((oblerioResultByte & 32) == 32)
                                status = "Framing Error ";
                            if ((oblerioResultByte & 64) == 64)
                                status = "Overflow ";
                            if ((oblerioResultByte & 128) == 128)
                                status += "Transmittion Pending ";

                            // Status frames are only logged; they neither fill nor release a
                            // transaction slot, so a sender waiting on this ID still waits for a
                            // DRD reply.
                            LogMfc.TraceBytes(data, len, $"ERROR {status} {GetPortInfo(port)}"
                             + $" ID=${transaction}" + $" PRESET={preset}" + $" BA=${daliError}"
                             + $" len=" + len + $" RESULT ${resultLen} ");
                        }
                        else if (type == OblerioDaliProtocolTypes.SYS)
                        {
                            string state = string.Empty;
                            // Byte 4 of a SYS frame is a state code. Codes other than the six
                            // listed leave the state text empty in the log line.
                            switch (data[4])
                            {
                                case 0x01:
                                    state = "Ready";
                                    break;
                                case 0x02:
                                    state = "No Bus";
                                    break;
                                case 0x03:
                                    state = "Early Test";
                                    break;
                                case 0x04:
                                    state = "Full Test";
                                    break;
                                case 0x05:
                                    state = "Failuer";
                                    break;
                                case 0xFF:
                                    state = "Unknown";
                                    break;
                            }
                            LogMfc.TraceBytes(data, len, $"System {state} {GetPortInfo(port)} ID=${transaction}" + " len=" + len);
                        }
                        else
                        {
                            LogMfc.TraceBytes(data, len, $"Unknown package {type} {GetPortInfo(port)} ID=${transaction}");
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Catching here keeps the reader thread alive after any single bad frame; only
                    // a closed or replaced connector ends the loop.
                    LogMfc.Debug("RecieveLoop: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// used to change a DALI devices state from an extern DALI command
        /// </summary>
        /// <param name="aa"></param>
        /// <returns>true if state has changed</returns>
        internal bool StashChangedPort(byte[] aa)
        {
            // The DALI data needs at least three bytes and a first byte that is 0x01 or has bit 5
            // set. aa[1] holds the address in bits 1 to 6, so 0x0B gives 5, and aa[2] is the value
            // to apply.
            if (aa != null && aa.Length >= 3 && (aa[0] == 0x01 || (aa[0] & 0x20) == 32))
            {
                int groupnumber = ((((int)aa[1]) >> 1) & 0x3F);
                byte wAA = (byte)aa[2];

                // The address is mapped to a management address and looked up in the module given
                // to InitializeModul. Before that call, modul is null and the lookup throws, which
                // MainLoop catches and logs.
                byte management = DaliCommandGenerator.GetMAdressFromDaliActorAdress((byte)groupnumber);
                BasicPortBaseMfc port = (BasicPortBaseMfc)modul.FindMAddress(management);

                if (port != null)
                {
                    if (port.Trace || this.trace)
                        LogMfc.Debug(string.Format("# extern DALI command for Port: value:{0:d00} Modul-Address: {1} | Port-Address: {2} | {3} Type: {4}", wAA, port.Modul.Address, port.MAddress, port.Name, (DaliPortType)port.ConfigType));

                    // The cast expects the found port to be a DaliPortMfc. Only multi-sensor ports
                    // with at least one input are updated; the others return false, which MainLoop
                    // logs as Failed.
                    DaliPortMfc multisensor = ((DaliPortMfc)port);
                    if (port.ConfigType != (byte)DaliPortType.MultiSensor || multisensor.MultiInputs.Length == 0)
                        return false;

                    // The received value goes to the first multi input only, and Current is then
                    // set to 100.0 on the same port.
                    multisensor.MultiInputs[0].SetValueFromPin(wAA, multisensor.ReadBeforeWrite, true);

                    if (port.Trace || this.trace)
                        LogMfc.Debug(string.Format("# extern DALI command for MultiSensor-input: value:{0:d00} Modul-Address: {1} | Port-Address: {2} | {3} Type: {4}", wAA, multisensor.Modul.Address, multisensor.MAddress, port.Name, (DaliPortType)port.ConfigType));

                    port.Current.SetValueFromPin(100.0, false);
                    return true;
                }

                // A management address with no matching port returns false; the extra log line
                // appears only with trace on.
                if (this.trace)
                    LogMfc.Debug(string.Format("# extern DALI command for unknown management-port: grp={0} maddr={1}", groupnumber, management));
                return false;
            }
            // Data that is too short or has another first byte is rejected and logged every time,
            // whatever the trace setting.
            LogMfc.Debug("# extern DALI command with invalid data");
            return false;
        }


        /// <summary>
        /// Gets the port information.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <returns>Port information clear string</returns>
        private string GetPortInfo(PortConnector port)
        {
            // Null is expected here, because replies with IDs below 0x80 and replies for free
            // slots come with no connector.
            if (port == null)
                return "Port:null";

            // Produces Port:[name,port.Port.MAddress=…,port.ID=…], where ID is the connector's
            // ConID.
            System.Text.StringBuilder p = new System.Text.StringBuilder("Port:[");
            p.Append(port.Port.Name);
            p.Append(",port.Port.MAddress=");
            p.Append(port.Port.MAddress);
            p.Append(",port.ID=");
            p.Append(port.ConID);
            p.Append(']');

            return p.ToString();
        }

        /// <summary>
        /// Setted for Extern DALI Commands
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        private static byte setOblerioState(byte state)
        {
            // Combines the two tested positions into a value from 0 to 3: position 1 adds 1 and
            // position 2 adds 2, so a byte where Bits.IsBitSet reports both gives 3.
            byte retState = 0;
            if (Bits.IsBitSet(state, 1))
                retState = 1;
            if (Bits.IsBitSet(state, 2))
                retState += 2;
            return retState;
        }

        /// <summary>
        /// Gets the index from oblerio.
        /// </summary>
        /// <param name="transaction">The oblerio identifier.</param>
        /// <returns>index</returns>
        private int getIndexFromOblerio(byte transaction)
        {
            // Transaction IDs 0x80 to 0xFF map to indices 0 to 127 (0x85 gives 5), and IDs below
            // 0x80 give -1.
            int retindex = transaction - 0x80;
            if (retindex < 0 || retindex > portIndices.Length)
                return -1;

            return retindex;
        }

        /// <summary>
        /// Gets the oblerio con.
        /// </summary>
        /// <param name="tmp">The temporary.</param>
        /// <returns></returns>
        private PortConnector getOblerioCon(byte tmp)
        {
            // Returns the connector parked under this ID, or null when the ID is below 0x80 or the
            // slot is free.
            int index = getIndexFromOblerio(tmp);
            if (index < 0)
                return null;

            return portIndices[index];
        }

        /// <summary>
        /// Gets the message from oblerio.
        /// </summary>
        /// <param name="transaction">The oblerio identifier.</param>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        private bool getMessageFromOblerio(byte transaction, byte[] data)
        {
            int index = getIndexFromOblerio(transaction);
            if (index < 0)
            {
                LogMfc.TraceBytes(data, data.Length, $"Wrong Oblerio Transaction answer ${transaction}");
                return false;
            }

            // A reply whose slot is free is logged and dropped. This happens when the ID was sent
            // without a connector or when setProtocolValue has already cleared the slot.
            if (this.portIndices[index] == null)
            {
                LogMfc.TraceBytes(data, data.Length, $"Received data for empty Oblerio Transaction ${transaction}");
                return false;
            }

            // Storing the array hands the reply to the sending thread: sendDaliCommand polls this
            // slot, and setProtocolValue clears it after decoding.
            this.protocolConnectorIndices[index] = data;


            return true;
        }

        /// <summary>
        /// Sets the received answer to the waiting port connector.
        /// </summary>
        /// <param name="index">The transaction index.</param>
        /// <returns>true if the answer could be handled</returns>
        private bool setProtocolValue(byte index)
        {
            byte[] data;
            DaliPortMfc daliPort;
            // Runs on the sending thread once the slot is filled. data[0] is the width code placed
            // by MainLoop, and the value is read from the last bytes of the array.
            PortConnector connector = this.portIndices[index];
            data = this.protocolConnectorIndices[index];
            try
            {
                DoubleN value;
                bool valid;
                DaliCommandNumber command = getCommand(connector);
                value = NullReasons.NoValue;
                valid = true;
                // Width 8 uses the last byte, 16 the last two, and 24 the last three plus a zero
                // fourth byte. BitConverter reads in machine byte order, so on little-endian
                // hardware {16, 0x34, 0x12} gives 0x1234 = 4660. Any other code marks the value
                // invalid.
                switch (data[0])
                {
                    case 8:
                        if (data.Length != 0)
                            value = (double)data[data.Length - 1];
                        else
                            valid = false;
                        break;
                    case 16:
                        if (data.Length > 1)
                            value = (double)BitConverter.ToUInt16(new byte[] { data[data.Length - 2], data[data.Length - 1] }, 0);
                        else
                            valid = false;
                        break;
                    case 24:
                        if (data.Length > 2)
                            value = (double)BitConverter.ToUInt32(new byte[] { data[data.Length - 3], data[data.Length - 2], data[data.Length - 1], 0 }, 0);
                        else
                            valid = false;
                        break;
                    default:
                        valid = false;
                        break;
                }

                // valid only controls logging here; an invalid value stays NoValue and can still
                // be written below.
                daliPort = connector.Port as DaliPortMfc;
                if (daliPort.Trace || !valid)
                {
                    LogMfc.TraceBytes(data, data.Length, "Protocol value " + (valid ? "OK" : "Failed") + " idx=" + index + " " + GetPortInfo(connector)
                        + " cmd=" + command + " value=" + value + " AA=" + data[0]);
                }

                // Multi-sensor answers go to the connector that asked. For other ports, the query
                // command from getCommand picks the target.
                if (daliPort.ConfigType == (byte)DaliPortType.MultiSensor)
                {
                    connector.SetValueFromPin(value, daliPort.ReadBeforeWrite, true);
                }
                else
                {
                    switch (command)
                    {
                        // The status byte goes to State as a whole. Error becomes 100 when
                        // Bits.IsBitSet reports position 0, 1 or 7, and 0 otherwise; a status with
                        // no value changes neither.
                        case DaliCommandNumber.QueryStatus:
                            if (value.HasValue)
                            {
                                daliPort.State.SetValueFromPin(value, daliPort.ReadBeforeWrite, true);
                                byte lampStatus = (byte)value.Value;
                                if (Bits.IsBitSet(lampStatus, 0) || Bits.IsBitSet(lampStatus, 1) || Bits.IsBitSet(lampStatus, 7))
                                    daliPort.Error.SetValueFromPin(100.0, daliPort.ReadBeforeWrite, true);
                                else
                                    daliPort.Error.SetValueFromPin(0.0, daliPort.ReadBeforeWrite, true);
                            }
                            break;
                        case DaliCommandNumber.QueryActualLevel:
                            // Connector 14 receives the level itself. Otherwise the level goes to
                            // State, unless the port is a Sensor, whose level answer is not
                            // stored.
                            if (connector.ConID == 14)
                                connector.SetValueFromPin(value, daliPort.ReadBeforeWrite, true);
                            else if (daliPort.ConfigType != (byte)DaliPortType.Sensor)
                                daliPort.State.SetValueFromPin(value, daliPort.ReadBeforeWrite, true);
                            break;
                        case DaliCommandNumber.QueryLampFailure:
                            // Any answer above zero maps the connector to 100; zero or no value
                            // maps it to 0.
                            if (value.HasValueGT0)
                                connector.SetValueFromPin(100.0, daliPort.ReadBeforeWrite, true);
                            else
                                connector.SetValueFromPin(0.0, daliPort.ReadBeforeWrite, true);
                            break;
                        default:
                            LogMfc.Debug("Unhandled query answer " + command + "," + value);
                            break;
                    }
                }
            }
            catch (Exception exception)
            {
                LogMfc.DebugExc("setProtocolValue", exception);
                return false;
            }
            finally
            {
                // The finally block frees both slots on every path, including exceptions, so the
                // index can be reused and a late duplicate reply is dropped by
                // getMessageFromOblerio.
                if (this.trace)
                    LogMfc.Debug("setProtocolValue reset " + GetPortInfo(connector) + " ID=$" + index);
                this.portIndices[index] = null;
                this.protocolConnectorIndices[index] = null;
            }
            return true;
        }


        /// <summary>
        /// Gets the value of the port.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <returns></returns>
        public ResultInfo GetPortValue(BasicPortBaseMfc port)
        {
            // Queries the port's Current connector.
            return this.GetPortValue(port, port.Current);
        }


        /// <summary>
        /// Requests the value of a port connector
        /// </summary>
        /// <param name="port">Der Port</param>
        /// <param name="connector">The connector.</param>
        /// <returns>
        /// true/false
        /// </returns>
        public virtual ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            // ReConnect reopens a closed port and restarts the reader before a query is sent.
            if (this.ReConnect().CanContinue)
            {
                try
                {
                    DaliPortMfc oOblerioDaliPort = (DaliPortMfc)port;
                    DaliCommandNumber daliCommand;
                    // The DALI address is derived from the port's M address, and queries are
                    // always built as 16-bit standard frames.
                    byte address = DaliCommandGenerator.GetDaliAdressFromMAdress(port, (byte)port.MAddress);

                    DaliProtocolTypes daliProtocolType = DaliProtocolTypes.DALIStandard16Bit;

                    daliCommand = getCommand(connector);
                    // Connectors for which getCommand yields None send nothing. getCommand has
                    // already marked them CharacteristicError.
                    if (daliCommand == DaliCommandNumber.None)
                        return ResultInfo.OK;

                    DaliCommand dali = DaliCommandGenerator.Create(daliProtocolType, daliCommand, (DaliPortType)port.ConfigType, address);

                    // Blocks while sendDaliCommand waits up to about a second for the reply. OK is
                    // returned whether or not an answer arrived; the decoded value, if any, is
                    // already on the port.
                    this.sendDaliCommand(dali, connector);

                    return ResultInfo.OK;
                }
                catch (Exception exception)
                {
                    return new ResultInfo(exception, IComPortMfcConst.CommandErrors.GetPortValue);
                }
            }
            else
            {

                return new ResultInfo(SystemMessageId.CantConnect, new string[] { RS232_Constants.ConnectionErrors.CouldNotConnect + this.ConnectInfo.DetailName });
            }
        }

        /// <summary>
        /// Sets the port error.
        /// </summary>
        /// <param name="port">The port.</param>
        private void setPortError(PortConnector port)
        {
            // sendCommand calls this when an index is reused while the previous connector still
            // holds it, meaning that request got no reply. The connector is set to
            // QueryResultInvalid only once its FailCount is above 1.
            DaliPortMfc port_dali = port.Port as DaliPortMfc;
            LogMfc.Debug(string.Format("# got no result: Modul_Address: {0} Port_Name: {1} Type: {2}", port_dali.Modul.Address, port_dali.Name, (DaliPortType)port_dali.ConfigType));
            if (port.FailCount > 1)
                port.SetValueFromPin(NullReasons.QueryResultInvalid, true);
        }

        /// <summary>
        /// Gets the command.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <returns></returns>
        private DaliCommandNumber getCommand(PortConnector port)
        {
            // QueryActualLevel is the default for any connector not matched below.
            DaliCommandNumber damCom = DaliCommandNumber.QueryActualLevel;

            DaliPortMfc DaliPort = port.Port as DaliPortMfc;
            // Multi-sensor connectors start at ID 32, so ConID 34 uses Config.Items[2]. An index
            // past the list or a null entry marks the connector CharacteristicError and yields
            // None.
            if (DaliPort.ConfigType == (byte)DaliPortType.MultiSensor)
            {
                if ((port.ConID - 32) < DaliPort.Config.Items.Length)
                {
                    DaliPortConfigItem multiIn = DaliPort.Config.Items[port.ConID - 32];
                    if (multiIn != null)
                        damCom = multiIn.Command;
                    else
                    {
                        port.SetValueFromPin(NullReasons.CharacteristicError, true);
                        damCom = DaliCommandNumber.None;
                    }

                }
                else
                {
                    port.SetValueFromPin(NullReasons.CharacteristicError, true);
                    damCom = DaliCommandNumber.None;
                }
            }
            else
            {
                // Value asks for the actual level. State asks for status on Sensor ports and for
                // the level otherwise. Error asks for lamp failure.
                switch ((DaliPortMfc.Connectors)port.ConID)
                {
                    case DaliPortMfc.Connectors.Value:
                        damCom = DaliCommandNumber.QueryActualLevel;
                        break;
                    case DaliPortMfc.Connectors.State:
                        if (DaliPort.ConfigType == (byte)DaliPortType.Sensor)
                        {
                            damCom = DaliCommandNumber.QueryStatus;
                            break;
                        }
                        damCom = DaliCommandNumber.QueryActualLevel;
                        break;

                    case DaliPortMfc.Connectors.Error:
                        damCom = DaliCommandNumber.QueryLampFailure;
                        break;
                }
            }

            return damCom;
        }
        #endregion

        #region IModulConnectorMfc, IScanModulConnectorMfc, IFirmwareUpdateConnectorMfc, IModulResetMfc

        /// <summary>
        /// Changes the address.
        /// </summary>
        /// <param name="iOldAddress">The i old address.</param>
        /// <param name="iNewAddress">The i new address.</param>
        /// <returns></returns>
        public ResultInfo ChangeAddress(ulong iOldAddress, ulong iNewAddress)
        {
            // Accepted without contacting the gateway; OK is returned.
            return ResultInfo.OK;
        }

        /// <summary>
        /// Resets the modul.
        /// </summary>
        /// <param name="iAddress">The i address.</param>
        /// <returns></returns>
        public ResultInfo ResetModul(ulong iAddress)
        {
            // Accepted without contacting the gateway; OK is returned.
            return ResultInfo.OK;
        }

        #endregion IModulConnectorMfc

        #region IPortConnectorMfc
        #region IPortConfigConnectorMfc

        /// <summary>
        /// Gets the configuration of a port
        /// </summary>
        /// <param name="port">Der Port</param>
        /// <returns>
        /// true/false
        /// </returns>
        public ResultInfo GetPortConfig(BasicPortBaseMfc port)
        {
            // Port configuration, mode reads and mode writes all return OK without sending
            // anything.
            return ResultInfo.OK;
        }


        /// <summary>
        /// Sets the mode of the port.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <returns>
        /// true/false
        /// </returns>
        public ResultInfo SetPortMode(KombiPortBaseMfc port)
        {
            return ResultInfo.OK;
        }


        /// <summary>
        /// Gets the mode of the port.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <returns>
        /// true/false
        /// </returns>
        public ResultInfo GetPortMode(KombiPortBaseMfc port)
        {
            return ResultInfo.OK;
        }
        #endregion
        #endregion

        #endregion


        #region Simple Methods [STACI for controlled access objects (Properties used inside)]


        #region DALI 16 & 24 Bit

        /// <summary>
        /// Calculates checksum over all bytes in packet
        /// </summary>
        /// <param name="data">The packet data</param>
        /// <returns>checksum</returns>
        private static byte calcCheckSum(byte[] data)
        {
            // Adds every byte except the last, keeps the low 8 bits and returns 255 minus them. A
            // sum of 0x1A3 keeps 0xA3 and gives 0x5C, so all bytes including the checksum add to
            // 0xFF modulo 256.
            int i = 0;
            for (int index = 0; index < data.Length - 1; index++)
                i += data[index];
            i &= 0xFF;
            return (byte)(255 - i);
        }

        #region DALI Methods - no interface controll

        /// <summary>
        /// Sends the dali command.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="trace">trace</param>
        /// <returns></returns>
        private bool sendDaliCommand(DaliCommand command, bool trace)
        {
            // Write without waiting: no connector is passed, so no slot is claimed and the result
            // says only whether the 12-byte frame was written. The payload is 0x01, 0x01, 0x10
            // followed by the two command bytes.
            return this.sendCommand(OblerioDaliProtocolTypes.DWR, 0x00, new byte[5] { 0x01, 0x01, 0x10, command.DaliMid, command.DaliLow }, trace, out _);
        }

        /// <summary>
        /// Sends the DALI command dependand on port
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="connector">The port.</param>
        /// <returns></returns>
        private bool sendDaliCommand(DaliCommand command, PortConnector connector)
        {
            // Query variant: the connector is parked in the slot of the new transaction ID, and
            // the first payload byte is 0x05 instead of the 0x01 used for plain writes.
            LogMfc.Debug("sendDaliCommand " + GetPortInfo(connector));
            byte transaction;
            if (this.sendCommand(OblerioDaliProtocolTypes.DWR, 0x00, new byte[5] { 0x05, 0x01, 0x10, command.DaliMid, command.DaliLow }, connector.Port.Trace, out transaction, connector))
            {
                // The slot is the one of this request's own transaction ID, even when another
                // send has moved the shared ID on since.
                int index = transaction - 128;
                // 100 polls of 10 ms give MainLoop about one second to fill the slot.
                int timeout = 100;
                if (trace)
                    LogMfc.Debug($"sendDaliCommand ({GetPortInfo(connector)}) idx:{index}");
                while (timeout > 0 && this.protocolConnectorIndices[index] == null)
                {
                    timeout--;
                    System.Threading.Thread.Sleep(10);
                }
                // If the reply arrived, setProtocolValue decodes it and clears the slot. If not,
                // the connector stays parked until sendCommand reuses the index 128 IDs later and
                // reports it through setPortError.
                if (this.protocolConnectorIndices[index] != null)
                    setProtocolValue((byte)index);
                LogMfc.Debug($"sendDaliCommand catch ({GetPortInfo(connector)}) idx:{index} timeout:{timeout}");
                // true when the reply arrived before the 100 polls ran out.
                return timeout > 0;
            }
            LogMfc.Debug($"sendDaliCommand ({GetPortInfo(connector)}) sendcommand(FALSE)");
            return false;
        }

        /// <summary>
        /// Sends the command.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="action">The action.</param>
        /// <param name="Data">The data.</param>
        /// <param name="trace">trace</param>
        /// <param name="transaction">The transaction ID this packet was sent with.</param>
        /// <param name="connector">The connector.</param>
        /// <returns></returns>
        private bool sendCommand(OblerioDaliProtocolTypes type, byte action, byte[] Data, bool trace, out byte transaction, PortConnector connector = null)
        {
            // Advances the ID before it is used: 0x80 becomes 0x81 and so on up to 0xFF, and the
            // next call wraps back to 0x80. IDs therefore cycle through 128 values, one per slot.
            if (this.OblerioTransactionID > 254)
                this.OblerioTransactionID = 0x80;
            else
                this.OblerioTransactionID++;
            transaction = this.OblerioTransactionID;
            byte[] arrData;
            int index = transaction - 0x80;
            if (index < 0 || index > portIndices.Length)
                LogMfc.Debug($"Wrong index {index}");
            else
            {
                // An occupied slot means the request sent 128 IDs earlier never got its reply, so
                // its connector is reported before being replaced. Sends without a connector leave
                // the slot as it was.
                if (portIndices[index] != null)
                    setPortError(portIndices[index]);
                if (connector != null)
                {
                    // The reply buffer is cleared before the connector is parked, so an old
                    // payload cannot be taken as this request's answer.
                    this.protocolConnectorIndices[index] = null;
                    this.portIndices[index] = connector;
                    if (this.trace)
                        LogMfc.Debug($"trace set P[{index}] " + GetPortInfo(connector));
                }
                else
                {
                    if (this.trace)
                        LogMfc.Debug($"trace reset P[{index}]");
                }
            }
            // Frame: 0x99, total length (payload + 7), its complement, type, byte 4 (payload
            // length for DWR, action otherwise), ID, payload, checksum. SYS action 0x04 with
            // payload {0x01} gives 8 bytes: 99 08 F7 01 04 ID 01 checksum.
            int len = Data.Length + 7;
            arrData = new byte[len];
            arrData[0] = 0x99;
            arrData[1] = (byte)len;
            arrData[2] = (byte)(255 - len);
            arrData[3] = (byte)type;
            if (type == OblerioDaliProtocolTypes.DWR)
                arrData[4] = (byte)Data.Length;
            else
                arrData[4] = action;
            arrData[5] = transaction;
            if (Data.Length != 0)
                Data.CopyTo(arrData, 6);

            bool flag;
            // The checksum is filled in last because it covers every earlier byte, including the
            // transaction ID.
            byte claculatedchecksum = calcCheckSum(arrData);
            arrData[arrData.Length - 1] = claculatedchecksum;
            this.ProtocolConnector.DiscardBuffer();
            // Only the write outcome is returned, never whether a reply came; the frame is logged
            // either way.
            flag = this.ProtocolConnector.WriteTimed(arrData, 1000);
            if (flag)
                LogMfc.TraceBytes(arrData, arrData.Length, $"Write {GetPortInfo(connector)} id={transaction} Type={action:X2}");
            else
                LogMfc.TraceBytes(arrData, arrData.Length, $"Write FAILED! {GetPortInfo(connector)} id={transaction} Type={action:X2}");
            return flag;
        }
        #endregion

        #endregion

        #endregion

        #region IComPortMfc
        #region Ausganssignale setzten

        /// <summary>
        /// Setzt eine Configuration fofr einen Port
        /// </summary>
        /// <param name="port">Der Port</param>
        /// <returns>
        /// true/false
        /// </returns>
        public ResultInfo SetPortConfig(BasicPortBaseMfc port)
        {
            // Accepted without sending anything; OK is returned.
            return ResultInfo.OK;
        }

        /// <summary>
        /// Disconnects the protocol connector.
        /// </summary>
        /// <returns></returns>
        public ResultInfo Disconnect()
        {
            // Errors while closing are swallowed. Once the connector reports closed, MainLoop
            // leaves its loop at its next check.
            if (ProtocolConnector != null)
            {
                try
                {
                    ProtocolConnector.Disconnect();
                }
                catch
                {
                }
            }
            return ResultInfo.OK;
        }

        /// <summary>
        /// Reconnects the protocol connector if it is closed.
        /// </summary>
        /// <returns></returns>
        public ResultInfo ReConnect()
        {
            // Only an existing connector is reopened, so before the first Connect nothing happens.
            // A new reader starts only if one was created before and has ended. OK is returned
            // whatever the outcome.
            if (ProtocolConnector != null && !ProtocolConnector.IsOpen())
                ProtocolConnector.Connect();
            // The receive loop has ended if the port was closed, so a new one is started once the
            // port is open again.
            if (ProtocolConnector != null && ProtocolConnector.IsOpen() && this.receiveThread != null && !this.receiveThread.IsAlive)
            {
                this.receiveThread = new Thread(new ThreadStart(MainLoop));
                this.receiveThread.Start();
            }
            return ResultInfo.OK;
        }

        /// <summary>
        /// Determines whether this instance can connect.
        /// </summary>
        /// <param name="oConnectInfo">The o connect information.</param>
        /// <returns></returns>
        public ResultInfo CanConnect(CommunicationInterface oConnectInfo)
        {
            // Returns OK without checking the given settings.
            return ResultInfo.OK;
        }

        /// <summary>
        /// Initializes the COM-Modul.
        /// </summary>
        /// <returns>
        /// false/true
        /// </returns>
        public ResultInfo Initialize(SchemaMfc schema)
        {
            // Returns OK without touching the schema.
            return ResultInfo.OK;
        }

        /// <summary>
        /// Sends the initial system commands to the gateway.
        /// </summary>
        private void setAllFree()
        {
            // Sends three SYS frames with actions 0x04 (payload 0x01), 0x05 and 0x03, each without
            // a connector and without waiting for a reply. Each frame still uses up one
            // transaction ID.
            this.sendCommand(OblerioDaliProtocolTypes.SYS, 0x04, new byte[1] { 0x01 }, false, out _);
            this.sendCommand(OblerioDaliProtocolTypes.SYS, 0x05, emptyData, false, out _);
            this.sendCommand(OblerioDaliProtocolTypes.SYS, 0x03, emptyData, false, out _);
        }

        /// <summary>
        /// Initializes the modul.
        /// </summary>
        /// <param name="modul">The modul.</param>
        /// <returns></returns>
        public ResultInfo InitializeModul(AnyModulMfc modul)
        {
            // The module is kept for StashChangedPort, which resolves addresses from external DALI
            // commands through it.
            this.modul = modul;
            return ResultInfo.OK;
        }

        /// <summary>
        /// Both module-type queries throw NotSupportedException on this port.
        /// </summary>
        public ResultInfo GetModulType(int timeout, ulong iAddress, out int iTorvonixType, out string strFirmware, out string strFullFirmware)
        {
            throw new System.NotSupportedException();
        }

        public ResultInfo GetFirstModulType(int timeout, out ulong iAddress, out int iTorvonixType, out string strFirmware, out string strFullFirmware)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Uns the initialize modul.
        /// </summary>
        /// <param name="modul">The modul.</param>
        /// <returns></returns>
        public ResultInfo UnInitializeModul(AnyModulMfc modul)
        {
            // Returns OK without releasing anything; the stored module is kept.
            return ResultInfo.OK;
        }

        /// <summary>
        /// Sets the value of the port.
        /// </summary>
        /// <param name="port">Der Port</param>
        /// <returns>
        /// true/false
        /// </returns>
        public ResultInfo SetPortValue(BasicPortBaseMfc port)
        {
            // Writes the port's Current connector.
            return this.SetPortValue(port, port.Current);
        }

        /// <summary>
        /// Sets the value of a port connector
        /// </summary>
        /// <param name="port">Der Port</param>
        /// <param name="connector">The connector.</param>
        /// <returns>
        /// true/false
        /// </returns>
        public ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
        {
            DaliCommandNumber daliCommand;
            // Nothing is sent when the connector has no value; OK is returned.
            if (connector.Value.HasValue)
            {
                byte daliAdress;
                DaliPortMfc oOblerioDaliPort = (DaliPortMfc)port;
                daliCommand = DaliCommandNumber.DirectArcPower;
                DaliProtocolTypes daliProtocolType = DaliProtocolTypes.DALIStandard16Bit;


                // Multi-sensor ports take the command and frame type from Config.Items[ConID −
                // 32]. Boolean connectors send only for values above zero, so a false value
                // returns OK without traffic.
                if (oOblerioDaliPort.ConfigType == (byte)DaliPortType.MultiSensor)
                {
                    if (((connector.ValueType != PortConnectorValueTypes.Boolean) || connector.Value.HasValueGT0))
                    {
                        if ((connector.ConID - 32) < oOblerioDaliPort.Config.Items.Length)
                        {
                            DaliPortConfigItem multiIn = oOblerioDaliPort.Config.Items[connector.ConID - 32];
                            if (multiIn != null)
                            {
                                daliCommand = multiIn.Command;
                                daliProtocolType = multiIn.Type;
                            }
                            else
                            {
                                connector.SetValueFromPin(NullReasons.CharacteristicError, true);
                                return ResultInfo.OK;
                            }
                        }
                        else
                        {
                            connector.SetValueFromPin(NullReasons.CharacteristicError, true);
                            return ResultInfo.OK;
                        }

                    }
                    else
                    {
                        return ResultInfo.OK;
                    }
                }
                else
                {
                    // Other ports pick the command by connector. OnAndStepUp, StepDownAndOff and
                    // Switch send only for values above zero. OnOff maps values above zero to
                    // RecallMaxLevel and other values to Off. Unlisted connectors keep
                    // DirectArcPower.
                    switch ((DaliPortMfc.Connectors)connector.ConID)
                    {
                        case DaliPortMfc.Connectors.OnDimmUp:
                            daliCommand = DaliCommandNumber.RecallMaxLevel;
                            break;
                        case DaliPortMfc.Connectors.OffDimmDown:
                            daliCommand = DaliCommandNumber.Off;
                            break;
                        case DaliPortMfc.Connectors.OnOff:
                            if (connector.Value.HasValueGT0)
                                daliCommand = DaliCommandNumber.RecallMaxLevel;
                            else
                                daliCommand = DaliCommandNumber.Off;
                            break;
                        case DaliPortMfc.Connectors.OnAndStepUp:
                            if (connector.Value.HasValueGT0)
                                daliCommand = DaliCommandNumber.OnAndStepUp;
                            else
                                return ResultInfo.OK;
                            break;
                        case DaliPortMfc.Connectors.StepDownAndOff:
                            if (connector.Value.HasValueGT0)
                                daliCommand = DaliCommandNumber.StepDownAndOff;
                            else
                                return ResultInfo.OK;
                            break;
                        case DaliPortMfc.Connectors.Percentage:
                            daliCommand = DaliCommandNumber.DirectArcPower;
                            break;
                        case DaliPortMfc.Connectors.Switch:
                            if (connector.Value.HasValueGT0)
                                daliCommand = DaliCommandNumber.GoToScene0;
                            else
                                return ResultInfo.OK;
                            break;
                    }
                }


                // The connector value, cast to byte, is passed to Create as the command argument;
                // 12.7, for example, becomes 12.
                daliAdress = (byte)port.MAddress;

                if (connector.Value.HasValue)
                {
                    try
                    {
                        daliAdress = DaliCommandGenerator.GetDaliAdressFromMAdress(port, daliAdress);
                        DaliPortType oblerioPortType = (DaliPortType)port.ConfigType;
                        DaliCommand dali = DaliCommandGenerator.Create(daliProtocolType, daliCommand, oblerioPortType, daliAdress, (byte)connector.Value.Value);
                        // Sent without waiting for a reply. A failed write or a TimeoutException
                        // leads to the ComPortCommandError below, and other exceptions are
                        // swallowed with the same result.
                        if (this.sendDaliCommand(dali, port.Trace))
                        {
                            return ResultInfo.OK;
                        }
                    }
                    catch (TimeoutException)
                    {
                        LogMfc.Debug(string.Format("Port {0}:{1}:{2}:{3} has Problem with '{4}'", port.Modul.Address, port.Name, (DaliPortType)port.ConfigType, daliAdress, daliCommand));

                    }
                    catch (Exception)
                    {

                    }
                    return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { string.Format("Modul-Address: {0} | Port-Name: {1} | Type: {2} MAddress: {3} does not answer to command: {4}", port.Modul.Address, port.Name, (DaliPortType)port.ConfigType, daliAdress, daliCommand) }, true);
                }
            }
            return ResultInfo.OK;
        }
        #endregion Ausganssignale setzten


        /// <summary>
        /// Initiates a dimming process.
        /// </summary>
        /// <param name="port">Port name</param>
        /// <param name="connector">Value for dimming (Up or Down)</param>
        /// <returns>ResultInfo OK if doing function</returns>
        public ResultInfo StartDimming(BasicPortBaseMfc port, PortConnector connector)
        {
            // ReConnect runs first so the dimming thread starts with an open port and a running
            // reader.
            if (this.ReConnect().CanContinue)
            {
                try
                {
                    // isDimming is one field for the whole instance and every dimming thread tests
                    // it. StopDimming on any connector ends all running dimming loops, and a new
                    // start sets it for all of them.
                    this.isDimming = true;
                    // The thread is not kept. It ends on its own when isDimming is cleared, after
                    // 110 rounds, or after a failure.
                    new Thread(new ParameterizedThreadStart(dimmingFunction)).Start(connector);
                    return ResultInfo.OK;
                }
                catch (Exception exception)
                {
                    return new ResultInfo(exception, IComPortMfcConst.CommandErrors.StartDimming);
                }
            }
            else
            {
                return new ResultInfo(SystemMessageId.CantConnect, new string[] { RS232_Constants.ConnectionErrors.CouldNotConnect + this.ConnectInfo.DetailName });
            }
        }

        /// <summary>
        /// Stops the dimming process
        /// </summary>
        /// <param name="port">Port name</param>
        /// <param name="connector">Value for dimming (Up or Down)</param>
        /// <returns>ResultInfo OK if doing function</returns>
        public ResultInfo StopDimming(BasicPortBaseMfc port, PortConnector connector)
        {
            try
            {
                // Only clears the flag; the running thread notices at the end of its current
                // round, after one send and a 200 ms pause.
                this.isDimming = false;
                return ResultInfo.OK;
            }
            catch (Exception exception)
            {
                return new ResultInfo(exception, IComPortMfcConst.CommandErrors.StopDimming);
            }
        }

        /// <summary>
        /// Dimmings the function.
        /// </summary>
        /// <param name="portobj">The portobj.</param>
        private void dimmingFunction(object portobj)
        {
            DaliPortMfc port;
            PortConnector con;
            byte daliAdress;
            DoubleN val;
            DaliCommandNumber daliCommand;
            // count limits the loop to 110 rounds of sending and a 200 ms pause, about 22 seconds
            // plus send time.
            int count = 110;

            con = (PortConnector)portobj;
            port = (DaliPortMfc)con.Port;

            daliCommand = DaliCommandNumber.DirectArcPower;

            DaliProtocolTypes daliProtocolType = DaliProtocolTypes.DALIStandard16Bit;

            // OnDimmUp repeats Up and OffDimmDown repeats Down; other connectors repeat
            // DirectArcPower with the connector value.
            switch ((DaliPortMfc.Connectors)con.ConID)
            {
                case DaliPortMfc.Connectors.OnDimmUp:
                    daliCommand = DaliCommandNumber.Up;
                    break;
                case DaliPortMfc.Connectors.OffDimmDown:
                    daliCommand = DaliCommandNumber.Down;
                    break;
            }

            daliAdress = (byte)port.MAddress;


            val = con.Value;

            // Without a connector value the thread ends at once without sending.
            if (val.HasValue)
            {
                try
                {
                    daliAdress = DaliCommandGenerator.GetDaliAdressFromMAdress(port, daliAdress);
                    DaliCommand dali = DaliCommandGenerator.Create(daliProtocolType, daliCommand, (DaliPortType)port.ConfigType, daliAdress, (byte)con.Value.Value);
                    bool flag = false;
                    // flag records that the one preparatory command has been sent; after that,
                    // only the repeated command goes out in each round.
                    do
                    {
                        try
                        {
                            if (!flag)
                            {
                                val = port.Value.Value;
                                // When dimming up while the port value is above 0 and below 150,
                                // Off is sent once before the Up commands.
                                if (val.HasValueGT0 && val.Value < 150.0 && con.ConID == (byte)DaliPortMfc.Connectors.OnDimmUp)
                                {
                                    DaliCommand dali2 = DaliCommandGenerator.Create(daliProtocolType, DaliCommandNumber.Off, (DaliPortType)port.ConfigType, daliAdress, (byte)con.Value.Value);
                                    if (sendDaliCommand(dali2, port.Trace))
                                        flag = true;
                                }
                            }
                            if (!flag)
                            {
                                val = port.Value.Value;
                                // When dimming down while the port value is not above zero,
                                // OnAndStepUp is sent once before the Down commands.
                                if (!val.HasValueGT0 && con.ConID == (byte)DaliPortMfc.Connectors.OffDimmDown)
                                {
                                    DaliCommand dali2 = DaliCommandGenerator.Create(daliProtocolType, DaliCommandNumber.OnAndStepUp, (DaliPortType)port.ConfigType, daliAdress, (byte)con.Value.Value);
                                    if (sendDaliCommand(dali2, port.Trace))
                                        flag = true;
                                }
                            }
                            // The main command is sent in every round, including the round in
                            // which the preparatory command went out.
                            sendDaliCommand(dali, port.Trace);

                        }
                        catch (TimeoutException)
                        {
                            LogMfc.Debug(string.Format("Port {0}:{1}:{2}:{3} has Problem with '{4}'", port.Modul.Address, port.Name, (DaliPortType)port.ConfigType, daliAdress, daliCommand));
                            // A failure clears the shared flag, which also ends every other
                            // dimming thread of this instance.
                            this.isDimming = false;
                        }
                        catch (Exception)
                        {
                            this.isDimming = false;
                        }
                        count--;
                        Thread.Sleep(200);
                    }
                    while (this.isDimming && count > 0);
                }
                catch (Exception)
                {

                    LogMfc.Debug(string.Format("Port {0}:{1}:{2}:{3} has Problem with '        '", port.Modul.Address, port.Name, (DaliPortType)port.ConfigType, daliAdress, daliCommand));
                }
            }
        }

        /// <summary>
        /// Starts the blinking of the specified port.
        /// </summary>
        /// <param name="port">The indexed port.</param>
        /// <param name="connector">The value for the dedicated port</param>
        /// <returns>ResultInfo OK if doing function</returns>
        public ResultInfo StartBlinking(BasicPortBaseMfc port, PortConnector connector)
        {
            if (this.ReConnect().CanContinue)
            {
                try
                {
                    // isBlinking is shared by all blinking threads of this instance, so one
                    // StopBlinking call stops them all.
                    this.isBlinking = true;
                    new Thread(new ParameterizedThreadStart(blinkingFunction)).Start(connector);
                    return ResultInfo.OK;
                }
                catch (Exception exception)
                {
                    return new ResultInfo(exception, IComPortMfcConst.CommandErrors.StartBlinking);
                }
            }
            else
            {
                return new ResultInfo(SystemMessageId.CantConnect, new string[] { RS232_Constants.ConnectionErrors.CouldNotConnect + this.ConnectInfo.DetailName });
            }
        }

        /// <summary>
        /// Stops the blinking of the specified port.
        /// </summary>
        /// <param name="port">The indexed port.</param>
        /// <param name="connector">The value for the dedicated port</param>
        /// <returns>ResultInfo OK if doing function</returns>
        public ResultInfo StopBlinking(BasicPortBaseMfc port, PortConnector connector)
        {
            try
            {
                // Only clears the flag; the running thread finishes its current on/off cycle
                // before ending.
                this.isBlinking = false;
                return ResultInfo.OK;
            }
            catch (Exception exception)
            {
                return new ResultInfo(exception, IComPortMfcConst.CommandErrors.StopBlinking);
            }
        }

        /// <summary>
        /// Handles Blinking
        /// </summary>
        /// <param name="portobj">The portobj.</param>
        private void blinkingFunction(object portobj)
        {
            DaliPortMfc port;
            byte daliAdress;
            PortConnector con = (PortConnector)portobj;
            port = (DaliPortMfc)con.Port;

            // daliCommand appears only in log text; the loop sends the prepared on and off
            // commands.
            DaliCommandNumber daliCommand = DaliCommandNumber.DirectArcPower;

            DaliProtocolTypes daliProtocolType = DaliProtocolTypes.DALIStandard16Bit;

            daliAdress = (byte)port.MAddress;

            if (con.Value.HasValue)
            {
                try
                {
                    daliAdress = DaliCommandGenerator.GetDaliAdressFromMAdress(port, daliAdress);
                    // on is RecallMaxLevel and off is Off, both built once with the connector
                    // value as their argument.
                    DaliCommand on = DaliCommandGenerator.Create(daliProtocolType, DaliCommandNumber.RecallMaxLevel, (DaliPortType)port.ConfigType, daliAdress, (byte)con.Value.Value);
                    DaliCommand off = DaliCommandGenerator.Create(daliProtocolType, DaliCommandNumber.Off, (DaliPortType)port.ConfigType, daliAdress, (byte)con.Value.Value);
                    // Each round sends on, waits 1000 ms, sends off, then waits again while
                    // isBlinking stays set. The do-while always runs one full cycle, and with no
                    // round limit only StopBlinking or a failure ends it.
                    do
                    {
                        try
                        {
                            sendDaliCommand(on, port.Trace);
                        }
                        catch (TimeoutException)
                        {
                            LogMfc.Debug(string.Format("Port {0}:{1}:{2}:{3} has Problem with '{4}'", port.Modul.Address, port.Name, (DaliPortType)port.ConfigType, daliAdress, daliCommand));
                            this.isBlinking = false;
                        }
                        catch (Exception)
                        {
                            // A failure clears the shared isBlinking, stopping every blinking
                            // thread after its current cycle.
                            this.isBlinking = false;
                        }
                        Thread.Sleep(1000);
                        try
                        {
                            sendDaliCommand(off, port.Trace);
                        }
                        catch (TimeoutException)
                        {
                            LogMfc.Debug(string.Format("Port {0}:{1}:{2}:{3} has Problem with '{4}'", port.Modul.Address, port.Name, (DaliPortType)port.ConfigType, daliAdress, daliCommand));
                            this.isBlinking = false;
                        }
                        catch (Exception)
                        {
                            this.isBlinking = false;
                        }
                        // The last pause is skipped once the flag is cleared, so the thread ends
                        // right after the off command.
                        if (this.isBlinking)
                            Thread.Sleep(1000);
                    }
                    while (this.isBlinking);
                }
                catch (Exception)
                {
                    LogMfc.Debug(string.Format("Port {0}:{1}:{2}:{3} has Problem with '        '", port.Modul.Address, port.Name, (DaliPortType)port.ConfigType, daliAdress, daliCommand));
                }
            }
        }

        /// <summary>
        /// Adds to group specified port
        /// </summary>
        /// <param name="port">The indexed port.</param>
        /// <param name="connector">The value for the dedicated port</param>
        /// <returns>ResultInfo OK if doing function</returns>
        public ResultInfo AddToGroup(BasicPortBaseMfc port, PortConnector connector)
        {
            if (this.ReConnect().CanContinue)
            {
                try
                {
                    DaliPortMfc DaliPort = (DaliPortMfc)connector.Port;
                    DaliCommandNumber damCom = DaliCommandNumber.DirectArcPower;

                    DaliProtocolTypes daliProtocolType = DaliProtocolTypes.DALIStandard16Bit;

                    // The command is always AddToGroup0, and the connector value, cast to byte, is
                    // given to Create as its argument.
                    damCom = DaliCommandNumber.AddToGroup0;



                    byte damAddr = (byte)DaliPort.MAddress;
                    // Without a connector value nothing is sent and OK is returned.
                    if (connector.Value.HasValue)
                    {
                        try
                        {
                            damAddr = DaliCommandGenerator.GetDaliAdressFromMAdress(DaliPort, damAddr);
                            DaliCommand dali = DaliCommandGenerator.Create(daliProtocolType, damCom, (DaliPortType)DaliPort.ConfigType, damAddr, (byte)connector.Value.Value);
                            // The non-short-circuit & sends the second copy even when the first
                            // write fails; OK needs both writes to succeed.
                            if (this.sendDaliCommand(dali, DaliPort.Trace) &
                                this.sendDaliCommand(dali, DaliPort.Trace))
                            {
                                return ResultInfo.OK;
                            }
                        }
                        catch (TimeoutException)
                        {
                            LogMfc.Debug(string.Format("Port {0}:{1}:{2}:{3} has Problem with '{4}'", DaliPort.Modul.Address, DaliPort.Name, (DaliPortType)DaliPort.ConfigType, damAddr, damCom));

                        }
                        catch (Exception)
                        {
                            LogMfc.Debug(string.Format("Port {0}:{1}:{2}:{3} has Problem with '        '", DaliPort.Modul.Address, DaliPort.Name, (DaliPortType)DaliPort.ConfigType, damAddr, damCom));
                        }
                        // Reached after a failed write or any exception; the message shows the
                        // DALI address after mapping.
                        return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { string.Format("Modul-Address: {0} | Port-Name: {1} | Type: {2} MAddress: {3} does not answer to command: {4}", DaliPort.Modul.Address, DaliPort.Name, (DaliPortType)DaliPort.ConfigType, damAddr, damCom) }, true);
                    }


                    return ResultInfo.OK;
                }
                catch (Exception exception)
                {
                    return new ResultInfo(exception, IComPortMfcConst.CommandErrors.AddToGroup);
                }
            }
            else
            {
                return new ResultInfo(SystemMessageId.CantConnect, new string[] { RS232_Constants.ConnectionErrors.CouldNotConnect + this.ConnectInfo.DetailName });
            }
        }

        /// <summary>
        /// Removes from group specified port
        /// </summary>
        /// <param name="port">The indexed port.</param>
        /// <param name="connector">The value for the group port</param>
        /// <param name="group">The group.</param>
        /// <returns>ResultInfo OK if doing function</returns>
        public ResultInfo RemoveFromGroup(BasicPortBaseMfc port, PortConnector connector, double group)
        {
            if (this.ReConnect().CanContinue)
            {
                try
                {
                    DaliPortMfc DaliPort = (DaliPortMfc)connector.Port;
                    DaliCommandNumber damCom = DaliCommandNumber.DirectArcPower;

                    DaliProtocolTypes daliProtocolType = DaliProtocolTypes.DALIStandard16Bit;

                    // RemoveFromGroup0 is built with group, cast to byte, as its argument. Unlike
                    // AddToGroup, no connector value is required.
                    damCom = DaliCommandNumber.RemoveFromGroup0;

                    byte damAddr = (byte)DaliPort.MAddress;
                    try
                    {
                        damAddr = DaliCommandGenerator.GetDaliAdressFromMAdress(DaliPort, damAddr);
                        DaliCommand dali = DaliCommandGenerator.Create(daliProtocolType, damCom, (DaliPortType)DaliPort.ConfigType, damAddr, (byte)group);
                        // As in AddToGroup, both copies are always sent and both must be written
                        // for OK.
                        if (this.sendDaliCommand(dali, DaliPort.Trace) &
                            this.sendDaliCommand(dali, DaliPort.Trace))
                        {
                            return ResultInfo.OK;
                        }
                    }
                    catch (TimeoutException)
                    {
                        LogMfc.Debug(string.Format("Port {0}:{1}:{2}:{3} has Problem with '{4}'", DaliPort.Modul.Address, DaliPort.Name, (DaliPortType)DaliPort.ConfigType, damAddr, damCom));

                    }
                    catch (Exception)
                    {
                        LogMfc.Debug(string.Format("Port {0}:{1}:{2}:{3} has Problem with '        '", DaliPort.Modul.Address, DaliPort.Name, (DaliPortType)DaliPort.ConfigType, damAddr, damCom));
                    }
                    return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { string.Format("Modul-Address: {0} | Port-Name: {1} | Type: {2} MAddress: {3} does not answer to command: {4}", DaliPort.Modul.Address, DaliPort.Name, (DaliPortType)DaliPort.ConfigType, damAddr, damCom) }, true);

                }
                catch (Exception exception)
                {
                    return new ResultInfo(exception, IComPortMfcConst.CommandErrors.RemoveFromGroup);
                }
            }
            else
            {
                return new ResultInfo(SystemMessageId.CantConnect, new string[] { RS232_Constants.ConnectionErrors.CouldNotConnect + this.ConnectInfo.DetailName });
            }
        }
        #endregion IComPortMfc

        #endregion
    }
}
