/*
 * Holds one sub-telegram entry's tick, dBm and status byte, which RadioSubTelPacket writes and
 * reads as 3 bytes in that order; dBm uses get and set methods instead of a property.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
	public class SubTel
	{
		private byte tick;

		private byte dBm;

		private byte status4bit;

		public virtual byte Tick
		{
			get
			{
				return this.tick;
			}
			set
			{
				this.tick = value;
			}
		}

		public virtual byte GetdBm()
		{
			return this.dBm;
		}

		public virtual void SetdBm(byte dBm)
		{
			this.dBm = dBm;
		}

		public virtual byte Status
		{
			get
			{
				return this.status4bit;
			}
			set
			{
				this.status4bit = value;
			}
		}
	}
}
