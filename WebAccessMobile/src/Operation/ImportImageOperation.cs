/*
 * Imports a batch of uploaded image files as pages of an existing repository document. Each file
 * is run through image processing and optional OCR, and the resulting entries are then added to
 * the document. Per-file state lives in m_Jobstatus, which runs parallel to the upload tokens in
 * m_edocFileToken. The state is serialized with the parameters into the stored status's ExtraInfo,
 * so the token constructor can restore it and Import can resume. SetProperties must run before
 * Run. The cancel paths unlock the document, delete it when it is unversioned, and remove the
 * uploads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobile.Helper;
using Obnevio.WebAccessMobile.ImportAppendImage;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Util;
using Configuration = Obnevio.WebAccessMobileConfig.Configuration;
using Obnevio.WebAccessMobileImaging.Common;
using Newtonsoft.Json;
using System.Linq;
using Prometheus;
using Obnevio.WebAccessMobileResources;

namespace Obnevio.WebAccessMobile.Operation
{
    [Serializable]
    public class ImportImageOperation : WAMAsynchronousOperation
    {
        /// <summary>
        /// Parsed upload tokens, one per page; index j here matches index j in m_Jobstatus and in
        /// the parameters' Orientation list.
        /// </summary>
        private List<Token> m_edocFileToken = new List<Token>();
        /// <summary>
        /// Cached status; StatusForStorage mutates and returns this same instance instead of
        /// creating a new one on each read.
        /// </summary>
        private WAMAsyncOpStatusForStorage _status;
        private DocumentInfo m_document;
        private ImportImageParameters m_param;
        private WebAccessMobileSession cm;
        /// <summary>
        /// Tokens whose uploaded file could not be found; they are left out of the progress
        /// denominator and listed in the error text.
        /// </summary>
        private List<Token> errorFileToken = new List<Token>();
        /// <summary>
        /// Per-file processing and upload state, restored from ExtraInfo on resume and used to pick
        /// where Import starts.
        /// </summary>
        private List<JobStatus> m_Jobstatus = new List<JobStatus>();

        public ImportImageOperation()
            : base(false)
        {
        }

        /// <summary>
        /// The SessionId argument is not used; the session comes from the current HTTP context, and
        /// if that lookup throws, cm stays null.
        /// </summary>
        public ImportImageOperation(string SessionId)
            : this()
        {
            try
            {
                cm = WebAccessMobileSession.GetSessionObject(System.Web.HttpContext.Current.Session);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// If a status is stored under the token for this session, its ExtraInfo JSON supplies the
        /// parameters and job states, and the document is reopened. With resume set and nothing
        /// stored, Token is cleared to null. Exceptions are logged, keeping whatever state was
        /// reached.
        /// </summary>
        public ImportImageOperation(string SessionId, string token, string repository, bool resume = false)
            : this()
        {
            try
            {
                cm = WebAccessMobileSession.GetSessionObject(System.Web.HttpContext.Current.Session);
                Token = token;
                AddInprocStartedOperation(this);

                IDictionary<string, WAMAsyncOpStatusForStorage> StartedOperations =
                    WebStorageUtil.GetWebStorage(SessionID).GetDictionary<WAMAsyncOpStatusForStorage>("WebStartedOperation", true);


                StartedOperations.TryGetValue(token, out _status);

                if (_status != null)
                {
                    ImportImageStatusExtraInfo extraInfo = JsonConvert.DeserializeObject<ImportImageStatusExtraInfo>(_status.ExtraInfo);
                    m_param = extraInfo.Param;
                    m_Jobstatus = extraInfo.Jobstatus;
                    SetProperties(repository, m_param);
                    // A DocumentId of 0 leaves m_document null here; Import opens it later from
                    // m_param.DocumentId.
                    if (m_param.DocumentId != 0)
                    {
                        m_document = m_repo.OpenEntries.OpenEntry(m_param.DocumentId) as DocumentInfo;
                    }
                }

                if (resume && _status == null)
                {
                    Token = null;
                }
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Replaces m_param with a clone of args cast with as, then appends the parsed
        /// TempFileTokens to m_edocFileToken without clearing it first. Needs cm from a
        /// constructor.
        /// </summary>
        public override void SetProperties(string repository, ImportParameters args)
        {
            m_repoName = repository;
            m_repo = cm.ConnectionManager.GetRepositoryByName(repository, false, "", "");
            m_param = new ImportImageParameters();
            m_param.Clone(args as ImportImageParameters);

            if (m_param.TempFileTokens != null)
            {
                foreach (string token in m_param.TempFileTokens)
                {
                    m_edocFileToken.Add(Obnevio.WebAccessMobileCommon.Util.Token.Parse(token));
                }
            }
        }

        /// <summary>
        /// Unlocks and closes the entry, deletes it when it is unversioned, and removes the uploads
        /// before the base cancel runs.
        /// </summary>
        public override void CancelAsync()
        {
            UnlockDocument();
            DeleteDocument();
            DeleteEdocLocalCopy();
            try
            {
                if (m_document != null)
                {
                    WAMEntryMovementOperation moveOp = new WAMEntryMovementOperation();
                    WAMEntryMovementParameters moveParme = new WAMEntryMovementParameters()
                    {
                        DeleteOrigin = true,
                        EntryIDs = new int[] { m_document.Id },
                        TgtFolderID = -1,
                        AuditReasonID = 0,
                        AuditComment = ""
                    };
                    moveOp.SetProperties(moveParme);
                    moveOp.Start(m_repoName);
                    moveOp.WaitUntilFinished();
                    moveOp.PreEnd();
                }
            }
            catch
            {
               
            }
            base.CancelAsync();
        }

        public override void Cancel()
        {
            UnlockDocument();
            DeleteDocument();
            DeleteEdocLocalCopy();
            base.Cancel();
        }

        /// <summary>
        /// Each read rebuilds ExtraInfo and rewrites _status.Error through GenerateErrorMessage.
        /// Progress is -1 without a document. With job states it is GetProgress when async and -1
        /// when sync; otherwise it is 100 if every token was missing, else -1. Job states go into
        /// ExtraInfo only while a document is open.
        /// </summary>
        public override WAMAsyncOpStatusForStorage StatusForStorage
        {
            get
            {
                if (_status == null)
                {
                    _status = new WAMAsyncOpStatusForStorage(Token);
                }
                ImportImageStatusExtraInfo extraInfo = new ImportImageStatusExtraInfo();
                if (m_document != null)
                {
                    extraInfo.DocumentName = m_document.Name;
                    extraInfo.ParentFolderId = m_document.ParentId;
                    extraInfo.Volume = m_document.VolumeName;
                    extraInfo.Jobstatus = m_Jobstatus;


                    if (m_Jobstatus != null)
                    {
                        _status.Progress = IsAsync ? GetProgress() : -1;
                    }
                    else if (m_edocFileToken.Count - errorFileToken.Count == 0)
                    {
                        _status.Progress = 100;
                    }
                    else 
                    {
                    _status.Progress = -1;
                    }
                    
                }
                else
                {
                    _status.Progress = -1;
                }
                extraInfo.Param = m_param;
                GenerateErrorMessage();
                _status.ExtraInfo = JsonConvert.SerializeObject(extraInfo);
                _status.OperationType = "Import Image";
                return _status;
            }
        }

        /// <summary>
        /// Counts files whose upload ended Done or Failed against tokens that had a file. Example:
        /// 5 tokens, 1 missing, 2 Done and 1 Failed gives 3 * 100 / 4 = 75 by integer division.
        /// With no such tokens it returns 100.
        /// </summary>
        public override int GetProgress()
        {
            if (m_Jobstatus != null && m_edocFileToken != null && m_edocFileToken.Count - errorFileToken.Count > 0)
            {
                int donecount = m_Jobstatus.Where(x => x.uploadstate == ImportEntryGroupState.UploadState.Done || x.uploadstate == ImportEntryGroupState.UploadState.Failed).Count();

                return donecount * 100 / (m_edocFileToken.Count - errorFileToken.Count);
            }
            else
            {
                return 100;
            }
        }

        /// <summary>
        /// Outside InProc session mode, a timer fires at once and then every 1000 ms, checking
        /// cancel and pause and calling UpdateOpStatus. In InProc mode the using statement receives
        /// null and no timer exists. Leaving the using block disposes the timer.
        /// </summary>
        protected override void Run(CancellationToken cToken)
        {
            using (var retryTimer = Config.Mode == System.Web.SessionState.SessionStateMode.InProc ? null : new Timer(state =>
            {
                CheckIsCanceledAndCleanUp();
                CheckIsPausedAndCleanUp();
                if (!IsCancelled)
                {
                    UpdateOpStatus();
                }
            }, null, 0, 1000))
            {
                try
                {
                    if (m_edocFileToken != null)
                    {
                        UpdateStatus();
                        Import(cToken);
                    }
                    if (Config.Mode != System.Web.SessionState.SessionStateMode.InProc && !IsCancelled)
                    {
                        UpdateOpStatus();
                    }
                }
                catch (Exception ex)
                {
                    // Errors escaping Import record the message, drop the document (deleting it
                    // when unversioned) and push the status.
                    _status.Error = ex.Message;
                    DeleteDocument();
                    UpdateOpStatus();
                }
            }
        }

        private void Import(CancellationToken cToken)
        {
            try
            {
                Progress = 0;


                if (m_document == null)
                {
                    m_document = m_repo.OpenEntries.OpenEntry(m_param.DocumentId) as DocumentInfo;
                }

                // A cancellation seen before any file is processed runs the cancel path matching
                // the sync or async mode.
                if (cToken.IsCancellationRequested)
                {
                    if (IsAsync)
                    {
                        CancelAsync();
                    }
                    else
                    {
                        Cancel();
                    }
                    return;
                }
                // A pause here returns before the document is locked.
                if (IsPaused)
                {
                    return;
                }

                bool brunOCR = !iPhoneSettingsConfiguration.DisableOCR;

                string textPageLanguage = "";
                bool UseLfOcrService = true;
                #region Get the language setting

                try
                {
                    // Outside cloud mode, the OCR proxy address and NetTcp binding come from
                    // application settings before the language list is requested.
                    if (OperationMode.Mode != Mode.Cloud)
                    {
                        LfOCRFacade.OCRProxyAddress = Properties.Settings.Default.LFOCRServiceAddress;
                        LfOCRFacade.OCRProxyBinding = new System.ServiceModel.NetTcpBinding("netTcpBinding.LfOCRLib.ILfOCRService");
                    }
                    List<string> OcrDisplayNameAndLanguagePair;
                    bool ExceptionCaught = Obnevio.WebAccessMobile.ImportAppendImage.ImageProcessing.LocalImageProcessing.GetOcrLanguagesFromImageProcessingService(
                                                                    out OcrDisplayNameAndLanguagePair);

                    OcrDisplayNameAndLanguagePair.Sort();

                    var config = Configuration.Instance.GetConfiguration();
                    string languages = config.OCRLanguages;
                    string[] languagesArray = languages.Split(',', ';', '|');

                    // m_param.Text is a 1-based index into the configured OCRLanguages split on
                    // commas, semicolons or pipes, or into the sorted service list when that
                    // setting is empty. Example: "English;German" with Text 2 gives "German". Text
                    // 0 leaves the language empty except on cloud licenses, which use ENGLISH.
                    if (m_param.Text > 0)
                    {
                        if (languages != "")
                        {
                            textPageLanguage = languagesArray[m_param.Text - 1];
                        }
                        else
                        {
                            textPageLanguage = OcrDisplayNameAndLanguagePair[m_param.Text - 1];
                        }
                    }
                    else if (License.GetLicense().IsCloudVersion)
                    {
                        textPageLanguage = "ENGLISH";
                    }
                }
                catch (Exception ex)
                {
                    // Any failure above, including a Text index out of range, falls back to
                    // ENGLISH and turns off the OCR service for every file in this run.
                    AppServerLogger.LogException(ex);
                    UseLfOcrService = false;
                    textPageLanguage = "ENGLISH";
                }
                #endregion

                #region Lock the entry

                Session session = m_repo.Session;
                // An unlocked document gets a pessimistic lock and is checked out if versioned. A
                // persistently locked one is only checked out. A lock held by another user's
                // session aborts the import. A lock already held by the same user goes on without
                // relocking.
                if (!m_document.IsLocked && !m_document.IsPersistentlyLocked)
                {
                    m_document.Lock(LockType.Pessimistic, null, null, LockExtent.CheckOut | LockExtent.Refresh | LockExtent.UploadEntry);
                    m_document.Refresh(false);

                    if (m_document.IsUnderVersionControl && !m_document.IsCheckedOut)
                    {
                        m_document.CheckOut();
                        m_document.Save();
                    }

                    m_document.Refresh(true);
                }
                else if (m_document.IsPersistentlyLocked)
                {
                    if (m_document.IsUnderVersionControl && !m_document.IsCheckedOut)
                    {
                        m_document.CheckOut();
                        m_document.Save();
                    }
                    m_document.Refresh(true);
                }
                else if (session.UserIdentity != m_document.EntryLock.Session.UserIdentity)
                {
                    // The document is closed and let go, so the error path neither unlocks the
                    // other user's lock nor deletes the document.
                    m_repo.OpenEntries.Close(m_document.Id);
                    m_document = null;
                    throw new Exception(StringTable.GetErrorString("LFCR_E_ENTRY_LOCKED"));
                }

                #endregion
                int filestart = 0;
                // With no Failed upload, the loop starts after the last recorded file; otherwise
                // it starts at the first Failed index and redoes every later file. Example over 4
                // tokens: [Done, Failed, Done] starts at 1, while [Done, Done] starts at 2. Files
                // with processing errors but no Failed upload are not retried.
                var failedfile = m_Jobstatus.Select((x, index) => new { x, index }).Where(pair => pair.x.uploadstate == ImportEntryGroupState.UploadState.Failed).Select(pair => pair.index);
                if (failedfile.Count() == 0)
                    filestart = m_Jobstatus.Count;
                else
                    filestart = failedfile.FirstOrDefault();
                for (int j = filestart; j < m_edocFileToken.Count; j++)
                {
                    // Pausing between files returns before the final status and cleanup, so the
                    // uploads and job states stay for a resume.
                    if (IsPaused)
                    {
                        return;
                    }
                    string path = WAMUploadManager.GetFilePath(m_edocFileToken[j]);
                    // A token with no file on disk is recorded as HasErrors with upload NotReady
                    // at index j. The entry is appended when the list is shorter than j + 1 and
                    // replaced otherwise.
                    if (string.IsNullOrEmpty(path))
                    {
                        errorFileToken.Add(m_edocFileToken[j]);
                        if (m_Jobstatus.Count <= j)
                            m_Jobstatus.Add(new JobStatus { imageprocessstate = ImportEntryGroupState.ImageProcessingState.HasErrors, uploadstate = ImportEntryGroupState.UploadState.NotReady });
                        else
                            m_Jobstatus[j] = new JobStatus { imageprocessstate = ImportEntryGroupState.ImageProcessingState.HasErrors, uploadstate = ImportEntryGroupState.UploadState.NotReady };
                        continue;
                    }
                    TempFileManager.AddPath(path);
                    byte[] m_origImBuf = File.ReadAllBytes(path);
                    // Orientation is the j-th Orientation entry parsed case-insensitively, or UP
                    // when the list is empty. PageNum is the 1-based file index. The OCR service
                    // is used only on non-cloud licenses and only when the language lookup
                    // succeeded.
                    ImportAppendArgs args = new ImportAppendArgs
                    {
                        Color = m_param.Color,
                        CropType = m_param.CropType,
                        Language = textPageLanguage,
                        Orientation = m_param.Orientation.Count == 0 ? ImageOrientation.UP: (ImageOrientation)Enum.Parse(typeof(ImageOrientation), m_param.Orientation[j], true),
                        OrigImBuf = m_origImBuf,
                        TextBuffer = null,
                        TextLocationBuffer = null,
                        DocID = m_document.Id,
                        Doc = m_document,
                        FolderID = m_document.ParentId,
                        DocName = m_document.Name,
                        SessionID = m_repo.SessionID,
                        BRunOCR = brunOCR,
                        TempPath = Configuration.Instance.GetTempDirectoryPath(),
                        Retry = m_param.Retry,
                        UseLfOcrService = !License.GetLicense().IsCloudVersion && UseLfOcrService,
                        PageNum = j + 1
                    };
                    AppServerLogger.TraceMessage("brunOCR set to , " + brunOCR);
                    TempDirectory.Instance.TempDirectoryPath = Configuration.Instance.GetTempDirectoryPath();

                    // Without the OCR service, the language is stored on the document itself and
                    // saved before processing.
                    if (!args.UseLfOcrService)
                    {
                        args.Doc.Language = args.Language;
                        args.Doc.Save();
                    }
                    if (m_Jobstatus.Count <= j)
                        m_Jobstatus.Add(new JobStatus { imageprocessstate = ImportEntryGroupState.ImageProcessingState.Processing, uploadstate = ImportEntryGroupState.UploadState.NotReady });
                    else
                        m_Jobstatus[j] = new JobStatus { imageprocessstate = ImportEntryGroupState.ImageProcessingState.Processing, uploadstate = ImportEntryGroupState.UploadState.NotReady };
                    List<ImportEntry> importItems = NewDocumentPageImporter.Instance.ProcessImage(args);
                    
                    // A null result marks processing errors and leaves the upload NotReady, so
                    // GetProgress never counts this file.
                    if (importItems == null)
                    {
                        m_Jobstatus[j].imageprocessstate = ImportEntryGroupState.ImageProcessingState.HasErrors;
                        
                    }
                    else 
                    { 
                        m_Jobstatus[j].imageprocessstate = ImportEntryGroupState.ImageProcessingState.Done;
                        try
                        {
                            // A throw on any entry of a file marks the whole file Failed, which
                            // makes it the resume point next time.
                            foreach (ImportEntry entry in importItems)
                            {
                                ImportHelper.ImportToLF(entry, m_document);
                            }
                            m_Jobstatus[j].uploadstate = ImportEntryGroupState.UploadState.Done;
                            
                        }
                        catch (Exception ex)
                        {
                            AppServerLogger.LogException(ex);
                            m_Jobstatus[j].uploadstate = ImportEntryGroupState.UploadState.Failed;
                        }
                    }
                }
                // Upload files and job records are cleared only after every page has been tried,
                // and after the status has taken their errors (missing uploads, failed pages).
                if (m_param.AutoUnlock)
                {
                    UnlockDocument();
                }

                UpdateStatus();
                DeleteEdocLocalCopy();
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
                // A pause that ends in an exception keeps the lock, the checkout and the uploads,
                // and records only the error.
                if (IsPaused)
                {
                    _status.Error = ex.Message;
                    UpdateStatus();
                    return;
                }
                // With AutoUnlock, a non-persistent lock is released and a checked-out versioned
                // document is checked back in; the uploads are not removed on this path.
                if (m_param.AutoUnlock && m_document != null)
                {
                    if (!m_document.IsPersistentlyLocked)
                    {
                        m_document.Unlock();
                    }
                    if (m_document.IsUnderVersionControl && m_document.IsCheckedOut)
                    {
                        m_document.CheckIn();
                    }
                }
                _status.Error = ex.Message;
                UpdateStatus();
            }
        }

        /// <summary>
        /// Pages with processing errors, missing tokens included, set "Failed to upload N page(s)".
        /// If any token was missing, that text is replaced by one line per missing token. With
        /// neither case, Error is left unchanged, so an earlier exception message remains.
        /// </summary>
        private void GenerateErrorMessage()
        {
            if (m_Jobstatus != null) {
            int errorCount = m_Jobstatus.Where(x => x.imageprocessstate == ImportEntryGroupState.ImageProcessingState.HasErrors).Count();
            if (errorCount > 0)
            {
                _status.Error = string.Format("Failed to upload {0} page(s)/n", errorCount);
            }
            }
            if (errorFileToken.Count > 0)
            {
                _status.Error = "";
            }
            foreach (var token in errorFileToken)
            {
                _status.Error += String.Format("Can not found token {0}/n", token.ToString());
            }
        }

        /// <summary>
        /// Releases only a non-persistent lock, but closes the open entry whenever a document is
        /// set; m_document itself is kept.
        /// </summary>
        private void UnlockDocument()
        {
            if (m_document != null && m_document.IsLocked && !m_document.IsPersistentlyLocked)
            {
                m_document.Unlock();
            }
            if (m_document != null)
            {
                m_repo.OpenEntries.Close(m_document.Id);
            }
        }

        /// <summary>
        /// A versioned document stays in the repository; either way the reference is cleared, so
        /// later UnlockDocument and StatusForStorage calls see no document.
        /// </summary>
        private void DeleteDocument()
        {
            if (m_document != null)
            {
                if (!m_document.IsUnderVersionControl)
                {
                    RepositoryAccess.Entry.Delete(m_document.Id, m_document.Session);
                }
                m_document = null;
            }
        }

        /// <summary>
        /// Removes each upload through WAMUploadManager and empties the token, job, orientation and
        /// error lists. After this, GetProgress returns 100.
        /// </summary>
        private void DeleteEdocLocalCopy()
        {
            if (m_edocFileToken == null)
            {
                return;
            }
            foreach (Token token in m_edocFileToken)
            {
                WAMUploadManager.RemoveFile(token);
            }
            m_edocFileToken.Clear();
            m_Jobstatus.Clear();
            m_param.TempFileTokens.Clear();
            m_param.Orientation.Clear();
            errorFileToken.Clear();
        }
        /// <summary>
        /// Reading StatusForStorage refreshes the cached _status in place before UpdateOpStatus
        /// publishes it.
        /// </summary>
        private void UpdateStatus()
        {
            _status = StatusForStorage;
            UpdateOpStatus();
        }
    }
}
