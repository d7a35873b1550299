/*
 * Holds a table of 201 nullable 16-bit register values for a Modbus slave and builds the reply
 * frames for read (functions 3 and 4), single-write (6) and multiple-write (16) requests.
 * SendValue fills registers from connector values scaled by their decimal places. The write
 * handlers store incoming register words and pass the unscaled value to the bus receive port that
 * the schema's BusSlaveRcvPorts returns for that register, keeping a per-register cursor between
 * writes. Subclasses supply Start, Stop, IsRunning and the exception frame, and pass tcpFormat to
 * choose between a frame with a trailing CRC and one without.
 */
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Logic;
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace Lorralor.Assemble.Model.Communication.Modbus
{
  public abstract class ModbusSlaveBase : IDisposable
  {
    private bool _trace;
    protected SchemaMfc _schema;
    /// <summary>
    /// Maps a register number to the cursor last returned by BusSlaveRcvPorts.GetNext for it; the
    /// RTU subclass clears it in Start.
    /// </summary>
    protected Dictionary<int, uint> _registerPortMapping = new Dictionary<int, uint>();
    protected int _slaveAddress;
    /// <summary>
    /// Indices run from 0 to 200. A null entry means the register was never set, and any read that
    /// covers it is answered with exception 2.
    /// </summary>
    private ushort?[] _registers = new ushort?[201];

    public bool Trace
    {
      get
      {
        return this._trace;
      }
      set
      {
        this._trace = value;
      }
    }

    protected ModbusSlaveBase()
    {
    }

    /// <summary>
    /// Scales the connector value to an integer by multiplying by 10 once per decimal place, then
    /// stores it as a register word; a null value stores null. Example: 12.34 with 2 decimal places
    /// becomes 1234. A register ID outside 0 to 200 is ignored.
    /// </summary>
    public void SendValue(int registerID, PortConnector connector)
    {
      double? value = connector.Value.ToNullableDouble();
      ushort? registerValue = new ushort?();
      if (value.HasValue)
      {
        for (int index = 0; index < connector.DecimalPlaces; ++index)
        {
          double? previous = value;
          value = previous.HasValue ? new double?(previous.GetValueOrDefault() * 10.0) : new double?();
        }
        // Negative values go through short so they are kept in two's complement: -1.5 with one
        // decimal place becomes -15, which is stored as 65521.
        if (value.GetValueOrDefault() < 0.0 & value.HasValue)
          registerValue = new ushort?((ushort) (short) value.Value);
        else
          registerValue = new ushort?((ushort) value.Value);
      }
      if (registerID < 0 || registerID >= this._registers.Length)
        return;
      this._registers[registerID] = registerValue;
    }

    protected byte[] AnswerRead_Register(int[] msg, int functionCode)
    {
      return this.AnswerRead_Register(msg, functionCode, false);
    }

    /// <summary>
    /// The request in msg holds the start register in bytes 2-3 and the register count in bytes
    /// 4-5, both big-endian.
    /// </summary>
    protected byte[] AnswerRead_Register(int[] msg, int functionCode, bool tcpFormat)
    {
      int highByteIndex = 0;
      int registerCount = msg[4] << 8 | msg[5];
      // The length is a 3-byte header (address, function code, byte count), two bytes per register
      // and two CRC bytes; the tcpFormat variant drops the CRC. Example: start 10, count 3 gives
      // 11 bytes, with data at 3 to 8 and the CRC at 9 and 10.
      int responseLength = 2 * registerCount + 5;
      if (tcpFormat)
        responseLength -= 2;
      byte[] response = new byte[responseLength];
      response[0] = (byte) this._slaveAddress;
      response[1] = (byte) functionCode;
      response[2] = Convert.ToByte(2 * registerCount);
      int startRegister = msg[2] << 8 | msg[3];
      int copied = 0;
      // A range past the table is Modbus exception 2 (illegal data address) in TCP form. The
      // serial form returns null, which the RTU caller treats as no reply.
      if (startRegister + registerCount > this._registers.Length)
      {
        if (this._registers.Length == 0)
        {
          if (tcpFormat)
            return this.AnswerException(response[0], response[1], 1);
          return null;
        }
        if (tcpFormat)
          return this.AnswerException(response[0], response[1], 2);
        return null;
      }
      int offset;
      for (offset = 0; offset < registerCount; ++offset)
      {
        // An unset register anywhere in the range aborts with exception 2 in both formats.
        if (!this._registers[startRegister + offset].HasValue)
          return this.AnswerException(response[0], response[1], 2);
        // Because copied grows in step with offset, this equals 3 + 2*offset, which places each
        // register's two bytes one after another.
        highByteIndex = offset + copied + 3;
        int lowByteIndex = highByteIndex + 1;
        byte[] numArray2 = response;
        int index1 = highByteIndex;
        ushort? nullable1 = this._registers[startRegister + offset];
        int? highByte = !nullable1.HasValue ? new int?() : new int?(nullable1.GetValueOrDefault() >> 8 & byte.MaxValue);
        numArray2[index1] = Convert.ToByte(highByte.Value);
        byte[] numArray3 = response;
        int index2 = lowByteIndex;
        ushort? nullable3 = this._registers[startRegister + offset];
        int? lowByte = !nullable3.HasValue ? new int?() : new int?(nullable3.GetValueOrDefault() & byte.MaxValue);
        numArray3[index2] = Convert.ToByte(lowByte.Value);
        ++copied;
      }
      if (!tcpFormat)
      {
        // The CRC covers every byte except its own two trailing bytes.
        byte[] crc = CRCHelper.CreateCRC(ref response, responseLength - 2);
        response[responseLength - 2] = crc[0];
        response[responseLength - 1] = crc[1];
      }
      return response;
    }

    protected byte[] AnswerWrite_Single_Registers(int[] msg)
    {
      return this.AnswerWrite_Single_Registers(msg, false);
    }

    /// <summary>
    /// The normal reply echoes the request: 6 bytes (address, function, register, value) for TCP,
    /// or all 8 serial request bytes including their CRC, so no CRC is computed here.
    /// </summary>
    protected byte[] AnswerWrite_Single_Registers(int[] msg, bool tcpFormat)
    {
      byte[] response;
      if (tcpFormat)
        response = new byte[6]
        {
          Convert.ToByte(msg[0]),
          Convert.ToByte(msg[1]),
          Convert.ToByte(msg[2]),
          Convert.ToByte(msg[3]),
          Convert.ToByte(msg[4]),
          Convert.ToByte(msg[5])
        };
      else
        response = new byte[8]
        {
          Convert.ToByte(msg[0]),
          Convert.ToByte(msg[1]),
          Convert.ToByte(msg[2]),
          Convert.ToByte(msg[3]),
          Convert.ToByte(msg[4]),
          Convert.ToByte(msg[5]),
          Convert.ToByte(msg[6]),
          Convert.ToByte(msg[7])
        };
      int register = msg[2] << 8 | msg[3];
      // Only register numbers 0 to 200 are accepted.
      if (register + 1 > this._registers.Length)
      {
        if (this._registers.Length == 0)
        {
          if (tcpFormat)
            return this.AnswerException(response[0], response[1], 1);
          return null;
        }
        if (tcpFormat)
          return this.AnswerException(response[0], response[1], 2);
        return null;
      }
      ushort rawValue = Convert.ToUInt16(msg[4] << 8 | msg[5]);
      this._registers[register] = new ushort?(rawValue);
      uint cursor = 0;
      // A register with no stored cursor starts the search at 0.
      if (this._registerPortMapping.ContainsKey(register))
        cursor = this._registerPortMapping[register];
      // GetNext moves cursor forward. Saving the cursor below lets repeated writes to the same
      // register reach the next port each time.
      BusSlaveRcvPortMfc current = this._schema.BusSlaveRcvPorts.GetNext(register, ref cursor);
      // The cursor is saved only when a port was found; otherwise the value lives in the register
      // table alone.
      if (current != null)
      {
        if (this._registerPortMapping.ContainsKey(register))
          this._registerPortMapping[register] = cursor;
        else
          this._registerPortMapping.Add(register, cursor);
        // The raw word is read as signed and divided by 10 once per decimal place, which reverses
        // SendValue: 65521 with one decimal place gives -15, then -1.5.
        double value = (short) rawValue;
        int place = 0;
        while (place < current.Current.DecimalPlaces)
        {
          ++place;
          value /= 10.0;
        }
        if (current.Trace)
          MsgMfc.SendTraceMessage(this._schema, "Value: " + value.ToString() + " - Command: " + rawValue.ToString() + " - Port: " + current.Name + " - RegisterPortMappingIndex: " + cursor.ToString());
        if (current.FreigabeEuI)
        {
          // When the incoming value equals the port's current one, ResendHartValue is called
          // before the value is assigned again.
          if (current.Current.Value == (DoubleN) value)
            current.ResendHartValue();
          current.Current.Value = (DoubleN) value;
        }
      }
      return response;
    }

    protected byte[] AnswerWrite_Multiple_Registers(int[] msg)
    {
      return this.AnswerWrite_Multiple_Registers(msg, false);
    }

    /// <summary>
    /// The reply is the first 6 request bytes (address, function, start, count), plus a fresh CRC
    /// over them in the serial form. It is built before validation so the exception frames can
    /// reuse its address and function code.
    /// </summary>
    protected byte[] AnswerWrite_Multiple_Registers(int[] msg, bool tcpFormat)
    {
      byte[] response;
      if (tcpFormat)
        response = new byte[6];
      else
        response = new byte[8];
      for (int index = 0; index < 6; ++index)
        response[index] = Convert.ToByte(msg[index]);
      if (!tcpFormat)
      {
        byte[] crc = CRCHelper.CreateCRC(ref response, 6);
        response[6] = crc[0];
        response[7] = crc[1];
      }
      int startRegister = msg[2] << 8 | msg[3];
      int registerCount = msg[4] << 8 | msg[5];
      // Both the start register and the last register must fit in the 201-entry table.
      if (startRegister + 1 > this._registers.Length || startRegister + registerCount > this._registers.Length)
      {
        if (this._registers.Length == 0)
        {
          if (tcpFormat)
            return this.AnswerException(response[0], response[1], 1);
          return null;
        }
        if (tcpFormat)
          return this.AnswerException(response[0], response[1], 2);
        return null;
      }
      // Byte 6 of the request is the byte count, so register data starts at index 7 and needs two
      // bytes per register. A shorter message is exception 3 (illegal data value) in TCP form and
      // null otherwise.
      if (registerCount < 0 || msg.Length < 7 + 2 * registerCount)
      {
        if (tcpFormat)
          return this.AnswerException(response[0], response[1], 3);
        return null;
      }
      int dataIndex = 7;
      // Each register is stored and delivered to its port in the same way as in the
      // single-register write.
      for (int register = startRegister; register < startRegister + registerCount; ++register)
      {
        ushort rawValue = Convert.ToUInt16(msg[dataIndex] << 8 | msg[dataIndex + 1]);
        dataIndex += 2;
        this._registers[register] = new ushort?(rawValue);
        uint cursor = 0;
        if (this._registerPortMapping.ContainsKey(register))
          cursor = this._registerPortMapping[register];
        BusSlaveRcvPortMfc current = this._schema.BusSlaveRcvPorts.GetNext(register, ref cursor);
        if (current != null)
        {
          if (this._registerPortMapping.ContainsKey(register))
            this._registerPortMapping[register] = cursor;
          else
            this._registerPortMapping.Add(register, cursor);
          double value = (short) rawValue;
          int place = 0;
          while (place < current.Current.DecimalPlaces)
          {
            ++place;
            value /= 10.0;
          }
          if (current.Trace)
            MsgMfc.SendTraceMessage(this._schema, "Value: " + value.ToString() + " - Command: " + rawValue.ToString() + " - Port: " + current.Name + " - RegisterPortMappingIndex: " + cursor.ToString());
          if (current.FreigabeEuI)
          {
            if (current.Current.Value == (DoubleN) value)
              current.ResendHartValue();
            current.Current.Value = (DoubleN) value;
          }
        }
      }
      return response;
    }

    /// <summary>
    /// Stops the transport, forgets the register cursors and drops the schema; any exception is
    /// logged rather than thrown.
    /// </summary>
    public void Dispose()
    {
      try
      {
        this.Stop();
        this._registerPortMapping.Clear();
        this._schema = null;
      }
      catch (Exception ex)
      {
        LogMfc.Debug("Error in Dispose: " + ex.Message);
      }
    }

    public abstract void Start(SchemaMfc schema);

    public abstract void Stop();

    public abstract bool IsRunning();

    /// <summary>
    /// Builds the transport's error frame from the request's address, its function code and a
    /// Modbus exception code.
    /// </summary>
    protected abstract byte[] AnswerException(int msgExceptionSlave, int msgExceptioncode, byte ExceptionCode);
  }
}
