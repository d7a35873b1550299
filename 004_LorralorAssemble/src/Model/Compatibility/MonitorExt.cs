using System.Threading;

namespace Lorralor.Assemble.Model.Compatibility
{
    /// <summary>
    /// Monitor.Enter that writes a debug line when the lock is not free within WaitWarningMs,
    /// naming the lock, the context (schema, port) and the reason, then keeps waiting.
    /// </summary>
    public static class MonitorExt
    {
        public static int WaitWarningMs = 10000;

        public static void Enter(object lockObject)
        {
            Enter2(lockObject, null, null);
        }

        public static void Enter2(object lockObject, object context)
        {
            Enter2(lockObject, context, null);
        }

        public static void Enter2(object lockObject, object context, string reason)
        {
            if (Monitor.TryEnter(lockObject, WaitWarningMs))
                return;
            LogMfc.Debug("Lock " + lockObject + " waits longer than " + WaitWarningMs + " ms (" + context + ") " + reason);
            Monitor.Enter(lockObject);
        }
    }
}
