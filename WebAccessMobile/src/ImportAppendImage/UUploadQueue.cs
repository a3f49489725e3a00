/*
 * Schedules entry groups across cache IDs so that one cache ID has at most one group out for
 * upload at a time. Each cache ID owns an InnerUploadQueue holding its jobs' groups, and the ID
 * sits either in the free FIFO, ready to be handed out, or in the locked set while a thread
 * uploads its group. LockAndGetGroup moves the next free ID into the locked set and dequeues one
 * of its groups. UnlockGroup puts the ID at the back of the free queue if groups remain and drops
 * it otherwise, which rotates uploads among cache IDs. The class does no locking itself;
 * UploadQueue wraps its calls in a lock.
 */
using System;
using System.Collections.Generic;

namespace Obnevio.WebAccessMobile.ImportAppendImage
{
    class UUploadQueue
    {
        #region properties
        /// <summary>
        /// True while at least one cache ID is unlocked and waiting in the free queue.
        /// </summary>
        private bool AreGroupsCurrentlyReadyToBeUploaded => orderedFreeImportEntryCacheIDs.Count > 0;
        /// <summary>
        /// Counts every known cache ID, locked ones included; PageUploader sizes its worker pool
        /// from this number.
        /// </summary>
        public int NumImportEntryCacheIDs => innerUploadQueues.Count;
        #endregion
        #region public events
        public event GroupAvailableHandler GroupAvailable;
        #endregion

        #region public methods

        /// <summary>
        /// A new cache ID joins the free queue at once, while an existing one, free or locked,
        /// keeps its place. GroupAvailable is raised whenever any ID is free, not only this one.
        /// </summary>
        public void AddGroup(object sender, GroupReadyForUploadArgs e)
        {
            ImportJobID importJobID = e.ImportJobID;
            ImportEntryCacheID importEntryCacheID = importJobID.ImportEntryCacheID;

            if (!ContainsImportEntryCacheID(importEntryCacheID))
            {
                AddNewImportEntryCacheID(importEntryCacheID);
            }

            innerUploadQueues[importEntryCacheID].Add(importJobID, e.EntryIdxAndGroups);

            if (AreGroupsCurrentlyReadyToBeUploaded)
            {
                OnGroupAvailable(); 
            }
        }

        /// <summary>
        /// Returns null and default IDs when all known cache IDs are locked or none exist. For
        /// example, with a free queue of [A, B], a call locks A, returns A's next group and leaves
        /// [B].
        /// </summary>
        public Tuple<int, List<ImportEntry>> LockAndGetGroup(out ImportEntryCacheID importEntryCacheID, out ImportJobID importJobID)
        {
            if (!AreGroupsCurrentlyReadyToBeUploaded)
            {
                // It is not possible to get a group that can be uploaded immediately.

                importEntryCacheID = default(ImportEntryCacheID);
                importJobID = default(ImportJobID);

                return null;
            }

            importEntryCacheID = LockAndGetNextGlobalEntryCacheID();

            return RemoveNextEntryGroup(importEntryCacheID, out importJobID);
        }
        private Tuple<int, List<ImportEntry>> RemoveNextEntryGroup(ImportEntryCacheID importEntryCacheID, out ImportJobID importJobID)
        {
            return innerUploadQueues[importEntryCacheID].GetNextGroup(out importJobID);
        }

        private ImportEntryCacheID LockAndGetNextGlobalEntryCacheID()
        {
            ImportEntryCacheID retval = orderedFreeImportEntryCacheIDs.Dequeue();
            lockedImportEntryCacheIDs.Add(retval);

            return retval;
        }
        /// <summary>
        /// Ignores a cache ID that is no longer known. If its inner queue still has groups, the ID
        /// goes to the back of the free queue: with [B] free, unlocking A gives [B, A], so B is
        /// served next.
        /// </summary>
        public void UnlockGroup(ImportEntryCacheID importEntryCacheID)
        {
            if (!ContainsImportEntryCacheID(importEntryCacheID))
                return;

            lockedImportEntryCacheIDs.Remove(importEntryCacheID);

            if (!innerUploadQueues[importEntryCacheID].IsEmpty)
            {
                orderedFreeImportEntryCacheIDs.Enqueue(importEntryCacheID);
                OnGroupAvailable(); // Inform other threads to upload more importEntryGroups because removing the lock allows for the possibility of uploading more groups in parallel.
            }
            else
            {
                // An emptied ID is dropped entirely, so a later AddGroup for it creates a fresh
                // entry and queues it again.
                innerUploadQueues.Remove(importEntryCacheID);
            }
        }
        private void AddNewImportEntryCacheID(ImportEntryCacheID importEntryCacheID)
        {
            innerUploadQueues.Add(importEntryCacheID, new InnerUploadQueue());
            orderedFreeImportEntryCacheIDs.Enqueue(importEntryCacheID);
        }
        private bool ContainsImportEntryCacheID(ImportEntryCacheID importEntryCacheID)
        {
            return innerUploadQueues.ContainsKey(importEntryCacheID);
        }

        private bool ContainsImportJobID(ImportJobID importJobID)
        {
            ImportEntryCacheID importEntryCacheID = importJobID.ImportEntryCacheID;
            if (!ContainsImportEntryCacheID(importEntryCacheID))
                return false;

            return innerUploadQueues[importEntryCacheID].Contains(importJobID);
        }


        /// <summary>
        /// Drops every queued group of one job, and the cache ID too once no jobs remain and it is not
        /// locked (a locked one is dropped by UnlockGroup); a group already being uploaded still finishes.
        /// </summary>
        public void Remove(ImportJobID importJobID)
        {
            if (!ContainsImportJobID(importJobID))
                return;

            ImportEntryCacheID importEntryCacheID = importJobID.ImportEntryCacheID;

            innerUploadQueues[importEntryCacheID].Remove(importJobID);
            if (innerUploadQueues[importEntryCacheID].IsEmpty && !lockedImportEntryCacheIDs.Contains(importEntryCacheID))
            {
                Remove(importEntryCacheID);
            }
        }

        /// <summary>
        /// Clears the ID from all three collections, so no stale entry is left in the free queue to
        /// be dequeued later.
        /// </summary>
        private void Remove(ImportEntryCacheID importEntryCacheID)
        {
            innerUploadQueues.Remove(importEntryCacheID);
            FilterQueue(ref orderedFreeImportEntryCacheIDs, importEntryCacheID);
            lockedImportEntryCacheIDs.Remove(importEntryCacheID);
        }

        /// <summary>
        /// Rebuilds the queue without any item equal to itemToFilterOut and keeps the rest in
        /// order. Through ref, the caller's field is replaced by the new queue.
        /// </summary>
        private void FilterQueue<T>(ref Queue<T> queue, T itemToFilterOut) where T : struct
        {
            Queue<T> filteredQueue = new Queue<T>();
            while (queue.Count > 0)
            {
                T item = queue.Dequeue();
                if (!item.Equals(itemToFilterOut))
                    filteredQueue.Enqueue(item);
            }
            queue = filteredQueue;
        }
        #endregion

        #region private methods
        /// <summary>
        /// Handlers run synchronously on the caller's thread, which on UploadQueue's path still
        /// holds the writer lock.
        /// </summary>
        private void OnGroupAvailable()
        {
            GroupAvailableHandler groupAvailable = GroupAvailable;
            if (groupAvailable == null)
                return;
            groupAvailable(this, EventArgs.Empty);
        }
        #endregion

        #region private fields

        private Dictionary<ImportEntryCacheID, InnerUploadQueue> innerUploadQueues = new Dictionary<ImportEntryCacheID, InnerUploadQueue>();//NOTE: This accounts for the possibility that different repositories are being imported into (and therefore putting pressure on the number of threads that can be dedicated to upload to those different repositories).

        /// <summary>
        /// FIFO order here gives round-robin service across cache IDs.
        /// </summary>
        private Queue<ImportEntryCacheID> orderedFreeImportEntryCacheIDs = new Queue<ImportEntryCacheID>();
        /// <summary>
        /// An ID in this set is not in the free queue and stays out until UnlockGroup.
        /// </summary>
        private HashSet<ImportEntryCacheID> lockedImportEntryCacheIDs = new HashSet<ImportEntryCacheID>();

        #endregion
    }

}
