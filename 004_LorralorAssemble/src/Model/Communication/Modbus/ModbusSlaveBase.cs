using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Logic;
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace Lorralor.Assemble.Model.Communication.Modbus
{
  /// <summary>
  /// Base for a Modbus slave. It holds a 201-entry register table, addressed 0..200, and answers
  /// read and write requests against it. Subclasses supply the transport and the exception frame.
  /// </summary>
  public abstract class ModbusSlaveBase : IDisposable
  {
    private bool _trace;
    protected SchemaMfc _schema;
    /// <summary>
    /// Maps a register number to the cursor that is passed to BusSlaveRcvPorts.GetNext, so the next
    /// write to that register resumes from the cursor stored last time.
    /// </summary>
    protected Dictionary<int, uint> _registerPortMapping = new Dictionary<int, uint>();
    protected int _slaveAddress;
    /// <summary>
    /// A null entry means the register has never been set. Reading it returns exception code 2
    /// instead of a value.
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
    /// Stores a connector value in the register table, scaled by 10^DecimalPlaces and truncated.
    /// For example, 12.34 with 2 places becomes 1234, and -1.5 with 1 place becomes -15, stored as
    /// 0xFFF1 (two's complement). A null value clears the register, and a registerID outside 0..200
    /// is ignored.
    /// </summary>
    public void SendValue(int registerID, PortConnector connector)
    {
      double? nullable1 = connector.Value.ToNullableDouble();
      ushort? nullable4 = new ushort?();
      if (nullable1.HasValue)
      {
        for (int index = 0; index < connector.DecimalPlaces; ++index)
        {
          double? nullable2 = nullable1;
          double num = 10.0;
          double? nullable3 = nullable2.HasValue ? new double?(nullable2.GetValueOrDefault() * num) : new double?();
          nullable1 = nullable3;
        }
        double num1 = 0.0;
        // Negative values are cast through short so they wrap into 16-bit two's complement rather
        // than going straight to ushort.
        if (nullable1.GetValueOrDefault() < num1 & nullable1.HasValue)
          nullable4 = new ushort?((ushort) (short) nullable1.Value);
        else
          nullable4 = new ushort?((ushort) nullable1.Value);
      }
      if (registerID < 0 || registerID >= this._registers.Length)
        return;
      this._registers[registerID] = nullable4;
    }

    protected byte[] AnswerRead_Register(int[] msg, int functionCode)
    {
      return this.AnswerRead_Register(msg, functionCode, false);
    }

    /// <summary>
    /// Builds the read response for function 3 or 4 as address, function, byte count, then two
    /// bytes per register (high byte first), then a CRC. In TCP format the two CRC bytes are left
    /// off.
    /// </summary>
    protected byte[] AnswerRead_Register(int[] msg, int functionCode, bool tcpFormat)
    {
      int length1 = 0;
      int num2 = msg[4] << 8 | msg[5];
      // Quantity N gives 3 header bytes, 2N data bytes and 2 CRC bytes. For example, N=2 gives 9
      // bytes.
      int length3 = 2 * num2 + 5;
      if (tcpFormat)
        length3 -= 2;
      byte[] numArray1 = new byte[length3];
      numArray1[0] = (byte) this._slaveAddress;
      numArray1[1] = (byte) functionCode;
      numArray1[2] = Convert.ToByte(2 * num2);
      int index = msg[2] << 8 | msg[3];
      int num3 = 0;
      // A range past the table gets no reply in RTU format. Only TCP format answers with an
      // exception.
      if (index + num2 > this._registers.Length)
      {
        if (this._registers.Length == 0)
        {
          if (tcpFormat)
            return this.AnswerException((int) numArray1[0], (int) numArray1[1], (byte) 1);
          return (byte[]) null;
        }
        if (tcpFormat)
          return this.AnswerException((int) numArray1[0], (int) numArray1[1], (byte) 2);
        return (byte[]) null;
      }
      int length4;
      for (length4 = 0; length4 < num2; ++length4)
      {
        // One unset register in the range turns the whole reply into exception 2, in both formats.
        if (!this._registers[index + length4].HasValue)
          return this.AnswerException((int) numArray1[0], (int) numArray1[1], (byte) 2);
        // Because num3 grows in step with length4, this equals 3 + 2*length4, which places each
        // register's two bytes one after another.
        length1 = length4 + num3 + 3;
        int num4 = length1 + 1;
        byte[] numArray2 = numArray1;
        int index1 = length1;
        ushort? nullable1 = this._registers[index + length4];
        int? nullable2 = !nullable1.HasValue ? new int?() : new int?(nullable1.GetValueOrDefault() >> 8 & (int) byte.MaxValue);
        numArray2[index1] = Convert.ToByte(nullable2.Value);
        byte[] numArray3 = numArray1;
        int index2 = num4;
        ushort? nullable3 = this._registers[index + length4];
        int? nullable4 = !nullable3.HasValue ? new int?() : new int?(nullable3.GetValueOrDefault() & (int) byte.MaxValue);
        numArray3[index2] = Convert.ToByte(nullable4.Value);
        ++num3;
      }
      if (!tcpFormat)
      {
        byte[] numArray2 = CRCHelper.CreateCRC(ref numArray1, length3 - 2);
        numArray1[length3 - 2] = numArray2[0];
        numArray1[length3 - 1] = numArray2[1];
      }
      return numArray1;
    }

    protected byte[] AnswerWrite_Single_Registers(int[] msg)
    {
      return this.AnswerWrite_Single_Registers(msg, false);
    }

    /// <summary>
    /// Handles function 6. It echoes the request back (8 bytes with its own CRC in RTU format, 6 in
    /// TCP format), stores the value, and pushes it to the matching receive port.
    /// </summary>
    protected byte[] AnswerWrite_Single_Registers(int[] msg, bool tcpFormat)
    {
      byte[] numArray1;
      if (tcpFormat)
        numArray1 = new byte[6]
        {
          Convert.ToByte(msg[0]),
          Convert.ToByte(msg[1]),
          Convert.ToByte(msg[2]),
          Convert.ToByte(msg[3]),
          Convert.ToByte(msg[4]),
          Convert.ToByte(msg[5])
        };
      else
        numArray1 = new byte[8]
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
      int index1 = msg[2] << 8 | msg[3];
      if (index1 + 1 > this._registers.Length)
      {
        if (this._registers.Length == 0)
        {
          if (tcpFormat)
            return this.AnswerException((int) numArray1[0], (int) numArray1[1], (byte) 1);
          return (byte[]) null;
        }
        if (tcpFormat)
          return this.AnswerException((int) numArray1[0], (int) numArray1[1], (byte) 2);
        return (byte[]) null;
      }
      // The value word is stored raw. It is read as signed only when it is passed to the port.
      ushort num1 = Convert.ToUInt16(msg[4] << 8 | msg[5]);
      this._registers[index1] = new ushort?(num1);
      uint index2 = 0;
      if (this._registerPortMapping.ContainsKey(index1))
        index2 = this._registerPortMapping[index1];
      // GetNext moves index2 forward. Saving the cursor below lets repeated writes to the same
      // register reach the next port each time.
      BusSlaveRcvPortMfc current = this._schema.BusSlaveRcvPorts.GetNext(index1, ref index2);
      if (current != null)
      {
        if (this._registerPortMapping.ContainsKey(index1))
          this._registerPortMapping[index1] = index2;
        else
          this._registerPortMapping.Add(index1, index2);
        // The raw word is read as signed 16-bit and divided by 10 once per decimal place. For
        // example, 0xFFF1 with 1 place gives -1.5.
        double num2 = (double) (short) num1;
        int index3 = 0;
        while (index3 < current.Current.DecimalPlaces)
        {
          ++index3;
          num2 /= 10.0;
        }
        if (current.Trace)
          MsgMfc.SendTraceMessage((object) this._schema, "Value: " + num2.ToString() + " - Command: " + num1.ToString() + " - Port: " + current.Name + " - RegisterPortMappingIndex: " + index2.ToString());
        if (current.FreigabeEuI)
        {
          // Writing the same value again calls ResendHartValue, so a repeated command still takes
          // effect even though the value did not change.
          if (current.Current.Value == (DoubleN) num2)
            current.ResendHartValue();
          current.Current.Value = (DoubleN) num2;
        }
      }
      return numArray1;
    }

    protected byte[] AnswerWrite_Multiple_Registers(int[] msg)
    {
      return this.AnswerWrite_Multiple_Registers(msg, false);
    }

    /// <summary>
    /// Handles function 16. The reply echoes the first 6 request bytes, adding a fresh CRC in RTU
    /// format. Each register in the range is then stored and routed exactly as for function 6.
    /// </summary>
    protected byte[] AnswerWrite_Multiple_Registers(int[] msg, bool tcpFormat)
    {
      byte[] numArray;
      if (tcpFormat)
        numArray = new byte[6];
      else
        numArray = new byte[8];
      for (int index = 0; index < 6; ++index)
        numArray[index] = Convert.ToByte(msg[index]);
      if (!tcpFormat)
      {
        // The CRC is computed before validation, so an exception path still has the address and
        // function bytes in the buffer.
        byte[] numArray2 = CRCHelper.CreateCRC(ref numArray, 6);
        numArray[6] = numArray2[0];
        numArray[7] = numArray2[1];
      }
      int value = msg[2] << 8 | msg[3];
      int length = msg[4] << 8 | msg[5];
      if (value + 1 > this._registers.Length || value + length > this._registers.Length)
      {
        if (this._registers.Length == 0)
        {
          if (tcpFormat)
            return this.AnswerException((int) numArray[0], (int) numArray[1], (byte) 1);
          return (byte[]) null;
        }
        if (tcpFormat)
          return this.AnswerException((int) numArray[0], (int) numArray[1], (byte) 2);
        return (byte[]) null;
      }
      // The data words start at offset 7, after the byte-count byte. The message has to be long
      // enough to hold 2 bytes per register.
      if (length < 0 || msg.Length < 7 + 2 * length)
      {
        if (tcpFormat)
          return this.AnswerException((int) numArray[0], (int) numArray[1], (byte) 3);
        return (byte[]) null;
      }
      int num1 = 7;
      for (int index1 = value; index1 < value + length; ++index1)
      {
        ushort num2 = Convert.ToUInt16(msg[num1] << 8 | msg[num1 + 1]);
        num1 += 2;
        this._registers[index1] = new ushort?(num2);
        uint index2 = 0;
        if (this._registerPortMapping.ContainsKey(index1))
          index2 = this._registerPortMapping[index1];
        BusSlaveRcvPortMfc current = this._schema.BusSlaveRcvPorts.GetNext(index1, ref index2);
        if (current != null)
        {
          if (this._registerPortMapping.ContainsKey(index1))
            this._registerPortMapping[index1] = index2;
          else
            this._registerPortMapping.Add(index1, index2);
          double num3 = (double) (short) num2;
          int index3 = 0;
          while (index3 < current.Current.DecimalPlaces)
          {
            ++index3;
            num3 /= 10.0;
          }
          if (current.Trace)
            MsgMfc.SendTraceMessage((object) this._schema, "Value: " + num3.ToString() + " - Command: " + num2.ToString() + " - Port: " + current.Name + " - RegisterPortMappingIndex: " + index2.ToString());
          if (current.FreigabeEuI)
          {
            if (current.Current.Value == (DoubleN) num3)
              current.ResendHartValue();
            current.Current.Value = (DoubleN) num3;
          }
        }
      }
      return numArray;
    }

    /// <summary>
    /// Stop closes the port first. The mapping and schema are then released, and any failure is
    /// only logged.
    /// </summary>
    public void Dispose()
    {
      try
      {
        this.Stop();
        this._registerPortMapping.Clear();
        this._schema = (SchemaMfc) null;
      }
      catch (Exception ex)
      {
        LogMfc.Debug("Error in Dispose: " + ex.Message);
      }
    }

    public abstract void Start(SchemaMfc schema);

    public abstract void Stop();

    public abstract bool IsRunning();

    protected abstract byte[] AnswerException(int msgExceptionSlave, int msgExceptioncode, byte ExceptionCode);
  }
}
