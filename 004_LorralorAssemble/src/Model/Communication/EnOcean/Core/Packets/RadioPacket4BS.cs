/*
 * Four-byte radio telegram whose user data is kept as Db3, Db2, Db1 and Db0 in that wire order,
 * with the data flag in bit 3 of Db0. ParseData lets the base split the payload first and then
 * reads the four bytes out of UserData. FillData goes the other way and rebuilds UserData before
 * the base builds the payload.
 */
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Communication.EnOcean.common;
using Lorralor.Assemble.Model.Ports.Extensions;
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
    public class RadioPacket4BS : RadioPacket, IParseData4, IParseData1, IParseData0, IParseBase, IBasicPacket
    {
        private byte db0;

        private byte db1;

        private byte db2;

        private byte db3;

        private bool isData;

        public RadioPacket4BS(ESP3RawPacket rawPacket) : base(rawPacket)
        {
        }

        /// <summary>
        /// Packets built for sending default to data telegrams; the caller chooses the radio type.
        /// </summary>
        public RadioPacket4BS(EnoceanId senderId, EnoceanRadioTypes radioType, EnoceanId destinationId) : base(senderId, destinationId)
        {
            this.RadioType = radioType;
            this.IsData = true;
        }

        public byte Db0
        {
            get
            {
                return this.db0;
            }
            set
            {
                this.db0 = value;
            }
        }

        public byte Db1
        {
            get
            {
                return this.db1;
            }
            set
            {
                this.db1 = value;
            }
        }

        public byte Db2
        {
            get
            {
                return this.db2;
            }
            set
            {
                this.db2 = value;
            }
        }

        public byte Db3
        {
            get
            {
                return this.db3;
            }
            set
            {
                this.db3 = value;
            }
        }

        public bool IsData
        {
            get
            {
                return this.isData;
            }
            set
            {
                this.isData = value;
            }
        }

        /// <summary>
        /// Needs UserData to hold at least four bytes, which means a payload of at least 10 bytes.
        /// </summary>
        protected internal override void ParseData()
        {
            base.ParseData();
            // Db3 is the first byte on the wire and Db0 the last.
            this.Db3 = base.UserData[0];
            this.Db2 = base.UserData[1];
            this.Db1 = base.UserData[2];
            this.Db0 = base.UserData[3];
            // IsData is taken from Db0 only after Db0 has been set.
            this.IsData = Bits.IsBitSet(this.Db0, 3);
        }

        protected internal override void FillData()
        {
            // Bit 3 of Db0 is overwritten from IsData, so any value set directly in that bit of
            // Db0 is replaced.
            this.Db0 = Bits.SetBit(this.Db0, 3, this.IsData);
            base.UserData = new byte[]
            {
                this.Db3,
                this.Db2,
                this.Db1,
                this.Db0
            };
            // Called last because the base sizes and copies the payload from UserData.
            base.FillData();
        }

        public override string ToString()
        {
            return base.ToString() + string.Format(ce.zs(1204829880), new object[]
            {
                this.Db0,
                this.Db1,
                this.Db2,
                this.Db3,
                this.IsData
            });
        }
    }
}
