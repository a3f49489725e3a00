using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.SessionState;

using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileCommon.UserSettings;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.PdfServices;
using Obnevio.WebAccessMobileCommon;
using Obnevio.DocumentServices;
using System.Threading;
using System.Linq;
using Obnevio.WebAccessMobileConfig.Configurations;
using Newtonsoft.Json;
using System.Drawing.Imaging;
using Obnevio.RepositoryAccess.Undelete;

namespace Obnevio.WebAccessMobile.Operation
{
    /// <summary>
    /// WAM import for e-Documents: Subclass of WAMAsynchronousOperation
    /// </summary>
    [Serializable]
    public class ImportEDocOperation : WAMAsynchronousOperation
    {
        //non-backable objects
        [NonSerialized()]
        private PdfExtractor _pdf;
        /// <summary>
        /// Both extractors are marked NonSerialized, so after the operation is serialized and
        /// restored they come back null and GetProgress falls back to the plain Progress value.
        /// </summary>
        [NonSerialized()]
        private DocumentImporter _importer;

        //backable objects
        private DocumentInfo m_document;
        private int m_documentId;
        private bool m_newVersion;
        private bool m_generateImages, m_generateTexts;
        // password pdf extractor
        private string m_pdfPassword;
        private bool m_tempFileCleanup;
        private bool m_autoUnlock;
        private Token m_edocFileToken;
        private string ext;
        private string m_sessionId;
        private bool versioncontrol;
        WebAccessMobileSession cm;

        //status
        private WAMAsyncOpStatusForStorage _status;

        /// <summary>
        /// Default constructor
        /// </summary>
        public ImportEDocOperation()
            : base(false)
        {
        }

        /// <summary>
        /// constructor with a session id parameter
        /// </summary>
        /// <param name="SessionId"></param>
        public ImportEDocOperation(string SessionId)
            : this()
        {
            try
            {
                // An exception when there is no current HTTP context or session is swallowed; cm
                // then stays null, and UnlockDocument, DeleteDocument and GetFileConversionList
                // would throw on it later.
                cm = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
            }
            catch (Exception)//force this to auto-create a session 
            {
            }
            m_sessionId = SessionId;
        }

        public ImportEDocOperation(string SessionId, string token)
            : this()
        {
            try
            {
                cm = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                // The token is set before registering the in-process operation so that it is
                // listed under its own token. If either step throws, the rest of the block is
                // skipped silently.
                Token = token;
                AddInprocStartedOperation(this);
            }
            catch (Exception)//force this to auto-create a session 
            {
            }
            m_sessionId = SessionId;
        }

        /// <summary>
        /// Setting the shared op status, information displayed in tasklist listing
        /// </summary>
        private void UpdateStatus()
        {
            _status = StatusForStorage;
            UpdateOpStatus();
        }

        public override WAMAsyncOpStatusForStorage StatusForStorage
        {
            get
            {
                if (_status == null)
                {
                    _status = new WAMAsyncOpStatusForStorage(Token);
                }
                // Synchronous runs report -1 instead of a percentage.
                _status.Progress = this.IsAsync ? this.GetProgress() : -1;
                ImportDocumentStatusExtraInfo statusExtraInfo = new ImportDocumentStatusExtraInfo();
                if (m_document != null)
                {
                    statusExtraInfo.DocumentId = m_document.Id;
                    statusExtraInfo.DocumentName = m_document.Name;
                    statusExtraInfo.ParentFolderId = m_document.ParentId;
                    statusExtraInfo.Volume = m_document.VolumeName;
                    statusExtraInfo.IsUnderVersionControl = versioncontrol;
                }
                else
                {
                    statusExtraInfo.IsUnderVersionControl = versioncontrol;
                }

                statusExtraInfo.GenerateImages = m_generateImages;
                statusExtraInfo.GenerateTexts = m_generateTexts;

                // ExtraInfo is a JSON string so the task list can show the document and options
                // without knowing this type.
                _status.ExtraInfo = JsonConvert.SerializeObject(statusExtraInfo); ;
                _status.OperationType = "Import e-Document";
                return _status;
            }
        }

        /// <summary>
        /// Sets the necessary properties from the ImportParameters
        /// </summary>
        /// <param name="repository">Repository name</param>
        /// <param name="args">Base import parameters</param>
        public override void SetProperties(string repository, ImportParameters args)
        {
            var p = args as ImportEdocParameters;
            m_repoName = repository;
            WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
            m_repo = session.ConnectionManager.GetRepositoryByName(repository, false);
            // A null option keeps the current field value, which is false unless it was set
            // before.
            this.m_generateImages = p.GenerateImages ?? this.m_generateImages;
            this.m_generateTexts = p.GenerateTexts ?? this.m_generateTexts;
            m_documentId = p.DocumentId;
            var tokenParts = p.TempFileToken.Split('_');
            m_edocFileToken = Obnevio.WebAccessMobileCommon.Util.Token.Parse(tokenParts[0]);
            var file = WAMUploadManager.GetFileInfo(m_edocFileToken);
            var fileName = file?.fileName ?? tokenParts[1];
            var extension = file?.Extension?.Trim('.') ?? Path.GetExtension(fileName)?.Trim('.');
            if (string.IsNullOrWhiteSpace(extension))
            {
                // With no usable extension the extension is taken from the MIME type, or "rtf"
                // when that is also missing. The value chooses the import path later on.
                ext = !string.IsNullOrWhiteSpace(file?.mimeType) ? MimeTypeUtil.GetExtension(file.mimeType) : "rtf";
            }
            else
            {
                ext = extension;
            }
            this.m_tempFileCleanup = p.TempFileCleanUp;
            this.m_autoUnlock = p.AutoUnlock;

            if (p.TempFileToken == null)
                throw new Exception(WebAccessMobileResources.StringTable.GetString("EXCEPTION_INVALID_ARGUMENT"));

            try
            {
                // The entry stays open until UnlockDocument, DeleteDocument or the end of
                // ImportEdoc closes it.
                m_document = (DocumentInfo)m_repo.OpenEntries.OpenEntry(m_documentId, OpenOption.UseCached);
            }
            catch (Exception)
            {
                throw;
            }

            if (m_document == null)
                throw new Exception(WebAccessMobileResources.StringTable.GetString("EXCEPTION_INVALID_ARGUMENT"));

            // NewVersion can only turn the flag on; a false argument never clears an earlier true.
            if (args.NewVersion)
                this.m_newVersion = args.NewVersion;

            if (p.PdfPassword != null)
                this.m_pdfPassword = p.PdfPassword;
        }

        /// <summary>
        /// Unlocks the document in Obnevio
        /// </summary>
        public void UnlockDocument()
        {
            // Persistent locks are kept; only a plain lock taken for the import is released.
            if (m_document != null
                && m_document.IsLocked
                && !m_document.IsPersistentlyLocked
                )
            {

                m_document.Unlock();

            }
            if (m_document != null)
            {
                // The open entry is closed on the session's own repository, which is looked up by
                // the document's repository name.
                WAMRepository tarRepo = cm.ConnectionManager.GetRepositoryByName(m_document.Session.Repository.Name, false);
                tarRepo.OpenEntries.Close(m_document.Id);
            }
        }

        /// <summary>
        /// Deletes the document in Obnevio
        /// </summary>
        private void DeleteDocument()
        {
            if (m_document != null)
            {
                // DeleteDocument unlocks even a persistent lock, because the document is about to
                // be removed.
                if (m_document.IsLocked)
                {
                    m_document.Unlock();
                }

                WAMRepository tarRepo = cm.ConnectionManager.GetRepositoryByName(m_document.Session.Repository.Name, false);
                tarRepo.OpenEntries.Close(m_document.Id);

                // Documents under version control are never deleted here; they are only closed.
                if (!m_document.IsUnderVersionControl)
                {
                    Obnevio.RepositoryAccess.Entry.Delete(m_document.Id, m_document.Session);
                }
                // Clearing the reference makes a later UnlockDocument or DeleteDocument do
                // nothing.
                m_document = null;
            }
        }

        /// <summary>
        /// Deletes the temporary file that we used to upload the file
        /// </summary>
        private void DeleteEdocLocalCopy()
        {
            // Setting the token to null afterwards makes the removal run only once, even though
            // Finish, Cancel, CancelAsync and ImportEdoc can all call it.
            if (m_edocFileToken == null) return;

            WAMUploadManager.RemoveFile(m_edocFileToken);

            m_edocFileToken = null;
        }

        #region WAMAsynchronousOperation Members

        /// <summary>
        /// Gets the percent finished, this is implemented in the class so we can be a lot more accurate in the number of pages processed.
        /// For large PDFs, this can be a long operation, and so we'd like to give something is tangible to the user
        /// </summary>
        /// <returns></returns>
        public override int GetProgress()
        {
            //Pdf can take a long time to import, and so we want to have a little 
            //bit more accurate calculation of progress
            if (_pdf == null)
            {
                //then this is a non-pdf import

                return Convert.ToInt32(Progress);
            }
            else
            {
                //Now do a fine-grained calculation of progress
                //85% up to 95% progress is based on actual import

                int pagesProcessed = _pdf.GetPagesProcessed();
                // Progress is at most 10 while pages are extracted, so adding 85 times the page
                // fraction tops out near 95, the value set once the import body ends; Math.Min
                // keeps it at or below 100. For example, 50 of 200 pages gives 10 + 85 * 0.25 =
                // 31.
                int totalPages = _pdf.GetTotalPages();
                // When every page is done the stored Progress is returned unchanged, which also
                // covers a PDF reporting zero total pages and avoids dividing by zero.
                if (pagesProcessed == totalPages)
                {
                    //We may call this a few times before getting 100%
                    return Convert.ToInt32(Progress);
                }
                else
                {
                    //We'll start hitting percents here, because we're importing PDF pages

                    //now we recalculate
                    return Math.Min(100, Convert.ToInt32(Progress + (85 * System.Convert.ToDouble(pagesProcessed) / System.Convert.ToDouble(totalPages))));
                }
            }
        }

        #endregion WAMAsynchronousOperation Members

        #region WAMOperation Members

        /// <summary>
        /// creates a new storage object
        /// if IsAsync is false, this code runs synchronously.  Otherwise, the code runs 
        /// in asynchronous mode, on the threadpool like for non-ASP applications. 
        /// </summary>
        /// <returns>a copy of the results from the operation</returns>
        protected override void Run(CancellationToken cToken)
        {
            // The timer exists only when session state is out of process. It polls for
            // cancellation and pushes the status once a second, starting at once, because the
            // status is shared through storage rather than memory. For InProc it is null, and
            // "using" accepts a null resource.
            var timer = Config.Mode == SessionStateMode.InProc ? null : new System.Threading.Timer((state) =>
            {
                CheckIsCanceledAndCleanUp();
                if (!IsCancelled) UpdateOpStatus();
            }, null, 0, 1000);
            using (timer)
            {
                try
                {

                    if (this.m_edocFileToken != null)
                    {
                        UpdateStatus();
                        ImportEdoc(cToken);
                    }
                    if (Config.Mode != SessionStateMode.InProc && !IsCancelled)
                    {
                        UpdateOpStatus();
                    }
                }//need to encapsulate to prevent errors being overwritten
                catch (Exception ex)
                {
                    // The error goes on the status instead of being rethrown, so a later status
                    // write does not replace it. _status is already set here because UpdateStatus
                    // runs before ImportEdoc.
                    _status.Error = ex.Message;
                    UpdateOpStatus();
                }
            }
        }

        /// <summary>
        /// This is the Cleanup after the task is finished.  We want to guarantee that these get run
        /// </summary>
        protected override void Finish()
        {
            // Finish and Cancel run the same unlock and cleanup. Both calls tolerate a document or
            // token that was already cleared.
            UnlockDocument();
            DeleteEdocLocalCopy();
            base.Finish();
        }

        #endregion WAMOperation Members

        #region Canceling

        /// <summary>
        /// Extend from WAMOperation to unlock the document and delete local copy of e-doc
        /// </summary>
        public override void Cancel()
        {
            UnlockDocument();
            DeleteEdocLocalCopy();
            base.Cancel();
        }

        #endregion Canceling

        #region Callbacks

        public void docImport_PageImported(object sender, PageImportedEventArgs args)
        {
            int pageNum = args.LastPage; //the number of the last page processed.
        }

        public void pdfImport_SendAlert(string alert)
        {
        }

        #endregion Callbacks

        /// <summary>
        /// Get the image codec info for the passed mimeType
        /// </summary>
        /// <param name="mimeType"></param>
        /// <returns></returns>
        private static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            return ImageCodecInfo.GetImageEncoders().FirstOrDefault(t => t.MimeType == mimeType); ;
        }

        /// <summary>
        /// This will import the uploaded electronic file into a document.
        /// </summary>
        private void ImportEdoc(CancellationToken cToken)
        {
            try
            {
                if (cToken.IsCancellationRequested)
                {
                    return;
                }

                _importer = new DocumentImporter();
                _importer.Document = m_document;

                if (m_generateTexts)
                {
                    _importer.ExtractTextFromEdoc = true;
                    // The document is indexed and saved before any pages are added when text
                    // extraction is requested.
                    m_document.Index();
                    m_document.Save();
                }

                Progress = 10;
                if (cToken.IsCancellationRequested)
                {
                    return;
                }

                _importer.OverwritePages = false;

                // With OverwritePages false and position -1, new pages are added after the
                // existing ones.
                _importer.PagePosition = -1;

                if (cToken.IsCancellationRequested)
                {
                    return;
                }

                string WebPath = WAMUploadManager.GetFilePath(m_edocFileToken);

                //Add this to the temp file path
                TempFileManager.AddPath(WebPath);

                // Formats on the conversion list become page images, except on a new version or
                // for txt, which use the branches below. A conversion failure is logged and fails
                // the import.
                if (GetFileConversionList().ToLower().Contains(ext.ToLower()) && !m_newVersion && ext.ToLower() != "txt")
                {
                    try
                    {
                        _importer.ImportImages(WebPath);
                    }
                    catch (Exception convEx)
                    {
                        AppServerLogger.LogException(convEx, WAMLoggingOptions.LogLevel.Informational);
                        throw;
                    }
                }
                else
                {
                    if (ext.ToLower() == "pdf")
                    {
                        //Import a PDF file
                        //Delete pages from the destination doc if we need to
                        if (m_newVersion)
                        {
                            // For a new version the old pages are removed first, so the PDF
                            // replaces them instead of being appended.
                            m_document.DeletePages(m_document.AllPages);
                        }

                        _pdf = new PdfExtractor("PDF-EXTRACTOR-LICENSE-KEY");
                        //the password if one exists
                        if (m_pdfPassword != null)
                        {
                            _pdf.UserPassword = m_pdfPassword;
                        }
                        // hc is polled during extraction and sets bCancel once the operation is
                        // cancelled.
                        _pdf.SetPdfPageImportDelegate(hc, this);

                        // When neither images nor texts are wanted, no pages are made; the PDF is
                        // still passed to ImportPDFFile.
                        _pdf.ImportPages = (m_generateImages || m_generateTexts);
                        _pdf.ImportImages = m_generateImages;
                        _pdf.ImportText = m_generateTexts;
                        _pdf.PDFContent = PdfExtractor.PDFContentType.UseProgramDefaults;
                        _pdf.ImportPDFFile(WebPath, m_document);
                    }
                    else if (ext.ToLower() == "txt")
                    {
                        //Import a text file
                        _importer.ExtractTextFromEdoc = true;
                        _importer.ImportText(WebPath);
                    }
                    else
                    {
                        _importer.TextLinesPerPage = 60;

                        // The copy gets the real extension in place of ".tmp" so the importer and
                        // the text extractor can detect its format. It is registered for temp
                        // cleanup.
                        string tempRtfEditFilePath = TempFileManager.GetLocalTempFilePath().Replace(".tmp", "." + ext);

                        File.Copy(WebPath, tempRtfEditFilePath);
                        TempFileManager.AddPath(tempRtfEditFilePath);

                        _importer.ImportEdoc("application/octet-stream", tempRtfEditFilePath);
                        m_document.Extension = ext;
                        m_document.Save();
                        if (_importer.ExtractTextFromEdoc)
                        {
                            TextExtractor extractor = TextExtractor.LoadExtractor();
                            if (extractor != null && extractor.IsExtensionSupported(m_document.Extension))
                            {
                                if (!extractor.ExtractFrom(m_document))
                                {
                                    // A failed or unsupported extraction throws; the catch below
                                    // then deletes the document.
                                    throw new Exception(WebAccessMobileResources.StringTable.GetErrorString("OCR_LANGUAGE_ERROR"));
                                }
                            }
                            else
                            {
                                throw new Exception(WebAccessMobileResources.StringTable.GetErrorString("OCR_LANGUAGE_ERROR"));
                            }
                            UpdateOpStatus();
                        }
                    }
                }
                Progress = 95;

                m_document.Save();

                if (m_autoUnlock)
                {
                    if (!m_document.IsPersistentlyLocked)
                    {
                        m_document.Unlock();

                    }
                    // Checking in happens only on a version-controlled document that is still
                    // checked out.
                    if (m_document.IsUnderVersionControl && m_document.IsCheckedOut)
                    {
                        // check in
                        m_document.CheckIn(CheckInOptions.CheckInProceed);
                    }
                }

                WAMRepository tarRepo = cm.ConnectionManager.GetRepositoryByName(m_document.Session.Repository.Name, false);
                tarRepo.OpenEntries.Close(m_document.Id);

                //delete the edoc
                if (this.m_tempFileCleanup == true)
                {
                    //this deletes the temp file we uploaded this file with
                    DeleteEdocLocalCopy();
                }

                Progress = 100;
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Informational);
                // On failure the lock is released and the document checked in before
                // DeleteDocument runs. Otherwise a checked-out, version-controlled document would
                // stay checked out, since it is only closed and not deleted.
                if (m_autoUnlock)
                {
                    if (!m_document.IsPersistentlyLocked)
                    {
                        m_document.Unlock();
                    }
                    if (m_document.IsUnderVersionControl && m_document.IsCheckedOut)
                    {
                        m_document.CheckIn(CheckInOptions.CheckInProceed);
                    }
                }

                DeleteDocument();
                // _status is not null here, because Run sets it through UpdateStatus before
                // ImportEdoc is called.
                _status.Error = ex.Message;
                UpdateStatus();
            }
        }

        /// <summary>
        /// Gets the file conversion list, a comma-separated string of file extensions to be converted to image or text edoc pages
        /// </summary>
        /// <returns></returns>
        private string GetFileConversionList()
        {
            WAMRepository tempRepo = cm.ConnectionManager.GetRepositoryByName(m_repoName, false);
            WAMUserSettings wamSettings = tempRepo.SettingsCache.GetUserSettings(tempRepo, true);
            // Used when the user setting is null. The list is matched as a plain substring, so
            // "tif" also matches inside "tiff".
            string fileList = wamSettings.ImportConversionList ?? "tif,tiff,bmp,pcx,jpg,jpeg,txt,gif,png";
            return fileList;
        }


        /// <summary>
        /// Sending request to cancel the operation
        /// </summary>
        public override void CancelAsync()
        {
            // unlock the document if it is locked
            UnlockDocument();

            // stop importing
            if (_importer != null)
            {
                _importer.CancelImport();
            }

            //delete the document
            try
            {
                // Cancelling deletes the document by moving its entry with DeleteOrigin and no
                // target folder. Any failure is ignored so that the rest of the cancel still runs.
                WAMEntryMovementOperation op = new WAMEntryMovementOperation();
                WAMEntryMovementParameters param = new WAMEntryMovementParameters
                {
                    DeleteOrigin = true,
                    EntryIDs = new int[] { m_documentId },
                    TgtFolderID = -1,
                    AuditReasonID = 0,
                    AuditComment = ""
                };
                op.SetProperties(param);
                op.Start(m_repoName);
                op.WaitUntilFinished();
                op.PreEnd();
            }
            catch
            {
            }

            if (_pdf != null)
            {
                // The PDF callback is replaced with one that always cancels, so extraction stops
                // at its next page check.
                _pdf.SetPdfPageImportDelegate(_cancelPdfCallback, null);
            }
            base.CancelAsync();
            // clean up the file which we upload
            DeleteEdocLocalCopy();
        }

        private void _cancelPdfCallback(object pContext, int pagesProcessed, int totalPages, ref bool bCancel)
        {
            bCancel = true;
        }

        ///This will be called on every now and again while extracting PDF data
        void hc(Object pContext, int pagesProcessed, int totalPages, ref bool bCancel)
        {
            if (IsCancelled)
                bCancel = true;
        }
    }
}
