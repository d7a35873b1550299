/*
 * Converts a TimeSpan to seconds: each tick is 100 ns, so ticks times 1e-7.
 */
using System;

namespace Lorralor.Assemble.Model.Common
{
	public class TimeSpanExt
	{
		public TimeSpanExt()
		{
		}

		public static double GetTotalSeconds(System.TimeSpan timespan)
		{
			return (0.0000001 * timespan.Ticks);
		}
	}
}
