/*
 * Runs a briefcase export as an asynchronous operation. The constructor binds to the current HTTP
 * session and prepares the status. SetExportParameter stores the options, and Run resolves the
 * repository and checks export rights. ExportAsBriefcase then configures a BriefcaseExporter, adds
 * the entries and writes a temp file while polling progress. It hands the finished file to the
 * upload manager, whose token is published as JSON in the status ExtraInfo. Cancel stops the
 * exporter and removes the uploaded copy.
 */
using System;
using System.Collections.Generic;

using System.Web;

using System.Threading;

using System.IO;

using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;

using Obnevio.RepositoryAccess;

using Obnevio.WebAccessMobileConfig.Configurations;

using Obnevio.WebAccessMobile.Listings;

using Newtonsoft.Json;
using Obnevio.WebAccessMobileCommon;

namespace Obnevio.WebAccessMobile.Operation
{
    /// <summary>
    /// ExportAsBriefcase reads Ids, Name, PasswordString, ExportReasonID, RecurseFolders,
    /// PreserveStructure and ApplyPassword. PasswordString is used only when ApplyPassword is true,
    /// and an ExportReasonID of -1 leaves the audit reason unset.
    /// </summary>
    [Serializable]
    public class ExportBriefCaseParameters
    {
        public List<int> Ids { get; set; }
        public String listingID { get; set; }
        public List<int> Pages { get; set; }
        public string Name { get; set; } = "";
        public String PasswordString { get; set; } = "";
        public int ExportReasonID { get; set; } = -1;
        public Boolean RecurseFolders { get; set; } = true;
        public Boolean PreserveStructure { get; set; } = true;
        public ListSortingType Lsort { get; set; }
        public int isFolder { get; set; }
        public Boolean ApplyPassword { get; set; }

    }

    [Serializable]
    public class ExportBriefCaseObject
    {
        // Briefcase
        private BriefcaseExporter m_briefcaseExporter { get; set; }

        public ExportBriefCaseObject()
        {
        }
    }

    /// <summary>
    /// Serialized to JSON into the status ExtraInfo, where filetoken is the upload token's string
    /// form and Name is the briefcase name.
    /// </summary>
    [Serializable]
    public class ExportBriefCaseOperationStatusForStorageExtraInfo : EntryMovementStatusForStoragExtraInfo
    {
        public string filetoken { get; set; }
        public string Name { get; set; }
        public ExportBriefCaseOperationStatusForStorageExtraInfo() { }
    }

    [Serializable]
    public class ExportBriefCaseOperation : WAMAsynchronousOperation
    {
        private WebAccessMobileSession cm;

        private WAMRepository repo;

        /// <summary>
        /// Once created, this is the same instance the StatusForStorage getter returns, and the
        /// export writes Progress and Error directly on it.
        /// </summary>
        private WAMAsyncOpStatusForStorage _status;

        private BriefcaseExporter m_briefcaseExporter;

        /// <summary>
        /// Stays null until an export finishes and is uploaded, so StatusForStorage and
        /// DeleteEdocLocalCopy both check it first.
        /// </summary>
        private Token filetoken;

        private ExportBriefCaseParameters setup;

        /// <summary>
        /// Reading StatusForStorage rebuilds ExtraInfo before UpdateOpStatus publishes the status.
        /// </summary>
        private void UpdateStatus()
        {
            _status = StatusForStorage;
            this.UpdateOpStatus();
        }

        /// <summary>
        /// Does nothing before a successful export, because no upload exists yet.
        /// </summary>
        private void DeleteEdocLocalCopy()
        {
            if (filetoken != null)
            {
                WAMUploadManager.RemoveFile(filetoken);
            }
        }

        /// <summary>
        /// Must be called before Run, which reads setup.Ids. The status update puts the briefcase
        /// name into ExtraInfo straight away.
        /// </summary>
        public void SetExportParameter(ExportBriefCaseParameters setup)
        {
            this.setup = setup;
            UpdateStatus();
        }

        /// <summary>
        /// Applies the user's briefcase content settings. A null override takes folder structure
        /// from the settings; otherwise it comes from the override.
        /// </summary>
        private void configureBriefcaseExporter(WAMRepository repo, BriefcaseExporter briefcaseExporter, List<Int32> EntryIDArray, ExportBriefCaseParameters overrideOpts)
        {
            var session = repo.Session;
            var settings = repo.SettingsCache.GetUserSettings(repo);

            // Each Exclude flag is the negation of its user setting, so a setting of true includes
            // that content in the briefcase.
            briefcaseExporter.ExcludeAnnotations = !settings.ExportBriefcaseAnnotations;
            briefcaseExporter.ExcludeShortcuts = !settings.ExportBriefcaseShortcuts;
            briefcaseExporter.ExcludeElectronicDocuments = !settings.ExportBriefcaseEdocs;
            briefcaseExporter.ExcludeImages = !settings.ExportBriefcaseImages;
            briefcaseExporter.ExcludeText = !settings.ExportBriefcaseText;
            briefcaseExporter.ExcludeRecordsManagementData = !settings.ExportBriefcaseRMData;
            briefcaseExporter.PrepareForClientSignature = false;
            briefcaseExporter.IncludeVersionHistory = settings.ExportBriefcaseVersionHist;
            briefcaseExporter.RedactDocuments = settings.ExportBriefcaseRedactImages;
            // ExportAsBriefcase passes setup as the override, so on that path the structure flag
            // comes from PreserveStructure.
            briefcaseExporter.PreserveFolderStructure = (overrideOpts == null ? settings.ExportBriefcasePreserveFolderStructure : overrideOpts.PreserveStructure);
        }

        /// <summary>
        /// Failures are recorded in _status.Error instead of being thrown. A cancellation returns
        /// early without setting any error.
        /// </summary>
        private void ExportAsBriefcase(List<Int32> EntryIDArray, CancellationToken cToken)
        {
            _status.Progress = 0;
            try
            {
                var session = repo.Session;
                m_briefcaseExporter = new BriefcaseExporter(session);
                m_briefcaseExporter.BriefcaseName = setup.Name;
                if (setup.ApplyPassword)
                {
                    m_briefcaseExporter.AddPassword(setup.PasswordString);
                }
                if (setup.ExportReasonID != -1)
                {
                    m_briefcaseExporter.AuditReasonId = setup.ExportReasonID;
                }
                m_briefcaseExporter.PreserveFolderStructure = setup.PreserveStructure;
                this.configureBriefcaseExporter(repo, m_briefcaseExporter, EntryIDArray, setup);
                // Checked before any entry is opened, so a cancellation at this point costs no
                // repository reads.
                if (cToken.IsCancellationRequested)
                {
                    return;
                }

                var entries = new List<int>();
                foreach (var pair in EntryIDArray)
                {
                    entries.Add(pair);
                }

                // An empty Ids list sets a localized error and cancels the exporter before any
                // temp file exists. A null list throws in the copy loop above and reaches the
                // outer catch.
                if (entries.Count == 0)
                {
                    _status.Error = Obnevio.WebAccessMobileResources.StringTable.GetString("NO_ENTRIES_SELECTED");
                    m_briefcaseExporter.CancelExport();
                    return;
                }

                foreach (var entryId in entries)
                {
                    // DiscardCached reloads each entry and ReturnShortcut yields the shortcut
                    // itself. Entries that are neither documents, folders nor shortcuts are
                    // skipped.
                    var entr = repo.OpenEntries.GetEntry(entryId, Obnevio.WebAccessMobileCommon.Util.OpenOption.DiscardCached, Obnevio.WebAccessMobileCommon.Util.ShortcutOption.ReturnShortcut);
                    if (entr.EntryType == EntryType.Document)
                    {
                        m_briefcaseExporter.AddEntry(entr);
                    }
                    else if (entr.EntryType == EntryType.Folder || entr.EntryType == EntryType.Shortcut)
                    {
                        // Shortcuts go through the folder overload. RecurseFolders picks between
                        // descending into subfolders and ignoring them.
                        m_briefcaseExporter.AddEntry((FolderInfo)entr, setup.RecurseFolders ? BriefcaseSourceOptions.SourceRecurseFolders : BriefcaseSourceOptions.SourceIgnoreFolders);
                    }
                }
                // The path is registered with TempFileManager, pinged on every poll and removed in
                // the finally block.
                var outputFile = TempFileManager.GetLocalTempFilePath();
                TempFileManager.AddPath(outputFile);
                var status = m_briefcaseExporter.BeginExport(outputFile, null, null);
                // The long operation may not exist yet when export begins, so the loop keeps
                // fetching it until it appears before reading progress.
                var lop = m_briefcaseExporter.GetLongOperation();
                try
                {
                    while (!status.IsCompleted)
                    {
                        if (lop == null)
                        {
                            lop = m_briefcaseExporter.GetLongOperation();
                        }
                        else
                        {
                            lop.Refresh();
                            // Caps the reported percentage, so a reading of 104 is stored as 100.
                            var pc = Math.Min(lop.PercentComplete, 100);
                            _status.Progress = pc;
                        }
                        // On cancellation the long operation is cancelled and EndExport is never
                        // called. The finally block still closes the exporter and deletes the temp
                        // file.
                        if (cToken.IsCancellationRequested)
                        {
                            if (lop != null)
                            {
                                lop.Cancel();
                            }
                            return;
                        }
                        TempFileManager.PingPath(outputFile);
                        // Polls every 2 seconds until BeginExport's status reports completion.
                        Thread.Sleep(2000);
                    }
                    m_briefcaseExporter.EndExport(status);
                    // Only after EndExport succeeds is the archive handed to the upload manager.
                    // The local temp file is then deleted in finally. The task shows 100 once the
                    // file token it reports is there.
                    filetoken = WAMUploadManager.Put(outputFile, "", cm.SessionID, "");
                    _status.Progress = 100;

                }
                catch (Exception e)
                {
                    // Errors from the export, EndExport or the upload are logged and shown to the
                    // client through the status.
                    AppServerLogger.LogException(e);
                    _status.Error = e.Message;
                }
                finally
                {
                    // Runs on success, on error and on the cancellation return alike.
                    m_briefcaseExporter.Close();

                    // Cleanup failures are swallowed so they cannot replace the export result
                    // already held in the status.
                    try
                    {
                        if (!String.IsNullOrEmpty(outputFile))
                        {
                            File.Delete(outputFile);
                        }
                        TempFileManager.RemovePath(outputFile);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception e)
            {
                // Catches failures from the setup phase, such as configuring the exporter or
                // opening entries, before any temp file exists.
                AppServerLogger.LogException(e);
                _status.Error = e.Message;
            }
        }

        /// <summary>
        /// Outside InProc session state, a timer fires at once and then every 2000 ms to check for
        /// cancellation and publish status. In InProc mode the timer is null, which the using
        /// statement accepts.
        /// </summary>
        protected override void Run(CancellationToken cToken)
        {
            using (var operationUpdaterTimer =
                (Config.Mode == System.Web.SessionState.SessionStateMode.InProc ? null : new Timer(state => {
                    CheckIsCanceledAndCleanUp();
                    if (!IsCancelled) {
                        UpdateOpStatus();
                    }
                }, null, 0, 2000)
                ))
            {
                repo = cm.ConnectionManager.GetRepositoryByName(m_repoName);
                if (cToken.IsCancellationRequested)
                {
                    return;
                }

                // A missing export right throws out of Run, unlike export failures, which are only
                // written to the status.
                if (!repo.Session.HasAnyFeatureRights(Obnevio.RepositoryAccess.FeatureRights.ExportBriefcases))
                {
                    throw new Exception(Obnevio.WebAccessMobileResources.StringTable.GetString("NO_EXPORT_RIGHTS_EXCEPTION"));
                }

                this.ExportAsBriefcase(setup.Ids, cToken);
                // A final publish stores the completion state and file token without waiting for
                // the next timer tick.
                if (Config.Mode != System.Web.SessionState.SessionStateMode.InProc && !IsCancelled)
                {
                    UpdateOpStatus();
                }
            }
        }


        /// <summary>
        /// Creates the status lazily and rebuilds the ExtraInfo JSON on every read, so each read
        /// reflects the current file token and name. ReferenceLoopHandling.Ignore skips any
        /// self-referencing loops during serialization.
        /// </summary>
        public override WAMAsyncOpStatusForStorage StatusForStorage
        {
            get
            {
                if (_status == null)
                {
                    _status = new WAMAsyncOpStatusForStorage(Token);
                }
                var statusForStorageExtraInfo = new ExportBriefCaseOperationStatusForStorageExtraInfo();
                if (filetoken != null)
                {
                    statusForStorageExtraInfo.filetoken = filetoken.ToString();
                }
                if (setup != null)
                {
                    statusForStorageExtraInfo.Name = setup.Name;
                }
                _status.ExtraInfo = JsonConvert.SerializeObject(statusForStorageExtraInfo, new JsonSerializerSettings()
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                });
                _status.OperationType = "Export";
                return _status;
            }
        }


        /// <summary>
        /// Depends on HttpContext.Current.Session, so it must run on a request thread. Exceptions
        /// are logged rather than thrown, which can leave cm unset.
        /// </summary>
        public ExportBriefCaseOperation() : base(false)
        {
            try
            {
                cm = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                if (_status == null)
                {
                    _status = new WAMAsyncOpStatusForStorage(Token);
                }
                UpdateStatus();
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Returns the value written by the polling loop, which is 0 at the start, at most 100
        /// while running, and 100 once uploaded.
        /// </summary>
        public override int GetProgress()
        {
            return _status.Progress;
        }

        /// <summary>
        /// Stops and closes the exporter only if one was created, logging any error. It then
        /// removes the uploaded archive, if there is one, before the base cancellation.
        /// </summary>
        public override void Cancel()
        {
            if (m_briefcaseExporter != null)
            {
                var name = m_briefcaseExporter.BriefcaseName;
                try
                {
                    m_briefcaseExporter.CancelExport();
                    m_briefcaseExporter.Close();
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogException(ex);
                }
            }
            DeleteEdocLocalCopy();
            base.Cancel();
        }
    }
}
