using System;
using System.Linq;
using Lorralor.Assemble.Model.Communication.EnOcean.common;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Utils;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    /// <summary>
    /// An ESP3 Raw Packet is comprised of:
    /// 
    /// 5 header bytes:
    /// 1/2. Data length 2 byte, MSB first
    /// 3. Optional data length 1 byte
    /// 4. Packettype 1 byte
    /// 5. CRC8 1 byte over Length, OptLen, Packettype
    /// 
    ///Then follows the Payload
    ///
    /// n bytes:
    /// 1. Data of the packet
    /// 2. Optional Data, like signal strength
    /// 3. CRC 1 byte over Data and Optional Data
    /// </summary>
    public  class ESP3RawPacket : IRawPacket
    {
        private ESP3Header _header;
        private ESP3Payload _payload;

        public ESP3RawPacket()
        {
        }

        /// <summary>
        /// Creates a raw packet from a header and a payload
        /// </summary>
        /// <param name="header"></param>
        /// <param name="payload"></param>
        public ESP3RawPacket(ESP3Header header, ESP3Payload payload)
        {
            this._header = header;
            this._payload = payload;
        }

        public virtual bool ReadHeader(IPackageReader connector)
        {
            _header = ESP3Header.From(connector);

            // False means a bad CRC or a failed read; ReadPayload relies on _header being set by
            // this call.
            return _header.IsValid;
        }

        public virtual bool ReadPayload(IPackageReader connector)
        {
            this._payload = ESP3Payload.From(_header, connector);

            return _payload.IsValid;
        }

        public virtual byte[] ToBytes()
        {
            // Unlike ESP3BasicPacket.ToBytes, no sync byte is written and the stored CRCs are used
            // without being recomputed.
            ByteArray data = new ByteArray(5 + _payload.Size);
            data.AddBytes(_header.ToBytes());
            data.AddBytes(_payload.ToBytes());
            return data.Array;
        }

        public virtual ESP3Header Header
        {
            get { return _header; }
        }

        public virtual ESP3Payload Payload
        {
            get { return _payload; }
        }

        public override string ToString()
        {
            // Throws if the header or payload has not been read yet.
            return new ByteArray(this.ToBytes()).ToString();
        }
    }
}
