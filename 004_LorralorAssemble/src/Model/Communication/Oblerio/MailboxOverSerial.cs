/*
 * Wraps one module as a mailbox by keeping its process-data and mailbox byte offsets, its bus
 * position and a connection flag. The constructor takes the port from the module and builds Name
 * from the module's ID and type. Connect and Disconnect only set the flag, which IsConnected
 * reports to the base class. CloseMailbox also calls CloseMBX. The explicit IMailbox members hand
 * their work to the base class's InitMailbox and IsMailboxRunning.
 */
using Oblerio.MBusConnector.MBusTunnelProtocol.Mailbox;
using Lorralor.Assemble.Model.Communication.Oblerio.Event;
using Lorralor.Assemble.s;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Communication.Oblerio.Dali;
using MBX_2_0;


namespace Lorralor.Assemble.Model.Communication.Oblerio
{
    public class MailboxOverSerial : MailboxWithEventBase, IMailbox
    {
       
        #region Fields
        ulong position;
        readonly object syncLock;
        readonly uint mailboxByteOffset;
        readonly uint processDataInputByteOffset;
        readonly uint processDataOutputByteOffset;
        OblerioSrcDaliComPort comPort;
        AnyModulMfc modul;
        bool isConnected;
        #endregion
        #region Consturctors

        internal MailboxOverSerial(
            AnyModulMfc _modul,
            uint _processDataInputByteOffset,
            uint _processDataOutputByteOffset,
            uint _mailboxByteOffset,
            int pollingRate,
            ulong _position)
        {
            modul = _modul;
            // The cast throws InvalidCastException if the module's port is any other type, so
            // construction fails for such modules.
            comPort = (OblerioSrcDaliComPort)_modul.ComPort;
            processDataInputByteOffset = _processDataInputByteOffset;
            processDataOutputByteOffset = _processDataOutputByteOffset;
            mailboxByteOffset = _mailboxByteOffset;
            SetPosition(_position);
            syncLock = new object();
            _pollingRate = pollingRate;
            // Name is the module ID, then text from ce.zs, then the module type.
            Name = _modul.ID.ToString() + ce.zs(1204837367) + _modul.ModulType.ToString();
        }
        #endregion

        #region Properties
        public AnyModulMfc Klemme { get { return modul; } }
        public uint ProcessDataInputByteOffset { get { return processDataInputByteOffset; } }

        public uint ProcessDataOutputByteOffset { get { return processDataOutputByteOffset; } }
        public uint MailboxByteOffset { get { return mailboxByteOffset; } }

        public ulong Position { get { return position; } }
        #endregion

        #region Methods

        void SetPosition(ulong value)
        {
            position = value;
        }
        public void CloseMailbox(bool closeUnderlyingConnection = false)
        {
            // The mailbox is closed through CloseMBX before the flag is cleared.
            CloseMBX();
            isConnected = false;
        }
        protected override bool Connect()
        {
            // A repeated Connect returns true and leaves the state as it is.
            if (IsConnected())
                return true;
            isConnected = true;
            return isConnected;
        }
        protected override void Disconnect()
        {
            isConnected = false;
        }

        void Log(bool async, string message, bool isErrorMessage)
        {
        }
        protected override bool IsConnected()
        {
            return isConnected;
        }
        protected override bool ReadInputBytes(ref byte[] bytes)
        {
            return true;
        }

        public bool ReadOutputBytes(ushort offset, ref ushort[] awData)
        {
            return true;
        }

        bool IMailbox.InitMailbox(MbxConfig clientConfig, MbxConfig hostConfig)
        {
            // An explicit interface member can't be reached through this without a cast, so this
            // call goes to the base class's InitMailbox and does not recurse.
            return this.InitMailbox(clientConfig, hostConfig);
        }
        protected override bool WriteOutputBytes(byte[] bytes)
        {
            return false;
        }
        public bool WriteMultipleWords(ushort offset, ushort[] awData)
        {
            return false;
        }
        /// <summary>
        /// Exposes the base class's IsMailboxRunning through the interface.
        /// </summary>
        bool IMailbox.IsMailboxRunning => IsMailboxRunning;
        #endregion
    }
}
