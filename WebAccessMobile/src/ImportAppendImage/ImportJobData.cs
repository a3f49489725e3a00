/*
 * Guards an inner import job store so that request threads and a background timer can share it:
 * every lookup runs under the reader lock and every change under the writer lock, each released in
 * a finally block even when the inner call throws. Events raised by the store are raised again
 * from this object, so subscribers attach here and not to the store. A repeating timer created in
 * the constructor calls CleanupExpiredJobs on a thread-pool thread, so that sweep takes the writer
 * lock like any other change. The event argument classes carry job IDs, group positions and
 * entries to those subscribers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Obnevio.RepositoryAccess;
using System.Web.SessionState;
using System.Timers;

namespace Obnevio.WebAccessMobile.ImportAppendImage
{
    /// <summary>
    /// A data structure for holding the event data passed to the event handler.
    /// </summary>
    internal class DistProcDoneArgs : EventArgs
    {
        /// <summary>
        /// Bundles one group's outcome: the job, the group's position, its entries, the overall
        /// success and two separate flags for image-processing errors and an impeded job.
        /// </summary>
        public DistProcDoneArgs(ImportJobID importJobID, int importGroupPos,
                List<ImportEntry> entries, bool success, bool hadImageProcessingErrors, bool jobWasImpeded)
        {
            this.ImportJobID = importJobID;
            this.ImportGroupPos = importGroupPos;
            this.Entries = entries;
            this.Success = success;
            this.HadImageProcessingErrors = hadImageProcessingErrors;
            this.JobWasImpeded = jobWasImpeded;
        }

        public ImportJobID ImportJobID { get; private set; }

        public int ImportGroupPos { get; private set; }

        public List<ImportEntry> Entries { get; private set; }

        public bool Success { get; private set; }

        public bool HadImageProcessingErrors { get; private set; }

        public bool JobWasImpeded { get; private set; }
        
    }

    /// <summary>
    /// A data structure for holding the event data passed to the event handler.
    /// </summary>
    internal class GroupReadyForUploadArgs : EventArgs
    {
        /// <summary>
        /// Groups are given as (position, entries) pairs, so a handler can tell which group of the
        /// job each entry list belongs to.
        /// </summary>
        public GroupReadyForUploadArgs(ImportJobID importJobID, List<Tuple<int, List<ImportEntry>>> entryIdxAndGroups)
        {
            this.ImportJobID = importJobID;
            this.EntryIdxAndGroups = entryIdxAndGroups;
        }

        public ImportJobID ImportJobID { get; private set; }

        /// <summary>
        /// A list of tuples of import entries that are ready for upload.  
        /// The offset value of import entries corresponds to the
        /// position of the import entries in the overall string of import entries.
        /// See ImportJobData.cs for the meaning of this.
        /// </summary>
        public List<Tuple<int, List<ImportEntry>>> EntryIdxAndGroups { get; private set; }
    }

    /// <summary>
    /// A data structure for holding the event data passed to the event handler.
    /// </summary>
    internal class ImportJobDoneArgs : EventArgs
    {
        public ImportJobDoneArgs(ImportJobID importJobID)
        {
            this.ImportJobID = importJobID;
        }

        public ImportJobID ImportJobID { get; private set; }
    }

    /// <summary>
    /// Thread safe abstraction of the import job data.
    /// </summary>
    internal class ImportJobData
    {
        /// <summary>
        /// Fires every timeToKeepExpiredJobs milliseconds; because AutoReset is set, it keeps
        /// firing for the life of this object.
        /// </summary>
        private System.Timers.Timer cleanupTimer;

        public event GroupReadyForUploadHandler GroupReadyForUpload;

        public event ImportJobDoneHandler ImportJobDone;

        private ReadWriteLock readWriteLock = new ReadWriteLock();

        /// <summary>
        /// The store behind every public method here; the constructor only subscribes to its
        /// events, and all other access goes through readWriteLock.
        /// </summary>
        private UImportJobData data = new UImportJobData();

        /// <summary>
        /// Read once when the object is built. Field initializers run before the constructor body,
        /// so the timer is created with the configured value. The same number is both the timer
        /// interval and the value handed to CleanupExpiredJobs, so with 60000 the sweep runs about
        /// once a minute.
        /// </summary>
        private int timeToKeepExpiredJobs = Properties.Settings.Default.timeToKeepExpiredJobsInMilliSeconds;

        public ImportJobData()
        {
            // Without these two subscriptions, subscribers to this object's GroupReadyForUpload
            // and ImportJobDone events would never be called.
            this.data.GroupReadyForUpload += this.GroupReadyForUploadHandler;
            this.data.ImportJobDone += this.ImportJobDoneHandler;
            this.cleanupTimer = new System.Timers.Timer(this.timeToKeepExpiredJobs);
            this.cleanupTimer.Elapsed += CleanupExpiredJobs;
            this.cleanupTimer.AutoReset = true;
            // Started last, once the handler and interval are in place; Elapsed is raised on a
            // thread-pool thread, concurrently with request threads.
            this.cleanupTimer.Start();
        }

        /// <summary>
        /// The result is kept in a local and returned after the finally block has released the
        /// reader lock; it is null only when the store returns null.
        /// </summary>
        public Tuple<HttpSessionState, DocumentInfo> GetSessionAndDoc(ImportJobID importJobID)
        {
            Tuple<HttpSessionState, DocumentInfo> sessionAndDoc = null;
            this.readWriteLock.AcquireReaderLock();
            try
            {
                sessionAndDoc = this.data.GetSessionAndDoc(importJobID);
            }
            finally
            {
                this.readWriteLock.ReleaseReaderLock();
            }
            return sessionAndDoc;
        }

        public ImportAppendArgs GetImportAppendArgs(ImportJobID importJobID)
        {
            this.readWriteLock.AcquireReaderLock();
            try
            {
                return this.data.GetImportAppendArgs(importJobID);
            }
            finally
            {
                this.readWriteLock.ReleaseReaderLock();
            }
        }

        public List<ImportEntry> GetImportEntries(ImportJobID importJobID, int position)
        {
            this.readWriteLock.AcquireReaderLock();
            try
            {
                return this.data.GetImportEntries(importJobID, position);
            }
            finally
            {
                this.readWriteLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Takes the writer lock because adding a group changes the job; the returned flag and
        /// groupID come straight from the store call.
        /// </summary>
        public bool AddEntryGroup(ImportJobID importJobID, int lFDocID, List<ImportEntry> entryGroup, HttpSessionState session, DocumentInfo lfDoc, int pageID, ImportAppendArgs imgArgs, out int groupID)
        {
            this.readWriteLock.AcquireWriterLock();
            try
            {
                return this.data.AddEntryGroup(importJobID, lFDocID, entryGroup, session, lfDoc, pageID, imgArgs, out groupID);
            }
            finally
            {
                this.readWriteLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Unlike the other changes, this addresses the job by cache ID and document ID rather than
        /// by an ImportJobID.
        /// </summary>
        public void SetAllInputRecieved(ImportEntryCacheID importEntryCacheID, int lfDocID)
        {
            this.readWriteLock.AcquireWriterLock();
            try
            {
                this.data.SetAllInputRecieved(importEntryCacheID, lfDocID);
            }
            finally
            {
                this.readWriteLock.ReleaseWriterLock();
            }
        }

        public void UpdateEntryGroup(ImportJobID importJobID, int position, List<ImportEntry> entries)
        {
            this.readWriteLock.AcquireWriterLock();
            try
            {
                this.data.UpdateEntryGroup(importJobID, position, entries);
            }
            finally
            {
                this.readWriteLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// This overload is chosen at compile time by the enum type of the third argument; it
        /// records the image processing state.
        /// </summary>
        public void UpdateEntryGroupStatus(ImportJobID importJobID, int position, ImportEntryGroupState.ImageProcessingState newImageProcessingState)
        {
            this.readWriteLock.AcquireWriterLock();
            try
            {
                this.data.UpdateEntryStatus(importJobID, position, newImageProcessingState);
            }
            finally
            {
                this.readWriteLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Chosen when the third argument is an UploadState; it records the upload state of the
        /// group at that position.
        /// </summary>
        public void UpdateEntryGroupStatus(ImportJobID importJobID, int position, ImportEntryGroupState.UploadState newUploadState)
        {
            this.readWriteLock.AcquireWriterLock();
            try
            {
                this.data.UpdateEntryStatus(importJobID, position, newUploadState);
            }
            finally
            {
                this.readWriteLock.ReleaseWriterLock();
            }
        }

        public void Cleanup(ImportJobID importJobID)
        {
            this.readWriteLock.AcquireWriterLock();
            try
            {
                this.data.Cleanup(importJobID);
            }
            finally
            {
                this.readWriteLock.ReleaseWriterLock();
            }
        }

        public void MarkForDeletion(ImportJobID importJobID)
        {
            this.readWriteLock.AcquireWriterLock();
            try
            {
                this.data.MarkForDeletion(importJobID);
            }
            finally
            {
                this.readWriteLock.ReleaseWriterLock();
            }
        }

        public void RemoveFromDeleteHistory(ImportJobID importJobID)
        {
            this.readWriteLock.AcquireWriterLock();
            try
            {
                this.data.RemoveFromDeleteHistory(importJobID);
            }
            finally
            {
                this.readWriteLock.ReleaseWriterLock();
            }
        }

        public ImportJobStatus GetImportJobStatus(ImportJobID importJobID)
        {
            this.readWriteLock.AcquireReaderLock();
            try
            {
                return this.data.GetImportJobStatus(importJobID);
            }
            finally
            {
                this.readWriteLock.ReleaseReaderLock();
            }
        }

        public Dictionary<int, ImportJobStatus> GetImportJobStatuses(ImportEntryCacheID importEntryCacheID, string deviceID)
        {
            this.readWriteLock.AcquireReaderLock();
            try
            {
                return this.data.GetImportJobStatuses(importEntryCacheID, deviceID);
            }
            finally
            {
                this.readWriteLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Periodically removes the jobs that have expired.
        /// </summary>
        public void CleanupExpiredJobs(object sender, ElapsedEventArgs e)
        {
            // Called from the timer's thread, so it takes the writer lock to keep the sweep from
            // changing the store while a request thread is reading or updating it.
            this.readWriteLock.AcquireWriterLock();
            try
            {
                this.data.CleanupExpiredJobs(this.timeToKeepExpiredJobs);
            }
            finally
            {
                this.readWriteLock.ReleaseWriterLock();
            }
        }

        protected void OnGroupReadyForUpload(GroupReadyForUploadArgs e)
        {
            // Copying the delegate to a local means a subscriber removed on another thread between
            // the null check and the call cannot cause a null reference.
            var handler = this.GroupReadyForUpload;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Receives the store's event and raises it again with this object as sender, so
        /// subscribers never see the inner store.
        /// </summary>
        protected void GroupReadyForUploadHandler(object sender, GroupReadyForUploadArgs e)
        {
            OnGroupReadyForUpload(e);
        }

        protected void OnImportJobDone(ImportJobDoneArgs e)
        {
            var handler = this.ImportJobDone;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Same forwarding as for GroupReadyForUpload, applied to job completion.
        /// </summary>
        protected void ImportJobDoneHandler(object sender, ImportJobDoneArgs e)
        {
            OnImportJobDone(e);
        }
    }
}
