/*
 * Lets one holder in at a time by polling a flag under Monitor. Lock sleeps priority ms between
 * tries, so lower values poll more often, and it is not reentrant.
 */
using Lorralor.Assemble.Model.Compatibility;
using System.Threading;

namespace Lorralor.Assemble.Model.Communication.Torvonix
{
    public class PriorityLock
    {
        /// <summary>
        /// Static, so all instances share it, while each instance keeps its own used flag.
        /// </summary>
        private static object _lock = new object();
        private bool used = false;

        public void Lock(int priority)
        {

            while (true)
            {
                Monitor.Enter(_lock);
                if (!used)
                {
                    used = true;
                    Monitor.Exit(_lock);
                    return;
                }
                Monitor.Exit(_lock);
                Thread.Sleep(priority);

            }
        }

        public void Unlock()
        {
            Monitor.Enter(_lock);
            used = false;
            Monitor.Exit(_lock);
        }
    }
}
