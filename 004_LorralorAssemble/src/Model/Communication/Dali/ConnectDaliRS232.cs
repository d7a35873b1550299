/*
 * Sends DALI commands through a serial-port gateway as fixed 5-byte frames and decodes the
 * gateway's 5-byte replies. The port is opened lazily by IsOpen on the first Read or Write. If
 * clearing its buffers fails, the port is closed and dropped. Read and Write follow the same steps
 * under the base class lock: reset the reply counter, clear the port buffers, build and send the
 * frame, wait the configured pause, then collect reply bytes into the shared _result buffer. Read
 * turns the reply into a number, while Write only checks that a complete acknowledgement arrived.
 */
using System;
using System.IO.Ports;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.Dali;

public class ConnectDaliRS232 : ConnectDaliBase
{
	/// <summary>
	/// Null until Connect succeeds and again after Disconnect; IsOpen treats null as the cue to
	/// connect.
	/// </summary>
	private SerialPort _serialPort;
	private string _comPort;
	private int _baudRate;
	private int _dataBits;
	private int _sleep;
	private StopBits _stopBit;
	private Parity _parity;
	/// <summary>
	/// Timeouts in milliseconds; the constructor keeps these defaults when passed int.MinValue.
	/// </summary>
	private int _sendTimeout = 3000;
	private int _receiveTimeout = 3000;
	/// <summary>
	/// Outgoing frame reused on every call and rewritten by buildCommand, so it is only touched
	/// while the lock is held.
	/// </summary>
	private byte[] _command = new byte[5] { 3, 0, 0, 0, 0 };
	private byte[] _result = new byte[5];
	private byte[] _result2;
	/// <summary>
	/// Number of reply bytes stored in _result so far; reset to zero before each exchange.
	/// </summary>
	private int _serialInputHead;

	public ConnectDaliRS232(CommunicationInterface ci, string comport, int baudrate, int databits, StopBits stopbits, Parity parity, int sleep, int sendTimeout, int receiveTimeout)
		: base(ci)
	{
		_comPort = comport;
		_baudRate = baudrate;
		_parity = parity;
		_stopBit = stopbits;
		_dataBits = databits;
		_sleep = sleep;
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
		_serialPort = new SerialPort(_comPort, _baudRate);
		_serialPort.ReadTimeout = _receiveTimeout;
		_serialPort.WriteTimeout = _sendTimeout;
		_serialPort.DataBits = _dataBits;
		_serialPort.Parity = _parity;
		_serialPort.StopBits = _stopBit;
		try
		{
			// On failure the port is disposed and nulled so that a later IsOpen call tries again
			// from scratch.
			_serialPort.Open();
		}
		catch
		{
			_serialPort.Dispose();
			_serialPort = null;
			throw;
		}
	}

	public override bool IsOpen()
	{
		if (_serialPort == null)
		{
			Connect();
		}
		return _serialPort.IsOpen;
	}

	public override void Disconnect()
	{
		if (_serialPort != null)
		{
			if (_serialPort.IsOpen)
			{
				_serialPort.Close();
			}
			if (_serialPort != null)
			{
				_serialPort.Dispose();
			}
			_serialPort = null;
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
			try
			{
				resetInput();
				_serialPort.DiscardInBuffer();
				_serialPort.DiscardOutBuffer();
			}
			catch (Exception ex)
			{
				Disconnect();
				LogMfc.Debug(ce.zs(1204821044));
				throw ex;
			}
			buildCommand(command);
			_serialPort.BaseStream.Write(_command, 0, _command.Length);
			if (trace)
			{
				string commandText = string.Empty;
				for (int i = 0; i < _command.Length; i++)
				{
					commandText = commandText + ce.zs(1204836055) + string.Format(ce.zs(1204821445), _command[i]);
				}
				LogMfc.Debug(ce.zs(1204821488) + commandText);
			}
			// Waits _sleep milliseconds so the gateway can answer before reading starts.
			Thread.Sleep(_sleep);
			_result2 = new byte[1];
			int replyLength = 5;
			// Collects up to 5 bytes and stops early when the stream returns no data; zero bytes
			// that arrive before the first stored byte are skipped.
			while (_serialInputHead < replyLength && _serialPort.BaseStream.Read(_result2, 0, 1) != 0)
			{
				if (_serialInputHead != 0 || _result2[0] != 0)
				{
					_result[_serialInputHead] = _result2[0];
					_serialInputHead++;
				}
			}
			if (trace)
			{
				string replyText = string.Empty;
				for (int j = 0; j < _serialInputHead; j++)
				{
					replyText = replyText + ce.zs(1204836055) + string.Format(ce.zs(1204821445), _result[j]);
				}
				LogMfc.Debug(ce.zs(1204819686) + replyText);
			}
			// The reply type is the low three bits of the first reply byte, e.g. 0x0A gives 2 and
			// 0x03 gives 3.
			byte answerType = 0;
			answerType = Bits.SetBit(answerType, 0, Bits.IsBitSet(_result[0], 0));
			answerType = Bits.SetBit(answerType, 1, Bits.IsBitSet(_result[0], 1));
			answerType = Bits.SetBit(answerType, 2, Bits.IsBitSet(_result[0], 2));
			DoubleN result;
			if (answerType == 2)
			{
				// Type 2 carries one data byte, in _result[3].
				result = (double)_result[3];
			}
			else if (answerType == 3)
			{
				// Type 3 is a 16-bit value with _result[2] as the low byte on a little-endian
				// host, e.g. 0x34, 0x12 gives 4660.
				result = (double)BitConverter.ToUInt16(new byte[2] { _result[2], _result[3] }, 0);
			}
			else
			{
				// Type 4 joins bytes 1 to 3 into a 24-bit value; any other type is reported as a
				// missing DALI answer.
				result = ((answerType != 4) ? ((DoubleN)NullReasons.EDaliAnswerMissing) : ((double)BitConverter.ToUInt32(new byte[4] { _result[1], _result[2], _result[3], 0 }, 0)));
			}
			return result;
		}
		finally
		{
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
			try
			{
				resetInput();
				_serialPort.DiscardInBuffer();
				_serialPort.DiscardOutBuffer();
			}
			catch (Exception ex)
			{
				Disconnect();
				LogMfc.Debug(ce.zs(1204821044));
				throw ex;
			}
			buildCommand(command);
			_serialPort.BaseStream.Write(_command, 0, _command.Length);
			if (trace)
			{
				string commandText = string.Empty;
				for (int i = 0; i < _command.Length; i++)
				{
					commandText = commandText + ce.zs(1204836055) + string.Format(ce.zs(1204821445), _command[i]);
				}
				LogMfc.Debug(ce.zs(1204821488) + commandText);
			}
			Thread.Sleep(_sleep);
			_result2 = new byte[1];
			int replyLength = 5;
			while (_serialInputHead < replyLength && _serialPort.BaseStream.Read(_result2, 0, 1) != 0)
			{
				if (_serialInputHead != 0 || _result2[0] != 0)
				{
					_result[_serialInputHead] = _result2[0];
					_serialInputHead++;
				}
			}
			if (trace)
			{
				string replyText = string.Empty;
				for (int j = 0; j < _serialInputHead; j++)
				{
					replyText = replyText + ce.zs(1204836055) + string.Format(ce.zs(1204821445), _result[j]);
				}
				LogMfc.Debug(ce.zs(1204821406) + replyText);
			}
			// Same three-bit reply type as in Read; types above 1 carry data.
			bool hasData = Bits.SetBit(Bits.SetBit(Bits.SetBit((byte)0, 0, Bits.IsBitSet(_result[0], 0)), 1, Bits.IsBitSet(_result[0], 1)), 2, Bits.IsBitSet(_result[0], 2)) > 1;
			// An acknowledgement needs all 5 bytes and a type of 0 or 1, e.g. a first byte of 0x01
			// passes and 0x02 fails.
			if (_serialInputHead == 5 && !hasData)
			{
				return true;
			}
			return false;
		}
		finally
		{
			Monitor.Exit(_lockObject);
		}
	}

	private void resetInput()
	{
		_serialInputHead = 0;
	}

	private void buildCommand(DaliCommand c)
	{
		// The first byte selects the frame kind: 4 for 25-bit commands, 3 for all others.
		if (c.ProtocolType == DaliProtocolTypes.eDALI25Bit)
		{
			_command[0] = 4;
		}
		else
		{
			_command[0] = 3;
		}
		_command[1] = c.DaliHigh;
		_command[2] = c.DaliMid;
		_command[3] = c.DaliLow;
		// XOR of bytes 0 to 3, e.g. 3, 0xFF, 0x00, 0x05 gives 0xF9.
		_command[4] = calCheckSum(_command, 4);
	}

	private byte calCheckSum(byte[] data, int len)
	{
		// Starting from 0 means a zero length returns 0.
		byte checksum = 0;
		for (int i = 0; i < len; i++)
		{
			checksum = (byte)(checksum ^ data[i]);
		}
		return checksum;
	}
}
