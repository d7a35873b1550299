using System.Collections.Generic;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets;
using Lorralor.Assemble.Model.Ports.Extensions;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    public class EnOceanTests
    {
        // The serial line as the ESP3 driver reads it, byte by byte.
        class Line : IPackageReader
        {
            readonly Queue<byte> bytes;
            public Line(byte[] b) { bytes = new Queue<byte>(b); }
            public bool Trace { get; set; }
            public byte ReadByte() { return bytes.Dequeue(); }
            public bool ReadBytes(byte[] data, int inPos, int inLength, int timeout)
            {
                if (bytes.Count < inLength) return false;
                for (int i = 0; i < inLength; i++) data[inPos + i] = bytes.Dequeue();
                return true;
            }
        }

        static byte Crc8(IEnumerable<byte> data)
        {
            int crc = 0;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++) crc = (crc & 0x80) != 0 ? ((crc << 1) ^ 0x07) & 0xFF : (crc << 1) & 0xFF;
            }
            return (byte)crc;
        }

        // 55 | len(2) optlen type CRC8H | data optional CRC8D
        static byte[] Telegram(byte[] data, byte[] opt)
        {
            var t = new List<byte> { 0x55, (byte)(data.Length >> 8), (byte)data.Length, (byte)opt.Length, 0x01 };
            t.Add(Crc8(t.GetRange(1, 4)));
            var payload = new List<byte>(data);
            payload.AddRange(opt);
            t.AddRange(payload);
            t.Add(Crc8(payload));
            return t.ToArray();
        }

        static readonly byte[] Opt = { 0x01, 0xFF, 0xFF, 0xFF, 0xFF, 0x3D, 0x00 };

        static ESP3RawPacket Read(byte[] telegram, out bool headerOk, out bool payloadOk)
        {
            var line = new Line(telegram);
            Assert.Equal(ESP3Header.SYNC_ESP3, line.ReadByte());
            var raw = new ESP3RawPacket();
            headerOk = raw.ReadHeader(line);
            payloadOk = headerOk && raw.ReadPayload(line);
            return raw;
        }

        [Fact]
        public void FourByteTelegramIsReadIntoDataBytesAndSender()
        {
            bool h, p;
            // A5-02-05: DB1 = temperature, DB0 bit 3 = data telegram
            ESP3RawPacket raw = Read(Telegram(new byte[] { 0xA5, 0x00, 0x00, 0x80, 0x08, 0x01, 0x81, 0xB7, 0x44, 0x00 }, Opt), out h, out p);
            Assert.True(h && p);
            var packet = new RadioPacket4BS(raw);
            Assert.Equal(EnoceanRadioTypes.Radio4BS_A5, packet.RadioType);
            Assert.Equal(0x0181B744u, packet.SenderId.ToUint());
            Assert.Equal(0x80, packet.Db1);
            Assert.True(packet.IsData);
            Assert.Equal(EnoceanId.MultiCast, packet.DestinationId);
        }

        [Fact]
        public void RockerTelegramCarriesButtonAndStatusBits()
        {
            bool h, p;
            ESP3RawPacket raw = Read(Telegram(new byte[] { 0xF6, 0x30, 0x00, 0x2E, 0xE1, 0xBD, 0x30 }, Opt), out h, out p);
            var packet = new RadioPacketRPS_F6(raw);
            Assert.Equal(0x30, packet.Db0);
            Assert.True(packet.NuState);
            Assert.True(packet.T21State);
        }

        [Fact]
        public void ContactTelegramBuiltForSendingIsADataTelegram()
        {
            var packet = new RadioPacket1BS_D5(EnoceanId.FromUint(0x0181B744), EnoceanId.MultiCast) { Db0 = 0x01 };
            byte[] t = packet.ToBytes();
            Assert.Equal(Telegram(new byte[] { 0xD5, 0x09, 0x01, 0x81, 0xB7, 0x44, 0x00 }, new byte[] { 0x03, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00 }), t);
        }

        [Fact]
        public void CorruptedTelegramFailsItsCrc()
        {
            bool h, p;
            byte[] t = Telegram(new byte[] { 0xF6, 0x30, 0x00, 0x2E, 0xE1, 0xBD, 0x30 }, Opt);
            t[7]++;                                    // a data byte changed on the line
            Read(t, out h, out p);
            Assert.True(h);
            Assert.False(p);
            t = Telegram(new byte[] { 0xF6, 0x30, 0x00, 0x2E, 0xE1, 0xBD, 0x30 }, Opt);
            t[3]++;                                    // header length byte changed
            Read(t, out h, out p);
            Assert.False(h);
        }
    }
}
