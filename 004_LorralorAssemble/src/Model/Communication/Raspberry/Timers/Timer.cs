using System;
using System.Threading;

namespace Lorralor.Assemble.Model.Communication.Raspberry.Timers
{
    /// <summary>
    /// Static functions to surve the rigjt timer object depending on the operating system.
    /// </summary>
    public static class Timer
    {
        /// <summary>
        /// Creates a new timer instance.
        /// </summary>
        /// <returns>High resolution timer on Raspberri Pi, else standard timer.</returns>
        public static ITimer Create()
        {
            // Same board check as the HighResolutionTimer constructor, so the constructor never
            // throws here.
            if (Board.Current.IsRaspberryPi)
                return new HighResolutionTimer();
            return new StandardTimer();
        }

        /// <summary>
        /// Blocks timer and low resolution wait.
        /// </summary>
        /// <param name="time">Time.</param>
        public static void Sleep(TimeSpan time)
        {
            // Negative durations return immediately; Thread.Sleep would throw for most negative
            // values.
            if (time.TotalMilliseconds < 0.0)
                return;
            if (Board.Current.IsRaspberryPi)
                HighResolutionTimer.Sleep(time);
            else
                Thread.Sleep(time);
        }
    }
}
