/*
 * Base class for ESP3 radio telegrams. The data part is laid out as radio type, user data, a
 * 4-byte sender ID and a status byte whose high nibble holds Status4Bit. The optional part is 7
 * bytes: sub-telegram count, destination ID, dBm and security level. Subclasses set UserData
 * before calling FillData and read their data bytes after ParseData. For packets built to send,
 * the sending constructor creates the optional data from the destination given there.
 */
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Utils;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Utils.Hardware;
using Lorralor.Assemble.Model.Communication.EnOcean.common;
using Lorralor.Assemble.Model.Ports.Extensions;
using System;
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    public class RadioPacket : ESP3BasicPacket, IParseBase, IBasicPacket
    {
        private EnoceanRadioTypes radioType;

        private EnoceanId senderId;

        private byte[] userData;

        private byte status4Bit;

        /// <summary>
        /// Defaults that the two-ID constructor uses for a packet built for sending: 3
        /// sub-telegrams, dBm 255 and security level 0.
        /// </summary>
        protected const byte SubTelNumSend = 3;

        protected const byte DBmSend = 255;

        protected const byte SecurityLevelNone = 0;

        /// <summary>
        /// Sub-telegram count, dBm and security level serve both directions: the sending
        /// constructor sets them and ParseOptionalData overwrites them from a received packet.
        /// </summary>
        private byte subTelNumReceive;

        private EnoceanId destinationId;

        private byte dBmReceive;

        private byte securityLevel;

        public RadioPacket(ESP3RawPacket rawPacket) : base(rawPacket)
        {
        }

        /// <summary>
        /// Copies the answer's radio type and copies its user data into a new array, so later
        /// changes to the answer's array do not reach this packet.
        /// </summary>
        public RadioPacket(EnoceanId senderId, EnoceanId destinationId, AnswerPacket answer) : this(senderId, destinationId)
        {
            this.RadioType = answer.RadioType;
            this.UserData = new byte[answer.UserData.Length];
            for (int i = 0; i < answer.UserData.Length; i++)
            {
                this.UserData[i] = answer.UserData[i];
            }
        }

        protected internal RadioPacket(EnoceanId senderId, EnoceanId destinationId) : this(senderId, 3, destinationId, 255, 0)
        {
        }

        /// <summary>
        /// FillOptionalData runs last, so destinationId must be assigned before it. Changing
        /// DestinationId afterwards leaves the optional bytes unchanged until FillOptionalData runs
        /// again.
        /// </summary>
        protected internal RadioPacket(EnoceanId senderId, byte subTelNum, EnoceanId destinationId, byte dBm, byte securityLevel) : base(ESP3PacketTypes.RADIO, 0, 0)
        {
            this.Packettype = 1;
            this.SenderId = senderId;
            this.subTelNumReceive = subTelNum;
            this.DestinationId = destinationId;
            this.dBmReceive = dBm;
            this.securityLevel = securityLevel;
            this.FillOptionalData();
        }

        public EnoceanRadioTypes RadioType
        {
            get
            {
                return this.radioType;
            }
            set
            {
                this.radioType = value;
            }
        }

        public EnoceanId SenderId
        {
            get
            {
                return this.senderId;
            }
            set
            {
                this.senderId = value;
            }
        }

        public byte[] UserData
        {
            get
            {
                return this.userData;
            }
            set
            {
                this.userData = value;
            }
        }

        public byte Status4Bit
        {
            get
            {
                return this.status4Bit;
            }
            set
            {
                this.status4Bit = value;
            }
        }

        /// <summary>
        /// Read from bit 0 of Status4Bit; T21State below reads bit 1.
        /// </summary>
        public bool NuState
        {
            get
            {
                return Bits.GetBool(this.Status4Bit, 0);
            }
        }

        public bool T21State
        {
            get
            {
                return Bits.GetBool(this.Status4Bit, 1);
            }
        }

        public EnoceanId DestinationId
        {
            get
            {
                return this.destinationId;
            }
            set
            {
                this.destinationId = value;
            }
        }

        protected internal override void FillData()
        {
            // Payload size is type byte + user data + 4 sender bytes + status byte; four user-data
            // bytes give 1 + 4 + 4 + 1 = 10.
            int num = 1 + this.UserData.Length + 4 + 1;
            this.Payload.Data = new byte[num];
            this.Payload.Data[0] = (byte)this.RadioType;
            this.UserData.CopyTo(this.Payload.Data, 1);
            this.SenderId.ToBytes().CopyTo(this.Payload.Data, 1 + this.UserData.Length);
            // Status4Bit goes into the high nibble and the low nibble is cleared; a status of 0x3
            // becomes 0x30.
            this.Payload.Data[num - 1] = (byte)(this.Status4Bit << 4 & 240);
        }

        protected internal override void ParseData()
        {
            // Inverse of FillData: the user-data length is the total minus the type byte, the four
            // sender bytes and the status byte, so a 10-byte payload gives 10 - 5 - 1 = 4.
            int num = this.Payload.Data.Length - 5 - 1;
            // Type bytes not in EnoceanRadioTypes become Other rather than failing.
            if (Enum.IsDefined(typeof(EnoceanRadioTypes), this.Payload.Data[0]))
            {
                this.RadioType = (EnoceanRadioTypes)this.Payload.Data[0];
            }
            else
            {
                this.RadioType = EnoceanRadioTypes.Other;
            }
            this.UserData = ArrayExt.CopyFromByteArray(this.Payload.Data, 1, num);
            this.SenderId = EnoceanId.FromByteArray(this.Payload.Data, num + 1);
            // Keeps only the high nibble, matching the shift in FillData.
            this.Status4Bit = (byte)(this.Payload.Data[this.Payload.Data.Length - 1] >> 4);
        }

        protected internal override void FillOptionalData()
        {
            // Optional data is exactly 7 bytes, and ParseOptionalData reads the same offsets 0 to
            // 6.
            byte[] array = this.DestinationId.ToBytes();
            this.Payload.OptionalData = new byte[]
            {
                this.subTelNumReceive,
                array[0],
                array[1],
                array[2],
                array[3],
                this.dBmReceive,
                this.securityLevel
            };
        }

        protected internal override void ParseOptionalData()
        {
            // A packet without optional data keeps whatever values these fields already hold.
            if (this.OptionalDataLength == 0)
            {
                return;
            }
            this.subTelNumReceive = this.Payload.OptionalData[0];
            this.DestinationId = EnoceanId.FromByteArray(this.Payload.OptionalData, 1);
            this.dBmReceive = this.Payload.OptionalData[5];
            this.securityLevel = this.Payload.OptionalData[6];
        }

        public override string ToString()
        {
            return base.ToString() + ce.zs(1204830085) + this.SenderId?.ToString() + ce.zs(1204826401);
        }
    }
}
