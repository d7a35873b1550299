using System;
using System.Threading;

namespace Lorralor.Assemble.Model.Compatibility
{
    /// <summary>
    /// One-shot timer: Start(int) fires after the given milliseconds, Start(long) at the given
    /// DateTime ticks. StartTicks is the time it fires at; IsRunning is cleared before the callback.
    /// </summary>
    public class TimerMfc : IDisposable
    {
        public string Name;

        public bool IsRunning;

        private long _startTicks;
        private readonly TimerCallback _callback;
        private readonly object _state;
        private readonly int _period;
        private Timer _timer;

        public TimerMfc(TimerCallback callback, object state) : this(callback, state, Timeout.Infinite, Timeout.Infinite)
        {
        }

        public TimerMfc(TimerCallback callback, object state, int dueTime, int period)
        {
            _callback = callback;
            _state = state;
            _period = period;
            _timer = new Timer(OnTimer, null, Timeout.Infinite, Timeout.Infinite);
            if (dueTime != Timeout.Infinite)
                Start(dueTime);
        }

        public long StartTicks
        {
            get { return _startTicks; }
        }

        public void Start(int dueTimeMs)
        {
            Start(DateTime.Now.Ticks + dueTimeMs * TimeSpan.TicksPerMillisecond);
        }

        public void Start(long startTicks)
        {
            lock (this)
            {
                _startTicks = startTicks;
                IsRunning = true;
                Arm();
            }
        }

        public void Stop()
        {
            lock (this)
            {
                IsRunning = false;
                if (_timer != null)
                    _timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private void Arm()
        {
            long ms = (_startTicks - DateTime.Now.Ticks + TimeSpan.TicksPerMillisecond - 1) / TimeSpan.TicksPerMillisecond;
            if (_timer != null)
                _timer.Change(Math.Max(0, Math.Min(ms, 0xFFFFFFFEL)), _period);
        }

        private void OnTimer(object unused)
        {
            lock (this)
            {
                if (!IsRunning && _period == Timeout.Infinite)
                    return;
                // Timer waits are limited to ~49 days; a later start time is re-armed here.
                if (DateTime.Now.Ticks < _startTicks)
                {
                    Arm();
                    return;
                }
                IsRunning = _period != Timeout.Infinite;
            }
            _callback(_state);
        }

        public void Dispose()
        {
            lock (this)
            {
                IsRunning = false;
                if (_timer != null)
                    _timer.Dispose();
                _timer = null;
            }
        }
    }
}
