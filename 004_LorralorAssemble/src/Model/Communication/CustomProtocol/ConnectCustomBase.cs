/*
 * Handles messages over an IProtocolConnector that subclasses provide, with timeouts subclasses
 * can set. A write discards pending input, writes under a timeout and optionally sleeps. A read
 * waits for a sync prefix and then reads the rest of a fixed-length message. A listen thread calls
 * SlaveModeReader repeatedly while holding _listenLock, and StopListen clears the flag and uses
 * that lock to wait until the loop has ended.
 */
using System;
using System.Threading;
using System.Text;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.CustomProtocol
{
    public abstract class ConnectCustomBase
    {
        private bool _trace;
        protected int WaitForPrefixTimeout = 1000;
        protected int ReadTimeout = 200;
        protected int WaitAfterWriteTimeout;
        protected int WriteTimeout;
        private TraceLockObject _listenLock = new TraceLockObject(Other.zs.Daq(0));

        protected IProtocolConnector _connector;
        public ISlaveModeReader SlaveModeReader;

        private Thread _listenThread;
        private bool _listening;

        protected ConnectCustomBase() { }

        public bool Trace
        {
            get { return _trace; }
            set { _trace = value; }
        }

        /// <summary>
        /// Establish a Connections
        /// </summary>
        public virtual ResultInfo Connect()
        {
            return _connector.Connect();
        }

        /// <summary>
        /// Disconnect the Connection
        /// </summary>
        public virtual void Disconnect()
        {
            // Errors raised while disconnecting are swallowed, so Disconnect never throws.
            if (_connector != null)
            {
                try
                {
                    _connector.Disconnect();
                }
                catch { }
            }
        }
        /// <summary> 
        /// Connection is open
        /// </summary>
        public bool IsOpen
        {
            get
            {
                if (_connector == null)
                    return false;
                return _connector.IsOpen();
            }
        }

        /// <summary>
        /// sends the Message
        /// </summary>
        public virtual bool WriteMessage(byte[] bytesToSend)
        {
            if (Trace)
            {
                LogMfc.Debug(Other.zs.Daq(1) + ConvertExt.ToDecimalString(bytesToSend,
                                bytesToSend.Length));
            }

            // Pending input is discarded before writing so that old bytes are not read as the
            // reply; if discarding fails, nothing is written and false is returned.
            if (_connector.DiscardBuffer() &&
                _connector.WriteTimed(bytesToSend, WriteTimeout))
            {
                if (WaitAfterWriteTimeout > 0)
                    Thread.Sleep(WaitAfterWriteTimeout);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Wait for a Message
        /// max waitForPrefixTimeout
        /// </summary>
        public virtual bool ReadMessage(byte[] prefix, int messageLength, byte[] buff)
        {
            bool ok = _connector.Wait4Sync(prefix, WaitForPrefixTimeout);

            if (ok)
            {
                //Copy
                prefix.CopyTo(buff, 0);
                int inIdx = prefix.Length;

                //Read rest packet
                ok = _connector.ReadBytes(buff, inIdx, messageLength - inIdx, ReadTimeout);
                if (ok && Trace)
                {
                    StringBuilder builder = new StringBuilder();
                    for (int i = 0; i < messageLength; i++)
                    {
                        builder.Append(' ');
                        builder.Append(buff[i]);
                    }
                    LogMfc.Debug(Other.zs.Daq(2) + builder);
                }
            }
            return ok;
        }
        public bool IsListening
        {
            get { return _listening && _listenThread != null; }
        }
        public void StartListen()
        {
            if (_listenThread == null)
            {
                // Set before the thread starts, so a StopListen that comes before Run takes the
                // lock is not undone by Run.
                _listening = true;
                _listenThread = new Thread(Run);
                _listenThread.Name = Other.zs.Daq(3);
                _listenThread.Start();
            }
        }
        public void StopListen()
        {
            _listening = false;
            // Getting the lock means Run has finished, or never took it. The wait is two prefix
            // timeouts plus 1500 ms, which is 3500 ms with the default, because the loop only sees
            // the flag between SlaveModeReader calls. If the wait fails, the loop may still be
            // running.
            if (!Monitor.TryEnter(_listenLock, WaitForPrefixTimeout + WaitForPrefixTimeout + 1500))
            {
                LogMfc.Debug(Other.zs.Daq(4));
                return;
            }
            Monitor.Exit(_listenLock);
        }

        /// <summary>
        /// Holds _listenLock for the whole loop. An exception ends listening, and the finally block
        /// resets the state so that StartListen can create a new thread.
        /// </summary>
        public virtual void Run()
        {
            MonitorExt.Enter(_listenLock);
            try
            {
                LogMfc.Debug(Other.zs.Daq(5));
                while (_listening)
                {
                    SlaveModeReader.SlaveModeReader();
                }
                LogMfc.Debug(Other.zs.Daq(6));
            }
            catch (Exception e)
            {
                LogMfc.DebugExc(Other.zs.Daq(7), e);
            }
            finally
            {
                // Cleared before _listenThread, so a StartListen that follows cannot have its
                // flag reset here.
                _listening = false;
                _listenThread = null;
                Monitor.Exit(_listenLock);
            }
        }
        /// <summary>
        /// read message
        /// </summary>
        public bool ReadBytes(byte[] buff, int inPos, int bytes2Read)
        {
            bool ok = _connector.ReadBytes(buff, inPos, bytes2Read, ReadTimeout);
            if (ok && Trace)
            {
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < bytes2Read; i++)
                {
                    builder.Append(' ');
                    builder.Append(buff[i + inPos]);
                }
                LogMfc.Debug(Other.zs.Daq(8) + builder);
            }
            return ok;
        }
    }
}
