/*
 * Puts every call into one UUploadQueue behind a single ReadWriteLock and relays its
 * GroupAvailable event. Calls that change the queue take the writer lock, and the cache-ID count
 * takes the reader lock. Each release sits in finally, so an exception does not leave the lock
 * held. The relayed event is raised while the writer lock is held, so its handlers run before the
 * lock is released.
 */
using System;
using System.Collections.Generic;

namespace Obnevio.WebAccessMobile.ImportAppendImage
{
    class UploadQueue
    {
        #region public events
        public event GroupAvailableHandler GroupAvailable;
        #endregion

        #region public properties

        /// <summary>
        /// Upload threads read this on each pass to decide whether to add or end workers.
        /// </summary>
        public int NumImportEntryCacheIDs
        {
            get
            {
                readWriteLock.AcquireReaderLock();
                try
                {
                    return uUploadQueue.NumImportEntryCacheIDs;
                }
                finally
                {
                    readWriteLock.ReleaseReaderLock();
                }
            }
        }
        #endregion

        #region constructors
        /// <summary>
        /// Subscribing here relays inner events raised by any later call.
        /// </summary>
        public UploadQueue()
        {
            uUploadQueue.GroupAvailable += PassOnGroupAvailableEvent;
        }
        #endregion

        #region public methods
        public void AddGroup(object sender, GroupReadyForUploadArgs e)
        {
            readWriteLock.AcquireWriterLock();
            try
            {
                uUploadQueue.AddGroup(sender, e);
            }
            finally
            {
                readWriteLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Must be paired with UnlockGroup: a thread that gets a non-null group has to pass the
        /// same cache ID back later. Otherwise that ID stays locked and its remaining groups are
        /// never handed out.
        /// </summary>
        public Tuple<int, List<ImportEntry>> LockAndGetGroup(out ImportEntryCacheID importEntryCacheID, out ImportJobID importJobID)
        {
            Tuple<int, List<ImportEntry>> retval = null;
            readWriteLock.AcquireWriterLock();
            try
            {
                retval = uUploadQueue.LockAndGetGroup(out importEntryCacheID, out importJobID);
            }
            finally
            {
                readWriteLock.ReleaseWriterLock();
            }
            return retval;
        }

        /// <summary>
        /// Removing a job does not stop a group that was already taken for it; that upload still
        /// runs and is reported.
        /// </summary>
        public void Remove(ImportJobID importJobID)
        {
            readWriteLock.AcquireWriterLock();
            try
            {
                uUploadQueue.Remove(importJobID);
            }
            finally
            {
                readWriteLock.ReleaseWriterLock();
            }
        }


        public void UnlockGroup(ImportEntryCacheID importEntryCacheID)
        {
            readWriteLock.AcquireWriterLock();
            try
            {
                uUploadQueue.UnlockGroup(importEntryCacheID);
            }
            finally
            {
                readWriteLock.ReleaseWriterLock();
            }
        }
        #endregion
        #region private methods

        #region methods that pass on events
        private void PassOnGroupAvailableEvent(object sender, EventArgs e)
        {
            OnGroupAvailable();
        }
        #endregion

        #region methods that handle events
        private void OnGroupAvailable()
        {
            GroupAvailableHandler groupAvailable = GroupAvailable;
            if (groupAvailable == null)
                return;
            groupAvailable(this, EventArgs.Empty);
        }
        #endregion

        #endregion

        #region private fields



        private ReadWriteLock readWriteLock = new ReadWriteLock();
        private UUploadQueue uUploadQueue = new UUploadQueue();

        #endregion
    }
}
