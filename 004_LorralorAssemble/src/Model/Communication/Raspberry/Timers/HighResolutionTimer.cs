using System;
using System.Linq;
using System.Threading;

namespace Lorralor.Assemble.Model.Communication.Raspberry.Timers
{
    /// <summary>
    /// Version, that is more or less reliable with precise periods of 100µs up to 4295s.
    /// </summary>
    public class HighResolutionTimer : ITimer
    {
        /// <summary>
        /// Average of two back-to-back DateTime.Now.Ticks reads over 1000 samples, truncated to
        /// int; it is subtracted from each nanosleep request.
        /// </summary>
        readonly static int NanosleepOverheadInNanoseconds = CalculateTimerOverhead();

        TimeSpan startDelay;
        TimeSpan interval;
        Action action;
        Thread t;

        /// <summary>
        /// Initializes a new instance of the <see cref="HighResolutionTimer"/> class.
        /// </summary>
        /// <exception cref="NotSupportedException">Raspberri Pi required.</exception>
        public HighResolutionTimer()
        {
            if (!Board.Current.IsRaspberryPi)
                throw new NotSupportedException("Raspberri Pi required.");
        }

        /// <summary>
        /// Gets or sets the interval. Min 100µs (0.1ms), max 4294.967s (71,5min)
        /// </summary>
        /// <value>The interval from 100µs up to 4294.967 seconds.</value>
        public TimeSpan Interval
        {
            get
            {
                return interval;
            }
            set
            {
                // 4294967 ms is about 4295 s, the upper bound named in the summary.
                if (value.TotalMilliseconds > 4294967.0)
                    throw new ArgumentOutOfRangeException(nameof(Interval), interval, "Interval is too big.");
                interval = value;
            }
        }

        /// <summary>
        /// Gets or sets the action. If null or set null the Timer will stop.
        /// </summary>
        /// <value>The action.</value>
        public Action Action
        {
            get { return action; }
            set
            {
                if (value == null)
                    Stop();
                action = value;
            }
        }

        /// <summary>
        /// Picks the wait strategy by length: 100 ms or more uses Thread.Sleep, above 0.45 ms uses
        /// native nanosleep, anything shorter busy-waits on the clock.
        /// </summary>
        public static void Sleep(TimeSpan delay)
        {
            long startTime = DateTime.UtcNow.Ticks;
            decimal millisecondsDelay = (decimal)delay.TotalMilliseconds;
            if (millisecondsDelay >= 100)
                Thread.Sleep(delay);
            else if (millisecondsDelay > 0.450m)
            {
                NanoSleep.TimeSpec nsin = new NanoSleep.TimeSpec();
                NanoSleep.TimeSpec nsout = new NanoSleep.TimeSpec();
                nsin.Seconds = new IntPtr(0);
                // Example: a 0.5 ms delay requests 500000 ns minus the measured overhead; tv_sec
                // stays 0, so this branch only handles delays under 100 ms.
                nsin.Nanoseconds = new IntPtr((long)(millisecondsDelay * 1000000) - NanosleepOverheadInNanoseconds);
                NanoSleep.Sleep(ref nsin, ref nsout);
            }
            else
                while ((DateTime.UtcNow.Ticks - startTime) * 0.0001m < millisecondsDelay) ;
        }


        /// <summary>
        /// Starts the Timer. Cyclic repeat with delay given by <see cref="Interval"/>.
        /// </summary>
        /// <param name="startDelay">Start delay. Max 4294.967s (71,5min).</param>
        /// <exception cref="ArgumentOutOfRangeException">startDelay = Startup delay is too big. Max 4294.967s</exception>
        public void Start(TimeSpan startDelay)
        {
            if (startDelay.TotalMilliseconds > 4294967.0)
                throw new ArgumentOutOfRangeException(nameof(startDelay), startDelay, "Startup delay is too big.");
            lock (this)
            {
                // A second Start while the loop thread exists is ignored; the start delay of that
                // call is not stored.
                if (t != null)
                    return;
                this.startDelay = startDelay;
                t = new Thread(Loop);
                t.Start();
            }
        }

        /// <summary>
        /// Stops the timer, but not immediately! No action after this call.
        /// !But:!
        /// Action() will be called if it has been called before
        /// Interval() will not be changed
        /// StartDelay will be lost
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                if (t == null)
                    return;
                // Stop called from inside the action runs on the loop thread itself, so it is not
                // aborted; clearing t ends the loop after the current cycle.
                if (t != Thread.CurrentThread)
                    t.Abort();
                t = null;
            }
        }

        // Loop for High Resolution Timer
        void Loop()
        {
            // The loop keeps running only while t still refers to the thread it started with, so a
            // Stop followed by a new Start ends the old loop.
            Thread loopT = t;
            Sleep(startDelay);
            while (loopT == t)
            {
                (Action ?? DoNothing)();
                Sleep(interval);
            }
        }

        void DoNothing()
        {
            ;
        }

        /// <summary>
        /// Returns ticks (100 ns units), not nanoseconds, although the result is used as
        /// nanoseconds.
        /// </summary>
        static int CalculateTimerOverhead()
        {
            return Enumerable.Range(0, 1000).Aggregate(0L, (delay, i) =>
            {
                return delay + (DateTime.Now.Ticks - DateTime.Now.Ticks);
            }, total => (int)(total / 1000));
        }
    }
}
