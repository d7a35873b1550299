using System;
using System.Text;
using Lorralor.Assemble.Model.Common;
using static Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets.UniversalTeachIn;
using Lorralor.Assemble.Model.Ports.Extensions;


namespace Lorralor.Assemble.Model.Communication.EnOcean.common
{
    /// <remarks>
    /// History
    /// <list type="table">
    ///  <listheader>
    ///    <term>Date</term>
    ///    <description>Description</description>
    ///  </listheader>
    ///  <item>
    ///    <term>11.04.2016</term>
    ///    <description>Initial Version</description>
    ///  </item>
    /// </list>
    /// </remarks>
    /// <version>01.00.00.000</version>
    public class AnswerPacket
    {
        #region members
        /// <summary>
        /// Radio type is fixed at construction; only subclasses size UserData.
        /// </summary>
        private EnoceanRadioTypes _radioType;
        private byte[] _userData;
        private bool _sendSMACK;
        #endregion

        #region Constructor

        /// <summary>
        /// Creates a AnswerPacket object
        /// </summary>
        /// <param name="radioType">radio type of the answer</param>
        public AnswerPacket(EnoceanRadioTypes radioType)
        {
            RadioType = radioType;
        }
        #endregion

        /// <summary>
        /// Radio Type for this answer
        /// </summary>
        public EnoceanRadioTypes RadioType
        {
            get { return _radioType; }
            private set { _radioType = value; }
        }

        /// <summary>
        /// User data
        /// </summary>
        public byte[] UserData
        {
            get { return _userData; }
            set { _userData = value; }
        }

        /// <summary>
        /// flag for sending ACK (Smart Ack only)
        /// </summary>
        public bool SendSMACK
        {
            get { return _sendSMACK; }
            protected set { _sendSMACK = value; }
        }
        /// <summary>
        /// Return String Representation
        /// </summary>
        /// <returns>String implementation</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder("AnswerPacket ");
            if (SendSMACK)
            {
                sb.Append("SMACK ");
            }
            sb.Append(RadioType.ToString());
            sb.Append(" Data: ");
            // UserData has no default, so ToString needs it to have been set first.
            ArrayExt.Bytes2HexString(UserData, 0, UserData.Length, sb);
            return sb.ToString();
        }
    }
    /// <summary>
    /// 4 bit answer packet class
    /// </summary>
    /// <remarks>
    /// History
    /// <list type="table">
    ///  <listheader>
    ///    <term>Date</term>
    ///    <description>Description</description>
    ///  </listheader>
    ///  <item>
    ///    <term>11.04.2016</term>
    ///    <description>Initial Version</description>
    ///  </item>
    /// </list>
    /// </remarks>
    /// @version 01.00.00.000
    public class AnswerPacket4BS : AnswerPacket
    {
        /// <summary>
        /// Creates a AnswerPacket4BS object
        /// </summary>
        /// <param name="radioType">must be supported by profile</param>
        public AnswerPacket4BS(EnoceanRadioTypes radioType)
            : base(radioType)
        {
            // The 4BS user data is always 4 bytes.
            UserData = new byte[4];
        }
        /// <summary>
        /// Data Byte 0 of 4BS Packet
        /// </summary>
        public byte Db0
        {
            // The bytes are stored in reverse order: Db3 is UserData[0] and Db0 is UserData[3].
            get { return UserData[3]; }
            set { UserData[3] = value; }
        }
        /// <summary>
        /// Data Byte 1 of 4BS Packet
        /// </summary>
        public byte Db1
        {
            get { return UserData[2]; }
            set { UserData[2] = value; }
        }
        /// <summary>
        /// Data Byte 2 of 4BS Packet
        /// </summary>
        public byte Db2
        {
            get { return UserData[1]; }
            set { UserData[1] = value; }
        }
        /// <summary>
        /// Data Byte 3 of 4BS Packet
        /// </summary>
        public byte Db3
        {
            get { return UserData[0]; }
            set { UserData[0] = value; }
        }
        /// <summary>
        /// Returns whether actual packet type is data (true) or learn (false)
        /// </summary>
        public bool IsData
        {
            // Bit 3 of Db0 set means data; cleared means a learn packet.
            get { return Lorralor.Assemble.Model.Common.Bits.IsBitSet(Db0, 3); }
            set { Db0 = Lorralor.Assemble.Model.Common.Bits.SetBit(Db0, 3, value); }
        }
    }

    /// <summary>
    /// UTE answer packet class
    /// </summary>
    /// <remarks>
    /// History
    /// <list type="table">
    ///  <listheader>
    ///    <term>Date</term>
    ///    <description>Description</description>
    ///  </listheader>
    ///  <item>
    ///    <term>11.04.2016</term>
    ///    <description>Initial Version</description>
    ///  </item>
    /// </list>
    /// </remarks>
    /// @version 01.00.00.000
    public class AnswerPacketUTE : AnswerPacket
    {
        #region Constructor

        /// <summary>
        /// Creates a AnswerPacketUTE object
        /// </summary>
        public AnswerPacketUTE()
            : base(EnoceanRadioTypes.RadioUTI_D4)
        {
            // The UTE payload is always 7 bytes; ParseData and FillData index bytes 0 to 6.
            UserData = new byte[7];
        }
        #endregion

        #region members
        private bool _biDirectional;
        private bool _responseExpected;
        private Requests _request;
        private Responses _response;
        private byte _channels;
        private ushort _manuId;
        private byte _devFunctionType;
        private byte _devDeviceType;
        private byte _devRadioType;
        #endregion

        /// <summary>
        /// Flag for Bi Directional Communication
        /// </summary>
        public bool BiDirectional
        {
            get { return _biDirectional; }
            private set { _biDirectional = value; }
        }
        /// <summary>
        /// Response expected of not? (must be 'no')
        /// </summary>
        public bool ResponseExpected
        {
            get { return _responseExpected; }
            private set { _responseExpected = value; }
        }
        /// <summary>
        /// UTE request class, depends on response=none
        /// </summary>
        public Requests Request
        {
            get { return _request; }
            set { _request = value; }
        }
        /// <summary>
        /// UTE response class
        /// </summary>
        public Responses Response
        {
            get { return _response; }
            set { _response = value; }
        }
        /// <summary>
        /// This field contains information for a bi-directional handshake
        /// indicating which communication channel the learn packet is bound to.
        /// </summary>
        public byte Channels
        {
            get { return _channels; }
            private set { _channels = value; }
        }
        /// <summary>
        /// Manufacturer ID
        /// </summary>
        public ushort ManucaturerId
        {
            get { return _manuId; }
            private set { _manuId = value; }
        }
        /// <summary>
        /// Device function type
        /// </summary>
        public byte DevFunctionType
        {
            get { return _devFunctionType; }
            private set { _devFunctionType = value; }
        }
        /// <summary>
        /// Device device type
        /// </summary>
        public byte DevDeviceType
        {
            get { return _devDeviceType; }
            private set { _devDeviceType = value; }
        }
        /// <summary>
        /// Device radio type
        /// </summary>
        public byte DevRadioType
        {
            get { return _devRadioType; }
            private set { _devRadioType = value; }
        }
        /// <summary>
        /// Parse user data
        /// </summary>
        public void ParseData()
        {
            // Shorter data leaves every property unchanged.
            if (UserData.Length < 7)
                return;
            byte b0 = UserData[0];
            byte b1 = UserData[1];
            byte b2 = UserData[2];
            byte b3 = UserData[3];
            byte b4 = UserData[4];
            byte b5 = UserData[5];
            byte b6 = UserData[6];
            BiDirectional = Common.Bits.IsBitSet(b0, 7);
            // The expected-response flag is stored inverted in bit 6: a cleared bit means a
            // response is expected.
            ResponseExpected = !Common.Bits.IsBitSet(b0, 6);
            // The low nibble selects the command kind: 0 for a request, 1 for a response, and
            // anything else clears both.
            byte reqresp = (byte)(b0 & 0x0F);

            if (reqresp == 0)
            {
                Request = (Requests)Common.Bits.Get2pos6(b0);
                Response = Responses.None;
            }
            else if (reqresp == 1)
            {
                Response = (Responses)Common.Bits.Get2pos6(b0);
                Request = Requests.None;
            }
            else
            {
                //error
                Request = Requests.None;
                Response = Responses.None;
            }
            Channels = b1;
            // The id is 11 bits: b2 gives the low 8 bits and the low 3 bits of b3 give the high
            // bits. For example, b2=0x2A and b3=0x05 give 0x52A, which is 1322.
            ManucaturerId = (ushort)(b2 + ((b3 & 0x07) << 8));
            // Byte 4 is the device type and byte 5 the function type; FillData writes them back in
            // the same order.
            DevDeviceType = b4;
            DevFunctionType = b5;
            DevRadioType = b6;
        }
        /// <summary>
        /// Fill user data with defined parameters
        /// </summary>
        public void FillData()
        {
            byte b0, b1, b2, b3, b5, b4;
            byte b6 = DevRadioType;
            b5 = DevFunctionType;
            b4 = DevDeviceType;
            b3 = (byte)((ManucaturerId >> 8) & 0x07);
            b2 = (byte)ManucaturerId;
            b1 = this.Channels;

            if (Response != Responses.None)
            {//Response is defined
                // The response goes in the high nibble and the low nibble is set to 1, so
                // ParseData reads it back as a response.
                b0 = (byte)(((byte)Response << 4) + 0x01);
            }
            else
            {
                b0 = (byte)((byte)Request << 4);
                // This writes bit 6 inverted from ResponseExpected, matching how ParseData reads the
                // bit.
                b0 = Common.Bits.SetBit(b0, 6, !ResponseExpected);
            }
            // Bit 7 is set last, so it takes precedence over any value shifted in above.
            b0 = Common.Bits.SetBit(b0, 7, BiDirectional);
            UserData[0] = b0;
            UserData[1] = b1;
            UserData[2] = b2;
            UserData[3] = b3;
            UserData[4] = b4;
            UserData[5] = b5;
            UserData[6] = b6;
        }
        /// <summary>
        /// Return String Representation
        /// </summary>
        /// <returns>String implementation</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(GetType().Name);
            sb.Append(" MID ");
            sb.Append(ManucaturerId);
            if (Response != Responses.None)
            {
                sb.Append(" Response");
            }
            else
                if (ResponseExpected)
            {
                sb.Append(" Request");
            }
            else
            {
                sb.Append(" Unidirect.");
            }
            if (BiDirectional)
            {
                sb.Append(" (BI-DIRECTIONAL)");
            }
            // A channel value of 255 is shown as undefined.
            if (Channels == (byte)255)
            {
                sb.Append(" Channel==undefined");
            }
            else
            {
                sb.Append(" Channel==");
                sb.Append(Channels);
            }
            sb.Append(" RORG ");
            sb.Append(DevRadioType.ToString("X2"));
            sb.Append('-');
            sb.Append(DevFunctionType.ToString("X2"));
            sb.Append('-');
            sb.Append(DevDeviceType.ToString("X2"));
            return sb.ToString();
        }
    }
    /// <summary>
    /// VLD Answer packet
    /// </summary>
    /// <remarks>
    /// History
    /// <list type="table">
    ///  <listheader>
    ///    <term>Date</term>
    ///    <description>Description</description>
    ///  </listheader>
    ///  <item>
    ///    <term>11.04.2016</term>
    ///    <description>Initial Version</description>
    ///  </item>
    /// </list>
    /// </remarks>
    /// @version 01.00.00.000
    public class AnswerPacketVLD : AnswerPacket
    {
        /// <summary>
        /// Creates a AnswerPacketVLD object
        /// </summary>
        /// <param name="length">length of the user data</param>
        /// <param name="sendSMACK">flag for sending ACK</param>
        public AnswerPacketVLD(int length, bool sendSMACK)
            : base(EnoceanRadioTypes.RadioVLD_D2)
        {
            // The length is taken as given; a negative value throws.
            UserData = new byte[length];
            SendSMACK = sendSMACK;
        }

        /// <summary>
        /// Creates a AnswerPacketVLD object
        /// </summary>
        /// <param name="length">length of the user data</param>
        public AnswerPacketVLD(int length)
            : this(length, false)
        {
        }
    }

}
