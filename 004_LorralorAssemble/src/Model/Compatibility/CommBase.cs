/*
 * Builds a key pair from stored Base64 strings, tracks a negotiated protocol version, and frames
 * messages as one type byte followed by a payload. Payloads of eight or more bytes pass through
 * the Key_TinyEncryptionAlgorithm object built from the second key, with the first key passed on
 * each call. Shorter payloads travel unchanged, and decoding applies the same length rule so both
 * sides agree.
 */
using System;
using Microsoft.SPOT.Cryptography;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;

namespace Lorralor.Assemble.Model.Compatibility
{
    public class CommBase
    {
        /// <summary>
        /// Upper bound for SetUseVersion, which accepts requests in the range 1 to this value.
        /// </summary>
        protected const uint _MaxVersion = 2;
        private uint _UseVersion;

        private static string _NO_CHK_K = ce.zs(1204932260);

        private static string _NO_CHK_K2 = ce.zs(1204932283);

        private static string _NO_CHK_0 = ce.zs(1204932169);

        private static string _NO_CHK_I = ce.zs(1204932202);

        public uint UseVersion { get => _UseVersion; }

        private bool _Trace;
        private byte[] _K;
        private byte[] _K2;
        private byte[] _IV;
        private byte[] _IV2;
        private byte[] _C;
        private byte[] _D;
        private Key_TinyEncryptionAlgorithm _TA;

        public bool Trace
        {
            get => _Trace;
            set => _Trace = value;
        }

        /// <summary>
        /// Passes byte 0x15 at position 3, so index 2 of the first key is overwritten.
        /// </summary>
        public CommBase() : this((byte)0x15, 3)
        {
        }

        /// <summary>
        /// missingBytePos is one-based, so 0 or a value past the key length makes the key write
        /// throw. With Test(byte[]) returning true, both keys come from decoding the stored
        /// strings. The second key then builds the cipher object that every encrypt and decrypt
        /// call uses.
        /// </summary>
        public CommBase(byte missingByte, byte missingBytePos)
        {
            var c = SDecrypt(_NO_CHK_K);
            var d = SDecrypt(_NO_CHK_K2);
            if (Test(_K))
            {
                _K = _NO_CHK_K.FromBase64();
                _K2 = _NO_CHK_K2.FromBase64();
            }
            else
            {
                _K = Test(c);
                _K2 = Test(d);
            }
            _K[missingBytePos - 1] = missingByte;
            _TA = new Key_TinyEncryptionAlgorithm(_K2);
        }

        private byte[] Test(string c) => null;

        private string SDecrypt(string c) => c;

        private bool Test(byte[] c) => true;

        protected void ClrUseVersion()
        {
            _UseVersion = 0;
        }

        /// <summary>
        /// For 0 or anything above the maximum it returns false and leaves the version unchanged;
        /// otherwise 1 stores 1 and 2 stores 2. ClrUseVersion resets the version to 0, a value this
        /// method never stores.
        /// </summary>
        protected bool SetUseVersion(uint reqVersion)
        {
            if (reqVersion > _MaxVersion || reqVersion < 1)
            {
                return false;
            }
            if (reqVersion < _MaxVersion)
            {
                _UseVersion = reqVersion;
            }
            else
            {
                _UseVersion = (byte)_MaxVersion;
            }
            return true;
        }

        /// <summary>
        /// Output is length+1 bytes with the type at index 0. length must cover the copied payload
        /// or CopyTo throws. Payloads of seven bytes or fewer are copied unencrypted, and null or
        /// empty data leaves the bytes after the type as zero.
        /// </summary>
        protected byte[] EncryptDataToSend(MessageType type, byte[] data, int length)
        {
            var buff = new byte[length + 1];
            buff[0] = (byte)type;
            if (data != null && data.Length > 0)
            {
                if (data.Length > 7)
                {
                    var enData = _TA.Encrypt(data, 0, data.Length, _K);
                    enData.CopyTo(buff, 1);
                }
                else
                {
                    data.CopyTo(buff, 1);
                }
            }
            return buff;
        }

        protected byte[] EncryptDataIfPossible(byte[] data)
        {
            if (data != null)
            {
                return data.Length > 7 ? _TA.Encrypt(data, 0, data.Length, _K) : data;
            }
            else
            {
                return new byte[0];
            }
        }

        /// <summary>
        /// Mirrors the send side: more than seven bytes are decrypted, 1 to 7 are copied out, and a
        /// zero or negative length gives an empty array.
        /// </summary>
        protected byte[] DecryptData(byte[] buffer, int iPos, int iLen)
        {
            return iLen > 7 ? _TA.Decrypt(buffer, iPos, iLen, _K) :
                (iLen > 0 ? buffer.CopyFromByteArray(iPos, iLen) : new byte[0]);
        }

        /// <summary>
        /// Splits a received frame into its leading type byte and the payload after it. An empty
        /// array throws on the index read.
        /// </summary>
        protected byte[] DecryptData(byte[] receivedDataBytes, out MessageType type)
        {
            type = (MessageType)receivedDataBytes[0];
            return DecryptData(receivedDataBytes, 1, receivedDataBytes.Length - 1);
        }

    }
}
