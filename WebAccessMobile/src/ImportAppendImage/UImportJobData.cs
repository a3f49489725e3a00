using System;
using System.Collections.Generic;
using System.Linq;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileConfig.Configurations;

namespace Obnevio.WebAccessMobile.ImportAppendImage
{
    /// <summary>
    /// State of all import jobs keyed by job ID; nothing in this class takes a lock, so callers
    /// must serialize access.
    /// </summary>
    internal class UImportJobData
    {
        private Dictionary<ImportJobID, ImportJobDataItem> dataItems = new Dictionary<ImportJobID, ImportJobDataItem>();
        private HashSet<ImportJobID> jobsMarkedForDeletion = new HashSet<ImportJobID>();

        public event GroupReadyForUploadHandler GroupReadyForUpload;
        public event ImportJobDoneHandler ImportJobDone;

        /// <summary>
        /// Out parameter is group ID of new entry group added
        /// </summary>
        public bool AddEntryGroup(ImportJobID importJobID, int lFDocID, List<ImportEntry> entryGroup,
            System.Web.SessionState.HttpSessionState session, Obnevio.RepositoryAccess.DocumentInfo lfDoc,
            int pageID, ImportAppendArgs imgArgs,
            out int groupID)
        {
            // A job is created the first time one of its groups arrives; any earlier deletion mark
            // for that ID is cleared first.
            if (!Contains(importJobID))
            {
                RemoveFromDeleteHistory(importJobID);
                dataItems.Add(importJobID, new ImportJobDataItem(importJobID, lFDocID));
            }
            return dataItems[importJobID].AddEntryGroup(entryGroup, session, lfDoc, pageID, imgArgs, out groupID);
        }

        /// <summary>
        /// Returns null if import job has been marked for deletion, otherwise returns the DocumentInfo and HTTPSessionState associated with the job.
        /// </summary>
        public Tuple<System.Web.SessionState.HttpSessionState, DocumentInfo> GetSessionAndDoc(ImportJobID importJobID)
        {
            if (IsMarkedForDeletion(importJobID))
            {
                return null;
            }
            else if (!Contains(importJobID))
            {
                throw new System.ArgumentException("ImportJobID, " + importJobID + ", could not be found.");
            }
            return new Tuple<System.Web.SessionState.HttpSessionState, DocumentInfo>(dataItems[importJobID].Session, dataItems[importJobID].Doc);
        }

        /// <summary>
        /// Returns null if import job has been marked for deletion or is not found, otherwise returns the job's ImportAppendArgs
        /// </summary>
        public ImportAppendArgs GetImportAppendArgs(ImportJobID importJobID)
        {
            if (IsMarkedForDeletion(importJobID))
            {
                return null;
            }
            else if (!Contains(importJobID))
            {
                return null;
            }
            return dataItems[importJobID].ImgArgs;
        }

        /// <summary>
        /// Returns an empty list if import job has been marked for deletion, otherwise returns the entry groups of the job that are ready for upload
        /// </summary>
        private List<Tuple<int, List<ImportEntry>>> GetGroupsReadyForUpload(ImportJobID importJobID)
        {
            if (IsMarkedForDeletion(importJobID))
            {
                return new List<Tuple<int, List<ImportEntry>>>();
            }
            else if (!Contains(importJobID))
            {
                throw new System.ArgumentException("ImportJobID, " + importJobID + ", could not be found.");
            }
            return dataItems[importJobID].GetEntriesReadyForUpload();
        }

        /// <summary>
        /// Returns null if import job has been marked for deletion, otherwise returns ImportEntry list for targeted job group
        /// </summary>
        public List<ImportEntry> GetImportEntries(ImportJobID importJobID, int position)
        {
            if (IsMarkedForDeletion(importJobID))
            {
                return null;
            }
            else if (!Contains(importJobID))
            {
                return null;
            }
            return dataItems[importJobID].GetImportEntries(position);
        }

        /// <summary>
        /// Sets the AllInputReceived flag for the import jobs of that document.
        /// </summary>
        public void SetAllInputRecieved(ImportEntryCacheID importEntryCacheID, int lfDocID)
        {
            foreach (var job in dataItems.Values.ToList())
            {
                // Every matching job that is already Done gets its done event; jobs still
                // running are just flagged.
                if (job.LFDocID == lfDocID)
                {
                    job.AllInputReceived = true;
                    // signal done here
                    if (job.ImportJobState == ImportJobState.Done)
                    {
                        this.OnImportJobDone(job.ImportJobID);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the entry group at the given position to entries.
        /// </summary>
        public void UpdateEntryGroup(ImportJobID importJobID, int position, List<ImportEntry> entries)
        {
            if (IsMarkedForDeletion(importJobID))
            {
                return;
            }
            else if (!Contains(importJobID))
            {
                throw new System.ArgumentException("ImportJobID, " + importJobID + ", could not be found.");
            }
            dataItems[importJobID].UpdateImportEntries(position, entries);
        }

        public void UpdateEntryStatus(ImportJobID importJobID, int position, ImportEntryGroupState.ImageProcessingState newImageProcessingState)
        {
            if (IsMarkedForDeletion(importJobID) || !Contains(importJobID))
            {
                return;
            }
            var job = dataItems[importJobID];
            job.UpdateEntryStatus(position, newImageProcessingState);

            // Notify upload thread if necessary.
            if (newImageProcessingState == ImportEntryGroupState.ImageProcessingState.Done || newImageProcessingState == ImportEntryGroupState.ImageProcessingState.HasErrors)
            {
                // Every group that is ready is sent at once and then marked Processing, so it is
                // not queued twice.
                List<Tuple<int, List<ImportEntry>>> entryIdxAndGroups = GetGroupsReadyForUpload(importJobID) ?? new List<Tuple<int, List<ImportEntry>>>();
                if (entryIdxAndGroups.Count > 0)
                {
                    this.OnGroupReadyForUpload(importJobID, entryIdxAndGroups);
                }

                foreach (var entry in entryIdxAndGroups)
                {
                    UpdateEntryStatus(importJobID, entry.Item1, ImportEntryGroupState.UploadState.Processing);
                }
            }
        }

        public void UpdateEntryStatus(ImportJobID importJobID, int position, ImportEntryGroupState.UploadState newUploadState)
        {
            if (IsMarkedForDeletion(importJobID) || !Contains(importJobID))
            {
                return;
            }
            var job = dataItems[importJobID];
            job.UpdateEntryStatus(position, newUploadState);
            // Raised on every upload update while the job state is Done, so handlers may run more
            // than once.
            if (job.ImportJobState == ImportJobState.Done)
            {
                this.OnImportJobDone(importJobID);
            }
        }

        /// <summary>
        /// Removes importJobID and its associated data from memory.
        /// </summary>
        public void Cleanup(ImportJobID importJobID)
        {
            if (!Contains(importJobID))
            {
                return;
            }
            dataItems.Remove(importJobID);
            RemoveFromDeleteHistory(importJobID);
        }

        /// <summary>
        /// Marks importJobID for deletion.
        /// </summary>
        public void MarkForDeletion(ImportJobID importJobID)
        {
            if (!Contains(importJobID))
            {
                return;
            }
            this.OnImportJobDone(importJobID);
            dataItems.Remove(importJobID);
            jobsMarkedForDeletion.Add(importJobID);
        }

        /// <summary>
        /// Removes importJobID from the set of jobs marked for deletion (i.e. assumes job has been deleted).
        /// </summary>
        public void RemoveFromDeleteHistory(ImportJobID importJobID)
        {
            // Drops the job's data as well as its deletion mark.
            dataItems.Remove(importJobID);
            jobsMarkedForDeletion.Remove(importJobID);
        }

        /// <summary>
        /// Returns the job status of import job with importJobID
        /// </summary>
        public ImportJobStatus GetImportJobStatus(ImportJobID importJobID)
        {
            if (!Contains(importJobID))
            {
                return null;
            }
            return dataItems[importJobID].ToImportJobStatus;
        }

        public Dictionary<int, ImportJobStatus> GetImportJobStatuses(ImportEntryCacheID importEntryCacheID, string deviceID)
        {
            System.Collections.Generic.IEnumerable<System.Linq.IGrouping<int, ImportJobStatus>> d =
                dataItems.Keys
                    .Cast<ImportJobID>()
                    .Select(importJobID => new { importJobID, dataItem = dataItems[importJobID] })
                    .Where(a => importEntryCacheID.Equals(a.importJobID.ImportEntryCacheID))
                    .GroupBy(a => a.dataItem.LFDocID, a => a.dataItem.ToImportJobStatus);
            // Each document keeps the status of the first job found for it.
            return d.ToDictionary(group => group.Key, group => group.First());
        }

        /// <summary>
        /// Removes expired jobs from memory and marks expired jobs for deletion.
        /// </summary>
        public void CleanupExpiredJobs(int timeToKeepFinishedJobs)
        {
            List<ImportJobID> jobsMarkedForDeletion =
                dataItems.Keys
                    .Cast<ImportJobID>()
                    .Select(importJobID => new { importJobID, importJobDataItem = dataItems[importJobID] })
                    .Where(
                        a =>
                            a.importJobDataItem.ShouldBeRemoved(new TimeSpan(0, 0,
                                timeToKeepFinishedJobs / 1000)))
                    .Select(a => a.importJobID).ToList();

            foreach (ImportJobID jobID in jobsMarkedForDeletion)
            {
                this.MarkForDeletion(jobID);
                // Clears the mark right away, so a later group with the same ID starts a fresh
                // job.
                this.RemoveFromDeleteHistory(jobID);
            }
        }

        /// <summary>
        /// Returns true if entry with importJobID has already been marked for deletion.
        /// </summary>
        private bool IsMarkedForDeletion(ImportJobID importJobID)
        {
            return jobsMarkedForDeletion.Contains(importJobID);
        }

        /// <summary>
        /// Returns true if dataItems contains importJobID, false otherwise.
        /// </summary>
        private bool Contains(ImportJobID importJobID)
        {
            return dataItems.ContainsKey(importJobID);
        }

        /// <summary>
        /// Triggers GroupReadyForUpload events with the image processed entry and its assoicated job ID.
        /// </summary>
        protected void OnGroupReadyForUpload(ImportJobID importJobID, List<Tuple<int, List<ImportEntry>>> entryIdxAndGroups)
        {
            // Copying the delegate first means a handler that unsubscribes between the null check
            // and the call cannot cause a null dereference.
            GroupReadyForUploadHandler groupReadyForUpload = this.GroupReadyForUpload;
            if (groupReadyForUpload != null)
            {
                groupReadyForUpload(this, new GroupReadyForUploadArgs(importJobID, entryIdxAndGroups));
            }
        }

        /// <summary>
        /// Callback for when an import job is done and sends a message to the upload thread notifying it that it can stop waiting.
        /// </summary>
        protected void OnImportJobDone(ImportJobID importJobID)
        {
            ImportJobDoneHandler importJobDone = this.ImportJobDone;
            if (importJobDone != null)
            {
                importJobDone(this, new ImportJobDoneArgs(importJobID));
            }
        }
    }
}
