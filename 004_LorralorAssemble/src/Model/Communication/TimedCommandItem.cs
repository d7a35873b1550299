using Lorralor.Assemble.Model.Common;
using System;
using Lorralor.Assemble.Model.Compatibility;
using System.Collections;
using System.Runtime.InteropServices;

namespace Lorralor.Assemble.Model.Communication
{
    /// <summary>
    /// Describes a command with delay.
    /// </summary>
    public class TimedCommandItem
    {
        /// <summary>
        /// Start ticks.
        /// </summary>
        private long startTicks;
        /// <summary>
        /// Duration to wait in ticks.
        /// </summary>
        private long delayTicks;

        /// <summary>
        /// Duration to wait.
        /// </summary>
        private long delayMS;

        /// <summary>
        /// Time in ms if repeats
        /// </summary>
        public int RepeatMS = 0;

        /// <summary>
        /// Optional object argument for callback.
        /// </summary>
        public object Argument = null;

        /// <summary>
        /// Command to execute.
        /// </summary>
        public DelegateTimedCommand Command = null;

        /// <summary>
        /// Is the command in the Queue?
        /// </summary>
        public bool InQueue = false;

        /// <summary>
        /// Trace the Timed actions.
        /// </summary>
        public bool Trace = false;

        /// <summary>
        /// Name of the command for Tracing purpose.
        /// </summary>
        public string Name = string.Empty;

        /// <summary>
        /// Describes a command with delay.
        /// </summary>
        public TimedCommandItem(long iDelayMS, DelegateTimedCommand command, object argument) : this(iDelayMS, -1, command, argument)
        {
        }

        /// <summary>
        /// Describes a command with delay.
        /// </summary>
        public TimedCommandItem(long iDelayMS, int iRepeatMS, DelegateTimedCommand command, object argument)
        {
            // The delay is converted at 10,000 ticks per millisecond and the start is fixed now.
            // For example, 1500 ms gives a start 15,000,000 ticks after the current time.
            delayMS = iDelayMS;
            delayTicks = delayMS * TimeSpan.TicksPerMillisecond;
            startTicks = DateTime.Now.Ticks + delayTicks;
            RepeatMS = iRepeatMS;
            Argument = argument;
            Command = command;
        }


        /// <summary>
        /// Describes a command with time.
        /// </summary>
        public TimedCommandItem(DateTime dStart, DelegateTimedCommand command, object argument) : this(dStart, -1, command, argument)
        {
        }

        /// <summary>
        /// Describes a command with time.
        /// </summary>
        private TimedCommandItem(DateTime dStart, int iRepeatMS, DelegateTimedCommand command, object argument)
        {
            // Only the public overload reaches this constructor, and it passes -1 for iRepeatMS.
            // dStart is compared with DateTime.Now ticks, so it is taken as local time whatever
            // its Kind. A start in the past gives a negative delay, and delayMS truncates toward
            // zero, so 15,000 ticks gives 1 ms.
            startTicks = dStart.Ticks;
            delayTicks = dStart.Ticks - DateTime.Now.Ticks;
            delayMS = delayTicks / TimeSpan.TicksPerMillisecond;
            RepeatMS = iRepeatMS;
            Argument = argument;
            Command = command;
        }
        
        /// <summary>
        /// Start ticks.
        /// </summary>
        public long StartTicks { get { return startTicks; } }
        
        /// <summary>
        /// Duration to wait.
        /// </summary>
        public long DelayTicks { get { return delayTicks; } }

        /// <summary>
        /// Delay in ms
        /// </summary>
        public long DelayMS
        {
            get => delayMS;
            set
            {
                // Setting the delay recomputes delayTicks but leaves startTicks untouched. The
                // scheduled start moves only through SetStartTicksIntern.
                delayMS = value;
                delayTicks = delayMS * TimeSpan.TicksPerMillisecond;
            } // set
        }

        /// <summary>
        /// Is command executing
        /// </summary>
        public bool IsExecuting { get => isExecuting; set => isExecuting = value; }
        private bool isExecuting = false;

        /// <summary>
        /// Object as a string.
        /// </summary>
        public override string ToString()
        {
            return Name + "->" + ConvertExt.Ticks2String(StartTicks);
        }

        #region internal

        /// <summary>
        /// Sets the <see cref="StartTicks">start tick counter</see> to a specific
        /// value. This method must <b>only</b> by used internally.
        /// </summary>
        /// <param name="ticks">Tick counter.</param>
        public void SetStartTicksIntern(long ticks)
        {
            // Nothing ties this to DelayTicks, so the caller passes the absolute tick value.
            startTicks = ticks;
        }
        #endregion
    }
}
