/*
 * Decodes the teach-in fields of a four-byte radio telegram and builds the matching teach-in
 * reply. The constructor splits Db3, Db2 and Db1 into function type, device type and manufacturer
 * id, and reads two flags from Db0, all into privately set properties. It keeps the request so
 * that CreateAnswer can copy its radio type and first three data bytes, and ToString can print its
 * radio type. A null request throws in the constructor at the first data-byte read.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    using System;
    using System.Text;
    using Lorralor.Assemble.Model.Communication.EnOcean.common;
    using Lorralor.Assemble.Model.Common;
    using Lorralor.Assemble.Model.Communication.EnOcean.Packet;

    public class TeachIn
    {
        #region Enumerators

        /// <summary>
        /// Chosen from bit 7 of Db0: set gives DIRECT, clear gives BROADCAST.
        /// </summary>
        public enum LearnTypes : byte
        {
            BROADCAST = 0,
            DIRECT = 1,
        }

        /// <summary>
        /// Chosen from bit 5 of Db0: set gives Result, clear gives Query.
        /// </summary>
        public enum LearnStati : byte
        {
            Query = 0,
            Result = 1,
        }

        public enum LearnResults : byte
        {
            Ignored = 0,
            Stored = 1,
        }
        
        public enum EepResults : byte
        {
            NotSupported = 0,
            Supported = 1,
        }

        #endregion 

        private byte _functionType;
        private byte _deviceType;
        private ushort _manufacturerId;
        private LearnTypes _learnType;
        private LearnStati _learnState;

        private IParseData4 _packet;

        public TeachIn(IParseData4 request)
        {
            Packet = request;
            // The function type is the top six bits of Db3, so Db3=0x05 gives 0x01.
            FunctionType = (byte)(request.Db3 >> 2);
            // The device type is seven bits: the low two bits of Db3 become bits 6..5 and the top
            // five bits of Db2 follow. For example, Db3=0x05 and Db2=0x28 give (1<<5)+5 = 0x25.
            DeviceType = (byte)(((request.Db3 & 0x03) << 5) + (request.Db2 >> 3));
            // The manufacturer id is eleven bits: the low three bits of Db2 are the high part and
            // Db1 is the low byte. For example, Db2=0x2B and Db1=0x10 give 3*256+0x10 = 0x310.
            ManufacturerId = ((ushort)(request.Db1 + 256 * (request.Db2 & 0x07)));
            LearnType = Lorralor.Assemble.Model.Common.Bits.IsBitSet(request.Db0, 7) ? LearnTypes.DIRECT : LearnTypes.BROADCAST;
            LearnState = Lorralor.Assemble.Model.Common.Bits.IsBitSet(request.Db0, 5) ? LearnStati.Result : LearnStati.Query;
        }

        public byte FunctionType
        {
            get
            {
                return _functionType;
            }
            private set
            {
                _functionType = value;
            }
        }

        public byte DeviceType
        {
            get
            {
                return _deviceType;
            }
            private set
            {
                _deviceType = value;
            }
        }

        public ushort ManufacturerId
        {
            get
            {
                return _manufacturerId;
            }
            private set
            {
                _manufacturerId = value;
            }
        }

        public LearnTypes LearnType
        {
            get
            {
                return _learnType;
            }
            private set
            {
                _learnType = value;
            }
        }

        public LearnStati LearnState
        {
            get
            {
                return _learnState;
            }
            private set
            {
                _learnState = value;
            }
        }

        /// <summary>
        /// Kept only so that CreateAnswer and ToString can read the request again after
        /// construction.
        /// </summary>
        private IParseData4 Packet
        {
            get
            {
                return _packet;
            }
            set
            {
                _packet = value;
            }
        }


        /// <summary>
        /// The reply echoes Db3..Db1 unchanged, so it carries the same function, device type and
        /// manufacturer id. In Db0, bits 7 and 4 are always set, bit 6 is set only when eepResult
        /// is Supported, and bit 5 only when learnResult is Stored. Bits 0..3 keep whatever value
        /// the new AnswerPacket4BS starts with, because each SetBit call changes one bit of the
        /// previous Db0 value.
        /// </summary>
        public AnswerPacket4BS CreateAnswer(EepResults eepResult, LearnResults learnResult)
        {
            AnswerPacket4BS answer = new AnswerPacket4BS(Packet.RadioType);
            answer.Db3 = Packet.Db3;
            answer.Db2 = Packet.Db2;
            answer.Db1 = Packet.Db1;
            answer.IsData = false;
            answer.Db0 = Bits.SetBit(answer.Db0, 7, true);
            answer.Db0 = Bits.SetBit(answer.Db0, 6, eepResult == EepResults.Supported);
            answer.Db0 = Bits.SetBit(answer.Db0, 5, learnResult == LearnResults.Stored);
            answer.Db0 = Bits.SetBit(answer.Db0, 4, true);
            return answer;
        }

        /// <summary>
        /// Numbers print in hex without padding, so function 1, device 0x25 and manufacturer 0x310
        /// appear as "-1-25 Manuf ID: 310".
        /// </summary>
        public override String ToString()
        {
            StringBuilder sb = new StringBuilder("[TEACHIN] ");
            sb.Append(Packet.RadioType);
            sb.Append('-');
            sb.Append(FunctionType.ToString("X"));
            sb.Append('-');
            sb.Append(DeviceType.ToString("X"));
            sb.Append(" Manuf ID: ");
            sb.Append(ManufacturerId.ToString("X"));
            sb.Append(" LearnType: ");
            sb.Append(LearnType);
            sb.Append(" LearnState: ");
            sb.Append(LearnState);
            return sb.ToString();
        }
    }
}
