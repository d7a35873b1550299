using MBX_2_0;
using Microsoft.SPOT.Cryptography;
using MonoServer.LicenseKey;
using System;
using System.Collections;
using System.Collections.Generic;

namespace MBX_2_0
{
    /// <summary>
    /// Payload bytes queued in send order. Protocol id 0 selects the simple framing, with a
    /// one-byte header and at most 128 payload bytes. Any other id selects the extended framing,
    /// with a three-byte header and at most 16383 payload bytes.
    /// </summary>
    public class MbxMessage : Queue<byte> 
    {
        /// <summary>
        /// This is the frame byte at index 0 of every packet built in GetFirstSendPaket; AfterInit
        /// subtracts it from the window size.
        /// </summary>
        public static uint FRAGMENT_HEADER_BYTES = 1;

        public static int MAX_LEN_EXTENDED_MESSAGE = 16383;
        public static int MAX_LEN_SIMPLE_MESSAGE = 128;

        public MbxMessage()
        {
            m_lSendQueue = new List<MbxCopyOfData>();
            m_uiProtokollID = 1;
            m_uiPriority = 0;
        }

        /// <summary>
        /// Copies protocol id, priority and payload bytes; the copy gets its own empty send queue.
        /// </summary>
        public MbxMessage(MbxMessage Message)
        {
           m_lSendQueue = new List<MbxCopyOfData>();   
           m_uiProtokollID = 1; 
           m_uiPriority = 0;
           
           m_uiProtokollID  = Message.ProtokollID;
           m_uiPriority     = Message.Priority;
           foreach (byte data in Message)
           {
             Enqueue(data);
           }
        }

        public MbxMessage(UInt32 uiProtokollID, UInt32 uiPriority = 0)
        {
           m_lSendQueue = new List<MbxCopyOfData>(); 
           m_uiProtokollID = 1; 
           m_uiPriority = 0;

           m_uiProtokollID  = uiProtokollID;
           m_uiPriority     = uiPriority;
        }

        /// <summary>
        /// Bytes are taken in order only until Count reaches the limit for the protocol id; the
        /// rest are dropped without notice. For example, a simple message holding 120 bytes takes 8
        /// of 20 offered bytes.
        /// </summary>
        public void Enqueue(byte[] items)
        {
          List<byte> ls = new List<byte>(items);

          int Max_Length = 0;
          if(m_uiProtokollID == 0)
          {
            Max_Length = MAX_LEN_SIMPLE_MESSAGE;
          }
          else
          {
            Max_Length = MAX_LEN_EXTENDED_MESSAGE ;
          }
         
          while(Max_Length > Count && ls.Count > 0)
          {
             Enqueue(ls[0]);
             ls.RemoveAt(0);
          }
        }

        /// <summary>
        /// Returns header followed by payload, or null when the payload exceeds the limit for its
        /// protocol id. An empty payload yields the header alone.
        /// </summary>
        public List<byte> GetMessageBytes()
        {
          List<byte> list = new List<byte>();
          if (ProtokollID == 0)
          {
            if (Count > MAX_LEN_SIMPLE_MESSAGE)
            {
              return null;
            }

            list.Add((byte)Count);
          }
          else
          {
            if (Count > MAX_LEN_EXTENDED_MESSAGE)
            {
              return null;
            }

            // msb of length are one and second bit is zero
            list.Add((byte)(((Count >> 8) | 0x80) & 0xBF));
            // The first byte holds bits 8 to 13 of Count under the top-bits marker 10, and this
            // byte holds bits 0 to 7. For 300 payload bytes the header starts 0x81, 0x2C, then the
            // protocol id.
            list.Add((byte)Count);
            list.Add((byte)ProtokollID);
          }

          if (Count != 0)
            list.InsertRange(list.Count, this);

          return list;
        }

        private List<MbxCopyOfData> m_lSendQueue;
        protected UInt32 m_uiPriority;
        protected UInt32 m_uiProtokollID; 

        internal List<MbxCopyOfData> getSendQueue() { return m_lSendQueue; }

        /// <summary>
        /// Agrees with the size of the list from GetMessageBytes; for example, 10 payload bytes
        /// with the extended header give 13.
        /// </summary>
        public UInt32 MessageLength
        {
          get
          {
            UInt32 cHeader = 0;
            if (m_uiProtokollID == 0)
            {
              // Simple Header has one Byte
              cHeader = 1;
            }
            else
            {
              // Extended Header has 3 Byte
              cHeader = 3;
            }
            return cHeader + (UInt32)Count;
          }
        }

        public UInt32 Priority
        {
          get
          {
            return m_uiPriority;
          }
        }

        public UInt32 ProtokollID
        {
          get
          {
            return m_uiProtokollID;
          }
        }
    };

    /// <summary>
    /// Runs the start-up handshake through InitManager and holds the outgoing message queue; every
    /// queue access below takes the lock on mqQueue.
    /// </summary>
    public class Sender
    {
        private bool blStartServer = true;
        private int cID = 0;
        private MBX_2_0.MbxConfig mcConfig;
        MbxMessageQueue mqQueue;

        private InitManager m_imManager = new InitManager();

        internal Sender(MBX_2_0.MbxConfig mcConfig)
        {
            // Minimal queue used until AfterInit rebuilds it from m_imManager.Config.
            mqQueue = new MbxMessageQueue(1, 1, 1);

            this.mcConfig = mcConfig;
        }

        public void AfterInit()
        {
            lock (mqQueue)
            {
                // One byte of the window is taken by the frame byte, so a window of 64 leaves 63
                // for queued data.
                mqQueue = new MbxMessageQueue(m_imManager.Config.Prio, m_imManager.Config.Mux, (m_imManager.Config.WindowSize - MBX_2_0.MbxMessage.FRAGMENT_HEADER_BYTES));
            }
        }

        public byte GetNextSyncCMD(byte SyncACK, out byte ConfigData)
        {
            return m_imManager.GetNextSyncCMD(SyncACK, out ConfigData);
        }

        /// <summary>
        /// Returns the chosen queue id, or a negative value when nothing is queued. SendMessage is
        /// always WindowSize long, and in the negative case it holds only 0x01 in its first byte.
        /// </summary>
        internal int GetFirstSendPaket(out byte[] SendMessage)
        {
            SendMessage = new byte[(int)m_imManager.Config.WindowSize];
            SendMessage[0] = 0x01;
            int queueId = -1;
            lock(mqQueue)
            {
                queueId = mqQueue.Priority();
                if (queueId < 0)
                {
                    // no message 
                    return queueId;
                }
                byte SeqAck = mqQueue[queueId].Ack();
                MbxState Message = (MbxState)mqQueue[queueId][SeqAck];
                Message.GetQueueBytes().CopyTo(SendMessage, 1);
                // Bit 3 marks a data frame (the bit NextFrameReceive tests), bit 2 carries Seq and
                // bits 0 to 1 carry SeqAck, which must fit in two bits. Seq true with SeqAck 2
                // gives 8 + 4 + 2 = 14.
                SendMessage[0] = (byte)(8 + (Convert.ToInt32(Message.Seq) << 2) + SeqAck);
            }
            return queueId;
        }

        /// <summary>
        /// Accepts 0x04 only while blStartServer is set and 0x06 only while it is clear; on
        /// acceptance ID becomes the queue used for received frames.
        /// </summary>
        internal bool SetFirstAckReceive(byte AckID, int ID)
        {
            bool Done = false;

            if (AckID == 0x04 && blStartServer == true ||
                AckID == 0x06 && blStartServer == false)
            {
                Done = true;
                cID = ID;
            }

            // 0x04 or 0x05 clears the flag and 0x06 or 0x07 sets it, so after an accepted 0x04 the
            // next accepted id is 0x06. Other ids leave the flag unchanged.
            if (AckID == 0x04 || AckID == 0x05)
            {
                blStartServer = false;
                return Done;
            }

            if (AckID == 0x06 || AckID == 0x07)
            {
                blStartServer = true;
            }

            return Done;
        }

        internal InitManager.ExchangeInitData GetExchangeInitData()
        {
            return m_imManager.GetExchangeInitData();
        }

        public void PrepareForNewInitialization()
        {
            m_imManager.InitManagerData(mcConfig);
            mqQueue = new MbxMessageQueue(1, 1, 1);
        }

        /// <summary>
        /// Returns false without queuing while the configured window is at or below the minimum.
        /// </summary>
        internal bool StartNextSend(MBX_2_0.MbxMessage Message)
        {
            if (m_imManager.Config.WindowSize <= MBX_2_0.MbxConstants.MIN_WINDOW_SIZE)
            {
                return false;
            }
            lock (mqQueue)
            {
                return mqQueue.Enqueue(Message);
            }
        }

        public bool SyncDone
        {
            get
            {
                return m_imManager.InitDone();
            }
        }

        public MBX_2_0.MbxConfig Config
        {
            get
            {
                return m_imManager.Config;
            }
        }

        internal bool NextFrameReceive(byte FrameByte, out MBX_2_0.MbxMessage ReceivedMessage)
        {
            ReceivedMessage = null;
            bool Done = false;
            // BitArray puts the least significant bit at index 0, so Frame[3] is FrameByte & 0x08
            // and Frame[2] is FrameByte & 0x04.
            BitArray Frame = new BitArray(new byte[] { FrameByte });

            if (Frame[0x0003] == true)
            {
                // Datenmassenge
                byte uiSeq = (byte)(FrameByte & 0x03);
                bool blACK = Frame[0x0002];

                MbxState msState = null;
                lock (mqQueue)
                {
                    msState = mqQueue[cID].GetData(uiSeq);
                    if (msState.SetCRCReceive(blACK) == true)
                    {

                        // Raised inside the lock, before the completed message is taken from the
                        // queue.
                        if (eveMsgSendReceive != null)
                        {
                            MbxCopyOfData cod = msState.GetCopyOfData();
                            eveMsgSendReceive(MbxEnumerations.enmDirection.SENT, cod);
                        }

                        // Voller Datensatz
                        ReceivedMessage = mqQueue[cID].GetFinishMessage(); // Das letzte Paket

                        if(ReceivedMessage != null)
                        {
                          Done = true;
                        }
                    }
                }
            }
            return Done;
        }
   
        #region Events
        internal MessageDataTransferExchangeEventHandler eveMsgSendReceive;
        #endregion

    }
};

namespace Microsoft.SPOT.Cryptography
{
  /// <summary>Provides a wrapper around the TinyEncryption Algorithm (TEA).</summary>
  public sealed class Key_TinyEncryptionAlgorithm
  {
    /// <summary>Gets the standard size of keys used in encryption, which is the number of bytes.</summary>
    public const int c_SizeOfKey = 128 / 8;

    /// <summary>Stores the key used in both encryption and decryption.</summary>
    private readonly uint[] m_key;

    /// <summary>Initializes a new instance of the <see cref="Key_TinyEncryptionAlgorithm"/> class.</summary>
    /// <param name="key">The key used for decryption and encryption.</param>
    public Key_TinyEncryptionAlgorithm(byte[] key)
    {
      if (key == null)
        throw new ArgumentNullException("key");

      // The byte key is converted once into four 32-bit words.
      this.m_key = GenerateEfficientKey(key);
    }

    /// <summary>Generates the an efficient key based on the user specified key.</summary>
    /// <param name="userKey">The user supplied key.</param>
    /// <returns>The key that is most efficient for TEA.</returns>
    private static uint[] GenerateEfficientKey(byte[] userKey)
    {
      var key = userKey;

      // Shorter keys are padded with zero bytes to 16, and only the first 16 bytes of a longer key
      // are read.
      if (userKey.Length < c_SizeOfKey)
      {
        key = new byte[c_SizeOfKey];

        /* The user-supplied key might be too short; copy it into a longer buffer */
        Array.Copy(userKey, key, Math.Min(c_SizeOfKey, userKey.Length));
      }

      var ke = new uint[4];
      for (int i = 0; i < 4; i++)
      {
        /* Little end - left to right */
        ke[i] = BitConverter.ToUInt32(key, i * 4);
      }

      return ke;
    }

    /// <summary>Encrypts the specified data.</summary>
    /// <param name="data">The data to be encrypted.</param>
    /// <param name="offset">The offset to be used.</param>
    /// <param name="count">The number of bytes to be used.</param>
    /// <param name="IV">The initialization vector.</param>
    /// <returns>Encrypted data.</returns>
    public byte[] Encrypt(byte[] data, int offset, int count, byte[] IV)
    {
      return this.InternalWrapper(true, data, offset, count, IV);
    }

    /// <summary>Decrypts the specified data.</summary>
    /// <param name="data">The data to be decrypted.</param>
    /// <param name="offset">The offset to be used.</param>
    /// <param name="count">The number of bytes to be used.</param>
    /// <param name="IV">The initialization vector.</param>
    /// <returns>Decrypted data.</returns>
    public byte[] Decrypt(byte[] data, int offset, int count, byte[] IV)
    {
      return this.InternalWrapper(false, data, offset, count, IV);
    }

    /// <summary>
    /// CBC chaining over 8-byte blocks. count must be at least 8, and the result is exactly count
    /// bytes long. A trailing partial block borrows bytes from the block before it instead of being
    /// padded.
    /// </summary>
    private byte[] InternalWrapper(bool fEncrypt, byte[] data, int offset, int count, byte[] IV)
    {
      if (data == null)
        throw new ArgumentNullException("data");

      int dataSize = data.Length;

      /* There should be at least 8 bytes to encipher */
      if (count < 8)
        throw new ArgumentOutOfRangeException("count", "must be greater than 8");

      /* Data is too short */
      if (offset < 0 || (offset + count) > dataSize)
        throw new ArgumentOutOfRangeException("offset");

      /* Important : the initialisation vector must be at least a bloc long */
      /* If we don't have a valid initialisation vector : we create one */
      /* The initialisation vector is not intended to be kept confidential, rather to ensure that any illegal eavesdropper who 
         succeeds in intercepting a transmission cannot then decrypt that communication, even if he knows the secret key, 
         without also obtaining the initialisation vector. */
      byte[] iv;
      // A null or short IV is padded with zero bytes to 8; only the first 8 bytes of a longer IV
      // are read.
      if (IV == null || IV.Length < 8)
      {
        iv = new byte[8];

        /* The user-supplied IV might be too short; copy it into a longer buffer */
        if (IV != null)
          Array.Copy(IV, iv, Math.Min(8, IV.Length));
      }
      else
      {
        iv = IV;
      }

      ulong previousData = BitConverter.ToUInt64(iv, 0);

      /* Split data in blocs of 64 bits */
      byte[] result = new byte[count];
      // With count 20, blocCount is 2, resultSize 3 and the remainder 4, so blocCount drops to 1.
      // The loop handles bytes 0 to 7, and the remainder path handles bytes 8 to 15 together with
      // 16 to 19.
      int blocCount = (int)Math.Floor(count / 8.0); // number of full bloc (64 bits) that fit in count
      int resultSize = (int)Math.Ceiling(count / 8.0); // need a little bigger result bits to accept not full bloc

      /* bits remainder <=> if we have a smaller than 64 bits bloc at the end */
      int remainderCount = count % 8;
      if (remainderCount > 0)
        blocCount--;

      /* ProcessData 64 bits by 64 bits */
      int i;
      for (i = 0; i < blocCount; i++)
      {
        if (fEncrypt)
        {
          ulong longData = BitConverter.ToUInt64(data, offset + i * 8);

          // Each plaintext block is XORed with the previous ciphertext block, or with the IV for
          // the first block.
          longData = longData ^ previousData;

          ulong resultLong = InternalEncrypt(longData);
          Array.Copy(BitConverter.GetBytes(resultLong), 0, result, i * 8, 8);
          previousData = resultLong;
        }
        else
        {
          ulong longData = BitConverter.ToUInt64(data, offset + i * 8);
          Array.Copy(BitConverter.GetBytes(InternalDecrypt(longData) ^ previousData), 0, result, i * 8, 8);
          // Decryption chains on the incoming ciphertext, which is the same value encryption
          // chained on.
          previousData = longData;
        }
      }

      /* Process remainder */
      if (remainderCount > 0)
      {
        if (fEncrypt)
        {
          /* Encrypt bits remainder */
          /* fill data to create it as an 8 bytes bloc */
          ulong longData = BitConverter.ToUInt64(data, offset + i * 8);

          longData = longData ^ previousData;

          ulong encryptedData = InternalEncrypt(longData);

          i++;
          var blocData = new byte[8];

          /* fill data to create it as an 8 bytes bloc */
          Array.Copy(data, offset + i * 8, blocData, 0, remainderCount);

          ulong remainderLongData = BitConverter.ToUInt64(blocData, 0);
          remainderLongData = remainderLongData ^ encryptedData;

          /* fill remainder to create it as an 8 bytes bloc */
          ulong maskFor64BitsRemainder = UInt64.MaxValue << (remainderCount * 8);
          // The upper bytes are filled from encryptedData so the block is full. With count 20,
          // result 8 to 15 receive the encryption of this block and result 16 to 19 receive the
          // first 4 bytes of encryptedData.
          remainderLongData = remainderLongData | (encryptedData & maskFor64BitsRemainder);

          byte[] encryptedDataBits;
          encryptedDataBits = BitConverter.GetBytes(InternalEncrypt(remainderLongData));
          for (int j = 0; j < 8; j++)
          {
            result[(resultSize - 2) * 8 + j] = encryptedDataBits[j];
          }

          encryptedDataBits = BitConverter.GetBytes(encryptedData);
          for (int k = 0; k < remainderCount; k++)
          {
            result[(resultSize - 1) * 8 + k] = encryptedDataBits[k];
          }
        }
        else
        {
          /* Decrypt remainder */
          /* fill data to create it as an 8 bytes bloc */
          ulong longData = BitConverter.ToUInt64(data, offset + i * 8);
          // The block at this position is the encryption of the filled partial block, so
          // decrypting it restores that block.
          ulong decryptedData = InternalDecrypt(longData);

          i++;
          var remainderData = new byte[8];
          for (int j = 0; j < remainderCount; j++)
          {
            remainderData[j] = data[offset + i * 8 + j];
          }

          ulong remainderLongData = BitConverter.ToUInt64(remainderData, 0);

          /* fill remainder to create it as an 8 bytes bloc */
          ulong maskFor64BitsRemainder = UInt64.MaxValue << (remainderCount * 8);
          // Rebuilds the full previous ciphertext block from the short tail plus the upper bytes
          // held in the decrypted block.
          remainderLongData = remainderLongData | (decryptedData & maskFor64BitsRemainder);

          ulong resultBloc = InternalDecrypt(remainderLongData) ^ previousData;
          // Only the low remainderCount bytes of this value are used; they are the last plaintext
          // bytes.
          decryptedData = decryptedData ^ remainderLongData;

          byte[] resultBytes;
          resultBytes = BitConverter.GetBytes(resultBloc);
          Array.Copy(resultBytes, 0, result, (resultSize - 2) * 8, resultBytes.Length);

          resultBytes = BitConverter.GetBytes(decryptedData);
          for (int j = 0; j < remainderCount; j++)
          {
            result[(resultSize - 1) * 8 + j] = resultBytes[j];
          }
        }
      }

      return result;
    }

    /// <summary>Encrypt one block of 64 bits.</summary>
    /// <param name="data">The 64 bits block to encrypt.</param>
    /// <returns>Encrypted 64 bits block.</returns>
    private ulong InternalEncrypt(ulong data)
    {
      // The low half of the block is y and the high half is z.
      uint y = (uint)data;
      uint z = (uint)(data >> 32);

      uint summation = 0;
      uint n = 32;

      while (n-- > 0)
      {
        // Shift binds tighter than ^ and + tighter than ^, so each step is ((z << 4 ^ z >> 5) + z)
        // ^ (summation + key word), the XTEA round form.
        y += (z << 4 ^ z >> 5) + z ^ summation + m_key[summation & 3];
        summation += 0x9e3779b9; /* delta */
        z += (y << 4 ^ y >> 5) + y ^ summation + m_key[(int)(summation >> 11) & 3];
      }

      return y | ((ulong)z << 32);
    }

    /// <summary>Decrypt one block of 64 bits.</summary>
    /// <param name="data">The 64 bits block to decrypt.</param>
    /// <returns>Decrypted 64 bits block.</returns>
    private ulong InternalDecrypt(ulong data)
    {
      uint y = (uint)data;
      uint z = (uint)(data >> 32);

      // This is 32 × 0x9e3779b9 mod 2^32, the sum after the 32 encryption rounds, which decryption
      // walks back down.
      uint summation = (uint)0xC6EF3720;
      uint n = 32;

      while (n-- > 0)
      {
        z -= (y << 4 ^ y >> 5) + y ^ summation + m_key[(int)(summation >> 11) & 3];
        summation -= 0x9e3779b9; /* delta */
        y -= (z << 4 ^ z >> 5) + z ^ summation + m_key[summation & 3];
      }

      return y | ((ulong)z << 32);
    }

  }
}
