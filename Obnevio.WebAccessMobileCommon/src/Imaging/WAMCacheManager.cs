/*
 * Holds weak references to registered bitmap-cache dictionaries and trims them on a timer every 15
 * seconds. Each run first drops entries not accessed within CacheExpiration. If MaxDiskSpace is
 * zero, it then trims each dictionary to its UserLimit most recently accessed entries. Otherwise,
 * when the summed FileSize reaches MaxDiskSpace, it deletes entries until the excess is freed,
 * taking entries beyond each dictionary's user limit before the rest, oldest first within each
 * group. Limits are read from cloud or local configuration at construction, and the settings
 * constructors override them afterwards.
 */
using System;
using System.Collections.Generic;
using ConfigurationStorage.ConfigurationModel;
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig;
using Obnevio.WebAccessMobileConfig.Configurations;
using System.Linq;
using System.Threading;
using Web.Util;

namespace Obnevio.WebAccessMobileCommon.Imaging
{
    internal class WAMCacheManager
    {
        /// <summary>
        /// A weak reference, so the manager never keeps a registered dictionary alive; once its
        /// owner drops it, the next cleanup run removes it from the list.
        /// </summary>
        private class CacheItem
        {
            private readonly WeakReference m_cache;

            /// <summary>
            /// Yields null once the dictionary has been collected.
            /// </summary>
            internal IDictionary<string, WAMBitmapCache.CacheEntry> Cache => m_cache.Target as IDictionary<string, WAMBitmapCache.CacheEntry>;

            /// <summary>
            /// Also checks Target, because the dictionary can be collected between the two reads;
            /// callers still null-check Cache.
            /// </summary>
            public bool IsAlive => m_cache.IsAlive && m_cache.Target != null;

            public CacheItem(IDictionary<string, WAMBitmapCache.CacheEntry> cache)
            {
                m_cache = new WeakReference(cache);
            }
        }

        /// <summary>
        /// Guarded by _lock; cleanup replaces the whole list, not just its contents.
        /// </summary>
        private List<CacheItem> m_caches = new List<CacheItem>();

        /// <summary>
        /// Serializes RegisterCache against the cleanup pass that prunes and snapshots m_caches.
        /// </summary>
        private object _lock = new object();

        /// <summary>
        /// Referenced by a field so the timer stays reachable for as long as the manager is.
        /// </summary>
        private Timer m_timer;

        /// <summary>
        /// In milliseconds: the first run comes 15 seconds after construction, then one every 15
        /// seconds.
        /// </summary>
        private const int CleanPeriod = 15000;

        /// <summary>
        /// Taken with TryEnter, so a tick arriving while the previous run is still working returns
        /// at once instead of queueing behind it.
        /// </summary>
        private object m_cleanupLock = new object();

        private long m_maxDiskSpace;

        public long MaxDiskSpace
        {
            get
            {
                return m_maxDiskSpace;
            }
            set
            {
                // Zero is allowed and makes cleanup trim by per-user count instead of by total
                // size.
                if (value < 0)
                {
                    throw new ArgumentException("MaxDiskSpace >= 0");
                }
                m_maxDiskSpace = value;
            }
        }

        public TimeSpan CacheExpiration { get; set; }

        /// <summary>
        /// Number of most recently accessed entries each dictionary may keep before its older
        /// entries count as over the limit; with 10, a dictionary of 14 entries has its 4 oldest
        /// over.
        /// </summary>
        public int UserLimit { get; set; }

        public WAMCacheManager()
        {
            m_timer = new Timer(RunCleanup, null, CleanPeriod, CleanPeriod);
            // Cloud image-cache settings are used only when the operation mode is 0 and web
            // storage is in cloud mode; any other combination reads the local configuration.
            if ((int)OperationMode.Mode == 0 && Obnevio.WebAccess.WebStorage.WebStorageUtil.GetWebStorageMode() == WebStorageMode.Cloud)
            {
                ImageCache cloudConfigurationCloudImageCacheSettings = CloudConfigurationCache.Instance.GetConfiguration().CloudImageCacheSettings;
                // Without cloud settings, the fixed byte budget, 10 entries per user and a
                // 2-minute expiration apply; a malformed expiration string makes ParseExact throw
                // out of the constructor.
                MaxDiskSpace = (cloudConfigurationCloudImageCacheSettings != null) ? Convert.ToInt64(cloudConfigurationCloudImageCacheSettings.MaxCacheSize) : 53687091200L;
                UserLimit = ((cloudConfigurationCloudImageCacheSettings != null) ? Convert.ToInt32(cloudConfigurationCloudImageCacheSettings.UserCacheLimit) : 10);
                CacheExpiration = ((cloudConfigurationCloudImageCacheSettings != null) ? TimeSpan.ParseExact(cloudConfigurationCloudImageCacheSettings.ImageExpiration, "c", null) : new TimeSpan(0, 2, 0));
            }
            else
            {
                ImageCacheSettings imageCacheSettings = Configuration.Instance.GetConfiguration().ImageCacheSettings;
                MaxDiskSpace = imageCacheSettings.MaxCacheSize;
                UserLimit = imageCacheSettings.UserCacheLimit;
                CacheExpiration = imageCacheSettings.ImageExpiration;
            }
        }

        /// <summary>
        /// The parameterless constructor runs first, reading configuration and starting the timer;
        /// these values then replace its limits, and a negative MaxCacheSize throws
        /// ArgumentException.
        /// </summary>
        public WAMCacheManager(IImageCacheSettings settings)
            : this()
        {
            MaxDiskSpace = settings.MaxCacheSize;
            UserLimit = settings.UserCacheLimit;
            CacheExpiration = settings.ImageExpiration;
        }

        public WAMCacheManager(ImageCache settings)
            : this()
        {
            MaxDiskSpace = Convert.ToInt64(settings.MaxCacheSize);
            UserLimit = Convert.ToInt32(settings.UserCacheLimit);
            // The "c" format is the invariant constant form, so "00:05:00" gives five minutes.
            CacheExpiration = TimeSpan.ParseExact(settings.ImageExpiration, "c", null);
        }

        /// <summary>
        /// There is no duplicate check; a dictionary registered twice is listed twice, and its
        /// second removal attempts simply fail.
        /// </summary>
        public void RegisterCache(IDictionary<string, WAMBitmapCache.CacheEntry> cache)
        {
            using (new LockWrapper(_lock))
            {
                m_caches.Add(new CacheItem(cache));
            }
        }

        private void RunCleanup(object unused)
        {
            if (!Monitor.TryEnter(m_cleanupLock))
            {
                return;
            }
            try
            {
                List<IDictionary<string, WAMBitmapCache.CacheEntry>> caches;
                using (new LockWrapper(_lock))
                {
                    // Drops references whose dictionaries were collected.
                    m_caches = m_caches.Where((CacheItem weakRef) => weakRef.IsAlive).ToList();
                    if (m_caches.Count == 0)
                    {
                        // Returning inside try still reaches finally, so the cleanup monitor is
                        // released.
                        return;
                    }
                    // Strong references taken under _lock keep the dictionaries alive for this
                    // run, while RegisterCache is blocked only for the time the snapshot takes.
                    caches = m_caches.Select((CacheItem weakRef) => weakRef.Cache).Where((IDictionary<string, WAMBitmapCache.CacheEntry> dict) => dict != null).ToList();
                }
                foreach (Pair<IDictionary<string, WAMBitmapCache.CacheEntry>, WAMBitmapCache.CacheEntry> expiredEntry in GetExpiredEntries(caches).ToList())
                {
                    // Removal can fail when the entry was already removed elsewhere; only the
                    // caller whose Remove succeeds disposes the entry, so it is disposed once.
                    // The entries are listed first, as a removal ends a running enumeration, and
                    // each removal holds the cache's lock, which its request threads also take.
                    lock (expiredEntry.First)
                    {
                        if (expiredEntry.First.Remove(expiredEntry.Second.Key.ToString()))
                        {
                            expiredEntry.Second.Dispose();
                        }
                    }
                }
                // Zero budget means trimming by count alone; the size pass below is skipped.
                if (m_maxDiskSpace == 0)
                {
                    foreach (Pair<IDictionary<string, WAMBitmapCache.CacheEntry>, WAMBitmapCache.CacheEntry> overUserLimit in GetOverUserLimit(caches).ToList())
                    {
                        lock (overUserLimit.First)
                        {
                            if (overUserLimit.First.Remove(overUserLimit.Second.Key.ToString()))
                            {
                                overUserLimit.Second.Dispose();
                            }
                        }
                    }
                }
                else
                {
                    // Sums FileSize over every entry in every snapshot dictionary.
                    long totalSize = caches.Aggregate(0L, (long sum, IDictionary<string, WAMBitmapCache.CacheEntry> entry) => sum + entry.Aggregate(0L, (long s, KeyValuePair<string, WAMBitmapCache.CacheEntry> e) => s + e.Value.FileSize));
                    // Deletion starts once the total reaches the budget: with a budget of 1000 and
                    // a total of 1000, bytesToFree is 0 and the loop stops before removing
                    // anything.
                    if (!(totalSize < m_maxDiskSpace))
                    {
                        // With a total of 1200 and a budget of 1000, 200 bytes must go; removing
                        // entries of 150 and 80 leaves -30, and the next check stops the loop.
                        long bytesToFree = totalSize - m_maxDiskSpace;
                        // Candidates are copied into lists inside PrioritizeForDeletion, so
                        // removals here do not disturb this enumeration.
                        foreach (Pair<IDictionary<string, WAMBitmapCache.CacheEntry>, WAMBitmapCache.CacheEntry> item in PrioritizeForDeletion(caches))
                        {
                            if (bytesToFree <= 0)
                            {
                                break;
                            }
                            lock (item.First)
                            {
                                if (item.First.Remove(item.Second.Key.ToString()))
                                {
                                    // Only entries this pass actually removed count toward the
                                    // bytes freed.
                                    bytesToFree -= item.Second.FileSize;
                                    item.Second.Dispose();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the timer keeps firing later runs.
                AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Debug, AppServerLogger.ErrorType.Service, "RunCleanup:");
            }
            finally
            {
                Monitor.Exit(m_cleanupLock);
            }
        }

        /// <summary>
        /// Lazy iterator: the cutoff is fixed when enumeration starts; with a 2-minute expiration
        /// at 10:00, entries last accessed before 09:58 are yielded.
        /// </summary>
        private IEnumerable<Pair<IDictionary<string, WAMBitmapCache.CacheEntry>, WAMBitmapCache.CacheEntry>> GetExpiredEntries(List<IDictionary<string, WAMBitmapCache.CacheEntry>> caches)
        {
            DateTime AgeCutoff = DateTime.Now - CacheExpiration;
            foreach (IDictionary<string, WAMBitmapCache.CacheEntry> cache in caches)
            {
                foreach (WAMBitmapCache.CacheEntry item in cache.Values.Where((WAMBitmapCache.CacheEntry e) => e.LastAccess < AgeCutoff))
                {
                    yield return new Pair<IDictionary<string, WAMBitmapCache.CacheEntry>, WAMBitmapCache.CacheEntry>(cache, item);
                }
            }
        }

        private IEnumerable<Pair<IDictionary<string, WAMBitmapCache.CacheEntry>, WAMBitmapCache.CacheEntry>> PrioritizeForDeletion(List<IDictionary<string, WAMBitmapCache.CacheEntry>> caches)
        {
            List<Pair<IDictionary<string, WAMBitmapCache.CacheEntry>, WAMBitmapCache.CacheEntry>> withinLimits = new List<Pair<IDictionary<string, WAMBitmapCache.CacheEntry>, WAMBitmapCache.CacheEntry>>();
            List<Pair<IDictionary<string, WAMBitmapCache.CacheEntry>, WAMBitmapCache.CacheEntry>> overLimits = new List<Pair<IDictionary<string, WAMBitmapCache.CacheEntry>, WAMBitmapCache.CacheEntry>>();
            foreach (IDictionary<string, WAMBitmapCache.CacheEntry> cache in caches)
            {
                List<Pair<IDictionary<string, WAMBitmapCache.CacheEntry>, WAMBitmapCache.CacheEntry>> cacheWithinLimit = new List<Pair<IDictionary<string, WAMBitmapCache.CacheEntry>, WAMBitmapCache.CacheEntry>>();
                List<Pair<IDictionary<string, WAMBitmapCache.CacheEntry>, WAMBitmapCache.CacheEntry>> cacheOverLimit = new List<Pair<IDictionary<string, WAMBitmapCache.CacheEntry>, WAMBitmapCache.CacheEntry>>();
                foreach (WAMBitmapCache.CacheEntry item in from cacheEntry in cache.Values
                                                           orderby cacheEntry.LastAccess descending
                                                           select cacheEntry)
                {
                    (cacheWithinLimit.Count < UserLimit ? cacheWithinLimit : cacheOverLimit).Add(new Pair<IDictionary<string, WAMBitmapCache.CacheEntry>, WAMBitmapCache.CacheEntry>(cache, item));
                }
                overLimits.AddRange(cacheOverLimit);
                withinLimits.AddRange(cacheWithinLimit);
            }
            IEnumerable<Pair<IDictionary<string, WAMBitmapCache.CacheEntry>, WAMBitmapCache.CacheEntry>> orderedOverLimits = from p in overLimits
                                                                                                                                                  orderby p.Second.LastAccess
                                                                                                                                                  select p;
            IEnumerable<Pair<IDictionary<string, WAMBitmapCache.CacheEntry>, WAMBitmapCache.CacheEntry>> orderedWithinLimits = from p in withinLimits
                                                                                                                                                    orderby p.Second.LastAccess
                                                                                                                                                    select p;
            // Over-limit entries from all dictionaries come first, oldest first, then the
            // within-limit ones, oldest first, so no entry within a user's limit is deleted while
            // any over-limit entry remains.
            return orderedOverLimits.Concat(orderedWithinLimits);
        }

        private IEnumerable<Pair<IDictionary<string, WAMBitmapCache.CacheEntry>, WAMBitmapCache.CacheEntry>> GetOverUserLimit(List<IDictionary<string, WAMBitmapCache.CacheEntry>> caches)
        {
            IEnumerable<Pair<IDictionary<string, WAMBitmapCache.CacheEntry>, WAMBitmapCache.CacheEntry>> result = new List<Pair<IDictionary<string, WAMBitmapCache.CacheEntry>, WAMBitmapCache.CacheEntry>>();
            foreach (IDictionary<string, WAMBitmapCache.CacheEntry> cache in caches)
            {
                // Skip(UserLimit) leaves only the entries older than each dictionary's newest
                // UserLimit; the Concat chain is lazy and is materialized by the caller's ToList
                // before any removal.
                result = result.Concat((from cacheEntry in cache.Values
                                       orderby cacheEntry.LastAccess descending
                                       select cacheEntry).Skip(UserLimit).Select((WAMBitmapCache.CacheEntry entry) => new Pair<IDictionary<string, WAMBitmapCache.CacheEntry>, WAMBitmapCache.CacheEntry>(cache, entry)));
            }
            return result;
        }
    }
}
