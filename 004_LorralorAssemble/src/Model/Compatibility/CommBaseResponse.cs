/*
 * Keeps the type and payload of the last response, either set locally as success or failure or
 * decoded by the base class from a received frame. Callers can then check whether the peer
 * reported success.
 */
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;

namespace Lorralor.Assemble.Model.Compatibility
{
    public class CommBaseResponse : CommBase
    {
        private MessageType _ResponseType;
        private byte[] _ResponseValue;

        public CommBaseResponse() : base()
        {
        }

        public CommBaseResponse(byte missingByte, byte missingBytePos) : base(missingByte, missingBytePos)
        {
        }

        public MessageType ResponseType { get => _ResponseType; }
        public byte[] ResponseValue { get => _ResponseValue; }

        /// <summary>
        /// Both result setters reset the value to an empty array, so ResponseValue is non-null
        /// afterward.
        /// </summary>
        public virtual void ResponseFailed()
        {
            _ResponseType = MessageType.DataReceivedFailed;
            _ResponseValue = new byte[0];
        }

        public virtual void ResponseOk()
        {
            _ResponseType = MessageType.DataReceivedOk;
            _ResponseValue = new byte[0];
        }

        protected void DecodeResponse(byte[] receivedDataBytes)
        {
            _ResponseValue = DecryptData(receivedDataBytes, out _ResponseType);
        }

        /// <summary>
        /// True only when the stored type is DataReceivedOk. Before any response is set or decoded,
        /// the type holds its default value.
        /// </summary>
        public virtual bool ProcessResponseOk()
        {
            return _ResponseType == MessageType.DataReceivedOk;
        }

    }
}
