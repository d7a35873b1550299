using System.Collections.Generic;
using System.Threading;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication
{
    /// <summary>
    /// Values waiting to be sent to one host by its NetSndProcessor. At most Limit values are
    /// held; a full queue drops its oldest value, since a newer one of the same port follows.
    /// </summary>
    public class NetSndItemQueue
    {
        private Queue<NetSndItem> _items = new Queue<NetSndItem>();
        private string _hostname;

        public int Limit = 20;

        public bool Trace;

        public NetSndItemQueue(string hostname)
        {
            _hostname = hostname;
        }

        public void Enqueue(NetSndItem item)
        {
            lock (_items)
            {
                while (Limit > 0 && _items.Count >= Limit)
                {
                    _items.Dequeue();
                    if (Trace)
                    {
                        LogMfc.Debug("NetSnd " + _hostname + ": queue full, oldest value dropped");
                    }
                }
                _items.Enqueue(item);
                Monitor.Pulse(_items);
            }
        }

        /// <summary>
        /// Waits up to timeoutMs for a value; null when none came.
        /// </summary>
        public NetSndItem Dequeue(int timeoutMs)
        {
            lock (_items)
            {
                if (_items.Count == 0)
                {
                    Monitor.Wait(_items, timeoutMs);
                }
                return _items.Count > 0 ? _items.Dequeue() : null;
            }
        }
    }
}
