/*
 * Serves Modbus TCP requests as a slave. TCPHandler listens on a port and accepts clients. Each
 * client gets its own receive buffer and its own chain of asynchronous reads. ReadRequest splits
 * each byte stream into frames using the length in every MBAP header, keeps partial frames for the
 * next read and raises DataReceived once per complete frame. ModbusSlaveTCP handles that event: it
 * decodes the unit id, function code and starting address, filters by slave address and function
 * code, builds the answer through the base-class Answer methods and writes it back with an MBAP
 * header in front. Start, Stop and request handling all share one lock object, so they never run
 * at the same time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication.Modbus;
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Communication.Modbus
{
    public partial class ModbusSlaveTCP : ModbusSlaveBase
    {
        /// <summary>
        /// Owns the listener and all client connections; it is created once in the constructor and
        /// reused by every Start and Stop.
        /// </summary>
        private TCPHandler mTcpHandler;
        /// <summary>
        /// Serializes Start, Stop and request handling, because read callbacks from several clients
        /// may arrive concurrently.
        /// </summary>
        TraceLockObject lockObject = new TraceLockObject("23");

        /// <summary>
        /// The handler is built and wired here but not started, so no port is opened until Start
        /// calls Connect; the port-only handler constructor accepts clients from any host.
        /// </summary>
        public ModbusSlaveTCP(int slaveAddress, int port)
        {
            _slaveAddress = slaveAddress;
            mTcpHandler = new TCPHandler(port);
            mTcpHandler.DataReceived += ModbusSlaveTCP_DataReceived;
        }

        byte[] readBuf = new byte[110];

        /// <summary>
        /// Stores the schema, clears _registerPortMapping and starts listening; failures such as a
        /// port already in use are only logged, so callers learn of them through IsRunning.
        /// </summary>
        public override void Start(SchemaMfc schema)
        {
            MonitorExt.Enter(lockObject);
            try
            {
                _schema = schema;
                Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("สั่งให้ TCP " + schema.ModbusSlaveAddress);
                _registerPortMapping.Clear();
                mTcpHandler.Connect();
            }
            catch (Exception ex)
            {
                LogMfc.Debug("Start TCP error " + ex.Message);
            }
            finally
            {
                Monitor.Exit(lockObject);
            }
        }

        /// <summary>
        /// Stop the ModbusSlave.
        /// </summary>
        public override void Stop()
        {
            MonitorExt.Enter(lockObject);
            try
            {
                LogMfc.Debug("Stop TCP");
                // Closes every client stream and stops the listener; exceptions from it are logged
                // here and not passed on.
                mTcpHandler.Disconnect();
            }
            catch (Exception ex)
            {
                LogMfc.Debug("Stop TCP error " + ex.Message);
            }
            finally
            {
                Monitor.Exit(lockObject);
            }
        }

        /// <summary>
        /// Is ModbusSlave started.
        /// </summary>
        /// <returns>true if started, false otherwise</returns>
        public override bool IsRunning()
        {
            // Reflects the handler's open flag, which Connect sets and which Disconnect or a
            // failed accept clears; it says nothing about whether any client is connected.
            return (mTcpHandler != null) && mTcpHandler.IsOpen();
        }

       

        /// <summary>
        /// Called while receiving data.
        /// </summary>
        /// <param name="stream">NetworkStream</param>
        /// <param name="message">modbus message</param>
        /// <param name="bytes">bytes</param>
        void ModbusSlaveTCP_DataReceived(NetworkStream stream, ModbusMessage message, byte[] bytes)
        {
            MonitorExt.Enter(lockObject);
            try
            {
                // bytes is the frame after the 6-byte MBAP header: unit id, function code, then
                // the function's data, so for every supported function bytes[2] and bytes[3] hold
                // the starting address; ReadRequest only dispatches frames of at least 6 bytes, so
                // these indexes are in range.
                message.slaveAddress = bytes[0];
                message.functionCode = bytes[1];
                var b = new byte[2];
                // The address is big-endian on the wire, and swapping the two bytes before copying
                // into a UInt16 gives the right value on a little-endian host; for example
                // bytes[2]=0x01 and bytes[3]=0x02 give 0x0102 = 258.
                b[0] = bytes[3];
                b[1] = bytes[2];
                var s = new UInt16[1];
                System.Buffer.BlockCopy(b, 0, s, 0, 2);
                message.startingAdress = s[0];

                // Frames for another unit are dropped silently; unit 0 passes this filter, but
                // HandleRequest only answers when the unit id equals _slaveAddress, so such a
                // frame gets no reply.
                if ((message.slaveAddress != _slaveAddress) && (message.slaveAddress != 0))
                    return;


                // Unsupported function codes get no exception response, so the client only sees
                // its own timeout.
                if (IsValidFunctionCode(message.functionCode))
                    ModbusSlaveTCP_HandleRequest(stream, message, bytes);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed here, so the read loop for this client carries
                // on with its next frame.
                LogMfc.DebugExc("เกิดความผิดที่ ModbusSlaveTCP_DataReceived", ex);
            }
            finally
            {
                Monitor.Exit(lockObject);
            }
        }


        /// <summary>
        /// Accepts the four functions handled below: 3 and 4 read holding and input registers, 6
        /// writes one register, and 0x10 (16) writes several.
        /// </summary>
        private bool IsValidFunctionCode(byte funCode)
        {
            if ((funCode == 3) || (funCode == 4) || (funCode == 6) || (funCode == 0x10))
                return true;

            return false;
        }


        /// <summary>
        /// Restarts the listener: Disconnect closes all client streams and stops it, then Connect
        /// starts it again and posts a new accept.
        /// </summary>
        private void ModbusSlaveTCP_CloseConnection()
        {
            LogMfc.Debug("Modbus Slave Close client connection");
            mTcpHandler.Disconnect();
            mTcpHandler.Connect();
        }

        private void ModbusSlaveTCP_HandleRequest(NetworkStream stream, ModbusMessage message, byte[] bytes)
        {
            try
            {
                // The trace prints each byte of the frame as a decimal number followed by a space.
                if(Trace)
                {
                    var strTrace = string.Empty;
                    for (var n = 0; n < bytes.Length; n++)
                        strTrace += bytes[n] + " ";
                    LogMfc.Debug("Modbus Slave Request " + strTrace);
                }

                var slaveAddress = bytes[0];
                var functionCode = bytes[1];

                switch (functionCode)
                {
                    case 3:
                    case 4:
                        {
                            // The base-class answer methods take the request as ints: unit id,
                            // function code, then address high and low and quantity high and low.
                            int[] SlaveIn = { slaveAddress, functionCode, bytes[2], bytes[3], bytes[4], bytes[5] };
                            if (SlaveIn[0] == _slaveAddress)
                            {
                                byte[] Outvalue = AnswerRead_Register(SlaveIn, functionCode, true);
                                SendMessageAnswer(stream, message, Outvalue);
                            }
                        }
                        break;
                    case 6:
                        {
                            // For function 6 the last two bytes hold the value to write instead of
                            // a quantity.
                            int[] SlaveIn = { slaveAddress, functionCode, bytes[2], bytes[3], bytes[4], bytes[5] };
                            if (SlaveIn[0] == _slaveAddress)
                            {
                                var OutSlave = AnswerWrite_Single_Registers(SlaveIn, true);
                                SendMessageAnswer(stream, message, OutSlave);
                            }
                        }
                        break;
                    case 0x10:
                        {
                            // Function 16 carries a byte count and a variable number of register
                            // values, so the whole frame is copied instead of six fixed bytes.
                            var SlaveIn = new int[bytes.Length];
                            for (var n = 0; n < SlaveIn.Length; n++)
                            {
                                SlaveIn[n] = bytes[n];
                            }
                            if (SlaveIn[0] == _slaveAddress)
                            {
                                var OutSlave = AnswerWrite_Multiple_Registers(SlaveIn, true);
                                SendMessageAnswer(stream, message, OutSlave);
                            }
                            break;
                        }
                }
            }
            catch (SystemException msgExp)
            {
                // Only SystemException is caught here; anything else reaches the catch in
                // DataReceived.
                LogMfc.Debug("Exception while processing Modbus message: " + msgExp.Message);
            }
        }

        private void SendMessageAnswer(NetworkStream stream, ModbusMessage message, byte[] myMessage)
        {
            // A null or empty answer sends nothing, so the client receives no reply for that
            // request.
            if (myMessage != null && myMessage.Length != 0)
            {
                try
                {
                    // The reply is a 6-byte MBAP header followed by the answer, and the header's
                    // length field is myMessage.Length, which counts the unit id and every byte
                    // after it.
                    var newMessage = new byte[myMessage.Length + 6];
                    var h = new UInt16[1];
                    var temp = new byte[2];

                    // Transaction and protocol ids are copied from the request so the client can
                    // pair the reply; each ushort is written high byte first, which the swap of
                    // temp[1] and temp[0] achieves on a little-endian host.
                    h[0] = message.transactionIdentifier;
                    System.Buffer.BlockCopy(h, 0, temp, 0, 2);
                    newMessage[0] = temp[1];
                    newMessage[1] = temp[0];

                    h[0] = message.protocolIdentifier;
                    System.Buffer.BlockCopy(h, 0, temp, 0, 2);
                    newMessage[2] = temp[1];
                    newMessage[3] = temp[0];

                    // For example, a 7-byte answer gives 0 and 7 in bytes 4 and 5 and a 13-byte
                    // frame in all.
                    h[0] = (UInt16) myMessage.Length;
                    System.Buffer.BlockCopy(h, 0, temp, 0, 2);
                    newMessage[4] = temp[1];
                    newMessage[5] = temp[0];

                    myMessage.CopyTo(newMessage, 6);

                    // The write runs on the client's read-callback thread while the slave's lock
                    // is held, so requests from other clients wait until it returns or throws.
                    stream.Write(newMessage, 0, newMessage.Length);

                    if (Trace)
                    {
                        var stringBuilder = new StringBuilder();
                        for (var n = 0; n < newMessage.Length; n++)
                        {
                            stringBuilder.Append(newMessage[n]);
                            stringBuilder.Append(' ');
                        }

                        if (Trace)
                            LogMfc.Debug("Modbus Slave Response " + stringBuilder);
                    }
                }
                catch (SystemException msgExp)
                {
                    LogMfc.Debug("SendMessageAnswer Exception while sending Modbus answer message: " + msgExp.Message);
                }
            }
        }

        /// <summary>
        /// Builds a Modbus exception answer: unit id, function code with the high bit set by adding
        /// 128 (3 becomes 131, 0x83), then the exception code; Convert.ToByte throws
        /// OverflowException for a unit id above 255 or a function code above 127.
        /// </summary>
        protected override byte[] AnswerException(int msgExceptionSlave, int msgExceptioncode, byte ExceptionCode)
        {
            var ok = new byte[3];
            ok[0] = Convert.ToByte(msgExceptionSlave);
            ok[1] = Convert.ToByte(msgExceptioncode + 128);
            ok[2] = ExceptionCode;
            return ok;
        }

        /////////////////////////////////////////////////////////////////////////////
        // nested types

        /// <summary>
        /// Header and addressing data of a received Modbus TCP message.
        /// </summary>
        public class ModbusMessage
        {
            /// <summary>
            /// When was message received ?
            /// </summary>
            public DateTime timeStamp;
            /// <summary>
            /// Request or response ?
            /// </summary>
            public bool request;
            /// <summary>
            /// This header field is used for transaction pairing. 
            /// The MODBUS server copies in the response the value received in the request. 
            /// </summary>
            public ushort transactionIdentifier;
            /// <summary>
            /// Value of the protocol identifier. 0x0 for Modbus.
            /// </summary>
            public ushort protocolIdentifier;
            /// <summary>
            /// Length
            /// </summary>
            public ushort length;
            /// <summary>
            /// Modbus slave address
            /// </summary>
            public byte slaveAddress;
            /// <summary>
            /// Modbus function code
            /// </summary>
            public byte functionCode;
            /// <summary>
            /// Modbus starting address
            /// </summary>
            public ushort startingAdress;
            /// <summary>
            /// Constructor.
            /// </summary>
            public ModbusMessage()
            {
            }
        }


        public partial class TCPHandler
        {
            /// <summary>
            /// Receives the client's stream for the reply, a message whose MBAP header fields are
            /// already filled in, and the frame from the unit id onward.
            /// </summary>
            public delegate void DataReceivedDelegate(NetworkStream stream, ModbusMessage message, byte[] bytes);

            /// <summary>
            /// Raised synchronously from ReadRequest for each complete frame; the next read for
            /// that client is posted only after the handlers return.
            /// </summary>
            public event DataReceivedDelegate DataReceived;
            private TcpListener tcpListener;
            /// <summary>
            /// Holds the count returned by NewClientConnected on each read; closing a client does
            /// not change it.
            /// </summary>
            private int count;
            /// <summary>
            /// When set, only clients whose remote host string equals this value are kept; null
            /// accepts all. The listener itself still binds to every interface.
            /// </summary>
            public string ipAddress;
            /// <summary>
            /// In milliseconds; it is applied to each client socket and stream, and 100 times this
            /// value decides when an idle handler is pruned from dataQueue.
            /// </summary>
            private int _receiveTimeout;
            private int _port;
            /// <summary>
            /// True from a successful Connect until Disconnect or a failed client setup;
            /// AcceptTcpClient posts a new accept only while it is true.
            /// </summary>
            private bool bOpen;

            public TCPHandler(int port) : this(null, port)
            {
            }

            public int NumberOfConnectedClients
            {
                get { return count; }
                set { count = value; }
            }

            public int ReceiveTimeout
            {
                get
                {
                    return _receiveTimeout;
                }
                set
                {
                    _receiveTimeout = value;
                }
            }
            public TCPHandler(string ipAddress, int port)
            {
                this.ipAddress = ipAddress;
                ReceiveTimeout = 4000;
                SetPort(port);
                tcpListener = new TcpListener(IPAddress.Any, Port);
                bOpen = false;
            }


            public int Port
            {
                get { return _port; }
            }

            private void SetPort(int value)
            {
                _port = value;
            }




            /// <summary>
            /// Open MODBUS TCP connection.
            /// </summary>
            public void Connect()
            {
                try
                {
                    // Start can throw, for example a SocketException when the port is in use; the
                    // flag is then cleared and the error only logged.
                    tcpListener.Start();
                    bOpen = true;
                    // Only one accept is outstanding at a time; each AcceptTcpClient call posts
                    // the next one.
                    tcpListener.BeginAcceptTcpClient(AcceptTcpClient, null);
                    Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("Modbus TCPhandler is Connect  port" + Port);
                }
                catch (Exception expn)
                {
                    bOpen = false;
                    Lorralor.Assemble.Model.Compatibility.LogMfc.DebugExc("Modbus TCPhandler Could not start TCP listener on port " + Port, expn);
                }
            }

            public bool IsOpen()
            {
                return bOpen;
            }

            // Called when a TCP client is connecting to the MODBUS TCP server
            private void AcceptTcpClient(IAsyncResult ar)
            {
                // This instance is replaced by the client returned from EndAcceptTcpClient.
                var tcpClient = new TcpClient();
                string clientIpAddress;
                DataHandler c;
                try
                {
                    tcpClient = tcpListener.EndAcceptTcpClient(ar);
                    tcpClient.ReceiveTimeout = ReceiveTimeout;
                    // RemoteEndPoint formats as host and port joined by a colon, and the filter
                    // below compares only the part before the first colon.
                    clientIpAddress = tcpClient.Client.RemoteEndPoint.ToString();

                    if (ipAddress != null)
                    {
                        clientIpAddress = clientIpAddress.Split(':')[0];

                        if ((clientIpAddress != ipAddress))
                        {
                            // A rejected client is closed right away and the accept loop is
                            // re-armed so other clients can still connect.
                            tcpClient.Client.Disconnect(false);
                            tcpClient.Close();
                            if (bOpen)
                                tcpListener.BeginAcceptTcpClient(AcceptTcpClient, null);
                            return;
                        }
                    }

                    LogMfc.Debug("Connected client: " + clientIpAddress + ":502");
                }
                catch (ObjectDisposedException)
                {
                    // Once Disconnect stops the listener, the pending accept completes with this
                    // exception; returning without re-arming ends the accept loop.
                    LogMfc.Debug("TcpListener is disposed or stopped. Port: " + Port);
                    return;
                }
                catch (Exception expn)
                {
                    // Any other accept failure is logged and the loop re-armed while open, so one
                    // bad connection does not stop the server.
                    LogMfc.DebugExc("Modbus TCPhandler exception " + Port, expn);
                    try
                    {
                        if (bOpen)
                            tcpListener.BeginAcceptTcpClient(AcceptTcpClient, null);
                    }
                    catch (Exception ex)
                    {
                        LogMfc.DebugExc("Modbus TCPhandler Could not BeginAcceptTcpClient on port " + Port, ex);
                    }
                    return;
                }

                try
                {
                    if (bOpen)
                    {
                        // The next accept is posted before this client is served, so new clients
                        // can connect while this one is being read.
                        tcpListener.BeginAcceptTcpClient(AcceptTcpClient, null);
                        c = new DataHandler(tcpClient);
                        var stream = c.GetStream();
                        stream.ReadTimeout = ReceiveTimeout;
                        // The first read fills the whole buffer from offset 0; from then on
                        // ReadRequest keeps one read outstanding for this client at a time.
                        stream.BeginRead(c.Data, 0, c.Data.Length, ReadRequest, c);
                    }
                }
                catch (Exception expn)
                {
                    // A failure here, including one from posting the next accept, clears the open
                    // flag, so IsRunning reports false and later accepts are not re-armed.
                    bOpen = false;
                    Lorralor.Assemble.Model.Compatibility.LogMfc.DebugExc("Modbus TCPhandler Could not BeginAcceptTcpClient on port " + Port, expn);
                }
            }

            /*
             * Synchronized method to add a tcpClient to the list of connected clients
             */
            int NewClientConnected(DataHandler c)
            {
                lock (DataLockobj)
                {
                    // Stamps the handler with the time of its latest read. Handlers not stamped
                    // for more than 100 × ReceiveTimeout ms (400 s with the default 4000) are
                    // removed from the list, but their sockets are not closed here.
                    c.SetTick(DateTime.Now.Ticks);
                    try
                    {
                        dataQueue.RemoveAll((x) => { return IsOlderThan(x, ReceiveTimeout); });
                    }
                    catch(Exception ex)
                    {
                        LogMfc.DebugExc("dataQueue.RemoveAll " + Port, ex);
                    }

                    // A handler is added on its first read; later reads only refresh its stamp.
                    if (!dataQueue.Contains(c))
                        dataQueue.Add(c);

                    return dataQueue.Count;
                }
            }

            // Called when there is some data to read from a TCP client (MODBUS TCP frames)
            private void ReadRequest(IAsyncResult ar)
            {
                // Each client has one read outstanding at a time, so calls for the same handler
                // never overlap and _pending needs no lock.
                var tcpHandler = ar.AsyncState as DataHandler;
                if (tcpHandler != null)
                {
                    try
                    {
                        // A client that was not connected when its stream was first requested has
                        // no stream; it is dropped from the list and closed.
                        if (tcpHandler.GetStream() == null)
                        {
                            lock (DataLockobj)
                            {
                                if (dataQueue.Contains(tcpHandler))
                                    dataQueue.Remove(tcpHandler);
                            }
                            CloseDataHandler(tcpHandler);
                            return;
                        }

                        var nRead = tcpHandler.GetStream().EndRead(ar);

                        // Zero bytes means the client closed its side, so the handler is removed,
                        // its socket closed and no new read posted.
                        if (nRead == 0)
                        {
                            lock (DataLockobj)
                            {
                                if (dataQueue.Contains(tcpHandler))
                                    dataQueue.Remove(tcpHandler);
                            }
                            CloseDataHandler(tcpHandler);
                            return;
                        }

                        // The new bytes were read in after the _pending bytes kept from the
                        // previous call, so the valid data is the first nRead + _pending bytes of
                        // Data; _pending is reset and set again below if a partial frame remains.
                        nRead += tcpHandler._pending;
                        tcpHandler._pending = 0;
                        NumberOfConnectedClients = NewClientConnected(tcpHandler);

                        // cur walks frame by frame through the buffer; each MBAP header is 6 bytes
                        // holding transaction id, protocol id and length, each big-endian.
                        var cur = 0;
                        var header = new byte[6];
                        var h = new UInt16[1];
                        var temp = new byte[2];
                        if (tcpHandler.Data != null)
                        {
                            // More than six bytes must remain to read a header and at least one
                            // byte after it, and six or fewer are kept as pending. For example, 12
                            // bytes holding a header with length 6 and a 6-byte read request
                            // dispatch one frame, leaving cur at 12 and nothing pending.
                            while (nRead > (cur + 6))
                            {
                                System.Buffer.BlockCopy(tcpHandler.Data, cur, header, 0, 6);
                                var message = new ModbusMessage();

                                message.timeStamp = DateTime.Now;
                                message.request = true;
                                // The high byte goes to temp[1], so on a little-endian host header
                                // bytes 0x00 0x06 give 6.
                                temp[1] = header[0];
                                temp[0] = header[1];
                                System.Buffer.BlockCopy(temp, 0, h, 0, 2);
                                message.transactionIdentifier = h[0];
                                temp[1] = header[2];
                                temp[0] = header[3];
                                System.Buffer.BlockCopy(temp, 0, h, 0, 2);
                                message.protocolIdentifier = h[0];
                                temp[1] = header[4];
                                temp[0] = header[5];
                                System.Buffer.BlockCopy(temp, 0, h, 0, 2);
                                message.length = h[0];
                                var start = cur + 6;
                                // length counts the unit id and everything after it, so the frame
                                // ends at start + length.
                                cur = start + message.length;
                                // A length of at least 6 guarantees that the handlers can index
                                // bytes[0] to bytes[5] without going out of range. A frame that is
                                // too short is logged and not dispatched, and cur has already moved
                                // past its declared length. A frame that runs past the bytes read
                                // is kept for the next read.
                                if ((message.length >= 6) && (cur <= nRead))
                                {
                                    // myData starts at the unit id, which is the layout the
                                    // DataReceived handlers index into.
                                    var myData = new byte[message.length];
                                    System.Buffer.BlockCopy(tcpHandler.Data, start, myData, 0, message.length);

                                    try
                                    {
                                        if (DataReceived != null)
                                            DataReceived(tcpHandler.GetStream(), message, myData);
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failing handler is logged and parsing continues with
                                        // the next frame.
                                        Lorralor.Assemble.Model.Compatibility.LogMfc.DebugExc("ModbusMessage มีความผิด " + Port, ex);
                                    }
                                    continue;
                                }
                                // The frame is valid but incomplete and can fit in the buffer, so
                                // cur moves back to its header to keep the header and partial body
                                // for the next read; for example, 9 bytes with a declared length
                                // of 6 set cur to 0 and leave 9 pending.
                                if ((message.length >= 6) && (message.length <= tcpHandler.Data.Length - 6))
                                {
                                    cur = start - 6;
                                    break;
                                }
                                // Declared lengths below 6, or too large for the buffer, reach
                                // this point; for a length too large, cur is now beyond nRead, so
                                // the loop stops and the bytes read so far are discarded.
                                Lorralor.Assemble.Model.Compatibility.LogMfc.Debug("Not a modbus TCP packet received. read Bytes: " + nRead + "  index: " + cur + " messageLength: " + message.length);
                            }
                            // The unconsumed tail is moved to the front of the buffer so the next
                            // read appends after it.
                            if (cur < nRead)
                            {
                                tcpHandler._pending = nRead - cur;
                                System.Buffer.BlockCopy(tcpHandler.Data, cur, tcpHandler.Data, 0, tcpHandler._pending);
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        LogMfc.DebugExc("ReadRequest ERROR " + Port, ex);
                    }

                    try
                    {
                        // A client that has dropped is closed instead of read again; it stays in
                        // dataQueue until NewClientConnected prunes it by age.
                        if ((tcpHandler.GetStream() == null) || (tcpHandler.GetTcpClient() == null) || (!tcpHandler.GetTcpClient().Connected) || (tcpHandler.GetTcpClient().Client == null) || tcpHandler.GetTcpClient().Client.RemoteEndPoint == null)
                        {
                            CloseDataHandler(tcpHandler);
                            return;
                        }

                        // _pending is always less than the buffer length, because only frames that
                        // fit the buffer are kept, so the read count is positive; if BeginRead
                        // throws, the error is logged and no further read is posted for this
                        // client.
                        tcpHandler.GetStream().BeginRead(tcpHandler.Data, tcpHandler._pending, tcpHandler.Data.Length - tcpHandler._pending, ReadRequest, tcpHandler);
                    }
                    catch(Exception ex)
                    {
                        LogMfc.DebugExc("BeginRead ERROR " + Port, ex);
                    }
                }
            }

            /// <summary>
            /// Only closes the socket; callers remove the handler from dataQueue themselves where
            /// needed.
            /// </summary>
            static void CloseDataHandler(DataHandler tcpHandler)
            {
                if ((tcpHandler.GetTcpClient() != null) && (tcpHandler.GetTcpClient().Client != null) 
                    && (tcpHandler.GetTcpClient().Client.RemoteEndPoint != null))
                {
                    LogMfc.Debug("Close client: " + tcpHandler.GetTcpClient().Client.RemoteEndPoint.ToString() + ":502");
                }
                else
                {
                    LogMfc.Debug("Close client ");
                }
                if (tcpHandler.GetTcpClient() != null)
                    tcpHandler.GetTcpClient().Close();
            }

            /// <summary>
            /// Close MODBUS TCP connection.
            /// </summary>
            public void Disconnect()
            {
                try
                {
                    // The list is copied under the lock, so it can be walked while read callbacks
                    // add or remove handlers.
                    DataHandler[] clients;
                    lock (DataLockobj)
                        clients = dataQueue.ToArray();
                    foreach (DataHandler c in clients)
                    {
                        try
                        {
                            // A handler whose stream is null throws here and is only logged, so
                            // one client cannot stop the others from being closed.
                            c.GetStream().Close(0);
                        }
                        catch (Exception ex)
                        {
                            LogMfc.DebugExc("Disconnect Modbus TCPhandler Could not BeginAcceptTcpClient on port " + Port, ex);
                        }
                    }
                    // Stopping the listener ends the accept loop through the
                    // ObjectDisposedException handled in AcceptTcpClient.
                    tcpListener.Stop();
                }
                finally
                {
                    // The flag is cleared even when Stop throws, and that exception still reaches
                    // the caller.
                    bOpen = false;
                }
            }


            /// <summary>
            /// Handlers that completed a read recently; guarded by DataLockobj.
            /// </summary>
            List<DataHandler> dataQueue = new List<DataHandler>();
            object DataLockobj = new object();

            bool IsOlderThan(DataHandler c, int ReceiveTimeout)
            {
                // A null entry counts as stale, so RemoveAll drops it.
                if (c == null)
                    return true;

                // Elapsed ticks are converted to milliseconds and compared with 100 ×
                // ReceiveTimeout, for example 400000 ms for the default 4000.
                return ((DateTime.Now.Ticks - c.GetTick()) / TimeSpan.TicksPerMillisecond) > 100 * ReceiveTimeout;
            }


            internal sealed partial class DataHandler
            {
                private readonly TcpClient _tcpClient;
                /// <summary>
                /// One receive buffer per client, sized from the socket's ReceiveBufferSize;
                /// ReadRequest discards frames whose length field exceeds this size minus 6.
                /// </summary>
                private readonly byte[] _data;
                /// <summary>
                /// Time of the latest read in DateTime ticks, set by NewClientConnected.
                /// </summary>
                private long tick;
                /// <summary>
                /// Number of bytes of an incomplete frame kept at the start of _data between reads.
                /// </summary>
                internal int _pending;

                public DataHandler(TcpClient tcpClient)
                {
                    this._tcpClient = tcpClient;
                    int bufferSize = tcpClient.ReceiveBufferSize;
                    _data = new byte[bufferSize];
                }

                public byte[] Data { get { return _data; } }

                public TcpClient GetTcpClient() { return _tcpClient; }

                /// <summary>
                /// Cached after the first successful call, so later calls return the same stream
                /// even after the client disconnects.
                /// </summary>
                private NetworkStream _stream;

                /// <summary>
                /// The client's stream, taken once while it is connected; null if it never was.
                /// </summary>
                public NetworkStream GetStream()
                {
                    if (_stream == null && _tcpClient.Connected)
                        _stream = _tcpClient.GetStream();
                    return _stream;
                }

                public long GetTick() { return tick; }

                public void SetTick(long ticks) { tick = ticks; }
            }
        }
    }
}
