/*
 * Keeps a registry of NetSndClient entries, each identified by hostname and port, in a plain array
 * whose removed slots become null instead of shrinking it. FindByHostnameOrAdd returns a matching
 * entry or creates one backed by a new ProcessDataOnline for the schema. The removal methods null
 * out slots. Lookups, additions and removals take DataUplock through MonitorExt.Enter2, while
 * Clear and Dispose swap in an empty array without it.
 */
using System;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication
{
    public class NetSndClientList:IDisposable
    {
        private TraceLockObject DataUplock = new TraceLockObject(nameof(NetSndClientList));
        /// <summary>
        /// May contain null holes, so any loop over it must skip nulls.
        /// </summary>
        public NetSndClient[] Values;
        private SchemaMfc Schema;
        private bool _Trace = false;

        public NetSndClientList(SchemaMfc schema)
        {
            Schema = schema;
            Values = new NetSndClient[0];
        }
        public Array Array
        {
            get
            {
                return Values;
            }
        }
        /// <summary>
        /// Counts array slots, including null holes left by removals.
        /// </summary>
        public int Count
        {
            get
            {
                return Values.Length;
            }
        }

        /// <summary>
        /// Two entries match when CompareTo finds the hostnames equal and the ports are the same.
        /// </summary>
        private static bool IsNetSndClientEquivalent(NetSndClient c, NetSndClient d)
        {
            if ((c.Hostname.CompareTo(d.Hostname) != 0) || (c.Port != d.Port))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reuses the first null slot and grows the array by one only when none is free. For
        /// example, adding D to [A, null, C] gives [A, D, C], while adding D to [A, C] gives [A, C,
        /// D].
        /// </summary>
        private void AddValue(NetSndClient value)
        {
            for (int i = 0; i < Values.Length; i++)
            {
                if (Values[i] == null)
                {
                    Values[i] = value;
                    return;
                }
            }
            NetSndClient[] temp = new NetSndClient[Values.Length + 1];
            for (int i = 0; i < Values.Length; i++)
            {
                temp[i] = Values[i];
                // Old slots are cleared as they are copied.
                Values[i] = null;
            }
            temp[Values.Length] = value;
            Values = temp;
        }
        /// <summary>
        /// Nulls out slots whose RefCount is below one; the array keeps its length.
        /// </summary>
        public void RemoveRefCount0()
        {
            MonitorExt.Enter2(DataUplock, Schema);
            try
            {
                for (int i = 0; i < Values.Length; i++)
                {
                    if ((Values[i] != null) && Values[i].RefCount < 1)
                    {
                        Values[i] = null;
                    }
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(DataUplock);
            }
        }
        public bool Remove(NetSndClient nsc)
        {
            MonitorExt.Enter2(DataUplock, Schema);
            try
            {
                for (int i = 0; i < Values.Length; i++)
                {
                    if ((Values[i] != null) && IsNetSndClientEquivalent(Values[i], nsc))
                    {
                        Values[i] = null;
                        return true;
                    }
                }
                return false;
            }
            finally
            {
                System.Threading.Monitor.Exit(DataUplock);
            }
        }
        /// <summary>
        /// An index outside 0 to Count-1 throws IndexOutOfRangeException; the slot is nulled, not
        /// removed.
        /// </summary>
        public bool Remove(int iPos)
        {
            MonitorExt.Enter2(DataUplock, Schema);
            try
            {
                if (Values[iPos] != null)
                {
                    Values[iPos] = null;
                    return true;
                }
                return false;
            }
            finally
            {
                System.Threading.Monitor.Exit(DataUplock);
            }
        }
        private void DestroyValues()
        {
            for (int i = 0; i < Values.Length; i++)
            {
                Values[i] = null;
            }
        }
        public void Dispose()
        {
            Clear();
            Schema = null;
        }
        public void Clear()
        {
            DestroyValues();
            Values = new NetSndClient[0];
        }

        public NetSndClient FindByHostnameOrAdd(string strHostname, ushort port)
        {
            // Port 0 is replaced by 50000, so lookups with 0 and with 50000 find the same entry.
            if (port == 0)
            {
                port = 50000;
            }
            MonitorExt.Enter2(DataUplock, Schema);
            try
            {
                for (int i = 0; i < Values.Length; i++)
                {
                    if ((Values[i] != null) && (Values[i].Hostname == strHostname) && (Values[i].Port == port))
                    {
                        return Values[i];
                    }
                }
                // A new entry gets a ProcessDataOnline tagged "NSC" for the same host and port,
                // created while the lock is held.
                NetSndClient v = new NetSndClient(new ProcessDataOnline("NSC", Schema, strHostname, port), strHostname, port);
                AddValue(v);
                return v;
            }
            finally
            {
                System.Threading.Monitor.Exit(DataUplock);
            }
        }
        public bool Trace
        {
            get
            {
                return _Trace;
            }
            set
            {
                _Trace = value;
                // Only entries present at assignment time get the new value on their queues.
                for (int i = 0; i < Values.Length; i++)
                {
                    if (Values[i] != null)
                    {
                        Values[i].ItemQueue.Trace = value;
                    }
                }
            }
        }
    }
}
