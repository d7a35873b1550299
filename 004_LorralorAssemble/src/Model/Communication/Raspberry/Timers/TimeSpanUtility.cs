using System;

namespace Lorralor.Assemble.Model.Communication.Raspberry.Timers
{
    /// <summary>
    /// TimeSpan microseconds helper extension.
    /// </summary>
    public static class TimeSpanUtility
    {
        /// <summary>
        /// Creates a TimeSpan from the specified number of µs(!).
        /// </summary>
        /// <param name="microseconds">Number of µs(!)</param>
        /// <returns>Timespan for specified µs count.</returns>
        public static TimeSpan FromMicroseconds(double microseconds)
        {
            // One tick is 100 ns, so 1 µs is 10 ticks; example: 150 µs gives 1500 ticks. Fractions
            // of a tick are truncated.
            return TimeSpan.FromTicks((long)(microseconds * 10.0));
        }
    }
}
