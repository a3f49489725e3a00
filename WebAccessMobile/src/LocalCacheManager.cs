using System.Web.SessionState;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobile.Listings;

namespace Obnevio.WebAccessMobile
{
    /// <summary>
    /// What a session keeps on this server between requests: the searches behind its search
    /// listings, found by the search id the client was given.
    /// </summary>
    public class LocalCacheManager
    {
        private static readonly LocalCacheManager instance = new LocalCacheManager();

        public static LocalCacheManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The search with this id, or null when the session has none (no id given, or its listing
        /// was removed).
        /// </summary>
        public Search GetSearch(string searchId, HttpSessionState session)
        {
            if (string.IsNullOrEmpty(searchId))
            {
                return null;
            }
            WAMSearchListing listing = WAMSearchListing.GetListingForSearch(searchId, session);
            return listing == null ? null : listing.Search;
        }

        /// <summary>
        /// Closes and forgets the search listings of the session, on logout or when the session ends.
        /// </summary>
        public void ClearCache(string sessionId)
        {
            WAMSearchListing.RemoveAllListingsForSearch(sessionId);
        }
    }
}
