using Oblerio.MBusConnector.MBusTunnelProtocol;
using Oblerio.MBusConnector.MBusTunnelProtocol.Enumerations;
using Oblerio.MBusConnector.MBusTunnelProtocol.Mailbox;
using Oblerio.MBusConnector.MBusTunnelProtocol.Messages;
using MBX_2_0;

namespace Lorralor.Assemble.Model.Communication.Oblerio
{
    /// <summary>
    /// Parameter of an M-Bus collector module: its tunnel and the M-Bus baud rate, which is sent
    /// (C2MInit) each time the mailbox becomes ready.
    /// </summary>
    public class AdditionalMModulSettings
    {
        private readonly MBusTunnel _mbusTunnel;
        private readonly int _baudRate;
        private byte _transactionId;

        public AdditionalMModulSettings(MBusTunnel mbust, int baudRate)
        {
            _mbusTunnel = mbust;
            _baudRate = baudRate;
        }

        public MBusTunnel GetMBusTunnel()
        {
            return _mbusTunnel;
        }

        public void Start()
        {
            _mbusTunnel.IsAutoReconnectEnabled = true;
            _mbusTunnel.Mailbox.OnMailboxEvent -= Mailbox_OnMailboxEvent;
            _mbusTunnel.Mailbox.OnMailboxEvent += Mailbox_OnMailboxEvent;
            _mbusTunnel.InitMBusTunnel();
        }

        /// <summary>
        /// Sends an M-Bus frame: transaction id, fragment 0, frame bytes.
        /// </summary>
        public void Send(byte[] frame)
        {
            byte[] payload = new byte[frame.Length + 2];
            payload[0] = ++_transactionId;
            frame.CopyTo(payload, 2);
            _mbusTunnel.SendMbtMessageAsync(new MbtMessage(MbtTelegramId.C2MMbusMsg, payload));
        }

        private void Mailbox_OnMailboxEvent(object sender, MailboxEventArgs e)
        {
            if (e.MailboxEvent.EventType == MbxEnumerations.enmMBXEventID.STATE && e.MailboxEvent.Info == (int)MbxEnumerations.enmMBXState.MBX_READY)
            {
                _mbusTunnel.SendMbtMessageAsync(new MbtMessage(MbtTelegramId.C2MInit, new byte[] { (byte)GetBoudRate() }));
            }
        }

        private MbtMBusBoudRate GetBoudRate()
        {
            switch (_baudRate)
            {
                case 300: return MbtMBusBoudRate.Bd300;
                case 2400: return MbtMBusBoudRate.Bd2400;
                case 9600: return MbtMBusBoudRate.Bd9600;
                default: return MbtMBusBoudRate.Default;
            }
        }
    }
}
