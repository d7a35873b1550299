/*
 * Holds the data and optional data of an ESP3 packet, together with the CRC8 that follows them on
 * the wire. From sizes both arrays from an already-read header and fills them from an
 * IPackageReader. It then reads the trailing CRC byte and records whether it matches a CRC
 * recomputed over data, then optional data. Payloads built for sending start zero-filled and need
 * InitCRC8 after their bytes are set, so that ToBytes writes a matching CRC.
 */
using System;
using System.Linq;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Utils;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    public class ESP3Payload
    {
        /// <summary>
        /// payload CRC8Value
        /// </summary>
        private byte crc8Value;

        public byte[] Data;

        public byte[] OptionalData;

        private bool crc = false;

        /// <summary>
        /// data payload for creation inside a packet
        /// </summary>
        /// <param name="header"></param>
        public ESP3Payload(ESP3Header header)
        {
            // Array sizes come straight from the header, so a negative DataLength makes this
            // allocation throw. In From this happens before the try block.
            this.Data = new byte[(int)header.DataLength];
            this.OptionalData = new byte[(int)header.OptionalDataLength];
        }


        /// <summary>
        /// creation of emtpy data payload 
        /// </summary>
        public ESP3Payload()
        {
            this.Data = new byte[0];
            this.OptionalData = new byte[0];

        }



        /// <summary>
        /// read the payload described by the header from the connector
        /// </summary>
        /// <param name="header"></param>
        /// <param name="connector"></param>
        /// <returns></returns>
        public static ESP3Payload From(ESP3Header header, IPackageReader connector)
        {
            ESP3Payload temp = new ESP3Payload(header);

            try
            {
                // Data is read before optional data, each with a timeout argument of 300. The CRC
                // byte is read only if both reads succeed; otherwise the payload is marked
                // invalid.
                if (connector.ReadBytes(temp.Data, 0, temp.Data.Length, 300)
                    && connector.ReadBytes(temp.OptionalData, 0, temp.OptionalData.Length, 300))
                {


                    temp.crc8Value = connector.ReadByte();
                    temp.CheckCRC(temp.checkCRC());
                }
                else
                {
                    temp.CheckCRC(false);
                }

            }
            catch (TimeoutException)
            {
                // A thrown timeout or other error is only logged. The CRC flag keeps its false
                // default, and the partly filled payload is still returned.
                LogMfc.Debug("Communication Timeout Error");
            }
            catch (Exception exp)
            {

                LogMfc.Debug("Frame Error: " + exp.Message + "    Header Message: " + exp.StackTrace);
            }

            return temp;
        }

        /// <summary>
        /// returns the length of data, optional data and the CRC byte
        /// </summary>
        public int Size
        {
            // The extra 1 is the CRC byte, so 4 data bytes and 7 optional bytes give a Size of 12.
            get { return Data.Length + OptionalData.Length + 1; }
        }

        /// <summary>
        /// convert packet to byte array
        /// </summary>
        /// <returns>A packet as a byte array RADIO ERP1</returns>
        public byte[] ToBytes()
        {
            var packet = new ByteArray(Size);
            packet.AddBytes(Data);
            packet.AddBytes(OptionalData);
            packet.AddByte(crc8Value);
            return packet.Array;
        }

        /// <summary>
        /// Only From can make this true, so payloads built in code report false.
        /// </summary>
        public bool IsValid { get {
                return crc;
            }
        }

        private void CheckCRC(bool val)
        {
            this.crc = val;
        }

        public override string ToString()
        {
            return " Data=[" + new ByteArray(Data) + "]"
                + " Optional Data=[" + new ByteArray(OptionalData) + "]"
                + " crc=" + crc8Value.ToString("X");
        }

        public virtual void InitCRC8()
        {
            crc8Value = getCRC8();
        }

        bool checkCRC()
        {
            var val = getCRC8();
            if (val == crc8Value)
                return true;
            LogMfc.Debug("    Payload-CRC-ERROR: is " + val.ToString("X") + " should be " + ToString());
            return false;
        }

        byte getCRC8()
        {
            var crc8 = new CRC8();
            // Null arrays are skipped, so a payload whose public arrays were set to null still
            // yields a CRC.
            if (Data != null) crc8.Update(Data, 0, Data.Length);
            if (OptionalData != null) crc8.Update(OptionalData, 0, OptionalData.Length);
            return crc8.Value;
        }

        public uint GetUInt(int ind)
        {
            return ByteArray.GetUint(Data, ind);
        }

        public short GetShort(int ind)
        {
            return ByteArray.GetShort(Data, ind);
        }

        public short GetOptionalShort(int ind)
        {
            return ByteArray.GetShort(OptionalData, ind);
        }
    }
}
