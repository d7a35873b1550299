using System;
using System.Collections.Generic;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets;

namespace Lorralor.Assemble.Model.Communication.EnOcean
{
    /// <summary>
    /// ESP3 Smart Acknowledge Command (packet type 6) an den Postmaster (USB300). Data[0] ist der Befehlscode.
    /// </summary>
    public class ESP3SmackPacket : ESP3BasicPacket
    {
        public enum SmackLearnMode : byte { Simple = 0, Advanced = 1, AdvancedSelectRepeater = 2 }

        private const byte SA_WR_LEARNMODE = 1;
        private const byte SA_WR_LEARNCONFIRM = 3;
        private const byte SA_WR_RESET = 5;
        private const byte SA_RD_LEARNEDCLIENTS = 6;
        private const byte SA_WR_POSTMASTER = 8;
        private const byte LEARN_OUT = 0x20;

        private readonly byte[] _data;

        private ESP3SmackPacket(byte[] data)
            : base(ESP3PacketTypes.SMART_ACK_COMMAND, (short)data.Length, 0)
        {
            _data = data;
        }

        /// <summary>
        /// Lernmodus ein/aus, Art und Dauer in ms.
        /// </summary>
        public static ESP3SmackPacket WR_LEARNMODE(bool enable, SmackLearnMode mode, int timeout)
        {
            byte[] t = BitConverter.GetBytes((uint)timeout);
            return new ESP3SmackPacket(new byte[] { SA_WR_LEARNMODE, (byte)(enable ? 1 : 0), (byte)mode, t[3], t[2], t[1], t[0] });
        }

        public static ESP3SmackPacket RD_LEARNEDLIENTS()
        {
            return new ESP3SmackPacket(new byte[] { SA_RD_LEARNEDCLIENTS });
        }

        /// <summary>
        /// Setzt den Smart Ack Client auf seine Standard-Kennung zurück.
        /// </summary>
        public static ESP3SmackPacket WR_RESET(EnoceanId senderid)
        {
            byte[] data = new byte[5];
            data[0] = SA_WR_RESET;
            senderid.ToBytes().CopyTo(data, 1);
            return new ESP3SmackPacket(data);
        }

        /// <summary>
        /// Anzahl der Postfächer, die der Postmaster anlegt.
        /// </summary>
        public static ESP3SmackPacket WR_POSTMASTER(byte mailboxCount)
        {
            return new ESP3SmackPacket(new byte[] { SA_WR_POSTMASTER, mailboxCount });
        }

        /// <summary>
        /// Lern-Bestätigung "Learn Out": löscht das Postfach des Clients beim Postmaster.
        /// </summary>
        public static ESP3SmackPacket DEL_MAILBOX(EnoceanId senderid, EnoceanId controllerID)
        {
            byte[] data = new byte[12];
            data[0] = SA_WR_LEARNCONFIRM;
            data[3] = LEARN_OUT;
            controllerID.ToBytes().CopyTo(data, 4);
            senderid.ToBytes().CopyTo(data, 8);
            return new ESP3SmackPacket(data);
        }

        /// <summary>
        /// Antwort auf RD_LEARNEDCLIENTS: je Client 9 Byte (Client-ID, Postmaster-ID, Postfach-Index).
        /// </summary>
        public static List<ESP3SmackClientResponse> PARSE_LEARNDCLIENTS_RESPONSE(byte[] responseData)
        {
            if (responseData == null)
                return null;
            List<ESP3SmackClientResponse> list = new List<ESP3SmackClientResponse>();
            for (int i = 0; i + 9 <= responseData.Length; i += 9)
            {
                ESP3SmackClientResponse client = new ESP3SmackClientResponse();
                client.ClientId = EnoceanId.FromByteArray(responseData, i);
                client.PostmasterId = EnoceanId.FromByteArray(responseData, i + 4);
                client.MailboxIndex = responseData[i + 8];
                list.Add(client);
            }
            return list;
        }

        protected internal override void FillData()
        {
            Payload.Data = _data;
        }

        protected internal override void FillOptionalData()
        {
        }

        protected internal override void ParseData()
        {
        }

        protected internal override void ParseOptionalData()
        {
        }

        public override string ToString()
        {
            return GetType().Name + " " + BitConverter.ToString(_data);
        }
    }
}
