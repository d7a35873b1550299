/*
 * Runs a Modbus RTU slave on a serial port, reading requests one byte at a time and answering them
 * from the register table in ModbusSlaveBase. Start opens the port and calls BeginReceive, which
 * issues an asynchronous one-byte read. ReceiveCallback appends each byte to _messageBuffer,
 * checks address, function code and CRC, and calls WriteAnswer once a frame is valid. It then
 * calls BeginReceive again, so the read chain continues until _running is false or a read cannot
 * be set up. WriteAnswer builds the reply through the base class, writes it, and with ManualRTS
 * raises RTS and DTR around the transmission. Start, Stop and WriteAnswer hold _lock, while
 * ReceiveCallback updates the buffers and counters without it.
 */
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace Lorralor.Assemble.Model.Communication.Modbus
{
  public class ModbusSlaveRTU : ModbusSlaveBase
  {
    private SerialPort _serialPort;
    private bool _running;
    private bool _manualRts;
    private ushort _answerDelay;
    private string _comPort;
    private int _baudRate;
    private int _dataBits;
    private Parity _parity;
    private StopBits _stopBits;
    /// <summary>
    /// Counts read timeouts in a row; reaching _maxErrors restarts the port.
    /// </summary>
    private int _errorCount = 0;
    private TraceLockObject _lock = new TraceLockObject("ModbusRTU");
    private int _maxErrors = 15;
    /// <summary>
    /// Limit for reads in a row that return zero bytes; reaching it also restarts the port.
    /// </summary>
    private int _maxZeroReads = 100;
    /// <summary>
    /// _readBuffer receives each one-byte read, and _messageBuffer collects the frame, with
    /// _receivedCount bytes filled so far.
    /// </summary>
    private byte[] _readBuffer = new byte[256];
    private byte[] _messageBuffer = new byte[256];
    private int _receivedCount = 0;
    private int _zeroReadCount = 0;

    public bool ManualRTS
    {
      get
      {
        return this._manualRts;
      }
      set
      {
        this._manualRts = value;
      }
    }

    public ushort AnswerDelay
    {
      get
      {
        return this._answerDelay;
      }
      set
      {
        this._answerDelay = value;
      }
    }

    public string ComPort
    {
      get
      {
        return this._comPort;
      }
    }

    public int BaudRate
    {
      get
      {
        return this._baudRate;
      }
    }

    public int DataBits
    {
      get
      {
        return this._dataBits;
      }
    }

    public Parity Parity
    {
      get
      {
        return this._parity;
      }
    }

    public StopBits Stopbits
    {
      get
      {
        return this._stopBits;
      }
    }

    /// <summary>
    /// comPort is the port number only, so "3" becomes "COM3". The SerialPort is created here but
    /// opened only by Start.
    /// </summary>
    public ModbusSlaveRTU(int slaveAddress, string comPort, int baudRate, int databits, Parity parity, StopBits stopBits, ushort answerDelay)
    {
      this.AnswerDelay = answerDelay;
      this._slaveAddress = slaveAddress;
      comPort = "COM" + comPort;
      this.SetComPort(comPort);
      this.SetBaudRate(baudRate);
      this.SetParity(parity);
      this.SetDataBits(databits);
      this.SetStopBits(stopBits);
      this.CreateSerialPort();
    }

    private void SetComPort(string comPort)
    {
      this._comPort = comPort;
    }

    private void SetBaudRate(int baudRate)
    {
      this._baudRate = baudRate;
    }

    private void SetDataBits(int dataBits)
    {
      this._dataBits = dataBits;
    }

    private void SetParity(System.IO.Ports.Parity parity)
    {
      this._parity = parity;
    }

    private void SetStopBits(StopBits stopBits)
    {
      this._stopBits = stopBits;
    }

    private void CreateSerialPort()
    {
      this._serialPort = new SerialPort(this.ComPort, this.BaudRate, this.Parity, this.DataBits, this.Stopbits);
      // Both timeouts are in milliseconds.
      this._serialPort.ReadTimeout = 5000;
      this._serialPort.WriteTimeout = 1000;
    }

    /// <summary>
    /// Clears the register cursors, opens the port, discards pending data, then closes and reopens
    /// it. With ManualRTS it keeps RTS and DTR low and waits 5 seconds before the reopen. If
    /// opening throws, the error is logged, _running stays false and no read is started.
    /// </summary>
    public override void Start(SchemaMfc schema)
    {
      MonitorExt.Enter(this._lock);
      try
      {
        this._schema = schema;
        LogMfc.Debug("Slave " + schema.ModbusSlaveAddress.ToString() + " RTU starting on " + this._serialPort.PortName + ", BaudRate: " + this._serialPort.BaudRate.ToString() + ", Parity: " + this._serialPort.Parity.ToString() + "AnswerDelay: " + this.AnswerDelay.ToString() + ", ManualRTS: " + this.ManualRTS.ToString() + ", DecorateEW1: False");
        this._registerPortMapping.Clear();
        if (this.ManualRTS)
        {
          this._serialPort.RtsEnable = false;
          this._serialPort.DtrEnable = false;
        }
        this._serialPort.Open();
        this._serialPort.DiscardInBuffer();
        this._serialPort.DiscardOutBuffer();
        if (this.ManualRTS)
          Thread.Sleep(5000);
        this._serialPort.Close();
        this._serialPort.Open();
        if (this.ManualRTS)
        {
          this._serialPort.RtsEnable = false;
          this._serialPort.DtrEnable = false;
        }
        this._running = true;
        this.BeginReceive();
      }
      catch (Exception ex)
      {
        LogMfc.Debug("Error in Start of ModbusSlave on " + this._serialPort.PortName + ": " + ex.Message);
      }
      finally
      {
        Monitor.Exit(this._lock);
      }
    }

    /// <summary>
    /// Clears _running before closing, so a later BeginReceive only logs and issues no read.
    /// ClosePort disposes the port and sets _serialPort to null, after which IsRunning returns
    /// false.
    /// </summary>
    public override void Stop()
    {
      MonitorExt.Enter(this._lock);
      try
      {
        LogMfc.Debug("ModbusSlaveRTU " + this._serialPort.PortName + " stopping");
        this._running = false;
        this.ClosePort();
      }
      catch (Exception ex)
      {
        LogMfc.Debug("Error in Stop: " + ex.Message);
      }
      finally
      {
        Monitor.Exit(this._lock);
      }
    }

    private void ClosePort()
    {
      if (this._serialPort.IsOpen)
        this._serialPort.Close();
      this._serialPort.Dispose();
      this._serialPort = null;
    }

    public override bool IsRunning()
    {
      if (this._serialPort != null)
        return this._serialPort.IsOpen;
      return false;
    }

    /// <summary>
    /// Starts a read of a single byte, and ReceiveCallback runs when that read completes. A closed
    /// port is reopened first, and the error and zero-read counters are reset.
    /// </summary>
    private void BeginReceive()
    {
      try
      {
        if (this._running)
        {
          bool portOpen = true;
          if (!this._serialPort.IsOpen)
          {
            portOpen = this.RestartPort("Restarting rcv");
            this._errorCount = 0;
            this._zeroReadCount = 0;
          }
          // Retries every second for as long as the port will not reopen and _running stays true.
          while (!portOpen && this._running)
          {
            LogMfc.Debug("Waiting for open...");
            Thread.Sleep(1000);
            portOpen = this.RestartPort("Restarting rcv");
          }
          if (portOpen)
          {
            this._serialPort.BaseStream.BeginRead(this._readBuffer, 0, 1, new AsyncCallback(this.ReceiveCallback), null);
          }
        }
        else
          LogMfc.Debug("running = false");
      }
      catch (TimeoutException ex)
      {
        // Any failure here only clears the port buffers; this method then issues no new read.
        LogMfc.Debug("Timeout bei ModbusRTU Slave Rcv");
        this.ClearPort();
      }
      catch (IOException ex)
      {
        LogMfc.Debug("Port Closed in ModbusSlaveRTU");
        this.ClearPort();
      }
      catch (Exception ex)
      {
        if (this._running)
        {
          LogMfc.Debug("exception in ModbusSlaveRTU-Rcv: " + ex.Message);
          this.ClearPort();
        }
      }
    }

    /// <summary>
    /// Handles each completed read. Every path, including the exception handlers, ends with
    /// BeginReceive, which keeps the receive loop going.
    /// </summary>
    private void ReceiveCallback(IAsyncResult result)
    {
      int bytesRead = 0;
      try
      {
        bytesRead = this._serialPort.BaseStream.EndRead(result);
        // Bytes are appended at _receivedCount, so a frame builds up across many one-byte reads.
        Buffer.BlockCopy(this._readBuffer, 0, this._messageBuffer, this._receivedCount, bytesRead);
        this._receivedCount += bytesRead;
        if (this.Trace)
          LogMfc.Debug("Bytes read: " + bytesRead.ToString() + " / rcvCount2: " + this._receivedCount.ToString());
        if (bytesRead == 0)
          ++this._zeroReadCount;
        else
          this._zeroReadCount = 0;
        // Byte 0 must be this slave's address and byte 1 a supported function code; otherwise the
        // buffer is reset and the next byte starts a new frame. Example: a function 3 request is 8
        // bytes (address, function, start, count, two CRC bytes), so its CRC is first checked when
        // the eighth byte arrives.
        if (this._receivedCount > 0 && this._messageBuffer[0] == this._slaveAddress)
        {
          if (this._receivedCount > 1 && this.IsSupportedFunctionCode(this._messageBuffer[1]))
          {
            // A function 16 request is longer than 8 bytes, so the CRC check can fail at earlier
            // lengths while bytes keep accumulating until the whole frame validates.
            if (this._receivedCount >= 8 && CRCHelper.CheckCRC(ref this._messageBuffer, this._receivedCount))
            {
              if (this.Trace)
                LogMfc.Debug("Received Msg from slave: " + this._messageBuffer[0].ToString() + " " + this._messageBuffer[1].ToString() + " - rcvCount2: " + this._receivedCount.ToString() + "");
              this.WriteAnswer();
              this._receivedCount = 0;
            }
            else if (this._receivedCount > 210)
            {
              // More than 210 bytes without a valid CRC are discarded as an overflow; the buffers
              // hold 256 bytes.
              LogMfc.Debug("overflow, MsgLength:" + this._receivedCount.ToString());
              this.ResetReceiveBuffer();
            }
          }
          else if (this._receivedCount > 1)
            this.ResetReceiveBuffer();
        }
        else
          this.ResetReceiveBuffer();
        // This line is reached only when no exception was thrown, so _errorCount counts
        // consecutive timeouts.
        this._errorCount = 0;
      }
      catch (TimeoutException ex)
      {
        LogMfc.Debug("timeout at rcv modbusslave-answer");
        ++this._errorCount;
        // A timeout drops the partial frame.
        this._receivedCount = 0;
      }
      catch (IOException ex)
      {
        LogMfc.Debug("Error in ReceiveCallback, iOEx.Message:");
        try
        {
          this.ClearPort();
        }
        catch (Exception)
        {
        }
        this._receivedCount = 0;
      }
      catch (Exception ex1)
      {
        // While stopping, the exception is neither logged nor acted on.
        if (this._running)
        {
          LogMfc.Debug("exception in ReceiveCallback, Message:" + ex1.Message);
          string str = string.Empty;
          // Logs the whole read buffer together with bytesRead, then empties the port buffers.
          for (int index = 0; index < this._readBuffer.Length; ++index)
            str = str + " " + this._readBuffer[index].ToString();
          LogMfc.Debug("bytesRead:" + bytesRead.ToString() + ", rcv Length: " + this._readBuffer.Length.ToString() + " content : " + str);
          this.ClearPort();
          this._receivedCount = 0;
        }
      }
      // Both thresholds restart the port and reset both counters before the next read is issued.
      if (this._errorCount >= this._maxErrors)
      {
        this.RestartPort("Rcv-Error ");
        this._errorCount = 0;
        this._zeroReadCount = 0;
      }
      if (this._zeroReadCount >= this._maxZeroReads)
      {
        this.RestartPort("too many zeroread ");
        this._errorCount = 0;
        this._zeroReadCount = 0;
      }
      this.BeginReceive();
    }

    /// <summary>
    /// Zeroes only the first _receivedCount bytes of both buffers; with Trace on it also logs the
    /// discarded bytes.
    /// </summary>
    private void ResetReceiveBuffer()
    {
      string str = string.Empty;
      for (int index = 0; index < this._receivedCount; ++index)
      {
        if (this.Trace)
          str = str + this._messageBuffer[index].ToString() + " ";
        this._readBuffer[index] = 0;
        this._messageBuffer[index] = 0;
      }
      this._receivedCount = 0;
      if (!this.Trace)
        return;
      LogMfc.Debug("[" + str);
    }

    /// <summary>
    /// Accepts codes 3 and 4 (read holding and input registers), 6 (write single register) and 16
    /// (write multiple registers); any other code makes ReceiveCallback reset the buffer.
    /// </summary>
    private bool IsSupportedFunctionCode(byte functionCode)
    {
      if (functionCode == 3 || functionCode == 4 || (functionCode == 6 || functionCode == 16))
        return true;
      return false;
    }

    /// <summary>
    /// Closes and reopens the port twice with 50 ms pauses. It returns false if any step throws,
    /// which makes BeginReceive retry every second.
    /// </summary>
    private bool RestartPort(string reason)
    {
      LogMfc.Debug("Restarting Rcv:" + reason);
      try
      {
        Thread.Sleep(50);
        this._serialPort.Close();
        Thread.Sleep(50);
        this._serialPort.Open();
        Thread.Sleep(50);
        this._serialPort.Close();
        Thread.Sleep(50);
        this._serialPort.Open();
        Thread.Sleep(50);
        return true;
      }
      catch (Exception ex)
      {
        LogMfc.Debug("Error in restart of serial port " + this._serialPort.PortName + ": " + ex.Message);
      }
      return false;
    }

    /// <summary>
    /// Runs under _lock and clears both 256-byte buffers in its finally block; the caller resets
    /// _receivedCount after it returns.
    /// </summary>
    private void WriteAnswer()
    {
      MonitorExt.Enter(this._lock);
      try
      {
        try
        {
          int slaveAddress = this._messageBuffer[0];
          int functionCode = this._messageBuffer[1];
          if (this.Trace)
          {
            string str = string.Empty;
            for (int index = 0; index < this._receivedCount; ++index)
              str = str + this._messageBuffer[index].ToString() + " ";
            LogMfc.Debug("bytesRead [" + str);
          }
          // The address and CRC are checked again before anything is sent.
          if (slaveAddress == this._slaveAddress && CRCHelper.CheckCRC(ref this._messageBuffer, this._receivedCount))
          {
            // AnswerDelay is in milliseconds and is waited before RTS is raised and the reply is
            // written.
            if (this.AnswerDelay > 0)
              Thread.Sleep(this.AnswerDelay);
            if (this.ManualRTS)
            {
              this._serialPort.DtrEnable = true;
              this._serialPort.RtsEnable = true;
            }
            // Stays 1 when no reply was written, so the RTS hold time below is still computed for
            // one character.
            int bytesSent = 1;
            try
            {
              switch (functionCode)
              {
                case 3:
                case 4:
                  // Read and single-write requests are fixed 8-byte frames, so only the first 8
                  // bytes are copied into the int array the base class expects.
                  int[] msg1 = new int[8];
                  msg1[0] = slaveAddress;
                  msg1[1] = functionCode;
                  msg1[2] = this._messageBuffer[2];
                  msg1[3] = this._messageBuffer[3];
                  msg1[4] = this._messageBuffer[4];
                  msg1[5] = this._messageBuffer[5];
                  msg1[6] = this._messageBuffer[6];
                  msg1[7] = this._messageBuffer[7];
                  int[] msg2 = msg1;
                  if (msg2[0] != this._slaveAddress)
                    break;
                  byte[] readAnswer = this.AnswerRead_Register(msg2, functionCode);
                  if (readAnswer == null || readAnswer.Length == 0)
                    break;
                  if (this.Trace)
                  {
                    string str = string.Empty;
                    for (int index = 0; index < readAnswer.Length; ++index)
                      str = str + readAnswer[index].ToString() + " ";
                    LogMfc.Debug("bytesSent [" + str);
                  }
                  this._serialPort.Write(readAnswer, 0, readAnswer.Length);
                  bytesSent = readAnswer.Length;
                  break;
                case 6:
                  int[] msg3 = new int[8];
                  msg3[0] = slaveAddress;
                  msg3[1] = functionCode;
                  msg3[2] = this._messageBuffer[2];
                  msg3[3] = this._messageBuffer[3];
                  msg3[4] = this._messageBuffer[4];
                  msg3[5] = this._messageBuffer[5];
                  msg3[6] = this._messageBuffer[6];
                  msg3[7] = this._messageBuffer[7];
                  int[] msg4 = msg3;
                  if (msg4[0] != this._slaveAddress)
                    break;
                  byte[] singleAnswer = this.AnswerWrite_Single_Registers(msg4);
                  if (singleAnswer == null || singleAnswer.Length == 0)
                    break;
                  if (this.Trace)
                  {
                    string str = string.Empty;
                    for (int index = 0; index < singleAnswer.Length; ++index)
                      str = str + singleAnswer[index].ToString() + " ";
                    LogMfc.Debug("bytesSent [" + str);
                  }
                  this._serialPort.Write(singleAnswer, 0, singleAnswer.Length);
                  bytesSent = singleAnswer.Length;
                  break;
                case 16:
                  // A multiple-write request has a variable length, so the whole received frame is
                  // copied.
                  int[] multipleRequest = new int[this._receivedCount];
                  for (int index = 0; index < multipleRequest.Length; ++index)
                    multipleRequest[index] = this._messageBuffer[index];
                  if (multipleRequest[0] == this._slaveAddress)
                  {
                    byte[] multipleAnswer = this.AnswerWrite_Multiple_Registers(multipleRequest);
                    if (multipleAnswer != null && multipleAnswer.Length != 0)
                    {
                      if (this.Trace)
                      {
                        string str = string.Empty;
                        for (int index = 0; index < multipleAnswer.Length; ++index)
                          str = str + multipleAnswer[index].ToString() + " ";
                        LogMfc.Debug("bytesSent [" + str);
                      }
                      this._serialPort.Write(multipleAnswer, 0, multipleAnswer.Length);
                      bytesSent = multipleAnswer.Length;
                    }
                  }
                  break;
              }
            }
            finally
            {
              // Runs whether or not a reply was written. It flushes the stream, then with
              // ManualRTS holds RTS and DTR high for the computed send time before dropping them.
              this._serialPort.BaseStream.Flush();
              if (this.ManualRTS)
              {
                // charTime is the time for one 10-bit character in ms. For example, at 9600 baud it is
                // about 1.04 ms, so a 9-byte reply holds RTS for about 9.4 ms plus a margin capped
                // at 10 ms.
                double charTime = 10000.0 / this._serialPort.BaudRate;
                double sendTime = bytesSent * charTime;
                double margin = 50.0 * charTime;
                if (margin > 10.0)
                  margin = 10.0;
                // For replies under 11 bytes, a margin above 9 ms is replaced by 4 ms, or 1 ms
                // above 50000 baud. At 9600 baud the capped margin is 10 ms, so a 9-byte reply
                // sleeps (int)(9.375 + 4) + 1 = 14 ms.
                if (bytesSent < 11 && margin > 9.0)
                {
                  margin = 4.0;
                  if (this._serialPort.BaudRate > 50000)
                    margin = 1.0;
                }
                Thread.Sleep((int) (sendTime + margin) + 1);
                this._serialPort.DtrEnable = false;
                this._serialPort.RtsEnable = false;
              }
              this._serialPort.DiscardOutBuffer();
            }
          }
        }
        catch (SystemException ex)
        {
          string str;
          // Pending input is read out so the next frame starts empty; the exception itself is only
          // logged.
          if (this._serialPort.BytesToRead > 0)
          {
            str = this._serialPort.ReadExisting();
            new ASCIIEncoding().GetBytes(str);
          }
          else
          {
            str = "ModbusSlaveRTU::WriteAnswer: Port closed";
            new ASCIIEncoding().GetBytes(str);
          }
          LogMfc.Debug("Error in ModbusSlaveRTUAnswer::WriteAnswer, Exception: " + ex.Message);
        }
      }
      finally
      {
        for (int index = 0; index < this._readBuffer.Length; ++index)
        {
          this._readBuffer[index] = 0;
          this._messageBuffer[index] = 0;
        }
        Monitor.Exit(this._lock);
      }
    }

    /// <summary>
    /// Drops everything pending in both directions; the receive path uses it after read errors.
    /// </summary>
    private void ClearPort()
    {
      if (this._serialPort.BytesToRead > 0)
        this._serialPort.ReadExisting();
      this._serialPort.BaseStream.Flush();
      this._serialPort.DiscardInBuffer();
      this._serialPort.DiscardOutBuffer();
    }

    /// <summary>
    /// Builds a 5-byte RTU exception frame from the address, the function code with 128 added (3
    /// becomes 131), the exception code and a CRC. Pending input is read and dropped before the
    /// frame is returned.
    /// </summary>
    protected override byte[] AnswerException(int msgExceptionSlave, int msgExceptioncode, byte ExceptionCode)
    {
      int length = 5;
      byte[] buffer = new byte[5];
      buffer[0] = Convert.ToByte(msgExceptionSlave);
      buffer[1] = Convert.ToByte(msgExceptioncode + 128);
      buffer[2] = ExceptionCode;
      byte[] crc = CRCHelper.CreateCRC(ref buffer, length - 2);
      buffer[length - 2] = crc[0];
      buffer[length - 1] = crc[1];
      if (this._serialPort.BytesToRead > 0)
      {
        string str = this._serialPort.ReadExisting();
        new ASCIIEncoding().GetBytes(str);
      }
      return buffer;
    }
  }
}
