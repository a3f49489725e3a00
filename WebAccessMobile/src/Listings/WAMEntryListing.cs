/*
 * Describes repository entries (documents, folders, record series and shortcuts) as keyed rows,
 * and turns requested pages of a listing into flat arrays of entry IDs. The constructor resolves
 * the repository from the session, and subclasses build the internal listing `m_listing` with the
 * columns and sort order set by AddBaseParameters. CreateRow then reads one row's columns from
 * that listing, while the static Summarize methods open each entry by ID and build rows from the
 * full entry objects instead. Effective rights are flattened by getPermissionstring into a fixed
 * string of 3-character tokens, which HasNecessaryEntryRights matches against a required string.
 */
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Common;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig.Configurations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Web.SessionState;
using WebAccessMobileCommon.Util;

namespace Obnevio.WebAccessMobile.Listings
{
    /// <summary>
    /// a Listing of entries of any type (documents, folders...)
    /// </summary>
    [Serializable()]
    public abstract class WAMEntryListing : WAMListing<WAMEntryListing.Row>
    {
        // Constructor ---------------------

        /// <summary>
        /// Create a listing of entries from a repository
        /// </summary>
        /// <param name="repoName"></param>
        /// <param name="context"></param>
        /// <param name="lsort"></param>
        protected WAMEntryListing(string repoName, HttpSessionState context, ListSortingType lsort) : base(repoName, context, lsort)
        {
            // The repository is resolved once, by name, through the session's connection manager
            // and kept in `repo` for the listing's lifetime.
            WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject(context);
            this.repo = session.ConnectionManager.GetRepositoryByName(repoName, false, "", "");
        }

        #region IDisposable Members

        /// <summary>
        /// Clears, closes and disposes the internal listing in that order inside one try block. If
        /// one step throws a repository exception, the later steps are skipped and the exception is
        /// swallowed, so Dispose does not throw it.
        /// </summary>
        public override void Dispose()
        {
            if (m_listing != null)
            {
                try
                {
                    m_listing.ClearCache();
                    m_listing.Close();
                    m_listing.Dispose();
                }
                catch (ObnevioRepositoryException)
                {
                }
            }
        }

        #endregion


        // Listing static functions ---------------------
        /// <summary>
        /// Generates a WAMListing.Page object to handle search results
        /// </summary>
        /// <param name="repoName"></param>
        /// <param name="entryIds"></param>
        /// <returns></returns>
        public static WAMListing<WAMEntryListing.Row>.Page SummarizeEntries(string repoName, int[] entryIds)
        {
            // Rows are built in the order of entryIds, and TotalRows is the number of rows built.
            // An empty ID array gives an empty page, and any exception from GetEntry or the Row
            // constructor ends the loop and leaves the method.
            WAMListing<Row>.Page page = new WAMListing<Row>.Page();
            WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject(System.Web.HttpContext.Current.Session);
            WAMRepository repo = session.ConnectionManager.GetRepositoryByName(repoName, false, "", "");
            List<WAMEntryListing.Row> rows = new List<WAMEntryListing.Row>();
            foreach (int id in entryIds)
            {
                try
                {
                    // ReturnShortcut yields the shortcut entry itself, and the Row constructor
                    // then follows it to its target while keeping the shortcut's own ID and name.
                    EntryInfo entry = repo.OpenEntries.GetEntry(id, OpenOption.UseCached, ShortcutOption.ReturnShortcut);
                    rows.Add(new WAMEntryListing.Row(repoName, entry));
                }
                catch (COMException ce)
                {
                    throw ce;
                }
            }
            page.TotalRows = rows.Count;
            page.Rows = rows;
            return page;
        }

        /// <summary>
        /// Generates a WAMListing.Page object to handle search results
        /// </summary>
        /// <param name="repoName"></param>
        /// <param name="entryIds"></param>
        /// <returns></returns>
        public static WAMListing<WAMEntryListing.Row>.Page SummarizeEntriesWithCheck(string repoName, int[] entryIds)
        {
            // Works like SummarizeEntries, except that one bad ID does not abort the whole page:
            // each lookup is retried through the reconnect helper, and failures are collected
            // instead of thrown.
            WAMListing<Row>.Page page = new WAMListing<Row>.Page();
            WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject(System.Web.HttpContext.Current.Session);
            WAMRepository repo = session.ConnectionManager.GetRepositoryByName(repoName, false, "", "");
            Session repoSession = repo.Session;
            List<Row> rows = new List<Row>();
            List<string> errors = new List<string>();
            foreach (int entryId in entryIds)
            {
                try
                {
                    // The lambda captures entryId and rows, so a row is appended only when both
                    // GetEntry and the Row constructor complete for that ID.
                    Action getSummary = () =>
                    {
                        EntryInfo entry = repo.OpenEntries.GetEntry(entryId, OpenOption.UseCached, ShortcutOption.ReturnShortcut);
                        rows.Add(new Row(repoName, entry));
                    };
                    WAMConnectionManager.RunActionWithReconnect(repoName, System.Web.HttpContext.Current, getSummary);
                }
                catch(Exception e)
                {
                    // Logs the failure and records it as "id : message", for example "42 :
                    // <message>", and the loop then goes on to the next ID.
                    AppServerLogger.LogException(e);
                    errors.Add(entryId + " : "+e.Message);
                }
            }
            // TotalRows counts only the successful rows, so it can be less than entryIds.Length
            // when errors were recorded.
            page.TotalRows = rows.Count;
            page.Rows = rows;
            // The error list is stored on the page under "Error" and is empty when every ID
            // succeeded.
            page.Add("Error",errors);
            return page;
        }

        /// <summary>
        /// Compares the rights in a right string to the rights of the entry
        /// </summary>
        /// <param name="entry">the Entry whose rights we need to check</param>
        /// <param name="requiredRightString">a string containing the rights we need. Should consist of r's and W's</param>
        /// <returns>true if the string of rights passes, false if it does not</returns>
        public static bool HasNecessaryEntryRights(EntryInfo entry, String requiredRightString)
        {
            // A null or empty requirement passes without reading the entry's rights.
            if (requiredRightString == null || requiredRightString.Length == 0)
                return true;
            // Converts the entry's effective rights to the same 60-character token string that
            // rows store, 20 tokens of 3 characters each, in a fixed order.
            string entryRightsString = Row.getPermissionstring(entry.GetEffectiveRights());
            if (entryRightsString == null || requiredRightString.Length == 0)
                return false;
            // The required string is read in 3-character slots, so its length must be a multiple
            // of 3 or Substring throws. A "---" slot means that right is not required. For
            // example, "Brs---Rea" requires only the "Brs" and "Rea" tokens. Each slot is searched
            // for in the entry's permission string, which uses the same tokens.
            for (int i = 0; i < requiredRightString.Length; i += 3)
            {
                string cRight = requiredRightString.Substring(i, 3);
                // Contains searches the whole permission string rather than the slot at the same
                // position, so the required tokens may appear in any order.
                if (cRight != "---" && !entryRightsString.Contains(cRight))
                    return false;
            }
            return true;
        }



        /// <summary>
        /// Builds the row at listing index i. The Row constructor reads that index's columns
        /// directly from `m_listing`, so the listing must already exist.
        /// </summary>
        protected override WAMListing<Row>.Row CreateRow(string repoName, int i)
        {
            WAMEntryListing.Row myRow = new WAMEntryListing.Row(repoName, i, this);
            return myRow;
        }

        /// <summary>
        /// Search for a listing row number whose name matches
        /// </summary>
        /// <param name="entryName"></param>
        /// <returns></returns>
        public int GetListingRowNumberByName(string entryName)
        {
            // Starts the search at row 1, the first row of the listing.
            return GetListingRowNumberByName(entryName, 1);
        }

        /// <summary>
        /// Search for a listing row number whose name matches, using a hint as to where to start looking
        /// </summary>
        /// <param name="entryName"></param>
        /// <param name="rowHint"></param>
        /// <returns></returns>
        public int GetListingRowNumberByName(string entryName, int rowHint)
        {
            // Tries the full name first, then drops one trailing character per attempt until a
            // non-zero row number comes back or the name is empty. For example, if "Report9" is
            // not found, "Report" is tried next. A result of 0 means no prefix matched, and an
            // empty name returns 0 without searching.
            int rownum = 0;
            while (rownum == 0 && entryName.Length >= 1)
            {
                // Each lookup holds the listing's lock only for that one call. The hint is raised
                // to at least 1 because rows are numbered from 1.
                using (new Web.Util.LockWrapper(m_listing))
                {
                    rownum = m_listing.GetRowNumberForName(entryName, Math.Max(rowHint, 1));
                    // The name is shortened even after a match, but rownum is already non-zero at
                    // that point, so the loop ends.
                    entryName = entryName.Substring(0, entryName.Length - 1);
                }
            }
            return rownum;
        }


        // sorting ---------------------
        protected virtual void AddBaseParameters(EntryListingBaseSettings lParams, ListSortingType lsort = ListSortingType.Name_Asc)
        {
            lParams.AddColumn(SystemColumn.Shared);
            lParams.AddColumn(SystemColumn.EntryType);
            lParams.AddColumn(SystemColumn.ExtensionOfName);
            lParams.AddColumn(SystemColumn.EntryTemplateID);
            lParams.AddColumn(SystemColumn.EntryID);
            lParams.AddColumn(SystemColumn.EntryTargetID);
            lParams.AddColumn(SystemColumn.EntryTargetType);
            lParams.AddColumn(SystemColumn.Lock);
            lParams.AddColumn(SystemColumn.EntryName);
            lParams.AddColumn(SystemColumn.PageCount);
            lParams.AddColumn(SystemColumn.Title);
            lParams.AddColumn(SystemColumn.EntryRecycleStatus);
            lParams.AddColumn(SystemColumn.TrusteeName);
            lParams.AddColumn(SystemColumn.TemplateID);
            lParams.AddColumn(SystemColumn.EffectiveUserRights);
            lParams.AddColumn(SystemColumn.TemplateColor);
            lParams.AddColumn(SystemColumn.TemplateName);
            lParams.AddColumn(SystemColumn.VersionControlled);
            lParams.AddColumn(SystemColumn.AutoVersionChildren);
            lParams.AddColumn(SystemColumn.VersionNumber);
            lParams.AddColumn(SystemColumn.HasImage);
            lParams.AddColumn(SystemColumn.HasText);
            lParams.AddColumn(SystemColumn.EdocCreationDate);
            lParams.AddColumn(SystemColumn.ElecDocLastModifiedUtc);
            lParams.AddColumn(SystemColumn.CreationDate);
            lParams.AddColumn(SystemColumn.LastModifiedDate);
            // Each sort type maps to one column and one direction. Any value not listed falls back
            // to name ascending, the same as Name_Asc.
            switch (lsort)
            {
                case ListSortingType.Name_Asc:
                    lParams.SetSortColumn(SystemColumn.EntryName);
                    lParams.SortDirection = SortDirection.Asc;
                    break;
                case ListSortingType.Name_Desc:
                    lParams.SetSortColumn(SystemColumn.EntryName);
                    lParams.SortDirection = SortDirection.Desc;
                    break;
                case ListSortingType.LastModified_Asc:
                    lParams.SetSortColumn(SystemColumn.LastModifiedDate);
                    lParams.SortDirection = SortDirection.Asc;
                    break;
                case ListSortingType.LastModified_Desc:
                    lParams.SetSortColumn(SystemColumn.LastModifiedDate);
                    lParams.SortDirection = SortDirection.Desc;
                    break;

                case ListSortingType.TemplateName_Asc:
                    lParams.SetSortColumn(SystemColumn.TemplateName);
                    lParams.SortDirection = SortDirection.Asc;
                    break;
                case ListSortingType.TemplateName_Desc:
                    lParams.SetSortColumn(SystemColumn.TemplateName);
                    lParams.SortDirection = SortDirection.Desc;
                    break;

                case ListSortingType.CreationDate_Asc:
                    lParams.SetSortColumn(SystemColumn.CreationDate);
                    lParams.SortDirection = SortDirection.Asc;
                    break;
                case ListSortingType.CreationDate_Desc:
                    lParams.SetSortColumn(SystemColumn.CreationDate);
                    lParams.SortDirection = SortDirection.Desc;
                    break;
                default:
                    lParams.SetSortColumn(SystemColumn.EntryName);
                    lParams.SortDirection = SortDirection.Asc;
                    break;
            }
            // Grouping by entry type is applied on top of whichever sort column was chosen.
            lParams.GroupByEntryType = true;
        }

        /// <summary>
        /// get an array of entry ids with given page indexes. assumes a default page size is used
        /// </summary>
        /// <param name="entryPages"></param>
        /// <returns></returns>
        public int[] GetEntryIDs(int[] entryPages)
        {
            // Pages hold PAGE_SIZE rows on computer devices and 20 rows on every other device
            // type. The caller's page numbers must have been computed with the same size.
            int pageSize = PAGE_SIZE;
            if (WAMConnectionManager.GetDeviceType(System.Web.HttpContext.Current.Request) != (int)Obnevio.WebAccessMobile.Model.DeviceType.Computer)
                pageSize = 20;

            // The internal listing is created lazily with the stored sort when it does not exist
            // yet.
            if (m_listing == null)
                CreateInternalListing(m_sort);
            foreach (int page in entryPages)
            {
                // Page numbers start at 0 and rows at 1, so page 2 with a page size of 20 starts
                // at row 41.
                int startRow = 1 + page * pageSize;
                if (m_listing.RowCount == 0)
                    continue;
                try
                {
                    // Fetches the page's block of rows into the listing before GetDatum reads them
                    // below.
                    m_listing.GetRowsData(startRow, pageSize);
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
            // Counts the rows each requested page really holds, clipped at the end of the listing.
            // With 45 rows and a page size of 20, page 2 adds min(20, 45 - 40) = 5 and page 3 adds
            // max(0, -15) = 0.
            int length = 0;
            foreach (int page in entryPages)
            {
                length += Math.Max(0, Math.Min(pageSize, m_listing.RowCount - (page * pageSize)));
            }

            int[] entryIds = new int[length];
            length = 0;
            foreach (int page in entryPages)
            {
                int startRow = 1 + page * pageSize;
                // endRow is clipped to RowCount, so the last page stops early, and a page past the
                // end yields no IDs, which matches the count above.
                int endRow = Math.Min(startRow + pageSize - 1, m_listing.RowCount);

                for (int i = startRow; i <= endRow; i++)
                {
                    try
                    {
                        // Shortcut rows contribute the shortcut's own ID, not its target. IDs
                        // follow the order of entryPages, and a page listed twice is copied twice.
                        int id = (int)m_listing.GetDatum(i, SystemColumn.EntryID);
                        entryIds[length] = id;
                        length++;
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                }
            }

            return entryIds;

        }

        /// <summary>
        /// Get Entry IDs from entryPages, isFolder Listing
        /// </summary>
        /// <param name="entryPages"></param>
        /// <param name="isFolder"></param>
        /// <param name="listingID"></param>
        /// <param name="seesion"></param>
        /// <param name="lsort"></param>
        /// <returns></returns>
        public static int[] GetEntryIDFromPages(string repoName, int[] entryPages, int isFolder, string listingID, HttpSessionState seesion, ListSortingType lsort)
        {
            /*
             *isFolder 
             Search Listing -> 0
             Folder Listing -> 1
             Library Listing -> 2
             */
            WAMEntryListing listing;
            // The isFolder value picks the listing source: 0 looks up an existing search listing,
            // 1 a folder listing and 2 a library listing. Any other value returns null.
            switch (isFolder)
            {
                case 0:
                    listing = WAMSearchListing.GetListingForSearch(listingID, seesion);
                    break;
                case 1:
                    // Removes any stored browse listing under the key repoName_folderId_sortValue
                    // before a listing is added again for the same folder and sort. listingID must
                    // parse as an integer here, or int.Parse throws.
                    WAMFolderListing.RemoveListingForBrowse(repoName + "_" + int.Parse(listingID) + "_" + (int)lsort, System.Web.HttpContext.Current.Session);
                    listing = WAMFolderListing.AddListingForBrowse(repoName, int.Parse(listingID), System.Web.HttpContext.Current.Session, 0, lsort);
                    break;
                case 2:
                    // listingID is again parsed as a folder ID, and this case uses the session
                    // passed in.
                    listing = WAMLibraryListing.AddListingForBrowse(repoName, int.Parse(listingID), seesion, 0, lsort, false, true);
                    break;
                default:
                    return null;
            }
            return listing.GetEntryIDs(entryPages);
        }


        // INNER CLASSES ----------------------
        /// <summary>
        /// row representing an entry of any type
        /// can be created manually, or from a listing
        /// </summary>
        public class Row : WAMListing<WAMEntryListing.Row>.Row
        {
            // keys
            protected const string keyID = "ID";
            /// <summary>
            /// These strings are the keys under which the row stores its values. Some keys differ
            /// from their constant's name: keyIsCheckedOutByCurrentUser stores under "IsOwner" and
            /// keyParentFolderId under "ParentID".
            /// </summary>
            protected const string keyName = "Name";
            protected const string keyExtension = "Extension";
            protected const string keyLocked = "Locked";
            protected const string keyTemplateID = "TemplateID";
            protected const string keyCheckedOut = "CheckedOut";
            protected const string keyIsShortcut = "IsShortcut";
            protected const string keyIsDocument = "IsDocument";
            protected const string keyIsFolder = "IsFolder";
            protected const string keyIsRecordFolder = "IsRecordFolder";
            protected const string keyIsRecordSeries = "IsRecordSeries";
            protected const string keyIsRecycled = "IsRecycled";
            protected const string keyShortcutTgtID = "ShortcutTgtID";
            protected const string keyHasImage = "HasImage";
            protected const string keyHasText = "HasText";
            protected const string keyPermissionString = "PermissionsString";
            protected const string keyTemplateColor = "TemplateColor";
            protected const string keyDefaultVolumeID = "DefaultVolumeID";
            protected const string keyDefaultVolumeName = "DefaultVolumeName";
            protected const string keyLastDate = "LastDate";
            protected const string keyTemplateName = "TemplateName";
            protected const string keyIsVersioned = "IsVersioned";
            protected const string keyIsCheckedOutByCurrentUser = "IsOwner";
            protected const string keyParentFolderId = "ParentID";
            protected const string keyEdocModifyTime = "EdocModifyTime";
            protected const string keyETag = "ETag";
            protected const string keyFolderIsVersioned = "FolderIsVersioned";

            #region Properties

            /// <summary>
            /// The cast throws if the ID was never set. Both filling constructors set it.
            /// </summary>
            public int ID { get { return (int)this[keyID]; } }
            /// <summary>
            /// A missing key reads as false. Document rows never set keyIsFolder.
            /// </summary>
            public bool IsFolder { get { return ContainsKey(keyIsFolder) && (bool)this[keyIsFolder]; } }
            public bool IsShortcut { get { return ContainsKey(keyIsShortcut) && (bool)this[keyIsShortcut]; } }

            /// <summary>
            /// Reads 0 when no parent was set. Neither filling constructor sets this key, so only
            /// the setter fills it.
            /// </summary>
            public int ParentFolderId
            {
                get
                {
                    if (!ContainsKey(keyParentFolderId))
                        return 0;
                    else
                        return (int)this[keyParentFolderId];
                }
                set
                {
                    this[keyParentFolderId] = value;
                }
            }

            #endregion

            #region Constructor
            /// <summary>
            /// initialize as empty row
            /// </summary>
            protected Row()
            {

            }


            /// <summary>
            /// beginning of a constructor where the entry object is given. this is common code
            /// for EntryListing/SearchListing/other classes which use this
            /// </summary>
            /// <param name="repoName"></param>
            /// <param name="entry"></param>
            public Row(string repoName, EntryInfo entry)
            {
                // Builds the row from a fully opened entry, which costs more repository calls than
                // reading listing columns.
                Init(repoName, entry);
            }

            protected void Init(string repoName, EntryInfo entry)
            {
                // The root folder has ID 1 and an empty name, so a backslash is stored as its
                // name.
                if (entry.Id == 1) // special case for root folder, since its name is empty
                {
                    this[keyID] = entry.Id;
                    this[keyName] = @"\";
                }
                else
                {
                    this[keyID] = entry.Id;
                    this[keyName] = entry.Name;
                }

                WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject(System.Web.HttpContext.Current.Session);
                WAMRepository repo = session.ConnectionManager.GetRepositoryByName(repoName, false, "", "");
                // The locked flag comes from the entry as passed in, before any shortcut is
                // resolved below.
                if (entry.IsLocked)
                    this[keyLocked] = true;

                // Follows chains of shortcuts until a non-shortcut is reached. keyShortcutTgtID
                // ends as the final target's ID, while keyID and keyName keep the values of the
                // entry that was passed in.
                while (entry.EntryType == EntryType.Shortcut)
                {
                    this[keyIsShortcut] = true;
                    ShortcutInfo shortcut = entry as ShortcutInfo;
                    entry = repo.OpenEntries.GetEntry(shortcut.TargetId, OpenOption.UseCached, ShortcutOption.FollowShortcut);
                    this[keyShortcutTgtID] = entry.Id;
                }

                // Every entry type except Document is stored as a folder, including record series.
                if (entry.EntryType == EntryType.Document)
                {
                    this[keyIsDocument] = true;
                    DocumentInfo mydoc = (DocumentInfo)entry;

                    // When reading the extension throws, the exception is ignored and the key is
                    // left unset.
                    try
                    {
                        this[keyExtension] = mydoc.Extension;
                    }
                    catch { }
                    // The checked-out keys are written only when the document is checked out.
                    // Otherwise both stay unset. keyCheckedOut records whether the document is
                    // persistently locked.
                    if (mydoc.IsCheckedOut)
                    {
                        this[keyCheckedOut] = mydoc.IsPersistentlyLocked;
                        PersistentLock pl = mydoc.PersistentLock;
                        // Ownership is decided by comparing the lock owner's SID with the SID of
                        // the repository's trustee.
                        if (mydoc.IsPersistentlyLocked && pl.Owner == repo.TrusteeInfo.Sid)
                        {
                            this[keyIsCheckedOutByCurrentUser] = true;
                        }
                        else
                        {
                            this[keyIsCheckedOutByCurrentUser] = false;
                        }
                    }
                    // HasImage and HasText are true when the statistics report at least one image
                    // page or text page.
                    DocumentStatistics stats = mydoc.GetStatistics();
                    this[keyHasImage] = stats.ImagePageCount > 0;
                    this[keyHasText] = stats.TextPageCount > 0;
                    this[keyIsVersioned] = mydoc.IsUnderVersionControl;
                }
                else
                {
                    this[keyIsFolder] = true;
                    this[keyIsRecordSeries] = entry.EntryType == EntryType.RecordSeries;

                    //query for record folder information
                    Obnevio.RepositoryAccess.FolderInfo myFolder = entry as Obnevio.RepositoryAccess.FolderInfo;
                    // Entries that are not FolderInfo get no volume, record-folder or versioning
                    // keys.
                    if (myFolder != null)
                    {
                        if (!string.IsNullOrEmpty(myFolder.VolumeName))
                        {
                            // The volume name is resolved to an ID and a name through the
                            // repository's volume cache. With no volume name, the row stores -1
                            // and an empty name.
                            Obnevio.RepositoryAccess.VolumeInfo vol = repo.VolumeCache.GetVolumeInfo(myFolder.VolumeName, myFolder.Session);
                            this[keyDefaultVolumeID] = vol.Id;
                            this[keyDefaultVolumeName] = vol.Name;
                        }
                        else
                        {
                            this[keyDefaultVolumeID] = -1;
                            this[keyDefaultVolumeName] = "";
                        }
                        this[keyIsRecordFolder] = myFolder.IsRecordFolder;
                        this[keyFolderIsVersioned] = myFolder.AutoVersionChildren;
                    }
                }
                // Rights, dates and ETag are read after shortcut resolution, so they describe the
                // target entry.
                this[keyPermissionString] = getPermissionstring(entry.GetEffectiveRights());
                this[keyLastDate] = entry.LastModifiedTime;


                if (entry.EntryType == EntryType.Document)
                {
                    this[keyEdocModifyTime] = ((DocumentInfo)entry).ElecDocumentLastModifiedUtc;
                }
                this[keyETag] = entry.ETag;

                // Template keys are set only when the name is not blank and the template lookup
                // returns a value. A template without a color stores the BGR value of a default
                // LfColor.
                if (!string.IsNullOrWhiteSpace(entry.TemplateName))
                {
                    var template = Template.GetInfo(entry.TemplateName, entry.Session);
                    if (template != null)
                    {
                        this[keyTemplateID] = template.Id;
                        this[keyTemplateColor] = template.Color.GetValueOrDefault().ToBgr();
                        this[keyTemplateName] = template.Name;
                    }
                }
            }

            /// <summary>
            /// Returns a fixed 60-character string: for each of 20 rights, in the order below, its
            /// 3-character token or "---". HasAll needs every bit of the flag. For example,
            /// Browse|Read alone gives "BrsRea" followed by 18 "---" slots.
            /// </summary>
            internal static string getPermissionstring(Obnevio.RepositoryAccess.EntryRights rights)
            {
                string temp = "";
                temp += (EnumHelper.HasAll(rights, EntryRights.Browse) ? "Brs" : "---");
                temp += (EnumHelper.HasAll(rights, EntryRights.Read) ? "Rea" : "---");
                temp += (EnumHelper.HasAll(rights, EntryRights.ModifyContent) ? "MCn" : "---");
                temp += (EnumHelper.HasAll(rights, EntryRights.AddDocument) ? "ADa" : "---");
                temp += (EnumHelper.HasAll(rights, EntryRights.Delete) ? "Del" : "---");
                temp += (EnumHelper.HasAll(rights, EntryRights.Rename) ? "Ren" : "---");
                temp += (EnumHelper.HasAll(rights, EntryRights.SetEntryACL) ? "DPg" : "---");
                temp += (EnumHelper.HasAll(rights, EntryRights.ModifyStamps) ? "SAn" : "---");
                temp += (EnumHelper.HasAll(rights, EntryRights.ModifyAnnotations) ? "Ann" : "---");
                temp += (EnumHelper.HasAll(rights, EntryRights.Redact) ? "Red" : "---");
                temp += (EnumHelper.HasAll(rights, EntryRights.EditDocumentAnnotation) ? "WMe" : "---");
                temp += (EnumHelper.HasAll(rights, EntryRights.CreateDocument) ? "CrD" : "---");
                temp += (EnumHelper.HasAll(rights, EntryRights.CreateSubfolders) ? "CrF" : "---");
                temp += (EnumHelper.HasAll(rights, EntryRights.ModifyEntryAuditReasons) ? "RAc" : "---");
                temp += (EnumHelper.HasAll(rights, EntryRights.AddEntryAccessAuditReasons) ? "WAc" : "---");
                temp += (EnumHelper.HasAll(rights, EntryRights.ChangeOwner) ? "COw" : "---");
                temp += (EnumHelper.HasAll(rights, EntryRights.EditSearchableDocumentText) ? "SRD" : "---");
                temp += (EnumHelper.HasAll(rights, EntryRights.FreezeEntry) ? "Frz" : "---");
                temp += (EnumHelper.HasAll(rights, EntryRights.ExportEventTemplates) ? "EvT" : "---");
                temp += (EnumHelper.HasAll(rights, EntryRights.CloseVolume) ? "Cls" : "---");
                return temp;
            }

            /// <summary>
            /// Fills the row from the listing's column values for row i without opening the entry.
            /// This is cheaper than Init but depends on the columns added in AddBaseParameters.
            /// </summary>
            public Row(string repoName, int i, WAMEntryListing myListing)
                : base(repoName, i, myListing)
            {
                EntryListingBase l = myListing.m_listing;

                int id = (int)l.GetDatum(i, SystemColumn.EntryID);
                int templateID = (int)l.GetDatum(i, SystemColumn.EntryTemplateID);
                string name = l.GetDatumAsString(i, SystemColumn.EntryName);
                string ext = l.GetDatumAsString(i, SystemColumn.ExtensionOfName);
                object template = l.GetDatum(i, SystemColumn.TemplateID);
                string checkedOutBy = l.GetDatumAsString(i, SystemColumn.TrusteeName);
                object templateColor = l.GetDatum(i, SystemColumn.TemplateColor);
                // The rights column is cast straight to EntryRights and becomes the token string
                // later.
                EntryRights permstring = (EntryRights)l.GetDatum(i, SystemColumn.EffectiveUserRights);
                DateTime lastDate = (DateTime)l.GetDatum(i, SystemColumn.LastModifiedDate);
                object templateName = l.GetDatum(i, SystemColumn.TemplateName);
                bool? isVersioned = (bool?)l.GetDatum(i, SystemColumn.VersionControlled);
                int? versionNumber = (int?)l.GetDatum(i, SystemColumn.VersionNumber);
                bool? hasImage = (bool?)l.GetDatum(i, SystemColumn.HasImage);
                bool? hasText = (bool?)l.GetDatum(i, SystemColumn.HasText);
                int? shortcutTarget = (int?)l.GetDatum(i, SystemColumn.PageCount);
                bool? isFolderVersioned = (bool?)l.GetDatum(i,SystemColumn.AutoVersionChildren);
                object lastModifiedUtc = l.GetDatum(i, SystemColumn.ElecDocLastModifiedUtc);
                EntryType entryType = (EntryType)l.GetDatum(i, SystemColumn.EntryType);
                // For documents, keyEdocModifyTime takes the EdocCreationDate column, with
                // DateTime.MinValue when it is null, and converts it with ToUniversalTime.
                if ((int)entryType == (int)EntryType.Document)
                {
                    var edocModifiedTime = (DateTime)(l.GetDatum(i, SystemColumn.EdocCreationDate) ?? DateTime.MinValue);
                    this[keyEdocModifyTime] = edocModifiedTime.ToUniversalTime();
                }
                LockType lockType = (LockType)l.GetDatum(i, SystemColumn.Lock);
                this[keyID] = id;
                this[keyName] = name;
                this[keyExtension] = ext;
                // Locked is true only for a persistent lock. Other lock types read as false.
                this[keyLocked] = lockType == LockType.PersistentLock;
                // A template value that is not an int is stored as 0, and a null color is stored
                // as 0.
                this[keyTemplateID] = template is int ? template : 0;
                // The raw template name is passed to MetadataHandler.GetDisplayName, and a null
                // result becomes an empty string.
                this[keyTemplateName] = HttpHandlers.MetadataHandler.GetDisplayName(templateName != null ? templateName.ToString() : null, repoName, HttpHandlers.MetadataHandler.PropertyType.TEMPLATE) ?? "";
                this[keyTemplateColor] = (templateColor == null ? 0 : ((LfColor)templateColor).ToBgr());
                // Checked out means the trustee name column is non-empty. Unlike Init, ownership
                // is then decided by comparing that name with the session's user name, not by SID.
                this[keyCheckedOut] = !String.IsNullOrEmpty(checkedOutBy);
                if (!String.IsNullOrEmpty(checkedOutBy))
                {
                    WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject(System.Web.HttpContext.Current.Session);
                    WAMRepository repo = session.ConnectionManager.GetRepositoryByName(repoName, false, "", "");
                    if (checkedOutBy == repo.Session.UserName)//Checked Out By Me
                    {
                        this[keyIsCheckedOutByCurrentUser] = true;
                    }
                    else
                    {
                        this[keyIsCheckedOutByCurrentUser] = false;
                    }
                }
                else { this[keyIsCheckedOutByCurrentUser] = false; }
                this[keyPermissionString] = getPermissionstring(permstring);

                // For shortcuts, id and entryType are replaced by the target's values taken from
                // the listing columns, so the branch below describes the target. keyID was already
                // set to the shortcut's own ID above.
                if ((int)entryType == (int)EntryType.Shortcut)
                {
                    id = (int)l.GetDatum(i, SystemColumn.EntryTargetID);
                    entryType = (EntryType)l.GetDatum(i, SystemColumn.EntryTargetType);

                    this[keyIsShortcut] = true;
                    this[keyShortcutTgtID] = id;
                }
                // Document rows copy the nullable versioning and page flags as read. Every other
                // type, including record series, is stored as a folder.
                if ((int)entryType == (int)EntryType.Document)
                {
                    this[keyIsDocument] = true;
                    this[keyIsVersioned] = isVersioned;
                    this[keyHasImage] = hasImage;
                    this[keyHasText] = hasText;
                }
                else
                {
                    this[keyIsFolder] = true;
                    this[keyIsRecordFolder] = (versionNumber ?? 0) > 0;//if it has a version number it's a record folder
                    this[keyIsRecordSeries] = entryType == EntryType.RecordSeries;
                    this[keyFolderIsVersioned] = isFolderVersioned;
                }

                // Only a recycle status of exactly 2 sets keyIsRecycled. Any other status leaves
                // the key unset.
                if ((int)l.GetDatum(i, SystemColumn.EntryRecycleStatus) == 2)
                    this[keyIsRecycled] = true;

                // keyETag stores the ElecDocLastModifiedUtc column value, which may be null.
                this[keyETag] = lastModifiedUtc;
                this[keyLastDate] = lastDate;
            }
            #endregion
        }
    }
}
