/*
 * Sends DALI commands as Modbus TCP register writes to a gateway on port 502, choosing the DALI
 * line through a bit mask in the unit address. Connect must be called first, because IsOpen only
 * reports state and never connects. Each Read or Write fills the shared values buffer under the
 * lock with a request tagged by a rolling sequence number. Read then reads back five registers and
 * accepts the answer only if it echoes that number. The sequence advances after every call,
 * whether it succeeds or not.
 */
using System;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Communication.Modbus;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.Dali;

public class ConnectDaliTCP : ConnectDaliBase
{
	private ConnectModbusTCP _cmt;
	private CommunicationInterface _ci;
	private string _ip;
	private int _sendTimeout = 1000;
	private int _receiveTimeout = 2000;
	/// <summary>
	/// Request registers reused for each call; entries 4 and 5 stay 0.
	/// </summary>
	private ushort[] values = new ushort[6] { 0, 3, 0, 0, 0, 0 };
	/// <summary>
	/// Rolling tag the gateway must echo in its answer; kept in the range 1 to 251.
	/// </summary>
	private byte _seq = 1;

	public ConnectDaliTCP(CommunicationInterface ci, string ip, int sendTimeout, int receiveTimeout)
		: base(ci)
	{
		_ci = ci;
		_ip = ip;
		if (sendTimeout != int.MinValue)
		{
			_sendTimeout = sendTimeout;
		}
		if (receiveTimeout != int.MinValue)
		{
			_receiveTimeout = receiveTimeout;
		}
	}

	public override void Connect()
	{
		_cmt = new ConnectModbusTCP(_ci, _ip, 502, _sendTimeout, _receiveTimeout);
		_cmt.Connect();
	}

	public override bool IsOpen()
	{
		return _cmt != null && _cmt.IsOpen();
	}

	public override void Disconnect()
	{
		if (_cmt != null)
		{
			_cmt.Disconnect();
			_cmt = null;
		}
	}

	public override DoubleN Read(byte daliLine, DaliCommand command, bool trace)
	{
		MonitorExt.Enter(_lockObject);
		try
		{
			if (!IsOpen())
			{
				return NullReasons.ECommunicationDisconnection;
			}
			byte addr = (byte)Math.Pow(2.0, daliLine);
			// On a little-endian host the sequence goes in the low byte and 18 in the high byte.
			values[0] = BitConverter.ToUInt16(new byte[2] { _seq, 18 }, 0);
			values[1] = BitConverter.ToUInt16(new byte[2] { (byte)command.ProtocolType, 0 }, 0);
			if (command.ProtocolType == DaliProtocolTypes.eDALI25Bit)
			{
				values[2] = BitConverter.ToUInt16(new byte[2] { command.DaliHigh, 0 }, 0);
			}
			else
			{
				values[2] = BitConverter.ToUInt16(new byte[2], 0);
			}
			// DaliLow goes in the low byte and DaliMid in the high byte of the same register.
			values[3] = BitConverter.ToUInt16(new byte[2] { command.DaliLow, command.DaliMid }, 0);
			if (!_cmt.WriteMultiRegister(addr, 100, values, trace))
			{
				return NullReasons.ECommunicationDisconnection;
			}
			DoubleN[] array = _cmt.ReadMulti(addr, ReadFunctions.F3_Read_Holding_Registers, 101, 5, trace);
			// Rejects short replies, a failed read, a first register whose high byte is not 18,
			// and a fourth register that does not match the current sequence, so an answer to an
			// earlier request is not taken.
			if (array.Length != 5 || array[0] == NullReasons.ECommunicationDisconnection || BitConverter.GetBytes((ushort)array[0].Value)[1] != 18 || array[3] != (double)_seq)
			{
				return NullReasons.EDaliAnswerMissing;
			}
			return array[2];
		}
		finally
		{
			// Runs even on early returns, so every call uses up a number; 250 steps to 251, then
			// 251 wraps to 1.
			if (_seq > 250)
			{
				_seq = 1;
			}
			else
			{
				_seq++;
			}
			Monitor.Exit(_lockObject);
		}
	}

	public override bool Write(byte daliLine, DaliCommand command, bool trace)
	{
		MonitorExt.Enter(_lockObject);
		try
		{
			if (!IsOpen())
			{
				return false;
			}
			byte addr = (byte)Math.Pow(2.0, daliLine);
			values[0] = BitConverter.ToUInt16(new byte[2] { _seq, 18 }, 0);
			values[1] = BitConverter.ToUInt16(new byte[2] { (byte)command.ProtocolType, 0 }, 0);
			if (command.ProtocolType == DaliProtocolTypes.eDALI25Bit)
			{
				values[2] = BitConverter.ToUInt16(new byte[2] { command.DaliHigh, 0 }, 0);
			}
			else
			{
				values[2] = BitConverter.ToUInt16(new byte[2], 0);
			}
			values[3] = BitConverter.ToUInt16(new byte[2] { command.DaliLow, command.DaliMid }, 0);
			// No reply is read here; success only means the register write was accepted.
			return _cmt.WriteMultiRegister(addr, 100, values, trace);
		}
		finally
		{
			if (_seq > 250)
			{
				_seq = 1;
			}
			else
			{
				_seq++;
			}
			Monitor.Exit(_lockObject);
		}
	}
}
