/*
 * Reads and writes a universal teach-in message held in the first seven user-data bytes of a radio
 * packet. ParseData first lets the base class parse, then decodes byte 0 into direction, response
 * and message-type flags, and bytes 1..6 into channel, manufacturer and device fields. FillData
 * packs the same properties back into those seven bytes before handing over to the base class.
 * Request and Response have public setters, so they can be changed before FillData. The other
 * fields are set only by ParseData.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    using System;
    using System.Text;
    using Lorralor.Assemble.Model.Common;
    using Lorralor.Assemble.Model.Communication.EnOcean.Packet;

    public class UniversalTeachIn : RadioPacket
    {
        #region Enumerators

        /// <summary>
        /// Defines requestType teach in request
        /// </summary>
        public enum Requests : byte {
            TeachIn,
            TeachOut,
            TeachInOut,
            None = 3
        }

        /// <summary>
        /// Defines responseType teach in response
        /// </summary>
        public enum Responses : byte {
            Error,
            TeachedIn,
            TeachedOut,
            None = 3
        }

        #endregion 

        private bool _biDirectional;
        private bool _responseExpected;
        private Requests _request;
        private Responses _response;
        private byte _channels;
        private ushort _manucaturerId;
        private byte _devFunctionType;
        private byte _devDeviceType;
        private byte _devRadioType;

        public UniversalTeachIn(ESP3RawPacket rawPacket)
            : base(rawPacket)
        { }

        public Boolean BiDirectional
        {
            get
            {
                return _biDirectional;
            }
            private set {
                _biDirectional = value;
            }
        }

        public Boolean ResponseExpected
        {
            get
            {
                return _responseExpected;
            }
            private set
            {
                _responseExpected = value;
            }
        }

        public Requests Request
        {
            get
            {
                return _request;
            }
            set
            {
                _request = value;
            }
        }

        public Responses Response
        {
            get
            {
                return _response;
            }
            set
            {
                _response = value;
            }
        }

        public byte Channels
        {
            get
            {
                return _channels;
            }
            private set {
                _channels = value;
            }
        }
        public ushort ManucaturerId
        {
            get
            {
                return _manucaturerId;
            }
            private set
            {
                _manucaturerId = value;
            }
        }

        public byte DevFunctionType
        {
            get
            {
                return _devFunctionType;
            }
            private set
            {
                _devFunctionType = value;
            }
        }    

        public byte DevDeviceType
        {
            get
            {
                return _devDeviceType;
            }
            private set
            {
                _devDeviceType = value;
            }
        }

        public byte DevRadioType
        {
            get
            {
                return _devRadioType;
            }
            private set
            {
                _devRadioType = value;
            }
        }


        protected internal override void ParseData()
        {
            base.ParseData();
            // With fewer than seven bytes, every property keeps its default: false flags, zero
            // numbers, and Request TeachIn and Response Error, because both are value 0.
            if (UserData.Length < 7)
            {
                return;
            }
            byte b0 = UserData[0];
            byte b1 = UserData[1];
            byte b2 = UserData[2];
            byte b3 = UserData[3];
            byte b4 = UserData[4];
            byte b5 = UserData[5];
            byte b6 = UserData[6];

            BiDirectional = Bits.IsBitSet(b0, 7);
            // Bit 6 is inverted: a clear bit means a response is expected.
            ResponseExpected = !Bits.IsBitSet(b0, 6);
            // The low nibble selects the message type: 0 is a request, 1 is a response, and any
            // other value leaves both as None.
            byte msgType = (byte)(b0 & 0x0F);
            if (msgType == 0)
            {
                Request = (Requests)Bits.Get2pos6(b0);
                Response = Responses.None;
            }
            else if (msgType == 1)
            {
                Response = (Responses)Bits.Get2pos6(b0);
                Request = Requests.None;
            }
            else
            {
                Request = Requests.None;
                Response = Responses.None;
            }
            Channels = b1;
            // Only the low three bits of b3 are used, so the id has eleven bits. For example,
            // b2=0x10 and b3=0x0B give 0x310.
            ManucaturerId = (ushort)(b2 | (b3 & 0x07) << 8);
            // Byte 4 holds the device type and byte 5 the function type. This is the reverse of
            // the order in which ToString prints them.
            DevDeviceType = b4;
            DevFunctionType = b5;
            DevRadioType = b6;
        }

        /// <summary>
        /// UserData needs at least seven entries, because indexes 0..6 are written unconditionally.
        /// </summary>
        protected internal override void FillData()
        {
            byte b6 = DevRadioType;
            byte b5 = DevFunctionType;
            byte b4 = DevDeviceType;
            // Only eleven bits of ManucaturerId survive: 0x0F10 gives b3=0x07 and b2=0x10, which
            // ParseData reads back as 0x710.
            byte b3 = (byte)(ManucaturerId >> 8 & 0x7);
            byte b2 = (byte)ManucaturerId;
            byte b1 = Channels;
            byte b0;
            // A Response other than None wins over Request and sets message type 1 in the low
            // nibble. In that branch the response-expected bit is not written. For example,
            // TeachedIn gives 0x11, or 0x91 once bit 7 is set for a bidirectional message.
            if (Response != Responses.None)
            {
                b0 = (byte)((byte)Response << 4 | 0x1);
            }
            else
            {
                // The request branch leaves the low nibble 0, which marks a request; Request None
                // yields 0x30.
                b0 = (byte)((byte)Request << 4);
                // Bit 6 is stored inverted, as ParseData reads it: clear means a response is expected.
                b0 = Bits.SetBit(b0, 6, !ResponseExpected);
            }

            // Bit 7 is applied after either branch, so both requests and responses carry the
            // bidirectional flag.
            b0 = Bits.SetBit(b0, 7, BiDirectional);
            UserData[0] = b0;
            UserData[1] = b1;
            UserData[2] = b2;
            UserData[3] = b3;
            UserData[4] = b4;
            UserData[5] = b5;
            UserData[6] = b6;
            // The base class fills only after the seven user-data bytes are in place.
            base.FillData();
        }

        /// <summary>
        /// Responses are reported before requests, matching FillData's precedence. A channel value
        /// of 0xFF prints as "all channels". The manufacturer id prints in decimal and the device
        /// triple in hex, in radio-function-device order.
        /// </summary>
        public override String ToString()
        {
            StringBuilder sb = new StringBuilder(GetType().Name);
            sb.Append(" id=");
            sb.Append(SenderId);
            sb.Append(" manufacClass: ");
            sb.Append(ManucaturerId);

            if (Response != Responses.None)
            {
                sb.Append(" response");
            }
            else if (ResponseExpected)
            {
                sb.Append(" request(response expected)");
            }
            else
            {
                sb.Append(" request");
            }
            if (BiDirectional)
            {
                sb.Append(" bidirectional");
            }
            if (Channels == 0xFF)
            {
                sb.Append(" all channels");
            }
            else
            {
                sb.Append(" channels=");
                sb.Append(Channels);
            }

            sb.Append(" device: ");
            sb.Append(DevRadioType.ToString("X"));
            sb.Append('-');
            sb.Append(DevFunctionType.ToString("X"));
            sb.Append('-');
            sb.Append(DevDeviceType.ToString("X"));
            return sb.ToString();
        }
    }
}
