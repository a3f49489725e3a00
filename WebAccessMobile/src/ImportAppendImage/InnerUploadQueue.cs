/*
 * Holds the pending entry groups of all import jobs that share one cache ID, as a FIFO queue for
 * each job kept in a dictionary. GetNextGroup takes from the first job the dictionary enumerates
 * and drops that job once its queue is empty, so IsEmpty means no job has groups left. The class
 * has no locking of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.WebAccessMobile.ImportAppendImage
{
    class InnerUploadQueue
    {
        public bool IsEmpty => orderedEntryGroups.Count == 0;

        /// <summary>
        /// A job with an empty list gets no queue. A later non-empty Add for the same job appends
        /// its groups after the earlier ones, in order.
        /// </summary>
        public void Add(ImportJobID importJobID, List<Tuple<int, List<ImportEntry>>> entryIdxAndGroups)
        {
            if (!orderedEntryGroups.ContainsKey(importJobID) && entryIdxAndGroups.Count > 0)
            {
                orderedEntryGroups.Add(importJobID, new Queue<Tuple<int, List<ImportEntry>>>());
            }

            foreach (var entryIdxAndGroup in entryIdxAndGroups)
            {
                orderedEntryGroups[importJobID].Enqueue(entryIdxAndGroup);
            }
        }

        public bool Contains(ImportJobID importJobID)
        {
            return orderedEntryGroups.ContainsKey(importJobID);
        }

        public void Remove(ImportJobID importJobID)
        {
            orderedEntryGroups.Remove(importJobID);
        }

        /// <summary>
        /// Returns null and a default job ID when nothing is queued.
        /// </summary>
        public Tuple<int, List<ImportEntry>> GetNextGroup(out ImportJobID importJobID)
        {
            if (IsEmpty)
            {
                importJobID = default(ImportJobID);
                return null;
            }

            importJobID = GetImportJobIDOfNextEntryGroup();
            Tuple<int, List<ImportEntry>> retval = orderedEntryGroups[importJobID].Dequeue();

            // Dropping the drained job here is what lets IsEmpty turn true.
            if (orderedEntryGroups[importJobID].Count == 0)
                orderedEntryGroups.Remove(importJobID);

            return retval;
        }

        #region private methods
        private ImportJobID GetImportJobIDOfNextEntryGroup()
        {
            return orderedEntryGroups.Keys.First();
        }
        #endregion

        #region private fields
        private Dictionary<ImportJobID, Queue<Tuple<int, List<ImportEntry>>>> orderedEntryGroups = new Dictionary<ImportJobID, Queue<Tuple<int, List<ImportEntry>>>>();
        #endregion
    }
}
