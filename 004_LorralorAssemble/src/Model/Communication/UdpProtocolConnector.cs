/*
 * Exchanges raw bytes with a controller over UDP and exposes them as a blocking byte stream. A
 * single bound UdpClient runs an asynchronous receive chain in which each DataReceived call
 * appends the datagram to _inputStream, signals _dataAvailable and re-arms itself. Readers take
 * bytes through PrepareCache, which moves the filled _inputStream over to _readStream so reading
 * and receiving use separate streams. ReadByte, ReadBytes, Wait4Sync and Wait4Any build on this
 * and wait up to the shared _readTimeout for more data. Writes go to the configured endpoint and
 * reopen the socket on demand, and most failures close the connection so the next call rebuilds
 * it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.TypeExtension;

namespace Lorralor.Assemble.Model.Communication
{
    /// <summary>
    /// 通过UDP协议通信的连接器
    /// </summary>
    public class UdpProtocolConnector : IProtocolConnector, IPackageReader
    {
        #region 变量

        /// <summary>
        /// 启用Debug模式
        /// </summary>
        bool _trace = false;
        /// <summary>
        /// 连接的模式和参数
        /// </summary>
        CommunicationInterface _serverInfo;

        /// <summary>
        /// Counts failures for log messages only; a successful OpenConnection resets it to zero.
        /// </summary>
        protected int _errors = 0;
        UdpClient _udpClient;
        IPEndPoint _serverEP;
        /// <summary>
        /// Filled by the receive callback; handed over to _readStream as a whole and then set to
        /// null, so the next datagram starts a new stream.
        /// </summary>
        MemoryStream _inputStream;
        /// <summary>
        /// The stream that readers consume; it is disposed and set to null once read to its end.
        /// </summary>
        MemoryStream _readStream;
        /// <summary>
        /// Guards both streams. DataReceived takes _connLockObject first and then this one; the
        /// read paths take only this one.
        /// </summary>
        TraceLockObject _readLockObject = new TraceLockObject("UdpProtoConnector.ReadStream");
        /// <summary>
        /// 关闭连接锁，防止关闭连接和建立连接同时进行
        /// </summary>
        TraceLockObject _connLockObject = new TraceLockObject("UdpProtoConnector.UdpClient");
        /// <summary>
        /// Wait used by ReadByte, in milliseconds. ReadBytes, Wait4Sync and Wait4Any overwrite it,
        /// so later ReadByte calls keep the last value given.
        /// </summary>
        int _readTimeout = 1000;
        /// <summary>
        /// Auto-reset, so one successful wait consumes the signal. PrepareCache and DiscardBuffer
        /// also reset it when there is nothing left to read.
        /// </summary>
        EventWaitHandle _dataAvailable;
        /// <summary>
        /// Overwritten by every EndReceive with the sender's endpoint. Datagrams are accepted from
        /// any source, and the value is only logged.
        /// </summary>
        IPEndPoint _receivedFrom = new IPEndPoint(0, 0);
        bool _readData = true;

        #endregion

        #region 构造函数/初始化连接

        /// <summary>
        /// The endpoint is the send target; its port is also the local port that is bound.
        /// </summary>
        public UdpProtocolConnector(IPAddress target, int port)
        {
            // Used both as the Send destination and, through its port, as the local port bound in
            // OpenConnection.
            _serverEP = new IPEndPoint(target, port);
            _dataAvailable = new EventWaitHandle(false, EventResetMode.AutoReset);
        }

        #endregion

        #region 属性
        /// <summary>
        /// 启用Debug模式
        /// </summary>
        public bool Trace
        {
            get { return _trace; }
            set { _trace = value; }
        }
        /// <summary>
        /// 连接的模式和参数
        /// </summary>
        public CommunicationInterface ConnectInfo
        {
            get { return _serverInfo; }
            set { _serverInfo = value; }
        }
        #endregion

        #region 连接/断开连接

        /// <summary>
        /// 检查当当前连接是否已经建立连接
        /// </summary>
        /// <returns>是否已建立连接</returns>
        public bool IsOpen()
        {
            // Counts as open only while both the UdpClient and its socket exist. CloseConn sets
            // _udpClient to null, which is what stops the receive chain.
            if (_udpClient == null || _udpClient.Client == null)
                return false;
            else
                return true;
        }

        /// <summary>
        /// 建立UDP连接
        /// </summary>
        /// <returns>是否已建立连接</returns>
        public ResultInfo Connect()
        {
            LogMfc.Debug("UdpProtoConnector建立本地连接" + _serverEP.ToString());
            // Goes through OpenConnection, which first closes any existing socket, so calling
            // Connect again rebinds from scratch.
            return OpenConnection();
        }

        /// <summary>
        /// 断开UDP连接
        /// </summary>
        public void Disconnect()
        {
            CloseConn();
            LogMfc.Debug("UdpProtoConnector断开本地连接" + _serverEP.ToString());
        }

        /// <summary>
        /// 关闭UDP连接
        /// </summary>
        void CloseConn()
        {
            // Holding this lock keeps a pending DataReceived from running halfway through the
            // teardown. Once _udpClient is null, that callback sees IsOpen false and does not
            // re-arm.
            lock (_connLockObject)
            {
                try
                {
                    if (_udpClient != null)
                    {
                        if (_udpClient.Client != null)
                        {
                            try
                            {
                                // Each close step has its own try, so a failure in one step still
                                // lets the later steps run.
                                _udpClient.Client.Shutdown(SocketShutdown.Receive);
                            }
                            catch (Exception exc)
                            {
                                LogMfc.Debug("UdpProtoConnector._udpClient.Close.Shutdown." + exc.Message);
                            }
                            try
                            {
                                _udpClient.Client.Close();
                            }
                            catch (Exception exc)
                            {
                                LogMfc.Debug("关闭连接关闭Socket失败" + exc.Message);
                            }
                            _udpClient.Client.Dispose();
                        }
                        try
                        {
                            _udpClient.Close();
                        }
                        catch (Exception exc)
                        {
                            LogMfc.Debug("关闭连接关闭UDP连接失败" + exc.Message);
                        }
                        _udpClient = null;
                        // Pauses 250 ms while still holding the lock, which lets the socket
                        // release before a following OpenConnection binds the same port again.
                        Thread.Sleep(250);
                    }
                }
                catch (Exception exc)
                {
                    LogMfc.DebugExc("关闭连接" + _errors.ToString(), exc);
                }
            }
        }
        /// <summary>
        /// 绑定本地UDP端口并开始接收数据
        /// </summary>
        /// <returns>是否已经成功连接</returns>
        ResultInfo OpenConnection()
        {
            // Runs before taking the lock so that a stale client is always released before the
            // port is bound again.
            CloseConn();

            lock (_connLockObject)
            {
                try
                {
                    _udpClient = new UdpClient();
                    // Binds the controller's port on every local address, so the controller's
                    // datagrams to that port arrive wherever the controller is.
                    _udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, _serverEP.Port));
                    // Starts the receive chain; each DataReceived call re-arms it while the
                    // socket is open, including after a failed EndReceive.
                    _udpClient.BeginReceive(DataReceived, null);
                    // The receive chain is already running at this point, so a successful open
                    // resets the error count.
                    _errors = 0;
                    return ResultInfo.OK;
                }
                catch (Exception exc)
                {
                    _errors++;
                    LogMfc.DebugExc("UdpProtoConnetor建立本地连接" + _serverEP.ToString() + "失败！重试次数" + _errors.ToString(), exc);
                    if (_udpClient != null)
                    {
                        // Releases a client that was created but failed to bind, so IsOpen reports
                        // false afterwards.
                        _udpClient.Close();
                        _udpClient = null;
                    }
                    
                    return new ResultInfo(exc, SystemMessageId.CantConnect, new String[] { "本地UDP端口" }, true);
                }
            }
        }

        /// <summary>
        /// Completes one asynchronous receive. It holds the connection lock so it cannot run
        /// alongside CloseConn or a send, and holds the read lock so readers never see a stream
        /// half written.
        /// </summary>
        void DataReceived(IAsyncResult ar)
        {
            lock (_connLockObject)
            {
                lock (_readLockObject)
                {
                    try
                    {
                        if (IsOpen())
                        {
                            // Blocks only until the pending receive finishes. The sender's
                            // endpoint is written to _receivedFrom.
                            Byte[] buffer = _udpClient.EndReceive(ar, ref _receivedFrom);

                            if (_inputStream == null)
                            {
                                _inputStream = new MemoryStream();
                                // The first datagram of a new stream is stored whole, whatever its
                                // size.
                                _inputStream.Write(buffer, 0, buffer.Length);
                            }
                            else
                            {
                                // Limits a stream that is still unread to 102400 bytes. For
                                // example, with 102000 bytes buffered, a 500-byte datagram makes
                                // 102500 and is dropped entirely rather than cut short.
                                if (_inputStream.Length + buffer.Length <= 102400)
                                {
                                    _inputStream.Write(buffer);
                                }
                                else
                                {
                                    LogMfc.Debug("DataReceived接收数据" + "超过最大阈值" + "102400");
                                }

                            }

                            // Signals even when the datagram was dropped, so a waiting reader
                            // wakes up and reads what is already buffered.
                            _dataAvailable.Set();

                            Console.WriteLine("UdpProtoConnector收到数据" + buffer.Length.ToString() + "源地址：" + _receivedFrom?.ToString());

                            _udpClient.BeginReceive(DataReceived, null);
                        }
                    }
                    catch (Exception exc)
                    {
                        // After a failed EndReceive on a socket that is still open, the chain is
                        // re-armed so that receiving continues.
                        if (IsOpen())
                        {
                            LogMfc.DebugExc("从UdpProtoConnector接收数据失败", exc);
                            try
                            {
                                _udpClient.BeginReceive(DataReceived, null);
                            }
                            catch (Exception exc2)
                            {
                                LogMfc.Debug("从UdpProtoConnector接收数据失败，" + exc2.Message);
                            }
                        }
                        else
                        {
                            LogMfc.Debug("从UdpProtoConnector接收数据失败，" + exc.Message);
                        }
                    }
                }


            }
        }


        #endregion

        #region 接收数据

        /// <summary>
        /// 从接收缓冲中读取一个字节
        /// </summary>
        /// <returns>读到的字节数据</returns>
        public Byte ReadByte()
        {
            // Tries the buffer once; if it is empty, waits for one signal and tries exactly once
            // more before giving up.
            int d = RealReadByte();
            if (d == -1 && _dataAvailable.WaitOne(_readTimeout))
            {
                d = RealReadByte();
            }
            if (d == -1)
            {
                // Callers such as ReadBytes, Wait4Sync and Wait4Any catch this type in particular
                // and treat it as a timeout rather than an error.
                throw new TimeoutException("等待来自远程连接的数据超时！");
            }
            // Safe to narrow here, because d now holds a value between 0 and 255.
            return (byte)d;
        }
        /// <summary>
        ///  真正的读取单字节的方式
        /// </summary>
        /// <returns></returns>
        int RealReadByte()
        {
            lock (_readLockObject)
            {
                // Stays -1 when there is no stream to read, which ReadByte treats as "no data".
                Int32 dd = -1;

                //如果没有缓冲流，尝试缓冲输入流
                PrepareCache();

                // 开始读缓冲数据
                if (_readStream != null)
                {
                    //读取数据
                    dd = _readStream.ReadByte();
                    // Disposes the stream after its last byte, so the next read picks up any newer
                    // datagram.
                    CheckCache4EmpyOrEnd(dd);
                }

                return dd;
            }
        }

        /// <summary>
        /// Matches -1 from ReadByte and also the position reaching the length, which covers Read
        /// returning its last chunk.
        /// </summary>
        void CheckCache4EmpyOrEnd(int dd)
        {
            // 如果数据为空  或者数据读完 清空数据
            if (dd == -1 || (_readStream.Length == _readStream.Position))
            {
                _readStream.Close();
                _readStream.Dispose();
                _readStream = null;
            }
        }
        void PrepareCache()
        {
            if (_readStream == null)
            {
                // Takes over the whole received stream and rewinds it, because receiving left the
                // position at the end.
                if (_inputStream != null && _inputStream.Length > 0)
                {
                    _readStream = _inputStream;
                    _readStream.Position = 0L;
                    _inputStream = null;
                }
                else
                {
                    // Nothing is buffered, so any leftover signal is cleared and the next wait
                    // blocks until a datagram actually arrives.
                    _dataAvailable.Reset();
                }
            }
        }

        /// <summary>
        /// 读取字节数据
        /// </summary>
        /// <param name="data">字节数据指针</param>
        /// <param name="inPos">起始位置</param>
        /// <param name="byte2Read">读取数据长度</param>
        private int RealReadByte(byte[] data, int inPos, int byte2Read)
        {
            lock (_readLockObject)
            {
                Int32 dd = -1;
                //如果没有缓冲流，尝试缓冲输入流
                PrepareCache();
                // 开始读缓冲数据
                if (_readStream != null)
                {
                    //读取数据
                    dd = _readStream.Read(data, inPos, byte2Read);
                    CheckCache4EmpyOrEnd(dd);
                }
                // Returns -1 when nothing was buffered; otherwise returns the byte count read from
                // the current stream only, which can be fewer than byte2Read.
                return dd;
            }
        }
        /// <summary>
        /// 读取字节数据
        /// </summary>
        /// <param name="data">字节数据指针</param>
        /// <param name="inPos">起始位置</param>
        /// <param name="byte2Read">读取数据长度</param>
        /// <param name="timeout">等待超时时间</param>
        public Boolean ReadBytes(byte[] data, int inPos, int byte2Read, int timeout)
        {
            try
            {
                // Also sets the wait used by each ReadByte call in the loop below.
                _readTimeout = timeout;

                //先读缓冲中数据
                for (int i = Math.Max(RealReadByte(data, inPos, byte2Read), 0); i < byte2Read; i++)
                {
                    data[i + inPos] = ReadByte();
                }
                return true;
            }
            catch (TimeoutException)
            {
                // On a timeout the bytes already copied stay in data, and the connection is left
                // open.
                return false;
            }
            catch (Exception exc)
            {
                _errors++;
                LogMfc.DebugExc("UdpProtoConnector读取数据" + _errors.ToString(), exc);

                // Any other error closes the socket; the next write, Wait4Sync or Wait4Any reopens
                // it.
                CloseConn();
            }
            return false;
        }
        /// <summary>
        /// 异步读取指定字节数据
        /// </summary>
        /// <param name="data">读取数据</param>
        /// <param name="inPos">存储位置</param>
        /// <param name="byte2Read">读取字节长度</param>
        /// <param name="timeout">等待超时时间</param>
        /// <returns></returns>
        public IAsyncResult ReadBytesAsync(byte[] data, int inPos, int byte2Read, int timeout, AsyncCallback callback)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// 等待异步数据接收完成
        /// </summary>
        /// <param name="result"></param>
        public int EndRead(IAsyncResult result)
        {
            throw new NotImplementedException();
        }
        #endregion

        #region 发送数据

        public bool WriteBytes(byte[] data)
        {
            // Sends the whole array as one datagram.
            return RealWriteBytes(data, data.Length, 0);
        }

        public bool WriteBytes(byte[] data, int len)
        {
            // Sends only the first len bytes of data.
            return RealWriteBytes(data, len, 0);
        }

        public bool WriteTimed(byte[] data, int timeout)
        {
            return RealWriteBytes(data, data.Length, timeout);
        }

        bool RealWriteBytes(byte[] data, int buffLen, int timeout)
        {
            lock (_connLockObject)
            {
                try
                {
                    // Opens the socket on demand and gives up only when the open result reports
                    // MustStop.
                    if (!IsOpen() && OpenConnection().MustStop)
                    {
                        return false;
                    }
                    // Sends a single datagram to the endpoint set in the constructor.
                    _udpClient.Send(data, buffLen, _serverEP);
                    return true;
                }
                catch (Exception exc)
                {
                    _errors++;
                    LogMfc.DebugExc("UDP向Plc发送命令失败" + _errors.ToString(), exc);

                    // Closing after a send failure makes the next write rebind the socket and
                    // start a new receive chain.
                    CloseConn();
                }
            }

            return false;
        }
        #endregion

        #region Wait4Sync
        /// <summary>
        /// 比较两组数据是否不同
        /// </summary>
        /// <param name="w1">数据1</param>
        /// <param name="w2">数据2</param>
        /// <returns>是否存在不同</returns>
        private static Boolean DataDiffer(Byte[] w1, Byte[] w2)
        {
            // Compares over w1's length, so w2 must be at least as long. Returns true at the first
            // byte that differs.
            for (int i = 0; i < w1.Length; i++)
            {
                if (w1[i] != w2[i])
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Set by Wait4Sync and Wait4Any: false after a timeout, true after a match or after a
        /// non-timeout error.
        /// </summary>
        bool _syncOk = true;
        /// <summary>
        /// Consumes bytes until the last prefix.Length bytes read equal prefix, using each byte's
        /// own wait of timeout. With an empty prefix it returns true at once without reading.
        /// </summary>
        public bool Wait4Sync(byte[] prefix, int timeout)
        {
            //开始校验命令包的完整性
            Byte[] prefixValue = new byte[prefix.Length];
            Int32 pos = 0;

            if (!IsOpen() && OpenConnection().MustStop)
            {
                // Sleeps for the full timeout on failure, so a caller retrying in a loop does not
                // spin.
                Thread.Sleep(timeout);
                return false;
            }
            _readTimeout = timeout;

            try
            {
                // Fills the comparison window with the first prefix.Length bytes.
                for (; pos < prefixValue.Length; pos++)
                {
                    prefixValue[pos] = ReadByte();
                }

                while (DataDiffer(prefixValue, prefix))
                {
                    // Called with the window length; the freed last slot then takes the next byte,
                    // so the match is checked again after every new byte.
                    prefixValue.ShiftLeft(pos);
                    prefixValue[pos - 1] = ReadByte();
                }

                _syncOk = true;
                return true;
            }
            catch (TimeoutException)
            {
                _syncOk = false;
                Thread.Sleep(timeout);
                return false;
            }
            catch (Exception exc)
            {
                // Non-timeout errors close the connection and fall through to the sleep and return
                // below.
                _syncOk = true;
                _errors++;
                LogMfc.DebugExc("UDP通信失败[Wait4Sync操作]" + _errors.ToString(), exc);

                CloseConn();
            }
            Thread.Sleep(timeout);
            return false;
        }

        /// <summary>
        /// Discards bytes until one equals any entry of sync and returns that byte. On a timeout or
        /// an error it returns 0, after the same sleep as Wait4Sync. With an empty sync array it
        /// reads until it times out.
        /// </summary>
        public byte Wait4Any(byte[] sync, int timeout)
        {
            if (!IsOpen() && OpenConnection().MustStop)
            {
                Thread.Sleep(timeout);
                return 0;
            }
            _readTimeout = timeout;

            try
            {
                for (; ; )
                {
                    Byte b = ReadByte();
                    for (int i = 0; i < sync.Length; i++)
                    {
                        if (sync[i] == b)
                        {
                            _syncOk = true;
                            return b;
                        }
                    }
                }
            }
            catch (TimeoutException)
            {
                _syncOk = false;
                Thread.Sleep(timeout);
                return 0;
            }
            catch (Exception exc)
            {
                _syncOk = true;
                _errors++;
                LogMfc.DebugExc("UDP通信失败Wait4Any[操作]" + _errors.ToString(), exc);

                CloseConn();
            }
            Thread.Sleep(timeout);
            return 0;
        }

        #endregion

        /// <summary>
        /// Drops everything received so far, both the stream being read and the one being filled.
        /// The event is reset so the next read waits for a fresh datagram.
        /// </summary>
        public bool DiscardBuffer()
        {
            try
            {
                lock (_readLockObject)
                {
                    if (_inputStream != null)
                    {
                        _inputStream.Close();
                        _inputStream.Dispose();
                        _inputStream = null;
                    }

                    if (_readStream != null)
                    {
                        _readStream.Close();
                        _readStream.Dispose();
                        _readStream = null;
                    }

                    // Without this reset, a signal left from a discarded datagram would end the
                    // next wait at once with nothing to read.
                    _dataAvailable.Reset();
                }

                return true;
            }
            catch (Exception exc)
            {
                _errors++;
                LogMfc.DebugExc("Udp通信丢弃数据失败[DiscardBuffer操作]" + _errors.ToString(), exc);

                CloseConn();
            }
            return false;
        }

    }
}
