/*
 * Runs a Modbus RTU master over a serial port. The inherited Build*Message calls fill _message and
 * _message_length, this class writes them out, and the answer is read byte by byte into
 * _responce_message for the inherited decoders. A register transaction runs in this order: discard
 * the port buffers, wait out the inter-frame gap since lastCommand, write, optionally raise and
 * drop RTS/DTR around the send and wait for the output to drain, sleep, read until an expected
 * length or a timeout, and stamp lastCommand in a finally block. All register transactions hold
 * the shared ConnectModbusBase._lockObject, and the retrying and broadcast methods take
 * priorityMonitor before it. The raw helpers (WriteBytes, ReadBytes, ReadByte, SendCommand,
 * SendCommandAndCheckAnswer, GetDeviceIdent, Wait4Sync) work on the port directly without either
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication.Torvonix;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.Modbus
{
    /// <summary>
    /// Every method shares the instance state (_message, _responce_message and its length,
    /// lastCommand, sp), so two transactions interleaving on one instance would mix their buffers
    /// and timing.
    /// </summary>
    public class ConnectModbusRTU : ConnectModbusBase, IPackageReader
    {
        #region Fields (18)

        /// <summary>
        /// DateTime.Now ticks (100 ns each) at the end of the last transaction. It stays 0 until
        /// the first one, which makes MakePause skip the gap before the very first frame.
        /// </summary>
        private long lastCommand;
        private long lastDataAtTicks;
        /// <summary>
        /// When set, each send raises RTS and DTR just for the frame and drops them afterwards, and
        /// Connect holds them low right after opening.
        /// </summary>
        private bool manualRTS;

        //s. Datenblatt Siemens 3UG4615
        private int pauseTicks = 1750;

        private string portName;
        /// <summary>
        /// These are the default write and read timeouts in milliseconds for the public Connect;
        /// the constructor replaces either one unless int.MinValue is passed for it.
        /// </summary>
        private int writeTimeout = 3000; //9600 Bd = 360 mS
        private int readTimeout = 3000;
        /// <summary>
        /// This is null until Connect runs and again after Disconnect. IsOpen recreates it on
        /// demand, the read exchanges return early when it is null, and the write methods throw.
        /// </summary>
        private SerialPort sp;
        private int _Baudrate;
        private Parity _Parity;
        private int _DataBits;
        private StopBits _StopBits;
        /// <summary>
        /// Milliseconds slept after sending and before reading the answer; WaitForLastBit also uses
        /// this value as its minimum wait.
        /// </summary>
        private int _SleepTime;

        //-------------------------------------------------

        public int WaitAfterWriteMS;
        /// <summary>
        /// Read timeout in milliseconds for each ReadBytes call in SendCommandAndCheckAnswer and
        /// GetDeviceIdent. WaitAfterWriteMS is the sleep those methods and SendCommand take after
        /// writing.
        /// </summary>
        public int WaitForAnswerMS;
        public int WaitForCharMS;

        /// <summary>
        /// Trace only drives logging in the raw helpers (WriteBytes, ReadByte, ReadBytes); the
        /// register methods use their own trace argument instead.
        /// </summary>
        private bool _trace;

        //-------------------------------------------------

        public PriorityLock PriorityMonitor
        { get { return priorityMonitor; } }

        /// <summary>
        /// Per-instance gate taken before _lockObject by the retrying and broadcast methods. The
        /// number passed to Lock is how many milliseconds a waiter sleeps between attempts.
        /// </summary>
        private PriorityLock priorityMonitor = new PriorityLock();

        #endregion Fields

        #region Constructors (2)

        /// <summary>
        /// Only stores the settings; the port is opened later by Connect or lazily by IsOpen.
        /// Passing int.MinValue for either timeout keeps the 3000 ms default.
        /// </summary>
        public ConnectModbusRTU(CommunicationInterface ci, string comport, int baudrate, int
            databits, StopBits stopbits, Parity parity, int sleep,
            int sendTimeout, int receiveTimeout)
            : base(ci)
        {
            portName = comport;
            _Baudrate = baudrate;
            _Parity = parity;
            _StopBits = stopbits;
            _DataBits = databits;
            _SleepTime = sleep;
            if (sendTimeout != int.MinValue)
            {
                writeTimeout = sendTimeout;
            }
            if (receiveTimeout != int.MinValue)
            {
                readTimeout = receiveTimeout;
            }
        }

        #endregion Constructors

        #region Properties (7)

        /// <summary>
        /// The value is in DateTime ticks of 100 ns, not milliseconds. It holds 1750 (175 µs) until
        /// a Connect overload recalculates it from the baud rate.
        /// </summary>
        public int FramePause
        {
            get
            {
                return pauseTicks;
            }
        }

        /// <summary>
        /// Works out the 3.5-character gap in 100 ns ticks using integer division. At 9600 Bd,
        /// 35000000 / 9600 = 3645, times 10 = 36450 ticks, about 3.65 ms. A baud rate of 0 throws
        /// DivideByZeroException.
        /// </summary>
        private void SetPauseByBaudrate(int baudrate)
        {
            // Baudrate <= 19200 = 3,5 * 10 Bit / Baudrate
            // Baudrate > 19200 = 1750 us
            if (baudrate > 19200)
            {
                pauseTicks = 17500;
            }
            else
            {
                pauseTicks = ((35000000 / (int)baudrate)) * 10; // * 10Bit/Baud * 2(VZ)
            }
        }

        /// <summary>
        /// Sleeps until twice pauseTicks have passed since lastCommand, counting whole milliseconds
        /// plus one. At 9600 Bd the target is 72900 ticks; with 20000 elapsed, (52900 / 10000) + 1
        /// = 6 ms. Because the division truncates toward zero, it still sleeps 1 ms until the
        /// elapsed time passes the target by a full 10000 ticks.
        /// </summary>
        private void MakePause()
        {
            if (lastCommand == 0)
                return;

            int delta = (int)(((pauseTicks + pauseTicks) - (DateTime.Now.Ticks - lastCommand)) / 10000) + 1;
            if (delta > 0)
            {
                Thread.Sleep(delta);
            }
        }

        /// <summary>
        /// Read by Connect and by every send, so a change takes effect on the next frame; Connect
        /// only forces the lines low when this is already set.
        /// </summary>
        public bool ManualRTS
        {
            get { return manualRTS; }
            set { manualRTS = value; }
        }

        /// <summary>
        /// This is the rate given to the constructor. The internal Connect overload can open the
        /// port at a different rate without updating it.
        /// </summary>
        public int Baudrate
        {
            get { return _Baudrate; }
        }

        public Parity Parity
        {
            get { return _Parity; }
        }

        public bool Trace
        {
            get { return _trace; }
            set
            {
                _trace = value;
            }
        }

        #endregion Properties

        #region Methods (52)

        // Public Methods (48) 

        internal void Connect(int baudrate, Parity parity, int macReadTimeout, int macWriteTimeout)
        {
            // Opens with the caller's baud rate, parity and timeouts instead of the stored ones,
            // and does not apply the ManualRTS line reset that the public Connect does.
            sp = new SerialPort(portName, baudrate);
            sp.ReadTimeout = macReadTimeout;
            sp.WriteTimeout = macWriteTimeout;
            sp.DataBits = _DataBits;
            sp.Parity = parity;
            sp.StopBits = _StopBits;

            // If Open throws, the pause is not recalculated and sp stays assigned to a closed
            // port.
            sp.Open();

            SetPauseByBaudrate(baudrate);
        }

        public override void Connect()
        {
            sp = new SerialPort(portName, _Baudrate);
            sp.ReadTimeout = readTimeout;
            sp.WriteTimeout = writeTimeout;
            sp.DataBits = _DataBits;
            sp.Parity = _Parity;
            sp.StopBits = _StopBits;

            // If Open throws, sp remains a closed port, and IsOpen then reports false without
            // reconnecting until Disconnect clears sp.
            sp.Open();

            SetPauseByBaudrate(_Baudrate);

            // With ManualRTS the lines stay low between frames; each send raises them and drops
            // them again afterwards.
            if (ManualRTS)
            {
                sp.RtsEnable = false;
                sp.DtrEnable = false;
            }
        }

        /// <summary>
        /// Connects as a side effect when no port object exists, so exceptions from SerialPort.Open
        /// can surface from this check.
        /// </summary>
        public override bool IsOpen()
        {
            if (sp == null) { Connect(); }
            return sp != null && sp.IsOpen;
        }

        public override DoubleN Read(byte address, ModbusPortConfigItem config, bool trace)
        {
            // _lockObject is held across build, exchange and decode because all three use the
            // shared _message and _responce_message. For coil and input reads a timeout is
            // swallowed and DecodeValue sees the partial answer; for register reads the
            // TimeoutException propagates.
            lock (ConnectModbusBase._lockObject)
            {
                BuildReadMessage(1, address, config.RegisterID, (byte)config.FunctionRead, config.Quantity);

                ushort quantity = config.Quantity;
                // For coil and input reads the answer length is computed from the request: header
                // and CRC plus one data byte per started 8 bits.
                if (config.FunctionRead == ReadFunctions.F1_Read_Coil || config.FunctionRead == ReadFunctions.F2_Read_Input)
                {
                    SendMessageAndDecodeAnswer(trace);
                }
                else
                {
                    // Register reads expect exactly quantity * 2 + 5 bytes, for example 13 bytes
                    // for 4 registers.
                    SendMessageAndDecodeAnswer(trace, quantity);
                }

                return DecodeValue(1, address, config);
            }
        }

        /// <summary>
        /// Same exchange as the config overload, with the request fields passed in directly;
        /// ReadDouble calls this one and retries it.
        /// </summary>
        public override DoubleN Read(byte address, ushort registerID, ReadFunctions function, ushort count, bool trace, DataTypes dataType, bool signed, ByteOrders order)
        {
            lock (ConnectModbusBase._lockObject)
            {
                BuildReadMessage(1, address, registerID, (byte)function, count);

                ushort quantity = count;
                if (function == ReadFunctions.F1_Read_Coil || function == ReadFunctions.F2_Read_Input)
                {
                    SendMessageAndDecodeAnswer(trace);
                }
                else
                {
                    SendMessageAndDecodeAnswer(trace, quantity);
                }

                return DecodeValue(1, address, function, count, dataType, signed, order);
            }
        }

        /// <summary>
        /// raw command with Modbus CRC generation and answer read
        /// </summary>
        /// <remarks>
        /// 24.7.2013: write several bytes, timeout, modbusslave, master on the same serial port
        /// </remarks>
        public byte[] SendMessageAndGetAnswer(byte slaveAddress, byte[] bytes, bool trace)
        {
            // Frames the caller's bytes with a CRC, sends them, and reads the answer length that
            // GetAnswerDataLength derives from the function byte.
            lock (ConnectModbusBase._lockObject)
            {
                // _message is two bytes longer so CalculateCRC can fill the last two slots. CopyTo
                // writes from index 0, so _message[0] ends up holding bytes[0].
                _message_length = (uint)(bytes.Length + 2); // + Modbus CRC
                _message = new byte[bytes.Length + 2];
                _message[0] = slaveAddress; // DSC Addr
                bytes.CopyTo(_message, 0);
                CalculateCRC(_message);

                // Only this method sets a fresh 255-byte buffer and a zero length; every other
                // transaction in this class starts from whatever _responce_message and
                // _responce_message_length already hold.
                _responce_message = new byte[255];
                _responce_message_length = 0;

                try
                {
                    SendMessageAndDecodeAnswer(trace);

                    if (CRCHelper.CheckCRC(ref _responce_message, _responce_message_length))
                    {
                        // With a valid CRC the answer is returned without its two CRC bytes; an
                        // 8-byte echo, for example, comes back as 6 bytes.
                        return _responce_message.CopyFromByteArray(0, (int)_responce_message_length - 2); // CRC weg und bereinigen
                    }

                    // A bad or missing CRC produces a synthetic exception frame of address,
                    // function + 128 and code 3; function 6, for example, gives { address, 134, 3
                    // }. Exceptions produce the same frame with code 4.
                    return new byte[] { _message[0], (byte)(_message[1] + 128), 3 };

                }
                catch (Exception exp)
                {
                    LogMfc.DebugExc("", exp);
                    return new byte[] { _message[0], (byte)(_message[1] + 128), 4 };
                }
            }
        }

        /// <summary>
        /// Derives the expected answer length from the request in _message: 3 header bytes plus
        /// data plus 2 CRC bytes. The requested quantity is read big-endian from _message[4] and
        /// _message[5].
        /// </summary>
        private int GetAnswerDataLength()
        {
            int i = 3;
            byte FC = _message[1];

            switch ((ModbusApplicationLayerFunctionCode)FC)
            {
                case ModbusApplicationLayerFunctionCode.F1_READ_COIL_STATUS:
                case ModbusApplicationLayerFunctionCode.F2_READ_INPUT_STATUS:
                    int Lnth = _message[5] + _message[4] * 256;
                    // Coils pack 8 to a byte, so 10 coils give 3 + 2 + (17 / 8) = 7 bytes.
                    i += 2 + (Lnth + 7) / 8;
                    break;

                case ModbusApplicationLayerFunctionCode.F3_READ_HOLDING_REGISTER:
                case ModbusApplicationLayerFunctionCode.F4_READ_INPUT_REGISTER:
                    int Lng = _message[5] + _message[4] * 256;
                    // Each register takes two bytes, so 2 registers give 3 + 2 + 4 = 9 bytes.
                    i += 2 + Lng * 2;
                    break;

                case ModbusApplicationLayerFunctionCode.F5_FORCE_SINGLE_COIL:
                case ModbusApplicationLayerFunctionCode.F6_PRESET_SINGLE_REGISTER:
                case ModbusApplicationLayerFunctionCode.F16_PRESET_MULTIPLE_REGISTERS:
                    // These write functions are answered with 8 bytes: 3 + 5.
                    i += 5;
                    break;

                default:
                    // Unknown functions allow the whole buffer, so the read normally ends on the
                    // port's read timeout instead.
                    i = _responce_message.Length;
                    break;
            }
            return i;
        }

        /// <summary>
        /// Exchange for answers whose length comes from the request. A read timeout ends it quietly
        /// with whatever has arrived, other read errors are logged and rethrown, and nothing is
        /// sent when sp is null.
        /// </summary>
        private void SendMessageAndDecodeAnswer(bool trace)
        {
            if (sp == null) { return; }

            try
            {
                try
                {
                    // Stale bytes are dropped here so the address filter below starts on this
                    // transaction's reply. If discarding fails, the port is closed and the error
                    // rethrown.
                    sp.DiscardInBuffer();
                    sp.DiscardOutBuffer();
                }
                catch (Exception ex)
                {
                    this.Disconnect();
                    LogMfc.Debug("ConnectModbusRTU.WriteMessage: SPort leerer Buffer nicht möglich");
                    throw ex;
                }

                // This is computed before sending because the read loop switches to it once the
                // third byte has arrived.
                var datalength = GetAnswerDataLength();

                MakePause();

                // With ManualRTS the lines go high only for the write, and SetManualRTSAfterSend
                // waits for the frame to leave the output buffer before they drop.
                if (ManualRTS)
                {
                    sp.DtrEnable = true;
                    sp.RtsEnable = true;
                }

                sp.BaseStream.Write(_message, 0, (int)_message_length);
                sp.BaseStream.Flush();

                if (trace) { LogMfc.TraceBytes(_message, (int)_message_length, "TX:"); }

                if (ManualRTS)
                {
                    SetManualRTSAfterSend(_message_length, false);
                    sp.DtrEnable = false;
                    sp.RtsEnable = false;
                }

                Thread.Sleep(_SleepTime);

                // Reading one byte at a time lets the target length change after the third byte.
                _responce_message_buffer = new byte[1];

                // Until three bytes are in, the limit is the full buffer size.
                var targetLength = _responce_message.Length;

                try
                {
                    while (_responce_message_length < targetLength && sp.BaseStream.Read(_responce_message_buffer, 0, 1) != 0)
                    {
                        // skip bytes until the slave address arrives
                        if (_responce_message_length == 0 && _responce_message_buffer[0] != _message[0]) { continue; }

                        _responce_message[_responce_message_length] = _responce_message_buffer[0];
                        _responce_message_length++;

                        // Once address, function and third byte are in, an exception answer
                        // (function with bit 7 set) is cut to 5 bytes, for example 01 83 02 plus
                        // CRC; any other answer uses datalength.
                        if (_responce_message_length == 3)
                        {
                            if (_responce_message[1] >= 128) //error response
                            {
                                targetLength = 5;
                            }
                            else
                            {
                                targetLength = datalength;
                            }
                        }
                    }
                }
                catch (TimeoutException)
                {
                    // A timeout is not treated as an error here: the caller decodes or CRC-checks
                    // the partial answer, and the finally block still stamps lastCommand.
                    return;
                }
                catch (Exception ex)
                {
                    LogMfc.DebugExc("", ex);
                    throw;
                }
            }
            finally
            {
                // This runs on every exit after the null check, including the timeout return, so
                // the next frame's gap is measured from here.
                if (trace) { LogMfc.TraceBytes(_responce_message, _responce_message_length, "RX:"); }
                lastCommand = DateTime.Now.Ticks;
            }
        }

        public override DoubleN[] ReadMulti(byte address, ModbusPortConfigItem config, bool trace)
        {
            lock (ConnectModbusBase._lockObject)
            {
                var last = config.MultiConfigs.Last();
                // The span runs from the first entry to the end of the last one: first at 100,
                // last at 110 with quantity 2 gives 110 - 100 + 2 = 12 registers. The entries must
                // be ascending, and Last throws on an empty list. The request starts at
                // config.RegisterID.
                ushort regs = (ushort)(last.RegisterID - config.MultiConfigs.First().RegisterID + last.Quantity);
                BuildReadMessage(1, address, config.RegisterID, (byte)config.FunctionRead, regs);

                SendMessageAndDecodeAnswer(trace, regs);

                return DecodeMultiValue(1, address, config, regs);
            }
        }

        /// <summary>
        /// Only decoding errors become a communication-error array; failures in the exchange itself
        /// propagate.
        /// </summary>
        public override DoubleN[] ReadMulti(byte address, ReadFunctions function, ushort startRegister, ushort quantity, bool trace)
        {
            lock (ConnectModbusBase._lockObject)
            {
                BuildReadMessage(1, address, startRegister, (byte)function, quantity);

                SendMessageAndDecodeAnswer(trace, quantity);

                try
                {
                    return DecodeMultiValue(1, address, (byte)function, quantity);
                }
                catch (Exception)
                {
                    return ConnectModbusBase.CreateMultiCommunicationError(quantity);
                }
            }
        }

        /// <summary>
        /// Register-read exchange with a fixed length of quantity * 2 + 5 bytes. It has no
        /// exception-answer shortcut and does not catch read timeouts, so a 5-byte exception answer
        /// waits for ReadTimeout and throws TimeoutException to the caller.
        /// </summary>
        private void SendMessageAndDecodeAnswer(bool trace, ushort quantity)
        {
            if (sp == null) { return; }

            try
            {
                try
                {
                    sp.DiscardInBuffer();
                    sp.DiscardOutBuffer();
                }
                catch (Exception ex)
                {
                    this.Disconnect();
                    LogMfc.Debug("ConnectModbusRTU.WriteMessage: SPort leerer Buffer nicht möglich");
                    throw ex;
                }

                MakePause();

                if (ManualRTS)
                {
                    sp.DtrEnable = true;
                    sp.RtsEnable = true;
                }

                sp.BaseStream.Write(_message, 0, (int)_message_length);
                sp.BaseStream.Flush();

                if (trace) { LogMfc.TraceBytes(_message, (int)_message_length, "TX:"); }

                if (ManualRTS)
                {
                    SetManualRTSAfterSend(_message_length, false);
                    sp.DtrEnable = false;
                    sp.RtsEnable = false;
                }

                Thread.Sleep(_SleepTime);

                _responce_message_buffer = new byte[1];

                // For example, 4 registers give 3 header bytes + 8 data bytes + 2 CRC bytes = 13.
                var len = quantity * 2 + 5;
                while (_responce_message_length < len && sp.BaseStream.Read(_responce_message_buffer, 0, 1) != 0)
                {
                    // Only leading zero bytes are skipped here; bytes carrying another address are
                    // kept.
                    if (_responce_message_length == 0 && _responce_message_buffer[0] == 0x00) { continue; }
                    _responce_message[_responce_message_length] = _responce_message_buffer[0];
                    _responce_message_length++;
                }

                // The RX trace is only logged when the loop completes normally, not when the read
                // throws.
                if (trace) { LogMfc.TraceBytes(_responce_message, _responce_message_length, "RX:"); }
            }
            finally
            {
                lastCommand = DateTime.Now.Ticks;
            }
        }

        /// <summary>
        ///  old code not obsolete
        /// </summary>
        public override bool Write(byte address, ModbusPortConfigItem config, double value, bool trace)
        {
            // The write counts as successful when at least 6 bytes come back and their address and
            // function match the request. No CRC or exception-code check is made on the answer.
            lock (ConnectModbusBase._lockObject)
            {
                try
                {
                    if (trace) { LogMfc.Debug("ConnectModbusRTU.Write " + value.ToString()); }

                    BuildWriteMessage(1, address, config, value, trace);

                    try
                    {
                        // If sp is null this throws NullReferenceException, which is rethrown
                        // after a Disconnect that does nothing.
                        sp.DiscardInBuffer();
                        sp.DiscardOutBuffer();
                    }
                    catch (Exception ex)
                    {
                        this.Disconnect();
                        LogMfc.Debug("ConnectModbusRTU.WriteMessage: SPort leerer Buffer nicht möglich");
                        throw ex;
                    }
                    MakePause();

                    if (ManualRTS)
                    {
                        sp.DtrEnable = true;
                        sp.RtsEnable = true;
                    }

                    sp.BaseStream.Write(_message, 0, (int)_message_length);
                    sp.BaseStream.Flush();

                    if (trace) { LogMfc.TraceBytes(_message, (int)_message_length, "TX:"); }

                    if (ManualRTS)
                    {
                        SetManualRTSAfterSend(_message_length, false);
                        sp.DtrEnable = false;
                        sp.RtsEnable = false;
                    }
                    else
                    {
                        // Without ManualRTS this still waits for the output buffer to drain, plus
                        // 2 ms.
                        SetManualRTSAfterSend(_message_length);
                    }

                    // Apart from WaitForLastBit's own minimum, this method has no separate
                    // _SleepTime sleep.
                    WaitForLastBit();

                    _responce_message_buffer = new byte[1];
                    // At most 7 bytes are read; the rest of a longer echo stays in the input
                    // buffer until the next transaction discards it.
                    int expectedMessageLength = 7;
                    while (_responce_message_length < expectedMessageLength && sp.BaseStream.Read(_responce_message_buffer, 0, 1) != 0)
                    {
                        if (_responce_message_length == 0 && _responce_message_buffer[0] == 0x00) { continue; }
                        _responce_message[_responce_message_length] = _responce_message_buffer[0];
                        _responce_message_length++;
                    }

                    if (trace) { LogMfc.TraceBytes(_responce_message, _responce_message_length, "RX:"); }

                    if (_responce_message_length >= 6 && _responce_message[0] == _message[0] && _responce_message[1] == _message[1]) { return true; }
                    return false;
                }
                finally
                {
                    lastCommand = DateTime.Now.Ticks;
                }
            }
        }

        /// <summary>
        /// bitsPerMS is the milliseconds per 10-bit character, and threeAndHalf is ten such times
        /// capped at 10 ms. At 9600 Bd: 1.0417 per character, 10.4 capped to 10, so (int)(8.33 + 1
        /// + 10) = 19 ms. At 115200 Bd: (int)(0.69 + 1 + 0.87) = 2 ms. _SleepTime is the lower
        /// bound.
        /// </summary>
        private void WaitForLastBit()
        {
            double bitsPerMS = 10000.0 / sp.BaudRate;
            double threeAndHalf = 10.0 * bitsPerMS;
            if (threeAndHalf > 10.0) { threeAndHalf = 10.0; }
            int myWriteTimeout = (int)((8.0 * bitsPerMS) + 1 + threeAndHalf);
            if (myWriteTimeout < _SleepTime) { myWriteTimeout = _SleepTime; }
            Thread.Sleep(myWriteTimeout);
        }

        public override bool WriteRegister(byte address, ushort registerId, ushort value, bool trace)
        {
            // Single-register write. It drains the output, waits WaitForLastBit and then
            // _SleepTime again, and reads up to 7 bytes, or 5 once the second byte shows an
            // exception function.
            lock (ConnectModbusBase._lockObject)
            {
                try
                {
                    BuildWriteMessage(1, address, registerId, value);

                    try
                    {
                        sp.DiscardInBuffer();
                        sp.DiscardOutBuffer();
                    }
                    catch (Exception ex)
                    {
                        this.Disconnect();
                        LogMfc.Debug("ConnectModbusRTU.WriteMessage: SPort leerer Buffer nicht möglich");
                        throw ex;
                    }
                    MakePause();

                    sp.BaseStream.Write(_message, 0, (int)_message_length);
                    sp.BaseStream.Flush();

                    if (trace) { LogMfc.TraceBytes(_message, (int)_message_length, "TX:"); }

                    // RTS and DTR are not toggled in this method even when ManualRTS is set; only
                    // the drain wait plus 2 ms applies.
                    SetManualRTSAfterSend(_message_length);

                    WaitForLastBit();

                    Thread.Sleep(_SleepTime);

                    _responce_message_buffer = new byte[1];
                    var expectedMessageLength = 7;
                    while (_responce_message_length < expectedMessageLength && sp.BaseStream.Read(_responce_message_buffer, 0, 1) != 0)
                    {
                        if (_responce_message_length == 0 && _responce_message_buffer[0] == 0x00) { continue; } // delete first 0x00

                        _responce_message[_responce_message_length] = _responce_message_buffer[0];
                        _responce_message_length++;

                        // An exception answer is 5 bytes: address, function + 128, code and CRC.
                        if (_responce_message_length == 2 && _responce_message[1] >= 128) { expectedMessageLength = 5; } //error response
                    }

                    if (trace) { LogMfc.TraceBytes(_responce_message, _responce_message_length, "RX:"); }

                    // If no answer arrives, the blocking read throws TimeoutException out of this
                    // method instead of returning false; WriteRegisterDouble catches that and
                    // retries once.
                    if (_responce_message_length >= 6 && _responce_message[0] == _message[0] && _responce_message[1] == _message[1]) { return true; }

                    // The exception code in byte 2 is only logged when tracing; the result is
                    // false either way.
                    if (trace && this.ModbusErrorResponse())
                    {
                        LogMfc.Debug("ConnectModbusRTU.Write: ModbusErrorResponse " + _responce_message[2].ToString());
                    }
                    return false;
                }
                finally
                {
                    lastCommand = DateTime.Now.Ticks;
                }
            }
        }

        /// <summary>
        /// Reads whatever the last transaction left in the shared buffer, so it only means
        /// something right after that call and before the next one on this instance.
        /// </summary>
        public bool ModbusErrorResponse()
        {
            return ((_responce_message_length > 3) && (_responce_message[1] >= 128));
        }

        public byte[] WriteBroadcastRegister(byte address, ushort registerId, ushort value, bool trace)
        {
            // The gate is polled every 10 ms and taken before _lockObject, the same lock order the
            // retrying methods use.
            priorityMonitor.Lock(10);
            try
            {
                lock (ConnectModbusBase._lockObject)
                {
                    try
                    {
                        BuildWriteMessage(1, address, registerId, value);

                        try
                        {
                            sp.DiscardInBuffer();
                            sp.DiscardOutBuffer();
                        }
                        catch (Exception ex)
                        {
                            this.Disconnect();
                            LogMfc.Debug("ConnectModbusRTU.WriteMessage: SPort leerer Buffer nicht möglich");
                            throw ex;
                        }
                        MakePause();

                        sp.BaseStream.Write(_message, 0, (int)_message_length);
                        sp.BaseStream.Flush();

                        if (trace) { LogMfc.TraceBytes(_message, (int)_message_length, "TX:"); }

                        SetManualRTSAfterSend(_message_length);

                        WaitForLastBit();

                        Thread.Sleep(_SleepTime);

                        _responce_message_buffer = new byte[1];
                        int expectedMessageLength = 7;
                        while (_responce_message_length < expectedMessageLength && sp.BaseStream.Read(_responce_message_buffer, 0, 1) != 0)
                        {
                            if (_responce_message_length == 0 && _responce_message_buffer[0] == 0x00) { continue; } // delete first 0x00

                            _responce_message[_responce_message_length] = _responce_message_buffer[0];
                            _responce_message_length++;
                        }

                        if (trace) { LogMfc.TraceBytes(_responce_message, _responce_message_length, "RX:"); }

                        // Only the address is compared, not the function. The shared
                        // _responce_message array itself is returned, not a copy cut to the answer
                        // length.
                        if (_responce_message_length >= 6 && _responce_message[0] == _message[0])
                        {
                            return _responce_message;
                        }
                        return null;
                    }
                    finally
                    {
                        lastCommand = DateTime.Now.Ticks;
                    }
                }
            }
            finally
            {
                priorityMonitor.Unlock();
            }
        }


        public byte[] WriteBroadcastMultiRegister(byte address, ushort registerId, ushort[] value, bool trace)
        {
            // Waits in 200 ms steps, so it retries the gate less often than the 10 ms callers.
            priorityMonitor.Lock(200);
            try
            {
                lock (ConnectModbusBase._lockObject)
                {
                    try
                    {
                        BuildWriteMultiMessage(1, address, registerId, value);

                        try
                        {
                            sp.DiscardInBuffer();
                            sp.DiscardOutBuffer();
                        }
                        catch (Exception ex)
                        {
                            this.Disconnect();
                            LogMfc.Debug("ConnectModbusRTU.WriteMessage: SPort leerer Buffer nicht möglich");
                            throw ex;
                        }
                        MakePause();

                        if (ManualRTS)
                        {
                            sp.DtrEnable = true;
                            sp.RtsEnable = true;
                        }

                        sp.BaseStream.Write(_message, 0, (int)_message_length);
                        sp.BaseStream.Flush();

                        if (trace) { LogMfc.TraceBytes(_message, (int)_message_length, "TX:"); }

                        if (ManualRTS)
                        {
                            SetManualRTSAfterSend(_message_length, false);
                            sp.DtrEnable = false;
                            sp.RtsEnable = false;
                        }
                        else
                        {
                            SetManualRTSAfterSend(_message_length);
                        }

                        WaitForLastBit();

                        Thread.Sleep(_SleepTime);

                        _responce_message_buffer = new byte[1];
                        // If fewer than 18 bytes arrive, the blocking read throws TimeoutException
                        // out of the method, and both locks are released by the finally blocks.
                        int expectedMessageLength = 18;
                        while (_responce_message_length < expectedMessageLength && sp.BaseStream.Read(_responce_message_buffer, 0, 1) != 0)
                        {
                            if (_responce_message_length == 0 && _responce_message_buffer[0] == 0x00) { continue; } // delete first 0x00

                            _responce_message[_responce_message_length] = _responce_message_buffer[0];
                            _responce_message_length++;
                        }

                        if (trace) { LogMfc.TraceBytes(_responce_message, _responce_message_length, "RX:"); }

                        if (_responce_message_length >= 18 && _responce_message[0] == _message[0])
                        {
                            return _responce_message;
                        }
                        return null;
                    }
                    finally
                    {
                        lastCommand = DateTime.Now.Ticks;
                    }
                }
            }
            finally
            {
                priorityMonitor.Unlock();
            }
        }


        public bool WriteBroadcastRegisterWithoutAnswer(byte address, ushort registerId, ushort value, bool trace)
        {
            // Sends without reading a reply and returns true once the frame has drained from the
            // output buffer. Any answer stays in the input buffer until the next DiscardInBuffer.
            priorityMonitor.Lock(10);
            try
            {
                lock (ConnectModbusBase._lockObject)
                {
                    try
                    {
                        BuildWriteMessage(1, address, registerId, value);

                        try
                        {
                            sp.DiscardInBuffer();
                            sp.DiscardOutBuffer();
                        }
                        catch (Exception ex)
                        {
                            this.Disconnect();
                            LogMfc.Debug("ConnectModbusRTU.WriteMessage: SPort leerer Buffer nicht möglich");
                            throw ex;
                        }
                        MakePause();

                        sp.BaseStream.Write(_message, 0, (int)_message_length);
                        sp.BaseStream.Flush();

                        if (trace) { LogMfc.TraceBytes(_message, (int)_message_length, "TX:"); }

                        SetManualRTSAfterSend(_message_length);

                        return true;
                    }
                    finally
                    {
                        lastCommand = DateTime.Now.Ticks;
                    }
                }
            }
            finally
            {
                priorityMonitor.Unlock();
            }
        }

        public bool WriteBroadcastMultiRegisterWithoutAnswer(byte address, ushort registerId, ushort[] value, bool trace)
        {
            // Unlike the single-register variant, without ManualRTS this returns right after
            // Flush, with no wait for the output buffer to drain.
            priorityMonitor.Lock(10);
            try
            {
                lock (ConnectModbusBase._lockObject)
                {
                    try
                    {
                        BuildWriteMultiMessage(1, address, registerId, value);

                        try
                        {
                            sp.DiscardInBuffer();
                            sp.DiscardOutBuffer();
                        }
                        catch (Exception ex)
                        {
                            this.Disconnect();
                            LogMfc.Debug("ConnectModbusRTU.WriteMessage: SPort leerer Buffer nicht möglich");
                            throw ex;
                        }
                        MakePause();

                        if (ManualRTS)
                        {
                            sp.DtrEnable = true;
                            sp.RtsEnable = true;
                        }

                        sp.BaseStream.Write(_message, 0, (int)_message_length);
                        sp.BaseStream.Flush();

                        if (trace) { LogMfc.TraceBytes(_message, (int)_message_length, "TX:"); }

                        if (ManualRTS)
                        {
                            SetManualRTSAfterSend(_message_length, false);
                            sp.DtrEnable = false;
                            sp.RtsEnable = false;
                        }

                        return true;
                    }
                    finally
                    {
                        lastCommand = DateTime.Now.Ticks;
                    }
                }
            }
            finally
            {
                priorityMonitor.Unlock();
            }
        }

        public override bool WriteRegisterDouble(byte address, ushort registerId, ushort value, bool trace)
        {
            // Default priority: 10 ms between gate attempts.
            return this.WriteRegisterDouble(address, registerId, value, trace, 10);
        }

        public override bool WriteRegisterDouble(byte address, ushort registerId, ushort value, bool trace, int priority)
        {
            // Makes up to two attempts under the gate. An exception on the first attempt is
            // swallowed and retried; on the second it is logged with the answer bytes and
            // rethrown. A false result is not retried when the answer was a Modbus exception,
            // because the slave has rejected the write.
            this.priorityMonitor.Lock(priority);
            try
            {
                var ret = false;
                var numTries = 0;
                do
                {
                    try
                    {
                        numTries++;
                        ret = WriteRegister(address, registerId, value, trace);
                    }
                    catch (Exception ex)
                    {
                        if (numTries >= 2)
                        {
                            LogMfc.TraceBytes(_responce_message, _responce_message_length, "ConnectModbusRTU.WriteDouble: " + ex.Message);
                            throw;
                        }
                    }
                } while (!ret && numTries < 2 && !ModbusErrorResponse());
                return ret;
            }
            finally
            {
                this.priorityMonitor.Unlock();
            }
        }

        public bool WriteMultiRegisterDouble(byte address, ushort registerId, ushort[] value, bool trace)
        {
            // Same two-attempt pattern with priority 10, but there is no ModbusErrorResponse
            // check, so a Modbus exception answer is retried as well.
            this.priorityMonitor.Lock(10);
            try
            {
                var ret = false;
                var numTries = 0;
                do
                {
                    try
                    {
                        numTries++;
                        ret = WriteMultiRegister(address, registerId, value, trace);
                    }
                    catch (Exception)
                    {
                        if (numTries >= 2)
                        {
                            throw;
                        }
                    }
                } while (!ret && numTries < 2);
                return ret;
            }
            finally
            {
                this.priorityMonitor.Unlock();
            }
        }

        public override DoubleN ReadDouble(byte address, ushort registerID, ReadFunctions function, ushort count, bool trace, DataTypes dataType, bool signed, ByteOrders order)
        {
            // Retries once when the decoded value is empty. After two failed attempts it returns
            // the last result, which may be the CommunicationError default if the first attempt
            // threw.
            this.priorityMonitor.Lock(10);
            try
            {
                var ret = false;
                DoubleN value = NullReasons.CommunicationError;
                var numTries = 0;
                do
                {
                    try
                    {
                        numTries++;
                        value = Read(address, registerID, function, count, trace, dataType, signed, order);
                        if (value.HasValue) { ret = true; }
                    }
                    catch (Exception)
                    {
                        if (numTries >= 2)
                        {
                            throw;
                        }
                    }
                } while (!ret && numTries < 2);
                return value;
            }
            finally
            {
                this.priorityMonitor.Unlock();
            }
        }

        public DoubleN[] ReadMultiDouble(byte address, ReadFunctions function, ushort startRegister, ushort quantity, bool trace)
        {
            // Success is judged by the first element only; the other values can still be empty.
            this.priorityMonitor.Lock(10);
            try
            {
                var ret = false;
                var values = new DoubleN[quantity];
                var numTries = 0;
                do
                {
                    try
                    {
                        numTries++;
                        values = ReadMulti(address, function, startRegister, quantity, trace);
                        if (values[0].HasValue) { ret = true; }
                    }
                    catch (Exception)
                    {
                        if (numTries >= 2)
                        {
                            throw;
                        }
                    }
                } while (!ret && numTries < 2);
                return values;
            }
            finally
            {
                this.priorityMonitor.Unlock();
            }
        }

        private void SetManualRTSAfterSend(uint size)
        {
            // The default adds the 2 ms extra wait.
            SetManualRTSAfterSend(size, true);
        }

        /// <summary>
        /// Sleeps in 1 ms steps until the computed frame time has elapsed and BytesToWrite is zero.
        /// An 8-byte frame at 9600 Bd gives (int)(8 * 1.0417 + 1) = 9, plus 2 = 11 steps.
        /// Thread.Sleep(1) can take longer than 1 ms, so the real wait is at least this long.
        /// </summary>
        private void SetManualRTSAfterSend(uint size, bool extraDelay)
        {
            // calculate delay
            double bitsPerMS = 10000.0 / sp.BaudRate;
            int delay = (int)((size) * bitsPerMS + 1);
            if (extraDelay)
            {
                delay += 2;
            }
            while (sp.BytesToWrite > 0 || delay > 0)
            {
                // schlafe; schlafe; schlafe; schlafe; schlafe;
                Thread.Sleep(1);
                delay--;
            }
        }

        public override bool WriteMultiRegister(byte address, ushort registerId, ushort[] value, bool trace)
        {
            // Multi-register write with the same ManualRTS handling as Write plus an extra
            // _SleepTime. It succeeds on an answer of 6 or more bytes that echoes the address and
            // function.
            lock (ConnectModbusBase._lockObject)
            {
                try
                {
                    BuildWriteMultiMessage(1, address, registerId, value);

                    try
                    {
                        sp.DiscardInBuffer();
                        sp.DiscardOutBuffer();
                    }
                    catch (Exception ex)
                    {
                        this.Disconnect();
                        LogMfc.Debug("ConnectModbusRTU.WriteMessage: SPort leerer Buffer nicht möglich");
                        throw ex;
                    }

                    MakePause();

                    if (ManualRTS)
                    {
                        sp.DtrEnable = true;
                        sp.RtsEnable = true;
                    }

                    sp.BaseStream.Write(_message, 0, (int)_message_length);
                    sp.BaseStream.Flush();

                    if (trace) { LogMfc.TraceBytes(_message, (int)_message_length, "TX:"); }

                    if (ManualRTS)
                    {
                        SetManualRTSAfterSend(_message_length, false);
                        sp.DtrEnable = false;
                        sp.RtsEnable = false;
                    }
                    else
                    {
                        SetManualRTSAfterSend(_message_length);
                    }

                    WaitForLastBit();

                    Thread.Sleep(_SleepTime);

                    _responce_message_buffer = new byte[1];
                    // Seven bytes are enough for the 6-byte check; any further echo bytes are left
                    // for the next discard.
                    int expectedMessageLength = 7;
                    while (_responce_message_length < expectedMessageLength && sp.BaseStream.Read(_responce_message_buffer, 0, 1) != 0)
                    {
                        if (_responce_message_length == 0 && _responce_message_buffer[0] == 0x00) { continue; } // delete first 0x00

                        _responce_message[_responce_message_length] = _responce_message_buffer[0];
                        _responce_message_length++;
                    }

                    if (trace) { LogMfc.TraceBytes(_responce_message, _responce_message_length, "RX:"); }

                    if (_responce_message_length >= 6 && _responce_message[0] == _message[0] && _responce_message[1] == _message[1])
                    {
                        return true;
                    }
                    return false;
                }
                finally
                {
                    lastCommand = DateTime.Now.Ticks;
                }
            }
        }

        /// <summary>
        /// Sends the bytes exactly as given, adds no CRC, and takes neither _lockObject nor
        /// priorityMonitor. Any failure, a null port included, is logged and returned as false, and
        /// lastCommand is stamped either way.
        /// </summary>
        public bool WriteBytes(byte[] messageBytes)
        {
            try
            {
                MakePause();

                if (Trace)
                {
                    LogMfc.TraceBytes(messageBytes, messageBytes.Length, "WriteBytes: ");
                }

                sp.BaseStream.Write(messageBytes, 0, messageBytes.Length);
                sp.BaseStream.Flush();
            }
            catch (Exception ex)
            {
                LogMfc.Debug("ConnectModbusRTU.WriteBytes: " + ex.Message);
                return false;
            }
            finally
            {
                lastCommand = DateTime.Now.Ticks;
            }
            return true;
        }

        /// <summary>
        /// Overwrites the last two bytes with the CRC of all bytes before them, so the array must
        /// already end in two placeholder slots. A 7-byte array, for example, gets the CRC of bytes
        /// 0 to 4 in slots 5 and 6.
        /// </summary>
        public void CalculateCRC(byte[] messageBytes)
        {
            var len = messageBytes.Length - 2;
            var crc = CRCHelper.CreateCRC(ref messageBytes, len);
            messageBytes[len] = crc[0];
            messageBytes[len + 1] = crc[1];
        }

        /// <summary>
        /// When discarding fails, the port is also closed, so the next IsOpen reconnects.
        /// </summary>
        public bool DiscardBuffer()
        {
            try
            {
                sp.DiscardInBuffer();
                sp.DiscardOutBuffer();
                return true;
            }
            catch (Exception ex)
            {
                LogMfc.Debug("ConnectModbusRTU.DiscardBuffer: " + ex.Message);
                this.Disconnect();
            }
            return false;
        }

        /// <summary>
        /// May connect first through IsOpen. End of stream (-1) closes the port and is reported as
        /// a TimeoutException; a real read timeout throws TimeoutException from the stream without
        /// closing the port.
        /// </summary>
        public byte ReadByte()
        {
            if (!this.IsOpen()) { throw new TimeoutException("ConnectModbusRTU.ReadByte: NotOpen"); }

            int val = sp.BaseStream.ReadByte();

            if (val == -1)
            {
                Disconnect();
                throw new TimeoutException("ConnectModbusRTU.ReadByte: TimeOut");
            }
            if (Trace) { LogMfc.Debug("ConnectModbusRTU.ReadByte " + val.ToString()); }

            return (byte)val;
        }

        /// <summary>
        /// Reads exactly byte2Read bytes into data from inPos on: one bulk Read, then single bytes
        /// until the count is complete. It returns false on a timeout, and end of stream or any
        /// other error also closes the port.
        /// </summary>
        public bool ReadBytes(byte[] data, int inPos, int byte2Read, int timeout)
        {
            if (!IsOpen()) { return false; }

            int i = 0;
            try
            {
                // This timeout stays on the port for every later read, the register transactions
                // included, until something sets it again.
                sp.ReadTimeout = timeout;
                i = sp.BaseStream.Read(data, inPos, byte2Read);
                while (i < byte2Read)
                {
                    var val = sp.BaseStream.ReadByte();
                    if (val == -1)
                    {
                        if (Trace) { LogMfc.TraceBytes(data, i, "ConnectModbusRTU.ReadBytes TimeOut: "); }
                        this.Disconnect();
                        throw new TimeoutException("ConnectModbusRTU.ReadByte: TimeOut");
                    }
                    // i counts the bytes already read, so inPos is added to find the position in
                    // data.
                    data[i + inPos] = (byte)val;
                    i++;
                }
                if (Trace) { LogMfc.TraceBytes(data, i, "ConnectModbusRTU.ReadBytes: "); }
            }
            catch (TimeoutException)
            {
                LogMfc.TraceBytes(data, i, "ConnectModbusRTU.ReadBytes TimeOut: ");
                return false;
            }
            catch (Exception ex)
            {
                if (Trace) { LogMfc.TraceBytes(data, i, "ConnectModbusRTU.ReadBytes Exc:" + ex.Message); }
                this.Disconnect();
                return false;
            }
            finally
            {
                lastCommand = DateTime.Now.Ticks;
            }
            return true;
        }

        /// <summary>
        /// Drains and logs whatever is still waiting on the port in 32-byte chunks. It ends
        /// normally on the 100 ms timeout, which then stays set on the port.
        /// </summary>
        public void TraceReadBuffer()
        {
            if (!IsOpen()) { return; }
            var data = new byte[32];
            int i = 0;
            try
            {
                sp.ReadTimeout = 100;
                i = sp.BaseStream.Read(data, 0, data.Length);
                while (i > 0)
                {
                    LogMfc.TraceBytes(data, i, "ConnectModbusRTU.TraceReadBuffer: ");
                    i = sp.BaseStream.Read(data, 0, data.Length);
                }
            }
            catch (TimeoutException)
            {
                LogMfc.TraceBytes(data, i, "ConnectModbusRTU.TraceReadBuffer TimeOut: ");
            }
            catch (Exception ex)
            {
                LogMfc.TraceBytes(data, i, "ConnectModbusRTU.TraceReadBuffer Exc:" + ex.Message);
                this.Disconnect();
            }
        }

        /// <summary>
        /// Scans the incoming stream for a 3-byte header and returns it as soon as filterHeartbeat
        /// stops rejecting it. Every failure returns null after sleeping timeout ms, so a caller
        /// polling in a loop is throttled even while the port is down.
        /// </summary>
        public byte[] Wait4Sync(byte maxAddress, byte prefix1, byte[] prefix2, int timeout)
        {
            var buf = new byte[3]; // [adr, fnc, sub]
            var pos = 0;
            if (!IsOpen())
            {
                try
                {
                    Connect();
                }
                catch (Exception ex)
                {
                    LogMfc.Debug("ConnectModbusRTU.Wait4Sync " + ex.Message);
                    Thread.Sleep(timeout);
                    return null;
                }
            }

            // Replaces the port's read timeout for this scan and for all later reads.
            sp.ReadTimeout = timeout;
            try
            {
                for (; pos < buf.Length; pos++)
                {
                    buf[pos] = this.ReadByte();
                }
                // While the window is rejected, ShiftLeft is applied and only the last slot is
                // read anew.
                while (ConnectModbusRTU.filterHeartbeat(buf, maxAddress, prefix1, prefix2))
                {
                    buf.ShiftLeft(pos);
                    buf[pos - 1] = this.ReadByte();
                }
                return buf;
            }
            catch (TimeoutException)
            {
                // This sleep adds timeout ms on top of the read timeout already spent; a -1 from
                // ReadByte has also closed the port by now.
                Thread.Sleep(timeout);
                return null;
            }
            catch (Exception ex)
            {
                LogMfc.DebugExc("ConnectModbusRTU.Wait4Sync ", ex);
                this.Disconnect();
            }
            Thread.Sleep(timeout);
            return null;
        }

        /// <summary>
        /// Returns true to discard the window. Only windows that start with maxAddress are
        /// filtered; they pass when byte 1 is prefix1 or prefix1 + 128 and byte 2 is in prefix2.
        /// With maxAddress 247, prefix1 65 and prefix2 {1, 2}: 247 65 2 passes, 247 65 9 is
        /// discarded, and 12 3 0 passes at once.
        /// </summary>
        private static bool filterHeartbeat(byte[] buf, byte maxAddress, byte prefix1, byte[] prefix2)
        {
            if (buf[0] != maxAddress) { return false; }
            if (buf[1] != prefix1 && buf[1] != prefix1 + 128) { return true; }
            for (int i = 0; i < prefix2.Length; i++)
            {
                if (buf[2] == prefix2[i]) { return false; }
            }
            return true;
        }

        public bool SendCommand(byte deviceAddress, byte cmd, byte func)
        {
            // A 5-byte frame: address, cmd, func and two CRC slots. No answer is read; the method
            // only sleeps WaitAfterWriteMS.
            byte[] message = { deviceAddress, cmd, func, 0x0, 0x0 };
            CalculateCRC(message);
            if (!WriteBytes(message))
            {
                LogMfc.TraceBytes(message, message.Length, "SendCommand " + " WriteBytes error ");
                return false;
            }
            Thread.Sleep(WaitAfterWriteMS);
            return true;
        }

        /// <summary>
        /// Sends cmd, func and code with a CRC to address 0 unless unicast is set, then reads a
        /// fixed-length answer into _responce_message. An answerLength below 5 means no answer is
        /// expected and returns true after the wait. The answer must carry deviceAddress even when
        /// the request went to address 0.
        /// </summary>
        public bool SendCommandAndCheckAnswer(byte deviceAddress, byte cmd, byte func, byte code, bool unicast, int answerLength)
        {
            if (!DiscardBuffer()) { return false; }
            byte[] message = { 0x0, cmd, func, code, 0x0, 0x0 };
            if (unicast)
            {
                message[0] = deviceAddress;
            }
            CalculateCRC(message);
            if (!WriteBytes(message))
            {
                LogMfc.TraceBytes(message, message.Length, "SendCommand " + " WriteBytes error ");
                return false;
            }
            Thread.Sleep(WaitAfterWriteMS);
            if (answerLength < 5) { return true; }
            // ReadBytes leaves WaitForAnswerMS as the port's read timeout afterwards, and the CRC
            // is checked over exactly answerLength bytes.
            bool result = ReadBytes(_responce_message, 0, answerLength, WaitForAnswerMS) && CRCHelper.CheckCRC(ref _responce_message, answerLength);
            if (result)
            {
                if (_responce_message[0] != deviceAddress)
                {
                    result = false;
                }
                else if (_responce_message[1] != cmd)
                {
                    result = false;
                    // An exception answer is recognised by cmd + 128 and only logged; the result
                    // stays false.
                    if (_responce_message[1] == cmd + 128)
                    {
                        LogMfc.Debug("SendCommand " + " ModBus Error " + _responce_message[2].ToString() + " for deviceAddress " + deviceAddress.ToString());
                    }
                }
                else if (_responce_message[2] != func)
                {
                    result = false;
                }
                else if (answerLength > 5 && _responce_message[3] != code)
                {
                    // The code byte is only compared when the answer is longer than the 5-byte
                    // minimum.
                    result = false;
                }
            }
            if (!result)
            {
                LogMfc.TraceBytes(message, message.Length, "SendCommand Send ");
                LogMfc.TraceBytes(_responce_message, answerLength, "SendCommand Receive ");
                // Bytes still pending are drained and logged, so they cannot be taken for the next
                // answer.
                TraceReadBuffer();
            }
            return result;
        }

        /// <summary>
        /// Sends a Modbus Read Device Identification request (function 0x2B, MEI type 0x0E, basic
        /// category, from object 0). It returns the three object values as strings, or three empty
        /// strings on any failure.
        /// </summary>
        public string[] GetDeviceIdent(byte deviceAddress)
        {
            var identResult = new string[] { string.Empty, string.Empty, string.Empty };
            bool resOK;
            string errtxt = "Ok";
            byte[] request;
            byte[] response;
            int responseLength = 5;
            request = new byte[] { deviceAddress, 0x2b, 0x0e, 0x01, 0x00, 0x00, 0x00 };
            CalculateCRC(request);
            if (!WriteBytes(request))
            {
                LogMfc.TraceBytes(request, request.Length, "NVU.GetIdent WriteBytes");
                return identResult;
            }
            Thread.Sleep(WaitAfterWriteMS);
            response = new byte[255];
            responseLength = 5;
            // The first 5 bytes are address, 0x2B, 0x0E, read code and conformity level, and only
            // conformity level 0x01 is accepted.
            resOK = ReadBytes(response, 0, 5, WaitForAnswerMS);
            if (resOK && response[0] == deviceAddress && response[1] == 0x2b && response[2] == 0x0e && response[3] == 0x01 && response[4] == 0x01)
            {
                int pos1 = 0;
                int len1 = 0;
                int pos2 = 0;
                int len2 = 0;
                int pos3 = 0;
                int len3 = 0;
                responseLength += 5;
                resOK = ReadBytes(response, 5, 5, WaitForAnswerMS);
                // Next come more-follows, next object id, an object count that must be 3 and the
                // first object id, with the first length byte at index 9.
                if (resOK && response[5] == 0x00 && response[6] == 0x00 && response[7] == 0x03 && response[8] == 0x00)
                {
                    pos1 = 10;
                    // Each read takes the object value plus 2 bytes: the next object's id and
                    // length, or the CRC after the third object. With lengths 6, 4 and 3 it reads
                    // 8 bytes at 10, 6 at 18 and 5 at 24, so responseLength = 5 + 5 + 8 + 6 + 5 =
                    // 29.
                    len1 = response[pos1 - 1] + 2;
                    responseLength += len1;
                    resOK = ReadBytes(response, pos1, len1, WaitForAnswerMS);
                    if (resOK)
                    {
                        pos2 = pos1 + len1;
                        len2 = response[pos2 - 1] + 2;
                        responseLength += len2;
                        resOK = ReadBytes(response, pos2, len2, WaitForAnswerMS);
                        if (resOK)
                        {
                            pos3 = pos2 + len2;
                            len3 = response[pos3 - 1] + 2;
                            responseLength += len3;
                            resOK = ReadBytes(response, pos3, len3, WaitForAnswerMS);
                            if (resOK)
                            {
                                resOK = CRCHelper.CheckCRC(ref response, responseLength);
                                if (resOK)
                                {
                                    // Decodes with Encoding.Default, whose code page depends on
                                    // the platform and runtime.
                                    identResult[0] = System.Text.Encoding.Default.GetString(response, pos1, len1 - 2);
                                    identResult[1] = System.Text.Encoding.Default.GetString(response, pos2, len2 - 2);
                                    identResult[2] = System.Text.Encoding.Default.GetString(response, pos3, len3 - 2);
                                }
                                else
                                {
                                    errtxt = "CRC needed len " + responseLength.ToString();
                                }
                            }
                            else
                            {
                                errtxt = "timeout 3rd frame " + pos3.ToString() + "/" + len3.ToString();
                            }
                        }
                        else
                        {
                            errtxt = "timeout 2nd frame " + pos2.ToString() + "/" + len2.ToString();
                        }
                    }
                    else
                    {
                        errtxt = "timeout 1st frame " + pos1.ToString() + "/" + len1.ToString();
                    }
                }
                else
                {
                    errtxt = "timeout Areas";
                }
            }
            else
            {
                resOK = false;
                // 0xAB is 0x2B with bit 7 set, an exception answer whose code sits in byte 2. If
                // the first read got nothing, response may still be all zero and the text reads
                // Unknown Error 0.
                if (response[1] == 0xab && CRCHelper.CheckCRC(ref response, 5))
                {
                    errtxt = "MB Exception " + response[2].ToString();
                }
                else
                {
                    errtxt = "Unknown Error " + response[1].ToString();
                }
            }
            if (!resOK)
            {
                LogMfc.TraceBytes(request, request.Length, "NVU.GetIdent: Failed:" + errtxt + ", request: ");
                LogMfc.TraceBytes(response, responseLength, "NVU.GetIdent: response: ");
                TraceReadBuffer();
            }
            return identResult;
        }

        /// <summary>
        /// Closes and disposes the port and clears sp, so the next IsOpen opens a new one; with no
        /// port this does nothing.
        /// </summary>
        public override void Disconnect()
        {
            if (sp != null)
            {
                if (sp.IsOpen)
                {
                    sp.Close();
                }
                if (sp != null) sp.Dispose();
                sp = null;
            }
        }
        #endregion Methods
    }
}
