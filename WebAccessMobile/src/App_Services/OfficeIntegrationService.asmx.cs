/*
 * Exposes repository operations as session-enabled SOAP web methods for an Office client: reading
 * and saving user settings, reading and writing document contents, creating, fetching, copying,
 * moving, deleting and linking entries, suggesting names, and returning listings, volumes and
 * classification levels. Most methods take the same path: fetch the connection manager held in the
 * ASP.NET session, look the repository up by name, do one repository call, and store the outcome
 * or the caught exception as the result of an OPDebug scope, which the method then returns. Two
 * methods instead share an OfficeIntegrationDocumentManager for the length of the call, and the
 * two raw content methods catch nothing, so their failures reach the SOAP caller as exceptions.
 */
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.UserSettings;
using Obnevio.WebAccessMobileConfig.Util;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Web.Configuration;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Obnevio.WebAccessMobile.App_Services
{
    public partial class OfficeIntegrationService : System.Web.Services.WebService
    {
        [WebMethod(EnableSession = true)]
        public ConnectionSettingsResult GetSettings(string repositoryName)
        {
            // The OPDebug scope wraps the whole call; both the success path and the catch store
            // into dbg.Result, and that stored object is what the method returns.
            using (OPDebug dbg = new OPDebug(repositoryName))
            {
                try
                {
                    // The connection manager is kept in the ASP.NET session, which is why every
                    // method here sets EnableSession; without it this lookup would have no
                    // per-user state to read.
                    var mgr = WAMConnectionManager.GetConnectionManager(this.Session);
                    var repo = mgr.GetRepositoryByName(repositoryName, false, "", "");
                    var session = repo.Session;
                    // Every value below is copied out of this one user settings object, so the
                    // result reflects the cached settings for this repository at the time of the
                    // call.
                    var settings = repo.SettingsCache.GetUserSettings(repo, true);
                    var result = new ConnectionSettingsResult();
                    // The flag is inverted on purpose: the client's "use electronic icon" is true
                    // exactly when the stored setting to use document icons for electronic
                    // documents is false.
                    result.UseElectronicIcon = !settings.UseDocIconsForEdocs;
                    result.ColumnGroupedByFoldersAndDocuments = settings.GroupListingsByEntryType;
                    result.AutonameImportFiles = StringUtil.GetBooleanValue(settings["[Settings]AutonameImportFiles"], false);
                    result.CopyAcl = settings.CopyAccessRightsAlongWithEntry;
                    // Version tracking comes from repository-wide options rather than from the
                    // user's own settings, and it is also inverted from the stored "disabled"
                    // flag.
                    result.VersionTracking = !Repository.GetOptions(session).VersionTrackingDisabled;
                    result.KeepExtension = settings.RetainEdocFileExtensions;
                    int val;
                    string valStr;
                    // Each integer setting below follows the same pattern: parse with invariant
                    // culture, and assign only on success, so a missing, empty or non-numeric
                    // value leaves the result field at its default instead of failing the call.
                    valStr = settings.GetUserAttribute("[Settings]MetadataDialogStartTab", false);
                    if (int.TryParse(valStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                    {
                        result.MetadataDialogStartTab = val;
                    }
                    valStr = settings.GetUserAttribute("[Settings]DefaultViewWithinLinkTab", false);
                    if (int.TryParse(valStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                    {
                        result.DefaultViewWithinLinkTab = val;
                    }
                    result.DefaultTemplate = settings.DefaultImportTemplate;
                    result.CheckoutPath = settings.GetUserAttribute("[Settings]Checkout Path", false);
                    result.ShowMetadata = settings.ShowMetadataDialogOnImport;
                    result.ExtractOfficeDocumentText = settings.AutoExtractTextFromOffice;
                    // These hidden-dialog values are passed through as raw strings; no parsing or
                    // defaulting is applied.
                    result.DeleteOnCheckin = settings.GetUserAttribute("[HiddenDialogs]DeleteOnCheckIn", false);
                    result.PromptReadonlyWarning = settings["[HiddenDialogs]ReadOnlyWarning"];
                    result.DeleteOnUndoCheckout = settings["[HiddenDialogs]DeleteModifiedDocOnUndoCheckout"];
                    // string.Equals is ordinal and case-sensitive here, so only the exact text
                    // "Yes" yields true; "yes", "YES" or "true" all give false.
                    result.CacheFieldValues = string.Equals(settings["[Settings]CacheFieldValues"], "Yes");
                    valStr = settings["[Settings]MaxDropDownLength"];
                    if (int.TryParse(valStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                    {
                        result.MaxDropDownLength = val;
                    }
                    result.SignExistingSignature = StringUtil.GetBooleanValue(settings["[Settings]SignExistingSignatures"], false);
                    result.RemoveExistingSignature = StringUtil.GetBooleanValue(settings["[Settings]RemoveExistingSignatures"], false);
                    result.UseDefaultImportSignature = StringUtil.GetBooleanValue(settings["[Settings]UseDefaultImportSignature"], false);
                    result.ImportCertificateThumbprint = settings["[Settings]SigningCertificateThumbprint"];
                    result.LastCertifcateThumbprint = settings["[Signing]LastCertificateThumbprint"];
                    result.ImportSignComment = settings["[Settings]SigningComment"];
                    result.LastSignComment = settings["[Signing]LastComment"];
                    {
                        // The surrounding braces scope encodedImg so the same name can be reused
                        // for the second image block below.
                        var encodedImg = settings["[Settings]SigningImage"];
                        if (!string.IsNullOrEmpty(encodedImg))
                        {
                            // Any failure while decoding or resizing the signing image is
                            // swallowed, leaving ImportSigningImage unset so the rest of the
                            // settings still return.
                            try
                            {
                                result.ImportSigningImage = GetResizedSigningImage(encodedImg);
                            }
                            catch { }
                        }
                    }
                    {
                        var encodedImg = settings["[Signing]LastImageData"];
                        if (!string.IsNullOrEmpty(encodedImg))
                        {
                            try
                            {
                                // A value that is not valid Base64 throws FormatException here; it
                                // is swallowed and LastImage stays unset.
                                result.LastImage = Convert.FromBase64String(encodedImg);
                            }
                            catch { }
                        }
                    }
                    result.SigningImageDirectory = settings["[Options]SigningImageDirectory"];
                    valStr = settings["[Settings]ImportSelectedTab"];
                    if (int.TryParse(valStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                    {
                        result.ImportSelectedTab = val;
                    }
                    valStr = settings["[Settings]ImportConflictDialog_NonVersioned1"];
                    if (int.TryParse(valStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                    {
                        result.ImportConflictDialog_NonVersioned1 = val;
                    }
                    valStr = settings["[Settings]ImportConflictDialog_NonVersioned2"];
                    if (int.TryParse(valStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                    {
                        result.ImportConflictDialog_NonVersioned2 = val;
                    }
                    valStr = settings["[Settings]ImportConflictDialog_Versioned"];
                    if (int.TryParse(valStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                    {
                        result.ImportConflictDialog_Versioned = val;
                    }
                    valStr = settings["[Settings]ImportNameConflictOption"];
                    if (int.TryParse(valStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                    {
                        result.ImportNameConflictOption = val;
                    }
                    valStr = settings["[Settings]ImportNameConflictVersionControlOption"];
                    if (int.TryParse(valStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                    {
                        result.ImportNameConflictVersionControlOption = val;
                    }
                    result.ImportConversionList = settings.ImportConversionList;
                    result.ExtractOnImport = settings.ExtractEdocTextOnImport;
                    result.ImportPDFPages = settings.GeneratePagesOnPdfImport;
                    result.KeepPDFFile = settings.KeepPdfFileAfterImport;
                    result.ImportPreservePdfAnnotations = settings.ConvertPdfAnnotationsOnImport;
                    result.UseAlternatePdfTextMethod = settings.UseIFilterPdfTextExtract;
                    result.PdfImportMonochrome = settings.PdfImportMonochrome;
                    // The resolution is nullable in the settings; when it is null the result keeps
                    // its own default rather than receiving a value.
                    int? importResolution = settings.PdfImportResolution;
                    if (importResolution != null)
                        result.PdfImportResolution = (int)importResolution;
                    // Email autonaming is always reported as off, whatever the stored settings
                    // say.
                    result.AutonameEmails = false;
                    result.RecentImportFolder = settings["[Settings]SendToOutlookFolder"];
                    result.DefaultImportFolder = settings["[Settings]DefaultEmailImportFolder"];
                    string imp;
                    imp = settings["[Settings]MImportFlags"];
                    bool pdfContainsSearchableText = false;
                    // MImportFlags is a bit field: bit value 4 drives GenerateSearchableText and
                    // bit value 8 records that imported PDFs contain searchable text. For example
                    // "12" sets both to true, "4" sets only the first, and "0" or unparsable text
                    // leaves both at false.
                    if (int.TryParse(imp, NumberStyles.Integer, CultureInfo.InvariantCulture, out val) && (val != 0))
                    {
                        result.GenerateSearchableText = (val & 4) == 4;
                        pdfContainsSearchableText = (val & 8) == 8;
                    }
                    // When the repository indexes automatically, the index-pages option is
                    // disabled for the user and IndexPages is forced to true; otherwise the user
                    // may toggle it and it starts from the bit-8 flag above.
                    bool settingEnabled = !Repository.GetIndexConfiguration(session).WillAutoIndex;
                    result.EnableIndexPages = settingEnabled;
                    if (settingEnabled)
                        result.IndexPages = pdfContainsSearchableText;
                    else
                        result.IndexPages = true;
                    var emailLinkTypes = new List<OPLinkType>();
                    // Each repository link type yields two entries, one per direction: the first
                    // keeps source and target labels in order with the flag true, the second swaps
                    // them with the flag false, so the client can offer either side of the link.
                    foreach (Obnevio.RepositoryAccess.IEntryLinkTypeInfo repoLinkType in EntryLinkType.EnumAll(session))
                    {
                        var typeInfo = (Obnevio.RepositoryAccess.EntryLinkTypeInfo)repoLinkType;
                        emailLinkTypes.Add(new OPLinkType(typeInfo.Id, typeInfo.SourceLabel, typeInfo.TargetLabel, true));
                        emailLinkTypes.Add(new OPLinkType(typeInfo.Id, typeInfo.TargetLabel, typeInfo.SourceLabel, false));
                    }
                    result.EmailLinkTypes = emailLinkTypes.ToArray();
                    // When no email link type has been chosen, the first entry of the list just
                    // built is used and linking a mail item to its message is switched off.
                    if (result.EmailLinkType == null)
                    {
                        result.EmailLinkType = result.EmailLinkTypes[0];
                        result.MailItemLinkToMessage = false;
                    }
                    result.OCREngineProgId = settings["[OCR]OCREngineProgId"];
                    result.OCRLanguage = settings.OcrLanguageName;
                    result.OCROptimization = settings.OcrOptimization;
                    result.OCRDecolumnize = settings.OcrDecolumnize;
                    dbg.Result = result;
                }
                catch (Exception ex)
                {
                    // Any exception from the steps above, including a missing repository, becomes
                    // an error result rather than a SOAP fault.
                    dbg.Result = new ConnectionSettingsResult(ex);
                }
                return dbg.Result as ConnectionSettingsResult;
            }
        }

        [WebMethod(EnableSession = true)]
        public OPDataResult<string> GetSetting(string repositoryName, string key)
        {
            using (OPDebug dbg = new OPDebug(repositoryName))
            {
                try
                {
                    var mgr = WAMConnectionManager.GetConnectionManager(this.Session);
                    var repo = mgr.GetRepositoryByName(repositoryName, false, "", "");
                    var settings = repo.SettingsCache.GetUserSettings(repo, true);
                    // The key is used as given, so any setting name can be read; the returned
                    // string is whatever the settings indexer yields for it.
                    dbg.Result = new OPDataResult<string>(settings[key]);
                }
                catch (Exception ex)
                {
                    dbg.Result = new OPDataResult<string>(ex);
                }
                return dbg.Result as OPDataResult<string>;
            }
        }
        
        [WebMethod(EnableSession = true)]
        public OPResult SaveSetting(string repositoryName, string key, string v)
        {
            using (OPDebug dbg = new OPDebug(repositoryName))
            {
                try
                {
                    var mgr = WAMConnectionManager.GetConnectionManager(this.Session);
                    var repo = mgr.GetRepositoryByName(repositoryName, false, "", "");
                    var settings = repo.SettingsCache.GetUserSettings(repo, true);
                    // The value is written into the cached settings object and then Update is
                    // called; the result reports success only when both calls finish without
                    // throwing.
                    settings[key] = v;
                    settings.Update();
                    dbg.Result = new OPResult(true);
                }
                catch (Exception ex)
                {
                    dbg.Result = new OPResult(ex);
                }
                return dbg.Result;
            }
        }

        [WebMethod(EnableSession = true)]
        public byte[] GetDocumentContents(string repositoryName, int docId)
        {
            // The document manager is disposed when this using block ends, after the content has
            // been copied out.
            using (OfficeIntegrationDocumentManager mgr = OfficeIntegrationDocumentManager.GetDocumentManager())
            {
                var myConn = WAMConnectionManager.GetConnectionManager(this.Session);
                var mySession = myConn.GetRepositoryByName(repositoryName, false).Session;
                var doc = mgr.GetDocument(mySession, docId);
                string mimeType;
                // The MIME type returned by ReadEdoc is not used; the caller receives only the raw
                // bytes.
                using (var s = doc.ReadEdoc(out mimeType))
                {
                    // The whole stream is buffered in memory before returning, so the response
                    // size equals the full electronic document size.
                    var ms = new MemoryStream();
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        [WebMethod(EnableSession = true)]
        public void SetDocumentContents(string repositoryName, int docId, byte[] contents)
        {
            // No try/catch here or in GetDocumentContents: any failure, such as an unknown
            // repository or entry, is thrown to the SOAP caller instead of being wrapped in a
            // result object.
            using (OfficeIntegrationDocumentManager mgr = OfficeIntegrationDocumentManager.GetDocumentManager())
            {
                var myConn = WAMConnectionManager.GetConnectionManager(this.Session);
                var mySession = myConn.GetRepositoryByName(repositoryName, false).Session;
                var doc = mgr.GetDocument(mySession, docId);
                // The write keeps the document's existing MIME type and declares the exact byte
                // count up front; a null contents array throws on Length before any write starts.
                using (var s = doc.WriteEdoc(doc.MimeType, contents.Length))
                {
                    s.Write(contents, 0, contents.Length);
                    // Close is called explicitly before the using block disposes the stream, so
                    // the write is finished while the document manager is still open.
                    s.Close();
                }
            }
        }

        [WebMethod(EnableSession = true)]
        public OPEntryResult CreateEntry(string repositoryName, OPEntry entry, OPCreateEntryOptions options)
        {
            // The entry and options are handed to the debug scope along with the repository name,
            // and the document manager is opened inside it and disposed before the scope ends.
            using (OPDebug dbg = new OPDebug(repositoryName, entry, options))
            {
                using (OfficeIntegrationDocumentManager mgr = OfficeIntegrationDocumentManager.GetDocumentManager())
                {
                    try
                    {
                        var connectionManager = WAMConnectionManager.GetConnectionManager(this.Session);
                        var session = connectionManager.GetRepositoryByName(repositoryName, false).Session;
                        // The shared document manager is passed to OPEntry.Create together with
                        // the session; the created entry is wrapped in a success result.
                        dbg.Result = new OPEntryResult(OPEntry.Create(mgr, session, entry, options));
                    }
                    catch (Exception ex)
                    {
                        dbg.Result = new OPEntryResult(ex);
                    }
                    return dbg.Result as OPEntryResult;
                }
            }
        }

        [WebMethod(EnableSession = true)]
        public OPEntryResult GetEntryById(string repositoryName, int entryId)
        {
            using (OPDebug dbg = new OPDebug(repositoryName, entryId))
            {
                try
                {
                    var connectionManager = WAMConnectionManager.GetConnectionManager(this.Session);
                    var session = connectionManager.GetRepositoryByName(repositoryName, false).Session;
                    // Looking an entry up by id and by path use different OPEntry.Create overloads
                    // but the same session and the same error wrapping.
                    dbg.Result = new OPEntryResult(OPEntry.Create(session, entryId));
                }
                catch (Exception ex)
                {
                    dbg.Result = new OPEntryResult(ex);
                }
                return dbg.Result as OPEntryResult;
            }
        }

        [WebMethod(EnableSession = true)]
        public OPEntryResult GetEntryByPath(string repositoryName, string entryPath)
        {
            using (OPDebug dbg = new OPDebug(repositoryName, entryPath))
            {
                try
                {
                    var connectionManager = WAMConnectionManager.GetConnectionManager(this.Session);
                    var session = connectionManager.GetRepositoryByName(repositoryName, false).Session;
                    dbg.Result = new OPEntryResult(OPEntry.Create(session, entryPath));
                }
                catch (Exception ex)
                {
                    dbg.Result = new OPEntryResult(ex);
                }
                return dbg.Result as OPEntryResult;
            }
        }

        /// <summary>
        /// Translates the client's integer option bits into EntryNameOption flags: bit value 4 maps
        /// to Folders, 8 to Documents, 16 to Picture and 32 to EmailMessage. Other bits are
        /// ignored, so 12 gives Folders plus Documents, and 1 or 2 give no flags at all.
        /// </summary>
        private static EntryNameOption ConvertOptions(int options)
        {
            EntryNameOption result = 0;
            if ((options & 4) == 4)
                result |= EntryNameOption.Folders;
            if ((options & 8) == 8)
                result |= EntryNameOption.Documents;
            if ((options & 16) == 16)
                result |= EntryNameOption.Picture;
            if ((options & 32) == 32)
                result |= EntryNameOption.EmailMessage;
            return result;
        }

        [WebMethod(EnableSession = true)]
        public OPEntryResult CopyEntry(string repositoryName, string origPath, string destPath, string newName, int options)
        {
            using (OPDebug dbg = new OPDebug(repositoryName, origPath))
            {
                try
                {
                    var connectionManager = WAMConnectionManager.GetConnectionManager(this.Session);
                    var session = connectionManager.GetRepositoryByName(repositoryName, false).Session;
                    // Only origPath is passed to the debug scope; destPath, newName and options
                    // reach the copy call but not the debug record.
                    dbg.Result = new OPEntryResult(OPEntry.CopyEntry(session, origPath, destPath, newName, ConvertOptions(options)));
                }
                catch (Exception ex)
                {
                    dbg.Result = new OPEntryResult(ex);
                }
                return dbg.Result as OPEntryResult;
            }
        }

        [WebMethod(EnableSession = true)]
        public OPEntryResult MoveEntryTo(string repositoryName, string origPath, string destPath, string newName, int options)
        {
            using (OPDebug dbg = new OPDebug(repositoryName, origPath))
            {
                try
                {
                    var connectionManager = WAMConnectionManager.GetConnectionManager(this.Session);
                    var session = connectionManager.GetRepositoryByName(repositoryName, false).Session;
                    // Moving uses the same option conversion as copying, so the same integer bits
                    // apply to both.
                    dbg.Result = new OPEntryResult(OPEntry.MoveEntryTo(session, origPath, destPath, newName, ConvertOptions(options)));
                }
                catch (Exception ex)
                {
                    dbg.Result = new OPEntryResult(ex);
                }
                return dbg.Result as OPEntryResult;
            }
        }

        [WebMethod(EnableSession = true)]
        public OPResult DeleteEntryById(string repositoryName, int entryId)
        {
            using (OPDebug dbg = new OPDebug(repositoryName, entryId))
            {
                using (OfficeIntegrationDocumentManager mgr = OfficeIntegrationDocumentManager.GetDocumentManager())
                {
                    try
                    {
                        var connectionManager = WAMConnectionManager.GetConnectionManager(this.Session);
                        var session = connectionManager.GetRepositoryByName(repositoryName, false).Session;
                        // The document is loaded through the shared manager, marked deleted and
                        // then saved; Save comes before ClearDocument so the manager's entry for
                        // this repository and id is dropped only after the delete has gone
                        // through.
                        var doc = mgr.GetDocument(session, entryId);
                        doc.Delete();
                        doc.Save();
                        mgr.ClearDocument(repositoryName, entryId);
                        dbg.Result = new OPResult(true);
                    }
                    catch (Exception ex)
                    {
                        dbg.Result = new OPResult(ex);
                    }
                    return dbg.Result;
                }
            }
        }

        [WebMethod(EnableSession = true)]
        public OPResult CreateEntryLink(string repositoryName, int entryId, int extEntryId, int linkId, bool isSource)
        {
            using (OPDebug dbg = new OPDebug(repositoryName, entryId))
            {
                try
                {
                    var connectionManager = WAMConnectionManager.GetConnectionManager(this.Session);
                    var session = connectionManager.GetRepositoryByName(repositoryName, false).Session;
                    // targetEntry holds entryId and sourceEntry holds extEntryId whatever isSource
                    // says; the names do not fix their role in the link.
                    var targetEntry = Entry.GetEntryInfo(entryId, session);
                    var sourceEntry = Entry.GetEntryInfo(extEntryId, session);
                    // isSource decides which entry is passed first: with entryId 10, extEntryId 20
                    // and isSource true the call receives 20 then 10, and with isSource false it
                    // receives 10 then 20. The link comment is always empty.
                    EntryLink.Create(isSource  ? sourceEntry : targetEntry, !isSource ? sourceEntry : targetEntry, linkId, string.Empty, session);
                    dbg.Result = new OPResult(true);
                }
                catch (Exception ex)
                {
                    dbg.Result = new OPResult(ex);
                }
                return dbg.Result;
            }
        }

        [WebMethod(EnableSession = true)]
        public OPStringResult GetSuggestedName(string repositoryName, string folderPath, string name)
        {
            using (OPDebug dbg = new OPDebug(repositoryName, folderPath, name))
            {
                try
                {
                    var connectionManager = WAMConnectionManager.GetConnectionManager(this.Session);
                    var session = connectionManager.GetRepositoryByName(repositoryName, false).Session;
                    // The folder is found by path here and by id in GetSuggestedNameById; both
                    // then ask that folder for a child name suggestion based on the requested
                    // name.
                    var folderInfo = Folder.GetFolderInfo(folderPath, session);
                    dbg.Result = new OPStringResult(folderInfo.GetNameSuggestionForChild(name));
                }
                catch (Exception ex)
                {
                    dbg.Result = new OPStringResult(ex);
                }
                return dbg.Result as OPStringResult;
            }
        }

        [WebMethod(EnableSession = true)]
        public OPStringResult GetSuggestedNameById(string repositoryName, int folderId, string name)
        {
            using (OPDebug dbg = new OPDebug(repositoryName, folderId, name))
            {
                try
                {
                    var connectionManager = WAMConnectionManager.GetConnectionManager(this.Session);
                    var session = connectionManager.GetRepositoryByName(repositoryName, false).Session;
                    var folderInfo = Folder.GetFolderInfo(folderId, session);
                    dbg.Result = new OPStringResult(folderInfo.GetNameSuggestionForChild(name));
                }
                catch (Exception ex)
                {
                    dbg.Result = new OPStringResult(ex);
                }
                return dbg.Result as OPStringResult;
            }
        }

        [WebMethod(EnableSession = true)]
        public OPListingResult RetrieveEntryListing(string repositoryName, int entryId, string[] columns)
        {
            using (OPDebug dbg = new OPDebug(repositoryName, entryId))
            {
                try
                {
                    var connectionManager = WAMConnectionManager.GetConnectionManager(this.Session);
                    // The listing methods pass the repository object itself, not its session, to
                    // OPEntryListing, and convert the returned sequence to an array for
                    // serialization.
                    var repo = connectionManager.GetRepositoryByName(repositoryName, false);
                    dbg.Result = new OPListingResult(OPEntryListing.Create(repo, entryId, columns).ToArray());
                }
                catch (Exception ex)
                {
                    dbg.Result = new OPListingResult(ex);
                }
                return dbg.Result as OPListingResult;
            }
        }

        [WebMethod(EnableSession = true)]
        public OPListingResult RetrieveUserAreaListing(string repositoryName, string userAreaName, string[] columns)
        {
            using (OPDebug dbg = new OPDebug(repositoryName, userAreaName))
            {
                try
                {
                    var connectionManager = WAMConnectionManager.GetConnectionManager(this.Session);
                    var repo = connectionManager.GetRepositoryByName(repositoryName, false);
                    // The user area is named by the caller and passed through unchanged along with
                    // the requested columns.
                    dbg.Result = new OPListingResult(OPEntryListing.CreateUserArea(repo, userAreaName, columns).ToArray());
                }
                catch (Exception ex)
                {
                    dbg.Result = new OPListingResult(ex);
                }
                return dbg.Result as OPListingResult;
            }
        }

        [WebMethod(EnableSession = true)]
        public OPListingResult RetrieveSearchListing(string repositoryName, string term, string[] columns)
        {
            using (OPDebug dbg = new OPDebug(repositoryName, term))
            {
                try
                {
                    var connectionManager = WAMConnectionManager.GetConnectionManager(this.Session);
                    var repo = connectionManager.GetRepositoryByName(repositoryName, false);
                    // The search term goes straight to OPEntryListing.CreateSearch; the same
                    // column list controls what each returned row carries.
                    dbg.Result = new OPListingResult(OPEntryListing.CreateSearch(repo, term, columns).ToArray());
                }
                catch (Exception ex)
                {
                    dbg.Result = new OPListingResult(ex);
                }
                return dbg.Result as OPListingResult;
            }
        }

        [WebMethod(EnableSession = true)]
        public OPListingResult RetrieveSingleEntry(string repositoryName, int entryId, string[] columns)
        {
            using (OPDebug dbg = new OPDebug(repositoryName, entryId))
            {
                try
                {
                    var connectionManager = WAMConnectionManager.GetConnectionManager(this.Session);
                    var repo = connectionManager.GetRepositoryByName(repositoryName, false);
                    // Returns a listing containing the single entry with the requested columns,
                    // using the same result type as the folder listings.
                    dbg.Result = new OPListingResult(OPEntryListing.CreateSingle(repo, entryId, columns).ToArray());
                }
                catch (Exception ex)
                {
                    dbg.Result = new OPListingResult(ex);
                }
                return dbg.Result as OPListingResult;
            }
        }

        [WebMethod(EnableSession = true)]
        public OPDataResult<OPVolume[]> RetrieveWriteableVolumes(string repositoryName)
        {
            using (OPDebug dbg = new OPDebug(repositoryName))
            {
                try
                {
                    var connectionManager = WAMConnectionManager.GetConnectionManager(this.Session);
                    var session = connectionManager.GetRepositoryByName(repositoryName, false).Session;
                    // The volume collection is built from the session and copied into an array so
                    // it can be serialized in the data result.
                    dbg.Result = new OPDataResult<OPVolume[]>(OPVolume.CreateVolumeCollection(session).ToArray());
                }
                catch (Exception ex)
                {
                    dbg.Result = new OPDataResult<OPVolume[]>(ex);
                }
                return dbg.Result as OPDataResult<OPVolume[]>;
            }
        }

        [WebMethod(EnableSession = true)]
        public OPDataResult<OPClassificationLevel[]> RetrieveClassifcationLevels(string repositoryName)
        {
            using (OPDebug dbg = new OPDebug(repositoryName))
            {
                try
                {
                    var connectionManager = WAMConnectionManager.GetConnectionManager(this.Session);
                    var session = connectionManager.GetRepositoryByName(repositoryName, false).Session;
                    // Classification levels are read from the session and returned as an array,
                    // with any failure wrapped in the same data result type.
                    dbg.Result = new OPDataResult<OPClassificationLevel[]>(OPClassificationLevel.CreateClassificationCollection(session).ToArray());
                }
                catch (Exception ex)
                {
                    dbg.Result = new OPDataResult<OPClassificationLevel[]>(ex);
                }
                return dbg.Result as OPDataResult<OPClassificationLevel[]>;
            }
        }
    }
}
