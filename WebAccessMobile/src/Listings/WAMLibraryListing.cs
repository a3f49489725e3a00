/*
 * Caches user-area listings, each for an integer area id, in a per-session dictionary in web
 * storage keyed by session id, repository name, area id and sort value, so several can coexist.
 * AddListingForBrowse registers a listing under a lock on the session and then looks it up.
 * Refreshes rebuild in place with the Both filter, which reapplies the last document or folder
 * choice. Listings flagged as recent are sorted newest first with extra columns, and their user
 * area is trimmed past the user's configured limit. Static helpers look up or create the starred,
 * recent-documents and recent-folders user areas by fixed names, and seed a newly created recent
 * area from the numbered recent-item entries in the user's settings.
 */
using System;
using System.Collections.Generic;
using System.Web.SessionState;
using Newtonsoft.Json.Linq;

using Obnevio.RepositoryAccess;
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileCommon.UserSettings;
using Obnevio.WebAccessMobileResources;

namespace Obnevio.WebAccessMobile.Listings
{
    /// <summary>
    /// Instances are stored in the session's dictionary under keyLibraryListing, and each wraps one
    /// user-area entry listing (m_listing) for an area id, sort value and entry-type filter.
    /// </summary>
    [Serializable]
    public class WAMLibraryListing : WAMEntryListing
    {
        /// <summary>
        /// Integer id of the user area passed to UserArea.GetInfo, and part of the dictionary key.
        /// </summary>
        private int areaname = 0;

        /// <summary>
        /// Names the per-session dictionary that holds every library listing of the session.
        /// </summary>
        private const string keyLibraryListing = "mobileLibraryListing";

        /// <summary>
        /// Recent-entries limit that TrimUAListing falls back to when the user's setting is missing
        /// or does not parse as a number.
        /// </summary>
        public const int DEFLAUT_MAX_RECENT_ENTRIES = 10;
        
        /// <summary>
        /// Fixed user-area names that the GetOrCreate methods below look up and create when absent.
        /// </summary>
        public const string RecentDocumentUserAreaName = "{CB414B2B-F51B-4cef-ACF1-C54ACA333A40}";
        public const string RecentFolderUserAreaName = "{136B6655-20F0-427C-8C12-A854BC23C50E}";
        public const string StarredUserAreaName = "{0EB41B85-BF6A-4fdf-A0D3-B219BF738E75}";

        /// <summary>
        /// Repository error codes checked by name: the first turns a failed area lookup into area
        /// creation, and the second turns a failed user-area entry lookup into entry creation
        /// during migration.
        /// </summary>
        private const int UserAreaNotKnownErrorCode = 9218;
        private const int EntryNotInUserAreaErrorCode = 9001;
        /// <summary>
        /// Number of numbered recent-item settings, slots 1 to 20, that MigrateRecentEntries scans.
        /// </summary>
        private const int MaxRecentItems = 20;
        
        /// <summary>
        /// Switches the listing to recent mode: AddBaseParameters adds extra columns and a
        /// newest-first sort, and every build trims the user area.
        /// </summary>
        public bool IsRecentListing { get; set; }
        /// <summary>
        /// Chooses which limit setting trimming reads: the document limit when true, the folder
        /// limit when false.
        /// </summary>
        public bool IsRecentDocumentListing { get; set; }

        /// <summary>
        /// Records the area, sort and repository only, and the listing is opened later by
        /// CreateInternalListingFiltered. The recent flags must be set before that call, as
        /// RegisterListing does with an object initializer, because building reads them.
        /// </summary>
        public WAMLibraryListing(string repoName, int areaname, System.Web.SessionState.HttpSessionState session, ListSortingType lsort)
            : base(repoName, session, lsort)
        {
            this.areaname = areaname;
            this.m_sort = lsort;

            Obnevio.WebAccessMobileCommon.Util.WebAccessMobileSession wamSession = Obnevio.WebAccessMobileCommon.Util.WebAccessMobileSession.GetSessionObject(session);
            this.repo = wamSession.ConnectionManager.GetRepositoryByName(repoName, false);
        }

        protected override WAMListing<WAMEntryListing.Row>.Row CreateRow(string repoName, int i)
        {
            return base.CreateRow(repoName, i);
        }

        /// <summary>
        /// Stays -1 until the first build. A Both request then records 0, and later Both requests
        /// reapply 1 or 2 if one of those was chosen before.
        /// </summary>
        private int curFilter = -1;
        /// <summary>
        /// Builds and stores a listing when its key is absent, or rebuilds the stored one when the
        /// requested filter differs from its curFilter; otherwise it leaves the listing as is. The
        /// key joins session id, repository name, area id and sort value: session "abc", repository
        /// "Main", area 5 and sort value 3 give "abcMain_5_3".
        /// </summary>
        private static void RegisterListing(string repoName, int areaname, System.Web.SessionState.HttpSessionState session, int filter, ListSortingType lsort, bool isRecent = false, bool isRecentDocument = true)
        {
            lock (session)
            {
                IDictionary<string, WAMLibraryListing> mobileLibraryListing = WebStorageUtil.GetWebStorage(session.SessionID)
                            .GetDictionary<WAMLibraryListing>(keyLibraryListing, true);

                // if this is the first time ita s registered
                if (mobileLibraryListing == null)
                {
                    mobileLibraryListing = new Dictionary<string, WAMLibraryListing>();
                }
                if (!mobileLibraryListing.ContainsKey(session.SessionID + repoName + "_" + areaname + "_" + (int)lsort))
                {
                    // The recent flags are set in the initializer so that they already apply to
                    // the first build on the next line.
                    WAMLibraryListing wamLibraryListing = new WAMLibraryListing(repoName, areaname, session, lsort){ IsRecentListing = isRecent, IsRecentDocumentListing = isRecentDocument };
                    wamLibraryListing.CreateInternalListingFiltered(filter, lsort);
                    // A failure while storing is logged and swallowed; the listing is then not in
                    // the dictionary, and AddListingForBrowse returns null.
                    try
                    {
                        RemoveListingForBrowse(session.SessionID + repoName + "_" + wamLibraryListing.areaname + "_" + (int)wamLibraryListing.m_sort, session);
                        mobileLibraryListing.Add(session.SessionID + repoName + "_" + wamLibraryListing.areaname + "_" + (int)wamLibraryListing.m_sort, wamLibraryListing);
                    }
                    catch (Exception ex)
                    {
                        AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Important);
                    }
                }
                else if (filter != mobileLibraryListing[session.SessionID + repoName + "_" + areaname + "_" + (int)lsort].curFilter)
                {
                    mobileLibraryListing[session.SessionID + repoName + "_" + areaname + "_" + (int)lsort].CreateInternalListingFiltered(filter, lsort);
                }
            }
        }

        /// <summary>
        /// Registers or reuses the listing, then returns it through a fresh lookup, which yields
        /// null if it could not be stored.
        /// </summary>
        public static WAMLibraryListing AddListingForBrowse(string repoName, int areaname, System.Web.SessionState.HttpSessionState session, int filter, ListSortingType lsort, bool isRecent = false, bool isRecentDocument = true)
        {
            RegisterListing(repoName, areaname, session, filter, lsort, isRecent, isRecentDocument);
            return GetListingForBrowse(repoName, areaname, session, lsort);
        }

        /// <summary>
        /// Lookup done without the session lock. It returns null when nothing is stored under the
        /// key built from these arguments, and fetches the dictionary twice, once to test the key
        /// and once to read it.
        /// </summary>
        public static WAMLibraryListing GetListingForBrowse(string repoName, int areaname, System.Web.SessionState.HttpSessionState session, ListSortingType lsort)
        {
            IDictionary<string, WAMLibraryListing> mobileLibraryListing = WebStorageUtil.GetWebStorage(session.SessionID)
                                .GetDictionary<WAMLibraryListing>(keyLibraryListing, true);


            if (!mobileLibraryListing.ContainsKey(session.SessionID + repoName + "_" + areaname + "_" + (int)lsort))
            {
                return null;
            }

            return WebStorageUtil.GetWebStorage(session.SessionID)
                                 .GetDictionary<WAMLibraryListing>(keyLibraryListing, true)[session.SessionID + repoName + "_" + areaname + "_" + (int)lsort];
        }

        /// <summary>
        /// The string parameter is a full dictionary key (session id, repository, area, sort), not
        /// an area id. On a hit the entry is removed before its listing is disposed and true is
        /// returned; otherwise nothing changes.
        /// </summary>
        public static bool RemoveListingForBrowse(string areaname, System.Web.SessionState.HttpSessionState session)
        {
            lock (session)
            {
                IDictionary<string, WAMLibraryListing> mobileLibraryListing = WebStorageUtil.GetWebStorage(session.SessionID)
                            .GetDictionary<WAMLibraryListing>(keyLibraryListing, true);
                
                if (mobileLibraryListing != null)
                {
                    if (mobileLibraryListing.ContainsKey(areaname))
                    {
                        WAMLibraryListing target = mobileLibraryListing[areaname];
                        mobileLibraryListing.Remove(areaname);
                        target.Dispose();
                        GC.Collect();
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
        }

        public static void RemoveAllLibrarylisting(System.Web.SessionState.HttpSessionState session)
        {
            lock (session)
            {
                IDictionary<string, WAMLibraryListing> mobileLibraryListing = WebStorageUtil.GetWebStorage(session.SessionID)
                            .GetDictionary<WAMLibraryListing>(keyLibraryListing, true);

                if (mobileLibraryListing != null)
                {
                    // Keys are copied first because RemoveListingForBrowse removes entries from
                    // the dictionary, and changing a Dictionary while enumerating it throws.
                    List<string> keys = new List<string>(mobileLibraryListing.Keys);
                    foreach (string key in keys)
                    {
                        RemoveListingForBrowse(key, session);
                    }
                    keys.Clear();

                    GC.Collect();
                }
            }
        }

        /// <summary>
        /// Rebuilds the stored listing with ListFilterType.Both, which keeps any document or folder
        /// filter chosen earlier. It returns false when nothing is stored under the key.
        /// </summary>
        public static bool RefreshLibraryListing(string repoName, int areaname, System.Web.SessionState.HttpSessionState session, ListSortingType lsort)
        {
            lock (session)
            {
                IDictionary<string, WAMLibraryListing> mobileLibraryListing = WebStorageUtil.GetWebStorage(session.SessionID)
                            .GetDictionary<WAMLibraryListing>(keyLibraryListing, true);
                
                if (mobileLibraryListing != null)
                {
                    if (mobileLibraryListing.ContainsKey(session.SessionID + repoName + "_" + areaname + "_" + (int)lsort))
                    {
                        WAMLibraryListing target = mobileLibraryListing[session.SessionID + repoName + "_" + areaname + "_" + (int)lsort];
                        target.CreateInternalListingFiltered((int)ListFilterType.Both, lsort);
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Builds the listing without a filter. The lsort argument is unused and the name sort is
        /// forced, which AddBaseParameters replaces with a newest-first sort for recent listings.
        /// Recent listings are fetched whole and trimmed, and others are fetched with the extra
        /// argument 100.
        /// </summary>
        protected override void CreateInternalListing(ListSortingType lsort)
        {
            // repo already created
            // should not occur
            if (this.repo == null)
            {
                Obnevio.WebAccessMobileCommon.Util.WebAccessMobileSession wamSession = Obnevio.WebAccessMobileCommon.Util.WebAccessMobileSession.GetSessionObject(System.Web.HttpContext.Current.Session);
                this.repo = wamSession.ConnectionManager.GetRepositoryByName(repoName, false);
            }
            UserAreaInfo userArea = UserArea.GetInfo(this.areaname, repo.Session);

            EntryListingSettings entryListingSettings = new EntryListingSettings();
            this.AddBaseParameters(entryListingSettings, ListSortingType.Name_Asc);
            if (IsRecentListing)
            {
                UserAreaEntryListing uaListing = userArea.GetEntryListing(entryListingSettings);
                this.TrimUAListing(uaListing);
                m_listing = uaListing;
            }
            else
            {
                m_listing = userArea.GetEntryListing(entryListingSettings, 100);
            }
        }

        /// <summary>
        /// Chooses the entry-type filter, disposes the current listing, then opens a new one from
        /// the user area, trimming it first for recent listings. Filter 1 selects documents and 2
        /// selects folders, while any value other than these and Both is recorded and adds no
        /// filter. The sort argument is ignored here too.
        /// </summary>
        protected override void CreateInternalListingFiltered(int filter, ListSortingType lsort)
        {
            Obnevio.WebAccessMobileCommon.Util.WebAccessMobileSession wamSession = Obnevio.WebAccessMobileCommon.Util.WebAccessMobileSession.GetSessionObject(System.Web.HttpContext.Current.Session);
            this.repo = wamSession.ConnectionManager.GetRepositoryByName(repoName, false);
            UserAreaInfo userArea = UserArea.GetInfo(this.areaname, repo.Session);
            EntryListingSettings entryListingSettings = new EntryListingSettings();
            switch (filter)
            {
                case 1: //document
                    entryListingSettings.EntryFilter = EntryTypeFilter.Documents;
                    curFilter = filter;
                    break;
                case 2: // folder
                    entryListingSettings.EntryFilter = EntryTypeFilter.Folders;
                    curFilter = filter;
                    break;
                // Both keeps the earlier choice: a listing last filtered to folders (curFilter 2)
                // is reopened with the folder filter, and one never filtered gets curFilter 0 and
                // no filter.
                case (int)ListFilterType.Both:
                    if (curFilter == -1) { // the first time
                        this.curFilter = 0; // both == 0 since entries.Filer default = 0
                    } else {
                        switch (curFilter)
                        {
                            case 1:
                                entryListingSettings.EntryFilter = EntryTypeFilter.Documents;
                                break;
                            case 2:
                                entryListingSettings.EntryFilter = EntryTypeFilter.Folders;
                                break;
                        }
                    }
                    break;
                default:
                    this.curFilter = filter;
                    break;
            }
            this.AddBaseParameters(entryListingSettings, ListSortingType.Name_Asc);
            // The old listing is disposed before the new one is opened.
            this.Dispose();
            if (IsRecentListing)
            {
                UserAreaEntryListing uaListing = userArea.GetEntryListing(entryListingSettings);
                this.TrimUAListing(uaListing);
                m_listing = uaListing;
            }
            else
            {
                m_listing = userArea.GetEntryListing(entryListingSettings, 100);
            }
        }

        /// <summary>
        /// Reads the user's RecentDocumentLimit or RecentFolderLimit setting, defaulting to 10 when
        /// it does not parse. It acts only when the listing holds more than twice that many rows,
        /// and then removes every row after the limit from the user area. With limit 10, 25 rows
        /// exceed 20, so rows 11 to 25 (15 entries) are removed; with 18 rows nothing is removed.
        /// </summary>
        private void TrimUAListing(UserAreaEntryListing listing)
        {
            var wamSession = WebAccessMobileSession.GetSessionObject(System.Web.HttpContext.Current.Session);
            WAMUserSettings userSettings = wamSession.ConnectionManager.GetLoggedInUserSettings(wamSession);
            var settingKey = this.IsRecentDocumentListing ? "Document" : "Folder";
            int maxEntries;
            if (!Int32.TryParse(userSettings["[Settings]Recent" + settingKey + "Limit"], out maxEntries))
            {
                maxEntries = WAMLibraryListing.DEFLAUT_MAX_RECENT_ENTRIES;
            }
            if (listing.RowCount > maxEntries * 2)
            {
                var idList = new List<int>();
                // Row numbers are 1-based, so the loop runs from the first row past the limit
                // through RowCount inclusive.
                for (int i = maxEntries + 1; i <= listing.RowCount; i++)
                {
                    idList.Add(Convert.ToInt32( listing.GetDatum(i, SystemColumn.ID)));
                }
                foreach (int entryID in idList)
                {
                    listing.UserArea.RemoveEntry(entryID);
                }
                // must save for the change to take place
                listing.UserArea.Save();
            }
        }

        /// <summary>
        /// The lsort argument is ignored and the base always receives Name_Asc. Recent listings
        /// then add the modifier name, description and modification time columns and replace the
        /// sort with modification time, newest first.
        /// </summary>
        protected override void AddBaseParameters(EntryListingBaseSettings lParams, ListSortingType lsort = ListSortingType.Name_Asc)
        {
            // adds the common columns to the listing for folders and searches
            base.AddBaseParameters(lParams, ListSortingType.Name_Asc);

            if (this.IsRecentListing)
            {
                // additional params for recent entries
                lParams.AddColumn(new ColumnSpecifier(SystemColumn.ModifierName));
                lParams.AddColumn(new ColumnSpecifier(SystemColumn.Description));
                lParams.AddColumn(new ColumnSpecifier(SystemColumn.DateTimeModified));
                lParams.SortColumn = new ColumnSpecifier(SystemColumn.DateTimeModified);
                lParams.SortDirection = SortDirection.Descending;
            }
        }

        /// <summary>
        /// One lock object per well-known area serialises its look-up-or-create sequence within
        /// this application process.
        /// </summary>
        private static readonly object StarredUserAreaLock = new object();
        /// <summary>
        /// Looks up the starred area by its fixed name and creates it only when the lookup fails
        /// with the not-known code; any other repository error is rethrown. This area is not seeded
        /// from settings.
        /// </summary>
        public static UserAreaInfo GetOrCreateStarredArea(Session session)
        {
            lock (WAMLibraryListing.StarredUserAreaLock)
            {
                UserAreaInfo starredEntriesArea;
                try
                {
                    starredEntriesArea = UserArea.GetInfo(WAMLibraryListing.StarredUserAreaName, session);
                }
                catch (ObnevioRepositoryException weberr)
                {
                    if (weberr.ErrorCode == UserAreaNotKnownErrorCode)
                    {
                        starredEntriesArea = UserArea.Create(new UserAreaInfo() {  Name = WAMLibraryListing.StarredUserAreaName}, session);
                    }
                    else
                    {
                        throw;
                    }
                }
                return starredEntriesArea;
            }
        }
        private static readonly object RecentDocumentUserAreaLock = new object();
        /// <summary>
        /// Follows the starred-area pattern, but a newly created recent-documents area is then
        /// seeded from the user's saved recent documents. MigrateRecentEntries is reached only
        /// after creation, since other errors are rethrown first.
        /// </summary>
        public static UserAreaInfo GetOrCreateRecentDocumentsArea(WAMRepository repo)
        {
            lock (WAMLibraryListing.RecentDocumentUserAreaLock)
            {
                UserAreaInfo recentDocumentsArea;
                try
                {
                    recentDocumentsArea = UserArea.GetInfo(WAMLibraryListing.RecentDocumentUserAreaName, repo.Session);
                }
                catch (ObnevioRepositoryException weberr)
                {
                    if (weberr.ErrorCode == UserAreaNotKnownErrorCode)
                    {
                        recentDocumentsArea = UserArea.Create(new UserAreaInfo() {  Name = WAMLibraryListing.RecentDocumentUserAreaName}, repo.Session);
                    }
                    else
                    {
                        throw;
                    }
                    // create a user area for the first time
                    // also need to migrate existing items for better user experience
                    MigrateRecentEntries(repo, true);
                }

                return recentDocumentsArea;
            }
        }
        private static readonly object RecentFolderUserAreaLock = new object();
        /// <summary>
        /// Folder counterpart of GetOrCreateRecentDocumentsArea: a newly created area is seeded
        /// with the saved recent folders.
        /// </summary>
        public static UserAreaInfo GetOrCreateRecentFoldersArea(WAMRepository repo)
        {
            lock (WAMLibraryListing.RecentFolderUserAreaLock)
            {
                UserAreaInfo recentFoldersArea;
                try
                {
                    recentFoldersArea = UserArea.GetInfo(WAMLibraryListing.RecentFolderUserAreaName, repo.Session);
                }
                catch (ObnevioRepositoryException weberr)
                {
                    if (weberr.ErrorCode == UserAreaNotKnownErrorCode)
                    {
                        recentFoldersArea = UserArea.Create(new UserAreaInfo() { Name = WAMLibraryListing.RecentFolderUserAreaName }, repo.Session);
                    }
                    else
                    {
                        throw;
                    }
                    MigrateRecentEntries(repo, false);
                }

                return recentFoldersArea;
            }
        }

        // for both recent folders and recent documents
        private static void MigrateRecentEntries(WebAccessMobileCommon.Connection.WAMRepository repo, bool isDocument)
        {
            try
            {
                // get user settings
                var wamSession = WebAccessMobileSession.GetSessionObject(System.Web.HttpContext.Current.Session);
                WAMUserSettings userSettings = wamSession.ConnectionManager.GetLoggedInUserSettings(wamSession);
                UserAreaInfo recentFoldersArea = UserArea.GetInfo(isDocument ? WAMLibraryListing.RecentDocumentUserAreaName : WAMLibraryListing.RecentFolderUserAreaName, repo.Session);
                for (var i = MaxRecentItems; i >= 1; i--)
                {
                    // Setting names take the form "[RecentItems]RecentDocument7" or
                    // "[RecentItems]RecentFolder7", and empty slots are skipped.
                    var path = userSettings[$"[RecentItems]{(isDocument ? "RecentDocument": "RecentFolder")}{i}"];
                    if (String.IsNullOrEmpty(path))
                    {
                        continue;
                    }
                    // for repo alias
                    if (path.StartsWith(repo.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        path = path.Substring(repo.Name.Length);
                    }
                    else if (path.StartsWith(repo.DisplayName, StringComparison.OrdinalIgnoreCase))
                    {
                        path = path.Substring(repo.DisplayName.Length);
                    }
                    if (String.IsNullOrEmpty(path))
                    {
                        continue;
                    }
                    try
                    {
                        EntryInfo entry = Entry.TryGetEntryInfo(path, repo.Session);
                        if (entry != null)
                        {
                            // check if the entry already exists in the library
                            UserAreaEntryInfo recentEntryInfo = null;
                            try
                            {
                                // An entry already in the area is kept and only repositioned. A
                                // lookup that fails with the not-in-area code creates and saves
                                // the entry, while any other error goes to the per-entry handler,
                                // which logs it and moves on.
                                recentEntryInfo = UserArea.GetUserAreaEntryInfo(recentFoldersArea, entry.Id, repo.Session);
                            }
                            catch (ObnevioRepositoryException uaEntryErr)
                            {
                                AppServerLogger.LogException(uaEntryErr, WAMLoggingOptions.LogLevel.Important);
                                // cannot be found, which is expected to be the common case, create
                                if (uaEntryErr.ErrorCode != EntryNotInUserAreaErrorCode)
                                {
                                    throw;
                                }
                                // create
                                recentEntryInfo = UserArea.CreateUserAreaEntryInfo(recentFoldersArea, entry.Id, repo.Session);
                                recentEntryInfo.Save();
                            }
                            // Runs for both existing and new entries, so the order from the
                            // settings is imposed even on entries that were already present.
                            recentEntryInfo.MoveToBottom();
                        }
                    }
                    catch (Exception individe)
                    {
                        AppServerLogger.LogException(individe, WAMLoggingOptions.LogLevel.None);
                    }
                }

            }
            catch (Exception maine)
            {
                AppServerLogger.LogException(maine, WAMLoggingOptions.LogLevel.None);
            }
        }

        /// <summary>
        /// Row type that forwards both constructors to the base row and adds no members of its own.
        /// </summary>
        public class Row : WAMEntryListing.Row
        {
            public Row(string repoName, EntryInfo entry)
                : base(repoName, entry)
            {
            }

            public Row(string repoName, int i, WAMEntryListing myListing)
                : base(repoName, i, myListing)
            {
            }
        }
    }
}
