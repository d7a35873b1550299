/*
 * Implements a Modbus TCP transport over a TcpClient: each public read or write takes the shared
 * base lock, connects when the socket is not connected, has the base class build a request into
 * _message, sends it, receives up to 255 bytes into _responce_message and hands that buffer to the
 * base decoders or a success check. Connect, write and read each run as a Begin/End pair whose
 * callback records its outcome in socketCanWrite, exception and bytesRead and then sets mre, while
 * the calling thread waits on mre with a timeout. Because all three operations share these fields
 * and mre, every waiting method holds _lockObject and resets them before starting. Timeouts and
 * socket errors on the send and receive paths disconnect, so the next call reconnects.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Communication.Interfaces;

namespace  Lorralor.Assemble.Model.Communication.Modbus
{
	public class ConnectModbusTCP : ConnectModbusBase
	{
		/// <summary>
		/// Set by whichever End callback finished and reset before each new Begin call, so that a
		/// signal from an earlier operation is not taken as the current one.
		/// </summary>
		private ManualResetEvent mre = new ManualResetEvent(false);

		/// <summary>
		/// Set by all three callbacks, not only by writes: true means the last connect, read or
		/// write completed without throwing.
		/// </summary>
		private bool socketCanWrite;

		/// <summary>
		/// Exception captured by the last callback; it is cleared before each operation and
		/// rethrown by the waiting method.
		/// </summary>
		private Exception exception;

		/// <summary>
		/// Byte count from the last EndRead; it stays zero when the stream was missing or the read
		/// failed.
		/// </summary>
		private int bytesRead;

		/// <summary>
		/// When true, sends and receives poll the socket and use the callback path with explicit
		/// timeouts; when false they call the blocking stream methods and rely on the stream's
		/// ReadTimeout and WriteTimeout.
		/// </summary>
		public bool HandleTimeout = true;

		private int port = 502;

		private int sendTimeout = 1000;

		private int receiveTimeout = 2000;

		private TcpClient Client;

		private NetworkStream netStream;

		private string IP;

		public ConnectModbusTCP(CommunicationInterface ci, string ip, int port, int sendTimeout, int receiveTimeout)
			: base(ci)
		{
			IP = ip;
			this.port = port;
			// int.MinValue means the value was not given and keeps the defaults of 1000 ms for
			// sending and 2000 ms for receiving; the port has no such sentinel and always comes
			// from the argument.
			if (sendTimeout != int.MinValue)
			{
				this.sendTimeout = sendTimeout;
			}
			if (receiveTimeout != int.MinValue)
			{
				this.receiveTimeout = receiveTimeout;
			}
		}

		/// <summary>
		/// Starts an asynchronous connect on a new TcpClient and waits up to timeOut ms for
		/// BeginConnectCallback. If the callback signals with socketCanWrite false, its exception
		/// is rethrown, or a new InvalidOperationException if it recorded none. If no signal
		/// arrives, the client is closed and a TimeoutException is thrown.
		/// </summary>
		private void CanConnect(int timeOut)
		{
			Monitor.Enter(_lockObject);
			try
			{
				mre.Reset();
				exception = null;
				Client = new TcpClient();
				Client.BeginConnect(IP, port, BeginConnectCallback, Client);
				if (mre.WaitOne(timeOut, exitContext: false))
				{
					if (!socketCanWrite)
					{
						throw exception ?? new InvalidOperationException(ce.zs(1204850765));
					}
				}
				else
				{
					// Closing abandons the pending connect, but its callback can still set mre
					// later, which is why every operation resets mre first.
					Client.Close();
					throw new TimeoutException(ce.zs(1204850805));
				}
			}
			finally
			{
				Monitor.Exit(_lockObject);
			}
		}

		private void BeginConnectCallback(IAsyncResult result)
		{
			try
			{
				socketCanWrite = false;
				TcpClient tcpClient = result.AsyncState as TcpClient;
				// If the client has no Socket left, EndConnect is skipped and the attempt counts
				// as failed.
				if (tcpClient.Client != null)
				{
					tcpClient.EndConnect(result);
					socketCanWrite = true;
				}
			}
			catch (Exception ex)
			{
				socketCanWrite = false;
				exception = ex;
			}
			finally
			{
				// Set in finally so that a failed connect wakes the waiter at once instead of
				// running into its timeout.
				mre.Set();
			}
		}

		/// <summary>
		/// Reads up to 255 bytes into _responce_message and returns the count EndReadCallback
		/// stored. It throws the callback's exception on failure, or a TimeoutException if no
		/// callback arrives within timeOut ms.
		/// </summary>
		private int CanRead(int timeOut)
		{
			Monitor.Enter(_lockObject);
			try
			{
				mre.Reset();
				exception = null;
				netStream.BeginRead(_responce_message, 0, 255, EndReadCallback, netStream);
				if (mre.WaitOne(timeOut, exitContext: false))
				{
					if (!socketCanWrite)
					{
						throw exception;
					}
					return bytesRead;
				}
				throw new TimeoutException(ce.zs(1204850716));
			}
			finally
			{
				Monitor.Exit(_lockObject);
			}
		}

		private void EndReadCallback(IAsyncResult result)
		{
			try
			{
				bytesRead = 0;
				socketCanWrite = false;
				NetworkStream networkStream = result.AsyncState as NetworkStream;
				if (networkStream != null)
				{
					// A count of 0 still counts as success; the retry loop in ReadInternal stops
					// on it.
					bytesRead = networkStream.EndRead(result);
					socketCanWrite = true;
				}
			}
			catch (Exception ex)
			{
				socketCanWrite = false;
				exception = ex;
			}
			finally
			{
				mre.Set();
			}
		}

		/// <summary>
		/// Sends the first _message_length bytes of _message and waits up to timeOut ms. A failure
		/// rethrows the callback's exception, and a missing signal throws a TimeoutException.
		/// </summary>
		private void CanWrite(int timeOut)
		{
			Monitor.Enter(_lockObject);
			try
			{
				mre.Reset();
				exception = null;
				netStream.BeginWrite(_message, 0, (int)_message_length, EndWriteCallback, netStream);
				if (mre.WaitOne(timeOut, exitContext: false))
				{
					if (!socketCanWrite)
					{
						throw exception;
					}
				}
				else
				{
					throw new TimeoutException(ce.zs(1204850694));
				}
			}
			finally
			{
				Monitor.Exit(_lockObject);
			}
		}

		private void EndWriteCallback(IAsyncResult result)
		{
			try
			{
				socketCanWrite = false;
				NetworkStream networkStream = result.AsyncState as NetworkStream;
				if (networkStream != null)
				{
					networkStream.EndWrite(result);
					socketCanWrite = true;
				}
			}
			catch (Exception ex)
			{
				socketCanWrite = false;
				exception = ex;
			}
			finally
			{
				mre.Set();
			}
		}

		/// <summary>
		/// Connects with a fixed limit of 1000 ms, whatever sendTimeout and receiveTimeout are, and
		/// rethrows any connect failure as a TimeoutException carrying the original message. The
		/// stream is taken only when the socket reports connected, and it gets the configured
		/// timeouts for the blocking path used when HandleTimeout is false.
		/// </summary>
		public override void Connect()
		{
			Client = new TcpClient();
			Client.ReceiveTimeout = receiveTimeout;
			Client.SendTimeout = sendTimeout;
			try
			{
				CanConnect(1000);
			}
			catch (Exception ex)
			{
				LogMfc.Debug(ce.zs(1204850735) + IP + ce.zs(1204842081));
				throw  new TimeoutException(ex.Message);
			}
			if (Client.Client.Connected)
			{
				netStream = Client.GetStream();
				netStream.ReadTimeout = receiveTimeout;
				netStream.WriteTimeout = sendTimeout;
			}
		}

		/// <summary>
		/// Returns Socket.Connected, which reflects the last operation, so a peer that dropped
		/// silently can still report open until a send or receive fails.
		/// </summary>
		public override bool IsOpen()
		{
			if (Client == null)
			{
				return false;
			}
			if (Client.Client == null)
			{
				return false;
			}
			if (!Client.Client.Connected)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Connects on demand and returns CommunicationError when Connect came back without a
		/// connected socket. Send and receive failures still propagate as exceptions after the
		/// connection has been dropped.
		/// </summary>
		public override DoubleN Read(byte address, ModbusPortConfigItem config, bool trace)
		{
			MonitorExt.Enter(ConnectModbusBase._lockObject);
			try
			{
				if (!IsOpen())
				{
					Connect();
				}
				if (!IsOpen())
				{
					return NullReasons.CommunicationError;
				}
				BuildReadMessage(0, address, config.RegisterID, (byte)config.FunctionRead, config.Quantity);
				ReadInternal(trace);
				return DecodeValue(0, address, config);
			}
			finally
			{
				Monitor.Exit(ConnectModbusBase._lockObject);
			}
		}

		public override DoubleN ReadDouble(byte address, ushort registerID, ReadFunctions function, ushort count, bool trace, DataTypes dataType, bool signed, ByteOrders order)
		{
			
			return Read(address, registerID, function, count, trace, dataType, signed, order);
		}

		public override DoubleN Read(byte address, ushort registerID, ReadFunctions function, ushort count, bool trace, DataTypes dataType, bool signed, ByteOrders order)
		{
			MonitorExt.Enter(ConnectModbusBase._lockObject);
			try
			{
				if (!IsOpen())
				{
					Connect();
				}
				if (!IsOpen())
				{
					return NullReasons.CommunicationError;
				}
				BuildReadMessage(0, address, registerID, (byte)function, count);
				ReadInternal(trace);
				return DecodeValue(0, address, function, count, dataType, signed, order);
			}
			finally
			{
				Monitor.Exit(ConnectModbusBase._lockObject);
			}
		}

		public override DoubleN[] ReadMulti(byte address, ModbusPortConfigItem config, bool trace)
		{
			MonitorExt.Enter(ConnectModbusBase._lockObject);
			try
			{
				if (!IsOpen())
				{
					Connect();
				}
				if (!IsOpen())
				{
					return CreateMultiCommunicationError(config);
				}
				// The request spans from the first sub-configuration's register to the end of the
				// last one: with the first at 100 and the last at 110 with quantity 2, it asks for
				// 110 - 100 + 2 = 12 registers, starting at config.RegisterID.
				ModbusPortConfigItem modbusPortConfigItem = config.MultiConfigs.Last();
				ushort num = (ushort)(modbusPortConfigItem.RegisterID - config.MultiConfigs.First().RegisterID + modbusPortConfigItem.Quantity);
				BuildReadMessage(0, address, config.RegisterID, (byte)config.FunctionRead, num);
				ReadInternal(trace);
				return DecodeMultiValue(0, address, config, num);
			}
			finally
			{
				Monitor.Exit(ConnectModbusBase._lockObject);
			}
		}

		public override DoubleN[] ReadMulti(byte address, ReadFunctions function, ushort startRegister, ushort quantity, bool trace)
		{
			MonitorExt.Enter(ConnectModbusBase._lockObject);
			try
			{
				if (!IsOpen())
				{
					Connect();
				}
				if (!IsOpen())
				{
					// Holds one CommunicationError per requested register, so callers still get an
					// array of the expected length.
					DoubleN[] array = new DoubleN[quantity];
					for (int i = 0; i < array.Length; i++)
					{
						array[i] = NullReasons.CommunicationError;
					}
					return array;
				}
				BuildReadMessage(0, address, startRegister, (byte)function, quantity);
				ReadInternal(trace);
				try
				{
					return DecodeMultiValue(0, address, (byte)function, quantity);
				}
				catch (Exception)
				{
					return CreateMultiCommunicationError(quantity);
				}
			}
			finally
			{
				Monitor.Exit(ConnectModbusBase._lockObject);
			}
		}

		/// <summary>
		/// Sends the prepared request. With HandleTimeout set, any failure disconnects and reaches
		/// the caller as a TimeoutException.
		/// </summary>
		private void WriteInternal()
		{
			if (HandleTimeout)
			{
				try
				{
					// Poll takes microseconds, so sendTimeout * 1000 turns 1000 ms into 1,000,000
					// µs. A socket that is not writable in that time, or shows an error within 10
					// µs, is treated as a timeout.
					if (!Client.Client.Poll(sendTimeout * 1000, SelectMode.SelectWrite) || Client.Client.Poll(10, SelectMode.SelectError))
					{
						LogMfc.Debug(ce.zs(1204851186) + IP + ce.zs(1204842081));
						// This is thrown inside the try, so the TimeoutException handler below
						// also logs and disconnects before it propagates.
						throw new TimeoutException(ce.zs(1204851186) + IP + ce.zs(1204842081));
					}
					CanWrite(sendTimeout);
				}
				catch (TimeoutException)
				{
					LogMfc.Debug(ce.zs(1204851089) + IP + ce.zs(1204842081));
					Disconnect();
					throw;
				}
				catch (Exception)
				{
					LogMfc.Debug(ce.zs(1204851033) + IP + ce.zs(1204842081));
					Disconnect();
					LogMfc.Debug(ce.zs(1204851047) + IP + ce.zs(1204842081));
					throw new TimeoutException(ce.zs(1204851047) + IP + ce.zs(1204842081));
				}
			}
			else
			{
				netStream.Write(_message, 0, (int)_message_length);
			}
		}

		/// <summary>
		/// Receives one reply of at most 255 bytes and returns its length. It follows the same
		/// poll, disconnect and TimeoutException rules as WriteInternal, but with receiveTimeout.
		/// </summary>
		private int Receive()
		{
			int result;
			if (HandleTimeout)
			{
				try
				{
					if (!Client.Client.Poll(receiveTimeout * 1000, SelectMode.SelectRead) || Client.Client.Poll(10, SelectMode.SelectError))
					{
						LogMfc.Debug(ce.zs(1204851003) + IP + ce.zs(1204842081));
						throw new TimeoutException(ce.zs(1204851003) + IP + ce.zs(1204842081));
					}
					result = CanRead(receiveTimeout);
				}
				catch (TimeoutException)
				{
					LogMfc.Debug(ce.zs(1204854491) + IP + ce.zs(1204842081));
					Disconnect();
					throw;
				}
				catch (Exception)
				{
					LogMfc.Debug(ce.zs(1204854508) + IP + ce.zs(1204842081));
					Disconnect();
					LogMfc.Debug(ce.zs(1204854443) + IP + ce.zs(1204842081));
					throw new TimeoutException(ce.zs(1204854443) + IP + ce.zs(1204842081));
				}
			}
			else
			{
				result = netStream.Read(_responce_message, 0, 255);
			}
			return result;
		}

		/// <summary>
		/// Sends _message and stores the reply length in _responce_message_length for the decoders.
		/// With trace set, the stopwatch times the send and the receive separately and both buffers
		/// are traced.
		/// </summary>
		private void ReadInternal(bool trace)
		{
			if (!IsOpen())
			{
				Connect();
			}
			netStream.Flush();
			Stopwatch stopwatch = null;
			if (trace)
			{
				stopwatch = new Stopwatch();
				stopwatch.Start();
			}
			WriteInternal();
			if (trace)
			{
				LogMfc.Debug(ce.zs(1204854344) + stopwatch.ElapsedMilliseconds);
				stopwatch.Restart();
			}
			if (trace)
			{
				LogMfc.TraceBytes(_message, (int)_message_length, ce.zs(1204854376));
			}
			_responce_message_length = Receive();
			if (trace)
			{
				LogMfc.Debug(ce.zs(1204854288) + stopwatch.ElapsedMilliseconds);
				stopwatch.Stop();
			}
			if (trace)
			{
				LogMfc.TraceBytes(_responce_message, _responce_message_length, ce.zs(1204854321));
			}
			// Replies whose first two bytes differ from the request's transaction identifier are
			// treated as stale and discarded. Up to 64 more receives are tried, stopping early on
			// a zero-length read; if all of them mismatch, the last reply stays in the buffer.
			int num = 64;
			while (_responce_message_length > 0 && num > 0 && (_message[0] != _responce_message[0] || _message[1] != _responce_message[1]))
			{
				num--;
				_responce_message_length = Receive();
				if (trace)
				{
					LogMfc.Debug(ce.zs(1204854745));
					LogMfc.TraceBytes(_responce_message, _responce_message_length, ce.zs(1204854763));
				}
			}
			if (trace)
			{
				stopwatch.Stop();
			}
		}

		/// <summary>
		/// Unlike ReadInternal, the write methods receive only once and skip no stale replies, so a
		/// reply left from an earlier request makes the check return false.
		/// </summary>
		public override bool Write(byte address, ModbusPortConfigItem config, double value, bool trace)
		{
			MonitorExt.Enter(ConnectModbusBase._lockObject);
			try
			{
				if (!IsOpen())
				{
					Connect();
				}
				if (!IsOpen())
				{
					return false;
				}
				if (trace)
				{
					LogMfc.Debug(ce.zs(1204851844) + value);
				}
				BuildWriteMessage(0, address, config, value, trace);
				netStream.Flush();
				WriteInternal();
				if (trace)
				{
					LogMfc.TraceBytes(_message, (int)_message_length, ce.zs(1204851881));
				}
				_responce_message_length = Receive();
				if (trace)
				{
					LogMfc.TraceBytes(_responce_message, _responce_message_length, ce.zs(1204854675));
				}
				// Success requires at least 8 bytes, a matching transaction identifier and a
				// function code without the exception bit set.
				if (_responce_message_length >= 8 && _responce_message[0] == _message[0] && _responce_message[1] == _message[1] && (_responce_message[7] & 0x80) == 0)
				{
					return true;
				}
				return false;
			}
			finally
			{
				Monitor.Exit(ConnectModbusBase._lockObject);
			}
		}

		public override bool WriteRegisterDouble(byte address, ushort registerId, ushort value, bool trace)
		{
			return WriteRegister(address, registerId, value, trace);
		}
		
		/// <summary>
		/// The priority argument is not used; this overload writes the single register directly.
		/// </summary>
		public override bool WriteRegisterDouble(byte address, ushort registerId, ushort value, bool trace, int priority)
		{
			return WriteRegister(address, registerId, value, trace);
		}

		public override bool WriteRegister(byte address, ushort registerId, ushort value, bool trace)
		{
			MonitorExt.Enter(ConnectModbusBase._lockObject);
			try
			{
				if (!IsOpen())
				{
					Connect();
				}
				if (!IsOpen())
				{
					return false;
				}
				BuildWriteMessage(0, address, registerId, value);
				netStream.Flush();
				WriteInternal();
				if (trace)
				{
					LogMfc.TraceBytes(_message, (int)_message_length, ce.zs(1204851881));
				}
				_responce_message_length = Receive();
				if (trace)
				{
					LogMfc.TraceBytes(_responce_message, _responce_message_length, ce.zs(1204854675));
				}
				// Byte 7 follows the 7-byte MBAP header and holds the function code; for example,
				// a slave that rejects function 0x06 answers with 0x86, which fails the check.
				if (_responce_message_length >= 8 && _responce_message[0] == _message[0] && _responce_message[1] == _message[1] && (_responce_message[7] & 0x80) == 0)
				{
					return true;
				}
				return false;
			}
			finally
			{
				Monitor.Exit(ConnectModbusBase._lockObject);
			}
		}

		public override bool WriteMultiRegister(byte address, ushort registerId, ushort[] value, bool trace)
		{
			MonitorExt.Enter(ConnectModbusBase._lockObject);
			try
			{
				if (!IsOpen())
				{
					Connect();
				}
				if (!IsOpen())
				{
					return false;
				}
				// Same send, single receive and reply check as WriteRegister, with the request
				// built from the value array.
				BuildWriteMultiMessage(0, address, registerId, value);
				netStream.Flush();
				WriteInternal();
				if (trace)
				{
					LogMfc.TraceBytes(_message, (int)_message_length, ce.zs(1204851881));
				}
				_responce_message_length = Receive();
				if (trace)
				{
					LogMfc.TraceBytes(_responce_message, _responce_message_length, ce.zs(1204854675));
				}
				if (_responce_message_length >= 8 && _responce_message[0] == _message[0] && _responce_message[1] == _message[1] && (_responce_message[7] & 0x80) == 0)
				{
					return true;
				}
				return false;
			}
			finally
			{
				Monitor.Exit(ConnectModbusBase._lockObject);
			}
		}

		/// <summary>
		/// Releases the stream and the client, so IsOpen returns false and the next public call
		/// reconnects.
		/// </summary>
		public override void Disconnect()
		{
			// The read path disconnects on errors too, so the stream is taken once.
			NetworkStream stream = Interlocked.Exchange(ref netStream, null);
			if (stream != null)
			{
				stream.Close();
				stream.Dispose();
			}
			if (Client != null)
			{
				if (Client.Client != null)
				{
					Client.Close();
				}
				// The 250 ms pause runs whenever a client existed, while the caller may still hold
				// the shared lock, so each disconnect also delays threads waiting on that lock.
				Thread.Sleep(250);
				Client = null;
			}
		}
	}
}
