/*
 * Wraps a TcpClient to exchange bytes with a device at the host and port given to the constructor,
 * with blocking reads, an asynchronous read, writes and waits for sync bytes. Connect, and any
 * write or wait on a closed connection, goes through connectPlain, which first closes any previous
 * client with closeInternal and then dials with a one-second limit. Both of those take the shared
 * lock, but the reads and writes themselves do not. The I/O methods set the client's receive or
 * send timeout before using the stream, and most turn a receive timeout into a quiet false or 0.
 * For other failures they increment _errors, log it and close the client, so the next write or
 * wait reconnects; only a successful connect resets _errors to 0.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication
{
    /// <summary>
    /// Handles the tcp/ip based communication with a device.
    /// </summary>
    public class TcpIpProtocolConnector : IProtocolConnector, IPackageReader
    {
        #region Properties

        /// <summary>
        /// Trace actions.
        /// </summary>
        public bool Trace { get => trace; set => trace = value; }
        private bool trace = false;

        /// <summary>
        /// TCP connection data.
        /// </summary>
        public CommunicationInterface ConnectInfo { get => connectInfo; set => connectInfo = value; }
        private CommunicationInterface connectInfo = null;

        /// <summary>
        /// Hostname or IP address.
        /// </summary>
        public string Hostname { get => hostname; }
        private string hostname = string.Empty;
        private void SetHostname(string v) { hostname = v; }

        /// <summary>
        /// Portnumber
        /// </summary>
        public int Port { get => port; }
        private int port = 0;
        private void SetPort(int v) { port = v; }

        #endregion

        #region Constructor

        /// <summary>
        /// Handles the tcp/ip based communication with a device.
        /// </summary>
        public TcpIpProtocolConnector(string hostname, int port)
        {
            // Host and port are fixed here; every later reconnect in connectPlain dials the same
            // endpoint.
            SetHostname(hostname);
            SetPort(port);
        }

        #endregion

        #region IProtocolConnector members

        /// <summary>
        /// Is the device currently connected
        /// </summary>
        /// <returns>true if connected, otherwise false.</returns>
        public bool IsOpen()
        {
            // A null client means Connect was never called or closeInternal has already discarded
            // the client.
            if (tcpConnection == null)
            {
                return false;
            }

            if (tcpConnection.Client == null)
            {
                return false;
            }

            // Socket.Connected reports the state as of the last socket operation, so a peer that
            // has dropped may still show as open until a read or write fails.
            return tcpConnection.Client.Connected;
        }

        /// <summary>
        /// Connect to the device.
        /// </summary>
        /// <returns>OK for success, otherwise the error message.</returns>
        public ResultInfo Connect()
        {
            LogMfc.Debug("(TIP|Connect)->" + Hostname + ":" + Port.ToString());
            // Connect always closes any existing client before dialing, so calling it on an open
            // connection drops that connection and makes a new one.
            return connectPlain();
        }

        /// <summary>
        /// Disconnect the device.
        /// </summary>
        public void Disconnect()
        {
            closeInternal();
            LogMfc.Debug("(TIP|Disconnect)->" + Hostname);
        }

        private void closeInternal()
        {
            // The lock keeps closing from overlapping with connectPlain; reads and writes on the
            // stream do not take this lock.
            MonitorExt.Enter(locker);
            try
            {
                if (tcpConnection != null)
                {
                    // The stream is only fetched while the socket is connected, because
                    // TcpClient.GetStream throws on an unconnected client.
                    if (tcpConnection.Client != null && tcpConnection.Client.Connected)
                    {
                        NetworkStream ns = tcpConnection.GetStream();
                        if (ns != null)
                        {
                            ns.Close();
                            ns.Dispose();
                        }
                    }
                    tcpConnection.Close();
                    tcpConnection = null;
                    // Pauses 250 ms while still holding the lock, so a concurrent Connect or close
                    // waits at least that long.
                    Thread.Sleep(250);
                }
            }
            catch (Exception ex)
            {
                // A failure while closing is only logged; _errors is written to the log but not
                // incremented here.
                LogMfc.DebugExc("(closeInternal) ->" + _errors.ToString(), ex);
            }
            finally
            {
                Monitor.Exit(locker);
            }
        }

        private ResultInfo connectPlain()
        {
            // closeInternal runs before this method takes the lock, so closing the old client and
            // creating the new one are two separate locked sections.
            closeInternal();
            MonitorExt.Enter(locker);
            try
            {
                tcpConnection = new TcpClient();

                IAsyncResult ar = tcpConnection.BeginConnect(Hostname, Port, null, null);
                System.Threading.WaitHandle wh = ar.AsyncWaitHandle;
                try
                {
                    // Gives the connect attempt one second. For example, an unreachable host
                    // leaves the wait false, so the client is closed, nulled and CantConnect is
                    // returned without reaching the Connected check.
                    if (!ar.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(1), false))
                    {
                        tcpConnection.Close();
                        tcpConnection = null;
                        Thread.Sleep(250);
                        return new ResultInfo(SystemMessageId.CantConnect, new string[] { "TCP error -> " + Hostname + ":" + Port.ToString() }, true);
                    }
                    else
                    {
                        // EndConnect rethrows a refused or failed connection as a SocketException,
                        // which the catch below counts and reports as CantConnect.
                        tcpConnection.EndConnect(ar);
                    }
                }
                finally
                {
                    // Releases the wait handle on both the timeout and the success path.
                    wh.Close();
                }
                if (tcpConnection.Client.Connected)
                {
                    // Only a successful connect clears the error counter.
                    _errors = 0;
                    return ResultInfo.OK;
                }
                else
                {
                    return new ResultInfo(SystemMessageId.CantConnect, new string[] { "Can not connect to socket" }, true);
                }
            }
            catch (SocketException ex)
            {
                _errors++;
                LogMfc.Debug("(TIP|connectPlain) ->" + Hostname + " #" + _errors.ToString() + "->" + ex.Message);
                return new ResultInfo(SystemMessageId.CantConnect, new string[] { ex.Message }, true);
            }
            catch (Exception ex)
            {
                _errors++;
                LogMfc.DebugExc("(TIP|connectPlain) ->" + Hostname + " #" + _errors.ToString(), ex);
                return new ResultInfo(ex, SystemMessageId.CantConnect, new string[] { "TCP error" }, true);
            }
            finally
            {
                Monitor.Exit(locker);
            }
        }

        /// <summary>
        /// Read one byte
        /// blocking call, but timeout...
        /// </summary>
        public byte ReadByte()
        {
            if (IsOpen())
            {
                // Each call fetches the stream from the current client; a closed connection throws
                // TimeoutException instead, so callers handle it like a timeout.
                return readConnection(tcpConnection.GetStream());
            }
            throw new TimeoutException("(TIP|ReadByte) -> Connection is closed!");
        }

        private byte readConnection(NetworkStream ns)
        {
            int dataByte = ns.ReadByte();
            // ReadByte returns -1 at end of stream, meaning the peer closed the connection. The
            // client is closed and the failure is raised as a TimeoutException.
            if (dataByte == -1)
            {
                _errors++;
                closeInternal();
                throw new TimeoutException("TCP: read none!");
            }
            return (byte)dataByte;
        }

        /// <summary>
        /// Read specific number of bytes
        /// else timeout (in ms)
        /// </summary>
        public bool ReadBytes(byte[] data, int inPos, int byte2Read, int timeout)
        {
            try
            {
                if (!IsOpen())
                {
                    return false;
                }

                // ReceiveTimeout is in milliseconds and stays set on the client for later reads
                // until another method changes it.
                tcpConnection.ReceiveTimeout = timeout;

                NetworkStream ns = tcpConnection.GetStream();

                // Read may return fewer bytes than requested. For example, asking for 8 and
                // getting 3 leaves i at 3, and the loop reads bytes 3 to 7 one at a time into
                // data[inPos+3] to data[inPos+7].
                int i = ns.Read(data, inPos, byte2Read);

                while (i < byte2Read)
                {
                    // A TimeoutException from readConnection lands in the catch below, so a short
                    // read that reaches end of stream returns false with the buffer partly filled.
                    data[i + inPos] = this.readConnection(ns);
                    i++;
                }
                return true;
            }
            catch (TimeoutException)
            {
            }
            catch (System.IO.IOException ioEx) when (ioEx.InnerException is SocketException se && (se.SocketErrorCode == SocketError.TimedOut || se.SocketErrorCode == SocketError.WouldBlock))
            {
            }
            catch (Exception ex)
            {
                _errors++;
                LogMfc.DebugExc("(TIP|ReadBytes) ->" + _errors.ToString(), ex);
                // Any other failure closes the client, so IsOpen is false until a write or wait
                // reconnects.
                closeInternal();
            }
            return false;
        }

        /// <summary>
        /// Open read.
        /// </summary>
        public IAsyncResult ReadBytesAsync(byte[] data, int inPos, int byte2Read, int timeout, AsyncCallback callback)
        {
            try
            {
                if (!IsOpen())
                {
                    return null;
                }

                tcpConnection.ReceiveTimeout = timeout;
                NetworkStream n = tcpConnection.GetStream();
                // Returns null when closed or on error, so callers must check for null before
                // passing the result to EndRead.
                return n.BeginRead(data, inPos, byte2Read, callback, null);
            }
            catch (Exception ex)
            {
                _errors++;
                LogMfc.DebugExc("(TIP|ReadBytes) ->" + _errors.ToString(), ex);
                closeInternal();
            }
            return null;
        }

        /// <summary>
        /// Close read.
        /// </summary>
        public int EndRead(IAsyncResult result)
        {
            // Expects the IAsyncResult from ReadBytesAsync on the same client; after closeInternal
            // the client is null and this throws.
            NetworkStream n = tcpConnection.GetStream();
            return n.EndRead(result);
        }
        /// <summary>
        /// Write some bytes
        /// blocking call, but no timeout
        /// </summary>
        public bool WriteBytes(byte[] data)
        {
            // A send timeout of 0 means TcpClient waits indefinitely on the write.
            return this.writeBytesTimed(data, data.Length, 0);
        }

        /// <summary>
        /// Write some bytes.
        /// Blocking call, but no timeout.
        /// </summary>
        public bool WriteBytes(byte[] data, int len)
        {
            return this.writeBytesTimed(data, len, 0);
        }

        /// <summary>
        /// Write some bytes.
        /// Blocking call, but timeout.
        /// </summary>
        public bool WriteTimed(byte[] data, int timeout)
        {
            return this.writeBytesTimed(data, data.Length, timeout);
        }

        private bool writeBytesTimed(byte[] data, int len, int timeout)
        {
            try
            {
                // A closed connection is reopened first; the write is skipped only when the
                // connect result has MustStop set.
                if (!IsOpen() && connectPlain().MustStop)
                {
                    return false;
                }
                tcpConnection.SendTimeout = timeout;
                NetworkStream ns = tcpConnection.GetStream();
                // Always writes from offset 0; len must not exceed data.Length.
                ns.Write(data, 0, len);
                return true;
            }
            catch (Exception ex)
            {
                _errors++;
                LogMfc.DebugExc("(TIP|WriteBytes) ->" + _errors.ToString(), ex);
                this.closeInternal();
            }
            return false;
        }

        private static bool cmpEqual(byte[] bA, byte[] bB)
        {
            // Loops over bA's length, so bB must be at least as long. It returns true at the first
            // differing byte and false when all bytes match.
            for (int i = 0; i < bA.Length; i++)
            {
                if (bA[i] != bB[i])
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Wait for a sequence of byte with timeout.
        /// </summary>
        public bool Wait4Sync(byte[] prefix, int timeout)
        {
            byte[] buffer = new byte[prefix.Length];
            int index = 0;

            // On a failed reconnect it still sleeps for the full timeout before returning false,
            // so the caller's pacing is the same as for a read timeout.
            if (!IsOpen() && connectPlain().MustStop)
            {
                Thread.Sleep(timeout);
                return false;
            }
            tcpConnection.ReceiveTimeout = timeout;
            try
            {
                // First fills the window with as many bytes as the prefix has before any
                // comparison.
                while (index < buffer.Length)
                {
                    buffer[index] = ReadByte();
                    index++;
                }
                // While the window differs from prefix, the newest byte goes into the last slot
                // after ArrayExt.ShiftLeft. The comparison then repeats on each new byte until
                // cmpEqual finds no mismatch.
                while (TcpIpProtocolConnector.cmpEqual(buffer, prefix))
                {
                    Lorralor.Assemble.Model.Common.ArrayExt.ShiftLeft(buffer, index);
                    buffer[index - 1] = ReadByte();
                }
                successRead = true;
                return true;
            }
            catch (TimeoutException)
            {
                successRead = false;
                // Every failing path sleeps timeout milliseconds before returning, so a failed
                // wait takes at least twice the timeout.
                Thread.Sleep(timeout);
                return false;
            }
            catch (System.IO.IOException ioEx) when (ioEx.InnerException is SocketException se && (se.SocketErrorCode == SocketError.TimedOut || se.SocketErrorCode == SocketError.WouldBlock))
            {
                successRead = false;
                Thread.Sleep(timeout);
                return false;
            }
            catch (Exception ex)
            {
                successRead = true;
                _errors++;
                LogMfc.DebugExc("(TIP|Wait4Sync) ->" + _errors.ToString(), ex);
                // An unexpected error closes the client after logging, and the method falls
                // through to the final sleep and false.
                closeInternal();
            }
            Thread.Sleep(timeout);
            return false;
        }


        /// <summary>
        /// Wait for first of byte with timeout. Timeout return byte 0.
        /// </summary>
        public byte Wait4Any(byte[] sync, int timeout)
        {
            // The 0 returned on any failure is the same value as a matched zero byte in sync.
            if (!IsOpen() && connectPlain().MustStop)
            {
                Thread.Sleep(timeout);
                return 0;
            }
            tcpConnection.ReceiveTimeout = timeout;
            try
            {
                // Bytes not found in sync are discarded; the loop ends only when a match is found
                // or a read throws.
                while (true)
                {
                    byte result = ReadByte();

                    for (int i = 0; i < sync.Length; i++)
                    {
                        if (sync[i] == result)
                        {
                            successRead = true;
                            return result;
                        }
                    }
                }
            }
            catch (TimeoutException)
            {
                successRead = false;
                Thread.Sleep(timeout);
                return 0;
            }
            catch (System.IO.IOException ioEx) when (ioEx.InnerException is SocketException se && (se.SocketErrorCode == SocketError.TimedOut || se.SocketErrorCode == SocketError.WouldBlock))
            {
                successRead = false;
                Thread.Sleep(timeout);
                return 0;
            }
            catch (Exception ex)
            {
                successRead = true;
                _errors++;
                LogMfc.DebugExc("(TIP|Wait4Any) ->" + _errors.ToString(), ex);
                closeInternal();
            }

            Thread.Sleep(timeout);
            return 0;
        }

        /// <summary>
        /// Discard the comm buffer
        /// </summary>
        public bool DiscardBuffer()
        {
            try
            {
                // No IsOpen check is made here; a null client throws, which is caught, counted and
                // followed by closeInternal.
                NetworkStream ns = tcpConnection.GetStream();
                // DataAvailable covers only bytes already received, so bytes arriving after the
                // loop ends are kept.
                while (ns.DataAvailable)
                {
                    ns.ReadByte();
                }
                ns.Flush();
                return true;
            }
            catch (Exception ex)
            {
                _errors++;
                LogMfc.DebugExc("(TIP|DiscardBuffer) ->" + _errors.ToString(), ex);
                closeInternal();
            }
            return false;
        }

        #endregion

        #region Internal members

        /// <summary>
        /// Connection of device.
        /// </summary>
        private TcpClient tcpConnection = null;

        /// <summary>
        /// Last read is a success or timeout
        /// </summary>
        private bool successRead = true;

        /// <summary>
        /// Errors on communication.
        /// </summary>
        protected int _errors = 0;

        /// <summary>
        /// Locker of access.
        /// </summary>
        private TraceLockObject locker = new TraceLockObject("TCIP");

        #endregion
    }
}
