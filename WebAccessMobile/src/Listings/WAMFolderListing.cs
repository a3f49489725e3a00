/*
 * Keeps at most one folder-contents listing per web session, stored in web storage under a single
 * key and identified by a repository_folder_sort string. AddListingForBrowse calls
 * RegisterListing, which runs under a lock on the session. It replaces a stored listing that is
 * for a different folder or sort, creates the first one, or rebuilds the current one when the
 * entry-type filter changed. GetListingForBrowse then returns the stored listing only if it still
 * matches. Rebuilding goes through CreateInternalListingFiltered, which resolves the repository
 * from the current HTTP session, opens the folder and swaps in a new repository listing. The
 * instance methods then map entry ids or names to 1-based row numbers and page indexes in that
 * listing.
 */
using System;
using System.Collections.Generic;
using System.Web.SessionState;

using Obnevio.RepositoryAccess;
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;

namespace Obnevio.WebAccessMobile.Listings
{
    /// <summary>
    /// Instances live in per-session web storage under keyFolderListing, and each wraps one
    /// repository folder listing (m_listing) built for a single folder, sort order and entry-type
    /// filter.
    /// </summary>
    [Serializable]
    public class WAMFolderListing : WAMEntryListing
    {
        //variable to hold m_folderId
        private int m_folderId = 0;

        /// <summary>
        /// A single web-storage slot per session, so registering a listing for another folder or
        /// sort replaces and disposes the previous one rather than keeping both.
        /// </summary>
        private const string keyFolderListing = "mobileFolderListing";

        /// <summary>
        /// Identity string compared by every static lookup: repository "Main", folder 42 and a sort
        /// whose enum value is 3 give "Main_42_3". The filter is not part of it, so a filter change
        /// is handled by rebuilding in place rather than by a new identity.
        /// </summary>
        public string ListingInfo
        {
            get
            {
                return repoName + "_" + m_folderId + "_" + (int)m_sort;
            }
        }

        /// <summary>
        /// Only records the folder, sort and repository connection and does not open the listing,
        /// so callers must follow with CreateInternalListingFiltered, as RegisterListing does,
        /// before rows or counts are read.
        /// </summary>
        public WAMFolderListing(string repoName, int folderId, System.Web.SessionState.HttpSessionState session, ListSortingType lsort)
            : base(repoName, session, lsort)
        {
            m_folderId = folderId;

            this.m_sort = lsort;

            // The repository is resolved by name from the session's connection manager;
            // CreateInternalListingFiltered resolves it again on each rebuild.
            Obnevio.WebAccessMobileCommon.Util.WebAccessMobileSession wamSession = Obnevio.WebAccessMobileCommon.Util.WebAccessMobileSession.GetSessionObject(session);
            this.repo = wamSession.ConnectionManager.GetRepositoryByName(repoName, false);
        }

        protected override WAMListing<WAMEntryListing.Row>.Row CreateRow(string repoName, int i)
        {
            return base.CreateRow(repoName, i);
        }

        /// <summary>
        /// Stays -1 until the first build; RegisterListing compares it to the requested filter to
        /// decide whether a matching listing must be rebuilt, and Refresh reuses it so a rebuild
        /// keeps the same filter.
        /// </summary>
        private int curFilter = -1;
        /// <summary>
        /// Makes sure the session slot holds a built listing for this repository, folder and sort
        /// with the requested filter. A stored listing with another identity is removed and
        /// disposed before its replacement is built, an empty slot gets a new listing, and a
        /// matching listing with a different filter is rebuilt in place. A matching listing with
        /// the same filter is left untouched.
        /// </summary>
        private static void RegisterListing(string repoName, int folderId, System.Web.SessionState.HttpSessionState session, int filter, ListSortingType lsort)
        {
            // Locking the session serialises one session's concurrent requests around the
            // read-check-replace of the slot; the nested lock taken by RemoveListingForBrowse
            // re-enters on the same thread.
            lock (session)
            {
                IPersistedObject<WAMFolderListing> obj = WebStorageUtil.GetWebStorage(session.SessionID)
                           .GetPersistedObject<WAMFolderListing>(keyFolderListing);

                if (obj.Value != null && obj.Value.ListingInfo != (repoName + "_" + folderId + "_" + (int)lsort))
                {
                    // Clears the slot and disposes the old repository listing before the new one
                    // is built.
                    RemoveListingForBrowse(obj.Value.ListingInfo, session);
                    WAMFolderListing wamFolderListing = new WAMFolderListing(repoName, folderId, session, lsort);
                    wamFolderListing.CreateInternalListingFiltered(filter, lsort);
                    // Stored only after building succeeds, so if building throws, the slot stays
                    // empty rather than holding a half-built listing.
                    obj.Value = wamFolderListing;
                }
                // if this is the first time ita s registered
                else if (obj.Value == null)
                {
                    WAMFolderListing wamFolderListing = new WAMFolderListing(repoName, folderId, session, lsort);
                    wamFolderListing.CreateInternalListingFiltered(filter, lsort);
                    obj.Value = wamFolderListing;
                }
                else if (filter != obj.Value.curFilter)
                {
                    // Same folder and sort but another filter: the existing instance reopens its
                    // listing and keeps its identity.
                    obj.Value.CreateInternalListingFiltered(filter, lsort);
                }
            }
        }

        /// <summary>
        /// Registers or reuses the listing, then returns it through a fresh lookup, which yields
        /// null if the stored listing does not match the requested identity.
        /// </summary>
        public static WAMFolderListing AddListingForBrowse(string repoName, int folderId, System.Web.SessionState.HttpSessionState session, int filter, ListSortingType lsort)
        {
            RegisterListing(repoName, folderId, session, filter, lsort);
            return GetListingForBrowse(repoName, folderId, session, lsort);
        }

        /// <summary>
        /// Read-only lookup done without the session lock: it returns the stored listing only when
        /// its ListingInfo equals the key built from these arguments, otherwise null. The filter is
        /// not checked.
        /// </summary>
        public static WAMFolderListing GetListingForBrowse(string repoName, int folderId, System.Web.SessionState.HttpSessionState session, ListSortingType lsort)
        {
            // check for non-existance and return null
            IPersistedObject<WAMFolderListing> persiedWAMFolderObject = WebStorageUtil.GetWebStorage(session.SessionID)
                                .GetPersistedObject<WAMFolderListing>(keyFolderListing);

    
            if (persiedWAMFolderObject.Value == null || persiedWAMFolderObject.Value.ListingInfo != repoName + "_" + folderId + "_" + (int)lsort)
            {
                return null;
            }

            return WebStorageUtil.GetWebStorage(session.SessionID)
                                .GetPersistedObject<WAMFolderListing>(keyFolderListing).Value;
        }

        /// <summary>
        /// Releases the wrapped repository listing by clearing its cache, closing it and disposing
        /// it, in that order. Repository exceptions are swallowed, so disposing after the
        /// repository session has ended does not throw. m_listing keeps its reference;
        /// CreateInternalListingFiltered overwrites it right after calling this.
        /// </summary>
        public override void Dispose()
        {
            if(m_listing != null)
            {
                try
                {
                    m_listing.ClearCache();
                    m_listing.Close();
                    m_listing.Dispose();
                }
                catch (Obnevio.RepositoryAccess.ObnevioRepositoryException e)
                {
                    // Basic session was already closed, doing nothing
                }
            }
        }

        /// <summary>
        /// Takes a full ListingInfo string, not a folder id. Only when it matches the stored
        /// listing is the slot cleared, the listing disposed and true returned; an empty slot or a
        /// different identity returns false and leaves storage unchanged.
        /// </summary>
        public static bool RemoveListingForBrowse(string listingInfo, System.Web.SessionState.HttpSessionState session)
        {
            lock (session)
            {
                IPersistedObject<WAMFolderListing> obj = WebStorageUtil.GetWebStorage(session.SessionID)
                            .GetPersistedObject<WAMFolderListing>(keyFolderListing);

                WAMFolderListing wamFL = obj.Value;

                if (wamFL != null)
                {
                    if (wamFL.ListingInfo == listingInfo)
                    {
                        WAMFolderListing target = wamFL;
                        // The slot is cleared before disposal, so an exception escaping Dispose
                        // still leaves no disposed listing reachable from storage.
                        obj.Value = null;
                        target.Dispose();
                        System.GC.Collect();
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
        /// A session holds at most one folder listing, so this removes whatever is stored by
        /// passing that listing's own ListingInfo to RemoveListingForBrowse; an empty slot is a
        /// no-op.
        /// </summary>
        public static void RemoveAllFolderlisting(System.Web.SessionState.HttpSessionState session)
        {
            lock (session)
            {
                IPersistedObject<WAMFolderListing> obj = WebStorageUtil.GetWebStorage(session.SessionID)
                            .GetPersistedObject<WAMFolderListing>(keyFolderListing);

                WAMFolderListing wamFL = obj.Value;
                
                if (wamFL != null)
                {
                    RemoveListingForBrowse(wamFL.ListingInfo, session);
                    GC.Collect();
                }
            }
        }

        /// <summary>
        /// Rebuilds the stored listing with its current filter and returns true only if it matches
        /// the repository, folder and sort; otherwise nothing changes and false is returned.
        /// </summary>
        public static bool RefreshFolderListing(string repoName, int folderId, System.Web.SessionState.HttpSessionState session, ListSortingType lsort)
        {
            lock (session)
            {
                IPersistedObject<WAMFolderListing> obj = WebStorageUtil.GetWebStorage(session.SessionID)
                            .GetPersistedObject<WAMFolderListing>(keyFolderListing);

                WAMFolderListing wamFL = obj.Value;

                if (wamFL != null)
                {
                    if (wamFL.ListingInfo == (repoName + "_" + folderId + "_" + (int)lsort))
                    {
                        wamFL.Refresh();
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
        /// Rebuilds whatever listing is stored, regardless of its identity; an empty slot is a
        /// no-op.
        /// </summary>
        public static void RefreshAllFolderListing(System.Web.SessionState.HttpSessionState session)
        {
            lock (session)
            {
                IPersistedObject<WAMFolderListing> obj = WebStorageUtil.GetWebStorage(session.SessionID)
                            .GetPersistedObject<WAMFolderListing>(keyFolderListing);

                WAMFolderListing wamFL = obj.Value;

                if (wamFL != null)
                {
                     wamFL.Refresh();
                }
            }
        }

        /// <summary>
        /// Builds the listing without an entry-type filter, using the sort passed in rather than
        /// m_sort. The repository is re-resolved from the current HTTP session only when it is
        /// missing, and only then does this need a live request context.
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
            FolderInfo folder = this.repo.OpenEntries.GetEntry(m_folderId, OpenOption.UseCached, ShortcutOption.ReturnShortcut) as FolderInfo;

            EntryListingSettings entryListingSettings = new EntryListingSettings();
            this.AddBaseParameters(entryListingSettings, lsort);
            m_listing = folder.OpenFolderListing(entryListingSettings, 100);
        }        

        /// <summary>
        /// Rebuilds the listing with an entry-type filter: 1 limits it to documents, 2 to folders,
        /// 3 throws, and any other value adds no filter. The value chosen is kept in curFilter for
        /// later comparisons and refreshes.
        /// </summary>
        protected override void CreateInternalListingFiltered(int filter, ListSortingType lsort)
        {
            // Unlike CreateInternalListing, the repository is always re-resolved from the current
            // HTTP session, so this must run inside a request.
            Obnevio.WebAccessMobileCommon.Util.WebAccessMobileSession wamSession = Obnevio.WebAccessMobileCommon.Util.WebAccessMobileSession.GetSessionObject(System.Web.HttpContext.Current.Session);
            this.repo = wamSession.ConnectionManager.GetRepositoryByName(repoName, false);

            FolderInfo folder = repo.OpenEntries.GetEntry(m_folderId, OpenOption.UseCached, ShortcutOption.ReturnShortcut) as FolderInfo;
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
                case 3:
                    // Thrown before curFilter or m_listing change, so the existing listing stays
                    // usable.
                    throw new Exception("You must enable at least one type.");
                default:
                    // Any other value, including 0 and the initial -1, is recorded and lists every
                    // entry type.
                    curFilter = filter;
                    break;
            }

            this.AddBaseParameters(entryListingSettings, lsort);
            var newListing = folder.OpenFolderListing(entryListingSettings, 100);
            // The previous repository listing is disposed only after the replacement has opened,
            // so if opening fails the old listing is still in place.
            this.Dispose();
            m_listing = newListing;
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

        public override WAMListing<WAMEntryListing.Row>.Page GetPage(int pageIndex)
        {
            return base.GetPage(pageIndex);
        }

        /// <summary>
        /// Opens the listed folder through a repository resolved from the current HTTP session by
        /// the name passed in, not through this instance's repo field, so the result depends on the
        /// name the caller supplies.
        /// </summary>
        public FolderInfo getILFFolder(string repoName)
        {
            //Get SessionID
            Obnevio.WebAccessMobileCommon.Util.WebAccessMobileSession wamSession = Obnevio.WebAccessMobileCommon.Util.WebAccessMobileSession.GetSessionObject(System.Web.HttpContext.Current.Session);
            WAMRepository repo = wamSession.ConnectionManager.GetRepositoryByName(repoName, false);
            Session session = repo.Session;

            return repo.OpenEntries.GetEntry(this.m_folderId, OpenOption.UseCached, ShortcutOption.ReturnShortcut) as FolderInfo;
        }

        /// <summary>
        /// Needs a built listing; reads the wrapped listing's row count directly.
        /// </summary>
        public int getRowCnt()
        {
            return this.m_listing.RowCount;
        }

        /// <summary>
        /// This method searches a folder listing's rows for the first row whose Name field matches the given name
        /// starting from a startRow to the end of the list. Returns the row number of a match or -1 if no match is found.
        /// </summary>
        /// <param name="folderName"></param>
        /// <param name="startRow"></param>
        /// <returns></returns>
        public int GetRowNumberForName(string folderName, int startRow)
        {
            int currow = -1;
            currow = this.m_listing.GetRowNumberForName(folderName, startRow);

            return currow;
        }

        /// <summary>
        /// given a folder id integer, find its page number and return this page number to the user
        /// 
        /// Note: The returned folder is the FIRST occurrance of the folder provided
        ///       if there are multiple occurrance of the same folder on the page
        /// </summary>
        /// <param name="folderID"></param>
        /// <returns></returns>
        public int GetPageIndex(int folderID)
        {
            if (this.repo == null)
            {
                Obnevio.WebAccessMobileCommon.Util.WebAccessMobileSession wamSession = Obnevio.WebAccessMobileCommon.Util.WebAccessMobileSession.GetSessionObject(System.Web.HttpContext.Current.Session);
                this.repo = wamSession.ConnectionManager.GetRepositoryByName(repoName, false);
            }
            // Only the folder's name is used for the search, so the match is the first row
            // carrying that name, starting at row 1.
            FolderInfo folder = this.repo.OpenEntries.GetEntry(folderID, OpenOption.UseCached, ShortcutOption.ReturnShortcut) as FolderInfo;
            string folderName = folder.Name;

            //good ol' fasioned search to find a entry list number
            int rowNumber = GetRowNumberForName(folderName, 1);

            // Listing rows are 1-based, hence the subtraction before dividing. If PAGE_SIZE is 20,
            // rows 1 and 20 give index 0 and row 21 gives 1, because integer division drops the
            // remainder.
            return (int)((rowNumber - 1) / PAGE_SIZE);
        }

        /// <summary>
        /// Returns the smallest 1-based row number among the given entries, each matched by name
        /// from row 1, or 0 for an empty array. For ids [7, 12, 9] on rows 5, 3 and 8: id 7 seeds
        /// 5, id 12 lowers it to 3, id 9 keeps 3, and the result is 3.
        /// </summary>
        public int GetSmallestRowNum(string repoName, int[] entryIDs)
        {
            int smallest = 0;

            if (entryIDs.Length == 0)
            {
                return smallest;
            }

            // get the session and repo for repo name
            Obnevio.WebAccessMobileCommon.Util.WebAccessMobileSession wamSession = Obnevio.WebAccessMobileCommon.Util.WebAccessMobileSession.GetSessionObject(System.Web.HttpContext.Current.Session);
            WAMRepository repo = wamSession.ConnectionManager.GetRepositoryByName(repoName, false);
            Session session = repo.Session;

            // set the base smallest value
            EntryInfo entry = repo.OpenEntries.GetEntry(entryIDs[0], OpenOption.UseCached, ShortcutOption.ReturnShortcut);
            // Seeded from the first id, so later ids only need comparing, and the loop skips that
            // id.
            smallest = GetRowNumberForName(entry.Name, 1);

            // find the smallest entry number of the entryIDs
            foreach (int entryID in entryIDs)
            {
                // Row 1 is the lowest possible row, so the search stops once it has been reached.
                if (smallest == 1)
                {
                    break;
                }

                // Ids of 0 or below are ignored, as is any repeat of the first id.
                if (entryID <= 0 || entryID == entryIDs[0])
                {
                    continue;
                }

                // get the info for this entry id using openOption and ShortcutOption
                EntryInfo tmpEntry = repo.OpenEntries.GetEntry(entryID, OpenOption.UseCached, ShortcutOption.ReturnShortcut);
                int temp = GetRowNumberForName(tmpEntry.Name, 1);

                if (smallest > temp)
                {
                    smallest = temp;
                }
            }

            return smallest;
        }
        /// <summary>
        /// Rebuilds with the last applied filter and the stored sort, so a refresh keeps the user's
        /// filter. It goes through CreateInternalListingFiltered and so needs the current HTTP
        /// session.
        /// </summary>
        public override void Refresh()
        {
            this.CreateInternalListingFiltered(this.curFilter, this.m_sort);
        }

        /// <summary>
        /// Stamps every row with the id of the folder the listing was opened on. Rows keep the base
        /// value when the wrapped listing is not a FolderListing, and a null result from the base
        /// is returned as is.
        /// </summary>
        public override List<WAMEntryListing.Row> GetAllRows()
        {
            List<WAMEntryListing.Row> ops = base.GetAllRows();
            if(ops != null && this.m_listing is FolderListing)
            {
                foreach (WAMEntryListing.Row row in ops)
                {
                    row.ParentFolderId = (this.m_listing as FolderListing).Folder.Id;
                }
            }
            return ops;
        }
    }
}
