using System;
using MBX_2_0;
using Oblerio.MBusConnector.MBusTunnelProtocol.Enumerations;

namespace Oblerio.MBusConnector.MBusTunnelProtocol.Messages
{
    /// <summary>
    /// A tunnel telegram: one mailbox message whose protocol id is the telegram id.
    /// </summary>
    public class MbtMessage
    {
        public MbtMessage(MbtTelegramId telegramId, byte[] payload)
        {
            TelegramId = telegramId;
            Payload = payload ?? new byte[0];
        }

        public MbtTelegramId TelegramId { get; private set; }

        public byte[] Payload { get; private set; }

        internal MbxMessage ToMbxMessage()
        {
            MbxMessage message = new MbxMessage((uint)TelegramId);
            message.Enqueue(Payload);
            return message;
        }

        internal static MbtMessage FromMbxMessage(MbxMessage message)
        {
            byte[] data = message.ToArray();
            if (message.ProtokollID == (uint)MbtTelegramId.M2CMbusMsg && data.Length > 0)
            {
                return new MbtIncomingMBusFragment(data);
            }
            return new MbtMessage(Enum.IsDefined(typeof(MbtTelegramId), (byte)message.ProtokollID) ? (MbtTelegramId)message.ProtokollID : MbtTelegramId.UnknownMsg, data);
        }
    }

    /// <summary>
    /// M2CMbusMsg: a status byte (bit 7 message complete, bit 6 transaction declined, bits 0-1
    /// failure) followed by the payload: transaction id, fragment number, M-Bus bytes.
    /// </summary>
    public class MbtIncomingMBusFragment : MbtMessage
    {
        public enum MBusFailureType { NoError, ParityError, Collision, ResponeTimeout }

        public enum MBusTransactionRequestDeclineType { Accepted, Declined }

        internal MbtIncomingMBusFragment(byte[] data)
            : base(MbtTelegramId.M2CMbusMsg, ArrayCopy(data))
        {
            IsMessageComplete = (data[0] & 0x80) != 0;
            TransactionDeclineType = (data[0] & 0x40) != 0 ? MBusTransactionRequestDeclineType.Declined : MBusTransactionRequestDeclineType.Accepted;
            FailureType = (MBusFailureType)(data[0] & 0x03);
        }

        public bool IsMessageComplete { get; private set; }

        public MBusTransactionRequestDeclineType TransactionDeclineType { get; private set; }

        public MBusFailureType FailureType { get; private set; }

        private static byte[] ArrayCopy(byte[] data)
        {
            byte[] payload = new byte[data.Length - 1];
            Array.Copy(data, 1, payload, 0, payload.Length);
            return payload;
        }
    }
}
