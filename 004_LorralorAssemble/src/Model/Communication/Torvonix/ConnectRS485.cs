/*
 * Runs request and reply exchanges over one serial port. Open, Close, IsOpen and SendAndReceive
 * touch the port only while holding LockObject, taken through MonitorExt.Enter and released with
 * Monitor.Exit; SendAndReceive also brackets its exchange with ThreadManager.EnterRS485 and
 * ExitRS485. It writes the prepared send buffer, then reads the reply byte by byte until the
 * expected length arrives or the read times out. Bytes that come before the first 'S' are set
 * aside, and SkipList either accepts them as an echo of the sent command or reports them.
 */
using System;
using System.IO.Ports;
using System.Security.Permissions;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.Torvonix {
    /// <summary>
    /// RS485-Verbindung über eine serielle Schnittstelle
    /// </summary>
    public class ConnectRS485 : ConnectRS485Base, IConnectRS485, IDisposable {
        /// <summary>
        /// Count of stray bytes stored in this exchange; it stops at the buffer length, so further
        /// bytes are neither stored nor counted.
        /// </summary>
        private int _iSkipBufferUsed;
        /// <summary>
        /// Set by the first non-zero byte before 'S'; zero bytes before it are dropped unrecorded.
        /// </summary>
        private bool skipAnyBytes_;

        protected byte[] _skipBuffer = new byte[522];

        /// <summary>
        /// 
        /// </summary>
        public ConnectRS485() {
            MonitorExt.Enter(LockObject);
            try {
                _serialPort = new SerialPort();
            } finally {
                Monitor.Exit(LockObject);
            }
        }

        /// <summary>
        /// The is open.
        /// </summary>
        public override bool IsOpen {
            get {
                MonitorExt.Enter(LockObject);
                try {
                    return _serialPort.IsOpen;
                } finally {
                    Monitor.Exit(LockObject);
                }
            }
        }

        /// <summary>
        /// Opens this instance. 
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public override void Open() {
            MonitorExt.Enter(LockObject);
            try {
                // 50 ms is also the minimum SendAndReceive enforces.
                _serialPort.ReadTimeout = 50;

                _serialPort.Handshake = Handshake.None;

                _serialPort.Open();
            } finally {
                Monitor.Exit(LockObject);
            }
        }

        /// <summary>
        /// Closes this instance.
        /// </summary>
        public override void Close() {
            MonitorExt.Enter(LockObject);
            try {
                _serialPort.Close();
            } finally {
                Monitor.Exit(LockObject);
            }
        }

        /// <summary>
        /// Opens the specified port name.
        /// </summary>
        /// <param name="portname">Name of the port.</param>
        /// <param name="baudRate">The baud rate.</param>
        public bool SetSerial(string portname, int baudRate) {
            // Keeps the baud rate and hands a no-parity port for the name to the SetSerial
            // overload.
            _baudRate = baudRate;
            return SetSerial(portname, new SerialPort(portname, baudRate, Parity.None));
        }

        /// <summary>
        /// Sendet und empfängt Nachrichten
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="trace"></param>
        /// <param name="recvBuffer">The receive buffer.</param>
        /// <param name="recvLength"></param>
        /// <param name="iTimeout"></param>
        /// <returns></returns>
        protected override ResultInfo SendAndReceive(object sender, bool trace, byte[] recvBuffer, ushort recvLength, int iTimeout) {
            // Clearing _buffer[0] and the count starts each exchange with nothing received.
            var resultInfo = ResultInfo.OK;
            _buffer[0] = 0;
            _receiveCounter = 0;
            if (Trace || trace) {
                LogMfc.Debug("k4k485 Sending: " + _sendBuffer.ToDecimalString(_sendLength));
            }
            bool result = false;
            MonitorExt.Enter(LockObject);
            try {
                // The early returns below call ExitRS485 themselves, and the normal path calls it
                // at the end; LockObject is released in the finally.
                ThreadManager.EnterRS485();
                try {
                    // Clearing both buffers keeps leftovers of an earlier exchange out of the
                    // reply. The 7 ms pause before writing and the 10 ms pause after it lie inside
                    // the lock and lengthen every exchange.
                    _serialPort.DiscardOutBuffer();
                    _serialPort.DiscardInBuffer();
                    Thread.Sleep(7);
                    _serialPort.BaseStream.Write(_sendBuffer, 0, _sendLength);
                    _serialPort.BaseStream.Flush();
                } catch (Exception ex) {
                    resultInfo = new ResultInfo(ex, "_serialPort.DiscardOutBuffer();, _serialPort.DiscardInBuffer();");
                    ThreadManager.ExitRS485();
                    return resultInfo;
                }
                Thread.Sleep(10);
                _iSkipBufferUsed = 0;
                skipAnyBytes_ = false;
                try {
                    if (iTimeout < 50) {
                        iTimeout = 50;
                    }

                    _serialPort.ReadTimeout = iTimeout;
                    // The loop ends when recvLength bytes are stored, when Read returns 0, or when
                    // the read timeout throws.
                    while (_receiveCounter < recvLength && _serialPort.BaseStream.Read(_buffer, 0, 1) != 0) {
                        // Only the first reply position is checked: from the first 'S' on, every
                        // byte, that 'S' included, goes into recvBuffer.
                        if (_receiveCounter == 0 && _buffer[0] != 'S') // 'S' noch nicht im Datenstrom, dann konnten fremde Zeichen vorgekommen sein.
                        {
                            if (_buffer[0] != 0) {
                                skipAnyBytes_ = true;
                            }

                            if (skipAnyBytes_ && _iSkipBufferUsed < _skipBuffer.Length) {
                                _skipBuffer[_iSkipBufferUsed] = _buffer[0];
                                _iSkipBufferUsed++;
                            }
                        } else {
                            recvBuffer[_receiveCounter] = _buffer[0];
                            _receiveCounter++;
                        }
                    }

                    resultInfo = SkipList(trace, iTimeout, resultInfo);
                    result = true;
                } catch (TimeoutException) {
                    // A timeout keeps what was received and falls through to the length check, so
                    // a short reply reports both ComPortTimeout and ComPortCommandError.
                    resultInfo = SkipList(trace, iTimeout, resultInfo);
                    resultInfo = ResultInfo.Add(resultInfo, new ResultInfo(SystemMessageId.ComPortTimeout, _serialPort.ReadTimeout.ToString(), " Return code: " + ResultCode.TimeoutException + "\nSuggestion: Wert verlängern"));
                } catch (Exception ex) {
                    resultInfo = SkipList(trace, iTimeout, resultInfo);
                    resultInfo = ResultInfo.Add(resultInfo, new ResultInfo(ex, " Return code: " + ResultCode.OtherErrorMessage));
                    ThreadManager.ExitRS485();
                    return resultInfo;
                }

                try {
                    if (_receiveCounter < recvLength) {
                        resultInfo = ResultInfo.Add(resultInfo, new ResultInfo(SystemMessageId.ComPortCommandError, new[] { "_receiveCounter = " + _receiveCounter }, true));
                    }
                    // Unread input is discarded so it cannot start the next reply.
                    _serialPort.DiscardInBuffer();
                } catch (Exception) {
                    ThreadManager.ExitRS485();
                    return resultInfo;
                }
                ThreadManager.ExitRS485();
            } finally {
                Monitor.Exit(LockObject);
            }

            // The reply is traced only when the read loop ended without an exception.
            if (result && (Trace || trace)) {
                LogMfc.Debug("k4k485 Receiving: " + recvBuffer.ToDecimalString());
            }

            if (Trace || trace) {
                LogMfc.Debug(resultInfo);
            }
            return resultInfo;
        }

        /// <summary>
        /// Skipped bytes equal to the sent command in length and content count as its echo and are
        /// only traced; anything else adds ComPortByteSkipped with their values. E.g. six bytes
        /// sent and the same six skipped are an echo, while five of them or one differing byte are
        /// reported.
        /// </summary>
        private ResultInfo SkipList(bool trace, int iTimeout, ResultInfo resultInfo) {
            if (skipAnyBytes_) {
                // übersprungene Bytes sind das Echo des gesendeten Kommandos?
                var nocommand = true;
                if (_iSkipBufferUsed == _sendLength) {
                    for (var i = 0; i < _iSkipBufferUsed; i++) {
                        if (_skipBuffer[i] != _sendBuffer[i]) {
                            nocommand = false;
                            break;
                        }
                    }
                } else {
                    nocommand = false;
                }

                if (nocommand) {
                    if (trace || Trace) {
                        LogMfc.Debug("k4k485 Response of command");
                    }
                } else {
                    resultInfo = ResultInfo.Add(resultInfo, new ResultInfo(SystemMessageId.ComPortByteSkipped, _skipBuffer.ToDecimalString(_iSkipBufferUsed)));
                }
            }

            return resultInfo;
        }
    }
}
