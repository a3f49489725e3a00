using System;
using System.Threading;

namespace Obnevio.WebAccessMobile.ImportAppendImage
{
    /// <summary>
    /// Wrapper for ReaderWriterLock to simplify acquiring and detecting deadlocks.
    /// </summary>
    internal class ReadWriteLock
    {
        private ReaderWriterLock readerWriterLock = new ReaderWriterLock();
        /// <summary>
        /// Wait per attempt, in milliseconds.
        /// </summary>
        private int lockTimeOut = 1000;

        /// <summary>
        /// Action to acquire or release lock
        /// </summary>
        enum AcquireLockActions { AcquireReaderLock, AcquireWriterLock };

        /// <summary>
        /// Acquires non-exclusive lock
        /// </summary>
        public void AcquireReaderLock()
        {
            AcquireLock(AcquireLockActions.AcquireReaderLock);
        }

        /// <summary>
        /// Acquires exclusive lock
        /// </summary>
        public void AcquireWriterLock()
        {
            AcquireLock(AcquireLockActions.AcquireWriterLock);
        }

        /// <summary>
        /// Releases non-exclusive lock
        /// </summary>
        public void ReleaseReaderLock()
        {
            readerWriterLock.ReleaseReaderLock();
        }

        /// <summary>
        /// Releases exclusive lock
        /// </summary>
        public void ReleaseWriterLock()
        {
            readerWriterLock.ReleaseWriterLock();
        }

        /// <summary>
        /// Acquires lock.
        /// Writes a message the first time the lock could not be acquired within the timeout.
        /// </summary>
        private void AcquireLock(AcquireLockActions acquireLockActions)
        {
            bool threadDeadlockErrorLogged = false;
            bool lockAcquired = false;
            int sleepTime = lockTimeOut;
            // Retries forever; the method returns only once the lock is held.
            while (false == lockAcquired)
            {
                try
                {
                    switch (acquireLockActions)
                    {
                        case AcquireLockActions.AcquireReaderLock:
                            readerWriterLock.AcquireReaderLock(lockTimeOut);
                            break;
                        case AcquireLockActions.AcquireWriterLock:
                            readerWriterLock.AcquireWriterLock(lockTimeOut);
                            break;
                    }
                    lockAcquired = true;
                    if (threadDeadlockErrorLogged)
                    {
                        Console.WriteLine("Got the lock");
                    }
                }
                catch (ApplicationException ex)
                {
                    // Only the first timeout is written, and "Got the lock" follows only after one
                    // was written.
                    if (false == threadDeadlockErrorLogged)
                    {
                        Console.WriteLine(ex.Message);
                        threadDeadlockErrorLogged = true;
                    }
                    // Between attempts the thread sleeps for the full timeout again, so each
                    // failed attempt costs about two seconds.
                    System.Threading.Thread.Sleep(sleepTime);
                }
            }
        }

        /// <summary>
        /// Releases acquired lock
        /// </summary>
        private void ReleaseLock(ReleaseLockAction releaseLockAction)
        {
            switch (releaseLockAction)
            {
                case ReleaseLockAction.ReleaseReaderLock:
                    readerWriterLock.ReleaseReaderLock();
                    break;
                case ReleaseLockAction.ReleaseWriterLock:
                    readerWriterLock.ReleaseWriterLock();
                    break;
            }
        }

        /// <summary>
        /// Returns the error message for acquiring lock
        /// </summary>
        /// <returns>Message for acquiring lock</returns>
        private string GetAcquireLockErrorMessage(AcquireLockActions acquireLockActions, string callingMethodName)
        {
            string errorMessage = string.Empty;
            return errorMessage;
        }

        /// <summary>
        /// Releases lock.
        /// </summary>
        enum ReleaseLockAction { ReleaseReaderLock, ReleaseWriterLock };
    }
}
