using System;
using System.Collections.Generic;

namespace MBX_2_0
{
    /// <summary>
    /// Called for every fragment the peer has acknowledged.
    /// </summary>
    public delegate void MessageDataTransferExchangeEventHandler(MbxEnumerations.enmDirection direction, MbxCopyOfData data);

    public static class MbxConstants
    {
        /// <summary>
        /// A window of this size holds only the frame byte, so it must be larger to carry data.
        /// </summary>
        public const uint MIN_WINDOW_SIZE = 1;
    }

    /// <summary>
    /// Prio: number of priority queues (0 is sent first). Mux: messages per queue that can wait at
    /// once, each in its own slot (the slot number travels in two bits, so at most 4). WindowSize:
    /// bytes of one mailbox window, frame byte included.
    /// </summary>
    public class MbxConfig
    {
        public MbxConfig(UInt32 prio, UInt32 mux, UInt32 windowSize)
        {
            Prio = prio;
            Mux = mux;
            WindowSize = windowSize;
        }

        public UInt32 Prio { get; private set; }
        public UInt32 Mux { get; private set; }
        public UInt32 WindowSize { get; private set; }
    }

    /// <summary>
    /// Copy of a fragment that the peer has acknowledged.
    /// </summary>
    public class MbxCopyOfData
    {
        public MbxCopyOfData(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; private set; }
    }

    /// <summary>
    /// One slot of a queue: the message in transfer, cut into fragments of the window's data size.
    /// Seq toggles with every acknowledged fragment, so a repeated frame is recognised by the peer.
    /// </summary>
    public class MbxState
    {
        private readonly int m_iFragmentSize;
        private MbxMessage m_Message;
        private List<byte> m_lBytes;
        private int m_iOffset;
        private byte[] m_abLastFragment;

        internal MbxState(int fragmentSize)
        {
            m_iFragmentSize = fragmentSize;
        }

        public bool Seq { get; private set; }

        internal bool IsFree
        {
            get { return m_Message == null; }
        }

        internal bool IsFinished
        {
            get { return m_Message != null && m_iOffset >= m_lBytes.Count; }
        }

        internal void Load(MbxMessage message, List<byte> bytes)
        {
            m_Message = message;
            m_lBytes = bytes;
            m_iOffset = 0;
        }

        internal MbxMessage Release()
        {
            MbxMessage message = m_Message;
            m_Message = null;
            m_lBytes = null;
            return message;
        }

        /// <summary>
        /// The fragment in transfer, zero-padded to the fragment size.
        /// </summary>
        public byte[] GetQueueBytes()
        {
            byte[] fragment = new byte[m_iFragmentSize];
            if (m_lBytes != null && m_iOffset < m_lBytes.Count)
            {
                m_lBytes.CopyTo(m_iOffset, fragment, 0, Math.Min(m_iFragmentSize, m_lBytes.Count - m_iOffset));
            }
            return fragment;
        }

        /// <summary>
        /// True when blACK acknowledges the fragment in transfer; the next fragment then follows.
        /// </summary>
        public bool SetCRCReceive(bool blACK)
        {
            if (m_Message == null || m_iOffset >= m_lBytes.Count || blACK != Seq)
            {
                return false;
            }
            m_abLastFragment = GetQueueBytes();
            m_iOffset += m_iFragmentSize;
            Seq = !Seq;
            return true;
        }

        public MbxCopyOfData GetCopyOfData()
        {
            return new MbxCopyOfData(m_abLastFragment);
        }
    }

    /// <summary>
    /// Queues of the sender, one per priority, each with Mux slots sent one after the other.
    /// </summary>
    public class MbxMessageQueue
    {
        public class Channel
        {
            private readonly MbxState[] m_aSlots;
            private byte m_bAck;
            private byte m_bNext;

            internal Channel(UInt32 mux, int fragmentSize)
            {
                m_aSlots = new MbxState[Math.Max(1, Math.Min(mux, 4))];
                for (int i = 0; i < m_aSlots.Length; i++)
                {
                    m_aSlots[i] = new MbxState(fragmentSize);
                }
            }

            internal bool HasData
            {
                get { return !m_aSlots[m_bAck].IsFree; }
            }

            internal bool Enqueue(MbxMessage message, List<byte> bytes)
            {
                if (!m_aSlots[m_bNext].IsFree)
                {
                    return false;
                }
                m_aSlots[m_bNext].Load(message, bytes);
                m_bNext = (byte)((m_bNext + 1) % m_aSlots.Length);
                return true;
            }

            /// <summary>
            /// Slot in transfer.
            /// </summary>
            public byte Ack()
            {
                return m_bAck;
            }

            public MbxState this[int slot]
            {
                get { return m_aSlots[slot]; }
            }

            public MbxState GetData(byte seq)
            {
                return m_aSlots[seq % m_aSlots.Length];
            }

            /// <summary>
            /// The message of the slot in transfer once all its fragments are acknowledged, else null.
            /// </summary>
            public MbxMessage GetFinishMessage()
            {
                if (!m_aSlots[m_bAck].IsFinished)
                {
                    return null;
                }
                MbxMessage message = m_aSlots[m_bAck].Release();
                m_bAck = (byte)((m_bAck + 1) % m_aSlots.Length);
                return message;
            }
        }

        private readonly Channel[] m_aChannels;

        public MbxMessageQueue(UInt32 prio, UInt32 mux, UInt32 fragmentSize)
        {
            m_aChannels = new Channel[Math.Max(1, prio)];
            for (int i = 0; i < m_aChannels.Length; i++)
            {
                m_aChannels[i] = new Channel(mux, (int)fragmentSize);
            }
        }

        public Channel this[int id]
        {
            get { return m_aChannels[id]; }
        }

        /// <summary>
        /// The first queue with a message, or -1.
        /// </summary>
        public int Priority()
        {
            for (int i = 0; i < m_aChannels.Length; i++)
            {
                if (m_aChannels[i].HasData)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// False when the message is too long or all slots of its queue are taken.
        /// </summary>
        public bool Enqueue(MbxMessage message)
        {
            List<byte> bytes = message.GetMessageBytes();
            if (bytes == null)
            {
                return false;
            }
            return m_aChannels[Math.Min(message.Priority, (uint)m_aChannels.Length - 1)].Enqueue(message, bytes);
        }
    }

    /// <summary>
    /// Start-up handshake: the sender writes command 0x10 (reset), then 0x11 Prio, 0x12 Mux and
    /// 0x13 WindowSize with the value in the next byte; each step waits until the peer echoes the
    /// command.
    /// </summary>
    public class InitManager
    {
        public const byte SYNC_RESET = 0x10;
        private const byte SYNC_STEPS = 4;

        public class ExchangeInitData
        {
            public byte Step;
            public MbxConfig Config;
        }

        private byte m_bStep;

        public MbxConfig Config { get; private set; }

        public void InitManagerData(MbxConfig mcConfig)
        {
            Config = mcConfig;
            m_bStep = 0;
        }

        public bool InitDone()
        {
            return m_bStep >= SYNC_STEPS;
        }

        /// <summary>
        /// Returns the command to write (0 once done) and its value.
        /// </summary>
        public byte GetNextSyncCMD(byte syncACK, out byte configData)
        {
            if (!InitDone() && syncACK == SYNC_RESET + m_bStep)
            {
                m_bStep++;
            }
            configData = 0;
            switch (m_bStep)
            {
                case 1: configData = (byte)Config.Prio; break;
                case 2: configData = (byte)Config.Mux; break;
                case 3: configData = (byte)Config.WindowSize; break;
            }
            return InitDone() ? (byte)0 : (byte)(SYNC_RESET + m_bStep);
        }

        public ExchangeInitData GetExchangeInitData()
        {
            return new ExchangeInitData { Step = m_bStep, Config = Config };
        }
    }
}
