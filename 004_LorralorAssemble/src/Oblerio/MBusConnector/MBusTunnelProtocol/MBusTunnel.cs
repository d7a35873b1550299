using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using MBX_2_0;
using Oblerio.MBusConnector.MBusTunnelProtocol.Enumerations;
using Oblerio.MBusConnector.MBusTunnelProtocol.Mailbox;
using Oblerio.MBusConnector.MBusTunnelProtocol.Messages;

namespace Oblerio.MBusConnector.MBusTunnelProtocol
{
    public class MbtMessageReceivedEventArgs : EventArgs
    {
        public MbtMessageReceivedEventArgs(MbtMessage message)
        {
            Message = message;
        }

        public MbtMessage Message { get; private set; }
    }

    /// <summary>
    /// M-Bus tunnel over a mailbox: every telegram is one mailbox message. The tunnel is
    /// established while the mailbox is ready.
    /// </summary>
    public class MBusTunnel : IMBusTunnel
    {
        private const int MAX_WAITING = 16;
        private readonly List<MbtMessage> _received = new List<MbtMessage>();
        private bool _isReady;

        public MBusTunnel(IMailbox mailbox, ConnectionType connectionType, ushort timeout)
        {
            Mailbox = mailbox;
            ConnectionType = connectionType;
            Timeout = timeout;
            Mailbox.OnMailboxEvent += Mailbox_OnMailboxEvent;
        }

        public IMailbox Mailbox { get; private set; }

        public ConnectionType ConnectionType { get; private set; }

        /// <summary>
        /// Seconds SendMbtMessage waits for an answer when called with timeout 0.
        /// </summary>
        public ushort Timeout { get; private set; }

        public bool IsAutoReconnectEnabled { get; set; }

        public bool IsTunnelEstablished
        {
            get { return Mailbox.IsMailboxRunning && _isReady; }
        }

        public event EventHandler<EventArgs> OnDisconnect;
        public event EventHandler<MbtMessageReceivedEventArgs> OnMbtMessageReceived;

        public void InitMBusTunnel()
        {
            MbxConfig config = new MbxConfig(1, 4, 23);
            Mailbox.InitMailbox(config, config);
        }

        public void CloseMBusTunnnel(bool closeUnderlyingConnection)
        {
            Mailbox.OnMailboxEvent -= Mailbox_OnMailboxEvent;
            Mailbox.CloseMailbox(closeUnderlyingConnection);
            _isReady = false;
        }

        public T SendMbtMessage<T>(MbtMessage mbtMessage, int timeout) where T : MbtMessage
        {
            long elapsedMilliseconds;
            return SendMbtMessage<T>(mbtMessage, timeout, out elapsedMilliseconds);
        }

        public T SendMbtMessage<T>(MbtMessage mbtMessage, int timeout, out long elapsedMilliseconds) where T : MbtMessage
        {
            Stopwatch watch = Stopwatch.StartNew();
            lock (_received)
            {
                _received.RemoveAll(m => m is T);
            }
            SendMbtMessageAsync(mbtMessage);
            try
            {
                return WaitForMbtMessage<T>(timeout);
            }
            finally
            {
                elapsedMilliseconds = watch.ElapsedMilliseconds;
            }
        }

        public void SendMbtMessageAsync(MbtMessage mBusMessage)
        {
            if (!Mailbox.SendData(mBusMessage.ToMbxMessage()))
            {
                throw new InvalidOperationException("M-Bus tunnel not established");
            }
        }

        /// <summary>
        /// Takes the first received telegram of type T; timeout in ms (0: the tunnel's timeout).
        /// </summary>
        public T WaitForMbtMessage<T>(int timeout) where T : MbtMessage
        {
            int end = Environment.TickCount + (timeout > 0 ? timeout : Timeout * 1000);
            lock (_received)
            {
                do
                {
                    T message = (T)_received.Find(m => m is T);
                    if (message != null)
                    {
                        _received.Remove(message);
                        return message;
                    }
                }
                while (Monitor.Wait(_received, Math.Max(0, end - Environment.TickCount)) || end - Environment.TickCount > 0);
            }
            throw new Exceptions.TimeoutException("No " + typeof(T).Name + " within " + timeout + " ms");
        }

        private void Mailbox_OnMailboxEvent(object sender, MailboxEventArgs e)
        {
            MailboxEvent me = e.MailboxEvent;
            if (me.EventType == MbxEnumerations.enmMBXEventID.STATE)
            {
                bool wasReady = _isReady;
                _isReady = me.Info == (int)MbxEnumerations.enmMBXState.MBX_READY;
                if (wasReady && !_isReady && OnDisconnect != null)
                {
                    OnDisconnect(this, EventArgs.Empty);
                }
            }
            else if (me.EventType == MbxEnumerations.enmMBXEventID.MESSAGE && me.Info == 1 && me.Message != null)
            {
                MbtMessage message = MbtMessage.FromMbxMessage(me.Message);
                lock (_received)
                {
                    if (_received.Count >= MAX_WAITING)
                    {
                        _received.RemoveAt(0);
                    }
                    _received.Add(message);
                    Monitor.PulseAll(_received);
                }
                if (OnMbtMessageReceived != null)
                {
                    OnMbtMessageReceived(this, new MbtMessageReceivedEventArgs(message));
                }
            }
        }
    }
}
