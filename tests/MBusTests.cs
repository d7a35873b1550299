using System.IO;
using Lorralor.Assemble.Model.Communication.MBus;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    public class MBusTests
    {
        // 68 L L 68 C A CI <fixed header> <records> CS 16; CS is the byte sum from C on.
        internal static byte[] LongFrame(byte ci, params byte[] records)
        {
            var user = new MemoryStream();
            user.Write(new byte[] { 0x08, 0x05, ci, 0x78, 0x56, 0x34, 0x12, 0x24, 0x40, 0x01, 0x07, 0x55, 0x00, 0x00, 0x00 }, 0, 15);
            user.Write(records, 0, records.Length);
            byte[] u = user.ToArray();
            var frame = new MemoryStream();
            frame.Write(new byte[] { 0x68, (byte)u.Length, (byte)u.Length, 0x68 }, 0, 4);
            frame.Write(u, 0, u.Length);
            byte cs = 0;
            foreach (byte b in u) cs += b;
            frame.WriteByte(cs);
            frame.WriteByte(0x16);
            return frame.ToArray();
        }

        static VariableDataResponse Decode(byte[] frame)
        {
            var lpdu = new LPDU(frame);
            Assert.True(lpdu.Parse().CanContinue);
            Assert.Equal(LPDU.MSG_TYPE.LONG_MSG, lpdu.GetMsgType());
            var response = new VariableDataResponse(lpdu.GetAField());
            response.Parse(lpdu.GetAPDU());
            return response;
        }

        [Fact]
        public void RspUdLongFrameDecodesIntoScaledRecords()
        {
            VariableDataResponse response = Decode(LongFrame(0x72,
                0x0C, 0x13, 0x78, 0x56, 0x34, 0x12,   // 8 digit BCD, volume 10^-3 m3
                0x02, 0x65, 0xF6, 0xFF,               // int16, external temperature 10^-2 degC
                0xC4, 0x10, 0x03, 0xE8, 0x03, 0x00, 0x00)); // int32, storage 1, tariff 1, energy Wh
            Assert.Equal("12345678", response.GetMeterIDString());
            VariableDataBlock[] blocks = response.GetVariableDataBlocks();
            Assert.Equal(3, blocks.Length);
            foreach (VariableDataBlock block in blocks)
                block.Parse(false);
            Assert.Equal(EnergyTypes.Volume, blocks[0].GetDescription());
            Assert.Equal(12345.678, double.Parse(blocks[0].OutputData), 6);
            Assert.Equal(EnergyTypes.ExternalTemperature, blocks[1].GetDescription());
            Assert.Equal(Units.DEGREE_CELSIUS, blocks[1].GetUnit());
            Assert.Equal(-0.1, double.Parse(blocks[1].OutputData), 6);
            Assert.Equal(EnergyTypes.Energy, blocks[2].GetDescription());
            Assert.Equal(1, blocks[2].GetStorageNumber());
            Assert.Equal(1, blocks[2].GetTariff());
            Assert.Equal(1000d, double.Parse(blocks[2].OutputData));
        }

        [Fact]
        public void BrokenFramesAreRejected()
        {
            byte[] frame = LongFrame(0x72, 0x01, 0x13, 0x05);
            frame[2]++;                                   // second length byte differs
            Assert.False(new LPDU(frame).Parse().CanContinue);
            frame = LongFrame(0x72, 0x01, 0x13, 0x05);
            System.Array.Resize(ref frame, frame.Length - 1);   // stop byte missing
            Assert.False(new LPDU(frame).Parse().CanContinue);
            Assert.Throws<IOException>(() => Decode(LongFrame(0x7A, 0x01, 0x13, 0x05)));
        }

        [Fact]
        public void CorruptedPayloadFailsTheChecksum()
        {
            byte[] frame = LongFrame(0x72, 0x01, 0x13, 0x05);
            frame[frame.Length - 3]++;                    // a record byte changed on the line
            Assert.False(new LPDU(frame).Parse().CanContinue);
        }

        [Fact]
        public void RecordsAfterAnIdleFillerAreKept()
        {
            VariableDataResponse response = Decode(LongFrame(0x72,
                0x01, 0x13, 0x05,                     // int8, volume 10^-3 m3
                0x2F,                                 // idle filler
                0x02, 0x65, 0xF6, 0xFF));             // int16, external temperature 10^-2 degC
            Assert.Equal(2, response.GetVariableDataBlocks().Length);
        }
    }
}
