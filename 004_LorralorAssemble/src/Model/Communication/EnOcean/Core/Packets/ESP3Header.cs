/*
 * Represents the five-byte ESP3 header: a two-byte data length sent high byte first, the optional
 * data length, the packet type and a CRC8 over those four bytes. From reads these fields from an
 * IPackageReader and records whether the stored CRC matches a recomputed one. From does not read
 * the sync byte, and ToBytes does not write it. A header built in code gets its CRC from the
 * constructor and must call InitCRC8 after any field change so that ToBytes stays consistent.
 */
using System;
using System.Linq;
using System.Text;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Utils;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    /// <summary>
    /// Header of an ESP3 packet
    /// </summary>
    public class ESP3Header
    {
        /// <summary>
        /// 0x55: Sync byte
        /// </summary>
        public const int SYNC_ESP3 = 0x55;

        /// <summary>
        /// Header CRC8Value
        /// </summary>
        private byte crc8Value;

        public byte Packettype;
        public short DataLength = 0;
        public byte OptionalDataLength = 0;

        /// <summary>
        /// true if crc is valid
        /// </summary>
        private bool crc = false;

        public const int Size = 5;

        public ESP3Header()
        {
        }

        /// <summary>
        /// For creating new header
        /// </summary>
        /// <param name="packetType"></param>
        /// <param name="dataLength"></param>
        /// <param name="optionalDataLength"></param>
        public ESP3Header(ESP3PacketTypes packetType, short dataLength, byte optionalDataLength)
        {
            Packettype = (byte)packetType;
            DataLength = dataLength;
            OptionalDataLength = optionalDataLength;
            crc8Value = getCRC8();
        }

        public ESP3PacketTypes PacketType
        {
            get
            {
                // Packettype values outside ESP3PacketTypes map to UNKNOWN rather than to an
                // undefined enum value.
                if (Enum.IsDefined(typeof(ESP3PacketTypes), Packettype))
                    return (ESP3PacketTypes) Packettype;
                return ESP3PacketTypes.UNKNOWN;
            }
            set
            {
                Packettype = (byte)value;
            }
        }

        /**
		 * This checks the CRC.
		 *
		 * @return true if and only iff test ok
		 */
        public bool IsValid
        {
            // Only From sets this flag, so a header built with a constructor reports false even
            // when its CRC is correct.
            get { return crc; }
        }

        void setValid(bool value)
        {
            crc = value;
        }

        public static ESP3Header From(IPackageReader connector)
        {
            var header = new ESP3Header();

            try
            {
                // C# evaluates the two ReadByte calls left to right, so the first byte read is the
                // high byte: 0x01 then 0x07 gives 1 * 256 + 7 = 263.
                header.DataLength = (short) (connector.ReadByte() * 256 + connector.ReadByte());
                header.OptionalDataLength = connector.ReadByte();
                header.Packettype = connector.ReadByte();
                header.crc8Value = connector.ReadByte();
                header.setValid(header.checkCRC());
            }
            catch (TimeoutException)
            {
                // On a timeout or any other exception the packet type is set to 0 and the CRC flag
                // keeps its false default. The header is still returned, but IsValid is false.
                header.Packettype = 0;

                LogMfc.Debug("Header Communication Timeout Error with length: " + header.DataLength);
            }
            catch (Exception exp)
            {
                header.Packettype = 0;

                LogMfc.Debug("Frame Error: " + exp.Message + "    Header Message: " + exp.StackTrace);
            }

            return header;
        }

        /**
		 * get 5 Byte header in ByteArray format
		 *
		 * @return byte[] header
		 */
        public byte[] ToBytes()
        {
            ByteArray data = new ByteArray(5);
            data.AddShort(DataLength);
            data.AddByte(OptionalDataLength);
            data.AddByte(Packettype);
            data.AddByte(crc8Value);
            return data.Array;
        }

        private bool checkCRC()
        {
            var val = getCRC8();
            if (val == crc8Value) return true;
            LogMfc.Debug("    Header-CRC-ERROR: is " + val.ToString("X") + " should be " + ToString());
            return false;
        }

        /// <summary>
        /// FillHeader calls this after copying the lengths from the payload, so the stored CRC
        /// covers the new values.
        /// </summary>
        public void InitCRC8()
        {
            crc8Value = getCRC8();
        }

        /// <summary>
        /// Splits DataLength into high and low bytes in wire order, so getCRC8 hashes the same
        /// sequence that From read: 263 gives msb 0x01 and lsb 0x07.
        /// </summary>
        private byte[] GetRawData()
        {
            var lsb = (byte) DataLength;
            var msb = (byte) (DataLength >> 8);
            return new[] {msb, lsb};
        }

        /**
		 * calculate CRC for header
		 * @return byte crc8Value
		 */
        private byte getCRC8()
        {
            var calculatedCrc8 = new CRC8();
            calculatedCrc8.Update(GetRawData()[0]);
            calculatedCrc8.Update(GetRawData()[1]);
            calculatedCrc8.Update(OptionalDataLength);
            calculatedCrc8.Update(Packettype);

            return calculatedCrc8.Value;
        }

        public override string ToString()
        {
            var str = new StringBuilder("\r\n    Radio ESP Header[ ");
            str.Append("\r\n");
            str.Append(string.Format("Length={0}\t", DataLength));
            str.Append(string.Format("Opt_length={0}\t", OptionalDataLength));
            str.Append(string.Format("packet_type={0:X}/{1}\t", Packettype, PacketType.ToString()));
            str.Append(string.Format("crc=0x{0:X}    ]", crc8Value));
            str.Append(']');
            return str.ToString();
        }
    }
}
