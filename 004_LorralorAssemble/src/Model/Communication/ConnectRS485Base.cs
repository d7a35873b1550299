/*
 * Builds and checks frames for a serial request/response protocol and runs each exchange under a
 * shared lock, with retries. A caller of the public SendAndReceive gets its frame built by a
 * GetSendBuffer overload into _sendBuffer/_sendLength. The frame is then handed to the subclass's
 * abstract SendAndReceive once per attempt, and each reply is checked with IsCorrectAnswer. When a
 * transport error calls for it, the port is disposed after the exchange and rebuilt by Reopen at
 * the start of the next call. Success updates LastSuccessFullCommand, and command and error counts
 * are traced and reset every 100000 commands.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication
{
    public abstract class ConnectRS485Base
    {
        private string _reopenPortName;
        private string _portName;
        private bool _trace;
        private SerialPort _port;
        /// <summary>
        /// Stays at DateTime.MaxValue until the first exchange that counts as successful.
        /// </summary>
        private DateTime _lastSuccessfulCommand = DateTime.MaxValue;
        protected TraceLockObject LockObject = new TraceLockObject(Other.zs.DaN(1));
        protected int _receiveCounter = 0;
        protected byte[] _buffer = new byte[1];
        /// <summary>
        /// Shared frame buffer filled by GetSendBuffer, with only the first _sendLength bytes
        /// valid; the data overload writes payload from index 10, so up to 512 payload bytes fit.
        /// </summary>
        protected byte[] _sendBuffer = new byte[522];
        protected int _sendLength;
        protected int _baudRate = 9600;
        public abstract bool IsOpen { get; }
        public abstract void Open();
        public abstract void Close();
        protected abstract ResultInfo SendAndReceive(object sender, bool trace, byte[] recvBuffer, ushort recvLength,
            int iTimeout);
        protected ulong CountCommands = 0, CountErrors = 0;

        #region Serial
        /// <summary>
        /// Set when a transport error requires the port to be rebuilt; Reclose acts on it after the
        /// exchange and Reopen before the next one.
        /// </summary>
        private bool _reopenRequired;
        /// <summary>
        /// Anzahl Wiederholungen, bevor Warnung angezeigt wird
        /// </summary>
        public static int RetriesUntilWarning = 1;
        /// <summary>
        /// Number of attempts per command; reaching it in failed replies turns the result into a
        /// ComPortCommandError.
        /// </summary>
        public static int RetriesUntilError = 3;

        public string PortName
        {
            get { return _portName; }
            set { _portName = value; }
        }
        public bool Trace
        {
            get { return _trace; }
            set { _trace = value; }
        }
        protected virtual SerialPort _serialPort
        {
            get { return _port; }
            set { _port = value; }
        }
        public bool HasSerial
        {
            get { return _serialPort != null; }
        }
        /// <summary>
        /// Runs under LockObject so it cannot interleave with an exchange; afterwards HasSerial is
        /// false and PortName is null until SetSerial or Reopen sets them again.
        /// </summary>
        public virtual void Dispose()
        {
            MonitorExt.Enter(LockObject);
            try
            {
                _serialPort.Dispose();
                _serialPort = null;
                _portName = null;
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
        }
        public virtual bool SetSerial(string portname, SerialPort serialPort)
        {
            MonitorExt.Enter(LockObject);
            try
            {
                _portName = portname;
                _serialPort = serialPort;
            }
            finally
            {
                Monitor.Exit(LockObject);
            }
            return true;
        }

        #endregion

        #region SendBuffer
        /// <summary>
        /// Layout is 0x4D, 0, 0, command, id, length high, length low, then a 3-byte big-endian
        /// byte sum, then the payload from index 10. Example: id 3, command 0x10, data {1,2} gives
        /// sum 77+0+2+16+3+1+2 = 101, so bytes 7..9 are 0,0,101 and _sendLength is 12.
        /// </summary>
        protected void GetSendBuffer(int id, int command, byte[] data)
        {
            int i1;
            int length0 = data.Length / 256;
            int length1r = data.Length % 256;
            long sum = 0x4D + length0 + length1r
                + command + id;
            int tmp;
            for (tmp = data.Length, i1 = 0; i1 < tmp; i1++)
            {
                _sendBuffer[10 + i1] = data[i1];
                sum += data[i1];
            }
            // Splits the sum into base-256 digits, highest first, so sum0, sum1 and sum2 become
            // the checksum bytes at indexes 7, 8 and 9.
            long sum0 = sum / 65536;
            sum -= 65536 * sum0;
            long sum1 = sum / 256;
            sum -= 256 * sum1;
            long sum2 = sum;
            _sendBuffer[0] = 0x4D;
            _sendBuffer[1] = 00;
            _sendBuffer[2] = 00;
            _sendBuffer[3] = (byte)command;
            _sendBuffer[4] = (byte)id;
            _sendBuffer[5] = (byte)length0;
            _sendBuffer[6] = (byte)length1r;
            _sendBuffer[7] = (byte)sum0;
            _sendBuffer[8] = (byte)sum1;
            _sendBuffer[9] = (byte)sum2;
            _sendLength = 10 + data.Length;
        }

        /// <summary>
        /// Header-only frame that carries a length but no payload: byte 5 is zero, the length sits
        /// at bytes 6..7, and a 2-byte checksum sits at 8..9. Example: length 300 gives length
        /// bytes 1 and 44.
        /// </summary>
        protected void GetSendBuffer(int id, int command, int length)
        {
            int length0 = length / 256;
            int length1r = length % 256;
            int sum = 0x4D + length0 + length1r
                + command + id;
            int sum0 = sum / 256;
            int sum1r = sum % 256;
            _sendBuffer[0] = 0x4D;
            _sendBuffer[1] = 00;
            _sendBuffer[2] = 00;
            _sendBuffer[3] = (byte)command;
            _sendBuffer[4] = (byte)id;
            _sendBuffer[5] = 00;
            _sendBuffer[6] = (byte)length0;
            _sendBuffer[7] = (byte)length1r;
            _sendBuffer[8] = (byte)sum0;
            _sendBuffer[9] = (byte)sum1r;
            _sendLength = 10;
        }

        /// <summary>
        /// Frame is 0x4D, module number high and low, command, p1, p2, the extra bytes, then a
        /// 2-byte big-endian sum, giving 8 + p.Length bytes. Example: module 0x0102, command 0x41,
        /// p1 0, p2 5, no extras gives sum 77+1+2+65+0+5 = 150 and tail bytes 0,150.
        /// </summary>
        protected void GetSendBuffer(ulong modulnummer, int command, int p1, int p2,
                    params int[] p)
        {
            //PIC-Variante
            if (command == 0xFB)
            {
                _sendBuffer[0] = 0x4D;
                _sendBuffer[1] = 0xFB;
                _sendLength = 2;
                return;
            }

            int i, i0;
            int sum;
            int sum0, sum1;

            int p3 = (int)modulnummer / 0x100;
            int p4 = (int)modulnummer % 0x100;

            sum = 0x4D + p3 + p4 + command +
                            p1 + p2;
            if (p != null && p.Length > 0)
            {
                for (i = 0, i0 = p.Length; i < i0; i++)
                {
                    sum += p[i];
                }
            }
            sum0 = sum / 0x100;
            sum1 = sum % 0x100;

            // The checksum goes in the last two positions, so the length must be set before the
            // indexes _sendLength - 2 and - 1 are used.
            _sendLength = 8 + p.Length;
            _sendBuffer[0] = 0x4D;
            _sendBuffer[1] = (byte)p3;
            _sendBuffer[2] = (byte)p4;
            _sendBuffer[3] = (byte)command;
            _sendBuffer[4] = (byte)p1;
            _sendBuffer[5] = (byte)p2;
            if (p != null && p.Length > 0)
            {
                for (i = 0, i0 = p.Length; i < i0; i++)
                {
                    _sendBuffer[6 + i] = (byte)(p[i]);
                }
            }
            _sendBuffer[_sendLength - 2] = (byte)sum0;
            _sendBuffer[_sendLength - 1] = (byte)sum1;
        }

        /// <summary>
        /// Sendepuffer für auszuführenden  Befehl
        /// </summary>
        protected void GetSendBuffer(ulong modulnummer, int command, params int[] p)
        {
            //PIC-Variante
            if (command == 0xFB)
            {
                _sendBuffer[0] = 0x4D;
                _sendBuffer[1] = 0xFB;
                _sendLength = 2;
                return;
            }

            int i, i0;
            int sum;
            int sum0, sum1;

            int p1 = (int)modulnummer / 0x100;
            int p2 = (int)modulnummer % 0x100;

            sum = 0x4D + p1 + p2 + command;
            if (p != null && p.Length > 0)
            {
                for (i = 0, i0 = p.Length; i < i0; i++)
                {
                    sum += p[i];
                }
            }
            sum0 = sum / 0x100;
            sum1 = sum % 0x100;

            _sendLength = 6 + p.Length;
            _sendBuffer[0] = 0x4D;
            _sendBuffer[1] = (byte)p1;
            _sendBuffer[2] = (byte)p2;
            _sendBuffer[3] = (byte)command;
            if (p != null && p.Length > 0)
            {
                for (i = 0, i0 = p.Length; i < i0; i++)
                {
                    _sendBuffer[4 + i] = (byte)(p[i]);
                }
            }
            _sendBuffer[_sendLength - 2] = (byte)sum0;
            _sendBuffer[_sendLength - 1] = (byte)sum1;
        }
        #endregion

        #region Antwort
        /// <summary>
        /// A reply passes only if it starts with 0x53, 0 and the expected module byte, or if the
        /// module is 0xFFFF, and its fourth byte is not 0x3F. Its last two bytes, read big-endian,
        /// must also equal the sum of all bytes before them. length must be at least 4 and within
        /// answer.
        /// </summary>
        protected bool IsCorrectAnswer(byte[] answer, ulong modulnummer, ushort length)
        {
            if (answer[0] == 0x53
                            && answer[1] == 0
                            && (answer[2] == modulnummer || modulnummer == 0xFFFF)
                            && answer[3] != 0x3F)
            {
                if (GetAnswerCheckSum(answer, length) ==
                                answer[length - 2] * 0x100 + answer[length - 1])
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Same test as IsCorrectAnswer, except bytes 1 and 2 must both be 0xFF and there is no
        /// module check.
        /// </summary>
        protected bool IsCorrectAnswerPIC(byte[] answer, ushort length)
        {
            if (answer[0] == 0x53
                && answer[1] == 0xFF
                && answer[2] == 0xFF
                && answer[3] != 0x3F)
            {
                if (GetAnswerCheckSum(answer, length) ==
                                answer[length - 2] * 0x100 + answer[length - 1])
                {
                    return true;
                }
            }
            return false;
        }

        protected int GetAnswerCheckSum(byte[] answer, ushort length)
        {
            int i;
            int sum = 0;
            for (i = 0; i < length - 2; i++)
            {
                sum += answer[i];
            }
            return sum;
        }
        public DateTime LastSuccessFullCommand
        {
            get
            {
                return _lastSuccessfulCommand;
            }
        }
        /// <summary>
        /// Traces the command/error counters and resets them once 100000 commands have been
        /// counted.
        /// </summary>
        protected void CheckCommandCount(object sender)
        {
            if (CountCommands >= 100000)
            {
                MsgMfc.SendTraceMessage(sender, $"CMD{CountCommands.ToString()}:{CountErrors.ToString()}");
                CountCommands = 0;
                CountErrors = 0;
            }
        }
        #endregion

        /// <summary>
        /// Builds the frame once, then tries up to RetriesUntilError times under LockObject. The
        /// first attempt uses iTimeout and later attempts use iTimeoutRetry. With the defaults, two
        /// bad replies then a good one leave retryCounter at 2, which is below 3, so the timestamp
        /// is updated; three bad replies give an error result.
        /// </summary>
        public ResultInfo SendAndReceive(object sender, bool trace, ulong modulnummer, int code, int valueHigh,
            int valueLow, byte[] recvBuffer, ushort recvLength, int iTimeout,
            int iTimeoutRetry, params int[] values)
        {
            // Rebuilds the port if an earlier exchange flagged it; if that fails, nothing is sent.
            if (!Reopen())
            {
                return new ResultInfo(new Exception(Other.zs.DaN(2)), Other.zs.DaN(3));
            }

            MonitorExt.Enter(LockObject);
            GetSendBuffer(modulnummer, code, valueHigh, valueLow, values);

            try
            {
                int retryCounter = 0;
                ResultInfo info = ResultInfo.OK;
                for (int retries = 0; retries < RetriesUntilError; retries++)
                {
                    CheckCommandCount(sender);
                    CountCommands++;
                    if (retries < 1)
                        info = SendAndReceive(sender, trace, recvBuffer, recvLength, iTimeout);
                    else
                        info = SendAndReceive(sender, trace, recvBuffer, recvLength, iTimeoutRetry);

                    // A transport error whose message contains the given text stops the retries
                    // and marks the port for rebuilding in Reclose.
                    if (info != null && info.Exception != null
                        && info.Exception.Message.Contains(Other.zs.DaN(4)))
                    {
                        _reopenRequired = true;
                        break;
                    }
                    // For these two codes the reply carries a different module number than the
                    // request: valueLow for 0x41 and 1 for 0xFA.
                    if (code == 0x41)
                        modulnummer = (ushort)valueLow;
                    if (code == 0xfa)
                    {
                        modulnummer = 1;
                    }
                    if (IsCorrectAnswer(recvBuffer, modulnummer, recvLength))
                    {
                        break;
                    }
                    CountErrors++;
                    retryCounter++;
                    if (Trace | trace)
                        MsgMfc.SendTraceMessage(sender, $"RxT {retryCounter.ToString()}");
                }

                if (retryCounter >= RetriesUntilWarning)
                {
                    if (retryCounter >= RetriesUntilError)
                    {
                        info = new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { $"Code={code}{Other.zs.DaN(5)}{modulnummer}" }, true);
                    }
                    else
                    {
                        _lastSuccessfulCommand = DateTime.Now;
                    }
                }
                else
                {
                    _lastSuccessfulCommand = DateTime.Now;
                }

                return info;
            }
            catch (Exception e)
            {
                return new ResultInfo(e, Other.zs.DaN(6));
            }
            finally
            {
                // The lock is released before Reclose, because Dispose takes the same lock itself.
                Monitor.Exit(LockObject);
                Reclose();
            }
        }
        /// <summary>
        /// Remembers the port name before Dispose clears it, so Reopen can rebuild the same port
        /// later.
        /// </summary>
        private void Reclose()
        {
            try
            {
                if (_reopenRequired)
                {
                    _reopenPortName = string.Copy(_portName);
                    Dispose();
                }
            }
            catch (Exception e)
            {
                LogMfc.Debug($"{Other.zs.DaN(7)}{e.Message}");
            }
        }
        /// <summary>
        /// Returns true at once when no rebuild is pending. Otherwise it requires a file of the
        /// remembered name to exist, then installs a new SerialPort at _baudRate with no parity.
        /// The flag is cleared only after an Open, and any exception results in false.
        /// </summary>
        private bool Reopen()
        {
            try
            {
                if (_reopenRequired)
                {
                    LogMfc.Debug($"{Other.zs.DaN(8)}{_reopenPortName}");
                    if (!File.Exists(_reopenPortName))
                    {
                        LogMfc.Debug($"{Other.zs.DaN(9)}{_reopenPortName}");
                        return false;
                    }
                    SetSerial(_reopenPortName, new SerialPort(_reopenPortName, _baudRate, Parity.None));
                    if (!IsOpen)
                    {
                        Open();
                        _reopenRequired = false;
                    }
                    return true;
                }
                return true;
            }
            catch (Exception e)
            {
                LogMfc.Debug($"{Other.zs.DaN(10)}{_portName}{Other.zs.DaN(11)}{_baudRate.ToString()}{Other.zs.DaN(12)}{e.Message}");
                return false;
            }
        }
    }
}
