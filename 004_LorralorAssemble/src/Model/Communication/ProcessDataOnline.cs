/*
 * Sends typed messages to a remote server over a single TCP socket and keeps statistic data in a
 * local file store when it cannot or should not be sent at once. ProcessType is the entry point:
 * it creates the FileHistory store on first use, runs the version handshake through
 * StartConnectionSolver and ConnectToIP when the retry flag is set, and opens or reuses the socket
 * through InitSocket. It then either writes statistic data to the store or sends the message and
 * decodes the framed reply. A background thread started from ProcessType drains the store record
 * by record, and SocketSyncObj keeps it and callers from interleaving traffic on the socket.
 * CloseSocket sets retry, so the next ProcessType call repeats the handshake on a new connection.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Communication.Network.Client;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication
{
	public class ProcessDataOnline : CommBaseResponse, IProcessDataClient, IDisposable
	{
		/// <summary>
		/// Held around every send and receive on clientSocket by ProcessType, PingOnlineServer and
		/// the ProcessFH loop, so frames from the two threads never interleave.
		/// </summary>
		private TraceLockObject SocketSyncObj = new TraceLockObject(flashmap.Get(1204905573));

		/// <summary>
		/// When true, the next ProcessType call runs the handshake before sending. CloseSocket sets
		/// it and StartConnectionSolver clears it.
		/// </summary>
		private bool retry = true;

		private TraceLockObject CloseSyncObj = new TraceLockObject(flashmap.Get(1204905477));

		/// <summary>
		/// Limits the ClientCantConnect message and the exception log in ConnectToIP to the first
		/// failure in a row; a successful handshake resets it.
		/// </summary>
		private bool firstClose = true;

		/// <summary>
		/// Outcome of the last ConnectSocket attempt; IsAvailable uses it to decide whether
		/// non-statistic messages can be accepted.
		/// </summary>
		private bool retryConnection;

		private bool isConnected;

		/// <summary>
		/// Set by every CloseSocket call and otherwise changed only through the Aborted setter.
		/// </summary>
		private bool isAborted;

		/// <summary>
		/// Passed to FileHistory when the store is created; a negative value stops statistic data
		/// from being written to the store, both in ProcessType and in the failure fallback.
		/// </summary>
		private int keepFreeStatisticMB;

		private FileHistory processStatistic;

		private Thread processFH;

		private IPEndPoint remoteEP;

		private Socket clientSocket;

		private string hostname;

		private ushort port;

		/// <summary>
		/// Timeout handed to SocketMfc.Receive for each individual read, so a multi-chunk reply can
		/// take several of these periods.
		/// </summary>
		private int socketReceiveTimeout = 300000;

		private SchemaMfc glbSchema;

		private string currVersion;

		private SerializeMfc serialize = new SerializeMfc(true);

		/// <summary>
		/// Built on the first ping from the schema's ControlSystemGuid and currVersion, then reused
		/// unchanged by later pings.
		/// </summary>
		private MemoryStream piGreetingMsg = new MemoryStream();

		private bool ledEnabled;

		/// <summary>
		/// Reflects Start and Stop, not whether a socket is actually open.
		/// </summary>
		public bool IsRunning => isConnected;

		public bool Aborted
		{
			get
			{
				return isAborted;
			}
			set
			{
				isAborted = value;
			}
		}

		public int KeepFreeStatisticMB
		{
			get
			{
				return keepFreeStatisticMB;
			}
			set
			{
				keepFreeStatisticMB = value;
			}
		}

		public string Hostname => hostname;

		/// <summary>
		/// Starts with no schema and port 0; real values arrive through SetGlobalSchema or
		/// RefreshHost.
		/// </summary>
		public ProcessDataOnline(string version)
			: this(version, null, flashmap.Get(1204835101), 0)
		{
		}

		public ProcessDataOnline(string version, SchemaMfc schema, string hostname, ushort port)
		{
			currVersion = version;
			glbSchema = schema;
			this.hostname = hostname;
			this.port = port;
			KeepFreeStatisticMB = 50;
		}

		public bool IsAvailable(MessageType type)
		{
			// Statistic data are accepted whenever the client is started because they can be
			// stored; other types also need the last socket connect to have succeeded.
			return isConnected && (retryConnection || type == MessageType.StatisticData);
		}

		private void RefreshHost()
		{
			if (glbSchema != null)
			{
				// The schema's hostname replaces the current one unless it equals the value
				// fetched here, but the port is taken from the schema in every case.
				if (glbSchema.ClientHostname != flashmap.Get(1204905945))
				{
					hostname = glbSchema.ClientHostname;
				}
				port = glbSchema.ClientPort;
			}
		}

		public void Start()
		{
			Start(false);
		}

		public void Start(object ignoreSchemaHostName)
		{
			if (ledEnabled)
			{
				LED.SetState(LEDState.GreenYellow);
			}
			isConnected = true;
			// The argument is cast to bool, so anything other than a boxed bool throws
			// InvalidCastException.
			if (!(bool)ignoreSchemaHostName)
			{
				RefreshHost();
			}
		}

		public void SetGlobalSchema(SchemaMfc schema)
		{
			glbSchema = schema;
			RefreshHost();
			// Dropping the socket sets retry, so the next ProcessType handshakes against the host
			// just taken from the new schema.
			CloseSocket();
			ledEnabled = true;
			if (isConnected)
			{
				LED.SetState(LEDState.GreenYellow);
			}
		}

		public void RefreshHostname()
		{
			RefreshHost();
		}

		public void Stop()
		{
			if (ledEnabled)
			{
				LED.SetState(LEDState.Green);
			}
			isConnected = false;
			CloseSocket();
		}

		/// <summary>
		/// Asks the server which hostname the client should use. A ServerIPData reply may rewrite
		/// the schema's ClientHostname through DeserializeServerIPData. Returns false on a missing
		/// schema, a wrong reply type or an exception.
		/// </summary>
		public bool PingOnlineServer()
		{
			if (glbSchema == null)
			{
				LogMfc.Debug(flashmap.Get(1204846224));
				return false;
			}
			RefreshHost();
			MonitorExt.Enter2(SocketSyncObj, glbSchema);
			try
			{
				// After RefreshHost the two differ only when the schema holds the value
				// RefreshHost skips; the existing socket is then dropped.
				if (hostname != glbSchema.ClientHostname)
				{
					try
					{
						CloseSocket();
					}
					catch (Exception ex)
					{
						LogMfc.DebugExc(flashmap.Get(1204905929), ex);
					}
				}
				Thread.Sleep(1);
				DateTime now = DateTime.Now;
				LogMfc.Debug(now.ToString() + flashmap.Get(1204846166));
				bool serverIPReceived = false;
				if (piGreetingMsg.Length == 0L)
				{
					SerializeMfc serializeMfc = new SerializeMfc(true);
					piGreetingMsg.Write(serializeMfc.SerializeString(glbSchema.ControlSystemGuid));
					piGreetingMsg.Write(serializeMfc.SerializeString(currVersion));
				}
				// ProcessType re-enters SocketSyncObj while this method still holds it.
				ProcessType(MessageType.ServerIPRequest, piGreetingMsg.ToArray(), String.Empty);
				// The && means the reply is parsed only when its type matches.
				serverIPReceived = ResponseType == MessageType.ServerIPData && DeserializeServerIPData();
				// A socket opened just for this ping is not kept while the client is stopped.
				if (!IsRunning)
				{
					CloseSocket();
				}
				if (serverIPReceived)
				{
					now = DateTime.Now;
					LogMfc.Debug(now.ToString() + flashmap.Get(1204846096));
					return true;
				}
				now = DateTime.Now;
				LogMfc.Debug(now.ToString() + flashmap.Get(1204905965));
				return false;
			}
			catch (Exception ex2)
			{
				LogMfc.DebugExc(flashmap.Get(1204905890) + hostname + flashmap.Get(1204905813), ex2);
				return false;
			}
			finally
			{
				Monitor.Exit(SocketSyncObj);
			}
		}

		/// <summary>
		/// Returns null when DNS lookup fails or yields no addresses, so callers need only a null
		/// check.
		/// </summary>
		private IPAddress[] HostNameConvert()
		{
			try
			{
				IPHostEntry hostEntry = Dns.GetHostEntry(hostname);
				if (hostEntry.AddressList.Length < 1)
				{
					LogMfc.Debug(flashmap.Get(1204905793) + hostname);
					return null;
				}
				return hostEntry.AddressList;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Clears the negotiated version, then tries the hostname as a literal IP address.
		/// IPAddress.Parse throws on a name, which lands in the general catch; that catch resolves
		/// the name through DNS and tries each address in order until one completes the handshake.
		/// A literal address that fails is not retried through DNS.
		/// </summary>
		private bool StartConnectionSolver()
		{
			ClrUseVersion();
			if (StringExt.IsNullOrEmpty(hostname))
			{
				LogMfc.Debug(flashmap.Get(1204905738));
				return false;
			}
			// Cleared before each ConnectToIP so that the ProcessType call nested inside it goes
			// straight to sending instead of re-entering this solver.
			retry = false;
			IPAddress iPAddress = null;
			try
			{
				iPAddress = IPAddress.Parse(hostname);
				if (ConnectToIP(iPAddress))
				{
					return true;
				}
				return false;
			}
			catch (ThreadAbortException)
			{
				LogMfc.Debug(flashmap.Get(1204905172));
				return false;
			}
			catch (Exception)
			{
				IPAddress[] addresses = HostNameConvert();
				if (addresses == null || addresses.Length < 1)
				{
					LogMfc.Debug(flashmap.Get(1204905793) + hostname);
					return false;
				}
				retry = false;
				int i = 0;
				for (int count = addresses.Length; i < count; i++)
				{
					retry = false;
					if (ConnectToIP(addresses[i]))
					{
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Stores the endpoint that ConnectSocket will use, then sends a ComVersionRequest through
		/// ProcessType. It succeeds only when the reply is ComVersionResponse, the version is
		/// accepted and UseVersion is above zero.
		/// </summary>
		private bool ConnectToIP(IPAddress address)
		{
			bool result = false;
			try
			{
				if (Trace || glbSchema.Trace)
				{
					LogMfc.Debug(flashmap.Get(1204905113) + address.ToString());
				}
				remoteEP = new IPEndPoint(address, port);
				if (Trace || glbSchema.Trace)
				{
					LogMfc.Debug(flashmap.Get(1204905142) + address.ToString() + flashmap.Get(1204837359) + port.ToString() + flashmap.Get(1204905036));
				}
				// The request body is a serialized count of 2 and carries no other data.
				ProcessType(MessageType.ComVersionRequest, serialize.SerializeCount(2u), String.Empty);
				if (ResponseType == MessageType.ComVersionResponse && DeserializeComVersion())
				{
					if (UseVersion > 0)
					{
						firstClose = true;
						MsgMfc.SendMessage(glbSchema, SystemMessageId.Connected, new string[] { flashmap.Get(1204905065) + hostname }, true);
						result = true;
					}
					else
					{
						MsgMfc.SendMessage(glbSchema, SystemMessageId.NoVersionReceived, true);
					}
				}
				else if (firstClose)
				{
					MsgMfc.SendMessage(glbSchema, SystemMessageId.ClientCantConnect, new string[] { hostname, port.ToString() }, true);
					firstClose = false;
				}
			}
			catch (ThreadAbortException)
			{
				LogMfc.Debug(flashmap.Get(1204904989));
			}
			catch (Exception ex)
			{
				if (firstClose)
				{
					LogMfc.DebugExc(flashmap.Get(1204905000) + hostname + flashmap.Get(1204837359) + port.ToString() + flashmap.Get(1204842081), ex);
				}
			}
			return result;
		}

		/// <summary>
		/// Opens an IPv4 TCP connection with Nagle disabled to remoteEP, which ConnectToIP must
		/// have set. On failure it closes the partial socket, pauses through SafeClose, records the
		/// outcome in retryConnection and returns null.
		/// </summary>
		private Socket ConnectSocket()
		{
			Socket socket = null;
			bool connected = false;
			try
			{
				socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, true);
				socket.Connect(remoteEP);
				connected = true;
			}
			catch (SocketException ex)
			{
				LogMfc.DebugExc(flashmap.Get(1204905415) + hostname + flashmap.Get(1204905442) + ex.ErrorCode.ToString(), ex);
				SafeClose(socket);
				socket = null;
			}
			catch (Exception ex2)
			{
				LogMfc.DebugExc(flashmap.Get(1204905415) + hostname, ex2);
				SafeClose(socket);
				socket = null;
			}
			retryConnection = connected;
			DateTime now;
			if (connected)
			{
				if (Trace || glbSchema.Trace)
				{
					now = DateTime.Now;
					LogMfc.Debug(now.ToString() + flashmap.Get(1204905364) + hostname + flashmap.Get(1204905406));
				}
				return socket;
			}
			if (Trace || glbSchema.Trace)
			{
				now = DateTime.Now;
				LogMfc.Debug(now.ToString() + flashmap.Get(1204905364) + hostname + flashmap.Get(1204905388));
			}
			// Sets retry, so the next ProcessType handshakes again instead of reusing a dead
			// connection.
			CloseSocket();
			return null;
		}

		/// <summary>
		/// Also called with null when the Socket constructor itself threw; the resulting exception
		/// is swallowed. The 500 ms sleep runs either way and spaces out reconnect attempts.
		/// </summary>
		private void SafeClose(Socket s)
		{
			try
			{
				s.Close();
			}
			catch
			{
			}
			Thread.Sleep(500);
		}

		/// <summary>
		/// Runs the handshake if needed, makes sure a socket exists, then handles the message. For
		/// example, with KeepFreeStatisticMB 50 and an open store, StatisticData is written to the
		/// file and answered with ResponseOk, and the background thread sends it later. With
		/// KeepFreeStatisticMB at -1 the same data are sent directly and the server's reply is
		/// decoded. Every failure path ends in ResponseFailedAndSendOverFM, so the caller always
		/// gets a response state.
		/// </summary>
		public virtual void ProcessType(MessageType type, byte[] data, string remoteAddress)
		{
			try
			{
				// The store is created on the first call, even when the message is not statistic
				// data, because the fallback path writes to it.
				if (processStatistic == null)
				{
					if (!Directory.Exists(FlashMfc.StatDirectoryName))
					{
						Directory.CreateDirectory(FlashMfc.StatDirectoryName);
					}
					processStatistic = new FileHistory(FlashMfc.StatDirectoryName, flashmap.Get(1204905302), KeepFreeStatisticMB);
					LogMfc.Debug(flashmap.Get(1204905890) + hostname + flashmap.Get(1204905286) + FlashMfc.StatDirectoryName + flashmap.Get(1204905243) + KeepFreeStatisticMB.ToString());
				}
				processStatistic.Trace = Trace || glbSchema.Trace;
				if (retry)
				{
					if (!StartConnectionSolver())
					{
						if (type == MessageType.StatisticData)
						{
							LogMfc.Debug(flashmap.Get(1204905226));
						}
						ResponseFailedAndSendOverFM(type, data);
						return;
					}
					if (type == MessageType.StatisticData)
					{
						LogMfc.Debug(flashmap.Get(1204904699));
					}
				}
				// Runs after the handshake because ConnectToIP sets remoteEP, which a fresh
				// connection needs.
				InitSocket();
				MonitorExt.Enter2(SocketSyncObj, glbSchema);
				try
				{
					if (IsConnected(clientSocket))
					{
						processStatistic.Trace = Trace || glbSchema.Trace;
						// Statistic data are queued locally even while connected; success here
						// means the write succeeded, not that the server received them.
						if (KeepFreeStatisticMB >= 0 && type == MessageType.StatisticData && processStatistic.IsOpen)
						{
							// Restarts the drain thread whenever it has ended, including after an
							// exception ended it.
							if (processFH == null || !processFH.IsAlive)
							{
								processFH = new Thread(ProcessFH);
								processFH.Name = flashmap.Get(1204904591);
								processFH.Priority = ThreadPriority.BelowNormal;
								processFH.Start();
							}
							if (processStatistic.Write(data))
							{
								ResponseOk();
							}
							else
							{
								ResponseFailed();
							}
						}
						else if (SendMessageToServer(type, data))
						{
							byte[] response = ReceiveServerResponse();
							if (response.Length != 0)
							{
								DecodeResponse(response);
								if (Trace || glbSchema.Trace)
								{
									LogMfc.Debug(String.Concat(flashmap.Get(1204905890) + hostname + flashmap.Get(1204904619), ResponseType.ToString()));
								}
							}
							else
							{
								// An empty reply counts as failure; closing sets retry so the next
								// call reconnects and handshakes.
								CloseSocket();
								ResponseFailedAndSendOverFM(type, data);
							}
						}
						else
						{
							CloseSocket();
							ResponseFailedAndSendOverFM(type, data);
						}
						return;
					}
					CloseSocket();
					ResponseFailedAndSendOverFM(type, data);
				}
				finally
				{
					Monitor.Exit(SocketSyncObj);
				}
			}
			catch (ThreadAbortException)
			{
				LogMfc.Debug(flashmap.Get(1204904533));
			}
			catch (Exception ex)
			{
				LogMfc.DebugExc(flashmap.Get(1204904545) + hostname, ex);
				CloseSocket();
				ResponseFailedAndSendOverFM(type, data);
			}
		}

		/// <summary>
		/// Loops while the store is open. Each pass takes SocketSyncObj, reads one record, sends it
		/// and calls Commit only after a DataReceivedOk reply. It never reconnects by itself and
		/// relies on ProcessType's InitSocket for a live socket. Any exception ends the thread.
		/// </summary>
		private void ProcessFH()
		{
			try
			{
				while (processStatistic.IsOpen)
				{
					MonitorExt.Enter2(SocketSyncObj, glbSchema);
					try
					{
						processStatistic.Trace = Trace || glbSchema.Trace;
						if (IsConnected(clientSocket))
						{
							if (Trace || glbSchema.Trace)
							{
								LogMfc.Debug(String.Concat(flashmap.Get(1204905890) + hostname + flashmap.Get(1204904448)));
							}
							byte[] record = processStatistic.Read();
							if (SendMessageToServer(MessageType.StatisticData, record))
							{
								byte[] response = ReceiveServerResponse();
								if (response.Length != 0)
								{
									DecodeResponse(response);
									if (ResponseType == MessageType.DataReceivedOk)
									{
										processStatistic.Commit();
										if (Trace || glbSchema.Trace)
										{
											LogMfc.Debug(String.Concat(flashmap.Get(1204905890) + hostname + flashmap.Get(1204904923)));
										}
									}
									else
									{
										LogMfc.Debug(String.Concat(flashmap.Get(1204905890) + hostname + flashmap.Get(1204904946), ResponseType.ToString()));
									}
								}
								else
								{
									LogMfc.Debug(String.Concat(flashmap.Get(1204905890) + hostname + flashmap.Get(1204904843)));
								}
							}
							else
							{
								LogMfc.Debug(String.Concat(flashmap.Get(1204905890) + hostname + flashmap.Get(1204904869)));
							}
						}
						else if (Trace || glbSchema.Trace)
						{
							LogMfc.Debug(String.Concat(flashmap.Get(1204905890) + hostname + flashmap.Get(1204904825)));
						}
					}
					finally
					{
						Monitor.Exit(SocketSyncObj);
					}
					// Sleeping outside the lock gives ProcessType callers a chance to use the
					// socket between records.
					Thread.Sleep(100);
				}
			}
			catch (Exception ex)
			{
				LogMfc.DebugExc(flashmap.Get(1204904726) + hostname, ex);
			}
		}

		/// <summary>
		/// Creates the socket when there is none. An existing socket is polled for up to 1000
		/// microseconds for an error state, and a new connection replaces it if one is found. If
		/// polling throws, the socket is closed and cleared, and the caller's IsConnected check
		/// then takes the fallback path.
		/// </summary>
		private void InitSocket()
		{
			MonitorExt.Enter2(CloseSyncObj, glbSchema);
			try
			{
				if (clientSocket == null)
				{
					if (Trace || glbSchema.Trace)
					{
						LogMfc.Debug(DateTime.Now.ToString() + flashmap.Get(1204905364) + hostname + flashmap.Get(1204904739));
					}
					clientSocket = ConnectSocket();
					return;
				}
				try
				{
					if (clientSocket.Poll(1000, SelectMode.SelectError))
					{
						if (Trace || glbSchema.Trace)
						{
							LogMfc.Debug(DateTime.Now.ToString() + flashmap.Get(1204905364) + hostname + flashmap.Get(1204904739));
						}
						clientSocket = ConnectSocket();
					}
					return;
				}
				catch (Exception)
				{
					if (clientSocket != null)
					{
						try
						{
							clientSocket.Close();
						}
						catch
						{
						}
					}
					clientSocket = null;
					return;
				}
			}
			finally
			{
				Monitor.Exit(CloseSyncObj);
			}
		}

		/// <summary>
		/// A stored statistic record is reported to the caller as ResponseOk even though the server
		/// never saw it; every other case ends in ResponseFailed.
		/// </summary>
		private void ResponseFailedAndSendOverFM(MessageType type, byte[] data)
		{
			if (KeepFreeStatisticMB >= 0 && type == MessageType.StatisticData)
			{
				processStatistic.Trace = Trace || glbSchema.Trace;
				if (processStatistic.Write(data))
				{
					LogMfc.Debug(DateTime.Now.ToString() + flashmap.Get(1204904138));
					ResponseOk();
					return;
				}
			}
			if (type == MessageType.StatisticData)
			{
				LogMfc.Debug(DateTime.Now.ToString() + flashmap.Get(1204904091));
			}
			ResponseFailed();
		}

		/// <summary>
		/// Returns false without sending when no socket exists. The payload is passed through
		/// EncryptDataIfPossible and sent with the message type as a one-byte prefix. An exception
		/// is reported, closes the socket and also returns false.
		/// </summary>
		private bool SendMessageToServer(MessageType type, byte[] data)
		{
			bool result = false;
			try
			{
				if (Trace || glbSchema.Trace)
				{
					LogMfc.Debug(String.Concat(flashmap.Get(1204905890) + hostname + flashmap.Get(1204904104), data.Length.ToString(), flashmap.Get(1204904026), type.ToString()));
				}
				if (clientSocket != null)
				{
					byte[] encrypted = EncryptDataIfPossible(data);
					result = ApplicationLayerTransmitionControl.SendPrefix(clientSocket, (byte)type, ref encrypted);
				}
			}
			catch (Exception ex)
			{
				MsgMfc.SendMessage(glbSchema, SystemMessageId.SendDataOfTypeFailed, new string[] { flashmap.Get(1204905065) + hostname + flashmap.Get(1204831710) + type.ToString(), ex.Message }, true);
				LogMfc.DebugExc(flashmap.Get(1204904012) + type.ToString(), ex);
				CloseSocket();
			}
			return result;
		}

		/// <summary>
		/// Keeps appending received chunks until IsIntegratedDataWaiting finds a complete frame,
		/// then extracts that frame. An empty chunk in the middle of a frame raises an exception,
		/// which closes the socket and reports the error. Callers treat the empty array returned
		/// here as failure.
		/// </summary>
		private byte[] ReceiveServerResponse()
		{
			byte[] buffer = ReceiveFromSocket(clientSocket);
			if (buffer.Length != 0)
			{
				try
				{
					while (!ApplicationLayerTransmitionControl.IsIntegratedDataWaiting(buffer))
					{
						if (Trace || glbSchema.Trace)
						{
							LogMfc.Debug(String.Concat(DateTime.Now.ToString(), flashmap.Get(1204905364) + hostname + flashmap.Get(1204904055)));
						}
						byte[] chunk = ReceiveFromSocket(clientSocket);
						if (chunk.Length == 0)
						{
							throw new InvalidOperationException(hostname + flashmap.Get(1204903953));
						}
						buffer = ArrayExt.AddByteArrays(buffer, chunk);
					}
					return ApplicationLayerTransmitionControl.ExtractIntegratedDataFromBuffer(ref buffer);
				}
				catch (Exception ex)
				{
					CloseSocket();
					MsgMfc.SendMessage(glbSchema, SystemMessageId.ReceiveDataFailed, new string[] { flashmap.Get(1204846398) + hostname, ex.Message }, true);
				}
			}
			return new byte[0];
		}

		private byte[] ReceiveFromSocket(Socket clientSocket)
		{
			byte[] data;
			// An empty error text from SocketMfc.Receive means success. After an error the socket
			// is closed and data is returned as Receive left it.
			string error = SocketMfc.Receive(clientSocket, socketReceiveTimeout, out data);
			if (error == String.Empty)
			{
				if (Trace || glbSchema.Trace)
				{
					LogMfc.Debug(String.Concat(flashmap.Get(1204905890) + hostname + flashmap.Get(1204836055) + data.Length.ToString(), flashmap.Get(1204903991)));
				}
			}
			else
			{
				CloseSocket();
				if (Trace || glbSchema.Trace)
				{
					MsgMfc.SendMessage(glbSchema, SystemMessageId.ReceiveDataFailed, new string[] { flashmap.Get(1204905065) + hostname, error }, true);
				}
			}
			return data;
		}

		/// <summary>
		/// Reads one serialized count from the reply body as the protocol version. A version that
		/// SetUseVersion rejects is reported and cleared, so UseVersion stays unset.
		/// </summary>
		private bool DeserializeComVersion()
		{
			ThreadManager.Wait4Single();
			try
			{
				uint version = 0u;
				using (MemoryStream memoryStream = new MemoryStream(ResponseValue))
				{
					version = serialize.DeSerializeCount(memoryStream);
				}
				if (!SetUseVersion(version))
				{
					MsgMfc.SendMessage(glbSchema, SystemMessageId.InvalidVersionReceived, new string[] { version.ToString() + flashmap.Get(1204836055) + hostname });
					ClrUseVersion();
					return false;
				}
				if (Trace || glbSchema.Trace)
				{
					LogMfc.Debug(String.Concat(flashmap.Get(1204905890) + hostname + flashmap.Get(1204904408), UseVersion.ToString(), flashmap.Get(1204904392)));
				}
				return true;
			}
			catch (Exception ex)
			{
				LogMfc.DebugExc(flashmap.Get(1204904446) + hostname, ex);
			}
			return false;
		}

		/// <summary>
		/// Takes the hostname the server sent. If it is non-empty and differs from the schema's, it
		/// updates the schema, queues a ConfigItem on FlashConfigPack and sends a Changed message.
		/// It returns true even when nothing changed.
		/// </summary>
		private bool DeserializeServerIPData()
		{
			ThreadManager.Wait4Single();
			try
			{
				string serverHostname = String.Empty;
				using (MemoryStream memoryStream = new MemoryStream(ResponseValue))
				{
					serverHostname = serialize.DeSerializeString(memoryStream);
				}
				if (!StringExt.IsNullOrEmpty(serverHostname) && glbSchema.ClientHostname != serverHostname)
				{
					glbSchema.ClientHostname = serverHostname;
					glbSchema.FlashConfigPack.Enqueue(new ConfigItem(0, ConfigProperties.ClientHostname, serialize.SerializeString(serverHostname), glbSchema.ControlSystemGuid, ushort.MaxValue));
					MsgMfc.SendMessage(glbSchema, SystemMessageId.Changed, new string[] { ConfigProperties.ClientHostname.ToString(), serverHostname });
				}
				return true;
			}
			catch (Exception ex)
			{
				LogMfc.DebugExc(flashmap.Get(1204904328) + hostname, ex);
			}
			return false;
		}

		/// <summary>
		/// Checks the connection through SocketMfc.IsConnected. Any unread bytes are drained and
		/// discarded, so stale data cannot be taken as the reply to the next request. A socket that
		/// is not connected is closed, but an exception only logs and returns false without
		/// closing.
		/// </summary>
		private bool IsConnected(Socket socket)
		{
			if (socket == null)
			{
				return false;
			}
			bool result = false;
			try
			{
				result = SocketMfc.IsConnected(socket, 0);
				if (socket.Available > 0)
				{
					LogMfc.Debug(DateTime.Now.ToString() + flashmap.Get(1204905364) + hostname + flashmap.Get(1204904359) + socket.Available.ToString() + flashmap.Get(1204904279));
					byte[] buffer = new byte[socket.Available];
					socket.Receive(buffer);
					LogMfc.Debug(DateTime.Now.ToString() + flashmap.Get(1204905364) + hostname + flashmap.Get(1204904309));
				}
				if (!result)
				{
					CloseSocket();
				}
			}
			catch (SocketException ex)
			{
				LogMfc.DebugExc(flashmap.Get(1204904250) + hostname + flashmap.Get(1204907737) + ex.ErrorCode.ToString(), ex);
			}
			catch (Exception ex2)
			{
				LogMfc.DebugExc(flashmap.Get(1204904250) + hostname, ex2);
			}
			return result;
		}

		/// <summary>
		/// Sets retry and isAborted even when no socket is open. The finally block clears the field
		/// even if Close throws.
		/// </summary>
		private void CloseSocket()
		{
			retry = true;
			isAborted = true;
			if (clientSocket != null)
			{
				try
				{
					clientSocket.Close();
				}
				catch (Exception ex)
				{
					LogMfc.DebugExc(flashmap.Get(1204907723) + hostname, ex);
				}
				finally
				{
					clientSocket = null;
				}
			}
		}

		public void Dispose()
		{
			CloseSocket();
			glbSchema = null;
			serialize = null;
		}
	}
}
