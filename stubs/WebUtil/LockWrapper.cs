// Stands in for Web.Util.LockWrapper of the shared web library (not shipped): holds the monitor of
// the given object from construction until Dispose, for use in a using block.
using System;
using System.Threading;

namespace Web.Util
{
    public class LockWrapper : IDisposable
    {
        private object m_lock;

        public LockWrapper(object lockObject)
        {
            Monitor.Enter(lockObject);
            m_lock = lockObject;
        }

        public void Dispose()
        {
            object held = Interlocked.Exchange(ref m_lock, null);
            if (held != null)
                Monitor.Exit(held);
        }
    }
}
