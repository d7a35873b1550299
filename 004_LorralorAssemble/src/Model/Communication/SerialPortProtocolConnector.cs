using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication
{
    /// <summary>
    /// Handles the serial line based communication with a device.
    /// </summary>
    public class SerialPortProtocolConnector : IProtocolConnector, IPackageReader
    {
        #region Properties

        public bool Trace { get; set; }

        public CommunicationInterface ConnectInfo { get; set; }

        /// <summary>
        /// The serial line itself; callers set timeouts, handshake lines and encoding on it.
        /// </summary>
        public SerialPort SerialPort { get; private set; }

        #endregion

        #region Constructor

        public SerialPortProtocolConnector(string sPort, int iBaudRate, Parity par, StopBits stop)
            : this(sPort, iBaudRate, par, stop, 8)
        {
        }

        public SerialPortProtocolConnector(string comName, int baudRate, Parity parity, StopBits stopBits, int dataBits)
        {
            SerialPort = new SerialPort(comName, baudRate, parity, dataBits, stopBits);
        }

        #endregion

        #region IProtocolConnector members

        public bool IsOpen()
        {
            return SerialPort.IsOpen;
        }

        public ResultInfo Connect()
        {
            LogMfc.Debug("(SPP|Connect)->" + SerialPort.PortName);
            MonitorExt.Enter(locker);
            try
            {
                if (!SerialPort.IsOpen)
                {
                    SerialPort.Open();
                }
                _errors = 0;
                return ResultInfo.OK;
            }
            catch (Exception ex)
            {
                _errors++;
                LogMfc.DebugExc("(SPP|Connect) ->" + SerialPort.PortName + " #" + _errors.ToString(), ex);
                return new ResultInfo(SystemMessageId.CantConnect, new string[] { SerialPort.PortName + ": " + ex.Message }, true);
            }
            finally
            {
                Monitor.Exit(locker);
            }
        }

        public void Disconnect()
        {
            MonitorExt.Enter(locker);
            try
            {
                if (SerialPort.IsOpen)
                {
                    SerialPort.Close();
                }
            }
            catch (Exception ex)
            {
                LogMfc.DebugExc("(SPP|Disconnect) ->" + SerialPort.PortName, ex);
            }
            finally
            {
                Monitor.Exit(locker);
            }
            LogMfc.Debug("(SPP|Disconnect)->" + SerialPort.PortName);
        }

        /// <summary>
        /// Read one byte, blocking up to SerialPort.ReadTimeout; a timeout throws TimeoutException.
        /// </summary>
        byte IPackageReader.ReadByte()
        {
            if (!IsOpen())
            {
                throw new TimeoutException("(SPP|ReadByte) -> Port is closed!");
            }
            int b = SerialPort.ReadByte();
            if (b < 0)
            {
                throw new TimeoutException("(SPP|ReadByte) -> end of stream");
            }
            return (byte)b;
        }

        /// <summary>
        /// Read one byte if one is waiting, else -1 (does not block).
        /// </summary>
        public int ReadByte()
        {
            if (!IsOpen() || SerialPort.BytesToRead == 0)
            {
                return -1;
            }
            return SerialPort.ReadByte();
        }

        public bool ReadBytes(byte[] data, int inPos, int byte2Read, int timeout)
        {
            try
            {
                if (!IsOpen())
                {
                    return false;
                }
                SerialPort.ReadTimeout = timeout > 0 ? timeout : SerialPort.InfiniteTimeout;
                int i = 0;
                // Read may return fewer bytes than asked for, so it is repeated until all arrived
                // or the timeout throws.
                while (i < byte2Read)
                {
                    i += SerialPort.Read(data, inPos + i, byte2Read - i);
                }
                return true;
            }
            catch (TimeoutException)
            {
            }
            catch (Exception ex)
            {
                _errors++;
                LogMfc.DebugExc("(SPP|ReadBytes) ->" + _errors.ToString(), ex);
            }
            return false;
        }

        public IAsyncResult ReadBytesAsync(byte[] data, int inPos, int byte2Read, int timeout, AsyncCallback callback)
        {
            try
            {
                if (!IsOpen())
                {
                    return null;
                }
                SerialPort.ReadTimeout = timeout > 0 ? timeout : SerialPort.InfiniteTimeout;
                return SerialPort.BaseStream.BeginRead(data, inPos, byte2Read, callback, null);
            }
            catch (Exception ex)
            {
                _errors++;
                LogMfc.DebugExc("(SPP|ReadBytesAsync) ->" + _errors.ToString(), ex);
            }
            return null;
        }

        public int EndRead(IAsyncResult result)
        {
            return SerialPort.BaseStream.EndRead(result);
        }

        public bool WriteBytes(byte[] data)
        {
            return writeBytesTimed(data, data.Length, 0);
        }

        public bool WriteBytes(byte[] data, int length)
        {
            return writeBytesTimed(data, length, 0);
        }

        public bool WriteTimed(byte[] data, int timeout)
        {
            return writeBytesTimed(data, data.Length, timeout);
        }

        private bool writeBytesTimed(byte[] data, int len, int timeout)
        {
            try
            {
                // A closed port gets one open attempt before writing.
                if (!IsOpen() && Connect().MustStop)
                {
                    return false;
                }
                if (timeout > 0)
                {
                    SerialPort.WriteTimeout = timeout;
                }
                SerialPort.Write(data, 0, len);
                return true;
            }
            catch (Exception ex)
            {
                _errors++;
                LogMfc.DebugExc("(SPP|WriteBytes) ->" + _errors.ToString(), ex);
            }
            return false;
        }

        /// <summary>
        /// Wait for a sequence of bytes; bytes ahead of it are dropped.
        /// </summary>
        public bool Wait4Sync(byte[] sync, int timeout)
        {
            if (!IsOpen() && Connect().MustStop)
            {
                Thread.Sleep(timeout);
                return false;
            }
            IPackageReader reader = this;
            SerialPort.ReadTimeout = timeout > 0 ? timeout : SerialPort.InfiniteTimeout;
            byte[] buffer = new byte[sync.Length];
            int index = 0;
            try
            {
                while (index < buffer.Length)
                {
                    buffer[index] = reader.ReadByte();
                    index++;
                }
                while (!buffer.SequenceEqual(sync))
                {
                    ArrayExt.ShiftLeft(buffer, index);
                    buffer[index - 1] = reader.ReadByte();
                }
                return true;
            }
            catch (TimeoutException)
            {
            }
            catch (Exception ex)
            {
                _errors++;
                LogMfc.DebugExc("(SPP|Wait4Sync) ->" + _errors.ToString(), ex);
                Thread.Sleep(timeout);
            }
            return false;
        }

        /// <summary>
        /// Wait for the first byte that is one of sync; a timeout returns 0.
        /// </summary>
        public byte Wait4Any(byte[] sync, int timeout)
        {
            if (!IsOpen() && Connect().MustStop)
            {
                Thread.Sleep(timeout);
                return 0;
            }
            IPackageReader reader = this;
            SerialPort.ReadTimeout = timeout > 0 ? timeout : SerialPort.InfiniteTimeout;
            try
            {
                while (true)
                {
                    byte result = reader.ReadByte();
                    if (Array.IndexOf(sync, result) >= 0)
                    {
                        return result;
                    }
                }
            }
            catch (TimeoutException)
            {
            }
            catch (Exception ex)
            {
                _errors++;
                LogMfc.DebugExc("(SPP|Wait4Any) ->" + _errors.ToString(), ex);
                Thread.Sleep(timeout);
            }
            return 0;
        }

        public bool DiscardBuffer()
        {
            try
            {
                if (IsOpen())
                {
                    SerialPort.DiscardInBuffer();
                    SerialPort.DiscardOutBuffer();
                }
                return true;
            }
            catch (Exception ex)
            {
                _errors++;
                LogMfc.DebugExc("(SPP|DiscardBuffer) ->" + _errors.ToString(), ex);
            }
            return false;
        }

        #endregion

        #region Internal members

        protected int _errors = 0;

        private TraceLockObject locker = new TraceLockObject("SPPC");

        #endregion
    }
}
