using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig;
using Obnevio.WebAccessMobileConfig.Configurations;

namespace Obnevio.WebAccessMobile.ImportAppendImage
{
    public class NewDocumentPageImporter
    {
        private static NewDocumentPageImporter _instance;
        private static readonly object InstanceLock = new object();
        /// <summary>
        /// At most 100 background import threads run local image processing at once; later ones
        /// block in WaitOne until a slot is released.
        /// </summary>
        private static Semaphore pool = new Semaphore(100, 100);

        public bool DistributedImageProcessingAvailable { get; private set; }
        /// <summary>
        /// Always false here, so callers never route images to distributed processing.
        /// </summary>
        public bool DistributedImageProcessingReachable => false;

        private readonly ImportJobData _importJobData = new ImportJobData();
        private readonly PageUploader _pageUploader;

        /// <summary>
        /// Built only through Instance, with an empty repository name passed to the uploader.
        /// </summary>
        private NewDocumentPageImporter(string repoName)
        {
            _pageUploader = new PageUploader();
            _pageUploader.StartUploadingAsync(repoName);

            // Handlers are wired before any group is added, so a group that finishes processing is
            // always forwarded to the uploader and its upload result is always recorded.
            _pageUploader.GroupUploaded += SetImportGroupAsUploadedOrFailed;
            _importJobData.GroupReadyForUpload += _pageUploader.AddGroup;
            _importJobData.ImportJobDone += UnlockDocument;

            InitializeDistributedProcessingIfNecessary();
        }

        /// <summary>
        /// Public for tests: with isTest true the distributed-processing setup is skipped, while
        /// the uploader still starts.
        /// </summary>
        public NewDocumentPageImporter(string repoName, bool isTest)
        {
            _pageUploader = new PageUploader();
            _pageUploader.StartUploadingAsync(repoName);

            _pageUploader.GroupUploaded += SetImportGroupAsUploadedOrFailed;
            _importJobData.GroupReadyForUpload += _pageUploader.AddGroup;
            _importJobData.ImportJobDone += UnlockDocument;
            if (!isTest)
            {
                InitializeDistributedProcessingIfNecessary();
            }
        }

        public static NewDocumentPageImporter Instance
        {
            get
            {
                // Double-checked lock, so concurrent first requests create a single importer.
                if (_instance == null)
                {
                    lock (InstanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new NewDocumentPageImporter("");
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// This method sends ImportAppendArgs object to different places to be processed according to its settings and returns with a result
        /// of the processing.
        /// </summary>
        /// <returns>
        /// returns true when the image successfully goes through the import/append stage.
        /// </returns>
        public bool PreImportAppendPage(ImportAppendArgs imgArgs, bool newThread = true)
        {
            // A job is keyed by cache ID, document ID and session, so every page of one document
            // from one session falls into the same job.
            ImportJobID jobID = CreateJobID(imgArgs);
            List<ImportEntry> entryGroup;
            int groupPos;
            bool isAdded;
            // Writing the temp files and registering the group share one lock, so group positions
            // are handed out one at a time.
            lock (this)
            {
                entryGroup = CreateInitialEntryGroup(imgArgs);
                isAdded = _importJobData.AddEntryGroup(jobID, imgArgs.DocID, entryGroup, imgArgs.Session, imgArgs.Doc, imgArgs.PageNum,imgArgs, out groupPos);

            }
            // When the job data refuses the group, the temp files written just above stay on disk
            // and no processing starts.
            if (!isAdded)
            {
                return false;
            }
            if (newThread)
            {
                var state = new Wrapperobject { imgArgs = imgArgs, entryGroup = entryGroup, importJobID = jobID, groupIndex = groupPos };
                // Processing runs on a fresh thread, throttled by the semaphore, so the request
                // returns before the image is processed.
                Thread t = new Thread(() => { StartImportAppendPage(state); });
                t.Start();
                // Only the closure's state object keeps the arguments alive after this point.
                imgArgs = null;
            }
            else
            {
                // Inline processing never calls Cleanup, unlike the threaded path.
                DoLocalImageProcessing(entryGroup, jobID, groupPos, imgArgs);
            }
            return true;
        }

        /// <summary>
        /// This method process the provided image with the given import append argument and returns an import entry.
        /// </summary>
        public List<ImportEntry> ProcessImage(ImportAppendArgs imgArgs)
        {
            List<ImportEntry> entryGroup;
            lock (this)
            {
                entryGroup = CreateInitialEntryGroup(imgArgs);
            }
            bool hasImageProcessingErrors = false;
            try
            {
                hasImageProcessingErrors = ImageProcessing.LocalImageProcessing.ProcessImage(ref entryGroup, imgArgs);
            }
            catch (System.Exception ex)
            {
                AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Generic, "Exception thrown when doing local image processing.");
                return null;
            }

            return entryGroup;
        }

        /// <summary>
        /// This method is used in the PreImportAppendPage the first time the method is called. Afterwards
        /// the method is passed the state object that contains the appropriate parameters.
        /// </summary>
        public void StartImportAppendPage(object state)
        {

            // Blocks until one of the 100 slots is free.
            pool.WaitOne();
            Wrapperobject args = state as Wrapperobject;
            DoLocalImageProcessing(args.entryGroup, args.importJobID, args.groupIndex, args.imgArgs);
            // Removes the job's data as soon as this one group has been processed.
            _importJobData.Cleanup(args.importJobID);
            args = null;
            state = null;

            // Skipped when processing or cleanup throws, which leaves that slot taken for good.
            pool.Release();
        }

        private bool DoLocalImageProcessing(ImportJobID importJobID, int groupIndex)
        {
            return DoLocalImageProcessing(_importJobData.GetImportEntries(importJobID, groupIndex),
                    importJobID, groupIndex, _importJobData.GetImportAppendArgs(importJobID));
        }

        /// <summary>
        /// Always returns true; the outcome is reported only through the group status.
        /// </summary>
        private bool DoLocalImageProcessing(List<ImportEntry> entryGroup, ImportJobID importJobID, int groupIndex, ImportAppendArgs imgArgs)
        {
            bool localImageProcessingSucceeded = false;
            bool hasImageProcessingErrors = false;
            try
            {
                hasImageProcessingErrors = ImageProcessing.LocalImageProcessing.ProcessImage(ref entryGroup, imgArgs);
                localImageProcessingSucceeded = true;
            }
            catch (System.Exception ex)
            {
                AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Generic, "Exception thrown when doing local image processing.");
            }

            if (localImageProcessingSucceeded)
            {
                // Processed entries are stored only when processing completed without throwing, so
                // a failure keeps the original entries.
                _importJobData.UpdateEntryGroup(importJobID, groupIndex, entryGroup);
            }

            if (localImageProcessingSucceeded && !hasImageProcessingErrors)
            {
                _importJobData.UpdateEntryGroupStatus(importJobID, groupIndex, ImportEntryGroupState.ImageProcessingState.Done);
            }
            else
            {
                // A thrown exception and reported image errors both end in HasErrors, which still
                // lets the group move on to upload.
                _importJobData.UpdateEntryGroupStatus(importJobID, groupIndex, ImportEntryGroupState.ImageProcessingState.HasErrors);
            }
            return true;
        }

        /// <summary>
        /// This method cancels asks the PageUploader to cancel the currently-processing job if the importJobID is the currently-processing job,
        /// asks the PageUploader to remove this import job from the queue of job waiting to be uploaded,
        /// and marks the job for deletion so it can be cleanedup later.
        /// </summary>
        /// <param name="importJobID">importJobID for the importjob to be cancelled</param>
        public void CancelJob(ImportJobID importJobID)
        {
            // Marking for deletion raises ImportJobDone before the data is dropped, so the
            // document gets unlocked.
            _importJobData.MarkForDeletion(importJobID);
            _pageUploader.Remove(importJobID);
            // Right after marking, the job is also taken off the deleted-jobs set.
            _importJobData.RemoveFromDeleteHistory(importJobID);
        }

        /// <summary>
        /// This method terurns the ImportJobStatus object from the ImportJobData object
        /// </summary>
        /// <param name="importJobID">ImportJobID for the import job whose status is to be checked for</param>
        public ImportJobStatus GetImportJobStatus(ImportJobID importJobID)
        {
            return _importJobData.GetImportJobStatus(importJobID);
        }

        /// <summary>
        /// This method gets the import job statuses using the GetImportJobStatus method from the ImportJobData object
        /// </summary>
        /// <param name="importEntryCacheID">ImportEntryCacheID of the current import job</param>
        /// <param name="deviceID">Device id</param>
        public Dictionary<int, ImportJobStatus> GetImportJobStatuses(ImportEntryCacheID importEntryCacheID, string deviceID)
        {
            return _importJobData.GetImportJobStatuses(importEntryCacheID, deviceID);
        }

        private bool GetOCRLanguagesStoredInConfig(out List<string> languagesList)
        {
            languagesList = new List<string>();

            // Cloud servers in server storage mode read the languages from the cloud configuration
            // cache; every other setup reads the local configuration.
            if (OperationMode.Mode == Mode.Cloud && Obnevio.WebAccess.WebStorage.WebStorageUtil.GetWebStorageMode() == WebStorageMode.Server)
            {
                // Entries may be separated by comma, semicolon or pipe, and empty pieces are
                // dropped: "eng,,deu|NONE" gives eng, deu, NONE.
                languagesList.AddRange(CloudConfigurationCache.Instance.GetConfiguration().OCRLanguages.Split(new char[] { ',', ';', '|' }).Where(s => s != ""));
            }
            else
            {
                languagesList.AddRange(Configuration.Instance.GetConfiguration().OCRLanguages.Split(new char[] { ',', ';', '|' }).Where(s => s != ""));
            }
            return languagesList.Count > 0;
        }

        public string[] GetOCRLanguages(bool all = false)
        {
            List<string> languages;

            // With all set to true the method always returns an empty array.
            if (!all && GetOCRLanguagesStoredInConfig(out languages))
            {
                // NONE is not a real language, so it is removed; only its first occurrence goes.
                languages.Remove("NONE");
                return languages.ToArray();
            }
            return new string[0];
        }

        private void DistProcDone(object sender, DistProcDoneArgs e)
        {
            // An impeded job is processed again locally from the stored entries and arguments.
            if (e.JobWasImpeded)
            {
                DoLocalImageProcessing(e.ImportJobID, e.ImportGroupPos);
                return;
            }

            if (e.Success)
            {
                _importJobData.UpdateEntryGroup(e.ImportJobID, e.ImportGroupPos, e.Entries);
            }

            ImportEntryGroupState.ImageProcessingState status = (e.Success && !e.HadImageProcessingErrors
                ? ImportEntryGroupState.ImageProcessingState.Done
                : ImportEntryGroupState.ImageProcessingState.HasErrors);
            _importJobData.UpdateEntryGroupStatus(e.ImportJobID, e.ImportGroupPos, status);
        }

        /// <summary>
        /// This method updates the ImportJobDataItem with the corresponding importEntryCacheID,g at which point the state of the job will be determined to be fully completed.
        /// </summary>
        /// <param name="importEntryCacheID">ImportEntryCacheID to be updated</param>
        /// <param name="lfDocID">The Obnevio Document Id</param>
        public void AllInputForJobRecieved(ImportEntryCacheID importEntryCacheID, int lfDocID)
        {
            _importJobData.SetAllInputRecieved(importEntryCacheID, lfDocID);
        }

        private static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            return ImageCodecInfo.GetImageEncoders().FirstOrDefault(t => t.MimeType == mimeType);
        }

        private List<ImportEntry> CreateInitialEntryGroup(ImportAppendArgs pageArgs)
        {
            // Image
            string imageFileName = Path.GetRandomFileName();     // Does not contain drive or directory
            string imagePath = Path.Combine(pageArgs.TempPath, imageFileName);
            imagePath = Path.ChangeExtension(imagePath, "jpg");
            // The page image is always written with a .jpg extension, whatever format its bytes
            // are in.
            File.WriteAllBytes(imagePath, pageArgs.OrigImBuf);

            // Text
            string textPath = pageArgs.TextBuffer != null
                                  ? Path.Combine(pageArgs.TempPath, Path.GetRandomFileName())
                                  : string.Empty;
            if (!string.IsNullOrEmpty(textPath))
            {
                File.WriteAllBytes(textPath, pageArgs.TextBuffer);
            }

            // TextLocation
            string textLocationPath = pageArgs.TextLocationBuffer != null
                                  ? Path.Combine(pageArgs.TempPath, Path.GetRandomFileName())
                                  : string.Empty;
            if (!string.IsNullOrEmpty(textLocationPath))
            {
                File.WriteAllBytes(textLocationPath, pageArgs.TextLocationBuffer);
            }
            return new List<ImportEntry> { new ImportEntry(imagePath, textPath, textLocationPath) };
        }

        private ImportJobID CreateJobID(ImportAppendArgs imgArgs)
        {
            return new ImportJobID(imgArgs.ImportEntryCacheID, imgArgs.DocID, imgArgs.Session);
        }

        private void UnlockDocument(object sender, ImportJobDoneArgs e)
        {
            try
            {
                var session = WebAccessMobileSession.GetSessionObject(e.ImportJobID.Session);
                var repository = session.ConnectionManager.GetRepositoryByName(e.ImportJobID.ImportEntryCacheID.Repo, false, "", "");

                // Unlocks the document and then closes it, also when the unlock fails. Errors are
                // logged here rather than escaping to the caller that raised the event.
                try
                {
                    repository.OpenEntries.OpenEntry(e.ImportJobID.LFDocID).Unlock();
                }
                finally
                {
                    repository.OpenEntries.Close(e.ImportJobID.LFDocID);
                }

                AppServerLogger.TraceMessage($"Document Unlocked. DocID={e.ImportJobID.LFDocID}");
            }
            catch (System.Exception ex)
            {
                AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical);
            }
            finally
            {
                // The job is detached from its connection whether or not the unlock succeeded.
                WAMConnectionManager.DissociateAsyncJobFromConnection(e.ImportJobID.ToAsyncJobID());
            }
        }

        private void SetImportGroupAsUploadedOrFailed(object sender, GroupUploadedArgs e)
        {
            ImportEntryGroupState.UploadState uploadState = (e.UploadSuccess
                                                                 ? ImportEntryGroupState.UploadState.Done
                                                                 : ImportEntryGroupState.UploadState.Failed);
            _importJobData.UpdateEntryGroupStatus(e.ImportJobID, e.GroupIndex, uploadState);
        }

        private void InitializeDistributedProcessingIfNecessary()
        {
        }

        private class Wrapperobject
        {
            public ImportAppendArgs imgArgs;
            public List<ImportEntry> entryGroup;
            public ImportJobID importJobID;
            public int groupIndex;
        }
    }
}
