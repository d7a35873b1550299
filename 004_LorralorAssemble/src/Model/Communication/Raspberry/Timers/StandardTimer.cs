using System;
using System.Threading;

namespace Lorralor.Assemble.Model.Communication.Raspberry.Timers
{
    /// <summary>
    /// Standard timer, minimal resolution is quite 1ms.
    /// </summary>
    public class StandardTimer : ITimer
    {
        TimeSpan interval;
        Action action;
        bool started = false;

        System.Threading.Timer timer;

        /// <summary>
        /// Gets or sets the interval. Min 1ms.
        /// </summary>
        /// <value>The interval from 1ms up to 2.147.483.648s</value>
        public TimeSpan Interval
        {
            get
            {
                return this.interval;
            }
            set
            {
                this.interval = value;
                // Changing Interval while running restarts the timer with the new interval.
                if (started)
                {
                    Stop();
                    Start(TimeSpan.Zero);
                }
            }
        }

        /// <summary>
        /// Gets or sets the action. If null or set null the Timer will stop.
        /// </summary>
        /// <value>The action.</value>
        public Action Action
        {
            get
            {
                return this.action;
            }
            set
            {
                if (value == null)
                    Stop();
                this.action = value;
            }
        }

        /// <summary>
        /// Starts the Timer. Cyclic repeat with delay given by <see cref="Interval"/>.
        /// </summary>
        /// <param name="startDelay">Start delay.</param>
        public void Start(TimeSpan startDelay)
        {
            lock (this)
            {
                // Start on a running timer, or with an interval under 1 ms, stops the timer
                // instead of starting it.
                if (started || interval.TotalMilliseconds < 1.0)
                {
                    Stop();
                    return;
                }
                started = true;
                // The timer repeats with period interval after startDelay; OnTick runs on a
                // thread-pool thread.
                timer = new System.Threading.Timer(new TimerCallback(OnTick), null, startDelay, interval);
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
                if (!started)
                    return;
                started = false;
                // Dispose does not wait for a callback already running, so the action can still
                // run once after Stop.
                timer.Dispose();
                timer = null;
            }
        }

        void DoNothing()
        {
        }

        void OnTick(object c)
        {
            (Action ?? DoNothing)();
        }
    }
}
