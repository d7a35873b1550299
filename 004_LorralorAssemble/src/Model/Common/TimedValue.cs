/*
 * Stamps a value with its arrival tick, a due tick delay ticks later, and the gap since the
 * previous arrival.
 */
using System;
using Lorralor.Assemble.Model.Ports;

namespace Lorralor.Assemble.Model.Common
{
	[Serializable()]
	public class TimedValue
	{
		public long TicksIn;
		public long DeltaTicks;
		public long TicksOut;
		public DoubleN Value;

		public TimedValue(DoubleN value, long delay, ref long lLastInputTicks)
		{
			TicksIn = DateTime.Now.Ticks;
			TicksOut = TicksIn + delay;
			DeltaTicks = TicksIn - lLastInputTicks;
			// Writes back through ref so the caller's counter becomes the previous arrival for the
			// next TimedValue.
			lLastInputTicks = TicksIn;
			Value = value;
		}
	}
}
