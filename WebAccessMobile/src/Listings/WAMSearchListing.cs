using System;
using System.Collections.Generic;
using System.Web;
using System.Web.SessionState;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;

namespace Obnevio.WebAccessMobile.Listings
{
    /// <summary>
    /// The listing of the results of one search. A session keeps each search listing under its
    /// mobile search id until it is removed; the client names the listing by that id.
    /// </summary>
    [Serializable]
    public abstract class WAMSearchListing : WAMEntryListing
    {
        private const string keySearchListings = "mobileSearchListings";

        protected Search m_search;

        private readonly string m_mobileSearchId = Guid.NewGuid().ToString("N");

        protected WAMSearchListing(string repoName, Search search, HttpSessionState session, ListSortingType lsort)
            : base(repoName, session, lsort)
        {
            this.m_search = search;
        }

        /// <summary>
        /// The id under which the session keeps this listing.
        /// </summary>
        public string MobileSearchId
        {
            get { return m_mobileSearchId; }
        }

        public SearchStatus SearchStatus
        {
            get { return m_search.Status; }
        }

        /// <summary>
        /// The repository search whose results this listing holds.
        /// </summary>
        public Search Search
        {
            get { return m_search; }
        }

        /// <summary>
        /// A streamed listing reads its results page by page as ranked hits and has no row count.
        /// </summary>
        public bool IsStreamed
        {
            get { return this is WAMStreamedSearchListing; }
        }

        /// <summary>
        /// Runs the search if it has not run yet, then opens the listing of its results in the given
        /// order (relevance order when sorted by relevance).
        /// </summary>
        protected override void CreateInternalListing(ListSortingType lsort)
        {
            if (this.repo == null)
            {
                WebAccessMobileSession wamSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                this.repo = wamSession.ConnectionManager.GetRepositoryByName(repoName, false);
            }
            if (m_search.Status == SearchStatus.NotStarted)
            {
                m_search.BeginRun(true);
            }
            if (IsStreamed)
            {
                return;
            }

            SearchListingSettings settings = new SearchListingSettings();
            this.AddBaseParameters(settings, lsort);
            if (lsort == ListSortingType.RelevanceRanking_Desc_HitCount_Desc)
            {
                settings.SortColumn = null;
            }
            Dispose();
            m_listing = m_search.GetResultListing(settings);
        }

        /// <summary>
        /// Search results have no entry type filter.
        /// </summary>
        protected override void CreateInternalListingFiltered(int filter, ListSortingType lsort)
        {
            CreateInternalListing(lsort);
        }

        /// <summary>
        /// Reopens the listing in another order, which it keeps from then on.
        /// </summary>
        public void Refresh(ListSortingType lsort)
        {
            this.m_sort = lsort;
            CreateInternalListing(lsort);
        }

        /// <summary>
        /// Ends the search on the repository server; the caller removes the listing next.
        /// </summary>
        public void CancelSearch()
        {
            m_search.Dispose();
        }

        /// <summary>
        /// The hits of this search in one document, read (callers take its rows by number).
        /// </summary>
        public WAMContextHitListing ContextHitsForDocument(string repository, int docID)
        {
            HttpSessionState session = HttpContext.Current.Session;
            WAMRepository wamRepo = WebAccessMobileSession.GetSessionObject(session).ConnectionManager.GetRepositoryByName(repository, false);
            DocumentInfo document = wamRepo.OpenEntries.GetEntry(docID, OpenOption.UseCached, ShortcutOption.ReturnShortcut) as DocumentInfo;
            WAMContextHitListing hits = new WAMContextHitListing(repository, m_search, document, session);
            hits.Refresh();
            return hits;
        }

        public static WAMSearchListing AddListingForQuickSearch(string repoName, Search search, string searchString, bool searchNames, bool searchFields, bool searchAnnotations, HttpSessionState session, ListSortingType lsort)
        {
            return Register(new WAMQuickSearchListing(repoName, search, searchString, searchNames, searchFields, searchAnnotations, session, lsort), session);
        }

        public static WAMSearchListing AddListingForAdvancedSearch(string repoName, Search search, string searchQuery, HttpSessionState session, ListSortingType lsort)
        {
            return Register(new WAMAdvancedSearchListing(repoName, search, searchQuery, session, lsort), session);
        }

        public static WAMSearchListing AddListingForStreamedSearch(string repoName, Search search, HttpSessionState session, ListSortingType lsort)
        {
            return Register(new WAMStreamedSearchListing(repoName, search, session, lsort), session);
        }

        private static WAMSearchListing Register(WAMSearchListing listing, HttpSessionState session)
        {
            lock (session)
            {
                Listings(session)[listing.MobileSearchId] = listing;
            }
            return listing;
        }

        /// <summary>
        /// Returns null when the session keeps no listing under this id.
        /// </summary>
        public static WAMSearchListing GetListingForSearch(string searchId, HttpSessionState session)
        {
            WAMSearchListing listing;
            return searchId != null && Listings(session).TryGetValue(searchId, out listing) ? listing : null;
        }

        public static bool ExistsListingForSearch(string searchId, HttpSessionState session)
        {
            return searchId != null && Listings(session).ContainsKey(searchId);
        }

        /// <summary>
        /// Takes the listing out of the session and closes it; false when there is none.
        /// </summary>
        public static bool RemoveListingForSearch(string searchId, HttpSessionState session)
        {
            lock (session)
            {
                IDictionary<string, WAMSearchListing> listings = Listings(session);
                WAMSearchListing listing;
                if (searchId == null || !listings.TryGetValue(searchId, out listing))
                {
                    return false;
                }
                listings.Remove(searchId);
                listing.Dispose();
                return true;
            }
        }

        /// <summary>
        /// Takes every search listing out of the session with this id and closes it.
        /// </summary>
        public static void RemoveAllListingsForSearch(string sessionId)
        {
            IDictionary<string, WAMSearchListing> listings = Listings(sessionId);
            foreach (string searchId in new List<string>(listings.Keys))
            {
                WAMSearchListing listing;
                if (listings.TryGetValue(searchId, out listing) && listings.Remove(searchId))
                {
                    listing.Dispose();
                }
            }
        }

        private static IDictionary<string, WAMSearchListing> Listings(HttpSessionState session)
        {
            return Listings(session.SessionID);
        }

        private static IDictionary<string, WAMSearchListing> Listings(string sessionId)
        {
            return WebStorageUtil.GetWebStorage(sessionId).GetDictionary<WAMSearchListing>(keySearchListings);
        }
    }
}
