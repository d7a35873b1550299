/*
 * Provides a reentrant mutual-exclusion lock where waiting threads are queued by priority rather
 * than by arrival order. Lock takes ownership at once when the lock is free and no handoff is
 * pending, or when the caller already owns it; otherwise it queues a LockWaiter and blocks on that
 * waiter's monitor. Unlock decrements the owner's count and, once it reaches zero, pops one waiter
 * and pulses it, after which the woken thread records itself as owner. The shared fields are read
 * and written only under locker.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Lorralor.Assemble.Model.Communication.Torvonix
{
    public partial class PriorityLock
    {
        /// <summary>
        /// Per-thread nesting depth keyed by ManagedThreadId; an entry is removed when its count
        /// drops back to zero.
        /// </summary>
        private Dictionary<int, int> lockCount;
        private IPriorityQueue queue;
        private object locker;
        private bool noLockers;
        /// <summary>
        /// True from the moment Unlock pops a waiter until that waiter reacquires, so no other
        /// thread can take the freed lock in between.
        /// </summary>
        private bool signaled;
        /// <summary>
        /// ManagedThreadId of the current owner, or -1 when the lock is free.
        /// </summary>
        private int signaledThreadId;

        public PriorityLock()
        {
            lockCount = new Dictionary<int, int>();
            queue = new BinaryPriorityQueue();
            locker = new object();
            noLockers = true;
            signaledThreadId = -1;
        }

        public void Lock(int priority)
        {
            // Ends up true only when the caller was queued and must block; false means ownership
            // was taken immediately.
            bool acquiredLock = true;
            object priorityLocker = new LockWaiter();
            lock (locker)
            {
                // Reentry by the owner succeeds even while others are queued, e.g. a thread
                // already holding the lock calls Lock again and its count goes from 1 to 2.
                if ((!signaled && HasNoLockers()) || IsAlreadyLocked())
                {
                    SetLocked();
                    acquiredLock = false;
                }
                else
                {
                    priorityLocker = new LockWaiter();
                    PriorityObject priorityObject = new PriorityObject(priority, priorityLocker);
                    queue.Push(priorityObject);
                }
            }
            if (acquiredLock)
            {
                // IsWaiting is set while holding priorityLocker and Monitor.Wait releases it, so
                // Unlock can only enter its lock on priorityLocker once this thread is actually
                // waiting.
                lock (priorityLocker)
                {
                    ((LockWaiter) priorityLocker).IsWaiting = true;
                    Monitor.Wait(priorityLocker);
                    lock (locker)
                    {
                        // Clearing signaled lets new callers contend again now that ownership has
                        // passed to this thread.
                        signaled = false;
                        SetLocked();
                    }
                }
            }
        }

        public void Unlock()
        {
            PriorityObject priorityObject = null;
            lock(locker)
            {
                if (!IsOwnerOfLock())
                    throw new InvalidOperationException("Trying to release an un acquired lock!");
                // A reentrant holder only decrements here; the lock becomes free only when its
                // count reaches zero.
                SetUnlocked();
                // At most one waiter is woken per release that frees the lock.
                if (noLockers && queue.Count != 0)
                {
                    priorityObject = (PriorityObject)queue.Pop();
                    signaled = true;
                }
            }
            if (priorityObject != null)
            {
                object priorityLocker = priorityObject.GetObject();
                // Spinning until IsWaiting is true keeps the Pulse from arriving before the waiter
                // has started waiting, which would leave it blocked.
                SpinWait.SpinUntil(new Func<bool>(((LockWaiter)priorityLocker).IsWaitingForLock));
                lock (priorityLocker)
                {
                    Monitor.Pulse(priorityLocker);
                }
            }
        }

        private bool IsOwnerOfLock()
        {
            return Thread.CurrentThread.ManagedThreadId == signaledThreadId;
        }

        private bool HasNoLockers()
        {
            return noLockers;
        }

        private bool IsAlreadyLocked()
        {
            return this.signaledThreadId == Thread.CurrentThread.ManagedThreadId;
        }

        private void SetLocked()
        {
            signaledThreadId = Thread.CurrentThread.ManagedThreadId;
            IncreaseLockCount();
            noLockers = false;
        }

        private void SetUnlocked()
        {
            if (DescreaseLockCount() == 0)
            {
                this.signaledThreadId = -1;
                this.noLockers = true;
            }
        }

        private int IncreaseLockCount()
        {
            int threadId = Thread.CurrentThread.ManagedThreadId;
            int lockCount = 0;
            this.lockCount.TryGetValue(threadId, out lockCount);
            lockCount++;
            this.lockCount[threadId] = lockCount;

            return lockCount;
        }

        private int DescreaseLockCount()
        {
            int threadId = Thread.CurrentThread.ManagedThreadId;
            int lockCount = 0;
            this.lockCount.TryGetValue(threadId, out lockCount);
            lockCount--;
            if (lockCount == 0)
            {
                this.lockCount.Remove(threadId);
            }
            else if (lockCount > 0)
            {
                this.lockCount[threadId] = lockCount;
            }
            else
            {
                // TryGetValue leaves 0 for a thread with no entry, so decrementing such a thread
                // yields -1 and lands here.
                throw new InvalidOperationException("Went under 0 lockCount..should not happen");
            }

            return lockCount;
        }

        private sealed partial class PriorityObject : IComparable
        {
            private int priority;
            private object obj;

            public PriorityObject(int priority, object obj)
            {
                this.priority = priority;
                this.obj = obj;
            }

            public int CompareTo(object obj)
            {
                // Returns the other's priority minus this one's, so with this=5 and other=2 the
                // result is -3 and the higher priority compares as smaller.
                return ((PriorityObject) obj).priority - this.priority;
            }

            public object GetObject()
            {
                return obj;
            }
        }

        private sealed partial class LockWaiter
        {
            public bool IsWaiting;

            public LockWaiter()
            {
            }

            public bool IsWaitingForLock()
            {
                return IsWaiting;
            }
        }
    }
}
