using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.SessionState;
using Obnevio.RepositoryAccess;

namespace Obnevio.WebAccessMobile.ImportAppendImage
{
    /// <summary>
    /// Encapsulates all the state that is needed for importing a group of pages
    /// </summary>
    internal class ImportJobDataItem
    {
        /// <summary>
        /// this contains the entries that have been stored, it is parallel to importEntryStatuses, and has the
        /// same number of list elements
        /// </summary>
        private List<List<ImportEntry>> importEntries = new List<List<ImportEntry>>();

        /// <summary>
        /// this contains the status pertaining to different import groups, it is parallel to importEntries, and has the
        /// same number of list elements. import entries are stored in the order they are sent to the server from the client,
        /// and for image processing to be OCR correctly, OCR operations are started on that order. However,  on a multi-threaded
        /// server, that does not mean that the image processing is done in that order.  The ready for upload flag ensures
        /// that the pages are stored in the LF document in the correct roder.
        /// </summary>
        private List<ImportEntryGroupState> importEntryStatuses = new List<ImportEntryGroupState>();

        /// <summary>
        /// this is used to make sure we don't insert different get entries from an app part when it retries
        /// </summary>
        public HashSet<int> pages = new HashSet<int>();

        /// <summary>
        /// Returns the ImportJobState of this import job.
        /// </summary>
        public ImportJobState ImportJobState
        {
            get
            {
                // Both conditions are needed: every group complete, and AllInputReceived set. Zero
                // groups with all input received counts as Done.
                var total = importEntryStatuses.Count;
                var completed = importEntryStatuses.Cast<ImportEntryGroupState>().Where(state => state.IsProcessingComplete).Count();
                if(!this.AllInputReceived || total != completed)
                {
                    return ImportJobState.InProgress;
                }
                return ImportJobState.Done;
            }
        }

        public ImportJobDataItem(ImportJobID importJobID, int LFDocID)
        {
            this.ImportJobID = importJobID;
            this.LFDocID = LFDocID;
        }

        /// <summary>
        /// Each imported set of data needs to be identified by an id which we call the ImportJobID.
        /// </summary>
        public ImportJobID ImportJobID {get; private set;}

        /// <summary>
        /// This is the session this document is of.  There is one per device/login credential
        /// that this plugin is using the server for.
        /// </summary>
        public HttpSessionState Session {get; set;}

        /// <summary>
        /// The id of the document that we're trying to import pages to.
        /// </summary>
        public int LFDocID {get; set;}

        /// <summary>
        /// The DocumentInfo of the document that we're trying to import pages to.
        /// </summary>
        public DocumentInfo Doc {get; set;}

        /// <summary>
        /// Used to indicate whether this doc data item should be removed immediately
        /// on job completion (true), or later (false).
        /// </summary>
        public bool ShouldRemoveImmediatelyOnCompletion { get; set; }

        /// <summary>
        /// When did the job end (<see cref="ImportJobState"/> became Done).
        /// </summary>
        public DateTime EndTime {get; set;}

        /// <summary>
        /// the arguments with which to import.
        /// </summary>
        public ImportAppendArgs ImgArgs { get; set; }

        /// <summary>
        /// Adds an import entry group to the list of entries.
        /// </summary>
        /// <param name="entries">the import entries to add</param>
        /// <param name="groupID">the (current) offset of the newly added group into the list</param>
        /// <returns>whether the group was added</returns>
        public bool AddEntryGroup(List<ImportEntry> entries, HttpSessionState session, DocumentInfo doc, int pageID, ImportAppendArgs imgArgs, out int groupID)
        {
            //HACK: Paging is incredibly buggy. For some reason, some part will both retry one part and insert an additional part.
            //We really should fix it in the app part, but app parts are stuck in stream.
            // Here I address it by always inserting an end of file part (pageID==-1) and checking existing parts if groupID is not -1.
            // A long-term recommended approach is to fix paging and external dependency in the app part.
            if(imgArgs.Retry == 1 && importEntryStatuses.Count > 0 && pages.Contains(pageID))
            {
                // Only the last group is checked, not the group registered for pageID. If the
                // retried page is not the newest, this can remove a different page's group.
                var lastEntry = importEntryStatuses[importEntryStatuses.Count - 1];
                // A group that is Ready, Processing or Done is left alone, and the retry then
                // falls through as a duplicate.
                if (lastEntry.UploadToLF == ImportEntryGroupState.UploadState.NotReady || lastEntry.UploadToLF == ImportEntryGroupState.UploadState.Failed)
                {
                    importEntryStatuses.Remove(lastEntry);
                    importEntries.RemoveAt(importEntries.Count - 1);
                    pages.Remove(pageID);
                }
            }

            // pageID -1 marks an end part and is always added. Its -1 stays in pages, but that
            // never blocks later -1 parts.
            if (pageID == -1 || !pages.Contains(pageID))
            {
                this.importEntries.Add(entries);
                this.importEntryStatuses.Add(new ImportEntryGroupState());
                this.Session = session;
                this.Doc = doc;
                this.pages.Add(pageID);
                this.ImgArgs = imgArgs;
                // The offset equals the index in both parallel lists. Removing the last group on
                // retry lets the next group reuse that offset.
                groupID = this.importEntries.Count - 1;
                return true;
            }

            //The entry is a duplicate, ignore it and return false;
            groupID = 0;
            return false;
        }

        /// <summary>
        /// Gets the list of import entries that were queued up but is ready for upload (Image processing is done).
        /// </summary>
        /// <returns>
        /// A list of tuples of (entry id, entry list) that is ready for upload.
        /// </returns>
        public List<Tuple<int, List<ImportEntry>>> GetEntriesReadyForUpload()
        {
            
            List<Tuple<int, List<ImportEntry>>> readyForUploadEntries = new List<Tuple<int, List<ImportEntry>>>();

            // Groups upload strictly in the order they were sent. The scan stops at the first
            // NotReady group, so if groups 0 and 2 are ready but 1 is still processing, only group
            // 0 is returned.
            for (var i = 0; i < importEntryStatuses.Count; i++)
            {
                // Groups already Processing, Done or Failed are skipped but do not stop the scan.
                if (importEntryStatuses[i].UploadToLF == ImportEntryGroupState.UploadState.Ready)
                {
                    readyForUploadEntries.Add(Tuple.Create(i, this.importEntries[i]));
                }

                if (importEntryStatuses[i].UploadToLF == ImportEntryGroupState.UploadState.NotReady)
                {
                    break;
                }
            }

            return readyForUploadEntries;
        }

        /// <summary>
        /// Gets the list of import entries at the position indicated by the argument.
        /// </summary>
        /// <param name="position">the position of the list within the list of import entries</param>
        /// <returns>A list of import entries</returns>
        public List<ImportEntry> GetImportEntries(int position)
        {
            // Throws ArgumentOutOfRangeException when position is outside 0 to Count-1.
            return this.importEntries[position];
        }

        /// <summary>
        /// Replaces the list of import entries at the position indicated by the argument.
        /// </summary>
        /// <param name="entries">the new list of import entries</param>
        /// <param name="position">the position of the list within the list of import entries</param>
        public void UpdateImportEntries(int position, List<ImportEntry> entries)
        {
            this.importEntries[position] = entries;
        }

        /// <summary>
        /// Changes the state of the state of the entry at the given position to the 
        /// state indicated by the second argument.
        /// </summary>
        /// <param name="position">the position of the group within the list that's
        /// being whose state is changing</param>
        /// <param name="status">the new state</param>
        public void UpdateEntryStatus(int position, ImportEntryGroupState.ImageProcessingState status)
        {
            // Each status change rechecks whether the job is Done and restamps EndTime, so EndTime
            // is the time of the last change made while Done.
            this.importEntryStatuses[position].ImageProcessing = status;
            RecordDoneTime();
        }

        /// <summary>
        /// Changes the state of the state of the processing indicated by the second argument.
        /// </summary>
        /// <param name="position">the position of the group within the list that's
        /// whose state is changing</param>
        /// <param name="status">the new state</param>
        public void UpdateEntryStatus(int position, ImportEntryGroupState.UploadState status)
        {
            this.importEntryStatuses[position].UploadToLF = status;
            RecordDoneTime();
        }

        /// <summary>
        /// For generating a return value that indicates the status of an import job.
        /// </summary>
        public ImportJobStatus ToImportJobStatus
        {
            get
            {
                ImportJobStatus status = new ImportJobStatus();

                status.PageImageProcessingStatuses = importEntryStatuses.Cast<ImportEntryGroupState>().Select(groupState => groupState.ImageProcessing).ToList();
                status.PageUploadToLFStatuses = importEntryStatuses.Cast<ImportEntryGroupState>().Select(groupState => groupState.UploadToLF).ToList();
                // Reports false until all input is received, even when every listed page is
                // complete.
                status.DocumentCreationComplete = this.ImportJobState == ImportJobState.Done;

                return status;
            }
        }

        #region Clean up

        /// <summary>
        /// Returns whether this data item should be removed from persistence.
        /// </summary>
        public bool ShouldBeRemoved(TimeSpan timeRecordShouldBeKept)
        {
            if (this.ImportJobState != ImportJobState.Done)
            {
                return false;
            }
            return this.ShouldRemoveImmediatelyOnCompletion || DateTime.Now - this.EndTime > timeRecordShouldBeKept;
        }

        bool allInputReveived;
        public bool AllInputReceived
        {
            get => allInputReveived;
            set
            {
                allInputReveived = value;
                RecordDoneTime();
            }
        }

        private void RecordDoneTime()
        {
            if (this.ImportJobState == ImportJobState.Done)
            {
                // Uses local time, so any comparison against it must also use DateTime.Now.
                this.EndTime = DateTime.Now;
            }
        }

        #endregion
    }
}
