/*
 * Runs a single background worker that drains a LogicItemQueue of PortConnector items and hands
 * each one to its port's ConnectorValueChanged. The queue's ItemEnqueued event sets an
 * AutoResetEvent. The worker dequeues until the queue yields null, then blocks on that event.
 * Start and ReStart create the worker under _lockObject and set _running before the thread starts.
 * Stop clears _running, wakes the worker, joins it for up to ten seconds and clears the queue. An
 * exception from one item is reported and the loop continues.
 */
using System;
using Lorralor.Assemble.Model.Compatibility;
using System.Threading;
using System.Diagnostics;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using System.Web;

namespace Lorralor.Assemble.Model.Connect
{
    public class LogicProcessor
    {
        LogicItemQueue _queue = null;
        Thread _workThread;
        TraceLockObject _lockObject = new TraceLockObject("LogicProcessor.cs");
        bool _running;
        /// <summary>
        /// Auto-reset: a Set with no thread waiting stays signaled, so the next WaitOne returns at
        /// once. An item enqueued just before the worker reaches WaitOne is therefore not missed.
        /// </summary>
        AutoResetEvent evtDoSomething = new AutoResetEvent(false);

        public LogicProcessor(LogicItemQueue queue)
        {
            _queue = queue;
            _queue.ItemEnqueued += new RssEventHandler(_queue_ItemEnqueued);
        }
        private void _queue_ItemEnqueued(object sender)
        {
            _queue_ItemEnqueued();
        }

        /// <summary>
        /// A failure while signaling is reported through MsgMfc instead of propagating into the
        /// code that enqueued the item.
        /// </summary>
        private void _queue_ItemEnqueued()
        {
            try
            {
                evtDoSomething.Set();
            }
            catch (Exception exp)
            {
                MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.LogicProcessorStartWorkerError, 
                    new string[] { exp.Message }, true);
            }
        }

        public void Start()
        {
            // The _running check is made before the lock is taken, so a second call while the
            // worker runs returns without creating another thread.
            if (_running) { return; }
            MonitorExt.Enter2(_lockObject, GlobalsMfc.Schema);
            try
            {
                _workThread = new Thread(RunProc);
                _workThread.Name = "WORK_Thread";
                _workThread.Priority = ThreadPriority.AboveNormal;
                // Set before the thread starts so its loop condition is already true; otherwise
                // the new thread could read false and exit at once.
                _running = true;
                _workThread.Start();
                if (_queue.Trace)
                {
                    MsgMfc.SendTraceMessage(null, "LogicProcessor.Start");
                }
            }
            finally
            {
                Monitor.Exit(_lockObject);
            }
        }
        /// <summary>
        /// Works like Start, but first aborts a worker that is still alive because Stop's
        /// ten-second join timed out and kept the reference.
        /// </summary>
        public void ReStart()
        {
            if (_running) { return; }
            MonitorExt.Enter2(_lockObject, GlobalsMfc.Schema);
            try
            {
                if (_workThread != null && _workThread.IsAlive)
                {
                    _workThread.Abort();
                    _workThread = null;
                }
                _workThread = new Thread(RunProc);
                _workThread.Name = "WORK_Thread";
                _workThread.Priority = ThreadPriority.AboveNormal;
                _running = true;
                _workThread.Start();
                if (_queue.Trace)
                {
                    MsgMfc.SendTraceMessage(null, "LogicProcessor.Start");
                }
            }
            finally
            {
                Monitor.Exit(_lockObject);
            }
        }
        public void Stop()
        {
            MonitorExt.Enter2(_lockObject, GlobalsMfc.Schema);
            try
            {
                _running = false;

                // Wakes a worker blocked in WaitOne so it re-checks _running and leaves the loop;
                // without this, Join would wait the full timeout.
                _queue_ItemEnqueued();

                if (_workThread != null)
                {
                    // Waits up to 10 seconds. If the worker has not finished by then, the
                    // reference is kept so ReStart can abort it, and the queue is cleared.
                    Boolean downed = _workThread.Join(10000);
                    if (downed)
                    {
                        _workThread = null;
                    }
                }
                // Unprocessed items are discarded, so a later Start begins from whatever is
                // enqueued after this point.
                _queue.Clear();
                if (_queue.Trace)
                {
                    MsgMfc.SendTraceMessage(null, "LogicProcessor.Stop");
                }
            }
            finally
            {
                Monitor.Exit(_lockObject);
            }
        }
        private void RunProc()
        {
            try
            {
                // The flag is checked once per item or wake-up, so an item already being processed
                // when Stop runs is finished first.
                while (_running)
                {
                    PortConnector pc = null;
                    try
                    {
                        pc = _queue.Dequeue();
                        if (pc != null)
                        {
                            // A connector whose port or whose port's function block is null is
                            // dequeued and dropped without processing.
                            if (pc.Port != null && pc.Port.FunctionBlock != null)
                            {
                                pc.Port.ConnectorValueChanged(pc);
                                ThreadManager.Wait4Single();
                            }
                        }
                        else
                        {
                            // Reached only when the queue returned null; the worker blocks until
                            // the next enqueue or until Stop signals.
                            evtDoSomething.WaitOne();
                        }
                    }
                    catch (Exception exp)
                    {

                        // pc is still null when Dequeue itself threw, so the message is tagged as
                        // a dequeue failure and reported with the queue's schema. Otherwise it is
                        // reported with the connector that failed.
                        if (pc == null)
                        {
                            if (_queue != null)
                            {
                                MsgMfc.SendExceptionMessage(_queue.Schema, "LogicProcessor.RunProc.DeQueue:" + exp.Message + "\r\n" + exp.StackTrace, exp);
                            }
                            else
                            {
                                MsgMfc.SendExceptionMessage(null, "LogicProcessor.RunProc.DeQueue.NoQueue:" + exp.Message + "\r\n" + exp.StackTrace, exp);
                            }
                        }
                        else
                        {
                            MsgMfc.SendExceptionMessage(pc,"LogicProcessor.RunProc:" + exp.Message + "\r\n" + exp.StackTrace, exp);
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // Anything that escapes the per-item handler ends the worker with a report instead
                // of an unhandled exception on the thread.
                MsgMfc.SendExceptionMessage(null, "LogicProcessor.RunProc:Outer catched", exp);
            }
        }
    }
}
