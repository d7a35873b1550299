using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using MBX_2_0;

namespace Oblerio.MBusConnector.MBusTunnelProtocol.Mailbox
{
    /// <summary>
    /// Mailbox over a process image. Both directions have the same layout: byte 0 acknowledges the
    /// peer's last data frame (during the start-up handshake it carries the sync command and byte 1
    /// its value), byte 1 is the frame byte of the own window (0x08 | Seq &lt;&lt; 2 | slot, 0x01
    /// when idle), then WindowSize - 1 data bytes. A message (MbxMessage header and payload) starts
    /// in a new fragment; the rest of its last fragment is padding. The image is polled every
    /// _pollingRate ms.
    /// </summary>
    public abstract class MailboxWithEventBase
    {
        private const int MAX_FAILURES = 10;
        private const int SYNC_TIMEOUT = 5000;

        protected int _pollingRate = 100;
        private Sender m_Sender;
        private MbxConfig m_RxConfig;
        private Thread m_Thread;
        private volatile bool m_blRun;
        private MbxEnumerations.enmMBXState m_State;
        private int m_iSyncStart;
        private byte m_bLastRxFrame;
        private readonly List<byte> m_lRxBytes = new List<byte>();
        private byte[] m_abLastWritten;

        public string Name { get; set; }

        public bool IsMailboxRunning { get; private set; }

        public event EventHandler<MailboxEventArgs> OnMailboxEvent;

        protected abstract bool Connect();
        protected abstract void Disconnect();
        protected abstract bool IsConnected();
        protected abstract bool ReadInputBytes(ref byte[] bytes);
        protected abstract bool WriteOutputBytes(byte[] bytes);

        /// <summary>
        /// Connects, starts the handshake and the polling; READY follows as a STATE event.
        /// </summary>
        public bool InitMailbox(MbxConfig clientConfig, MbxConfig hostConfig)
        {
            CloseMBX();
            if (clientConfig == null || hostConfig == null || !Connect())
            {
                return false;
            }
            m_RxConfig = clientConfig;
            m_Sender = new Sender(hostConfig);
            m_Sender.eveMsgSendReceive += FragmentSent;
            IsMailboxRunning = true;
            StartSync();
            m_blRun = true;
            m_Thread = new Thread(Poll) { IsBackground = true, Name = "MBX " + Name };
            m_Thread.Start();
            return true;
        }

        /// <summary>
        /// Queues a message; false before the handshake is done or when the queue is full.
        /// </summary>
        public bool SendData(MbxMessage dataToSend)
        {
            Sender sender = m_Sender;
            return IsMailboxRunning && sender != null && sender.SyncDone && sender.StartNextSend(dataToSend);
        }

        public void CloseMBX()
        {
            Thread thread = m_Thread;
            m_blRun = false;
            m_Thread = null;
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join(_pollingRate * 2 + 1000);
            }
            if (IsMailboxRunning)
            {
                IsMailboxRunning = false;
                Disconnect();
                RaiseState(MbxEnumerations.enmMBXState.MBX_CLOSED);
            }
        }

        private void StartSync()
        {
            m_Sender.PrepareForNewInitialization();
            m_iSyncStart = Environment.TickCount;
            m_abLastWritten = null;
            RaiseState(MbxEnumerations.enmMBXState.MBX_WAIT_RESET);
        }

        private void Poll()
        {
            int failures = 0;
            while (m_blRun)
            {
                Thread.Sleep(_pollingRate);
                bool done = false;
                try
                {
                    byte[] input = new byte[1 + m_RxConfig.WindowSize];
                    done = m_blRun && IsConnected() && ReadInputBytes(ref input) && Exchange(input);
                }
                catch (Exception)
                {
                }
                if (done || !m_blRun)
                {
                    failures = 0;
                }
                else if (++failures == MAX_FAILURES)
                {
                    RaiseEvent(MbxEnumerations.enmMBXEventID.ERROR, 0, null);
                    StartSync();
                }
            }
        }

        private bool Exchange(byte[] input)
        {
            if (!m_Sender.SyncDone)
            {
                byte data;
                byte cmd = m_Sender.GetNextSyncCMD(input[0], out data);
                if (!m_Sender.SyncDone)
                {
                    if (cmd != InitManager.SYNC_RESET && m_State == MbxEnumerations.enmMBXState.MBX_WAIT_RESET)
                    {
                        RaiseState(MbxEnumerations.enmMBXState.MBX_SYNCHRONIZE);
                    }
                    else if (Environment.TickCount - m_iSyncStart > SYNC_TIMEOUT)
                    {
                        RaiseState(MbxEnumerations.enmMBXState.MBX_ERR_SYNCHRONIZE_TIMEOUT);
                        StartSync();
                        cmd = m_Sender.GetNextSyncCMD(0, out data);
                    }
                    byte[] sync = new byte[1 + m_Sender.Config.WindowSize];
                    sync[0] = cmd;
                    sync[1] = data;
                    return Write(sync);
                }
                m_Sender.AfterInit();
                m_bLastRxFrame = 0;
                m_lRxBytes.Clear();
                RaiseState(MbxEnumerations.enmMBXState.MBX_READY);
            }
            else
            {
                MbxMessage sent;
                if ((input[0] & 0x08) != 0 && m_Sender.NextFrameReceive(input[0], out sent))
                {
                    RaiseEvent(MbxEnumerations.enmMBXEventID.MESSAGE, 0, sent);
                }
                if ((input[1] & 0x08) != 0 && input[1] != m_bLastRxFrame)
                {
                    m_bLastRxFrame = input[1];
                    for (int i = 2; i < input.Length; i++)
                    {
                        m_lRxBytes.Add(input[i]);
                    }
                    MbxMessage received = TakeMessage();
                    if (received != null)
                    {
                        RaiseEvent(MbxEnumerations.enmMBXEventID.MESSAGE, 1, received);
                    }
                }
            }
            byte[] packet;
            m_Sender.GetFirstSendPaket(out packet);
            byte[] output = new byte[1 + packet.Length];
            output[0] = m_bLastRxFrame;
            packet.CopyTo(output, 1);
            return Write(output);
        }

        /// <summary>
        /// Parses the header of the collected bytes (see MbxMessage.GetMessageBytes); null until
        /// the payload is complete.
        /// </summary>
        private MbxMessage TakeMessage()
        {
            int header = 1;
            int length = m_lRxBytes[0];
            uint protocolId = 0;
            if ((m_lRxBytes[0] & 0xC0) == 0x80)
            {
                if (m_lRxBytes.Count < 3)
                {
                    return null;
                }
                header = 3;
                length = ((m_lRxBytes[0] & 0x3F) << 8) | m_lRxBytes[1];
                protocolId = m_lRxBytes[2];
            }
            if (m_lRxBytes.Count < header + length)
            {
                return null;
            }
            MbxMessage message = new MbxMessage(protocolId);
            message.Enqueue(m_lRxBytes.GetRange(header, length).ToArray());
            m_lRxBytes.Clear();
            return message;
        }

        private bool Write(byte[] output)
        {
            if (m_abLastWritten != null && ((IStructuralEquatable)output).Equals(m_abLastWritten, StructuralComparisons.StructuralEqualityComparer))
            {
                return true;
            }
            m_abLastWritten = null;
            if (!WriteOutputBytes(output))
            {
                return false;
            }
            m_abLastWritten = output;
            return true;
        }

        private void FragmentSent(MbxEnumerations.enmDirection direction, MbxCopyOfData data)
        {
            RaiseEvent(MbxEnumerations.enmMBXEventID.FRAGMENT, (int)direction, null);
        }

        private void RaiseState(MbxEnumerations.enmMBXState state)
        {
            m_State = state;
            RaiseEvent(MbxEnumerations.enmMBXEventID.STATE, (int)state, null);
        }

        private void RaiseEvent(MbxEnumerations.enmMBXEventID eventType, int info, MbxMessage message)
        {
            EventHandler<MailboxEventArgs> handler = OnMailboxEvent;
            if (handler != null)
            {
                handler(this, new MailboxEventArgs(new MailboxEvent(eventType, info, message)));
            }
        }
    }
}
