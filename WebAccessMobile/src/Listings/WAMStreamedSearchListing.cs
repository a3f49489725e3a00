/*
 * Serves search results one page at a time by turning each ranked search hit into a listing row.
 * AddBaseParameters chooses the system columns to fetch and maps a ListSortingType to a sort
 * column and direction. GetPage sizes the request by device type, reads that page's hits from the
 * search and builds a Row for each one. Each Row copies the hit's fields into keyed values and,
 * when there is a first context hit, its hit type, page, annotation, highlight offsets and display
 * text. RowCount always reports 0 and Initialized always reports true, whatever the listing's
 * state.
 */
using Obnevio.WebAccessMobileCommon.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileResources;
using System.Text.RegularExpressions;
using System.Web.SessionState;


namespace Obnevio.WebAccessMobile.Listings
{
    [Serializable]
    public class WAMStreamedSearchListing : WAMSearchListing
    {
        /// <summary>
        /// Handed to every Row built in GetPage: when false, each row also opens the full entry
        /// through the session's repository connection, and when true, the row holds only the data
        /// carried by the hit.
        /// </summary>
        public bool prevent { get; set; }

        public WAMStreamedSearchListing(string repoName, Search search, HttpSessionState session, ListSortingType lsort)
            : base(repoName, search, session, lsort)
        {
        }

        /// <summary>
        /// Fixed at 0; GetPage reports each page's row total through TotalRows.
        /// </summary>
        public override int RowCount
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Columns are added before the sort is set, and every sort column used below is among
        /// them.
        /// </summary>
        protected override void AddBaseParameters(EntryListingBaseSettings lParams, ListSortingType lsort)
        {
            lParams.AddColumn(SystemColumn.Creator);
            lParams.AddColumn(SystemColumn.EntryId);
            lParams.AddColumn(SystemColumn.FullPath);
            lParams.AddColumn(SystemColumn.HasImage);
            lParams.AddColumn(SystemColumn.IsDocument);
            lParams.AddColumn(SystemColumn.Id);
            lParams.AddColumn(SystemColumn.Extension);
            lParams.AddColumn(SystemColumn.TemplateColor);
            lParams.AddColumn(SystemColumn.EntryName);
            lParams.AddColumn(SystemColumn.HasText);
            lParams.AddColumn(SystemColumn.TemplateFieldValues);
            lParams.AddColumn(SystemColumn.TemporaryForWorkflow);
            lParams.AddColumn(SystemColumn.ExtensionHidden);
            lParams.AddColumn(SystemColumn.IsShortcut);
            lParams.AddColumn(SystemColumn.IsFolder);
            lParams.AddColumn(SystemColumn.VolumeName);
            lParams.AddColumn(SystemColumn.TemplateName);
            lParams.AddColumn(SystemColumn.PageCount);
            lParams.AddColumn(SystemColumn.LockedReason);
            lParams.AddColumn(SystemColumn.IsLocked);
            lParams.AddColumn(SystemColumn.LockTimeUtc);
            lParams.AddColumn(SystemColumn.LastModifierName);
            lParams.AddColumn(SystemColumn.IsRecordSeries);
            lParams.AddColumn(SystemColumn.TemplateId);
            lParams.AddColumn(SystemColumn.CreationTimeUtc);
            lParams.AddColumn(SystemColumn.LastModifiedTimeUtc);

            // An unmatched lsort falls to the default, which equals Name_Asc. For example,
            // LastModified_Desc sorts by LastModifiedTimeUtc, newest first.
            switch (lsort)
            {
                case ListSortingType.Name_Asc:
                    lParams.SetSortColumn(SystemColumn.EntryName);
                    lParams.SortDirection = SortDirection.Ascending;
                    break;
                case ListSortingType.Name_Desc:
                    lParams.SetSortColumn(SystemColumn.EntryName);
                    lParams.SortDirection = SortDirection.Descending;
                    break;
                case ListSortingType.LastModified_Asc:
                    lParams.SetSortColumn(SystemColumn.LastModifiedTimeUtc);
                    lParams.SortDirection = SortDirection.Ascending;
                    break;
                case ListSortingType.LastModified_Desc:
                    lParams.SetSortColumn(SystemColumn.LastModifiedTimeUtc);
                    lParams.SortDirection = SortDirection.Descending;
                    break;
                case ListSortingType.TemplateName_Asc:
                    lParams.SetSortColumn(SystemColumn.TemplateName);
                    lParams.SortDirection = SortDirection.Ascending;
                    break;
                case ListSortingType.TemplateName_Desc:
                    lParams.SetSortColumn(SystemColumn.TemplateName);
                    lParams.SortDirection = SortDirection.Descending;
                    break;
                case ListSortingType.CreationDate_Asc:
                    lParams.SetSortColumn(SystemColumn.CreationTimeUtc);
                    lParams.SortDirection = SortDirection.Ascending;
                    break;
                case ListSortingType.CreationDate_Desc:
                    lParams.SetSortColumn(SystemColumn.CreationTimeUtc);
                    lParams.SortDirection = SortDirection.Descending;
                    break;
                default:
                    lParams.SetSortColumn(SystemColumn.EntryName);
                    lParams.SortDirection = SortDirection.Ascending;
                    break;
            }

            // Always feed the searchlisting grouped by entry type.
            lParams.GroupByEntryType = true;
        }

        /// <summary>
        /// Returns a page of rows built from the ranked search hits of the current search.
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <returns></returns>
        public override WAMListing<WAMEntryListing.Row>.Page GetPage(int pageIndex)
        {
            //get list of ranked search hits from this.Search; Only get current page. 
            int requestCount = PAGE_SIZE;
            // Devices other than computers get 20 rows per page, and computers get PAGE_SIZE. The
            // same count scales the offset, so page 2 on a phone starts at hit 40.
            if (WAMConnectionManager.GetDeviceType(System.Web.HttpContext.Current.Request) != (int)Obnevio.WebAccessMobile.Model.DeviceType.Computer)
                requestCount = 20;
            // The list is pre-filled with requestCount null slots, because capacity alone gives no
            // indexable items, and the loop below reads searchHits[i] after the call.
            List<RankedSearchHit> searchHits = new List<RankedSearchHit>(requestCount);
            for (int i = 0; i < requestCount; i++)
            {
                searchHits.Add(null);
            }
            // The returned count is used both as the page's TotalRows and as the number of slots
            // read back from searchHits.
            int count = this.m_search.GetRankedSearchHits(searchHits, 0, pageIndex * requestCount, requestCount, RankedSearchHitOptions.IncludeContextHits);
            WAMListing<WAMEntryListing.Row>.Page page = new Page() { TotalRows = count, Rows = new List<WAMEntryListing.Row>() };
            RankedSearchHit hit;

            //check command and if there's specialized matching
            bool useTemplate = false;
            // True when the command holds text wrapped in "{[" and "]}", such as "{[Invoice]}", or
            // contains the "{LF:templateid=" token. The result is passed to every row.
            useTemplate = Regex.IsMatch(this.m_search.Command, @"{\[.*\]}");
            useTemplate = useTemplate || this.m_search.Command.Contains("{LF:templateid=");


            for (int i = 0; i < count; i++)
            {
                hit = searchHits[i];

                // Every row receives this listing's prevent flag, so all rows on a page are built
                // the same way.
                page.Rows.Add(new Row(this.repoName, hit, this.prevent, useTemplate));
            }
            // Mark the page as streamed; all other fields are handled client-side.
            page["Streamed"] = true;

            // The page carries the "Streamed" flag alongside its rows and TotalRows.
            return page;
        }

        /// <summary>
        /// Fixed at true, so callers never wait on this listing to finish initializing.
        /// </summary>
        public override bool Initialized
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// A class that handles the creation of a row from a ranked search hit
        /// </summary>
        public class Row : WAMEntryListing.Row
        {
            /// <summary>
            /// Keys for hit-specific values, stored next to the keys inherited from
            /// WAMEntryListing.Row.
            /// </summary>
            public const string keyHitCount = "HitCount";
            public const string keyFirstHit = "FirstHit";
            public const string keyFirstHitContext = "FirstHitContext";
            public const string keyFirstHitPageNum = "FirstHitPageNum";
            public const string keyAnnID = "AnnId";
            public const string keyHitType = "HitType";
            public const string keyHitTypeRaw = "HitTypeRaw";
            public const string keyFirstHighlightStart = "FirstHighlightStart";
            public const string keyFirstHighlightLength = "FirstHighlightLength";
            public const string keySecondHighlightStart = "SecondHighlightStart";
            public const string keySecondHighlightLength = "SecondHighlightLength";

            /// <summary>
            /// Passes straight to the base constructor, without hit data.
            /// </summary>
            public Row(string repoName, EntryInfo entry) : base(repoName, entry)
            {

            }

            /// <summary>
            /// Passes straight to the base constructor, without hit data.
            /// </summary>
            public Row(string repoName, int i, WAMEntryListing myListing) : base (repoName, i, myListing)
            {

            }

            /// <summary>
            /// Constructor for the row that takes in the base search hit from which the data is parsed into a row.
            /// </summary>
            /// <param name="repoName">Name of repository</param>
            /// <param name="hit">base search hit from which a ranked search hit is stored.</param>
            public Row(string repoName, RankedSearchHit hit, bool prevent, bool usetemplate = false)
            {
                // A null hit ends construction here, so the row gets none of the values below.
                if (hit == null)
                    return;
                // Init runs first so that the hit values set afterwards replace whatever Init
                // stored under the same keys, such as ID and Name.
                if (!prevent)
                {
                    // Depends on HttpContext.Current, so this path only works during a web request
                    // with a session.
                    WebAccessMobileSession wamSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                    WAMRepository wamRepo = wamSession.ConnectionManager.GetRepositoryByName(repoName, false);
                    // The entry is opened with the cached option and returned as a shortcut rather
                    // than followed to its target.
                    EntryInfo entry = wamRepo.OpenEntries.GetEntry(hit.EntryId, OpenOption.UseCached, ShortcutOption.ReturnShortcut);
                    Init(repoName, entry);
                }

                //most importantly
                this[keyID] = hit.EntryId;
                this[keyName] = hit.Name;


                // These are all system column identifiers that get retrieved by the search cache.
                this[keyIsShortcut] = hit.EntryType == EntryType.Shortcut;
                // Exactly one of the four type flags is true when the hit's type is one of these
                // four, and all four are false for any other type.
                this[keyIsDocument] = hit.EntryType == EntryType.Document;
                this[keyIsFolder] = hit.EntryType == EntryType.Folder;
                this[keyIsRecordSeries] = hit.EntryType == EntryType.RecordSeries;
                this[keyTemplateID] = hit.TemplateId;
                this[keyLastDate] = hit.LastModifiedTimeUtc;
                this[keyExtension] = hit.Extension;
                // Derived from the page count: a hit with 0 pages gets false, and one with 3 pages
                // gets true.
                this[keyHasImage] = hit.PageCount > 0;
                this[keyHasText] = hit.HasText;
                this[keyTemplateColor] = hit.TemplateColor;
                this[keyHitCount] = hit.ContextHitCount;
                // The hit type becomes a string label: NoteHit is labelled "StickyNoteHit", and
                // any type not named in the chain becomes "ContextHit".
                if (hit.FirstContextHit != null)
                {
                    // Frontload the data from the first context hit.
                    if (hit.FirstContextHit.HitType == Obnevio.RepositoryAccess.HitType.NameHit)
                        this[keyHitType] = "NameHit";
                    else if (hit.FirstContextHit.HitType == Obnevio.RepositoryAccess.HitType.FieldHit)
                        this[keyHitType] = "FieldHit";
                    else if (hit.FirstContextHit.HitType == Obnevio.RepositoryAccess.HitType.CalloutHit)
                        this[keyHitType] = "CalloutHit";
                    else if (hit.FirstContextHit.HitType == Obnevio.RepositoryAccess.HitType.TextboxHit)
                        this[keyHitType] = "TextboxHit";
                    else if (hit.FirstContextHit.HitType == Obnevio.RepositoryAccess.HitType.NoteHit)
                        this[keyHitType] = "StickyNoteHit";
                    else
                        this[keyHitType] = "ContextHit";
                    // The enum value is kept next to the label, so both forms are available to the
                    // client.
                    this[keyHitTypeRaw] = hit.FirstContextHit.HitType;

                    // Parsed the pieces etc.
                    this[keyFirstHitPageNum] = hit.FirstContextHit.PageNumber;
                    // The page number, annotation id and both highlight ranges are copied as they
                    // are; name hits reset the highlights below.
                    this[keyAnnID] = hit.FirstContextHit.AnnotationId;
                    this[keyFirstHighlightStart] = hit.FirstContextHit.Highlight1Offset;
                    this[keyFirstHighlightLength] = hit.FirstContextHit.Highlight1Length;
                    this[keySecondHighlightStart] = hit.FirstContextHit.Highlight2Offset;
                    this[keySecondHighlightLength] = hit.FirstContextHit.Highlight2Length;

                    // The raw context is always stored here, while FirstHit gets the display text
                    // chosen below.
                    this[keyFirstHitContext] = hit.FirstContextHit.Context;
                    // Name hits show the entry name title without highlights.
                    if (hit.FirstContextHit.HitType == Obnevio.RepositoryAccess.HitType.NameHit)
                    {
                        // Name hits show a localized title instead of the context, and all four
                        // highlight values are reset to 0, overriding the values copied above.
                        this[keyFirstHit] = StringTable.GetString("ENTRY_NAME_TITLE");
                        this[keyFirstHighlightStart] = 0;
                        this[keyFirstHighlightLength] = 0;
                        this[keySecondHighlightStart] = 0;
                        this[keySecondHighlightLength] = 0;
                    }
                    // Handles concise version of first context if no text available
                    else if (String.IsNullOrWhiteSpace(hit.FirstContextHit.Context))
                    {
                        // With blank context, only field hits get display text, namely the field
                        // name; other hit types leave FirstHit unset.
                        if (hit.FirstContextHit.HitType == Obnevio.RepositoryAccess.HitType.FieldHit)
                            this[keyFirstHit] = hit.FirstContextHit.FieldName;
                    }
                    else
                    {
                        // Normal case: the context text itself is displayed.
                        this[keyFirstHit] = hit.FirstContextHit.Context;
                    }
                }
                else
                {
                    // Without a first context hit, the row shows a localized message and is
                    // labelled "DefaultHit", and no page, annotation or highlight keys are set.
                    this[keyFirstHit] = StringTable.GetString("NO_CONTEXT_HITS_AVAILABLE");
                    this[keyHitType] = "DefaultHit";
                }
            }
        }
    }
}
