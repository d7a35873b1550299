using System;
using System.Linq;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.EnOcean.common;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Communication.EnOcean.utils;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    /// <summary>
    /// Kopf eines EVC-Telegramms: Gateway-Adresse, Pakettyp, Argument und Anzahl der Datenbytes.
    /// Auf der Leitung folgen die Daten und die Summe (CRCEVC) aller vorherigen Bytes.
    /// </summary>
    public class EVCHeader
    {
        public const int Size = 4;
        public byte Address;
        public byte Packettype;
        public byte Argument;
        public byte DataLength;

        public EVCPacketTypes PacketType
        {
            get { return Enum.IsDefined(typeof(EVCPacketTypes), Packettype) ? (EVCPacketTypes)Packettype : EVCPacketTypes.UNKNOWN; }
        }

        public byte[] ToBytes()
        {
            return new byte[] { Address, Packettype, Argument, DataLength };
        }
    }

    public class EVCPayload
    {
        public byte[] Data = new byte[0];
        public byte Crc;
    }

    public class EVCRawPacket : IRawPacket
    {
        public EVCHeader Header { get; private set; }
        public EVCPayload Payload { get; private set; }

        public EVCRawPacket()
        {
        }

        public EVCRawPacket(EVCHeader header, EVCPayload payload)
        {
            Header = header;
            Payload = payload;
        }

        public bool ReadHeader(IPackageReader connector)
        {
            byte[] b = new byte[EVCHeader.Size];
            if (!connector.ReadBytes(b, 0, b.Length, 1000))
                return false;
            Header = new EVCHeader { Address = b[0], Packettype = b[1], Argument = b[2], DataLength = b[3] };
            return true;
        }

        public bool ReadPayload(IPackageReader connector)
        {
            byte[] b = new byte[Header.DataLength + 1];
            if (!connector.ReadBytes(b, 0, b.Length, 1000))
                return false;
            Payload = new EVCPayload { Data = b.Take(Header.DataLength).ToArray(), Crc = b[Header.DataLength] };
            return Payload.Crc == ComputeCrc(Header, Payload.Data);
        }

        public static byte ComputeCrc(EVCHeader header, byte[] data)
        {
            CRCEVC crc = new CRCEVC();
            crc.Update(header.ToBytes(), 0, EVCHeader.Size);
            crc.Update(data, 0, data.Length);
            return crc.Value;
        }

        public byte[] ToBytes()
        {
            Header.DataLength = (byte)Payload.Data.Length;
            Payload.Crc = ComputeCrc(Header, Payload.Data);
            return Header.ToBytes().Concat(Payload.Data).Concat(new byte[] { Payload.Crc }).ToArray();
        }

        public override string ToString()
        {
            return BitConverter.ToString(ToBytes());
        }
    }

    public abstract class EVCBasicPacket : IBasicPacket
    {
        protected internal EVCHeader Header;
        protected internal EVCPayload Payload;

        public EVCBasicPacket(EVCRawPacket rawPacket)
        {
            Header = rawPacket.Header;
            Payload = rawPacket.Payload;
            ParseData();
        }

        /// <summary>
        /// Paket zum Senden an das Gateway address mit dataLength Datenbytes.
        /// </summary>
        public EVCBasicPacket(EVCPacketTypes packetType, byte address, int dataLength)
        {
            Header = new EVCHeader { Address = address, Packettype = (byte)packetType };
            Payload = new EVCPayload { Data = new byte[dataLength] };
        }

        protected internal abstract void FillData();
        protected internal abstract void ParseData();

        public byte Packettype
        {
            get { return Header.Packettype; }
            set { Header.Packettype = value; }
        }

        public virtual byte[] ToBytes()
        {
            FillData();
            return new EVCRawPacket(Header, Payload).ToBytes();
        }

        public override string ToString()
        {
            return GetType().Name + " " + BitConverter.ToString(Payload.Data);
        }
    }

    /// <summary>
    /// Funktelegramm über das EVC Gateway: Daten wie bei ESP3 (Nutzdaten, Sender-ID, Status).
    /// </summary>
    public class EVCPacket : EVCBasicPacket, IParseBase
    {
        public EVCPacket(EVCRawPacket esp3) : base(esp3)
        {
        }

        public EVCPacket(EVCPacketTypes packetType, byte address, EnoceanId senderId, AnswerPacket answer, byte channel)
            : base(packetType, address, answer.UserData.Length + 5)
        {
            Header.Argument = channel;
            RadioType = answer.RadioType;
            UserData = (byte[])answer.UserData.Clone();
            SenderId = senderId;
        }

        public EnoceanId SenderId { get; set; }
        public EnoceanRadioTypes RadioType { get; set; }
        public EnoceanId DestinationId { get; set; } = EnoceanId.MultiCast;
        public byte Status4Bit { get; set; }
        public byte[] UserData { get; set; } = new byte[0];
        public bool NuState { get { return Bits.GetBool(Status4Bit, 0); } }
        public bool T21State { get { return Bits.GetBool(Status4Bit, 1); } }

        protected internal override void FillData()
        {
            Payload.Data = UserData.Concat(SenderId.ToBytes()).Concat(new byte[] { (byte)(Status4Bit << 4 & 240) }).ToArray();
        }

        /// <summary>
        /// Nutzdaten, dann 4 Byte Sender-ID und ein Statusbyte; die Radio-Art folgt dem Pakettyp.
        /// </summary>
        protected internal override void ParseData()
        {
            byte[] d = Payload.Data;
            switch (Header.PacketType)
            {
                case EVCPacketTypes.EVC_RPS:
                case EVCPacketTypes.EVC_RPS_ALT: RadioType = EnoceanRadioTypes.RadioRPS_F6; break;
                case EVCPacketTypes.EVC_1BS:
                case EVCPacketTypes.EVC_1BS_ALT: RadioType = EnoceanRadioTypes.Radio1BS_D5; break;
                case EVCPacketTypes.EVC_4BS:
                case EVCPacketTypes.EVC_4BS_ALT: RadioType = EnoceanRadioTypes.Radio4BS_A5; break;
                case EVCPacketTypes.EVC_VLD: RadioType = EnoceanRadioTypes.RadioVLD_D2; break;
                default: RadioType = EnoceanRadioTypes.Other; break;
            }
            if (d.Length < 5)
                return;
            UserData = d.Take(d.Length - 5).ToArray();
            SenderId = EnoceanId.FromByteArray(d, d.Length - 5);
            Status4Bit = (byte)(d[d.Length - 1] >> 4);
        }
    }

    public class EVCPacket1BS : EVCPacket, IParseData1
    {
        public EVCPacket1BS(EVCRawPacket esp3) : base(esp3)
        {
            Db0 = UserData.Length > 0 ? UserData[0] : (byte)0;
        }

        public byte Db0 { get; set; }

        /// <summary>
        /// Bei 1BS zeigt Bit 3 von Db0 Daten an (0 = Lerntelegramm); RPS kennt kein Lerntelegramm.
        /// </summary>
        public bool IsData
        {
            get { return RadioType != EnoceanRadioTypes.Radio1BS_D5 || Bits.IsBitSet(Db0, 3); }
        }
    }

    public class EVCPacket4BS : EVCPacket, IParseData4
    {
        public EVCPacket4BS(EVCRawPacket esp3) : base(esp3)
        {
            if (UserData.Length >= 4)
            {
                Db3 = UserData[0];
                Db2 = UserData[1];
                Db1 = UserData[2];
                Db0 = UserData[3];
            }
        }

        public byte Db0 { get; set; }
        public byte Db1 { get; set; }
        public byte Db2 { get; set; }
        public byte Db3 { get; set; }

        public bool IsData
        {
            get { return Bits.IsBitSet(Db0, 3); }
        }
    }

    public class EVCPacketVLD_D2 : EVCPacket, IParseDataVLD
    {
        public EVCPacketVLD_D2(EVCRawPacket esp3) : base(esp3)
        {
        }
    }
}
