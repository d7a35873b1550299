using System;
using System.Linq;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Utils;
using Lorralor.Assemble.Model.Communication.EnOcean.common;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    /// <summary>
    /// Common base for ESP3 packets; on receive it parses, and on send it fills the payload and
    /// then the header.
    /// </summary>
    public abstract class ESP3BasicPacket : IBasicPacket
    {
        /// <summary>
        /// the fixed ManufacturerId of Multi-User Id chips
        /// </summary>
        public const ushort MultiUserManufacturerId = 0x07FF;

        protected internal ESP3Header Header;
        protected internal ESP3Payload Payload;

        protected internal abstract void FillData();
        protected internal abstract void FillOptionalData();
        protected internal abstract void ParseData();
        protected internal abstract void ParseOptionalData();

        #region New implementation
        /// <summary>
        /// Create packet from received data: split header, get data
        /// </summary>
        /// <param name="rawPacket">a received raw packet</param>
        public ESP3BasicPacket(ESP3RawPacket rawPacket)
        {
            this.Header = rawPacket.Header;
            this.Payload = rawPacket.Payload;
            // These are virtual calls made from the base constructor, so derived overrides run
            // before the derived constructor body and field initializers run after them, which can
            // overwrite parsed values.
            ParseData();
            ParseOptionalData();
        }

        // ------------------------------------------ Creation
        /// <summary>
        /// Creates an packet of type packetType of dataLength data and optionalDataLength optional data
        /// </summary>
        /// <param name="packetType"></param>
        /// <param name="dataLength"></param>
        /// <param name="optionalDataLength"></param>
        public ESP3BasicPacket(ESP3PacketTypes packetType, short dataLength, byte optionalDataLength)
        {
	    	Header = new ESP3Header(packetType, dataLength, optionalDataLength);
	    	Payload = new ESP3Payload(Header);
    	}
        #endregion

		// -------------------------------------- Completion (fake creation)

		/**
		 * make sure that Header properly reflects Payload
		 */
		protected internal virtual void FillHeader()
        {
            Header.DataLength = (short)Payload.Data.Length;
            Header.OptionalDataLength = (byte)Payload.OptionalData.Length;
            Header.InitCRC8();
        }

		/**
		 * make sure that Payload properly reflects the settings (make before filling the header)
		 * calls FillData() and FillOptionalData() of derived class
		 */
		protected internal virtual void FillPayload()
        {
		    FillData(); // This has to be created first!
		    FillOptionalData();
		    Payload.InitCRC8();
        }

		// ------------------------------------------ Output

		/**
		 * convert whole packet to byte array
		 * used before sending
		 * byte packets
		 */
		public virtual byte[] ToBytes()
        {
		    // The header lengths and CRC depend on the filled payload, so this order cannot
		    // change.
		    FillPayload(); // has to be called always and first here!
		    FillHeader();  // call after FillPayload!
            
            // 0x55 sync plus the 5 header bytes plus data, optional data and CRC; 10 data and 7
            // optional bytes give 6+18 = 24 bytes.
            var SendBuf = new ByteArray(6 + Payload.Size); // 5 is header's byte length + 1 byte enocean 0x55;
            SendBuf.AddByte(0x55);
            SendBuf.AddBytes(Header.ToBytes());
            SendBuf.AddBytes(Payload.ToBytes());  // includes optional data

            return SendBuf.Array;
        }

        public byte Packettype
        {
            get { return Header.Packettype; }
            set
            {
                Header.Packettype = value;
            }
        }

        public int DataLength
        {
            get { return Header.DataLength; }
        }

        public byte OptionalDataLength
        {
            get { return Header.OptionalDataLength; }
        }

        public override string ToString()
        {
            // This calls ToBytes, which refills the payload and CRCs, so logging a packet can
            // change its state.
            return GetType().Name
                + " Header="
                + Header?.ToString()
                + " Payload="
                + Payload?.ToString()
                + "\r\n"
                + new ByteArray(ToBytes())?.ToString();
        }
    }
}
