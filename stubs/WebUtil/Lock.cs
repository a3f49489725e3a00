// Stands in for Web.Util.Lock of the shared web library (not shipped): scoped reader and writer
// locks on a ReaderWriterLockSlim. A thread that already holds the lock in a sufficient mode gets
// a scope that does nothing, since callers nest them (WAMConnectionManager takes the writer lock
// twice on one thread) on locks created without recursion support.
using System;
using System.Threading;

namespace Web.Util
{
    public static class Lock
    {
        public static IDisposable GetReaderLock(ReaderWriterLockSlim rwLock)
        {
            if (rwLock.IsReadLockHeld || rwLock.IsWriteLockHeld || rwLock.IsUpgradeableReadLockHeld)
                return new Scope(null);
            rwLock.EnterReadLock();
            return new Scope(rwLock.ExitReadLock);
        }

        public static IDisposable GetWriterLock(ReaderWriterLockSlim rwLock)
        {
            if (rwLock.IsWriteLockHeld)
                return new Scope(null);
            rwLock.EnterWriteLock();
            return new Scope(rwLock.ExitWriteLock);
        }

        private sealed class Scope : IDisposable
        {
            private Action m_exit;

            public Scope(Action exit)
            {
                m_exit = exit;
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref m_exit, null)?.Invoke();
            }
        }
    }
}
