/*
 * Decodes and encodes an ESP3 response: the first data byte is the return code and the rest is
 * kept as ResponseData. Optional data is always written empty and is ignored on parse.
 */
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Utils;
using System;
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    public class ResponsePacket : ESP3BasicPacket
    {
        /// <summary>
        /// Ok is an alias for OK, so both names share the value 0.
        /// </summary>
        public enum ReturnCodes : byte
        {
            OK,
            Error,
            NotSupported,
            WrongParam,
            OperationDenied,
            SpecialReturn = 254,
            Unknown = 255,
            Ok = OK
        }

        private ResponsePacket.ReturnCodes returnCode;

        protected internal byte[] ResponseData;

        /// <summary>
        /// Data length is responseLength plus one for the return-code byte. With 4 response bytes
        /// the data length is 5, and ResponseData starts as 4 zero bytes.
        /// </summary>
        public ResponsePacket(ResponsePacket.ReturnCodes returnCode, short responseLength) : base(ESP3PacketTypes.RESPONSE, (short)(responseLength + 1), 0)
        {
            this.returnCode = returnCode;
            this.ResponseData = new byte[(int)responseLength];
        }

        public ResponsePacket(ESP3RawPacket rawPacket) : base(rawPacket)
        {
        }

        private void SetReturnCode(byte c)
        {
            // Any byte above 128 becomes SpecialReturn, so 254 and 255 never reach the enum
            // lookup. Bytes 0 to 4 map by name, and 5 to 128 become Unknown.
            if (c > 128)
            {
                this.returnCode = ResponsePacket.ReturnCodes.SpecialReturn;
                return;
            }
            if (Enum.IsDefined(typeof(ResponsePacket.ReturnCodes), c))
            {
                this.returnCode = (ResponsePacket.ReturnCodes)c;
                return;
            }
            this.returnCode = ResponsePacket.ReturnCodes.Unknown;
        }

        public virtual ResponsePacket.ReturnCodes ReturnCode
        {
            get
            {
                return this.returnCode;
            }
        }

        protected internal override void FillData()
        {
            // Writes the code followed by ResponseData, so the payload length follows the current
            // array rather than the length given to the constructor.
            ByteArray byteArray = new ByteArray(1 + ((this.ResponseData == null) ? 0 : this.ResponseData.Length));
            byteArray.AddByte((byte)this.ReturnCode);
            if (this.ResponseData != null)
            {
                byteArray.AddBytes(this.ResponseData);
            }
            this.Payload.Data = byteArray.Array;
        }

        protected internal override void ParseData()
        {
            this.SetReturnCode(this.Payload.Data[0]);
            // ResponseData is set only when bytes follow the code; otherwise it keeps its previous
            // value.
            if (this.Payload.Data.Length > 1)
            {
                this.ResponseData = ArrayExt.CopyFromByteArray(this.Payload.Data, 1, this.Payload.Data.Length - 1);
            }
        }

        protected internal override void FillOptionalData()
        {
            this.Payload.OptionalData = new byte[0];
        }

        protected internal override void ParseOptionalData()
        {
        }

        public override string ToString()
        {
            return base.GetType().Name + ce.zs(1204829701) + this.returnCode.ToString() + ce.zs(1204826401);
        }
    }
}
