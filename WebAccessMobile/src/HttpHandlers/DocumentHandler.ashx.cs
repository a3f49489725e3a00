/*
 * Serves document operations to the web client through WAMWebMethod endpoints. These cover reading
 * document, version, page and text details; search-hit highlighting; turning text positions into
 * page rectangles and back for annotations; moving, deleting and rotating pages; and importing and
 * exporting documents through token-based asynchronous operations. Most methods resolve the
 * repository by name and run their repository calls inside a lambda passed to
 * WAMConnectionManager.RunActionWithReconnect, which writes its results into captured locals read
 * after that call returns. Editing methods close the open-entry and page caches for the document
 * afterwards so the next read fetches fresh data. The document-creation flow is ordered:
 * CreateImportContext, then property and file calls that store the operation back by token, then
 * SaveDocument or DestroyImportContext.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Web.SessionState;

using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobile.Listings;
using Obnevio.WebAccessMobile.Base;
using Obnevio.WebAccessMobile.Helper;
using Obnevio.WebAccessMobile.Operation;
using Obnevio.WebAccessMobileCommon.UserSettings;
using Obnevio.WebAccessMobileResources;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Audit;
using Obnevio.RepositoryAccess.Common;
using Obnevio.RepositoryAccess.Workflow;
using Obnevio.RepositoryAccess.Pdf;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobileConfig.Util;
using WebAccessMobileCommon.Util;

using LogLevel = Obnevio.WebAccessMobileConfig.Configurations.WAMLoggingOptions.LogLevel;

namespace Obnevio.WebAccessMobile.HttpHandlers
{
    /// <summary>
    /// Implementing IReadOnlySessionState gives each request read-only access to ASP.NET session
    /// state, so requests from one session are not serialized by an exclusive session lock.
    /// </summary>
    public class DocumentHandler : BaseWAIHttpHandler, IReadOnlySessionState
    {
        /// <summary>
        /// Bit flags, one per kind of change between two versions, so several can be combined in
        /// one value. GetVersionChangesString builds such a value and GetChangeFlagsString turns it
        /// into text.
        /// </summary>
        [Flags]
        public enum VersioningChangeFlags
        {
            NONE = 0,
            PAGES = 0x0001,
            EDOC = 0x0002,
            TEXT = 0x0004,
            ANNOTATIONS = 0x0008,
            METADATA = 0x0010
        }

        /// <summary>
        /// Looks up one localized label for each set bit, always in the fixed order pages,
        /// electronic file, text, annotations, metadata, and joins them with ", ". For example
        /// PAGES | METADATA gives the PAGES label, a comma and a space, then the METADATA label,
        /// whatever order the bits were combined in. NONE returns an empty string before any
        /// lookup.
        /// </summary>
        public static string GetChangeFlagsString(VersioningChangeFlags flags)
        {
            string retVal = string.Empty;
            List<string> messageList = new List<string>();

            if (flags == VersioningChangeFlags.NONE)
                return "";

            if ((flags & VersioningChangeFlags.PAGES) != 0)
                messageList.Add(StringTable.GetString("PAGES"));

            if ((flags & VersioningChangeFlags.EDOC) != 0)
                messageList.Add(StringTable.GetString("ELECTRONIC_FILE"));

            if ((flags & VersioningChangeFlags.TEXT) != 0)
                messageList.Add(StringTable.GetString("TEXT"));

            if ((flags & VersioningChangeFlags.ANNOTATIONS) != 0)
                messageList.Add(StringTable.GetString("ANNOTATIONS"));

            if ((flags & VersioningChangeFlags.METADATA) != 0)
                messageList.Add(StringTable.GetString("METADATA"));

            retVal = string.Join(", ", messageList.ToArray());

            return retVal;
        }

        /// <summary>
        /// Maps the counters of the version's DocumentDifferenceReport to flags. Any annotation
        /// add, change or delete sets ANNOTATIONS. A changed main or alternate electronic file sets
        /// EDOC. Field changes or a template change set METADATA. Added, deleted or changed image
        /// pages set PAGES, and changed text pages set TEXT. Any exception is logged at debug level
        /// and turned into an empty string, so the caller still gets a version row.
        /// </summary>
        public static string GetVersionChangesString(DocumentVersion version)
        {
            try
            {
                DocumentDifferenceReport changeReport = version.ChangeReport;
                VersioningChangeFlags changesReported = VersioningChangeFlags.NONE;

                changesReported |= (changeReport.AnnotationAddedCount > 0 || changeReport.AnnotationChangedCount > 0 || changeReport.AnnotationDeletedCount > 0) ? VersioningChangeFlags.ANNOTATIONS : VersioningChangeFlags.NONE;
                changesReported |= (changeReport.AlternateEdocsChanged || changeReport.EdocChanged) ? VersioningChangeFlags.EDOC : VersioningChangeFlags.NONE;
                changesReported |= (changeReport.FieldAddedCount > 0 || changeReport.FieldChangedCount > 0 || changeReport.FieldDeletedCount > 0 || changeReport.TemplateChanged) ? VersioningChangeFlags.METADATA : VersioningChangeFlags.NONE;
                changesReported |= (changeReport.PagesAdded > 0 || changeReport.PagesDeleted > 0 || changeReport.ImagePageChangedCount > 0) ? VersioningChangeFlags.PAGES : VersioningChangeFlags.NONE;
                changesReported |= (changeReport.TextPageChangedCount > 0) ? VersioningChangeFlags.TEXT : VersioningChangeFlags.NONE;

                return GetChangeFlagsString(changesReported);
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex, LogLevel.Debug, AppServerLogger.ErrorType.Generic);
            }

            return string.Empty;
        }

        /// <summary>
        /// One row of version history as sent to the client. The second constructor fills it from a
        /// DocumentVersion, and GetVersionHistories adds the signature fields afterwards.
        /// </summary>
        public class VersionInformation
        {
            public int VersionNumber;
            public string CreatorName;
            public DateTime CreateDate;
            public string FriendlyCreateDate;
            public string Labels;
            public string Comment;
            public string Signatures;

            public string VersioningChangesString;

            public bool IsDeleted;

            public int SignatureCount;
            public int ImagePages;
            public int TextPages;
            public long HasEDocFile;
            public string EdocExt;

            /// <summary>
            /// Parameterless form: zero signatures and an empty signature string, with every other
            /// field left at its default value.
            /// </summary>
            public VersionInformation()
            {
                this.SignatureCount = 0;
                this.Signatures = "";
            }

            /// <summary>
            /// Every step runs inside one outer try. If a property read throws, the exception is
            /// logged at debug level, the fields already assigned keep their values and the later
            /// ones stay at their defaults. loadPages decides whether the statistics call runs to
            /// get real page counts.
            /// </summary>
            public VersionInformation(DocumentVersion version, bool loadPages, SessionLocale locale)
            {
                try
                {
                    this.VersionNumber = version.Version;
                    this.CreatorName = version.Creator;
                    this.CreateDate = version.CreateDate;
                    this.FriendlyCreateDate = WAMDateTimeUtil.GetShortDateLongTimeString(CreateDate, locale);

                    this.IsDeleted = version.IsExpunged;

                    if (loadPages)
                    {
                        DocumentStatistics stats = version.GetStatistics();    // Slow, load more info
                        this.ImagePages = stats.ImagePageCount;
                        this.TextPages = stats.TextPageCount;
                    }
                    else
                    {   // To save resource, just assume there are some pages
                        // The placeholder counts of 1 let the client treat both page kinds as
                        // possibly present without the statistics call. Real counts come only when
                        // loadPages is true.
                        this.ImagePages = 1;
                        this.TextPages = 1;
                    }

                    // A zero electronic-file size counts as having no file: the extension is
                    // blanked and HasEDocFile is 0. Any other size gives the version's extension
                    // and 1.
                    bool noEDoc = version.ElecDocumentSize == 0;
                    this.EdocExt = (noEDoc) ? string.Empty : version.Extension;
                    this.HasEDocFile = (noEDoc) ? 0 : 1;

                    this.VersioningChangesString = GetVersionChangesString(version);

                    //signature might not be available on SessionUser
                    this.SignatureCount = 0;
                    // Signature fields start empty here. GetVersionHistories fills them from the
                    // version's signer subjects once the object is built.
                    this.Signatures = "";

                    this.Comment = version.Comment;
                    // Labels are read last, in their own try. A failure is logged without reaching
                    // the outer handler, and it leaves Labels null or partly built, depending on
                    // whether it came before or during the loop.
                    try
                    {
                        ICollection<string> bModified = version.Labels;
                        this.Labels = string.Empty;
                        if (bModified.Count > 0)
                        {
                            foreach (string label in bModified)
                            {
                                // Labels are joined with "; " after every semicolon is stripped
                                // from each label, so the separator stays unambiguous. Labels
                                // "a;b" and "c" give "ab; c".
                                if (this.Labels.Length > 0) this.Labels += "; ";
                                this.Labels += label.Replace(";", "");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AppServerLogger.LogException(ex, LogLevel.Debug, AppServerLogger.ErrorType.Generic);
                    }
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogException(ex, LogLevel.Debug, AppServerLogger.ErrorType.Generic);
                }
            }

            /// <summary>
            /// Flattens the row into a list of 14 strings. The entries carry no names, so position
            /// is their only identity: inserting or reordering an entry shifts every later field.
            /// When server is given, only the labels and comment are HTML-encoded. Creator,
            /// signatures and the change text are passed as they are.
            /// </summary>
            public List<string> ToStringList(HttpServerUtility server, SessionLocale locale)
            {
                List<string> strings = new List<string>();

                strings.Add(VersionNumber.ToString());
                strings.Add(CreatorName);
                // The date is formatted again here with the locale passed in. FriendlyCreateDate
                // is not used, because it was formatted with the locale given to the constructor.
                strings.Add(WAMDateTimeUtil.GetShortDateLongTimeString(CreateDate, locale));

                if (server == null)
                {
                    strings.Add(Labels);
                    strings.Add(Comment);
                }
                else
                {
                    strings.Add(server.HtmlEncode(Labels));
                    strings.Add(server.HtmlEncode(Comment));
                }

                strings.Add(Signatures);

                strings.Add(VersioningChangesString);
                // A constant "0" always fills the eighth position.
                strings.Add("0");
                // The boolean is lowercased, giving "true" or "false".
                strings.Add(IsDeleted.ToString().ToLower());

                strings.Add(SignatureCount.ToString());

                strings.Add(ImagePages.ToString());
                strings.Add(TextPages.ToString());

                strings.Add(HasEDocFile.ToString());
                strings.Add(EdocExt);

                return strings;
            }
        }

        /// <summary>
        /// Result of CreateEmptyDocument. DocumentId is the reused or new document's id, or 0 when
        /// an existing document with that name could not be opened. SuggestedDocName and RowNum
        /// place the name in the parent folder's listing, and VersionControl tells whether that
        /// document is under version control. VolumeNameFailure is only ever set to false.
        /// </summary>
        public class EmptyDocParameter
        {
            public int DocumentId { get; set; }
            public bool VolumeNameFailure { get; set; }
            public string SuggestedDocName { get; set; }
            public bool VersionControl { get; set; }
            public int RowNum { get; set; }
        }

        /// <summary>
        /// Result of GetGenerationParameter: two switches taken from the ImportPDFPages and
        /// EnableEDocTextExtract user settings.
        /// </summary>
        public class GenerationParameter
        {
            public bool GenerateImages { get; set; }
            public bool GenerateTexts { get; set; }
        }

        /// <summary>
        /// Both flags default to true and stay true when no settings object comes back. A setting
        /// turns its flag off only when StringUtil.IsNoFalseOrZero accepts its value. The lambda
        /// writes straight into generationParameter, which is returned once RunActionWithReconnect
        /// has finished.
        /// </summary>
        [WAMWebMethod]
        public GenerationParameter GetGenerationParameter(string repository)
        {
            GenerationParameter generationParameter = new GenerationParameter();
            Action proceed = () =>
            {
                WebAccessMobileSession WASession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                // settings
                bool enableEdocToText = true;
                bool enableGenImage = true;
                WAMUserSettings settingsobj = WASession.ConnectionManager.GetLoggedInUserSettings(WASession);
                if (settingsobj != null)
                {
                    enableEdocToText = !StringUtil.IsNoFalseOrZero(settingsobj["[SETTINGS]EnableEDocTextExtract"]);
                    enableGenImage = !StringUtil.IsNoFalseOrZero(settingsobj["[SETTINGS]ImportPDFPages"]);
                }
                generationParameter.GenerateImages = enableGenImage;
                generationParameter.GenerateTexts = enableEdocToText;
            };

            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, proceed);

            return generationParameter;
        }


        /// <summary>
        /// Either reuses a document that already has the requested name in the parent folder or
        /// creates a new empty one. The proceed lambda does the rights checks and lookups under
        /// reconnect and hands its results out through the captured locals parentFolder,
        /// parentFolderListing, doc and tokenReplacer; everything after it runs outside the
        /// reconnect helper. lsort picks the sorted browse listing used for RowNum. Any exception
        /// from either stage is logged at informational level and rethrown.
        /// </summary>
        [WAMWebMethod]
        public EmptyDocParameter CreateEmptyDocument(string repository, string docName, int parentId, string volumeName, bool newVersion, bool autoUnlock, ListSortingType lsort = ListSortingType.Name_Asc)
        {
            WebAccessMobileSession WASession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
            WAMRepository repo = WASession.ConnectionManager.GetRepositoryByName(repository);

            EmptyDocParameter ret = new EmptyDocParameter();

            FolderInfo parentFolder = null;
            WAMFolderListing parentFolderListing = null;
            DocumentInfo doc = null;
            WAMTokenReplacer tokenReplacer = null;

            Action proceed = () =>
            {
                // The volume must grant both Write and CreateFolder rights and must be neither
                // read-only nor locked. The two kinds of failure throw different localized
                // messages.
                VolumeInfo vol = repo.VolumeCache.GetVolumeInfo(volumeName, repo.Session);
                if (!vol.GetEffectiveRights().HasAll(VolumeRights.Write) || !vol.GetEffectiveRights().HasAll(VolumeRights.CreateFolder))
                {
                    throw new Exception(StringTable.GetString("ACCESS_IS_DENIED"));
                }
                if (vol.IsReadOnly || vol.IsLocked)
                {
                    throw new Exception(StringTable.GetString("LFCR_E_VOL_NOT_FOUND"));
                }

                // DiscardCached forces a fresh read of the parent. Anything that is not a
                // FolderInfo makes the cast null, which ends in the entry-not-found error.
                parentFolder = repo.OpenEntries.GetEntry(parentId, OpenOption.DiscardCached, ShortcutOption.ReturnShortcut) as FolderInfo;
                if (parentFolder == null)
                {
                    throw new Exception(StringTable.GetString("LFCR_E_ENTRY_NOT_FOUND"));
                }

                // remove the old filter listing object
                WAMFolderListing.RemoveListingForBrowse(repository + "_" + parentId + "_" + (int)lsort, Session);

                // A fresh listing is built after the old one with the same key is removed. The key
                // is the repository, the parent id and the numeric sort value joined by
                // underscores, so RowNum reflects the folder's current contents.
                parentFolderListing = WAMFolderListing.AddListingForBrowse(repository, parentId, Session, 0, lsort);

                tokenReplacer = new WAMTokenReplacer(repo);
                // Tokens in the requested name are expanded before the backslash check and the
                // existence lookup, so both see the final name. tokenReplacer is kept so
                // UpdateCount can run once a document is actually created.
                docName = tokenReplacer.ReplaceTokens(docName);

                // A backslash in the expanded name is rejected. A null or blank name skips this
                // check.
                if (!string.IsNullOrWhiteSpace(docName) && docName.Contains("\\"))
                {
                    throw new Exception(StringTable.GetString("EXCEPTION_ENTRY_NAME_INVALID"));
                }

                // if document with such name exists - check out the existing one instead of creating the new one with the same name
                doc = Entry.TryGetEntryInfo(parentFolder, docName, parentFolder.Session) as DocumentInfo;
            };

            // Preparation work to determine whether the doc exists, if the suggested doc name has changed
            try
            {
                WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, proceed);
                // An existing entry with the name is reopened by id with DiscardCached. A null
                // result returns DocumentId 0 with no other field set.
                if (doc != null)
                {
                    doc = repo.OpenEntries.OpenEntry(doc.Id, OpenOption.DiscardCached) as DocumentInfo;
                    // we may not have sufficient rights to open the doc
                    if (doc == null)
                    {
                        ret.DocumentId = 0;
                        return ret;
                    }

                    bool hasVersionControl = doc.IsUnderVersionControl;

                    // SuggestedDocName is the name the parent would suggest for another child
                    // called docName. It is computed even though the existing document is reused.
                    ret.SuggestedDocName = parentFolder.GetNameSuggestionForChild(docName);
                    ret.VolumeNameFailure = false;
                    ret.VersionControl = hasVersionControl;

                    // Only when the caller asks for a new version and the document is versioned is
                    // RowNum filled. Unless autoUnlock is set, a write lock is then taken if no
                    // lock exists and the document is checked out if it is not already.
                    if (newVersion & hasVersionControl)
                    {
                        ret.DocumentId = doc.Id;
                        ret.RowNum = parentFolderListing.GetRowNumberForName(ret.SuggestedDocName, 1);
                        //	if the document is not lock, then check it out and lock it.

                        if (!autoUnlock)
                        {
                            if (!doc.IsLocked && !doc.IsPersistentlyLocked)
                            {
                                doc.LockWithCheck(LockType.Write);
                            }

                            if (doc.IsUnderVersionControl & !doc.IsCheckedOut)
                            {
                                doc.CheckOut();
                            }
                        }

                        // Each path that returns a nonzero DocumentId keeps the opened document in
                        // OpenEntries under its id through PersistEntry.
                        repo.OpenEntries.PersistEntry(doc.Id, doc);
                        return ret;
                    }
                    else
                    {
                        // In every other case the existing document's id is returned with no lock
                        // and no check-out, and RowNum stays 0.
                        ret.DocumentId = doc.Id;
                        repo.OpenEntries.PersistEntry(doc.Id, doc);
                        ret.VersionControl = hasVersionControl;

                        return ret;
                    }
                }
                else
                {
                    // With no existing document, the suggestion and RowNum are computed before
                    // creation. The document is then created on volumeName under the expanded name
                    // with EntryNameOption.Force.
                    ret.SuggestedDocName = parentFolder.GetNameSuggestionForChild(docName);
                    ret.RowNum = parentFolderListing.GetRowNumberForName(ret.SuggestedDocName, 1);

                    doc = new DocumentInfo(repo.Session);
                    doc.Create(parentFolder, docName, volumeName, EntryNameOption.Force);
                    if (doc != null)
                    {
                        // unlock the doc after the creation if auto unlock is enabled
                        if (autoUnlock && doc.IsLocked)
                        {
                            // A document left locked by creation is unlocked only when autoUnlock
                            // is set.
                            doc.Unlock();
                        }

                        ret.VersionControl = doc.IsUnderVersionControl;
                        ret.DocumentId = doc.Id;
                        // open the entry
                        repo.OpenEntries.OpenEntry(doc.Id);
                        repo.OpenEntries.PersistEntry(doc.Id, doc);

                        // UpdateCount runs only after a successful create, so reused documents
                        // never trigger it.
                        tokenReplacer.UpdateCount();
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the lambda and from the reuse or create steps are logged at
                // informational level, then rethrown with their original stack.
                AppServerLogger.LogException(ex, LogLevel.Informational, AppServerLogger.ErrorType.Generic);
                throw;
            }

            // Dispose the listing, or there will be a memory leak
            parentFolderListing.Dispose();

            // Only the create path reaches this point; the reuse paths return earlier inside the
            // try.
            return ret;
        }

        /// <summary>
        /// Returns null for a missing, non-document or unversioned entry, or when the document
        /// yields no history. Otherwise each non-expunged version becomes a VersionInformation with
        /// its signer subjects. Insert(0) puts them in the reverse of the order versionHistory
        /// enumerates. loadPageInfo is passed through, so true costs one statistics call per
        /// version.
        /// </summary>
        [WAMWebMethod()]
        public VersionInformation[] GetVersionHistories(string repository, int docID, bool loadPageInfo = false)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetVersionHistories");

            SerializableDictionary<string, object> retVal = new SerializableDictionary<string, object>();
            WAMRepository repo = GetRepositoryByName(repository);
            WAMOpenEntries cache = repo.OpenEntries;

            //*	refresh the object
            cache.Close(docID);

            // Fetch the latest info
            DocumentInfo doc = null;
            bool docVersioned = false;

            Action proceed = () =>
            {
                // The entry was closed in the cache just before, and GetEntry uses DiscardCached,
                // so the document and its versioning flag are read fresh from the server.
                doc = cache.GetEntry(docID, OpenOption.DiscardCached, ShortcutOption.ReturnShortcut) as DocumentInfo;
                if (doc != null)
                {
                    docVersioned = doc.IsUnderVersionControl;
                }
            };
            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, proceed);

            //	non-valid document or non-version controlled document returns null
            if (doc == null || !docVersioned)
            {
                return null;
            }

            VersionHistory versionHistory = doc.GetVersionHistory();

            //	still null, then just a doc handle
            if (versionHistory == null)
            {
                return null;
            }

            List<VersionInformation> results = new List<VersionInformation>();
            foreach (DocumentVersion vers in versionHistory)
            {
                // Don't show expunged version
                if (vers.IsExpunged)
                {
                    continue;
                }

                // The repository session's locale is used to format each version's
                // FriendlyCreateDate.
                VersionInformation info = new VersionInformation(vers, loadPageInfo, repo.Session.GetSessionLocale());
                ICollection<string> signerSubjects = vers.SignerSubjects;

                // Empty subjects are dropped. The rest are joined with " , " and counted, so
                // SignatureCount matches the names shown. A null collection leaves the
                // constructor's empty values.
                if (null != signerSubjects)
                {
                    List<string> signatures = new List<string>();
                    foreach (string subject in signerSubjects)
                    {
                        if (!String.IsNullOrEmpty(subject)) signatures.Add(subject);
                    }

                    info.Signatures = String.Join(" , ", signatures.ToArray());
                    info.SignatureCount = signatures.Count();
                }

                // add it to the list
                results.Insert(0, info);
            }

            return results.ToArray();
        }

        /// <summary>
        /// Returns name, id, flags, mimetype, numPages, entry, an optional WOPIToken and Ancestors.
        /// A missing or non-document entry gives an empty dictionary. The whole read runs inside a
        /// lock on repo.OpenEntries, so concurrent calls sharing that object run one at a time. The
        /// entry is closed first so GetEntry with DiscardCached fetches fresh state.
        /// </summary>
        [WAMWebMethod()]
        public SerializableDictionary<string, object> GetDocumentInfo(string repository, int docID, int version = 0)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetDocumentInfo");

            SerializableDictionary<string, object> retVal = new SerializableDictionary<string, object>();
            WAMRepository repo = GetRepositoryByName(repository);

            // Fetch the latest info from the server
            lock (repo.OpenEntries) //*	synch lock access so that not to pull status too frequently.
            {
                repo.OpenEntries.Close(docID);

                DocumentInfo doc = null;

                Action proceed = () =>
                {
                    doc = repo.OpenEntries.GetEntry(docID, OpenOption.DiscardCached, ShortcutOption.ReturnShortcut) as DocumentInfo;
                    if (doc != null)
                    {
                        retVal["name"] = doc.Name;
                        retVal["id"] = doc.Id.ToString();

                        // Decide the doc type
                        int flag = 0;

                        // flags is a bit set: 0x0001 when the document is indexed and 0x0010 when
                        // it is an electronic document. Both together give 0x11, which is 17.
                        if (doc.IsIndexed)
                        {
                            flag += 0x0001;
                        }

                        if (doc.IsElectronicDocument)
                        {
                            flag += 0x0010;
                        }

                        retVal["flags"] = flag;
                        retVal["mimetype"] = doc.MimeType;

                        // Decide the num pages
                        if (version > 0)
                        {
                            // For a positive version, the page count comes from that version's
                            // statistics through VersionHistoryCache. Zero or a negative value
                            // uses the current document's PageCount.
                            DocumentVersion vers = repo.VersionHistoryCache.GetVersion(doc, version);
                            retVal["numPages"] = vers.GetStatistics().PageCount;
                        }
                        else
                        {
                            retVal["numPages"] = doc.PageCount;
                        }

                        retVal["entry"] = new WAMEntryListing.Row(repository, doc);
                        
                        // A WOPIToken is requested only when the server's VersionNumber is at
                        // least 1030. Error code 9001 stores an empty token instead of failing;
                        // any other repository error propagates out of the lambda.
                        if (repo.Server.VersionNumber >= 1030)
                        {
                            try
                            {
                                int daysLeft;
                                retVal["WOPIToken"] = Entry.GetWopiAccessToken(docID, version, 0, doc.Session, out daysLeft);
                            }
                            catch (ObnevioRepositoryException e)
                            {
                                if (e.ErrorCode == 9001)
                                {
                                    retVal["WOPIToken"] = ""; // Token cannot be generated, user mgt password may have been purged
                                }
                                else
                                {
                                    throw e;
                                }
                            }
                        }
                    }
                };
                WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, proceed);

                if (doc != null)
                {
                    List<int> entryList = new List<int>();
                    try
                    {
                        // Ancestors are collected by walking GetParentFolder upward until an id of
                        // 1 or less is reached. Then 1 is appended and the list is reversed to run
                        // root-first. For a document in folder 42, inside 7, inside 1, the list
                        // builds as 42, 7, 1 and ends as 1, 7, 42. Error code 9013 empties the
                        // list, so Ancestors summarizes no ids; other repository errors are
                        // rethrown.
                        FolderInfo nextFolder = doc.GetParentFolder();
                        int nextFolderId = nextFolder.Id;
                        while (nextFolderId > 1)
                        {
                            entryList.Add(nextFolderId);
                            nextFolder = nextFolder.GetParentFolder();
                            nextFolderId = nextFolder.Id;
                        }
                        entryList.Add(1);
                        entryList.Reverse();
                    }
                    catch (ObnevioRepositoryException e)
                    {
                        // ancestor access denied
                        if (e.ErrorCode == 9013)
                        {
                            entryList.Clear();
                        }
                        else
                        {
                            throw;
                        }
                    }
                    
                    retVal["Ancestors"] = WAMEntryListing.SummarizeEntries(repository, entryList.ToArray());
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns one SizeF per page, starting at page 1, from the cached page list for the given
        /// version. A page with no image data gets 0 × 0, so list index i − 1 always belongs to
        /// page i. The repository's bitmap cache is disposed at the start of every call.
        /// </summary>
        [WAMWebMethod()]
        public ArrayList GetImageDimensions(string repository, int docID, int version = 0)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetImageDimensions");

            WAMRepository repo = GetRepositoryByName(repository);
            repo.WAMBitmapCache.Dispose();

            ArrayList dimList = new ArrayList();

            // Fetch the info from the server
            DocumentPageCache pages = repo.PageCache.GetPages(repo, docID, version, OpenOption.UseCached);
            int mx = pages.GetPageCount();

            for (int i = 1; i <= mx; i++)
            {
                PageInfo page = pages.GetPage(i);
                if (page.ImageDataSize > 0)
                {
                    // _getPageDim corrects for unequal x and y resolutions and swaps width and
                    // height for 90 or 270 degree rotations.
                    SizeF dim = _getPageDim(ref pages, i, ref page);
                    dimList.Add(dim);
                }
                else
                {
                    dimList.Add(new System.Drawing.SizeF(0, 0));
                }
            }

            return dimList;
        }

        /// <summary>
        /// A duplicate of PageInfo, needed beacuse the public field dimension is deprecated
        /// </summary>
        public class PageInfo1
        {
            public int EntryId { get; set; }
            public int Flags { get; set; }
            public bool HasImage { get; set; }
            public bool HasText { get; set; }
            public bool HasThumbnail { get; set; }
            public bool HasWordLocations { get; set; }
            public int ImageDataSize { get; set; }
            public int ImageDepth { get; set; }
            public string ImageETag { get; set; }
            public string ImageFilePath { get; set; }
            public int ImageHeight { get; set; }
            public Obnevio.RepositoryAccess.PageRotation ImageRotation { get; set; }
            public int ImageRotationAngle { get; set; }
            public int ImageWidth { get; set; }
            public int ImageXResolution { get; set; }
            public int ImageYResolution { get; set; }
            public bool IsModified { get; set; }
            public bool IsNew { get; set; }
            public bool IsReadOnly { get; set; }
            public string Language { get; set; }
            public string LocationFilePath { get; set; }
            public int LocationsDataSize { get; set; }
            public long PageId { get; set; }
            public int PageNumber { get; set; }
            public int TextDataSize { get; set; }
            public string TextFilePath { get; set; }
            public int ThumbnailDataSize { get; set; }
            public int Version { get; set; }
            /// <summary>
            /// Copies every property from a PageInfo; a null argument leaves all properties at
            /// their defaults. When the copied width is 0 but image data exists,
            /// ReadThumbnailPagePart is called on the given PageInfo itself, and its width and
            /// height are copied again.
            /// </summary>
            public PageInfo1(PageInfo info)
            {
                if (info == null)
                {
                    return;
                }
                EntryId = info.EntryId;
                Flags = info.Flags;
                HasImage = info.HasImage;
                HasText = info.HasText;
                HasThumbnail = info.HasThumbnail;
                HasWordLocations = info.HasWordLocations;
                ImageDataSize = info.ImageDataSize;
                ImageDepth = info.ImageDepth;
                ImageETag = info.ImageETag;
                ImageFilePath = info.ImageFilePath;
                ImageHeight = info.ImageHeight;
                ImageRotation = info.ImageRotation;
                ImageRotationAngle = info.ImageRotationAngle;
                ImageWidth = info.ImageWidth;
                ImageXResolution = info.ImageXResolution;
                ImageYResolution = info.ImageYResolution;
                IsModified = info.IsModified;
                IsNew = info.IsNew;
                IsReadOnly = info.IsReadOnly;
                Language = info.Language;
                LocationFilePath = info.LocationFilePath;
                LocationsDataSize = info.LocationsDataSize;
                PageId = info.PageId;
                PageNumber = info.PageNumber;
                TextDataSize = info.TextDataSize;
                TextFilePath = info.TextFilePath;
                ThumbnailDataSize = info.ThumbnailDataSize;
                Version = info.Version;

                if (ImageWidth == 0 && info.ImageDataSize > 0)
                {
                    info.ReadThumbnailPagePart();
                    ImageWidth = info.ImageWidth;
                    ImageHeight = info.ImageHeight;
                }
            }
        }

        /// <summary>
        /// Reads page pagenum of the given version from the page cache with UseCached and wraps it
        /// in PageInfo1. A null page gives a PageInfo1 with all defaults.
        /// </summary>
        [WAMWebMethod()]
        public PageInfo1 GetPageInfo(string repository, int docID, int pagenum, int version = 0)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetPageInfo");

            WAMRepository repo = GetRepositoryByName(repository);

            // Fetch the latest info from the server
            DocumentPageCache pages = repo.PageCache.GetPages(repo, docID, version, OpenOption.UseCached);
            PageInfo1 result = new PageInfo1(pages.GetPage(pagenum));

            return result;
        }

        /// <summary>
        /// Builds a PageInfo1 for pages 1 through GetPageCount(), which is evaluated again on each
        /// pass. Any page with an unknown width may trigger a thumbnail read.
        /// </summary>
        [WAMWebMethod()]
        public List<PageInfo1> GetAllPagesInfo(string repository, int docID, int version = 0)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetAllPagesInfo");

            WAMRepository repo = GetRepositoryByName(repository);

            DocumentPageCache pages = repo.PageCache.GetPages(repo, docID, version, OpenOption.UseCached);

            List<PageInfo1> pageInfoList = new List<PageInfo1>();
            for (int i = 1; i <= pages.GetPageCount(); i++)
            {
                pageInfoList.Add(new PageInfo1(pages.GetPage(i)));
            }

            return pageInfoList;
        }

        /// <summary>
        /// Concatenates GetPlainText for every page and appends "\n" after each page, the last
        /// included. A 3-page document with texts "a", "" and "c" gives "a\n\nc\n". A page without
        /// text contributes only its newline.
        /// </summary>
        [WAMWebMethod()]
        public string GetAllPagesText(string repository, int docID, int version = 0)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetAllPagesText");

            WAMRepository repo = GetRepositoryByName(repository);

            // Fetch the latest info from the server
            DocumentPageCache pages = repo.PageCache.GetPages(repo, docID, version, OpenOption.UseCached);
            string result = "";
            for (int i = 1; i <= pages.GetPageCount(); i++)
            {
                result += this.GetPlainText(repo, docID, i, version) + "\n";
            }

            return result;
        }

        [WAMWebMethod()]
        public string GetPageText(string repository, int docID, int pagenum, int version = 0)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetPageText");

            WAMRepository repo = GetRepositoryByName(repository);

            return this.GetPlainText(repo, docID, pagenum, version);
        }


        /// <summary>
        /// Get plain text to display, independent of the widget usages
        /// </summary>
        /// <param name="repo"></param>
        /// <param name="docID"></param>
        /// <param name="pagenum"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        private string GetPlainText(WAMRepository repo, int docID, int pagenum, int version)
        {
            // Fetch the latest info from the server
            PageInfo page = repo.PageCache
            .GetPages(repo, docID, version, OpenOption.UseCached)
            .GetPage(pagenum);

            // Text is read only when TextDataSize is positive. Otherwise, as for an image-only
            // page, an empty string is returned.
            if (page.TextDataSize > 0)
            {
                return page.ReadTextPagePart().ReadToEnd();
            }

            return "";
        }

        /// <summary>
        /// A search hit within one page's text: offset is the character offset inside the page and
        /// length is the number of characters to highlight.
        /// </summary>
        public struct Location
        {
            public int offset { get; set; }
            public int length { get; set; }
        }

        /// <summary>
        /// Returns the page text under "Text". When searchID names a search listing that exists in
        /// the session, it also returns the hit locations under "Location" and the packed hit color
        /// under "SearchHitColor", and the client does the highlighting. User settings are loaded
        /// under reconnect first because the color is read from them later.
        /// </summary>
        [WAMWebMethod()]
        public SerializableDictionary<string, object> GetPageTextwithOffset(string repository, int docID, int pagenum, string searchID, int version = 0)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetPageTextwithOffset");
            SerializableDictionary<string, object> retVal = new SerializableDictionary<string, object>();
            WAMRepository repo = GetRepositoryByName(repository);
            WebAccessMobileSession WASession = WebAccessMobileSession.GetSessionObject(Context.Session);
            WAMUserSettings settingsobj = null;
            Action proceed = () =>
            {
                settingsobj = WASession.ConnectionManager.GetLoggedInUserSettings(WASession);
            };
            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, proceed);

            retVal["Text"] = this.GetPlainText(repo, docID, pagenum, version);

            if (searchID != "" && WAMSearchListing.ExistsListingForSearch(searchID, Session))
            {
                WAMSearchListing searchlist = WAMSearchListing.GetListingForSearch(searchID, Session);

                WAMContextHitListing hits = searchlist.ContextHitsForDocument(repository, docID);

                Dictionary<int, int> offsetLenTbl = new Dictionary<int, int>();

                // Context-hit rows are numbered from 1. Only text hits on the requested page are
                // kept, keyed by the offset of the output line within the page, with
                // FirstHighlightLength as the value. Dictionary.Add throws if two kept hits share
                // an offset.
                for (int i = 1; i <= hits.RowCount; i++)
                {
                    WAMContextHitListing.Row item = new WAMContextHitListing.Row(repository, i, hits);
                    bool isTextHit = (bool)item["IsTextHit"];
                    if (isTextHit)
                    {
                        WAMContextHitListing.Row.HitContents hitcon = (WAMContextHitListing.Row.HitContents)item["HitContents"];
                        int pnum = (int)hitcon["PageNum"];
                        if (pnum == pagenum)
                        {
                            int offs = (int)hitcon["OffsetOfOutputLineWithinPage"];
                            int len = (int)hitcon["FirstHighlightLength"];
                            offsetLenTbl.Add(offs, len);
                        }
                    }
                }

                // Offsets are sorted ascending so Location entries come in text order whatever
                // order the hits arrived in.
                List<int> offsets = new List<int>(offsetLenTbl.Keys);
                offsets.Sort();

                // extract searched location from the text data
                List<Location> LocXYList = new List<Location>(); // x->offset, y->length
                foreach (int offset in offsets)
                {
                    int len = offsetLenTbl[offset];
                    LocXYList.Add(new Location() { offset = offset, length = len });
                }
                retVal["Location"] = LocXYList;

                // Parse the color of the hit; the highlighting is done on the client
                string searchHitColor = settingsobj.ImageSearchHitColor;
                //e.g. color = RGB(255, 128, 128)
                int start = searchHitColor.IndexOf("(") + 1;
                // The numbers between the parentheses are split on commas and parsed; Int32.Parse
                // accepts the spaces around each one. They are packed as red << 16 + green << 8 +
                // blue, so RGB(255, 128, 128) gives 16711680 + 32768 + 128 = 16744576. A string
                // without the parentheses or without three integers makes this throw.
                int end = searchHitColor.IndexOf(")");
                string[] rgb = searchHitColor.Substring(start, end - start).Split(new char[] { ',' });
                int A = Int32.Parse(rgb[0]);
                int B = Int32.Parse(rgb[1]);
                int C = Int32.Parse(rgb[2]);

                retVal["SearchHitColor"] = (A << 16) + (B << 8) + (C);
            }

            return retVal;
        }

        /// <summary>
        /// Returns the page text as HTML. The text is HTML-encoded, hits from the search listing
        /// are wrapped in spans with a background color, and newlines become &lt;br&gt;. The color
        /// is the TextSearchHitColor setting, or RGB(153,204,255) when the settings or that value
        /// are missing, and it is lowercased into the style attribute.
        /// </summary>
        [WAMWebMethod()]
        public string GetPageTextHTML(string repository, int docID, int pagenum, string searchID, int version = 0)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetPageTextHTML");

            string retVal = string.Empty;
            WAMRepository repo = GetRepositoryByName(repository);

            WebAccessMobileSession WASession = WebAccessMobileSession.GetSessionObject(Context.Session);
            WAMUserSettings settingsobj = null;
            Action proceed = () =>
            {
                settingsobj = WASession.ConnectionManager.GetLoggedInUserSettings(WASession);
            };
            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, proceed);

            string searchHitColor = (settingsobj != null ? settingsobj["[SETTINGS]TextSearchHitColor"] : null) ?? "RGB(153,204,255)";

            retVal = this.GetPlainText(repo, docID, pagenum, version);

            if (searchID != "" && WAMSearchListing.ExistsListingForSearch(searchID, Session))
            {
                WAMSearchListing searchlist = WAMSearchListing.GetListingForSearch(searchID, Session);

                WAMContextHitListing hits = searchlist.ContextHitsForDocument(repository, docID);

                // Hits are collected as in GetPageTextwithOffset: text hits on this page, keyed by
                // line offset, with the same rule against two hits sharing an offset.
                Dictionary<int, int> offsetLenTbl = new Dictionary<int, int>();

                for (int i = 1; i <= hits.RowCount; i++)
                {
                    WAMContextHitListing.Row item = new WAMContextHitListing.Row(repository, i, hits);
                    bool isTextHit = (bool)item["IsTextHit"];
                    if (isTextHit)
                    {
                        WAMContextHitListing.Row.HitContents hitcon = (WAMContextHitListing.Row.HitContents)item["HitContents"];
                        int pnum = (int)hitcon["PageNum"];
                        if (pnum == pagenum)
                        {
                            int offs = (int)hitcon["OffsetOfOutputLineWithinPage"];
                            int len = (int)hitcon["FirstHighlightLength"];
                            offsetLenTbl.Add(offs, len);
                        }
                    }
                }

                List<int> offsets = new List<int>(offsetLenTbl.Keys);
                offsets.Sort();
                // The text is walked once with startPos. Each gap before a hit is encoded as is,
                // the hit of length len is encoded inside a span, and startPos moves past it; the
                // tail after the last hit is appended at the end. Each piece is encoded
                // separately, so offsets still refer to the raw text. For "hello world" with one
                // hit at 6 of length 5, the output is "hello " followed by a span around "world".
                // Hits must lie within the text and must not overlap, or Substring throws.
                int startPos = 0;
                StringBuilder resultBuilder = new StringBuilder();
                // extract searched location from the text data, & Highlight the matched text
                foreach (int offset in offsets)
                {
                    int len = offsetLenTbl[offset];
                    resultBuilder.Append(HttpUtility.HtmlEncode(retVal.Substring(startPos, offset - startPos)));
                    startPos = offset;
                    resultBuilder.Append("<span style=\"background-color:" + searchHitColor.ToLower() + "\">"
                        + HttpUtility.HtmlEncode(retVal.Substring(startPos, len)) + "</span>");
                    startPos = startPos + len;
                }
                resultBuilder.Append(HttpUtility.HtmlEncode(retVal.Substring(startPos)));
                retVal = resultBuilder.ToString();
            }
            else
            {
                retVal = HttpUtility.HtmlEncode(retVal);
            }
            // Newlines are replaced after encoding, so the inserted <br> tags are not escaped.
            retVal = retVal.Replace("\n", "<br>");

            return retVal;
        }

        /// <summary>
        /// Returns Name and size for the document or a version of it, or only size 0 when the entry
        /// is not a document. When export auditing is on, a "reasons" map is added as well. For a
        /// positive version the size comes from that version's ElecDocumentSize, otherwise from the
        /// current document.
        /// </summary>
        [WAMWebMethod()]
        public SerializableDictionary<string, object> GetEdocInfo(string repository, int entryId, int version = 0)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetEdocInfo");

            SerializableDictionary<string, object> retVal = new SerializableDictionary<string, object>();
            WAMRepository repo = GetRepositoryByName(repository);
            Action proceed = () =>
            {
                DocumentInfo doc = repo.OpenEntries.GetEntry(entryId, OpenOption.DiscardCached, ShortcutOption.ReturnShortcut) as DocumentInfo;
                if (doc != null)
                {
                    retVal["Name"] = doc.Name;
                    if (version > 0)
                    {
                        DocumentVersion vers = repo.VersionHistoryCache.GetVersion(doc, version);
                        retVal["size"] = vers.ElecDocumentSize;
                    }
                    else
                    {
                        retVal["size"] = doc.ElecDocumentSize;
                    }

                    try
                    {
                        // Export reasons are gathered only when the session's success audit mask
                        // includes ExportDocument. Each reason is refreshed, and each non-empty
                        // reason text maps to its id as a string. A repeated text makes Add throw,
                        // which the empty catch swallows, so "reasons" is left out of the result.
                        if (repo.Session.SuccessAuditMask.HasFlag(AuditClasses.ExportDocument))
                        {
                            Dictionary<string, string> reasons = new Dictionary<string, string>();
                            foreach (var reason in repo.Session.GetAuditReasons())
                            {
                                // Only get export reasons
                                if (reason.Item2 == AuditEventType.ExportDocument)
                                {
                                    AuditReason r = new AuditReason(reason.Item1, repo.Session);
                                    r.Refresh();
                                    // Only include non-empty reason text
                                    if (!String.IsNullOrEmpty(r.ReasonText))
                                    {
                                        reasons.Add(r.ReasonText, r.Id.ToString());
                                    }
                                }
                            }

                            retVal["reasons"] = reasons;
                        }
                    }
                    catch (Exception)
                    {
                        // Export reasons are optional, not throwing here
                    }
                }
                else
                {
                    retVal["size"] = 0;
                }
            };
            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, proceed);

            return retVal;
        }


        /// <summary>
        /// Turns the character range startPos to endPos on a page into highlight rectangles. The
        /// page's word locations are looked up, AnnotationUtil picks the rectangles covering the
        /// range, they are converted to display DPI, and JoinRects merges them with thresholds 31
        /// and 11, the page rotation, and growth in both directions. Errors are standardized
        /// through ErrorHandler.
        /// </summary>
        [WAMWebMethod()]
        public RectangleInfo[] GetCoveredWordsByStartEnd(string repository, int docID, int pagenum, int startPos, int endPos)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetCoveredWordsByStartEnd");
            RectangleInfo[] retVal = null;
            WAMRepository repo = GetRepositoryByName(repository);
            Action proceed = () =>
            {
                try
                {
                    DocumentPageCache pages = repo.PageCache.GetPages(repo, docID, OpenOption.UseCached);

                    PageInfo page = pages.GetPage(pagenum);

                    List<WordLocationInfo> words = repo.WordLocationCache.GetWordLocations(page);

                    List<LfRectangle> rectsToHighlights = AnnotationUtil.GetRectsFromStartEnd(words, startPos, endPos);
                    // convert to the display dpi

                    RectangleInfo[] retValPreJoin = rectsToHighlights.Select(rect => AnnotationUtil.ConvertDisplayDPI(page, rect)).ToArray();

                    retVal = JoinRects(retValPreJoin, 31, 11, (int)page.ImageRotation, true).ToArray();
                }
                catch (Exception ex)
                {
                    throw ErrorHandler.Standardize(ex);
                }
            };
            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, proceed);
            return retVal;
        }

        /// <summary>
        /// A rectangle drawn by the client on one page, given by its edges, in the same coordinates
        /// as the word rectangles it is compared with.
        /// </summary>
        public struct AnnotationRequest
        {
            public int docID;
            public int pagenum;
            public int top;
            public int left;
            public int bottom;
            public int right;
        }

        /// <summary>
        /// For each request, finds the words the rectangle selects and reports their character span
        /// and merged highlight rectangles. A request fails the edge checks when right does not
        /// exceed left, bottom is above top, or top or right is negative, and then adds no entry.
        /// The output can therefore be shorter than the input, with positions that do not line up
        /// with the requests.
        /// </summary>
        [WAMWebMethod()]
        public BlockAnnotationInfo[] GetStartEndPosList(string repository, AnnotationRequest[] annotationrequests)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetStartEndPosList");
            List<BlockAnnotationInfo> blockAnnInfo_list = new List<BlockAnnotationInfo>();
            WAMRepository repo = GetRepositoryByName(repository);
            Action proceed = () =>
            {
                try
                {
                    foreach (AnnotationRequest areq in annotationrequests)
                    {
                        BlockAnnotationInfo blockAnnInfo = new BlockAnnotationInfo();

                        DocumentPageCache pages = repo.PageCache.GetPages(repo, areq.docID, OpenOption.UseCached);

                        PageInfo page = pages.GetPage(areq.pagenum);

                        if (areq.right > areq.left
                            && areq.right >= 0
                            && areq.bottom >= areq.top
                            && areq.top >= 0)
                        {
                            // The page's width, height and rotation are read once per request.
                            // Width and height bound the converted word rectangles, and rotation
                            // steers JoinRects.
                            int pageHeight = page.ImageHeight;
                            int pageWidth = page.ImageWidth;
                            int pageRotation = (int)page.ImageRotation;
                            // The edges become a position and a size here: left 10 and right 60
                            // give a width of 50.
                            LfRectangle hightlightRect = new LfRectangle(areq.left, areq.top, areq.right - areq.left, areq.bottom - areq.top);

                            List<WordInfo> words = repo.WordLocationCache.GetWordInfos(repo, areq.docID, page.PageId);

                            List<RectangleInfo> rectsToHighlights = new List<RectangleInfo>();
                            IList<int> wordsIndex = new List<int>();

                            // i counts every word in the page's list, selected or not, so it
                            // matches the word index that GetCharPositionOfWordIndex expects.
                            int i = 0;
                            foreach (WordInfo wordInfo in words)
                            {
                                LfRectangle wordRect = wordInfo.rectangle;
                                if (SelectionIntersectsLocation(hightlightRect, wordRect))
                                {
                                    // A selected word's index is recorded even when its rectangle
                                    // falls outside the page, so it still widens the reported
                                    // character span.
                                    wordsIndex.Add(i);
                                    RectangleInfo convertedWordRect = AnnotationUtil.ConvertDisplayDPI(page, wordRect);
                                    if (convertedWordRect.Left >= 0 && convertedWordRect.Right <= pageWidth && convertedWordRect.Top >= 0 && convertedWordRect.Bottom <= pageHeight)
                                    {
                                        // Only highlight words whose location is inside the page
                                        rectsToHighlights.Add(convertedWordRect);
                                    }
                                }
                                i++;
                            }

                            // With no selected words, the block reports hasTextPos false, both
                            // positions −1 and no rectangles. Otherwise the span runs from the
                            // First position of the first selected word to the Second position of
                            // the last.
                            if (wordsIndex.Count == 0)
                            {
                                blockAnnInfo.hasTextPos = false;
                                blockAnnInfo.textStartPos = -1;
                                blockAnnInfo.textEndPos = -1;
                            }
                            else
                            {
                                blockAnnInfo.hasTextPos = true;
                                blockAnnInfo.Rectangles = JoinRects(rectsToHighlights.ToArray(), 31, 11, pageRotation, true).ToArray();

                                blockAnnInfo.textStartPos = AnnotationUtil.GetCharPositionOfWordIndex(page, wordsIndex[0]).First;
                                blockAnnInfo.textEndPos = AnnotationUtil.GetCharPositionOfWordIndex(page, wordsIndex[wordsIndex.Count - 1]).Second;
                            }

                            blockAnnInfo_list.Add(blockAnnInfo);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw ErrorHandler.Standardize(ex);
                }
            };
            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, proceed);
            return blockAnnInfo_list.ToArray();
        }

        /// <summary>
        /// Decides whether a selection picks up a word rectangle. A selection that does not
        /// intersect gives false. A word that contains the whole selection, or lies entirely inside
        /// it, gives true. Otherwise the overlap must be at least 2 units in both directions and
        /// must cover half the word's width and half its height, or half in one direction while the
        /// selection stays within the word's span in the other.
        /// </summary>
        private bool SelectionIntersectsLocation(Obnevio.RepositoryAccess.Common.LfRectangle selRect, Obnevio.RepositoryAccess.Common.LfRectangle locRect)
        {
            // settings for when to highlight the word
            // word is added if area of overlap is >= areaOverlapThresholdPercent of area of word
            const int areaOverlapThresholdPercent = 50;

            // if selRect is really small word would otherwise be equal mostly though, so check that
            const int minWidth = 2;

            if (!locRect.IntersectsWith(selRect))
            {
                return false;
            }
            if (locRect.Contains(selRect))
            {
                return true;
            }
            // overlap is the intersection box. If it equals the word rectangle, the word lies
            // wholly inside the selection.
            Obnevio.RepositoryAccess.Common.LfRectangle overlap = Obnevio.RepositoryAccess.Common.LfRectangle.FromLTRB(
                Math.Max(selRect.Left, locRect.Left), Math.Max(selRect.Top, locRect.Top),
                Math.Min(selRect.Right, locRect.Right), Math.Min(selRect.Bottom, locRect.Bottom));
            if (locRect.Equals(overlap))
            {
                return true;
            }
            int overlapWidth = overlap.Width;
            int overlapHeight = overlap.Height;
            // Percentages are truncated to int. A word 100 wide and 20 tall overlapped by 60 × 20
            // scores 60 and 100, both at least 50, so it is selected. An overlap 30 wide scores
            // 30, so it is selected only if the selection's left and right both lie within the
            // word.
            int areaOverlapPercent = (int)((float)overlapWidth * 100 / locRect.Width);
            int areaOverlapHeight = (int)((float)overlapHeight * 100 / locRect.Height);

            if (overlapWidth < minWidth || overlapHeight < minWidth)
            {
                return false;
            }

            bool areaInclude = areaOverlapPercent >= areaOverlapThresholdPercent;
            bool areaIncludeH = areaOverlapHeight >= areaOverlapThresholdPercent;

            if (areaInclude && areaIncludeH)
            {
                return true;
            }
            if (selRect.Top >= locRect.Top && selRect.Bottom <= locRect.Bottom && areaInclude)
            {
                return true;
            }
            if (selRect.Left >= locRect.Left && selRect.Right <= locRect.Right && areaIncludeH)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Merges consecutive rectangles of one text run into fewer boxes, comparing each input
        /// only with the box emitted most recently. Rectangles with zero height or zero width are
        /// skipped, and if every one is like that the result is empty. nXThresh is the gap allowed
        /// along the reading direction and nYThresh the misalignment allowed across it. When
        /// rotation % 180 is not 0, as for 90 or 270, horizontal and vertical edges swap roles.
        /// Exceptions are standardized through ErrorHandler.
        /// </summary>
        private IList<RectangleInfo> JoinRects(IList<RectangleInfo> rectinfo, long nXThresh,
            long nYThresh, int rotation, bool bGrowAdjacent)
        {
            try
            {
                List<RectangleInfo> rectsOut = new List<RectangleInfo>();

                int rectCount = rectinfo.Count;
                if (rectCount == 0)
                {
                    return rectsOut;
                }

                //we need to see if the x or y portion of the rect is a point and ignore it if it is.
                //find where the last point is since some of the list will have points.
                int k = 0;
                // k stops at the first rectangle with both a height and a width, and that
                // rectangle becomes the first box.
                while (rectinfo[k].Top - rectinfo[k].Bottom == 0 || rectinfo[k].Left - rectinfo[k].Right == 0)
                {
                    k++;

                    //if there are no more rects we need to return.
                    if (k == rectCount)
                    {
                        return rectsOut; //they were all points.
                    }
                }

                if (k < rectCount)
                {
                    //add the first rect in the list to the out list.
                    rectsOut.Add(rectinfo[k]);
                }

                // firstI always indexes the last box in rectsOut, because it grows by one exactly
                // when a box is appended.
                int firstI = 0;

                k++;

                //we start at the second rectangle.
                for (; k < rectCount; k++)
                {
                    RectangleInfo newRect = rectinfo[k];
                    //check for points before adding
                    if (newRect.Top - newRect.Bottom != 0 && newRect.Right - newRect.Left != 0)
                    {
                        RectangleInfo oldRect = rectsOut[firstI];

                        bool xOverlaps = false;
                        bool yOverlaps = false;

                        ////////  determine whether rectangle fits inside threshold - either top/bottom or left/right, depending on rotation
                        if (rotation % 180 == 0)
                        {
                            // Along the reading direction, the new rectangle counts as adjacent
                            // when either of its edges is within nXThresh of the facing edge of
                            // the current box.
                            if (Math.Abs(newRect.Left - oldRect.Right) <= nXThresh)
                            {
                                xOverlaps = true;
                            }
                            if (!xOverlaps && Math.Abs(newRect.Right - oldRect.Left) <= nXThresh)
                            {
                                xOverlaps = true;
                            }
                        }
                        else
                        {
                            if (Math.Abs(newRect.Top - oldRect.Bottom) <= nXThresh)
                            {
                                xOverlaps = true;
                            }
                            if (!xOverlaps && Math.Abs(newRect.Bottom - oldRect.Top) <= nXThresh)
                            {
                                xOverlaps = true;
                            }
                        }

                        ///////// or rectangle intersects other sides (fully within threshold)
                        if (rotation % 180 == 0)
                        {
                            // Failing adjacency, it still counts when its leading or trailing edge
                            // falls strictly inside the current box's span, with both ends shifted
                            // by nXThresh.
                            if (!xOverlaps && (
                                (newRect.Left > oldRect.Left + nXThresh && newRect.Left < oldRect.Right + nXThresh) ||
                                (newRect.Right < oldRect.Right + nXThresh && newRect.Right > oldRect.Left + nXThresh)))
                            {
                                xOverlaps = true;
                            }
                        }
                        else
                        {
                            if (!xOverlaps && (
                                (newRect.Top > oldRect.Top + nXThresh && newRect.Top < oldRect.Bottom + nXThresh) ||
                                (newRect.Bottom < oldRect.Bottom + nXThresh && newRect.Bottom > oldRect.Top + nXThresh)))
                            {
                                xOverlaps = true;
                            }
                        }

                        ////////  if rect is within y threshold (should be unless line break in middle of line)
                        if (xOverlaps)
                        {
                            if (rotation % 180 == 0)
                            {
                                // Across the reading direction, it is on the same line when its
                                // top or bottom, or its left or right when rotated, is within
                                // nYThresh of the box's. At rotation 0 with thresholds 31 and 11,
                                // a box from left 10 to right 50, top 100, bottom 120 and a new
                                // rectangle from left 70 to right 110, top 101, bottom 121 merge:
                                // the gap 70 − 50 = 20 is at most 31 and the tops differ by 1. The
                                // box then spans left 10 to right 110, top 100 to bottom 121.
                                yOverlaps = (Math.Abs(newRect.Top - oldRect.Top) <= nYThresh || Math.Abs(newRect.Bottom - oldRect.Bottom) <= nYThresh);
                            }
                            else
                            {
                                yOverlaps = (Math.Abs(newRect.Left - oldRect.Left) <= nYThresh || Math.Abs(newRect.Right - oldRect.Right) <= nYThresh);
                            }
                        }

                        ///// if it's close enough to the previous rect
                        if (xOverlaps && yOverlaps)
                        {
                            //Adjust current rect to include the new one, but only keep the grown direction.
                            //Only need to extend it if we're joining adjacent lines.
                            if (rotation % 180 == 0 || bGrowAdjacent)
                            {
                                // With bGrowAdjacent true, as both callers pass, the box grows in
                                // both directions. With it false, the box grows only along the
                                // reading direction for the given rotation.
                                if (oldRect.Left > newRect.Left)
                                {
                                    oldRect.Left = newRect.Left;
                                }
                                if (oldRect.Right < newRect.Right)
                                {
                                    oldRect.Right = newRect.Right;
                                }
                            }
                            if (rotation % 180 > 0 || bGrowAdjacent)
                            {
                                if (newRect.Top < oldRect.Top)
                                {
                                    oldRect.Top = newRect.Top;
                                }
                                if (newRect.Bottom > oldRect.Bottom)
                                {
                                    oldRect.Bottom = newRect.Bottom;
                                }
                            }
                        }
                        else
                        {
                            // A rectangle that is not close enough starts a new box, and later
                            // rectangles are compared with that box.
                            firstI++;
                            rectsOut.Add(rectinfo[k]);
                        }
                    }
                }
                return rectsOut;
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }
        }

        /// <summary>
        /// Sets and saves the comment on the document, then moves the listed pages to destPageNum
        /// in the same document. The destination is capped at PageCount + 1, so with 10 pages a
        /// destPageNum of 99 becomes 11. Any failure, including a non-document entry making the
        /// cast throw, is logged at informational level rather than thrown, and the result only
        /// reports Success true or false.
        /// </summary>
        [WAMWebMethod()]
        public SerializableDictionary<string, object> MovePagesWithinDocument(string repository, int docId, int[] pageNums, int destPageNum, string comment = "")
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "MovePagesWithinDocument");
            bool bRetVal = false;

            try
            {
                WAMRepository repo = GetRepositoryByName(repository);
                bool wasOpen = repo.OpenEntries.IsEntryOpen(docId);
                Action proceed = () =>
                {
                    DocumentInfo doc = (DocumentInfo)repo.OpenEntries.OpenEntry(docId, OpenOption.DiscardCached);
                    doc.Comment = comment ?? "";
                    doc.Save();

                    int destPgNumForLicensePurposes = doc.PageCount + 1;
                    int destPgNumToMoveTo = Math.Min(destPgNumForLicensePurposes, destPageNum);
                    doc.MovePagesTo(new PageSet(pageNums), doc, destPgNumToMoveTo);

                    //Flush the cache so that it will load the latest
                    repo.OpenEntries.Close(docId);
                    repo.PageCache.ClosePages(docId);

                    // wasOpen was captured before the lambda opened the document. A document that
                    // was already open is refreshed; one opened only for this move is closed and
                    // disposed.
                    if (wasOpen)
                    {
                        // Refresh state
                        repo.OpenEntries.Refresh(docId);
                    }
                    else
                    {
                        // Close cached object because it may be checked out
                        repo.OpenEntries.Close(docId);
                        doc.Dispose();
                    }
                };
                WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, proceed);

                AppServerLogger.TraceMessage("MovePagesWithinDocument: Moved Pages");
                bRetVal = true;
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex, LogLevel.Informational, AppServerLogger.ErrorType.Generic);

            }

            return new SerializableDictionary<string, object>
                {
                    {"Success", bRetVal}
                };
        }


        /// <summary>
        /// Works in two rounds. With auditReasonID 0, it first collects the non-empty delete-pages
        /// audit reasons; if there are any, it returns them with Success false and changes nothing,
        /// so the caller can pick one and call again with its id. With no reasons or a positive id,
        /// it locks the document, reports the audit event when the id is positive, sets the
        /// comment, deletes the pages, saves and flushes the page cache. Errors are standardized
        /// and thrown; a completed deletion returns Success true.
        /// </summary>
        [WAMWebMethod()]
        public SerializableDictionary<string, object> DeletePages(string repository, int docId, int[] pageNums, int auditReasonID, string auditComment, string comment = "")
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "DeletePages");

            WAMRepository repo = GetRepositoryByName(repository);

            if (auditReasonID == 0)
            {
                List<Dictionary<string, object>> reasons = new List<Dictionary<string, object>>();

                Action proceed = () =>
                {
                    foreach (var reason in repo.Session.GetAuditReasons())
                    {
                        if (reason.Item2 == AuditEventType.DeleteDocumentPages)
                        {
                            AuditReason r = new AuditReason(reason.Item1, repo.Session);
                            r.Refresh();
                            if (!String.IsNullOrEmpty(r.ReasonText))
                            {
                                reasons.Add(new Dictionary<string, object>() { { "ReasonID", r.Id }, { "ReasonText", r.ReasonText } });
                            }
                        }
                    }
                };

                WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, proceed);

                // An empty reason list falls through to the deletion with no audit event.
                if (reasons != null && reasons.Any())
                {
                    return new SerializableDictionary<string, object>
                    {
                        { "Reasons", reasons },
                        { "Success", false }
                    };
                }
            }

            DocumentInfo doc = null;
            bool bRetVal = false;
            bool startedLocked = false;

            try
            {
                Action proceed = () =>
                {
                    doc = repo.OpenEntries.OpenEntry(docId, OpenOption.UseCached) as DocumentInfo;
                    if (doc != null)
                    {
                        startedLocked = doc.IsLocked;
                    }
                };

                WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, proceed);

                // bRetVal records whether the existing lock was a read lock; the finally block
                // uses it to restore that lock.
                if (startedLocked)
                {
                    bRetVal = doc.EntryLock.Type == LockType.Read;
                }

                // A write lock is taken when the document is unlocked or only read-locked, and not
                // persistently locked; an existing write lock is used as it is. Servers that
                // RAHelper.GetVersion reports as 10.4 or later get a lock covering the Document
                // and Text extents. Older servers, or an unknown version, get a plain write lock.
                if ((!startedLocked || bRetVal) && !doc.IsPersistentlyLocked)
                {
                    Version serverVersion = RAHelper.GetVersion(repo.Server);

                    if (serverVersion == null || serverVersion < new Version(10, 4))
                    {
                        doc.LockWithCheck(LockType.Write);
                    }
                    else
                    {
                        doc.LockWithCheck(LockType.Write, null, null, LockExtent.Document | LockExtent.Text);
                    }
                }

                // The audit event is reported before the pages are deleted. The page numbers are
                // first turned into a range string by RangeTokenizer.
                if (auditReasonID > 0)
                {
                    string pageRange = RangeTokenizer.ConvertListToRange(new List<int>(pageNums));
                    ReportAuditDeletePageRangeEvent(repo, doc, auditReasonID, auditComment, pageRange);
                }

                doc.Comment = comment ?? "";
                doc.DeletePages(new PageSet(pageNums));
                doc.Save();

                //Flush the cache so that it will load the latest
                repo.PageCache.ClosePages(docId);
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }
            finally
            {
                // The finally block restores the lock state whether or not the deletion succeeded.
                // A read lock upgraded here is released and taken again as a read lock, a lock
                // taken on an unlocked document is released, and an existing write lock is left
                // alone.
                if (doc != null && doc.IsLocked)
                {
                    // Doc was already locked, so restore settings
                    if (startedLocked)
                    {
                        // doc was read locked to begin with so restore read lock if upgraded
                        if (bRetVal)
                        {
                            doc.Unlock();
                            doc.Lock(LockType.Read);
                        }
                    }
                    else
                    {
                        // Release the write lock that we made
                        doc.Unlock();
                    }
                }
            }
            return new SerializableDictionary<string, object>
                {
                    {"Success", true}
                };
        }

        /// <summary>
        /// Adds amount degrees to the page's current rotation, saves it with the comment, and
        /// returns the new rotation together with the page's displayed Height and Width. Lock
        /// handling follows DeletePages. The page cache is flushed after the lock is restored, so
        /// the next read sees the new angle.
        /// </summary>
        [WAMWebMethod()]
        public SerializableDictionary<string, object> RotatePage(string repository, int docId, int pageNum, int amount, string comment = "")
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "RotatePage");

            WAMRepository repo = GetRepositoryByName(repository);
            DocumentInfo doc = null;
            bool startedLocked = false;
            bool hadReadLock = false;
            PageInfo page = null;
            int rotation = 0;

            int newRotationAmount = 0;

            try
            {
                Action proceed = () =>
                {
                    doc = repo.OpenEntries.OpenEntry(docId, OpenOption.UseCached) as DocumentInfo;

                    if (doc != null)
                    {
                        // First, retrieve rotation amount + coordinates of image in viewer
                        rotation = repo.PageCache
                        .GetPages(repo, doc.Id, OpenOption.UseCached)
                        .GetPage(pageNum).ImageRotationAngle;

                        // The sum is brought into 0 to 359. C# % keeps the sign of the left
                        // operand, so a current angle of 90 with amount −180 gives −90, which
                        // becomes 270 after 360 is added.
                        rotation = (rotation + amount) % 360;

                        while (rotation < 0)
                        {
                            rotation = rotation + 360;
                        }

                        newRotationAmount = rotation;

                        // hadReadLock plays the part that bRetVal plays in DeletePages.
                        startedLocked = doc.IsLocked;

                        if (startedLocked)
                        {
                            hadReadLock = doc.EntryLock.Type == LockType.Read;
                        }

                        if ((!startedLocked || hadReadLock) && !doc.IsPersistentlyLocked)
                        {
                            Version serverVersion = RAHelper.GetVersion(repo.Server);

                            if (serverVersion == null || serverVersion < new Version(10, 4))
                            {
                                doc.LockWithCheck(LockType.Write);
                            }
                            else
                            {
                                doc.LockWithCheck(LockType.Write, null, null, LockExtent.Document | LockExtent.Text);
                            }
                        }

                        // Second, the rotation of a page can be changed since the coordinates of
                        // highlights is in terms of the image coordinate system of the highlights
                        page = doc.GetPageInfo(pageNum);
                        // The new angle is set on the page obtained from the document, and the
                        // page is saved before the document.
                        page.ImageRotationAngle = newRotationAmount;
                        doc.Comment = comment ?? "";
                        page.Save();
                        doc.Save();
                    }
                };
                WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, proceed);
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }
            finally
            {
                // Restores the lock state as DeletePages does. When the lock was taken here, the
                // cached entry is closed as well.
                if (doc != null && doc.IsLocked)
                {
                    // Doc was already locked, so restore settings
                    if (startedLocked)
                    {
                        // doc was read locked to begin with so restore read lock if upgraded
                        if (hadReadLock)
                        {
                            doc.Unlock();
                            doc.Lock(LockType.Read);
                        }
                    }
                    else
                    {
                        // Release the write lock that we made
                        doc.Unlock();
                        //We opened this earlier too...
                        repo.OpenEntries.Close(docId);
                    }
                }
            }

            // Flush the cache so that it will load the latest
            repo.PageCache.ClosePages(docId);

            SerializableDictionary<string, object> serDict = new SerializableDictionary<string, object>
            {
                { "Rotation", newRotationAmount }
            };

            // page is null when the document could not be opened, and then only Rotation is in the
            // result.
            if (page != null)
            {
                int w = page.ImageWidth;
                int h = page.ImageHeight;

                // Adjust when xres and yres are not the same
                // e.g., 200 x 100 dpi
                int xres = page.ImageXResolution;
                int yres = page.ImageYResolution;

                // Unequal resolutions stretch the lower-resolution axis by the ratio. 200 × 100
                // dpi gives factor 2, so the height doubles; 100 × 200 dpi doubles the width. A
                // zero yres skips the correction.
                if ((xres != yres) && (yres != 0))
                {
                    float resRatio = (float)xres / (float)yres;
                    float resFactor = ((resRatio < 1) ? 1.0f / resRatio : resRatio);

                    if (xres > yres)
                    {
                        h = (int)(h * resFactor);
                    }
                    else
                    {
                        w = (int)(w * resFactor);
                    }
                }
                // For 90 and 270 degrees, width and height are swapped so they describe the
                // rotated view.
                if (rotation % 180 == 0)
                {
                    serDict["Height"] = h;
                    serDict["Width"] = w;
                }
                else
                {
                    serDict["Height"] = w;
                    serDict["Width"] = h;
                }
            }

            return serDict;
        }

        /// <summary>
        /// Computes the displayed size of one page: the resolution correction as in RotatePage,
        /// then a swap for 90 or 270 degrees. The thumbnail is read to learn the size only when
        /// both resolutions are equal or yres is 0, the width is 0, and image data exists.
        /// </summary>
        private static SizeF _getPageDim(ref DocumentPageCache pages, int i, ref Obnevio.RepositoryAccess.PageInfo page)
        {
            int actualWidth = page.ImageWidth;
            int actualHeight = page.ImageHeight;

            // Adjust when xres and yres are not the same
            // e.g., 200 x 100 dpi
            int xres = page.ImageXResolution;
            int yres = page.ImageYResolution;

            if ((xres != yres) && (yres != 0))
            {
                float resRatio = (float)xres / (float)yres;
                float resFactor = ((resRatio < 1) ? 1.0f / resRatio : resRatio);

                if (xres > yres)
                {
                    actualHeight = (int)(actualHeight * resFactor);
                }
                else
                {
                    actualWidth = (int)(actualWidth * resFactor);
                }
            }
            else if (actualWidth == 0 && page.ImageDataSize > 0)
            {
                // Don't know the width, load it
                page.ReadThumbnailPagePart();
                actualWidth = page.ImageWidth;
                actualHeight = page.ImageHeight;
            }

            // 90-degree rotation swaps width x height...
            int rotation = page.ImageRotationAngle;
            if ((rotation % 180) != 0)
            {
                int tmp = actualWidth;
                actualWidth = actualHeight;
                actualHeight = tmp;
            }

            SizeF result = new SizeF(actualWidth, actualHeight);

            return result;
        }

        /// <summary>
        /// Opens the import flow by creating a CreateDocumentOperation and returning its status.
        /// The calls that follow look the operation up by token, change it and store it back with
        /// InsertOperation. SaveDocument then runs it, or DestroyImportContext cancels it.
        /// </summary>
        [WAMWebMethod()]
        public CreateDocumentStatus CreateImportContext(string repository)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "CreateImportContext");

            CreateDocumentOperation op = new CreateDocumentOperation(true);

            return op.Status;
        }

        /// <summary>
        /// Cancels the import operation for token. If session state is not InProc and the operation
        /// is not running in this process, the token is instead recorded in the session's
        /// "CanceledTasks" web storage with a UTC time one day ahead, unless it is already there,
        /// and null is returned; storage failures are swallowed. Otherwise a found operation is
        /// cancelled and its status returned, or null comes back when none is found.
        /// </summary>
        [WAMWebMethod()]
        public CreateDocumentStatus DestroyImportContext(string repository, string token)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "DestroyImportContext");

            WAMAsynchronousOperation op = null;
            WAMAsynchronousOperation.GetInprocStartedOperation(token, out op);

            // If operation is not in same process.. enqueue for the cancel
            System.Web.Configuration.SessionStateSection Config = (System.Web.Configuration.SessionStateSection)System.Web.Configuration.WebConfigurationManager.GetSection("system.web/sessionState");
            if (Config.Mode != System.Web.SessionState.SessionStateMode.InProc && op == null)
            {
                IDictionary<string, DateTime> cancelMarks = Obnevio.WebAccess.WebStorage.WebStorageUtil.GetWebStorage(HttpContext.Current.Session.SessionID).GetDictionary<DateTime>("CanceledTasks", true);

                try
                {
                    if (!cancelMarks.ContainsKey(token))
                    {
                        try
                        {
                            cancelMarks[token] = DateTime.UtcNow.AddDays(1);
                        }
                        catch
                        {
                            //Do nothing if web storage life time was expired or not existed or failed.
                            // we should fail silenntly in this case
                            // when web storage was expired, the current operation is not in use.
                        }
                    }

                    return null;
                }
                catch
                {
                    // Do Nothing for web storage, return null as result.
                    return null;
                }
            }

            if (op != null)
            {
                CreateDocumentOperation downcastOp = (CreateDocumentOperation)op;
                downcastOp.Cancel();
                return downcastOp.Status;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Before the operation is looked up, the parent entry is read and its volume name is
        /// written into props.Volume, replacing any value the client sent. A null result means the
        /// token matches no CreateDocumentOperation. The changed operation is stored back with
        /// InsertOperation.
        /// </summary>
        [WAMWebMethod()]
        public CreateDocumentStatus SetDocumentProperties(string repository, string token, CreateDocumentParameters props)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "SetDocumentProperties");

            WAMRepository repo = GetRepositoryByName(repository);
            Session ses = repo.Session;

            EntryInfo entry = Entry.GetEntryInfo(props.ParentId, ses);
            props.Volume = entry.VolumeName;

            CreateDocumentOperation op = WAMAsynchronousOperation.GetOperation(token) as CreateDocumentOperation;
            if (op == null)
            {
                return null;
            }

            op.SetProperties(props);

            WAMAsynchronousOperation.InsertOperation(op);

            return op.Status;
        }

        /// <summary>
        /// Same lookup, change and store-back steps as SetDocumentProperties, applied to the
        /// electronic-file properties.
        /// </summary>
        [WAMWebMethod()]
        public CreateDocumentStatus SetEdocProperties(string repository, string token, CreateEdocParameters props)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "SetEdocProperties");

            CreateDocumentOperation op = WAMAsynchronousOperation.GetOperation(token) as CreateDocumentOperation;
            if (op == null)
            {
                return null;
            }

            op.SetEdocProperties(props);

            WAMAsynchronousOperation.InsertOperation(op);

            return op.Status;
        }

        /// <summary>
        /// Finds the operation from the request context instead of a token argument and adds the
        /// raw request body as the electronic file, passing the request value "e" with it. The
        /// operation is then stored back.
        /// </summary>
        [BaseWAIHttpHandler.DataTypeRequestParam()]
        [WAMWebMethod()]
        public CreateDocumentStatus AttachElectronicFile(string repository)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "AttachElectronicFile");

            CreateDocumentOperation op = WAMAsynchronousOperation.GetOperation(Context) as CreateDocumentOperation;
            if (op == null)
            {
                return null;
            }

            op.AddEdoc(this.RequestBytes, Context.Request["e"]);

            WAMAsynchronousOperation.InsertOperation(op);

            return op.Status;
        }

        /// <summary>
        /// Creates a briefcase import operation holding the uploaded request bytes and returns its
        /// token. StartAsync is called only by SetBriefCaseProperty and SetMetadataProperty.
        /// </summary>
        [BaseWAIHttpHandler.DataTypeRequestParam()]
        [WAMWebMethod()]
        public string ImportBriefCase(string repository)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "ImportBriefCase");

            ImportBriefCaseOperation op = new ImportBriefCaseOperation();

            op.AddBriefCase(this.RequestBytes);

            return op.Token;
        }

        /// <summary>
        /// Uses the operation running in this process for the token, or builds one from the token
        /// when none is found. It then applies the properties, starts the operation asynchronously
        /// and returns the token.
        /// </summary>
        [WAMWebMethod()]
        public string SetBriefCaseProperty(string repository, string token, CreateBriefCaseParameters props)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "SetBriefCaseProperty");

            WAMAsynchronousOperation op = null;
            WAMAsynchronousOperation.GetInprocStartedOperation(token, out op);
            ImportBriefCaseOperation briefcaseOp = (ImportBriefCaseOperation)op;

            if (briefcaseOp == null)
            {
                briefcaseOp = new ImportBriefCaseOperation(token);
            }

            briefcaseOp.SetBriefCaseProperty(props);

            briefcaseOp.StartAsync(repository);

            return briefcaseOp.Token;
        }

        /// <summary>
        /// Same steps as SetBriefCaseProperty, but it applies the template metadata configuration.
        /// </summary>
        [WAMWebMethod()]
        public string SetMetadataProperty(string repository, string token, BriefcaseTemplateConfigureInfoList props)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "SetMetadataProperty");

            WAMAsynchronousOperation op = null;
            WAMAsynchronousOperation.GetInprocStartedOperation(token, out op);
            ImportBriefCaseOperation briefcaseOp = (ImportBriefCaseOperation)op;

            if (briefcaseOp == null)
            {
                briefcaseOp = new ImportBriefCaseOperation(token);
            }

            briefcaseOp.SetMetaDataProperty(props);
            briefcaseOp.StartAsync(repository);

            return briefcaseOp.Token;
        }

        /// <summary>
        /// When listing page numbers are given, they are turned into entry ids using the listing
        /// and its sort order, and those ids are appended to args.Ids. The export then starts
        /// asynchronously, and the returned token identifies it.
        /// </summary>
        [WAMWebMethod()]
        public string ExportBriefCase(string repository, ExportBriefCaseParameters args)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "ExportBriefCase");

            if (args.Pages != null && args.Pages.Count != 0)
            {
                int[] entryID = GetEntryIDFromPages(repository, args.Pages.ToArray(), args.isFolder, args.listingID, args.Lsort);
                args.Ids.AddRange(entryID);
            }

            ExportBriefCaseOperation op = new ExportBriefCaseOperation();

            op.SetExportParameter(args);
            op.StartAsync(repository);

            return op.Token;
        }

        /// <summary>
        /// Starts the prepared operation and blocks this request until it finishes, then returns
        /// the final status. Null means the token matches no operation.
        /// </summary>
        [WAMWebMethod()]
        public CreateDocumentStatus SaveDocument(string repository, string token)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "SaveDocument");

            CreateDocumentOperation op = WAMAsynchronousOperation.GetOperation(token) as CreateDocumentOperation;
            if (op == null)
            {
                return null;
            }

            op.Start(repository);
            op.WaitUntilFinished();

            return op.Status;
        }

        /// <summary>
        /// With a token, the operation is built for this session from that token; without one, a
        /// new operation is created. Either way the properties are applied, the operation starts
        /// asynchronously and its token is returned.
        /// </summary>
        [WAMWebMethod()]
        public string SaveDocumentAsync(string repository, ImportEdocParameters args)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "SaveDocumentAsync");

            ImportEDocOperation op;

            if (!string.IsNullOrEmpty(args.Token))
            {
                op = new ImportEDocOperation(HttpContext.Current.Session.SessionID, args.Token);
                if (op == null)
                {
                    return null;
                }

                op.SetProperties(repository, args);
                op.StartAsync(repository);

                return op.Token;
            }
            else
            {
                op = new ImportEDocOperation(HttpContext.Current.Session.SessionID);
                if (op == null)
                {
                    return null;
                }

                op.SetProperties(repository, args);
                op.StartAsync(repository);

                return op.Token;
            }
        }

        /// <summary>
        /// Everything runs under reconnect. The lambda opens the target document args.DocumentId,
        /// then builds an image import operation from args.Token when one is given, or a new one
        /// for this session otherwise. It applies the properties and starts the operation
        /// asynchronously. The token is read from ret after the reconnect call returns.
        /// </summary>
        [WAMWebMethod()]
        public string SaveImageAsync(string repository, ImportImageParameters args)
        {
            string ret = "";
            
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "SaveImageAsync");

            Action proceed = () =>
            {
                WAMRepository repo = GetRepositoryByName(repository);
                DocumentInfo doc = repo.OpenEntries.OpenEntry(args.DocumentId) as DocumentInfo;

                ImportImageOperation op;

                if (!string.IsNullOrEmpty(args.Token))
                {
                    op = new ImportImageOperation(HttpContext.Current.Session.SessionID, args.Token, repository, false);
                    if (op == null)
                    {
                        ret = null;
                    }

                    op.SetProperties(repository, args);
                    op.StartAsync(repository);

                    ret = op.Token;
                }
                else
                {
                    op = new ImportImageOperation(HttpContext.Current.Session.SessionID);
                    if (op == null)
                    {
                        ret = null;
                    }

                    op.SetProperties(repository, args);
                    op.StartAsync(repository);

                    ret = op.Token;
                }
            };
            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, proceed);
            return ret;
        }

        /// <summary>
        /// Builds the operation from the token with true as the last constructor argument, where
        /// SaveImageAsync passes false, then starts it asynchronously and returns its token.
        /// </summary>
        [WAMWebMethod()]
        public string ResumeSaveImageAsync(string repository, string token)
        {
            string ret = "";
            
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "ResumeSaveImageAsync");

            Action proceed = () =>
            {
                ImportImageOperation op = new ImportImageOperation(HttpContext.Current.Session.SessionID, token, repository, true);
                if (op == null || op.Token == null)
                {
                    ret = null;
                }
                op.StartAsync(repository);

                ret = op.Token;
            };
            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, proceed);
            return ret;
        }

        /// <summary>
        /// Reports an ExportDocument audit event, with the file extension as its format, only for
        /// an electronic document and only when the session's success audit mask includes
        /// ExportDocument. It returns true only when the event was reported. The reason id is set
        /// only when reasonId matches one of the session's export reasons; otherwise the event goes
        /// out without one. A null comment leaves the event's comment unset.
        /// </summary>
        [WAMWebMethod()]
        public bool ReportExportReason(string repository, int docId, int reasonId, string comment)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "ReportExportReason");

            WAMRepository repo = GetRepositoryByName(repository);
            DocumentInfo doc = null;
            bool ret = false;
            Action proceed = () =>
            {
                doc = repo.OpenEntries.GetEntry(docId, OpenOption.DiscardCached, ShortcutOption.ReturnShortcut) as DocumentInfo;
                if (doc != null && doc.IsElectronicDocument && repo.Session.SuccessAuditMask.HasFlag(AuditClasses.ExportDocument))
                {
                    AuditEvent ev = new AuditEvent(AuditEventType.ExportDocument, repo.Session);
                    ev.Format = doc.Extension;

                    // these are the reasons available through the session
                    foreach (var auditReason in repo.Session.GetAuditReasons())
                    {
                        // Filter out the ones for Export Document
                        if (auditReason.Item2 == AuditEventType.ExportDocument)
                        {
                            AuditReason available = new AuditReason(auditReason.Item1, repo.Session);
                            available.Refresh();

                            // match the reason given, set the reason
                            if (available.Id == reasonId)
                            {
                                ev.AuditReasonId = available.Id;
                                break;
                            }
                        }
                    }
                    ev.EntryId = doc.Id;
                    if (comment != null)
                    {
                        ev.Comment = comment;
                    }
                    ev.ReportAuditEvent();
                    ret = true;
                }
            };
            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, proceed);
            return ret;
        }

        /// <summary>
        /// Wraps the token from BeginExternalImport so it is returned as an object.
        /// </summary>
        [System.Serializable]
        public class ExternalImportInitInfo
        {
            public string ImportToken;
        }

        /// <summary>
        /// Create a unqiue token upon a xhr native request
        /// 1. If loading is not completed, the xhr native request may be blocked.
        /// 2. The windows location of the navigation (unload) is chagned
        /// 3. The call back has not yet retrived.
        /// the result, response message is empty due to the abort of request.
        /// Reordering the requst may not be profitable.
        /// </summary>
        /// <param name="repository"></param>
        /// <param name="folderId"></param>
        /// <returns></returns>
        [WAMWebMethod]
        public ExternalImportInitInfo BeginExternalImport(string repository, int folderId)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "BeginExternalImport");
            try
            {
                // The import is registered under this session's id, the repository and the folder.
                // The returned token identifies it for the progress, file-retrieval, cancel and
                // finish calls.
                ExternalImportInitInfo ret = new ExternalImportInitInfo();
                ret.ImportToken = WAMUploadManager.RegisterExternalImport(Context.Session.SessionID, repository, folderId);
                return ret;
            }
            catch (Exception e)
            {
                throw ErrorHandler.Standardize(e);
            }
        }


        [WAMWebMethod]
        public UploadFileProgressData GetExternalImportProgress(string repository, string importToken)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetExternalImportProgress");
            try
            {
                // Each external-import call parses its string token with Token.Parse. Any
                // exception, parsing included, is standardized through ErrorHandler.
                return WAMUploadManager.GetExternalImportProgress(Token.Parse(importToken));
            }
            catch (Exception e)
            {
                throw ErrorHandler.Standardize(e);
            }
        }

        [WAMWebMethod]
        public PublicFileInfo[] RetriveExternalImportedFiles(string repository, string importToken)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "RetriveExternalImportedFiles");
            try
            {
                // The import's file tokens are resolved into public file descriptions.
                Token[] filetokens = WAMUploadManager.GetExternalImportFileTokens(Token.Parse(importToken));
                return WAMUploadManager.RetrievePublicFileInfos(filetokens).ToArray();
            }
            catch (Exception e)
            {
                throw ErrorHandler.Standardize(e);
            }
        }

        [WAMWebMethod]
        public bool CancelExternalImport(string repository, string importToken)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "CancelExternalImport");
            try
            {
                // Returns true whenever the cancel call throws nothing.
                WAMUploadManager.CancelExternalImport(Token.Parse(importToken));
                return true;
            }
            catch (Exception e)
            {
                throw ErrorHandler.Standardize(e);
            }
        }

        [WAMWebMethod]
        public bool FinishExternalImport(string repository, string importToken)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "FinishExternalImport");
            try
            {
                // Returns true whenever the finish call throws nothing.
                WAMUploadManager.FinishExternalImport(Token.Parse(importToken));
                return true;
            }
            catch (Exception e)
            {
                throw ErrorHandler.Standardize(e);
            }
        }

        #region private methods
        /// <summary>
        /// Builds a DeleteDocumentPages audit event for the document with the given page range.
        /// Session reasons are refreshed one at a time until one matches auditReasonID, and only a
        /// match sets the reason id. A null comment leaves the event's comment unset.
        /// </summary>
        private static void ReportAuditDeletePageRangeEvent(WAMRepository repo, DocumentInfo doc, int auditReasonID, string auditComment, string pageRange)
        {
            AuditEvent ev = new AuditEvent(AuditEventType.DeleteDocumentPages, repo.Session);

            foreach (var auditReason in repo.Session.GetAuditReasons())
            {
                //Filter out the ones for Delete Pages
                if (auditReason.Item2 == AuditEventType.DeleteDocumentPages)
                {
                    AuditReason available = new AuditReason(auditReason.Item1, repo.Session);
                    available.Refresh();

                    //match the reason given, set the reason
                    if (available.Id == auditReasonID)
                    {
                        ev.AuditReasonId = available.Id;
                        break;
                    }
                }
            }
            ev.EntryId = doc.Id;
            if (auditComment != null)
            {
                ev.Comment = auditComment;
            }
            ev.PageRange = new PageRange(pageRange);

            ev.ReportAuditEvent();
        }

        /// <summary>
        /// Delegates to WAMEntryListing with this handler's session, so the listing is looked up
        /// among that session's listings.
        /// </summary>
        private int[] GetEntryIDFromPages(string repository, int[] entryPages, int isFolder, string listingID, ListSortingType lsort)
        {
            return WAMEntryListing.GetEntryIDFromPages(repository, entryPages, isFolder, listingID, Session, lsort);
        }
        #endregion
    }
}
