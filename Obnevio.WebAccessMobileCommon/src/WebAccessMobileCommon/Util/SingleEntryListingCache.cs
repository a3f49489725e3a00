/*
 * Keeps a short-lived cache of single-entry listings keyed by entry ID in a concurrent dictionary.
 * RetrieveGenericEntryListing returns a cached listing only while it is younger than 15 seconds
 * and already holds every column the caller asks for. Otherwise it adds the standard column set to
 * the caller's settings, builds a new listing and stores it under the ID.
 * RemoveGenericEntryListing drops an entry so the next request rebuilds it.
 */
using Obnevio.RepositoryAccess;
using System;
using System.Collections.Concurrent;

namespace WebAccessMobileCommon.Util
{
    internal class SingleEntryListingCacheItem
    {
        /// <summary>
        /// Local time at creation; compared against DateTime.Now to decide whether the item has
        /// aged out.
        /// </summary>
        public System.DateTime timestamp;
        public SingleEntryListing listing;

        public SingleEntryListingCacheItem(SingleEntryListing _listing)
        {
            listing = _listing;
            timestamp = System.DateTime.Now;
        }
    }

    public class SingleEntryListingCache
    {
        /// <summary>
        /// Age limit in whole seconds; an item is stale once more than this many seconds have
        /// passed, so exactly 15 seconds still counts as fresh.
        /// </summary>
        private static int MAXAGEENTRYLISTING_SECONDS = 15;

        private ConcurrentDictionary<int, SingleEntryListingCacheItem> m_entrylistingcache = new ConcurrentDictionary<int, SingleEntryListingCacheItem>();

        public SingleEntryListingCache() { }

        /// <summary>
        /// The cache key is the ID alone, so the session and settings only shape a listing when one
        /// is built. Example: an entry cached 10 seconds ago that has Name and RealPath is returned
        /// for a request for Name. At 16 seconds, or when a column it lacks is requested, a new
        /// listing replaces it.
        /// </summary>
        public SingleEntryListing RetrieveGenericEntryListing(ISession session, int ID, EntryListingSettings elparams, bool forceRefresh = false)
        {
            bool refreshRequired = false;

            SingleEntryListingCacheItem value = null;

            if (forceRefresh)
            {
                refreshRequired = true;
            }
            else
            {
                m_entrylistingcache.TryGetValue(ID, out value);

                if (value == null)
                {
                    refreshRequired = true;
                }
                else if (System.DateTime.Now.Subtract(value.timestamp).TotalSeconds > MAXAGEENTRYLISTING_SECONDS)
                {
                    refreshRequired = true;
                }
                else
                {
                    // Checks the caller's columns as passed in, before the generic columns are
                    // added below.
                    foreach (ColumnSpecifier cs in elparams.Columns)
                    {
                        if (!value.listing.IsColumnPresent(cs.ColumnType))
                        {
                            refreshRequired = true;
                            break;
                        }
                    }
                }

            }

            if (refreshRequired)
            {
                // Mutates the caller's settings object, which is then used to build the listing.
                PopulateGenericEntryList(elparams);
                var retValSingleEntryListing = new SingleEntryListing(ID, elparams, session);
                // Indexer assignment overwrites any existing item. Concurrent misses for one ID
                // may each build a listing, and the last write is kept.
                m_entrylistingcache[ID] = new SingleEntryListingCacheItem(retValSingleEntryListing);

                return retValSingleEntryListing;
            }

            return value.listing;
        }

        /// <summary>
        /// Returns false when nothing was cached under the ID.
        /// </summary>
        public bool RemoveGenericEntryListing(int id)
        {
            SingleEntryListingCacheItem resultRemoved = null;
            return m_entrylistingcache.TryRemove(id, out resultRemoved);
        }

        /// <summary>
        /// Adds the fixed column set every generic listing is built with; it is applied only when a
        /// listing is being rebuilt.
        /// </summary>
        public static void PopulateGenericEntryList(EntryListingSettings elparams)
        {
            elparams.AddColumn(SystemColumn.Name);
            elparams.AddColumn(SystemColumn.IsContainer);
            elparams.AddColumn(SystemColumn.HasAttachments);
            elparams.AddColumn(SystemColumn.IsLink);

            elparams.AddColumn(SystemColumn.CreationTime); // note that these are used primarily by sorting
            elparams.AddColumn(SystemColumn.LastModifiedTime);
            elparams.AddColumn(SystemColumn.Creator);                   // some value that is trusteeid
            elparams.AddColumn(SystemColumn.LastModifier);              // some value that is trusteeid
            elparams.AddColumn(SystemColumn.CreatorAlias);              // currently not used for DB listings..maybe should..it does appear in full list.
            elparams.AddColumn(SystemColumn.LastModifierAlias);         // currently not used for DB listings....maybe should
            elparams.AddColumn(SystemColumn.TemplateName);              // needed for scheduling 
            elparams.AddColumn(SystemColumn.RealPath);                  // double of path, used as double space.
        }
    }
}
