/*
 * Serves the mobile client's listing requests as web methods on an HTTP handler. It covers folder
 * contents (whole or paged), recycle bin pages, search result pages with optional HTML hit
 * summaries, and library, starred and recent areas. It also returns entry summaries, sticky-note
 * history and the row position of a named entry. Many methods resolve the repository from the
 * session, run repository calls through WAMConnectionManager.RunActionWithReconnect, and return a
 * SerializableDictionary keyed by the constants below. Folder requests register the folder in a
 * per-session web-storage dictionary and then build the response under lock (Session), adding
 * ancestors, name suggestions, a permission string and the default volume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using Obnevio.WebAccessMobile.Base;
using System.IO;
using Obnevio.WebAccessMobile.Helper;
using Obnevio.WebAccessMobile.Listings;
using Obnevio.WebAccessMobile.Connection;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Util;
using System.Text;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileResources;
using Obnevio.WebAccessMobileConfig.Util;
using System.Runtime.InteropServices;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobileCommon.UserSettings;
using Obnevio.WebAccess.WebStorage;
using EnumHelper = WebAccessMobileCommon.Util.EnumHelper;

namespace Obnevio.WebAccessMobile.HttpHandlers
{
    /// <summary>
    /// Implements both ASP.NET session marker interfaces, so handler code can read the session. The
    /// listing steps below also take lock (Session), so threads holding the same session object run
    /// those steps one at a time.
    /// </summary>
    public class ListingHandler : BaseWAIHttpHandler, IReadOnlySessionState, IRequiresSessionState
    {
        /// <summary>
        /// Web-storage key under which each session keeps a Dictionary from folder ID to a marker
        /// string. GetFolderListing and GetFolderListingPage create this dictionary on first use
        /// and add each requested folder ID once.
        /// </summary>
        private const string keyFolderListingLock = "mobileFolderListingLock";
        #region Constants

        /// <summary>
        /// Keys of the returned dictionaries. The client reads results by these string values, so
        /// changing a value changes the response format even if the constant name stays the same.
        /// </summary>
        private const string keyID = "ID";
        private const string keyName = "Name";
        private const string keyExtension = "Extension";
        private const string keyLocked = "Locked";
        private const string keyTemplateID = "TemplateID";
        private const string keyCheckedOut = "CheckedOut";
        private const string keyIsShortcut = "IsShortcut";
        private const string keyIsDocument = "IsDocument";
        private const string keyIsFolder = "IsFolder";
        private const string keyIsRecordFolder = "IsRecordFolder";
        private const string keyIsRecordSeries = "IsRecordSeries";
        private const string keyShortcutTgtID = "ShortcutTgtID";
        private const string keyHasImage = "HasImage";
        private const string keyHasText = "HasText";
        private const string keyRowCount = "RowCount";
        private const string keyRows = "Rows";

        private const string keyFolderName = "FolderName";
        private const string keyPermissionString = "PermissionsString";

        private const string keyAncestors = "Ancestors";

        private const string keyNewFolderNameSuggestion = "NewFolderNameSuggestion";
        private const string keyNewDocumentSuggestion = "NewDocumentNameSuggestion";

        private const string keyTemplateColor = "TemplateColor";

        private const string keyIsVersioned = "IsVersioned";
        /// <summary>
        /// The response key is the string "IsOwner"; clients only ever see this value, not the
        /// constant's name.
        /// </summary>
        private const string keyIsCheckedOutByCurrentUser = "IsOwner";
        private const string keyFolderIsVersioned = "FolderIsVersioned";
        /// <summary>
        /// Serves two roles below. It is the fallback cap on recent entries when the user setting
        /// does not parse as an integer, and it is the major number of the lowest server version
        /// (10.0) that the starred and recent methods accept.
        /// </summary>
        public const int DEFLAUT_MAX_RECENT_ENTRIES = 10;

        #endregion Constants

        #region Web Methods

        /// <summary>
        /// Gets all folder listing.
        /// </summary>
        /// <param name="repository">The repository.</param>
        /// <param name="folderID">The folder ID.</param>
        /// <returns></returns>
        [WAMWebMethod]
        public SerializableDictionary<string, object> GetFolderListing(string repository, int folderID, bool recursive, ListSortingType lsort = ListSortingType.Name_Asc)
        {
            AppServerLogger.TraceMethod();

            // The refresh runs first, outside both the session lock and the reconnect wrapper, so
            // any failure here propagates straight to the caller before the folder is fetched.
            WAMFolderListing.RefreshFolderListing(repository, folderID, Session, lsort);
            WAMRepository repo = GetRepositoryByName(repository);
            FolderInfo folder = null;

            Action toDo = delegate ()
            {
                // The cast yields a FolderInfo only for a folder entry. The response steps below
                // read Id, Name, effective rights and volume from it.
                folder = repo.OpenEntries.GetEntry(folderID, OpenOption.UseCached, ShortcutOption.ReturnShortcut) as FolderInfo;
            };

            // RunActionWithReconnect reports its outcome as a bool. Only when it returns true are
            // all folder listings in the session removed.
            bool success = WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, toDo);

            if (success)
            {
                WAMFolderListing.RemoveAllFolderlisting(HttpContext.Current.Session);
            }


            WebAccessMobileSession sessionObj = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
            var settings = sessionObj.ConnectionManager.GetLoggedInUserSettings(sessionObj);

            // First locked section. It reads the session's folder dictionary from web storage by
            // session ID and persists a new empty one when none exists. It then records this
            // folder ID with the marker "lock" if absent; an existing entry is left as it is.
            lock (Session)
            {
                Dictionary<int, string> folderLocks = WebStorageUtil.GetWebStorage(Session.SessionID).GetPersistedObject<Dictionary<int, string>>(keyFolderListingLock).Value;
                if (folderLocks == null)
                {
                    folderLocks = new Dictionary<int, string>();
                    WebStorageUtil.GetWebStorage(Session.SessionID).AddPersistedObject(keyFolderListingLock, folderLocks);
                }

                if (!folderLocks.ContainsKey(folderID))
                {
                    folderLocks[folderID] = "lock";
                }
            }

            // Second locked section builds the response in order: rows, row count, display name,
            // ancestor summaries, name suggestions, permission string and default volume.
            lock (Session)
            {
                var rows = this.GetAllRows(repository, folderID, recursive, lsort);

                var retVal = new SerializableDictionary<string, object>();
                retVal[keyRows] = rows;
                // RowCount is the length of the flattened list, so with recursive set it counts
                // rows at every depth, not just direct children.
                retVal[keyRowCount] = rows.Count;

                // Folder ID 1 is treated as the root and is reported with a single backslash as
                // its name instead of its stored name.
                if (folder.Id == 1)
                {
                    retVal[keyFolderName] = "\\";
                }
                else
                {
                    retVal[keyFolderName] = folder.Name;
                }

                List<int> ancestorIDs = new List<int>();

                EntryInfo thisFolder = repo.OpenEntries.GetEntry(folderID, OpenOption.UseCached, ShortcutOption.ReturnShortcut);
                try
                {
                    FolderInfo parent = thisFolder.GetParentFolder();
                    // Climbs parents until a record folder or an ID of 1 or less, collecting IDs
                    // nearest-first. Example: folder 50 inside 20, inside 7, inside root 1
                    // collects 20 and 7 and stops at 1. Root 1 is then appended, and the reverse
                    // gives 1, 7, 20, root first. Reaching a record folder ends the climb; neither
                    // it nor anything above it is listed, though 1 is still appended.
                    while (!parent.IsRecordFolder && parent.Id > 1)
                    {
                        ancestorIDs.Add(parent.Id);
                        parent = parent.GetParentFolder();
                    }

                    // The loop stops before adding the root, so the root is appended here. When
                    // the requested folder is the root itself, nothing is appended.
                    if (folderID != 1)
                    {
                        ancestorIDs.Add(1);
                    }

                    ancestorIDs.Reverse();
                }
                catch (ObnevioRepositoryException ledex)
                {
                    // Repository error code 9013 during the climb yields an empty ancestor list
                    // instead of failing the request. Any other repository error is rethrown with
                    // its stack intact.
                    if (ledex.ErrorCode == 9013)
                    {
                        ancestorIDs.Clear();
                    }
                    else
                    {
                        throw;
                    }
                }
                // SummarizeEntries receives the IDs in root-first order, or an empty array when
                // the climb was abandoned.
                retVal[keyAncestors] = WAMEntryListing.SummarizeEntries(repository, ancestorIDs.ToArray());

                // Suggestion failures are swallowed so the listing still returns; the suggestion
                // key is then simply missing from the response.
                try
                {
                    retVal[keyNewFolderNameSuggestion] = GetNewFolNameSuggestion(repository, folderID);
                }
                catch (Exception)
                {
                }

                try
                {
                    retVal[keyNewDocumentSuggestion] = GetNewDocNameSuggestion(repository, folderID);
                }
                catch (Exception)
                {
                }

                // The permission string comes from the folder's effective rights;
                // getPermissionstring gives it a fixed slot layout.
                retVal[keyPermissionString] = getPermissionstring(folder.GetEffectiveRights());

                // A non-empty volume name is resolved to its ID through the repository's volume
                // cache. Otherwise ID -1 and an empty name mark that no default volume is set.
                if (folder.VolumeName != null && folder.VolumeName != "")
                {
                    retVal["DefaultVolumeID"] = repo.VolumeCache.GetVolumeInfo(folder.VolumeName, folder.Session).Id;
                    retVal["DefaultVolumeName"] = folder.VolumeName;
                }
                else
                {
                    retVal["DefaultVolumeID"] = -1;
                    retVal["DefaultVolumeName"] = "";
                }
                return retVal;
            }

        }

        /// <summary>
        /// Returns the rows of the folder's browse listing, requested with filter code 0. When
        /// recursive is set, it appends each subfolder's whole subtree after the parent's direct
        /// rows. Example: children A (folder), B (document) and C (folder) give A, B, C, then A's
        /// subtree, then C's subtree. Shortcut rows are never descended into.
        /// </summary>
        private List<WAMEntryListing.Row> GetAllRows(string repository, int folderId, bool recursive, ListSortingType lsort)
        {
            var listing = WAMFolderListing.AddListingForBrowse(repository, folderId, Session, 0, lsort);

            var rows = listing.GetAllRows();

            if (recursive)
            {
                // Iterates a snapshot array because AddRange grows the same list; enumerating the
                // list itself while adding to it would throw InvalidOperationException.
                foreach (var row in rows.ToArray())
                {
                    if (row.IsFolder && !row.IsShortcut)
                    {
                        // Each recursive call goes through AddListingForBrowse again, so every
                        // visited subfolder has a browse listing requested with the same sort.
                        rows.AddRange(GetAllRows(repository, row.ID, true, lsort));
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// This function returns a dictionary of UI controls representing the content of a folder at a page index.
        /// </summary>
        /// <param name="repository"></param>
        /// <param name="folderId"></param>
        /// <param name="pageIndex"></param>
        /// <param name="showFolder"></param>
        /// <param name="showDocument"></param>
        /// <returns></returns>
        [WAMWebMethod]
        public SerializableDictionary<string, object> GetFolderListingPage(string repository, int folderId, int pageIndex, bool showFolder, bool showDocument, ListSortingType lsort = ListSortingType.Name_Asc)
        {
            AppServerLogger.TraceMethod();

            // Only page 0 refreshes the listing, inside the reconnect wrapper; later pages skip
            // the refresh. When the wrapper returns true, all folder listings in the session are
            // removed.
            if (pageIndex == 0)
            {
                Action loadListing = delegate ()
                {
                    WAMFolderListing.RefreshFolderListing(repository, folderId, Session, lsort);
                };
                bool success = WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, loadListing);

                if (success)
                {
                    WAMFolderListing.RemoveAllFolderlisting(HttpContext.Current.Session);
                }

            }

            WAMRepository repo = GetRepositoryByName(repository);
            FolderInfo folder = null;

            Action toDo = delegate ()
            {
                folder = repo.OpenEntries.GetEntry(folderId, OpenOption.UseCached, ShortcutOption.ReturnShortcut) as FolderInfo;
            };

            // The folder entry is fetched on every page, because each page response carries the
            // folder's name, rights and volume.
            bool success2 = WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, toDo);

            if (success2)
            {
                WAMFolderListing.RemoveAllFolderlisting(HttpContext.Current.Session);
            }

            WebAccessMobileSession sessionObj = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
            var settings = sessionObj.ConnectionManager.GetLoggedInUserSettings(sessionObj);

            // Filter code packs the two flags into 0..3: both shown gives 0, documents hidden adds
            // 2, folders hidden adds 1; so hiding only folders gives 1 (documents only), hiding
            // only documents 2 (folders only) and hiding both 3.
            int selectedFilterType = 2 * Convert.ToInt32(!showDocument) + Convert.ToInt32(!showFolder);

            // Same per-session folder registration as in GetFolderListing, done under its own lock
            // before the paging work starts.
            lock (Session)
            {
                Dictionary<int, string> folderLocks = WebStorageUtil.GetWebStorage(Session.SessionID).GetPersistedObject<Dictionary<int, string>>(keyFolderListingLock).Value;
                if (folderLocks == null)
                {
                    folderLocks = new Dictionary<int, string>();
                    WebStorageUtil.GetWebStorage(Session.SessionID).AddPersistedObject(keyFolderListingLock, folderLocks);
                }

                if (!folderLocks.ContainsKey(folderId))
                {
                    folderLocks[folderId] = "lock";
                }
            }

            lock (Session)
            {
                // The listing is requested with the packed filter code, so the filter decides
                // which rows are paged.
                WAMFolderListing listing = WAMFolderListing.AddListingForBrowse(
                    repository, folderId, Session, selectedFilterType, lsort);
                SerializableDictionary<string, object> retVal;
                try
                {
                    // pageIndex is passed through unchanged; the listing decides what a page
                    // holds.
                    retVal = listing.GetPage(pageIndex);
                }
                catch
                {
                    // Exception with getting the page, removing the page and refresh again
                    WAMFolderListing.RemoveListingForBrowse(repository + "_" + folderId + "_" + (int)lsort, Session);
                    // If reading the page fails, the cached listing is dropped and rebuilt once.
                    // The cache key is repository, folder ID and integer sort value joined by
                    // underscores; for example, repository "docs", folder 42 and sort value 3 give
                    // "docs_42_3". The filter code is not part of that key. If the retry also
                    // fails, the exception propagates.
                    listing = WAMFolderListing.AddListingForBrowse(
                    repository, folderId, Session, selectedFilterType, lsort);
                    retVal = listing.GetPage(pageIndex);
                }
                // RowCount is taken from the listing object, not counted from the rows of this
                // page.
                retVal[keyRowCount] = listing.RowCount;

                if (folder.Id == 1)
                {
                    retVal[keyFolderName] = "\\";
                }
                else
                {
                    retVal[keyFolderName] = folder.Name;
                }


                List<int> ancestorIDs = new List<int>();

                EntryInfo thisFolder = repo.OpenEntries.GetEntry(folderId, OpenOption.UseCached, ShortcutOption.ReturnShortcut);
                try
                {
                    FolderInfo parent = thisFolder.GetParentFolder();
                    // Same ancestor climb as in GetFolderListing. IDs are collected nearest-first
                    // up to a record folder or ID 1, the root is appended unless this is the root,
                    // and the list is reversed; error code 9013 empties it.
                    while (!parent.IsRecordFolder && parent.Id > 1)
                    {
                        int id = parent.Id;
                        ancestorIDs.Add(parent.Id);
                        parent = parent.GetParentFolder();
                    }

                    if (folderId != 1)
                    {
                        ancestorIDs.Add(1);
                    }

                    ancestorIDs.Reverse();
                }
                catch (ObnevioRepositoryException ledex)
                {
                    if (ledex.ErrorCode == 9013)
                    {
                        ancestorIDs.Clear();
                    }
                    else
                    {
                        throw;
                    }
                }
                retVal[keyAncestors] = WAMEntryListing.SummarizeEntries(repository, ancestorIDs.ToArray());

                // Name suggestion failures are ignored, so those keys are left out of the page
                // dictionary.
                try
                {
                    retVal[keyNewFolderNameSuggestion] = GetNewFolNameSuggestion(repository, folderId);
                }
                catch (Exception)
                {
                }

                try
                {
                    retVal[keyNewDocumentSuggestion] = GetNewDocNameSuggestion(repository, folderId);
                }
                catch (Exception)
                {
                }

                retVal[keyPermissionString] = getPermissionstring(folder.GetEffectiveRights());

                if (folder.VolumeName != null && folder.VolumeName != "")
                {
                    retVal["DefaultVolumeID"] = repo.VolumeCache.GetVolumeInfo(folder.VolumeName, folder.Session).Id;
                    retVal["DefaultVolumeName"] = folder.VolumeName;
                }
                else
                {
                    retVal["DefaultVolumeID"] = -1;
                    retVal["DefaultVolumeName"] = "";
                }
                return retVal;
            }
        }

        [WAMWebMethod]
        public SerializableDictionary<string, object> GetRecycleBinFolderListing(string repository, int pageIndex,
            int pageSize, ListSortingType lsort = ListSortingType.Name_Asc)
        {
            // Fetches the repository's recycle bin listing ordered by deletion time, newest first.
            // It returns one page of it as RecycleBinEntry objects under "Data", with the total
            // row count under "TotalRows".
            var repo = this.GetRepositoryByName(repository);

            RecycleBinListing list = null;

            Action toDo = delegate ()
            {
                list = RecycleBin.GetListing(RecycleBinColumn.DeletedTime,
                    SortDirection.Descending, repo.Session);
            };

            bool success = WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, toDo);
            var rowCount = list.RowCount;

            var entries = new List<RecycleBinEntry>();
            var retVal = new SerializableDictionary<string, object>();

            // An empty recycle bin returns at once with an empty list and a count of 0, skipping
            // the row fetch.
            if (rowCount == 0)
            {
                retVal.Add("Data", entries);
                retVal.Add("TotalRows", rowCount);
                return retVal;
            }

            // Rows are numbered from 1. Example: pageSize 20 and pageIndex 2 give start 41 and end
            // 60. With 45 rows, end is clipped to 45 and 5 rows are requested.
            int start = (pageSize) * pageIndex + 1;
            int end = start + pageSize - 1;
            if (end > rowCount)
            {
                end = rowCount;
            }

            RecycleBinListingRow[] rowData = null;
            Action getData = delegate ()
            {
                rowData = list.GetRowsData(start, (end - start + 1));
            };

            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, getData);
            // Each row is copied into a RecycleBinEntry. IsFolder and IsRecordSeries are derived
            // from the entry type, and Type holds the enum name as text.
            foreach (var data in rowData)
            {
                entries.Add(new RecycleBinEntry
                {
                    Name = data.Name,
                    EntryId = data.EntryId,
                    Type = data.EntryType.ToString(),
                    IsFolder = data.EntryType == EntryType.Folder,
                    IsRecordSeries = data.EntryType == EntryType.RecordSeries,
                    Extension = data.Extension,
                    Deleted = data.DeletedTime,
                    OldParentPath = data.ParentPath,
                    Created = data.CreatedTime,
                    PageCount = data.PageCount,
                    FileId = data.FileId,
                    objectType = data.ObjectType
                });
            }
            retVal.Add("Data", entries);
            retVal.Add("TotalRows", rowCount);
            return retVal;
        }

        /// <summary>
        /// Plain data holder for one recycle bin row returned in "Data".
        /// </summary>
        public class RecycleBinEntry
        {
            public string Name { get; set; }
            public int EntryId { get; set; }
            public DateTime Deleted { get; set; }
            public bool IsFolder { get; set; }
            public bool IsRecordSeries { get; set; }
            public string Extension { get; set; }
            public string OldParentPath { get; set; }
            public int PageCount { get; set; }
            public DateTime Created { get; set; }
            public string Type { get; set; }
            public Int64 FileId { get; set; }
            public RecycleBinObjectType objectType { get; set; }
        }

        /// <summary>
        /// Encodes effective rights as 20 three-character slots in a fixed order. A slot holds the
        /// right's code when HasAll reports it present and "---" otherwise, so the result is always
        /// 60 characters. Example: rights with only Read and CreateFolders give "---" then "Rea",
        /// with "CFo" in the thirteenth slot and "---" everywhere else.
        /// </summary>
        private string getPermissionstring(EntryRights rights)
        {
            string permissionString = "";
            permissionString += EnumHelper.HasAll(rights, EntryRights.SearchForObnevio) ? "Bro" : "---";
            permissionString += EnumHelper.HasAll(rights, EntryRights.Read) ? "Rea" : "---";
            permissionString += EnumHelper.HasAll(rights, EntryRights.CreateEntries) ? "WCn" : "---";
            permissionString += EnumHelper.HasAll(rights, EntryRights.ApplyTemplates) ? "APg" : "---";
            permissionString += EnumHelper.HasAll(rights, EntryRights.DeleteOrDestroy) ? "Del" : "---";
            permissionString += EnumHelper.HasAll(rights, EntryRights.RenameClassify) ? "Ren" : "---";
            permissionString += EnumHelper.HasAll(rights, EntryRights.RemovePages) ? "RPg" : "---";
            permissionString += EnumHelper.HasAll(rights, EntryRights.SetAccess) ? "SAn" : "---";
            permissionString += EnumHelper.HasAll(rights, EntryRights.AnnotatePages) ? "Ann" : "---";
            permissionString += EnumHelper.HasAll(rights, EntryRights.SetStorageTimeRetention) ? "STR" : "---";
            permissionString += EnumHelper.HasAll(rights, EntryRights.WriteMetadata) ? "WMd" : "---";
            permissionString += EnumHelper.HasAll(rights, EntryRights.CreateDocuments) ? "CDo" : "---";
            permissionString += EnumHelper.HasAll(rights, EntryRights.CreateFolders) ? "CFo" : "---";
            permissionString += EnumHelper.HasAll(rights, EntryRights.RevisePages) ? "RPm" : "---";
            permissionString += EnumHelper.HasAll(rights, EntryRights.CreatePages) ? "CPm" : "---";
            permissionString += EnumHelper.HasAll(rights, EntryRights.TakeOwnership) ? "TOp" : "---";
            permissionString += EnumHelper.HasAll(rights, EntryRights.SetRetentionDate) ? "SRD" : "---";
            permissionString += EnumHelper.HasAll(rights, EntryRights.Freeze) ? "Fre" : "---";
            permissionString += EnumHelper.HasAll(rights, EntryRights.SetElectronicDocument) ? "SED" : "---";
            permissionString += EnumHelper.HasAll(rights, EntryRights.CheckOutAndIn) ? "Clo" : "---";
            return permissionString;
        }
        /// <summary>
        /// This function returns a dictionary of UI controls representing the content of the search listing at on page.
        /// </summary>
        /// <param name="repository"></param>
        /// <param name="searchHandle"></param>
        /// <param name="pageIndex"></param>
        /// <returns></returns>
        [WAMWebMethod]
        public SerializableDictionary<string, object> GetSearchListingPage(string repository, string searchHandle, int pageIndex, int? lsort, bool preventExtraEntryLookup = false)
        {
            AppServerLogger.TraceMethod();

            WAMRepository repo = GetRepositoryByName(repository);
            var listing = WAMSearchListing.GetListingForSearch(searchHandle, Session);
            // A null sort falls back to relevance ranking with hit count descending. The integer
            // is turned into the enum without range checking.
            var sorting = (ListSortingType)Enum.ToObject(typeof(ListSortingType), lsort ?? (int)ListSortingType.RelevanceRanking_Desc_HitCount_Desc);

            // The exact-type check means only listings whose runtime type is
            // WAMStreamedSearchListing itself receive the extra-lookup flag, not subclasses.
            if (listing.GetType() == typeof(WAMStreamedSearchListing))
            {
                ((WAMStreamedSearchListing)listing).prevent = preventExtraEntryLookup;
            }

            // The listing is refreshed only when its current sort differs from the requested one;
            // otherwise the cached results are paged as they are.
            if (!listing.theSameSort(sorting))
            {
                listing.Refresh(sorting);
            }
            return listing.GetPage(pageIndex);
        }

        /// <summary>
        /// This function returns a dictionary of UI controls representing the content of the search listing at on page. HTML execution for search summary.
        /// </summary>
        /// <param name="repository"></param>
        /// <param name="searchHandle"></param>
        /// <param name="pageIndex"></param>
        /// <returns></returns>
        [WAMWebMethod]
        public SerializableDictionary<string, object> GetSearchListingPageHTML(string repository, string searchHandle, int pageIndex, bool preventRefresh, int? lsort, bool preventExtraEntryLookup = false)
        {
            AppServerLogger.TraceMethod();

            WAMRepository repo = GetRepositoryByName(repository);
            var listing = WAMSearchListing.GetListingForSearch(searchHandle, Session);
            var sorting = (ListSortingType)Enum.ToObject(typeof(ListSortingType), lsort ?? (int)ListSortingType.RelevanceRanking_Desc_HitCount_Desc);

            // Refreshes when the sort changed, or when page 0 is requested for an already
            // initialized listing and preventRefresh is false. Returning to page 0 therefore
            // reruns the listing unless the caller suppresses it.
            if ((!preventRefresh && listing.Initialized && pageIndex == 0) || !listing.theSameSort(sorting))
            {
                listing.Refresh(sorting);
            }

            if (listing.GetType() == typeof(WAMStreamedSearchListing))
            {
                ((WAMStreamedSearchListing)listing).prevent = preventExtraEntryLookup;
            }

            // Rows are changed in place, so the returned pagination carries the HTML summaries.
            var pagination = listing.GetPage(pageIndex);
            var rows = pagination.Rows;

            // Each row's FirstHit text is replaced by a small standalone HTML document. Its inline
            // styles show one ellipsized line holding an optional hit-type prefix and the hit
            // text, with highlights in bold.
            foreach (var row in rows)
            {
                StringBuilder htmlSummary = new StringBuilder();
                var hitNumber = "";
                try
                {
                    string style = "<style>div {width:100%;text-overflow:ellipsis;overflow: hidden;-o-text-overflow: ellipsis;white-space: nowrap;font-family:Helvetica;font-size:14px;color:#555555;margin:0;padding:0;background:none;background-color:transparent;}body {background-color:transparent;background:none;margin:0;padding:0;}</style>" +
                        "<meta charset='UTF-8'>" + "<meta name='viewport' content='width=device-width; initial-scale=1.0; maximum-scale=1.0; user-scalable = no'>";
                    htmlSummary.Append("<html><head>" + style + "</head><body><div>");
                    // HitCount and FirstHit are read by direct cast. A missing key or a value of
                    // another type throws and lands in the catch below.
                    var hitCount = (int)row["HitCount"];
                    hitNumber = (string)row["FirstHit"];
                    // Streamed rows carry their own hit type and highlight offsets, so they are
                    // formatted straight from the row. Other rows need the document's context hits
                    // looked up.
                    if (row is WAMStreamedSearchListing.Row)
                    {
                        {
                            var prefix = "";
                            // Only annotation, callout and textbox hit types add a localized
                            // prefix; any other type, or a missing HitType key, adds nothing.
                            if (row.ContainsKey("HitType"))
                            {
                                if (HitType.Annotation.Equals(row["HitType"]))
                                {
                                    prefix = StringTable.GetString("STICKY_NOTE_PREFIX");
                                }
                                else if (HitType.Callout.Equals(row["HitType"]))
                                {
                                    prefix = StringTable.GetString("CALLOUT_PREFIX");
                                }
                                else if (HitType.Textbox.Equals(row["HitType"]))
                                {
                                    prefix = StringTable.GetString("TEXTBOX_PREFIX");
                                }
                            }
                            htmlSummary.Append(prefix);
                        }
                        htmlSummary.Append(FormatHitContent(row, hitNumber));
                    }
                    else
                    {
                        // With no hits, the FirstHit text is shown HTML-encoded without any
                        // highlighting.
                        if (hitCount <= 0)
                        {
                            htmlSummary.Append(HttpUtility.HtmlEncode(hitNumber));
                        }
                        else
                        {
                            // Fetches the document's context hits by its ID and builds a row at
                            // position 1 from them. That row's flags choose the prefix and whether
                            // highlighting applies.
                            var allHits = listing.ContextHitsForDocument(repository, (int)row[keyID]);
                            var firstHit = new WAMContextHitListing.Row(repository, 1, allHits);

                            var hitPrefix = "";
                            if (firstHit.IsTextHit)
                            {
                                hitPrefix = "";
                            }
                            else if (firstHit.IsStickyNoteHit)
                            {
                                hitPrefix = StringTable.GetString("STICKY_NOTE_PREFIX");
                            }
                            else if (firstHit.IsCalloutHit)
                            {
                                hitPrefix = StringTable.GetString("CALLOUT_PREFIX");
                            }
                            else if (firstHit.IsTextBoxHit)
                            {
                                hitPrefix = StringTable.GetString("TEXTBOX_PREFIX");
                            }

                            htmlSummary.Append(hitPrefix);

                            if (firstHit.IsTextHit || firstHit.IsCalloutHit || firstHit.IsStickyNoteHit || firstHit.IsTextBoxHit || firstHit.IsFieldHit)
                            {
                                var hitContents = (WAMContextHitListing.Row.HitContents)firstHit["HitContents"];

                                // Highlight offsets are used only when the row's FirstHit text
                                // equals the hit's LineText, because FormatHitContent applies
                                // those offsets to the text it is given. On a mismatch, or for
                                // other hit kinds, the text is encoded plain.
                                if (hitNumber == (string)hitContents["LineText"])
                                {
                                    htmlSummary.Append(FormatHitContent(hitContents, hitNumber));
                                }
                                else
                                {
                                    htmlSummary.Append(HttpUtility.HtmlEncode(hitNumber));
                                }
                            }
                            else
                            {
                                htmlSummary.Append(HttpUtility.HtmlEncode(hitNumber));
                            }
                        }
                    }
                    htmlSummary.Append("</div></body></html>");
                    row["FirstHit"] = htmlSummary.ToString();
                }
                catch (Exception)
                {
                    // On any failure, the partial HTML gets only a closing div, without the body
                    // and html end tags, and still replaces FirstHit. The page is returned
                    // regardless.
                    htmlSummary.Append("</div>");
                    row["FirstHit"] = htmlSummary.ToString();
                }
            }

            return pagination;
        }

        /// <summary>
        /// Splits the hit line into plain and bold runs from up to two highlight ranges; missing
        /// offset keys count as 0. Example: line "alpha beta gamma" with first range 0/5 and second
        /// 11/5 bolds alpha and gamma, with " beta " plain between them. The second range is used
        /// only when it starts at or after the first ends and has positive length. Offsets outside
        /// the line make Substring throw ArgumentOutOfRangeException.
        /// </summary>
        private string FormatHitContent(Dictionary<string, object> hitContent, string hitLine)
        {
            var htmlSummary = new StringBuilder();
            var firstHighlightStart = ((hitContent.ContainsKey("FirstHighlightStart") ? (int)hitContent["FirstHighlightStart"] : 0));
            var firstHighlightLength = ((hitContent.ContainsKey("FirstHighlightLength") ? (int)hitContent["FirstHighlightLength"] : 0));
            var secondHighlightStart = ((hitContent.ContainsKey("SecondHighlightStart") ? (int)hitContent["SecondHighlightStart"] : 0));
            var secondHighlightLength = ((hitContent.ContainsKey("SecondHighlightLength") ? (int)hitContent["SecondHighlightLength"] : 0));

            htmlSummary.Append(HttpUtility.HtmlEncode(hitLine.Substring(0, firstHighlightStart)));
            htmlSummary.Append("<b>" + HttpUtility.HtmlEncode(hitLine.Substring(firstHighlightStart, firstHighlightLength)) + "</b>");

            if (secondHighlightStart >= (firstHighlightStart + firstHighlightLength) && secondHighlightLength > 0)
            {
                htmlSummary.Append(HttpUtility.HtmlEncode(hitLine.Substring(firstHighlightStart + firstHighlightLength, secondHighlightStart - firstHighlightStart - firstHighlightLength)));
                htmlSummary.Append("<b>" + HttpUtility.HtmlEncode(hitLine.Substring(secondHighlightStart, secondHighlightLength)) + "</b>");
                htmlSummary.Append(HttpUtility.HtmlEncode(hitLine.Substring(secondHighlightStart + secondHighlightLength)));
            }
            else
            {
                htmlSummary.Append(HttpUtility.HtmlEncode(hitLine.Substring(firstHighlightStart + firstHighlightLength)));
            }

            return htmlSummary.ToString();
        }

        #region Library listing

        /// <summary>
        /// Lists the user's areas with IDs and names, showing the two reserved-name areas as
        /// "Starred Entries" and "Recent Items". If either is missing, it is created on the server,
        /// so both appear in every successful result.
        /// </summary>
        [WAMWebMethod]
        public SerializableDictionary<string, object> GetLibraryList(string repository)
        {
            AppServerLogger.TraceMethod();

            WAMRepository repo = GetRepositoryByName(repository);
            UserAreaInfoReader rows = null;
            Session session = repo.Session;

            Action toDo = delegate ()
            {
                rows = UserArea.EnumAll(session);
            };

            // Area enumeration runs in the reconnect wrapper. When it returns true, the session's
            // library listings are removed before the rows are read.
            bool success = WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, toDo);

            if (success)
            {
                WAMLibraryListing.RemoveAllLibrarylisting(HttpContext.Current.Session);
            }


            SerializableDictionary<string, object> retVal = new SerializableDictionary<string, object>();
            List<SerializableDictionary<string, object>> list = new List<SerializableDictionary<string, object>>();

            bool isStarred = false;
            bool isRecent = false;

            // Every enumerated area is listed, including more than one with the same reserved
            // name; the flags only record that at least one was seen.
            foreach (UserAreaInfo userArea in rows)
            {
                SerializableDictionary<string, object> dic = new SerializableDictionary<string, object>();

                dic[keyID] = userArea.Id;
                if (userArea.Name.Equals("{0EB41B85-BF6A-4fdf-A0D3-B219BF738E75}"))
                {
                    dic[keyName] = "Starred Entries";
                    isStarred = true;
                }
                else if (userArea.Name.Equals("{CB414B2B-F51B-4cef-ACF1-C54ACA333A40}"))
                {
                    dic[keyName] = "Recent Items";
                    isRecent = true;
                }
                else
                {
                    dic[keyName] = userArea.Name;
                }

                list.Add(dic);
            }

            // A missing reserved area is created with the repository session, and its new ID is
            // appended after the enumerated areas.
            if (!isStarred)
            {
                var dic = new SerializableDictionary<string, object>();
                UserAreaInfo star = new UserAreaInfo();
                star.Name = "{0EB41B85-BF6A-4fdf-A0D3-B219BF738E75}";
                star.Session = session;
                star = UserArea.Create(star, session);
                dic[keyID] = star.Id;
                dic[keyName] = "Starred Entries";
                list.Add(dic);
            }

            if (!isRecent)
            {
                var dic = new SerializableDictionary<string, object>();
                UserAreaInfo recent = new UserAreaInfo();
                recent.Name = "{CB414B2B-F51B-4cef-ACF1-C54ACA333A40}";
                recent.Session = session;
                recent = UserArea.Create(recent, session);
                dic[keyID] = recent.Id;
                dic[keyName] = "Recent Items";
                list.Add(dic);
            }

            // RowCount and Rows are both taken after any created areas were appended.
            retVal[keyRowCount] = list.ToArray().Length;
            retVal[keyRows] = list.ToArray();
            return retVal;
        }

        [WAMWebMethod]
        public SerializableDictionary<string, object> GetLibraryFolderListingPage(string repository, int libraryID, int pageIndex, bool showFolder, bool showDocument, ListSortingType lsort = ListSortingType.Name_Asc)
        {
            AppServerLogger.TraceMethod();

            return InternalGetLibraryFolderListingPage(repository, libraryID, pageIndex, showFolder, showDocument, lsort);
        }

        /// <summary>
        /// Shared by the library, starred and recent page methods. Page 0 refreshes the library
        /// listing first. The area info is read through the reconnect wrapper only for its name,
        /// which becomes the page's folder name.
        /// </summary>
        private SerializableDictionary<string, object> InternalGetLibraryFolderListingPage(string repository, int libraryID, int pageIndex, bool showFolder, bool showDocument, ListSortingType lsort, bool isRecent = false, bool isRecentDocument = true)
        {
            try
            {
                if (pageIndex == 0)
                {
                    WAMLibraryListing.RefreshLibraryListing(repository, libraryID, Session, lsort);
                }

                var repo = this.GetRepositoryByName(repository);
                Session session = repo.Session;
                UserAreaInfo ua = null;

                Action toDo = delegate ()
                {
                    ua = UserArea.GetInfo(libraryID, session);
                };

                bool success = WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, toDo);
                if (success)
                {
                    WAMLibraryListing.RemoveAllLibrarylisting(HttpContext.Current.Session);
                }


                // Uses the same filter packing as the folder pages, plus the recent flags. For
                // example, showFolder false with showDocument true gives 0 + 1 = 1.
                WAMLibraryListing listing = WAMLibraryListing.AddListingForBrowse(
                    repository, libraryID, Session, 2 * Convert.ToInt32(!showDocument) + Convert.ToInt32(!showFolder), lsort, isRecent, isRecentDocument);

                SerializableDictionary<string, object> page = listing.GetPage(pageIndex, libraryID);
                // Every page returned here is marked as a library root, whatever pageIndex is.
                page["IsLibraryRoot"] = true;
                page[keyFolderName] = ua.Name;

                return page;
            }
            catch (COMException ce)
            {
                // A COM error that ErrorHandler maps to 9218 is replaced by a plain Exception with
                // the message "Addon_3". Other COM errors rethrow unchanged; non-COM errors are
                // not caught here.
                if (ErrorHandler.ConvertToLfError(ce.ErrorCode) == 9218)
                {
                    throw new Exception("Addon_" + 3);
                }
                throw;
            }
        }

        [WAMWebMethod]
        public int[] GetStarredEntryIds(string repository)
        {
            AppServerLogger.TraceMethod();
            try
            {
                return GetStarredEntryIdsHelper(repository);
            }
            catch (Exception ex)
            {
                // Any error is passed through ErrorHandler.Standardize, and the exception it
                // returns is thrown in its place.
                throw ErrorHandler.Standardize(ex, LogOptions.DEFAULT_LEVEL);
            }
        }

        private int[] GetStarredEntryIdsHelper(string repository)
        {
            var repo = this.GetRepositoryByName(repository);
            Session session = repo.Session;

            // The server's VersionNumber is split as major = n / 100 and minor = n % 100. For
            // example, 1003 becomes 10.3 and passes, while 905 becomes 9.5 and is rejected with
            // the localized unsupported-version error.
            if (new Version(repo.Server.VersionNumber / 100, repo.Server.VersionNumber % 100) < new Version(DEFLAUT_MAX_RECENT_ENTRIES, 0))
            {
                throw new Exception(Obnevio.WebAccessMobileResources.StringTable.GetErrorString("EIC_UNSUPPORTED_SERVER_VERSION"));
            }

            UserAreaInfo ua = null;
            Action toDo = delegate ()
            {
                // The starred area is found or created inside the reconnect wrapper.
                ua = WAMLibraryListing.GetOrCreateStarredArea(session);
            };

            bool success = WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, toDo);

            // The listing requests only the entry ID column. Each value is converted to int
            // through Convert.ChangeType, and the using block disposes the listing once the array
            // is built.
            var star = new EntryListingSettings();
            star.AddColumn(SystemColumn.EntryId);
            using (var el = ua.GetEntryListing(star))
            {
                return el.Select(row => (int)Convert.ChangeType(row[SystemColumn.EntryId], typeof(int))).ToArray();
            }
        }

        [WAMWebMethod]
        public SerializableDictionary<string, object> GetStarredListingPage(string repository, int pageIndex, bool showFolder, bool showDocument, ListSortingType lsort = ListSortingType.Name_Asc)
        {
            AppServerLogger.TraceMethod();

            var repo = this.GetRepositoryByName(repository);
            if (new Version(repo.Server.VersionNumber / 100, repo.Server.VersionNumber % 100) < new Version(DEFLAUT_MAX_RECENT_ENTRIES, 0))
            {
                throw new Exception(Obnevio.WebAccessMobileResources.StringTable.GetErrorString("EIC_UNSUPPORTED_SERVER_VERSION"));
            }

            // The starred area is fetched here outside the reconnect wrapper and then paged
            // through the public library method, which logs its own trace.
            UserAreaInfo starUA = WAMLibraryListing.GetOrCreateStarredArea(repo.Session);
            return GetLibraryFolderListingPage(repository, starUA.Id, pageIndex, showFolder, showDocument, lsort);
        }

        [WAMWebMethod]
        public SerializableDictionary<string, object> GetRecentListingPage(string repository, int pageIndex, bool showFolder, bool showDocument, ListSortingType lsort = ListSortingType.Name_Asc)
        {
            AppServerLogger.TraceMethod();

            var repo = this.GetRepositoryByName(repository);
            if (new Version(repo.Server.VersionNumber / 100, repo.Server.VersionNumber % 100) < new Version(DEFLAUT_MAX_RECENT_ENTRIES, 0))
            {
                throw new Exception(Obnevio.WebAccessMobileResources.StringTable.GetErrorString("EIC_UNSUPPORTED_SERVER_VERSION"));
            }

            // showDocument picks the recent documents area, otherwise the recent folders area. It
            // is also passed on as the isRecentDocument flag.
            UserAreaInfo recent = showDocument ? WAMLibraryListing.GetOrCreateRecentDocumentsArea(repo) : WAMLibraryListing.GetOrCreateRecentFoldersArea(repo);

            var result = InternalGetLibraryFolderListingPage(repository, recent.Id, pageIndex, showFolder, showDocument, lsort, true, showDocument);
            // Only page 0 is capped. The limit comes from the RecentDocumentLimit setting, or 10
            // when it doesn't parse as an integer. Example: limit 25 with 40 total rows gives
            // TotalRows 25 and at most the first 25 rows of the page.
            if (pageIndex == 0)
            {
                WebAccessMobileSession sessionObj = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                var settings = sessionObj.ConnectionManager.GetLoggedInUserSettings(sessionObj);
                int maxEntries;
                if (!int.TryParse(settings["[Settings]RecentDocumentLimit"], out maxEntries))
                {
                    maxEntries = DEFLAUT_MAX_RECENT_ENTRIES;
                }

                // The cap applies only when the result is a WAMListing<WAMEntryListing.Row>.Page;
                // any other dictionary is returned unchanged.
                WAMListing<WAMEntryListing.Row>.Page pageResult = result as WAMListing<WAMEntryListing.Row>.Page;
                if (pageResult != null && pageResult.TotalRows > maxEntries)
                {
                    pageResult.TotalRows = maxEntries;
                    pageResult.Rows = pageResult.Rows.Take(maxEntries).ToList();
                }
            }

            return result;
        }
        #endregion Library listing

        #region Entry Info

        [WAMWebMethod]
        public SerializableDictionary<string, object> GetEntryInfo(string repository, int[] entryIds)
        {
            AppServerLogger.TraceMethod();

            try
            {
                SerializableDictionary<string, object> results = null;

                Action toDo = delegate ()
                {
                    // Summaries are built inside the reconnect wrapper, and any error from the
                    // whole call is standardized.
                    results = WAMEntryListing.SummarizeEntries(repository, entryIds);
                };
                bool success = WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, toDo);

                return results;
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex, LogOptions.DEFAULT_LEVEL);
            }
        }

        [WAMWebMethod]
        public SerializableDictionary<string, object> GetEntryInfoWithCheck(string repository, int[] entryIds)
        {
            AppServerLogger.TraceMethod();

            try
            {
                // Unlike GetEntryInfo, this call is not wrapped in the reconnect helper.
                return WAMEntryListing.SummarizeEntriesWithCheck(repository, entryIds);
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex, LogOptions.DEFAULT_LEVEL);
            }
        }
        #endregion Entry Info

        #endregion Web Methods


        #region Helper Methods
        /// <summary>
        /// Suggests a child document name for the folder. The user's default autoname is the base
        /// when AutonameImports reads as yes, true or one and that name is non-empty; otherwise the
        /// localized NEW_DOCUMENT string is used.
        /// </summary>
        public string GetNewDocNameSuggestion(string repository, int folID)
        {

            WebAccessMobileSession sessionObj = WebAccessMobileSession.GetSessionObject(Context.Session);
            WAMRepository repo = sessionObj.ConnectionManager.GetRepositoryByName(repository, false, "", "");
            var settings = sessionObj.ConnectionManager.GetLoggedInUserSettings(sessionObj);

            AppServerLogger.TraceMethod();
            string documentName = null;
            if (StringUtil.IsYesTrueOrOne(settings["[SETTINGS]AutonameImports"]))
            {
                var settingValue = settings["[SETTINGS]AutonameDefDocName"];
                if (!string.IsNullOrEmpty(settingValue))
                {
                    documentName = settingValue;
                }
            }

            return GetNameSuggestion(repository, folID, string.IsNullOrEmpty(documentName) ? StringTable.GetString("NEW_DOCUMENT") : documentName);
        }

        public string GetNewFolNameSuggestion(string repository, int folID)
        {
            AppServerLogger.TraceMethod();
            return GetNameSuggestion(repository, folID, StringTable.GetString("NEW_FOLDER"));
        }

        /// <summary>
        /// A COMException on the first attempt closes the folder's cached open entry and tries once
        /// more. An exception from that retry escapes unstandardized, because catch clauses of one
        /// try don't catch each other's throws. Any other first-attempt exception is standardized.
        /// </summary>
        private string GetNameSuggestion(string repository, int folID, string entryName)
        {

            try
            {
                return GetNameSuggestionHelper(repository, folID, entryName);
            }
            catch (COMException)
            {
                WebAccessMobileSession sessionObj = WebAccessMobileSession.GetSessionObject(Context.Session);
                WAMRepository repo = sessionObj.ConnectionManager.GetRepositoryByName(repository, false, "", "");
                var settings = sessionObj.ConnectionManager.GetLoggedInUserSettings(sessionObj);
                repo.OpenEntries.Close(folID);

                return GetNameSuggestionHelper(repository, folID, entryName);
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex, LogOptions.DEFAULT_LEVEL);
            }
        }

        private string GetNameSuggestionHelper(string repoName, int folID, string entryName)
        {
            WebAccessMobileSession sessionObj = WebAccessMobileSession.GetSessionObject(Context.Session);
            WAMRepository repo = sessionObj.ConnectionManager.GetRepositoryByName(repoName, false, "", "");
            // Any entry whose type isn't Folder yields an empty suggestion. Folders delegate to
            // GetNameSuggestionForChild with the base name.
            EntryInfo folderEntry = repo.OpenEntries.GetEntry(folID, OpenOption.UseCached, ShortcutOption.ReturnShortcut);

            if (folderEntry.EntryType == EntryType.Folder)
            {
                FolderInfo folder = folderEntry as FolderInfo;
                return folder.GetNameSuggestionForChild(entryName);
            }
            else
            {
                return "";
            }
        }
        #endregion Helper Methods
        #region Sticky Note History

        [WAMWebMethod]
        public SNHistoryListingDatum StickyNoteHistoryListing(string repository, int documentId, string strPageId, int stickyNoteId)
        {
            AppServerLogger.TraceMethod();

            try
            {
                // A page ID that doesn't parse leaves pageId at 0, since TryParse outputs 0 on
                // failure; the lookup then goes ahead with 0.
                long pageId = 0;
                Int64.TryParse(strPageId, out pageId);
                return GetSNHistoryListing(HttpContext.Current.Session, repository, documentId, pageId, stickyNoteId);
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex, LogOptions.DEFAULT_LEVEL);
            }
        }

        /// <summary>
        /// One history record sent to the client: the author's account name, the modification date
        /// and the note text.
        /// </summary>
        public class StickyNoteHistoryDatum
        {
            public string user;
            public DateTime date;
            public string text;
        }

        /// <summary>
        /// resultLength always equals the record count; result stays null when there are no
        /// records.
        /// </summary>
        public class SNHistoryListingDatum
        {
            public int resultLength;
            public StickyNoteHistoryDatum[] result;
        }

        /// <summary>
        /// Opens the document from the repository's entry cache and gets its cached pages. It then
        /// takes the annotation with the given ID on the given page and returns its history. The
        /// cast to NoteAnnotation throws if that annotation is of another kind.
        /// </summary>
        public static SNHistoryListingDatum GetSNHistoryListing(HttpSessionState session, string dbname, int DocId, long PageId, int SNoteId)
        {
            WAMConnectionManager manager = WAMConnectionManager.GetConnectionManager(session);
            WAMRepository repo = manager.GetRepositoryByName(dbname);
            DocumentInfo doc = repo.OpenEntries.GetEntry(DocId, OpenOption.UseCached, ShortcutOption.ReturnShortcut) as DocumentInfo;
            global::WebAccessMobileCommon.Util.DocumentPageCache dpc = repo.PageCache.GetPages(repo, DocId, OpenOption.UseCached);
            NoteAnnotation noteAnno = (NoteAnnotation)dpc.GetPageById(PageId).GetAnnotation(SNoteId);
            SNHistoryListingDatum function = new SNHistoryListingDatum();
            IList<NoteHistoryRecord> records = noteAnno.GetHistory();
            function.resultLength = records.Count;
            if (function.resultLength != 0)
            {
                // Records are ordered by ModificationDate descending before conversion, so
                // result[0] is the latest change.
                function.result = records.
                    OrderByDescending(i => i.ModificationDate).
                    Select(delegate (NoteHistoryRecord record)
                    {
                        string userName = String.Empty;
                        try
                        {
                            // A failed account lookup is logged, and that record keeps an empty
                            // user name instead of failing the whole history.
                            userName = new AccountReference(record.User, repo.Session).AccountName;
                        }
                        catch (Exception ex)
                        {
                            AppServerLogger.LogException(ex);
                        }
                        return new StickyNoteHistoryDatum { user = userName, date = record.ModificationDate, text = record.Text };
                    }).ToArray<StickyNoteHistoryDatum>();
            }
            return function;
        }
        #endregion Sticky Note History

        #region Listing Information

        /// <summary>
        /// Get the row number of an entry by name in a listing that contains a row hint
        /// </summary>
        /// <param name="repository"></param>
        /// <param name="listingId"></param>
        /// <param name="entryName"></param>
        /// <param name="rowHint"></param>
        /// <param name="lsort"></param>
        /// <returns></returns>
        [WAMWebMethod]
        public int GetListingRowNumberByName(string repository, string listingId, string entryName, int rowHint, ListSortingType lsort = ListSortingType.Name_Asc)
        {
            AppServerLogger.TraceMethod();

            try
            {
                WAMRepository repo = GetRepositoryByName(repository);
                WAMEntryListing listing;
                int folderId = 0;
                int type = 1;// Folder 

                // Prefixes in listingId choose the source and are checked in this order, so an ID
                // containing both "Folder" and "Search" is treated as a folder. Example:
                // "Folder42" gives folder 42, and "Search" plus a handle gives that handle.
                // "Recent" uses the recent documents area and "Starred" the starred area; anything
                // else returns 0.
                if (listingId.Contains("Folder")) // Folder
                {
                    type = 1;
                    folderId = int.Parse(listingId.Replace("Folder", ""));
                }
                else if (listingId.Contains("Search"))
                {
                    type = 0;
                    listingId = listingId.Replace("Search", "");
                }
                else if (listingId.Contains("Recent"))
                {
                    type = 2;
                    folderId = WAMLibraryListing.GetOrCreateRecentDocumentsArea(repo).Id;
                }
                else if (listingId.Contains("Starred"))
                {
                    type = 2;
                    folderId = WAMLibraryListing.GetOrCreateStarredArea(repo.Session).Id;
                }
                else
                {
                    return 0;
                }

                // Get the model
                switch (type)
                {
                    case 0:
                        listing = WAMSearchListing.GetListingForSearch(listingId, Session);
                        return listing.GetListingRowNumberByName(entryName, rowHint);
                    case 1:
                        // The folder listing is dropped and rebuilt with filter code 0, so the row
                        // number comes from a freshly built listing for this sort with nothing
                        // hidden.
                        WAMFolderListing.RemoveListingForBrowse(repository + "_" + folderId + "_" + (int)lsort, HttpContext.Current.Session);
                        listing = WAMFolderListing.AddListingForBrowse(repository, folderId, HttpContext.Current.Session, 0, lsort);
                        return listing.GetListingRowNumberByName(entryName, rowHint);
                    case 2:
                        // Recent and starred both use the library listing with filter code 3 and
                        // both recent flags set to true.
                        listing = WAMLibraryListing.AddListingForBrowse(repository, folderId, Session, 3, lsort, true, true);
                        return listing.GetListingRowNumberByName(entryName, rowHint);
                    default:
                        return 0;
                }
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex, LogOptions.DEFAULT_LEVEL);
            }
        }

        #endregion Listing Information

    }
}
