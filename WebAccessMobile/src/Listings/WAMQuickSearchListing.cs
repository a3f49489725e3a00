/*
 * Runs a quick search over one repository and adds, to each result row, a description of where the
 * search matched. The constructor stores the search string and the name, field and annotation
 * flags, and resolves the repository again. GetPage works like the base paging, except that it
 * checks the search command for template criteria once per page and passes that flag to every row.
 * Each Row first counts the entry's context hits, and if there are any, copies the first hit's
 * text, page and highlight ranges. With no context hits, it reports a field value hit, a name hit,
 * or a default field hit, and can add a template marker.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileResources;
using Obnevio.WebAccessMobileCommon;
using System.Text.RegularExpressions;
using System.Web.SessionState;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using System.Web;


namespace Obnevio.WebAccessMobile.Listings
{
    [Serializable]
    public class WAMQuickSearchListing : WAMSearchListing
    {
        string m_searchString;
        bool m_searchNames;
        bool m_searchFields;
        bool m_searchAnnots;

        public WAMQuickSearchListing(string repoName, Search search, string searchString, bool searchNames, bool searchFields, bool searchAnnots, HttpSessionState session, ListSortingType lsort)
            : base(repoName, search, session, lsort)
        {
            m_searchString = searchString;
            m_searchNames = searchNames;
            m_searchFields = searchFields;
            m_searchAnnots = searchAnnots;
            WebAccessMobileSession wamSession = WebAccessMobileSession.GetSessionObject(session);
            // The repository is resolved again here after the base constructor has run.
            repo = wamSession.ConnectionManager.GetRepositoryByName(repoName);
        }

        public string SearchString { get { return m_searchString; } }
        public bool SearchNames { get { return m_searchNames; } }
        public bool SearchFields { get { return m_searchFields; } }
        public bool SearchAnnotations { get { return m_searchAnnots; } }

        /// <summary>
        /// The base paging path always builds rows without the template marker.
        /// </summary>
        protected override WAMListing<WAMEntryListing.Row>.Row CreateRow(string repoName, int i)
        {
            return new WAMQuickSearchListing.Row(repoName, i, this, false);
        }

        /// <summary>
        /// Passes the per-page template flag from GetPage through to the row.
        /// </summary>
        protected WAMListing<WAMEntryListing.Row>.Row CreateRow(string repoName, int i, bool usetemplate = false)
        {
            return new WAMQuickSearchListing.Row(repoName, i, this, usetemplate);
        }

        public override WAMListing<WAMEntryListing.Row>.Page GetPage(int pageIndex)
        {
            WAMListing<WAMEntryListing.Row>.Page page = new WAMListing<WAMEntryListing.Row>.Page();

            // The lock is on the current request's session, the same object that the base class
            // methods lock.
            lock (System.Web.HttpContext.Current.Session)
            {
                int pageSize = PAGE_SIZE;

                #region ipad
                if (WAMConnectionManager.GetDeviceType(HttpContext.Current.Request) != (int)Obnevio.WebAccessMobile.Model.DeviceType.Computer)
                {
                    pageSize = PAGE_SIZE_IPAD;
                }
                #endregion

                if (m_listing == null)
                {
                    this.CreateInternalListing(m_sort);
                }

                int startRow = (pageIndex * pageSize) + 1;
                int endRow = Math.Min(startRow + pageSize - 1, m_listing.RowCount);

                page.TotalRows = m_listing.RowCount;

                if (startRow > m_listing.RowCount)
                {
                    page.Rows = new List<WAMEntryListing.Row>();
                    return page;
                }

                if (m_listing.RowCount != 0)
                    m_listing.GetRowsData(startRow, pageSize);

                List<WAMEntryListing.Row> rows = new List<WAMEntryListing.Row>();
                bool template = false;
                // The flag is true when the command has a "{[" … "]}" bracket pattern or contains
                // "{LF:templateid=", such as a command with "{LF:templateid=5}".
                template = Regex.IsMatch(m_search.Command, @"{\[.*\]}");
                template |= m_search.Command.Contains(@"{LF:templateid=");
                for (int i = startRow; i <= endRow; ++i)
                {
                    try
                    {
                        rows.Add(this.CreateRow(repoName, i, template) as WAMEntryListing.Row);
                    }
                    catch (Exception e)
                    {
                    }
                }

                // The cache is cleared only after every row in the range has read its data,
                // including its context hit count.
                m_listing.ClearCache();

                page.Rows = rows;
            }
            return page;
        }


        #region inner class Row
        public class Row : WAMEntryListing.Row
        {
            /// <summary>
            /// These keys are added to the row's dictionary on top of the keys that the
            /// WAMEntryListing row sets.
            /// </summary>
            const string keyFirstHighlightStart = "FirstHighlightStart";
            const string keyFirstHighlightLength = "FirstHighlightLength";
            const string keySecondHighlightStart = "SecondHighlightStart";
            const string keySecondHighlightLength = "SecondHighlightLength";
            const string keyHitTypeRaw = "HitTypeRaw";
            const string keyHitCount = "HitCount";
            const string keyFirstHit = "FirstHit";
            const string keyFirstHitContext = "FirstHitContext";
            const string keyFirstHitPageNum = "FirstHitPageNum";
            const string keyAnnID = "AnnId";
            const string keyHitType = "HitType";
            
            public Row(string repoName, int i, WAMQuickSearchListing myListing, bool usetemplate = false)
                : base(repoName, i, (WAMEntryListing)myListing)
            {
                WAMQuickSearchListing quickSearch = myListing;
                SearchResultListing listing = quickSearch.m_listing as SearchResultListing;
                string searchstring = quickSearch.m_searchString;
                bool fieldhit = quickSearch.m_searchFields;
                bool namehit = quickSearch.m_searchNames;
                try
                {
                    int hitCount;
                    // The context hit listing for row i is disposed as soon as its count has been
                    // read; only the count is kept.
                    using (var contextHits = listing.GetContextHitListing(i))
                        hitCount = contextHits.ContextHitCount;
                    this[keyHitCount] = hitCount;

                    // AnnId defaults to 0, and stays 0 unless the first context hit provides a
                    // value.
                    this[keyAnnID] = 0;
                    if (hitCount > 0)
                    {
                        try
                        {
                            // Asks for the entry's own context hit listing and takes the first row
                            // of its first page as the displayed hit.
                            WAMContextHitListing hitlist = quickSearch.ContextHitsForDocument(repoName, this.ID);
                            WAMContextHitListing.Row contenthitrow = hitlist.GetPage(0).Rows[0];
                            this[keyAnnID] = contenthitrow.AnnID;
                            this[keyFirstHit] = contenthitrow.LineText;
                            // FirstHitContext receives the same line text as FirstHit.
                            this[keyFirstHitContext] = contenthitrow.LineText;
                            this[keyFirstHitPageNum] = contenthitrow.PageNumber;
                            this[keyFirstHighlightStart] = contenthitrow.FirstHightlightStart;
                            this[keyFirstHighlightLength] = contenthitrow.FirstHightlightLength;
                            this[keySecondHighlightStart] = contenthitrow.SecondHightlightStart;
                            this[keySecondHighlightLength] = contenthitrow.SecondHightlightLength;
                            this[keyHitType] = contenthitrow.Contents.HitType;
                            this[keyHitTypeRaw] = contenthitrow.Contents.HitTypeRaw;
                        }
                        catch (Exception e)
                        {
                            // If the first hit cannot be read, FirstHit is set to empty and its
                            // page to 0, while HitCount keeps the count read above.
                            this[keyFirstHit] = string.Empty;
                            this[keyFirstHitPageNum] = 0;
                        }
                    }
                    else
                    {
                        WAMContextHitListing.Row fieldValueHitRow = null;
                        if (fieldhit)
                        {
                            // The assignment inside the condition keeps the field hit row, so the
                            // name-hit test below can tell whether a field hit was found.
                            if ((fieldValueHitRow = WAMContextHitListing.Row.FieldValueHitRow(repoName, this.ID, quickSearch.m_search, searchstring)) != null)
                            {
                                this[keyHitType] = "FieldHit";
                                this[keyHitTypeRaw] = HitType.FieldValueHit;
                                WAMContextHitListing.Row.HitContents contents = fieldValueHitRow.Contents;

                                // For example, field "Amount" with value "42" gives "Amount: 42";
                                // a blank or whitespace-only value gives just "Amount".
                                if (!string.IsNullOrWhiteSpace(contents.FieldValue))
                                    this[keyFirstHit] = string.Format("{0}: {1}", contents.FieldName, contents.FieldValue);
                                else
                                    this[keyFirstHit] = string.Format("{0}", contents.FieldName);
                            }
                        }
                        // A name hit is reported only when the search string is not empty, name
                        // searching is on, and no field hit was found.
                        if (!string.IsNullOrEmpty(searchstring) && namehit && fieldValueHitRow == null)
                        {
                            this[keyHitTypeRaw] = HitType.NameHit;
                            this[keyHitType] = "NameHit";
                            this[keyFirstHit] = StringTable.GetString("ENTRY_NAME_TITLE");
                        }
                        else if (fieldValueHitRow == null)
                        {
                            this[keyHitTypeRaw] = HitType.FieldValueHit;
                            this[keyHitType] = "FieldHit";
                            this[keyFirstHit] = "";
                        }

                        if (usetemplate)
                        {
                            // An empty FirstHit becomes the TEMPLATE text alone; a text such as
                            // "Amount: 42" becomes "Amount: 42 , " followed by the TEMPLATE text.
                            this[keyFirstHit] = string.IsNullOrEmpty(this[keyFirstHit].ToString()) ? StringTable.GetString("TEMPLATE") : this[keyFirstHit] + " , " + StringTable.GetString("TEMPLATE");
                        }

                    }

                }
                catch (Exception e)
                {
                    // Any failure while reading the hit information leaves a row with zero hits,
                    // AnnId 0, and the exception message as its FirstHit.
                    this[keyHitCount] = 0;
                    this[keyAnnID] = 0;
                    this[keyFirstHit] = e.Message;
                }
            }
        }
        #endregion 
    }
}
