using System;

namespace Lorralor.Assemble.Model.Communication.Raspberry.Timers
{
    /// <summary>
    /// Periodic timer calling Action every Interval after Start.
    /// </summary>
    public interface ITimer
    {
        TimeSpan Interval { get; set; }
        Action Action { get; set; }
        void Start(TimeSpan startDelay);
        void Stop();
    }
}
