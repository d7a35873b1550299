/*
 * Runs the TCP client side of the base communication class. ClientConnect or Connect builds a
 * NetworkClientBase, sets its socket timeouts, attaches conn_OnClientEvent and connects to
 * IpAddress:Port. Network events go through conn_OnClientEvent, sometimes under SendLock, into
 * OnConnHandler. OnConnHandler asks for the communication version once connected, passes messages
 * to ProcessData, and reports disconnects and errors to the base. Two shared flags silence the
 * handler after a disconnect and limit error reports; every connect method resets them.
 * ClientDisconnect and Dispose tear the connection down.
 */
namespace Lorralor.Assemble.Model.Communication
{
	using Lorralor.Assemble.Model.Communication.Network.Client;
	using Lorralor.Assemble.Model.Communication.EventArgs;
	using Lorralor.Assemble.Model.Compatibility;

	using System;
	using System.IO;
	using System.Net;
	using System.Linq;
	using System.Net.Sockets;
	using System.Net.NetworkInformation;
	using System.Threading;

	public class CommClientVMTCP : CommClientVMBase, IDisposable
	{
		#region Private Members

		/// <summary>
		/// Once true, OnConnHandler drops every event. Disconnect, a remote disconnect or a missing
		/// schema sets it, and each connect method clears it.
		/// </summary>
		private bool bExitReceiveThread;
		/// <summary>
		/// Once true, Error events are no longer reported. Disconnect and the first reported error
		/// set it, so at most one error reaches the base per connection.
		/// </summary>
		private bool bNoErrorMessageOnExit;
		private NetworkClientBase conn;
		private IPAddress _ip;
		private int _port;
		/// <summary>
		/// These socket timeouts, in milliseconds, are used by ClientConnect only; Connect(int) and
		/// TestConnect apply their timeout argument instead.
		/// </summary>
		private int _receiveTimeout = 20000;
		private int _sendTimeout = 20000;

		#endregion Private Members

		#region Public Members
		public CommClientVMTCP(byte missingByte, byte missingBytePos)
			: base(missingByte, missingBytePos)
		{
			Port = 50000;
		}

		/// <summary>
		/// IPAddress.Parse throws for text that is not a valid IPv4 or IPv6 address, leaving
		/// IpAddress unchanged.
		/// </summary>
		public void SetIPString(string ipadress)
		{
			IpAddress = IPAddress.Parse(ipadress);
		}

		public IPAddress IpAddress
		{
			get { return _ip; }

			set { _ip = value; }
		}

		/// <summary>
		/// the port we want to connect to
		/// </summary>
		public int Port
		{
			get { return _port; }

			set { _port = value; }
		}

		public void SetReceiveTimeout(int timeout)
		{
			_receiveTimeout = timeout;
		}

		public void SetSendTimeout(int timeout)
		{
			_sendTimeout = timeout;
		}

		/// <summary>
		/// The flags are set before the base call, so events raised while the connection closes are
		/// ignored and the shutdown reports no error.
		/// </summary>
		public override void Disconnect()
		{
			bExitReceiveThread = true;
			bNoErrorMessageOnExit = true;
			base.Disconnect();
		}

		/// <summary>
		/// Called when the remote side is disconnected. Should be extended by clients to handle this event.
		/// </summary>
		protected override void OnRemoteSideDisconnected()
		{
			bExitReceiveThread = true;
			base.OnRemoteSideDisconnected();
		}

		protected override void OnSchemaNotAvailable()
		{
			bExitReceiveThread = true;
			base.OnSchemaNotAvailable();
		}

		protected override void OnErrorReceived(ErrorMessageEventArgs e)
		{
			bNoErrorMessageOnExit = true;
			base.OnErrorReceived(e);
		}

		/// <summary>
		/// The handler is attached before conn.Connect, so events raised while connecting can
		/// already reach OnConnHandler.
		/// </summary>
		protected override void ClientConnect()
		{
			bExitReceiveThread = false;
			bNoErrorMessageOnExit = false;

			conn = new NetworkClientBase(new CommunicationSettings());
			conn.Socket.SendTimeout = _sendTimeout;
			conn.Socket.ReceiveTimeout = _receiveTimeout;

			conn.OnClientEvent += new NetworkClientBase.DelegateClientEventMethod(conn_OnClientEvent);

			conn.Connect(new IPEndPoint(IpAddress, Port));

			if (Trace)
			{
				LogMfc.Debug("TCP Connect: " + IpAddress.ToString() + " : " + Port.ToString() );
			}
		}
		/// <summary>
		/// Sends a data Set to the server.
		/// </summary>
		protected override bool ClientSendData(MessageType type, byte[] data, int length)
		{
			bool bRes = false;
			try
			{
				if (Trace)
					LogMfc.Debug("send data:" + type.ToString());

				// The payload is encoded with its message type by EncryptDataToSend before it is
				// sent. An exception from either step is logged and yields false.
				byte[] sendData = EncryptDataToSend(type, data, length);
				conn.Send(sendData);

				bRes = true;
			}
			catch (Exception e)
			{
				LogMfc.Debug("send data:" + type.ToString() + ": send data error : " + e.Message);

				return (false);
			}

			return bRes;
		}

		protected override bool ClientReceive()
		{
			// An ObjectDisposedException gives false with no log entry; any other exception is
			// logged first.
			try
			{
                return conn.Receive();
			}
			catch (ObjectDisposedException)
			{
				return false;
			}
			catch (Exception e)
			{
				LogMfc.Debug("client receive failed with:" + e.Message);
				return false;
			}
		}

		/// <summary>
		/// Handles the received connection message.
		/// </summary>
		private void OnConnHandler(NetworkClientBase.ClientEventTypeEnum cltEvent, object data)
		{
			// This is checked before the switch, so no event, not even a late message, is acted on
			// once the flag is set.
			if (bExitReceiveThread)
				return;

			switch (cltEvent)
			{
				case NetworkClientBase.ClientEventTypeEnum.Accepted:
					if (Trace)
						LogMfc.Debug("connected");
					break;

                case NetworkClientBase.ClientEventTypeEnum.Connected:
					LogMfc.Debug("client start communication ver req..");
					// A completed connect starts the protocol by asking the server for its
					// communication version.
					RequestCommunicationVersion();
					break;

				case NetworkClientBase.ClientEventTypeEnum.MessageReceived:
					ProcessData((byte[])data);
					break;

				case NetworkClientBase.ClientEventTypeEnum.RemoteSideDisconnected:
					LogMfc.Debug("remote side is disconnected");

					// The flag is read again inside the lock on this instance, so the callback is
					// skipped if the flag was set after the check at the top of the method.
					MonitorExt.Enter(this);
					try
					{
						if (!bExitReceiveThread)
						{
							OnRemoteSideDisconnected();
						}
					}
					finally
					{
						Monitor.Exit(this);
					}

					break;

				case NetworkClientBase.ClientEventTypeEnum.Error:
					// A null payload yields a generic message; otherwise the payload's ToString
					// text is reported.
					if (!bNoErrorMessageOnExit)
					{
						LogMfc.Debug("error received: ");
						if (data == null)
						{
							OnErrorReceived(new ErrorMessageEventArgs("Network Error occured."));
						}
						else
						{
							OnErrorReceived(new ErrorMessageEventArgs(data.ToString()));
						}
					}
					break;

				case NetworkClientBase.ClientEventTypeEnum.MessageSent:
				case NetworkClientBase.ClientEventTypeEnum.RawDataReceived:
				case NetworkClientBase.ClientEventTypeEnum.None:
				case NetworkClientBase.ClientEventTypeEnum.Disconnected:
					break;

				default:
					break;
			}
		}

		protected override void ProcessReceivedData(MessageType type, MemoryStream receivedData)
		{
			// A Schema message first disconnects, which sets both flags, and is still passed to
			// the base afterwards.
			if (type == MessageType.Schema)
			{
				Disconnect();
			}
			base.ProcessReceivedData(type, receivedData);
		}

        protected override void ClientDisconnect()
        {
            try
            {
                conn.Disconnect();
            }
            catch (Exception exc)
            {
                LogMfc.Debug("conn.Disconnect exception:" + exc.Message );
            }
            finally
            {
                // Unsubscribing in finally detaches the handler even when conn.Disconnect throws.
                // Removing a new delegate instance works because delegate removal matches by
                // target and method.
                conn.OnClientEvent -= new NetworkClientBase.DelegateClientEventMethod(conn_OnClientEvent);
            }
        }

		private void conn_OnClientEvent(NetworkClientBase.ClientEventTypeEnum cltEvent, object data)
		{
			// With a positive RefreshInterval, MessageSent events are dropped and every other
			// event is handled while SendLock is held. Otherwise all events go straight to
			// OnConnHandler, which ignores MessageSent anyway.
			if (RefreshInterval > 0)
			{
				if (cltEvent != NetworkClientBase.ClientEventTypeEnum.MessageSent)
				{
					MonitorExt.Enter(SendLock);
					try
					{
						OnConnHandler(cltEvent, data);
					}
					finally
					{
						Monitor.Exit(SendLock);
					}
				}
			}
			else
			{
				OnConnHandler(cltEvent, data);
			}
		}

        /// <summary>
        /// Walks this host's network interfaces in enumeration order. It returns the physical
        /// address of the first Ethernet-typed one as hex digits without separators, or an empty
        /// string if there is none.
        /// </summary>
        public string GetRemoteMacAddress()
        {
            var nics = NetworkInterface.GetAllNetworkInterfaces().ToList();
            foreach (var item in nics)
            {
                if (item.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    return item.GetPhysicalAddress().ToString();
                }
            }
            return string.Empty;
        }

		#endregion Public Members

        #region CommunicationObject

        /// <summary>
        /// Setting conn to null after disconnecting makes a second Dispose skip the disconnect.
        /// </summary>
        public override void Dispose()
        {
            if (conn != null)
            {
                conn.Disconnect();
                conn = null;
            }
            base.Dispose();
        }

        /// <summary>
        /// Works like ClientConnect, but also resets the base's _state and _ignoreNotAvailable and
        /// uses one timeout value for both send and receive.
        /// </summary>
        public void Connect(int timeout)
        {
            _state = CommState.None;
            _ignoreNotAvailable = false;

            bExitReceiveThread = false;
            bNoErrorMessageOnExit = false;

            conn = new NetworkClientBase(new CommunicationSettings());
            conn.Socket.SendTimeout = timeout;
            conn.Socket.ReceiveTimeout = timeout;
            conn.OnClientEvent += new NetworkClientBase.DelegateClientEventMethod(conn_OnClientEvent);
            conn.Connect(new IPEndPoint(IpAddress, Port));

            if (Trace)
            {
                LogMfc.Debug("TCP Connect: " + IpAddress.ToString() + " : " + Port.ToString());
            }
        }

        /// <summary>
        /// Probes the endpoint without attaching the event handler, so no protocol traffic starts.
        /// A successful probe is disconnected at once, and conn still refers to the probed client.
        /// </summary>
        public bool TestConnect(int timeout)
        {
            _state = CommState.None;
            _ignoreNotAvailable = false;

            bExitReceiveThread = false;
            bNoErrorMessageOnExit = false;

            conn = new NetworkClientBase(new CommunicationSettings());
            conn.Socket.SendTimeout = timeout;
            conn.Socket.ReceiveTimeout = timeout;

            bool b = conn.TestConnect(new IPEndPoint(IpAddress, Port), timeout);
            if (b)
                conn.Disconnect();

            return b;
        }

        #endregion CommunicationObject
	}
}
