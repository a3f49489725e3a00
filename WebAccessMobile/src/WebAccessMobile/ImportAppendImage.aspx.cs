/*
 * Receives one uploaded image and appends it as a page to an existing document. GetOptions reads
 * the conversion options, the image bytes and any text buffers from the request. The operation
 * then opens the document and locks or checks it out as needed. It packs everything into
 * ImportAppendArgs for NewDocumentPageImporter and writes a JSON status into myLiteralControl. Any
 * failure is instead serialized as exception details into the same literal. The page takes
 * read-only session state, so it does not hold the exclusive session lock.
 */
using System.ServiceModel;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobile.Base;
using Obnevio.WebAccessMobile.Helper;
using Obnevio.WebAccessMobile.ImportAppendImage;
using Obnevio.WebAccessMobile.Listings;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig;
using WAConfiguration = Obnevio.WebAccessMobileConfig.Configuration.WAConfiguration;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobileImaging.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Web.SessionState;
using System.Web.UI.WebControls;
using Bp = Obnevio.Workflow.BusinessProcess;

namespace Obnevio.WebAccessMobile.WebAccessMobile
{
    public class ImportAppendImage : System.Web.UI.Page, IReadOnlySessionState
    {
        /// <summary>
        /// Constant true, so a reply built on the success path always reports success as true.
        /// </summary>
        private const bool Success = true;

        protected Literal myLiteralControl;

        public static bool IsImageProcessingServiceAvailable
        {
            get
            {
                LfOCRLib.ILfOCRService ocrService = null;
                // Builds a client channel from the endpoint configuration matched by the empty
                // name.
                ChannelFactory<LfOCRLib.ILfOCRService> cs = new ChannelFactory<LfOCRLib.ILfOCRService>(string.Empty);

                ocrService = cs.CreateChannel();
                try
                {
                    // Any answer from GetServiceInfo counts as available. A missing endpoint
                    // returns false without logging, and any other error is logged before
                    // returning false.
                    ocrService.GetServiceInfo();
                    return true;
                }
                catch (EndpointNotFoundException)
                {
                    return false;
                }
                catch (Exception e)
                {
                    AppServerLogger.LogException(e);
                    return false;
                }
                finally
                {
                    // A faulted channel is aborted because closing a faulted channel throws; a
                    // healthy one is closed normally.
                    if (ocrService is System.ServiceModel.IClientChannel clientChannel)
                    {
                        if (clientChannel.State == System.ServiceModel.CommunicationState.Faulted)
                        {
                            clientChannel.Abort();
                        }
                        else
                        {
                            clientChannel.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Set only after PreImportAppendPage returns, so the JSON reports hasImage true only for
        /// an import that reached that point.
        /// </summary>
        private bool _hasImage;

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                string folderName = string.Empty;
                int folderID = -1;
                string docName = string.Empty;

                // OCR is on unless the iPhone settings configuration disables it.
                bool bRunOcr = !iPhoneSettingsConfiguration.DisableOCR;

                if (OperationMode.Mode != Mode.Cloud)
                {
                    // Outside cloud mode, these static facade settings are reassigned on every
                    // request and apply process-wide.
                    LfOCRFacade.OCRProxyAddress = Properties.Settings.Default.LFOCRServiceAddress;
                    LfOCRFacade.OCRProxyBinding = new System.ServiceModel.NetTcpBinding("netTcpBinding.LfOCRLib.ILfOCRService");
                }

                string repoName;
                ColorConversion color;
                CropType cropType;
                string language;
                ImageOrientation orientation;
                byte[] origImBuf;
                byte[] textBuffer;
                byte[] textLocationBuffer;
                int docID;
                int retry;
                int pageNumber;

                // GetOptions throws when color, crop or docId is missing or not numeric; the outer
                // catch turns that into the JSON error reply.
                GetOptions(out repoName, out color, out cropType, out language, out orientation, out origImBuf, out textBuffer, out textLocationBuffer, out docID, out retry, out pageNumber);

                WebAccessMobileSession WASession = WebAccessMobileSession.GetSessionObject(Context.Session);

                DocumentInfo doc;

                Action operation = () =>
                {
                    WAMRepository WARepo = WASession.ConnectionManager.GetRepositoryByName(repoName, false, "", "");
                    // Replaces docID, folderID and docName with the values read from the opened
                    // document.
                    GetDocInfo(WARepo, out doc, ref docID, ref folderID, ref docName);

                    AppServerLogger.TraceMessage($"New document page arguments recieved. DocId = {docID}");

                    Obnevio.RepositoryAccess.Session session = WARepo.Session;
                    // An unlocked document gets a shared lock and is checked out if it is
                    // versioned. A persistently locked one is only checked out if needed. A
                    // document locked by another user identity is closed and rejected, and one
                    // locked by the same identity is used as is.
                    if (!doc.IsLocked && !doc.IsPersistentlyLocked)
                    {
                        doc.Lock(LockType.Shared);
                        doc.Refresh();
                        if (doc.IsUnderVersionControl && !doc.IsCheckedOut)
                        {
                            doc.CheckOut();
                            doc.Save();
                        }
                        doc.Refresh(true);
                    }
                    else if (doc.IsPersistentlyLocked)
                    {
                        if (doc.IsUnderVersionControl && !doc.IsCheckedOut)
                        {
                            doc.CheckOut();
                            doc.Save();
                        }
                        doc.Refresh(true);
                    }
                    else
                    {
                        if (session.UserIdentity != doc.EntryLock.Session.UserIdentity)
                        {
                            //Close doc id
                            WARepo.OpenEntries.Close(docID);
                            throw new Exception(Obnevio.WebAccessMobileResources.StringTable.GetErrorString("LFCR_E_ENTRY_LOCKED"));
                        }
                    }

                    // SessionID here is the page session's ID; it is overwritten just below with
                    // the repository session's ID.
                    ImportAppendArgs importArgs = new ImportAppendArgs
                    {
                        Color = color,
                        CropType = cropType,
                        Language = language,
                        Orientation = orientation,
                        OrigImBuf = origImBuf,
                        TextBuffer = textBuffer,
                        TextLocationBuffer = textLocationBuffer,
                        DocID = docID,
                        Doc = doc,
                        FolderID = folderID,
                        DocName = docName,
                        Session = Session,
                        SessionID = Session.SessionID,
                        BRunOCR = bRunOcr,
                        TempPath = Configuration.Instance.GetTempDirectoryPath(),
                        Retry = retry,
                        UseLfOcrService = !Obnevio.WebAccessMobileCommon.License.GetLicense().IsCloudVersion,
                        PageNum = pageNumber
                    };
                    importArgs.SessionID = WARepo.SessionID;
                    // Keyed by the requesting device's id together with the repository name.
                    importArgs.ImportEntryCacheID = new ImportEntryCacheID(
                        WAMConnectionManager.GetDeviceId(Context.Request),
                        repoName
                    );



                    AppServerLogger.TraceMessage("brunOCR set to , " + bRunOcr.ToString());
                    // Sets the process-wide temp directory from configuration on each request.
                    TempDirectory.Instance.TempDirectoryPath = Configuration.Instance.GetTempDirectoryPath();

                    if (!importArgs.UseLfOcrService)
                    {
                        // Without the OCR service, the requested language is stored on the
                        // document and saved before the import runs.
                        importArgs.Doc.Language = importArgs.Language;
                        importArgs.Doc.Save();
                    }
                    NewDocumentPageImporter.Instance.PreImportAppendPage(importArgs, true);

                    _hasImage = true;

                    // Built by hand; every inserted value is a boolean literal or a number, so no
                    // string escaping is needed. receivedsize is the image byte count and
                    // sendingsize is the whole request body length.
                    myLiteralControl.Text = String.Format(
                        "{{\"success\" : {0} , \"errMsg\" : \"\" , \"hasText\" : {1} , \"hasImage\" : {2} , \"id\": {3}, \"folderId\" : {4}, \"receivedsize\" : {5},\"sendingsize\" : {6} }}",
                        Success ? "true" : "false",                                     /* success */
                        DoWeExpectTextToBeGenerated(importArgs) ? "true" : "false",     /* hasText */
                        _hasImage ? "true" : "false",                                   /* hasImage */
                        docID,
                        folderID,
                        origImBuf.Length,
                        Request.ContentLength);
                    // A failed folder listing refresh is only logged, so an import that already
                    // succeeded still returns its success JSON.
                    try
                    {
                        WAMFolderListing.RefreshFolderListing(repoName, folderID, Session, ListSortingType.Name_Asc);
                    }
                    catch (Exception exception)
                    {
                        AppServerLogger.LogException(exception);
                    }
                };
                try
                {
                    operation();

                }
                catch (Exception)
                {
                    throw;
                }

            }
            catch (Exception exc)
            {
                // When there is an inner exception, it replaces the outer one after
                // standardization, so the client sees the underlying cause.
                Dictionary<string, Object> infoDict = new Dictionary<string, Object>();

                //Unhandled exception thrown during appending images causes appending fail 
                if (exc.InnerException != null)
                {
                    exc = ErrorHandler.Standardize(exc.InnerException);
                }

                BaseWAIHttpHandler.AddExceptionInfo(exc, infoDict);

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // Overwrites any success text already placed in the literal, so the reply carries
                // only the error details.
                myLiteralControl.Text = serializer.Serialize(infoDict);

                AppServerLogger.LogException(exc);
            }
        }

        private bool DoWeExpectTextToBeGenerated(ImportAppendArgs args)
        {
            return args.NeedToDoOCR;
        }

        /// <summary>
        /// The cast throws if the opened entry is not a document. If reading its properties fails,
        /// the error is logged and the ref values keep what was passed in.
        /// </summary>
        private void GetDocInfo(WAMRepository repo, out DocumentInfo doc, ref int docID, ref int folderID, ref string docName)
        {
            WebAccessMobileSession SessionObject = WebAccessMobileSession.GetSessionObject(Context.Session);
            WAMRepository wamRepo = SessionObject.ConnectionManager.GetRepositoryByName(repo.Name, false, "", "");

            //Fetch DocInfo
            doc = (DocumentInfo)wamRepo.OpenEntries.OpenEntry(docID);

            try
            {
                docID = doc.Id;
                folderID = doc.ParentId;
                docName = doc.Name;
            }
            catch (Exception exc)
            {
                AppServerLogger.LogException(exc);
            }
        }

        public void GetOptions(out string repoName, out ColorConversion color, out CropType cropType, out string language, out ImageOrientation orientation, out byte[] origImBuf, out byte[] textBuffer, out byte[] textLocationBuffer, out int docID, out int retry, out int pageNumber)
        {
            WebAccessMobileSession SessionObject = WebAccessMobileSession.GetSessionObject(Context.Session);
            string loggedInRepositoryName = SessionObject.ConnectionManager.GetLoggedInRepositoryName();

            // The Request indexer looks in the query string, form, cookies and server variables,
            // while repository and docId are read from the query string only.
            color = (ColorConversion)int.Parse(Request["color"]);
            repoName = Request.QueryString["repository"] ?? loggedInRepositoryName;
            cropType = (CropType)int.Parse(Request["crop"]);

            if (Request["pagenum"] != null)
            {
                pageNumber = int.Parse(Request["pagenum"]);

            }
            else
            {
                // -1 marks that no page number was supplied.
                pageNumber = -1;
            }

            // Without multipart files, the whole raw body is the image and no text data is kept.
            // With files, the first is the image; exactly three files add a text buffer and a
            // text-location buffer, and any other count drops both.
            if (Request.Files == null || Request.Files.Count < 1)
            {
                origImBuf = Request.BinaryRead(Request.ContentLength);
                textLocationBuffer = textBuffer = null;
            }
            else
            {
                using (BinaryReader reader = new BinaryReader(Request.Files[0].InputStream))
                {
                    origImBuf = reader.ReadBytes(Request.Files[0].ContentLength);
                }

                if (Request.Files.Count == 3)
                {
                    using (BinaryReader reader = new BinaryReader(Request.Files[1].InputStream))
                    {
                        textBuffer = reader.ReadBytes(Request.Files[1].ContentLength);
                    }

                    using (BinaryReader reader = new BinaryReader(Request.Files[2].InputStream))
                    {
                        textLocationBuffer = reader.ReadBytes(Request.Files[2].ContentLength);
                    }
                }
                else
                {
                    textLocationBuffer = textBuffer = null;
                }
            }
            docID = int.Parse(Request.QueryString["docId"]);

            // A missing or non-numeric retry value becomes 0.
            if (!int.TryParse(Request.QueryString["retry"], out retry))
            {
                retry = 0;
            }

            ///**************** Initialize OCR Language *******************/
            language = null;

            List<string> ocrLanguages;
            // lets grab the additional languages that are installed
#pragma warning disable CS0219 // The variable 'istat' is assigned but its value is never used
            bool istat = Obnevio.WebAccessMobile.ImportAppendImage.ImageProcessing.LocalImageProcessing.GetOcrLanguagesFromImageProcessingService(out ocrLanguages);
#pragma warning restore CS0219 // The variable 'istat' is assigned but its value is never used
            // Sorted so that a 1-based text index picks languages in alphabetical order when the
            // configured list is empty.
            ocrLanguages.Sort();

            //Get requested LANGUAGE only if use OCR was requested
            try
            {
                // text is a 1-based language index. With OCRLanguages "English;German", text=2
                // gives "German". An index of 0 leaves language null unless the license is a cloud
                // version, which uses ENGLISH.
                int textIndex = int.Parse(Request["text"]);

                WAConfiguration config = Configuration.Instance.GetConfiguration();
                string CachedFedServLangs = config.OCRLanguages;
                string[] CachedFedServLangsArray = CachedFedServLangs.Split(new char[] { ',', ';', '|' });
                if (textIndex > 0)
                {
                    if (CachedFedServLangs != "")
                    {
                        language = CachedFedServLangsArray[textIndex - 1];
                    }
                    else
                    {
                        // this should never happen since Text extraction wont be enabled if there are no ocr languages, but it doesn't hurt to have a fall back.
                        language = ocrLanguages[textIndex - 1];
                    }
                }
                else if (Obnevio.WebAccessMobileCommon.License.GetLicense().IsCloudVersion)
                {
                    language = "ENGLISH";
                }
            }
            catch (Exception ex)
            {
                Obnevio.WebAccessMobileCommon.Util.AppServerLogger.LogException(ex);
                // A missing text value, an out-of-range index or any other failure above falls
                // back to ENGLISH after logging.
                language = "ENGLISH";
            }

            //Let the default orientation be upright (UP).
            orientation = ImageOrientation.UP;
            // Enum.Parse also accepts a numeric string, yielding that value even when no named
            // member matches it.
            try
            {
                // Parsed case-insensitively. A missing or unknown value keeps UP and is
                // logged.
                orientation = (ImageOrientation)Enum.Parse(typeof(ImageOrientation), Request.QueryString["imOrientation"], true);
            }
            catch (Exception exc)
            {
                Obnevio.WebAccessMobileCommon.Util.AppServerLogger.LogException(exc);
            }
        }
    }
}
