/*
 * Presents the results of an advanced search as pages of rows, where each row adds context-hit
 * details and, for geographic queries, coordinates to the base entry row. GetPage locks the HTTP
 * session and builds the internal result listing on demand. It works out a 1-based row window from
 * the page index and a device-dependent page size, prefetches that window, then constructs one Row
 * per index. Each Row reads the document's first context hit through ContextHitsForDocument and
 * the rows of WAMContextHitListing, flattening it into keyed values. The query text passed to the
 * constructor decides whether geography is looked up.
 */
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobileResources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.SessionState;

namespace Obnevio.WebAccessMobile.Listings
{
    [Serializable]
    public class WAMAdvancedSearchListing : WAMSearchListing
    {
        /// <summary>
        /// Raw query text kept alongside the Search; only its contents are inspected, to decide
        /// whether rows need geographic data.
        /// </summary>
        string m_searchQuery;

        public WAMAdvancedSearchListing(string repoName, Search search, string searchQuery, HttpSessionState session, ListSortingType lsort)
            : base(repoName, search, session, lsort)
        {
            // Resolves the repository for this listing by name from the connection manager held in
            // the user's web session.
            WebAccessMobileSession webSession = WebAccessMobileSession.GetSessionObject(session);
            repo = webSession.ConnectionManager.GetRepositoryByName(repoName);
            this.m_search = search;
            this.m_searchQuery = searchQuery;
        }

        public string SearchQuery
        {
            get { return m_searchQuery; }
        }

        /// <summary>
        /// True only when the query text contains the literal token "LFGEO:"; a null query yields
        /// false rather than throwing.
        /// </summary>
        public bool NeedToReturnGeoPoint
        {
            get { return SearchQuery?.Contains("LFGEO:") ?? false; }
        }

        protected override WAMListing<WAMEntryListing.Row>.Row CreateRow(string repoName, int i)
        {
            return new Row(repoName, i, this);
        }

        /// <summary>
        /// Three-argument overload used by GetPage so the template flag reaches each Row; the
        /// override above builds rows without the template suffix.
        /// </summary>
        protected WAMListing<WAMEntryListing.Row>.Row CreateRow(string repoName, int i, bool usetemplate = false)
        {
            return new Row(repoName, i, this, usetemplate);
        }

        /// <summary>
        /// Entry row extended with keyed values describing the document's first context hit and,
        /// for geographic queries, its point coordinates and geometry text.
        /// </summary>
        public class Row : WAMEntryListing.Row
        {
            private const string keyHitCount = "HitCount";
            private const string keyFirstHit = "FirstHit";
            private const string keyFirstHitContext = "FirstHitContext";
            private const string keyFirstHitPageNum = "FirstHitPageNum";
            private const string keyAnnID = "AnnId";
            private const string keyHitType = "HitType";
            private const string keyHitTypeRaw = "HitTypeRaw";
            private const string keyFirstHighlightStart = "FirstHighlightStart";
            private const string keyFirstHighlightLength = "FirstHighlightLength";
            private const string keySecondHighlightStart = "SecondHighlightStart";
            private const string keySecondHighlightLength = "SecondHighlightLength";
            private const string keyLatitude = "Latitude";
            private const string keyLongitude = "Longitude";
            private const string keyGeometryText = "GeometryText";

            public Row(string repoName, int i, WAMAdvancedSearchListing myListing, bool usetemplate = false)
                : base(repoName, i, myListing)
            {
                WAMAdvancedSearchListing Listing = myListing;
                SearchResultListing myListingSearchResult = Listing.m_listing as SearchResultListing;
                string query = Listing.SearchQuery;
                try
                {
                    // The geography lookup has its own catch, so a failure leaves the row without
                    // Latitude, Longitude or GeometryText but still lets the hit data be filled
                    // in.
                    if (Listing.NeedToReturnGeoPoint)
                    {
                        try
                        {
                            EntryGeography geo = Entry.GetGeographyData(ID, myListingSearchResult.Session);
                            if (geo != null)
                            {
                                if (geo.GeoObject != null && geo.GeoObject.Length > 0)
                                {
                                    int offset = 4;//reserve the first four bytes for SpatialReferenceID
                                    // The offset is passed by reference, so the decoder starts
                                    // after the reserved prefix and advances it as it reads.
                                    Obnevio.RepositoryAccess.Spatial.Geometry geometry = Obnevio.RepositoryAccess.Spatial.GeoConverter.DecodeWkb(geo.GeoObject, ref offset);
                                    // Only point geometries produce coordinates; other shapes
                                    // contribute just their text below.
                                    if (geometry is Obnevio.RepositoryAccess.Spatial.Point2D)
                                    {
                                        // Y is stored as latitude and X as longitude.
                                        this[keyLatitude] = (double)(geometry as Obnevio.RepositoryAccess.Spatial.Point2D).P.Y;
                                        this[keyLongitude] = (double)(geometry as Obnevio.RepositoryAccess.Spatial.Point2D).P.X;
                                    }
                                }

                                if (!string.IsNullOrWhiteSpace(geo.Text))
                                {
                                    this[keyGeometryText] = geo.Text;
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    int hitCount;
                    // The context hit listing is disposed right after its count is read; the
                    // detailed first hit is loaded separately below.
                    using (var contextHits = myListingSearchResult.GetContextHitListing(i))
                        hitCount = contextHits.ContextHitCount;
                    this[keyHitCount] = hitCount;
                    // AnnId defaults to 0 so it is present even when there is no hit or the hit
                    // lookup fails.
                    this[keyAnnID] = 0;
                    if (hitCount > 0)
                    {
                        try
                        {
                            // Only the first row of the first page of hits is used; FirstHit and
                            // FirstHitContext both take its line text, while the hit type values
                            // come from the nested Contents dictionary.
                            WAMContextHitListing hitListing = Listing.ContextHitsForDocument(repoName, this.ID);
                            var hitrow = hitListing.GetPage(0).Rows[0];
                            this[keyAnnID] = hitrow.AnnID;
                            this[keyFirstHit] = hitrow.LineText;
                            this[keyFirstHitContext] = hitrow.LineText;
                            this[keyFirstHitPageNum] = hitrow.PageNumber;
                            this[keyHitType] = hitrow.Contents.HitType;
                            this[keyHitTypeRaw] = hitrow.Contents.HitTypeRaw;
                            this[keyFirstHighlightStart] = hitrow.FirstHightlightStart;
                            this[keyFirstHighlightLength] = hitrow.FirstHightlightLength;
                            this[keySecondHighlightStart] = hitrow.SecondHightlightStart;
                            this[keySecondHighlightLength] = hitrow.SecondHightlightLength;
                        }
                        catch (Exception e)
                        {
                            AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Generic);
                            // On failure FirstHit becomes empty and the page number 0, while the
                            // hit count set above is kept.
                            this[keyFirstHit] = string.Empty;
                            this[keyFirstHitPageNum] = 0;
                        }
                    }
                    else
                    {
                        // With no hits, the highlight values are zeroed and FirstHit holds a
                        // localized placeholder message, with the generic "DefaultHit" type.
                        this[keyFirstHitContext] = null;
                        this[keyHitTypeRaw] = null;
                        this[keyFirstHighlightStart] = 0;
                        this[keyFirstHighlightLength] = 0;
                        this[keySecondHighlightStart] = 0;
                        this[keySecondHighlightLength] = 0;
                        this[keyFirstHit] = StringTable.GetString("NO_CONTEXT_HITS_AVAILABLE");
                        this[keyHitType] = "DefaultHit";
                    }

                    if (usetemplate)
                    {
                        // Marks template matches: an empty FirstHit becomes the template label
                        // alone; otherwise the label is appended, so "abc" becomes "abc , "
                        // followed by the label.
                        this[keyFirstHit] = string.IsNullOrEmpty(this[keyFirstHit]?.ToString()) ? StringTable.GetString("TEMPLATE") : this[keyFirstHit] + " , " + StringTable.GetString("TEMPLATE");
                    }
                }
                catch (Exception e)
                {
                    AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Generic);
                    this[keyHitCount] = 0;
                    this[keyAnnID] = 0;
                    // Any other failure still yields a row: the counts are reset and the exception
                    // message is shown as the first hit text.
                    this[keyFirstHit] = e.Message;
                }
            }
        }

        public override Page GetPage(int pageIndex)
        {
            Page newPage = new Page();
            // Locking the session serializes page requests from the same user, since the internal
            // listing and its row data are shared between calls.
            lock (HttpContext.Current.Session)
            {
                int pageSize = PAGE_SIZE;
                // Non-computer devices get 20 rows per page; computers use PAGE_SIZE.
                if (WAMConnectionManager.GetDeviceType(HttpContext.Current.Request) != (int)Obnevio.WebAccessMobile.Model.DeviceType.Computer)
                {
                    pageSize = 20;
                }

                // If client calls this method before search has actually completed, better to launch search for them rather than quietly giving them empty results
                if (this.m_listing == null)
                {
                    this.CreateInternalListing(m_sort);
                }

                newPage.TotalRows = this.m_listing.RowCount;
                // Rows are 1-based. With pageSize 20, pageIndex 2 gives firstRow 41 and lastRow
                // min(60, RowCount), so 45 results yield rows 41 to 45.
                int firstRow = 1 + pageIndex * pageSize;
                int lastRow = Math.Min(firstRow + pageSize - 1, this.m_listing.RowCount);

                // If the first row we are trying to retrieve is greater than the number of rows in the search listing, 
                // then we should return an empty page
                if (firstRow > this.m_listing.RowCount)
                {
                    // TotalRows is still set on the empty page, so callers can tell the index ran
                    // past the end rather than that nothing matched.
                    newPage.Rows = new List<WAMEntryListing.Row>();
                    return newPage;
                }

                if (m_listing.RowCount > 0)
                {
                    // Prefetches the window's data in one call before the rows are built one by
                    // one.
                    m_listing.GetRowsData(firstRow, pageSize);
                }

                var rows = new List<WAMEntryListing.Row>();

                // load template if search contains template search token
                var loadTemplate = false;
                // The template flag is set when the command contains text between "{[" and "]}" or
                // contains the "{LF:templateid=" token.
                loadTemplate = Regex.IsMatch(this.m_search.Command, @"{\[.*\]}");
                loadTemplate |= this.m_search.Command.Contains("{LF:templateid=");

                for (int i = firstRow; i <= lastRow; i++)
                {
                    //ID validation and error handling
                    try
                    {
                        rows.Add(CreateRow(this.repoName, i, loadTemplate) as WAMAdvancedSearchListing.Row);
                    }
                    catch (Exception ex)
                    {
                        // A failing row is logged and dropped, so a page can hold fewer rows than
                        // the window size.
                        AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Generic);
                        // skip this row
                    }
                }
                // Clears the prefetched data once this page's rows are built; the empty-page
                // return above skips this because nothing was fetched.
                m_listing.ClearCache();
                newPage.Rows = rows;
            }

            return newPage;
        }
    }
}
