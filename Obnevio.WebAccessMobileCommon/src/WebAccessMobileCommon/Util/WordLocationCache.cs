/*
 * Caches word geometry for document pages in two separate caches. GetWordLocations pairs each word
 * of a page with its rectangle and its offset in the page text, and keeps the lists keyed by entry
 * and page id, evicting the least recently used ones past a size limit. GetWordInfos caches the
 * rectangles of a page, keyed by document and page id, through a ComputationCache over a
 * concurrent dictionary; those entries expire a fixed time after creation. A timer started by the
 * first GetWordInfos call removes expired entries and stops itself once that dictionary is empty.
 */
using Obnevio.RepositoryAccess;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileCommon.Connection;
using Web.Util;

namespace WebAccessMobileCommon.Util
{
    public class WordLocationInfo
    {
        public PageTextWord word;
        public Obnevio.RepositoryAccess.Common.LfRectangle rect;

        /// <summary>
        /// Where the word starts in the page text; -1 when it was not found there.
        /// </summary>
        public int offset = -1;

        public WordLocationInfo(PageTextWord _word, Obnevio.RepositoryAccess.Common.LfRectangle _rect)
        {
            word = _word;
            rect = _rect;
        }
    }

    public class WordLocationCache
    {
        /// <summary>
        /// Eviction runs before a new item is added and only while the count exceeds this, so the
        /// cache can hold 11 items: at 11 one is evicted down to 10, then the new item makes 11
        /// again.
        /// </summary>
        static int maxSize = 10;
        /// <summary>
        /// Milliseconds; used both as the sweep timer period and as the lifetime of each word info
        /// item.
        /// </summary>
        const int WORD_INFOS_INTERVAL = 10000;
        private readonly ConcurrentDictionary<string, WordLocationCacheItem> wordLocations = new ConcurrentDictionary<string, WordLocationCacheItem>();
        private Timer m_wordInfosTimer;
        private ConcurrentDictionary<string, WordInfoCacheItem> m_threadSafeDict;
        private Web.Util.Cache.ComputationCache<string, WordInfoCacheItem> m_wordInfos;
        private object m_timerLock = new object();

        public WordLocationCache()
        {
            m_threadSafeDict = new ConcurrentDictionary<string, WordInfoCacheItem>();
            m_wordInfos = new Web.Util.Cache.ComputationCache<string, WordInfoCacheItem>(m_threadSafeDict);
        }

        public static string GetKey(PageInfo pageInfo)
        {
            // Example: EntryId 42 and PageId 7 give "42:7".
            return pageInfo.EntryId + ":" + pageInfo.PageId;
        }
        public void RemoveWordLocations(PageInfo pageInfo)
        {
            var key = GetKey(pageInfo);
            WordLocationCacheItem pageWordLocations = null;
            // The next GetWordLocations for this page rebuilds the list from the page.
            wordLocations.TryRemove(key, out pageWordLocations);
        }

        public List<WordLocationInfo> GetWordLocations(PageInfo pageInfo)
        {
            if (pageInfo == null)
            {
                return null;
            }
            WordLocationCacheItem pageWordLocations = null;
            var key = GetKey(pageInfo);
            if (wordLocations.TryGetValue(key, out pageWordLocations))
            {
                // Refreshing the time keeps a page that is in use from being evicted.
                pageWordLocations.lastUsed = DateTime.Now;
                return pageWordLocations.wordLocations;
            }
            var loopCount = 0;
            // At most 99 eviction passes, so the loop ends even if other threads keep the count
            // high.
            while (wordLocations.Count > maxSize && (++loopCount) < 100)
            {
                var lastUsed = DateTime.MaxValue;
                // An empty key means no item was found, so nothing is removed.
                var oldestKey = "";
                // Find and remove least recently used cache item.
                foreach (KeyValuePair<string, WordLocationCacheItem> OneCacheItem in wordLocations)
                {
                    if(OneCacheItem.Value.lastUsed < lastUsed)
                    {
                        lastUsed = OneCacheItem.Value.lastUsed;
                        oldestKey = OneCacheItem.Key;
                    }
                }
                if(oldestKey != "")
                {
                    WordLocationCacheItem removeThisItem = null;
                    wordLocations.TryRemove(oldestKey, out removeThisItem);
                }
            }
            pageWordLocations = new WordLocationCacheItem();
            pageWordLocations.wordLocations = new List<WordLocationInfo>();
            string text;
            // The whole page text is read first, so word offsets can be searched in it.
            using (var textReader = pageInfo.ReadTextPagePart())
            {
                text = textReader.ReadToEnd();
            }
            int position = 0;
            using (WordsReader wordReader = pageInfo.ReadTextPagePartAsWords())
            using (WordLocationsReader wordLocReader = pageInfo.ReadLocationsPagePart())
            {
                // Words and rectangles are paired by position; reading stops at the end of the
                // shorter stream.
                while (!wordReader.EndOfStream && !wordLocReader.EndOfStream)
                {
                    var word = wordReader.Read();
                    var rect = wordLocReader.Read();
                    var location = new WordLocationInfo(word, rect);
                    // Each word is looked for after the one before it, so its offset is its own
                    // place in the page text.
                    int start = text.IndexOf(word.Text, position, StringComparison.Ordinal);
                    // A word not found keeps offset -1 and leaves position unchanged. Example:
                    // text "a b a" with words a, b, a gives offsets 0, 2 and 4.
                    if (start >= 0)
                    {
                        location.offset = start;
                        position = start + word.Text.Length;
                    }
                    pageWordLocations.wordLocations.Add(location);
                }
            }
            pageWordLocations.lastUsed = DateTime.Now;
            // If two threads build the same page at once, the last write wins.
            wordLocations[key] = pageWordLocations;
            return pageWordLocations.wordLocations;
        }

        public List<WordInfo> GetWordInfos(WAMRepository repo, int documentId, long pageId)
        {
            var key = string.Format("{0}:{1}", documentId, pageId);
            List<WordInfo> ret = null;
            ret = m_wordInfos.QueryCache(key, k =>
            {
                // The page is found through the repository's page cache with cached data allowed.
                var pageInfo = repo.PageCache.GetPages(repo, documentId, Obnevio.WebAccessMobileCommon.Util.OpenOption.UseCached).GetPageById(pageId);
                var words = new List<WordInfo>();
                using (var locationsReader = pageInfo.ReadLocationsPagePart())
                {
                    while (!locationsReader.EndOfStream)
                    {
                        Obnevio.RepositoryAccess.Common.LfRectangle rect = locationsReader.Read();
                        var wInfo = new WordInfo();
                        // Only the top and rectangle are filled; the word text is not read here.
                        wInfo.Top = rect.Top;
                        wInfo.rectangle = rect;
                        words.Add(wInfo);
                    }
                }
                return new WordInfoCacheItem(words);
            }).WordList;

            // start callback in case one did not already exist.
            using (new LockWrapper(m_timerLock))
            {
                // Under the lock, so concurrent callers create at most one timer.
                if (m_wordInfosTimer == null)
                {
                    m_wordInfosTimer = new Timer(WordInfosCallback, null, WORD_INFOS_INTERVAL, WORD_INFOS_INTERVAL);
                }
            }
            return ret;
        }

        private void WordInfosCallback(object o)
        {
            // Expired keys are copied to an array before removal, and removal goes through the
            // ComputationCache rather than the dictionary itself.
            foreach (string key in m_threadSafeDict.Where(p => p.Value.Expired()).Select(p => p.Key).ToArray())
            {
                m_wordInfos.Remove(key);
            }
            if (m_threadSafeDict.Count == 0)
            {
                // The timer is copied before the field is cleared, so this instance is disposed
                // and the next GetWordInfos creates a new one.
                Timer myTimer = m_wordInfosTimer;
                using (new LockWrapper(m_timerLock))
                {
                    m_wordInfosTimer = null;
                }
                try
                {
                    myTimer.Dispose();
                }
                catch
                {
                    // do nothing
                }
            }
        }

        private class WordInfoCacheItem
        {
            private List<WordInfo> m_wordList;
            private DateTime m_expireTime;
            public WordInfoCacheItem(List<WordInfo> wordList)
            {
                m_wordList = wordList;
                // Fixed at creation; reading the item does not extend its life.
                m_expireTime = DateTime.Now.AddMilliseconds(WORD_INFOS_INTERVAL);
            }
            public List<WordInfo> WordList { get { return m_wordList; } }
            public bool Expired()
            {
                return DateTime.Now > m_expireTime;
            }
        }
        private class WordLocationCacheItem
        {
            public List<WordLocationInfo> wordLocations;
            /// <summary>
            /// Set on creation and on each hit; the oldest value is evicted first.
            /// </summary>
            public DateTime lastUsed;

        }
    }
}
