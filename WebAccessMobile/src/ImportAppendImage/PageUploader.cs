/*
 * Runs the background upload of queued entry groups into repository documents and reports each
 * result through GroupUploaded. StartUploadingAsync starts a main upload thread that never exits
 * and a timer thread that sets the shared AutoResetEvent every 30 seconds; the queue's
 * GroupAvailable event sets it too. On each pass the main thread asks ConcurrentThreadPolicy how
 * many worker threads to add for the current number of cache IDs, and a worker exits when the
 * policy counts too many. Every thread takes one locked group at a time from the shared
 * UploadQueue, imports its entries and then unlocks the cache ID.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using static Obnevio.WebAccessMobileCommon.Util.AppServerLogger;

namespace Obnevio.WebAccessMobile.ImportAppendImage
{
    class PageUploader
    {
        #region event handlers
        public event GroupUploadedHandler GroupUploaded;
        #endregion

        #region public methods

        #region constructors
        /// <summary>
        /// The queue's event is hooked before any thread starts, so groups added later can wake the
        /// main thread.
        /// </summary>
        public PageUploader()
        {
            uploadQueue.GroupAvailable += HandleGroupAvailableEvent;
        }
        #endregion

        /// <summary>
        /// Takes event-handler arguments and forwards the group to the queue, which may raise
        /// GroupAvailable and so set the wake-up event.
        /// </summary>
        public void AddGroup(object sender, GroupReadyForUploadArgs e)
        {
            uploadQueue.AddGroup(sender, e);
        }

        public void Remove(ImportJobID importJobID)
        {
            uploadQueue.Remove(importJobID);
        }

        /// <summary>
        /// The repository name is carried in the thread state and copied into every worker that the
        /// main thread creates. Calling this again starts another main thread and another timer
        /// thread on the same queue and event.
        /// </summary>
        public void StartUploadingAsync(string repoName)
        {
            UploadThreadState uploadThreadState = new UploadThreadState(isMainThread: true);

            uploadThreadState.repoName = repoName;

            Thread mainUploadThread = new Thread(UploadAllPages);
            mainUploadThread.Start(uploadThreadState);

            Thread periodicWakeupThread = new Thread(PeriodicallyAwakenUploadAllPages);
            periodicWakeupThread.Start();
        }
        #endregion

        #region private methods
        #region UploadAllPages and helper methods

        /// <summary>
        /// The periodic Set makes the main thread retry at least every 30 seconds, even if no
        /// GroupAvailable event arrives.
        /// </summary>
        private void PeriodicallyAwakenUploadAllPages()
        {
            while (true)
            {
                Thread.Sleep(longTimeOut);
                groupAvailableEvent.Set();
            }
        }
        /// <summary>
        /// On each pass the main thread may start workers, then one group is tried, and any group
        /// that was taken is reported whether or not its upload succeeded. Workers never wait on
        /// the event; they keep looping until the policy lets one exit. The main thread waits only
        /// after finding no free group.
        /// </summary>
        private void UploadAllPages(object uploadThreadStateObj)
        {
            UploadThreadState uploadThreadState = uploadThreadStateObj as UploadThreadState;

            string repoName = uploadThreadState.repoName;

            while (true)
            {
                CreateNewThreads(uploadThreadState);

                ImportJobID importJobID;
                int groupIndex;

                bool uploadSuccess;
                bool success = TryUploadAGroup(repoName, out importJobID, out groupIndex, out uploadSuccess);
                if (success)
                {
                    OnGroupUploaded(importJobID, groupIndex, uploadSuccess);
                }
                if (ShouldThreadDie(uploadThreadState, success))
                    break;
                // AutoResetEvent releases one waiter per Set and resets itself. A Set that arrives
                // while the thread is busy stays signalled, so the next WaitOne returns at once.
                if (ShouldThreadSleep(uploadThreadState, success))
                    groupAvailableEvent.WaitOne(); // wait until a group becomes available for processing before re-attempting the loop
            }
        }

        /// <summary>
        /// Only the main thread grows the pool, and it is not part of the policy's count. For
        /// example, with 6 cache IDs on 4 processors the ideal is 4; if the policy already counts
        /// 1, three more workers start.
        /// </summary>
        private void CreateNewThreads(UploadThreadState uploadThreadState)
        {
            if (!IsMainThread(uploadThreadState))
                return;

            int numImportEntryIDs = uploadQueue.NumImportEntryCacheIDs;

            int numNewThreads = threadPolicy.IncrementNumThreadsIfNecessary(numImportEntryIDs);

            for (int i = 0; i < numNewThreads; i++)
            {
                UploadThreadState uploadThreadState_Worker = new UploadThreadState(false);
                uploadThreadState_Worker.repoName = uploadThreadState.repoName;

                Thread workerThread = new Thread(UploadAllPages);
                workerThread.Start(uploadThreadState_Worker);
            }
        }

        bool IsMainThread(UploadThreadState uploadThreadState)
        {
            return uploadThreadState.IsMainThread;
        }

        private bool ShouldThreadSleep(UploadThreadState uploadThreadState, bool uploadedAGroup)
        {
            if (!IsMainThread(uploadThreadState))
                return false;

            return !uploadedAGroup;
        }

        /// <summary>
        /// Each worker that asks while the ideal is below the count gets one decrement. Workers
        /// therefore leave one at a time until the count matches the ideal.
        /// </summary>
        private bool ShouldThreadDie(UploadThreadState uploadThreadState, bool uploadedAGroup)
        {
            // We will not let the main upload thread die.
            if (IsMainThread(uploadThreadState))
                return false;

            int numImportEntryIDs = uploadQueue.NumImportEntryCacheIDs;

            return threadPolicy.DecrementNumThreadsIfNecessary(numImportEntryIDs);
        }

        /// <summary>
        /// Returns false only when no cache ID is free. Otherwise it returns true even if the
        /// upload threw, and uploadSuccess carries the outcome. The exception is logged and
        /// swallowed, so UnlockGroup runs either way and the cache ID is freed or dropped.
        /// </summary>
        private bool TryUploadAGroup(string repoName, out ImportJobID importJobID, out int groupIndex, out bool uploadSuccess)
        {
            importJobID = default(ImportJobID);
            // -1 means no group was taken.
            groupIndex = -1;
            uploadSuccess = false;

            ImportEntryCacheID importEntryCacheID;

            Tuple<int, List<ImportEntry>> groupIdxandEntryGroup = uploadQueue.LockAndGetGroup(out importEntryCacheID, out importJobID);

            if (groupIdxandEntryGroup == null)
                return false;

            groupIndex = groupIdxandEntryGroup.Item1;
            List<ImportEntry> entryGroup = groupIdxandEntryGroup.Item2;

            uploadSuccess = false;

            try
            {
                AppServerLogger.TraceMethod($"Group uploaded started. DocID={importJobID.LFDocID}, GroupIndex={groupIndex}", MethodProgress.Start, nameof(TryUploadAGroup));
                UploadGroup(repoName, importEntryCacheID, importJobID, groupIndex, entryGroup);
                uploadSuccess = true;
                AppServerLogger.TraceMethod($"Group uploaded ended. DocID={importJobID.LFDocID}, GroupIndex={groupIndex}", MethodProgress.End, nameof(TryUploadAGroup));


            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
            }

            uploadQueue.UnlockGroup(importEntryCacheID);

            return true;
        }
        /// <summary>
        /// Gets the session from the job's Session value, the repository from the cache ID's Repo
        /// name, and the document from the job's document ID. It then imports the group's entries
        /// in list order.
        /// </summary>
        private void UploadGroup(string repoName, ImportEntryCacheID importEntryCacheID, ImportJobID importJobID, int groupIdx, List<ImportEntry> entryGroup)
        {
            int LFDocID = importJobID.LFDocID;

            WebAccessMobileSession objSession = WebAccessMobileSession.GetSessionObject(importJobID.Session);
            WAMRepository wamRep = objSession.ConnectionManager.GetRepositoryByName(importEntryCacheID.Repo, false,
                string.Empty, string.Empty);


            Obnevio.RepositoryAccess.DocumentInfo LFDoc = (Obnevio.RepositoryAccess.DocumentInfo)(object)wamRep.OpenEntries.OpenEntry(LFDocID);


            // An exception from any entry ends the loop, and the remaining entries of the group
            // are not imported.
            foreach (ImportEntry importEntry in entryGroup)
                ImportHelper.ImportToLF(importEntry, LFDoc);

        }

        /// <summary>
        /// Handlers run on the upload thread that finished the group. The handler is copied to a
        /// local first, so an unsubscribe between the null check and the call cannot make the call
        /// null.
        /// </summary>
        private void OnGroupUploaded(ImportJobID importJobID, int groupIndex, bool uploadSuccess)
        {
            GroupUploadedHandler groupUploaded = GroupUploaded;
            if (groupUploaded == null)
                return;

            groupUploaded(this, new GroupUploadedArgs(importJobID, groupIndex, uploadSuccess));
        }

        #endregion
        #region methods that process events
        private void HandleGroupAvailableEvent(object sender, EventArgs e)
        {
            groupAvailableEvent.Set(); // Once a group is available for processing, alert a waiting thread to process that group.
        }

        #endregion
        #endregion

        #region inner classes
        /// <summary>
        /// Tracks how many worker threads exist and compares that with the ideal, which is the
        /// smaller of the cache-ID count and the processor count. Every change happens under
        /// lockObj, so concurrent increments and decrements see one consistent count.
        /// </summary>
        class ConcurrentThreadPolicy
        {
            #region private fields
            private int numThreads = 0;
            private ReaderWriterLockSlim numberOfThreadsLock = new ReaderWriterLockSlim();
            private object lockObj = new object();
            #endregion
            #region public methods
            public int IncrementNumThreadsIfNecessary(int numImportEntryIDs)
            {
                int numNewThreads = 0;
                lock (lockObj)
                {
                    int idealNumThreads = GetIdealNumThreads(numImportEntryIDs);
                    if (idealNumThreads > numThreads)
                    {
                        numNewThreads = idealNumThreads - numThreads;
                        numThreads = idealNumThreads;
                    }
                }
                return numNewThreads;
            }

            /// <summary>
            /// For example, with a count of 4 and 2 cache IDs the ideal is 2. The first two workers
            /// that ask get true and bring the count down to 2; later askers get false.
            /// </summary>
            public bool DecrementNumThreadsIfNecessary(int numImportEntryIDs)
            {
                bool shouldDecrement = false;
                lock (lockObj)
                {
                    int idealNumThreads = GetIdealNumThreads(numImportEntryIDs);
                    if (idealNumThreads < numThreads)
                    {
                        numThreads--;
                        shouldDecrement = true;
                    }

                }
                return shouldDecrement;
            }
            #endregion

            #region private methods
            /// <summary>
            /// For example, 3 IDs on 8 processors give 3, 12 IDs on 8 processors give 8, and 0 IDs
            /// give 0.
            /// </summary>
            private int GetIdealNumThreads(int numImportEntryIDs)
            {
                if (Environment.ProcessorCount >= numImportEntryIDs)
                    return numImportEntryIDs;
                else
                    return Environment.ProcessorCount;
            }
            #endregion
        }

        /// <summary>
        /// Per-thread data passed as the Thread start argument; IsMainThread is fixed at
        /// construction.
        /// </summary>
        class UploadThreadState
        {
            public UploadThreadState(bool isMainThread)
            {
                IsMainThread = isMainThread;
            }
            public bool IsMainThread { get; private set; }
            public string repoName { get; set; }
        }
        #endregion

        #region private fields
        /// <summary>
        /// Starts unsignalled, so the main thread's first wait blocks until a group is added or the
        /// timer fires.
        /// </summary>
        private AutoResetEvent groupAvailableEvent = new AutoResetEvent(false);
        private UploadQueue uploadQueue = new UploadQueue();
        private int longTimeOut = 30 * 1000; /* 30 seconds in millseconds */
        private ConcurrentThreadPolicy threadPolicy = new ConcurrentThreadPolicy();
        #endregion
    }
}
