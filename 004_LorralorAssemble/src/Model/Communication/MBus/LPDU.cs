/*
 * Validates and splits one received M-Bus link-layer frame. Parse recognises single-character,
 * short and long frames by their first byte. For long frames it checks the lengths, the checksum
 * and the end byte. It then records the C and A fields, the APDU window and the mode derived from
 * the CI byte. The getters throw until a Parse call has succeeded, and GetAPDU hands the APDU
 * window to callers as a ByteBuffer over the same array.
 */
using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.MBus
{
    public class LPDU
    {
        public enum MSG_TYPE
        {

            SIMPLE_CHAR = 1, SHORT_MSG = 2, CTR_MSG = 3, LONG_MSG = 4, UNKNOWN = 5
        };





        /// <summary>
        /// Lists the three first bytes that Parse accepts: single character, long frame and short
        /// frame.
        /// </summary>
        public static byte[] STARTZEICHEN = { 0xE5, 0x68, 0x10 };
        public const byte MSG_OK = 0xE5;
        public const byte MSG_LONG = 0x68;
        public const byte MSG_SHORT = 0x10;
        public const byte MSG_END = 0x16;
        /// <summary>
        /// C-field values that MBus.ReadMeter sends in short frames.
        /// </summary>
        public const int CMD_INIT = 0x40;
        public const int CMD_RD1 = 0x7B;
        public const int CMD_RD2 = 0x5B;

        private LPDU.MSG_TYPE MsgType;
        public byte CField;
        public short CiField;
        public byte AField;
        public short Length;
        public short Checksum;
        /// <summary>
        /// Stays MODE1 unless a CI byte of 0x76 or 0x77 is found.
        /// </summary>
        public int CiMode;
        protected byte[] RecvData;
        /// <summary>
        /// Marks the APDU window inside RecvData, which begins at the CI byte.
        /// </summary>
        protected int ApduStart;
        protected int ApduLength;
        private bool ValidMessage;


        public LPDU(byte[] lpdu)
        {
            RecvData = lpdu;
            ValidMessage = false;
        }

        public ByteBuffer GetAPDU()
        {
            if (!(ValidMessage))
            {
                throw new Exception("No valid message received");
            }
            return new ByteBuffer(RecvData, ApduStart, ApduLength);
        }

        public byte GetAField()
        {
            if (!(ValidMessage))
            {
                throw new Exception("No valid message received");
            }
            return AField;
        }

        public byte GetCField()
        {
            if (!(ValidMessage))
            {
                throw new Exception("No valid message received");
            }
            return CField;
        }

        public LPDU.MSG_TYPE GetMsgType()
        {
            if (!(ValidMessage))
            {
                throw new Exception("No valid message received");
            }
            return MsgType;
        }

        /// <summary>
        /// Clears ValidMessage first, so a failed parse invalidates any earlier result. Every
        /// failure returns a ComPortCommandError result.
        /// </summary>
        public ResultInfo Parse()
        {


            int DataLength;
            ValidMessage = false;
            switch (RecvData[0])
            {
                case MSG_LONG:
                    MsgType = MSG_TYPE.LONG_MSG;
                    // The long frame layout is 0x68, L, L, 0x68, then L data bytes, a checksum and
                    // 0x16, so the array must be exactly L+6 bytes long.
                    if (RecvData[3] != MSG_LONG)
                    {
                        return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { "Invalid M-Bus Header byte 3" }, true);
                    }
                    DataLength = RecvData[1];
                    if (DataLength != (RecvData.Length - 6))
                    {
                        return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { "Invalid M-Bus DataLength Length in Header is " + DataLength.ToString() + " but should be " + RecvData.Length.ToString() }, true);
                    }
                    if (DataLength != RecvData[2])
                    {
                        return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { "M-Bus Header Length is invalid" }, true);
                    }
                    // The checksum is the byte sum, modulo 256, of the L data bytes starting at
                    // index 4. For example, data 0x08 0x01 0x72 gives 0x7B.
                    byte sum = 0;
                    for (int i = 4; i < 4 + DataLength; i++)
                    {
                        sum = unchecked((byte)(sum + RecvData[i]));
                    }
                    if ((sum != RecvData[4 + DataLength]) || (RecvData[5 + DataLength] != MSG_END))
                    {
                        return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { "M-Bus Checksum or End byte is invalid" }, true);
                    }
                    CField = RecvData[4];
                    AField = RecvData[5];
                    // The C and A fields are the first two data bytes, so the APDU covers the
                    // remaining L-2 bytes from index 6, CI byte included.
                    ApduLength = DataLength - 2;
                    ApduStart = 6;
                    break;
                case MSG_SHORT:
                    MsgType = MSG_TYPE.SHORT_MSG;
                    // Short frames take C and A from bytes 1 and 2 and carry no APDU.
                    CField = RecvData[1];
                    AField = RecvData[2];
                    ApduLength = 0;
                    break;
                case MSG_OK:
                    MsgType = MSG_TYPE.SIMPLE_CHAR;
                    // A single-character frame must be exactly one byte.
                    if (RecvData.Length > 1)
                    {
                        return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { "LPDU Simple Char Length is invalid" }, true);
                    }
                    break;
                default:
                    MsgType = MSG_TYPE.UNKNOWN;
                    return new ResultInfo(SystemMessageId.ComPortCommandError, new string[] { "Invalid M-Bus Header byte 3" }, true);
            }
            this.CiMode = MBusConst.MODE1;
            // Only a frame of at least seven bytes has a CI byte at index 6. Values 0x70 to 0x73
            // keep MODE1, 0x76 and 0x77 select MODE2, and any other value leaves MODE1.
            if (RecvData.Length >= 7)
            {
                CiField = RecvData[6];

                if ((CiField == 0x70) || (CiField == 0x71) || (CiField == 0x72) || (CiField == 0x73))
                {

                    this.CiMode = MBusConst.MODE1;
                }
                else if ((CiField == 0x76) || (CiField == 0x77))
                {
                    this.CiMode = MBusConst.MODE2;
                }
            }
            ValidMessage = true;
            return ResultInfo.OK;
        }

        public string ToString()
        {
            return Util.ComposeHexStringFromByteArray(RecvData);
        }

    }

}
