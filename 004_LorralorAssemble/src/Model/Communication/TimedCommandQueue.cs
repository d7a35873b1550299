/*
 * Keeps command items in an array sorted by start time in ticks and runs each item's Command with
 * its Argument once that time arrives. Enqueue and change calls place or move items by shifting
 * neighbours. Execute then arms one of two alternating timers for the head item's start time. The
 * timer callback takes the due items under the lock, moves repeating ones to their next time,
 * removes one-shot ones, rearms the timer and runs the commands after releasing the lock. No timer
 * is armed until Start. Stop empties the queue, and On_after_suspend and Resume pause and restart
 * execution.
 */
using System;
using System.Threading;

using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Common;

namespace Lorralor.Assemble.Model.Communication
{
    /// <summary>
    /// TimedCommandQueue 的摘要说明。
    /// 此队列，所有操作串行，无重入
    /// </summary>
    public class TimedCommandQueue : IDisposable
    {

        #region 成员字段
        /// <summary>
        /// 是否输出这个命令队列的跟踪信息
        /// </summary>
        public bool Trace;

        /// <summary>
        /// Set by Start and Resume, and after every command finishes, in ExecuteCommandItem's
        /// finally block.
        /// </summary>
        protected DateTime _lastCommandTime;

        /// <summary>
        /// Occupied slots 0 to _iCount-1 are kept in ascending StartTicks order, so index 0 is the
        /// next item to run.
        /// </summary>
        protected TimedCommandItem[] _commandItems;
        /// <summary>
        /// Number of occupied leading slots in _commandItems.
        /// </summary>
        protected int _iCount = 0;
                
        /// <summary>
        /// Points at _timerOld or _timerNew; Execute switches it to the other one each time it
        /// rearms.
        /// </summary>
        private TimerMfc _timer;

        private TimerMfc _timerOld;

        private TimerMfc _timerNew;
                
        /// <summary>
        /// Guards the array, the count and the timer switch; taken through MonitorExt.Enter2 and
        /// released with Monitor.Exit.
        /// </summary>
        TraceLockObject _lock = new TraceLockObject("TimedCommandQueueLock");

        protected SchemaMfc _schema;

        /// <summary>
        /// Holds the "TimedCommandQueue." prefix plus the caller's name, and is used only in trace
        /// and start/stop messages.
        /// </summary>
        protected string _QueueName;
        /// <summary>
        /// Set by Start and cleared by Stop; while false, Execute arms nothing and
        /// ExecuteCommandItem_inner runs nothing.
        /// </summary>
        private bool _Started;
        /// <summary>
        /// While true, timer callbacks return without dequeuing, so due items stay queued until
        /// Resume.
        /// </summary>
        private bool _Suspending;

        #endregion

        #region 构造函数
        /// <summary>
        /// Initializes a new instance of the <see cref="TimedCommandQueue"/> class.
        /// </summary>
        /// <param name="schema">The schema.</param>
        /// <param name="queueName">队列名称</param>
        public TimedCommandQueue(SchemaMfc schema,string queueName)
        {
            // For example, queueName "Poll" gives "TimedCommandQueue.Poll".
            this._QueueName = "TimedCommandQueue."+queueName;

            this._schema = schema;

            // Both timers call On_Timer, which ignores the null state argument.
            _timerOld = new TimerMfc(new TimerCallback(On_Timer), null);
            _timerNew = new TimerMfc(new TimerCallback(On_Timer), null);
            _timerOld.Name = "_timerOld";
            _timerNew.Name = "_timerNew";
            _timer = _timerOld;

            // Initial capacity; resizeCommandQueue adds 1000 slots whenever the array fills.
            _commandItems = new TimedCommandItem[1000];
        }

        #endregion

        #region 属性
        /// <summary>
        /// 队列中最近一个命令项的开始时间
        /// </summary>
        public DateTime LastCommandTime
        {
            get { return _lastCommandTime; }
            set
            {
                _lastCommandTime = value;
            }
        }

        /// <summary>
        /// 设置队列的名字。此名字只用于在Trace消息中标记某个队列。不会起其他任何作用。
        /// 例如：
        ///        SetName("PollMonitorTimedCommandQueue " + Model.Name);
        /// </summary>
        /// <param name="name">队列名</param>
        public void SetName(string name)
        {
            this._QueueName = "TimedCommandQueue." + name;
        }
        #endregion

        #region 方法

        #region 启动和停止
        /// <summary>
        /// Items enqueued before Start are already sorted but get no timer until the Execute call
        /// here.
        /// </summary>
        public void Start()
        {
            if (Trace)
                MsgMfc.SendMessage(this._schema, SystemMessageId.Started, new string[1] { this._QueueName });

            this._lastCommandTime = System.DateTime.Now;

            this._Started = true;

            Execute();
        }

        /// <summary>
        /// Under the lock, marks the queue stopped, stops the current timer and removes every item,
        /// which clears each item's InQueue flag; any exception is reported instead of rethrown.
        /// </summary>
        public void Stop()
        {
            MonitorExt.Enter2(_lock, _schema);
            try
            {
                this._Started = false;

                _timer.Stop();

                // Each Remove(0) shifts the remaining items left by one, so the loop ends when the
                // count reaches zero.
                while (_iCount > 0)
                {
                    Remove(0);
                }

                if (Trace)
                    MsgMfc.SendMessage(this._schema, SystemMessageId.Stopped, new string[1] { this._QueueName });

            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(this._schema, "TimedCommandQueue.Stop.Exception", ex);
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }
        #endregion

        /// <summary>
        /// On_after_suspend
        /// </summary>
        internal void On_after_suspend()
        {
            // Armed timers still fire, but ExecuteCommandItem_inner returns early, leaving the
            // items queued.
            _Suspending = true;
        }

        internal void Resume()
        {
            this._lastCommandTime = System.DateTime.Now;

            _Suspending = false;

            // Clears the timer state only through Execute. Items whose time passed during
            // suspension have start ticks at or before now, so Execute starts the timer with 0 for
            // them.
            Execute();
        }

        /// <summary>
        /// 串行化以当前时间为基准。一定要再进行多项设备联合控制之前调用本函数，进行串行化控制。
        /// </summary>
        internal void On_Start_Serilize(long ticks)
        {
            // Adds the same ticks to every queued item, so their relative order is unchanged and
            // no reheap is needed. For example, 10,000,000 ticks delays each item by one second.
            MonitorExt.Enter2(_lock, _schema);

            try
            {
                for (int i = 0; i < _iCount; i++)
                {
                    if (_commandItems[i] != null)
                        _commandItems[i].SetStartTicksIntern(_commandItems[i].StartTicks + ticks);
                }
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Enqueues the specified item.
        /// </summary>
        /// <param name="item">The item.</param>
        public void EnqueueWithDelay(TimedCommandItem item)
        {
            // An item that is already queued is ignored here; EnqueueTicks must be used to move
            // it. Its start becomes now plus DelayTicks.
            if (!item.InQueue)
                EnqueueTicks(item, System.DateTime.Now.Ticks + item.DelayTicks);
        }

        /// <summary>
        /// 按绝对时间插入，对既成事实进行的处理
        /// </summary>
        /// <param name="item">预约项目</param>
        /// <param name="ticks"></param>
        public void EnqueueTicks(TimedCommandItem item, long ticks)
        {
            if (this._schema == null)
                return;

            // Items are accepted only while the schema is running or starting; otherwise they are
            // dropped, with a trace if Trace is set.
            if (!this._schema.IsRunning && !this._schema.IsStarting)
            {
                if (Trace)
                    MsgMfc.SendTraceMessage(this._schema, this._QueueName + " EnqueueTicks error no durning " + item.ToString());
                return;
            }

            MonitorExt.Enter2(_lock, _schema);

            try
            {
                // The new start is stored before branching, so both the move path and the add path
                // sort by it.
                item.SetStartTicksIntern(ticks);

                // A queued item is repositioned rather than inserted a second time.
                if (item.InQueue)
                {
                    if (Trace) MsgMfc.SendTraceMessage(this._schema, this._QueueName + " EnqueueTicks " + item.ToString());
                    On_change_ticks(item);

                }
                else
                {
                    AddToQueue(item);
                }

                // Rearms the timer in case the new or moved item is now the head.
                Execute();
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        private int On_change_ticks(TimedCommandItem value)
        {
            // A start time in the past is raised to now. An overdue item therefore sorts after
            // others that are due earlier, rather than ahead of them.
            if (value.StartTicks < System.DateTime.Now.Ticks)
            {
                if (Trace) MsgMfc.SendTraceMessage(this._schema, this._QueueName + " On_change_ticks, changed ticks. " + value.ToString());

                value.SetStartTicksIntern(System.DateTime.Now.Ticks);
            }

            // Finds the item's current slot by reference, then reheap moves it and returns its new
            // index.
            int c = queue_index_search(value);

            return reheap(c);
        }

        /// <summary>
        /// Searches the specified command item.
        /// </summary>
        /// <param name="value">The command item.</param>
        /// <returns></returns>
        private int queue_index_search(TimedCommandItem value)
        {
            int iIndex = 0;

            // Compares by reference, not by value. When the item is absent, the loop ends at
            // _iCount, which reheap and Remove treat as out of range.
            while ((object)_commandItems[iIndex] != (object)value && iIndex < _iCount)
                iIndex++;

            return iIndex;
        }

        /// <summary>
        /// 将队列的第i个位置上项目Reheap
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        private int reheap(int i)
        {
            // 开始重排
            TimedCommandItem value = _commandItems[i];

            // An index of _iCount (item not found) returns unchanged. The item is held aside while
            // neighbours shift into the gap, and it is written once at the end. For example, with
            // starts [10,20,30,40], if index 0 becomes 35, the first loop does nothing and the
            // second moves 20 and 30 left, stopping at 40. The item is written at index 2, and 2
            // is returned.
            if (i < _iCount)
            {
                // The item is first moved toward the head past later-starting neighbours, then
                // toward the tail; each For loop stops at the first neighbour already in order.
                for (int j = i - 1;
                    j >= 0 && value.StartTicks < _commandItems[j].StartTicks;
                    j--)
                {
                    // Moves the later-starting neighbour one slot toward the tail into the gap.
                    _commandItems[i] = _commandItems[j];
                    i = j;
                }

                for (int j = i + 1;
                    j < _iCount && value.StartTicks > _commandItems[j].StartTicks;
                    j++)
                {
                    // 下一项到当前项
                    _commandItems[i] = _commandItems[j];
                    i = j;
                }

                // Writes the held item into the final gap.
                _commandItems[i] = value;
            }
            return i;
        }

        /// <summary>
        /// 插入队列的方法是：
        ///  1. 后面的访问前面。如果前面的项目小于后面项目，则后面项目排到前面
        ///  2. 插入的项目有两种情况：
        ///     1）优先级高的插入项目，在后面访问前面的过程中插入
        ///     2）优先级低的插入项目，在最后一个项目插入
        /// </summary>
        /// <param name="item">命令时间到的项目</param>
        private void AddToQueue(TimedCommandItem item)
        {
            // Walks from the tail toward the head. The strict < comparison puts an item after
            // existing ones with an equal start, so items with the same start keep enqueue order.
            // For example, adding 20 to [10,20,30] moves 30 up, stops at the existing 20 and
            // inserts at index 2.
            int p = _iCount - 1;
            int n = this._iCount;

            // The count is raised first. Slot n starts at the old count, which is free because
            // resizeCommandQueue runs after every add.
            this._iCount++;

            while (n > 0 && item.StartTicks < _commandItems[p].StartTicks)
            {
                this._commandItems[n] = this._commandItems[p];

                n = p;

                p--;
            }

            this._commandItems[n] = item;
            
            if (Trace) MsgMfc.SendTraceMessage(this._schema, this._QueueName + " AddTimedCommandItem " + n.ToString() + " iCount " + this._iCount.ToString() + " item "+item.ToString());
            
            // Lets EnqueueWithDelay and EnqueueTicks tell a queued item from a new one.
            item.InQueue = true;

            resizeCommandQueue();
        }

        private void resizeCommandQueue()
        {
            // For example, the 1000th add makes _iCount equal to Length 1000, so the array grows
            // to 2000 slots.
            if (_iCount >= _commandItems.Length)
            {

                int IncreaseCount = 1000;
                // 重新分配队列
                int iNew = _iCount + IncreaseCount;

                int j = 0;
                TimedCommandItem[] items = new TimedCommandItem[iNew];

                for (int i = 0; i < _iCount; i++)
                {
                    items[j] = this._commandItems[i];
                    _commandItems[i] = null;
                    j++;
                }

                _commandItems = items;
                // This message is sent whether or not Trace is set.
                MsgMfc.SendTraceMessage(_schema, _QueueName + "命令队列序列数组不足。现有 " + Count.ToString() + " 上限 " + _commandItems.Length.ToString());
            }

        }

        /// <summary>
        /// 队列时间到，则开始执行
        /// </summary>
        private void Execute()
        {
            // Nothing is armed while stopped or empty.
            if (_iCount < 1 || _commandItems == null || !_Started)
                return;

            TimedCommandItem item = _commandItems[0];

            // Avoids restarting a timer that is already aimed at the head's start time.
            if (_timer.IsRunning && _timer.StartTicks == item.StartTicks)
                return;

            if (_timer.IsRunning) 
                _timer.Stop();

            // Each rearm uses the other timer object, leaving the stopped one idle.
            if (_timer == _timerOld)
                _timer = _timerNew;
            else
                _timer = _timerOld;

            // A future start is passed as absolute ticks, while an overdue head is started with 0
            // instead.
            if (item.StartTicks > System.DateTime.Now.Ticks)
            {
                _timer.Start(item.StartTicks);

                if (Trace) MsgMfc.SendTraceMessage(this._schema, this._QueueName + " Will execute at " + item.ToString());
            }
            else
            {
                // 无时延，快速执行
                _timer.Start(0);
                if (Trace) MsgMfc.SendTraceMessage(this._schema, this._QueueName + " fast execute at " + item.ToString());
            }
        }

        /// <summary>
        /// Cancels the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        public void Cancel(TimedCommandItem value)
        {
            // An empty queue returns with only a trace, before the lock is taken.
            if (_iCount < 1)
            {
                if (Trace)
                    MsgMfc.SendTraceMessage(this._schema,this._QueueName + " cancel error no item in queue " + value.ToString());
                return;
            }

            MonitorExt.Enter2(_lock, _schema);

            try
            {
                if (value.InQueue)
                {
                    value.InQueue = false;
                }
                else
                {
                    if (Trace)
                        MsgMfc.SendTraceMessage(this._schema,this._QueueName + " cancel error no item in queue " + value.ToString());
                }

                // If the item is not queued, the search returns _iCount and Remove only traces;
                // Execute then rearms for the current head.
                int c = queue_index_search(value);

                Remove(c);

                Execute();
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }
        /// <summary>
        /// 删除指定位置的Item项目。       
        /// 如果要删除的是最后一个项目，也解决问题了。
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        private TimedCommandItem Remove(int i)
        {
            // Shifts every later item one slot toward the head and returns the removed item, or
            // null for an index outside the occupied range. For example, removing index 1 of 4
            // moves items 2 and 3 to slots 1 and 2 and leaves a count of 3.
            if (i < _iCount)
            {
                TimedCommandItem value = _commandItems[i];

                value.InQueue = false;

                int j = i + 1;
                if (Trace)
                    MsgMfc.SendTraceMessage(this._schema,this._QueueName + " delete item " + j.ToString() + " iCount " + this._iCount.ToString() + value.ToString());

                while (j < _iCount)
                {
                    _commandItems[i] = _commandItems[j];
                    i = j;
                    j++;
                }

                _iCount--;

                return value;
            }

            if (Trace)
                MsgMfc.SendTraceMessage(this._schema,this._QueueName + " delete item error iCount " + _iCount.ToString() + " i " + i.ToString());

            return null;
        }
        #endregion

        #region 回调与执行
        /// <summary>
        /// Called when [timer].
        /// </summary>
        /// <param name="state">The state.</param>
        private void On_Timer(object state)
        {
            // Cleared first, so the Execute call after dequeuing does not take the same-start
            // shortcut and rearms for the next head.
            _timer.IsRunning = false;

            ExecuteCommandItem_inner();
        }

        /// <summary>
        /// Executes the command item_inner.
        /// </summary>
        private void ExecuteCommandItem_inner()
        {
            if (_Suspending)
                return;

            if (!_Started)
            {
                if (Trace)
                    MsgMfc.SendTraceMessage(this._schema,this._QueueName + "ExecuteCommandItem_inner error false.");
                return;
            }

            // Dequeuing and rearming happen under the lock. The commands run after it is released,
            // so the lock is not held while commands execute.
            MonitorExt.Enter2(_lock, _schema);

            TimedCommandItem[] items;
            try
            {
                if (_timer.IsRunning) _timer.Stop();

                items = Queue_dequeue_multi_at_same_time();

                // The next head may be a repeating item that was just moved forward.
                Execute();
            }
            finally
            {
                Monitor.Exit(_lock);
            }

            // Only results whose CanContinue is false are reported through SendResult.
            for (int i = 0; i < items.Length; i++)
            {
                TimedCommandItem value = items[i];

                if (value != null)
                {
                    // Each item starts from ResultInfo.OK, so results do not carry over between
                    // items.
                    ResultInfo ri = ResultInfo.OK;

                    ri = ExecuteCommandItem(ri, value);

                    if (!ri.CanContinue)
                        MsgMfc.SendResult(this._schema, ri);
                }
            }
        }

        /// <summary>
        /// Takes the leading run of due items. The array is sorted, so the scan stops at the first
        /// future start. Items still marked IsExecuting are neither copied nor rescheduled, and
        /// their slots in the returned array stay null.
        /// </summary>
        private TimedCommandItem[] Queue_dequeue_multi_at_same_time()
        {
            int iIndex = 0;

            // Adding 1 makes a start exactly equal to now count as due.
            long n = System.DateTime.Now.Ticks + 1;

            while (iIndex < _iCount && (_commandItems[iIndex] == null || _commandItems[iIndex].StartTicks < n))
            {
                iIndex++;
            }

            TimedCommandItem[] items = new TimedCommandItem[iIndex];

            // 拷贝当前时间执行项的内容
            for (int i = 0; i < iIndex; i++)
            {
                TimedCommandItem value = _commandItems[i];

                if (!value.IsExecuting)
                {
                    if (value == null)
                    {
                        Remove(i);
                    }
                    else
                    {
                        items[i] = value;
                    }
                }
            }

            // 循环执行一组
            for (int i = 0; i < iIndex; i++)
            {
                TimedCommandItem value = items[i];

                if (value != null && !value.IsExecuting)
                {
                    // RepeatMS of -1 marks a one-shot item. Otherwise, for example, RepeatMS 500
                    // moves the start forward by 5,000,000 ticks. On_change_ticks raises a start
                    // still in the past to now and re-sorts the item.
                    if (value.RepeatMS != -1)
                    {
                        value.SetStartTicksIntern(value.StartTicks + value.RepeatMS * TimeSpan.TicksPerMillisecond);
                        On_change_ticks(value);
                    }
                    else
                    {
                        // Looked up by reference because earlier moves in this loop may have
                        // shifted positions.
                        int c = queue_index_search(value);

                        Remove(c);
                    }
                }
            }

            if (iIndex < 1 && Trace)
                MsgMfc.SendTraceMessage(this._schema,this._QueueName + " ExecuteCommandItem_inner No one item, iCount " + _iCount.ToString());

            return items;
        }

        /// <summary>
        /// 调用队列头项
        /// </summary>
        public void ExecuteWaitingCommands()
        {
            // Runs any due items at once on the caller's thread, with the same suspend and started
            // checks as a timer callback.
            ExecuteCommandItem_inner();
        }

        /// <summary>
        /// Executes the command item.
        /// </summary>
        /// <param name="ri">The result info.</param>
        /// <param name="value">The item.</param>
        /// <returns></returns>
        protected virtual ResultInfo ExecuteCommandItem(ResultInfo ri, TimedCommandItem value)
        {
            try
            {
                // Marks the item busy, so a dequeue during this call skips it.
                value.IsExecuting = true;

                if (value == null)
                {
                    MsgMfc.SendMessage(this._schema, SystemMessageId.CommandQueueCommandError, new string[] { "Null command.", string.Empty });
                }
                else
                {
                    if (Trace)
                        MsgMfc.SendTraceMessage(this._schema, this._QueueName + " ExecuteCommandItem " + value.ToString());

                    // The command's result is combined with ri by ResultInfo.Add. If the command
                    // throws, ri is returned unchanged and the exception is reported with the
                    // item's name.
                    ri = ResultInfo.Add(ri, value.Command(value.Argument));
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendMessage(this._schema, SystemMessageId.CommandQueueCommandError, new string[] { value.Name, ex.Message });
            }
            finally
            {
                // Updated whether the command succeeded or threw.
                this._lastCommandTime = System.DateTime.Now;

                value.IsExecuting = false;

                if (Trace)
                    MsgMfc.SendTraceMessage(this._schema,this._QueueName + " ExecuteCommandItem Finish " + value.ToString());
            }

            return ri;
        }

        #endregion

        #region IDisposable Members
        /// <summary>
        /// 队列内命令个数
        /// </summary>
        public int Count
        {
            get { return _iCount; }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        public void Dispose()
        {
            // Disposes the timers, then clears Command and Argument on every non-null slot across
            // the whole array length, and finally drops the array and the schema.
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }

            if (_timerOld != null)
            {
                _timerOld.Dispose();
                _timerOld = null;
            }

            if (_timerNew != null)
            {
                _timerNew.Dispose();
                _timerNew = null;
            }

            if (_commandItems != null)
            {
                for (int i = 0; i < _commandItems.Length; i++)
                {
                    if (_commandItems[i] != null)
                    {
                        _commandItems[i].Command = null;
                        _commandItems[i].Argument = null;
                        _commandItems[i] = null;
                    }
                }
            }

            _commandItems = null;

            _schema = null;
        }
        #endregion
    }
}
