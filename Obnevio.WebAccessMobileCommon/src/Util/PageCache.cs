/*
 * Keeps per-document page information in memory, keyed by document id and version, and decides
 * when that copy is stale. GetPages serves a cached entry only under OpenOption.UseCached and only
 * if it was loaded after the close time recorded for the document in a dictionary from web
 * storage; otherwise it opens the entry, following shortcuts, and rebuilds the pages through
 * ExportPagesFunc. ClosePages drops entries and stamps that dictionary, which is what makes later
 * GetPages calls reject older copies. CheckExpiration and ClearPagesUnderEntry drop entries whose
 * document changed or sits under a folder, and every GetPages call first trims entries older than
 * ten minutes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Web.Util.Cache;
using Obnevio.WebAccess.WebStorage;
using WebAccessMobileCommon.Util;
#nullable enable
namespace Obnevio.WebAccessMobileCommon.Util
{
    public class PageCache
    {
        private ConcurrentDictionary<string, DocumentPageCache> m_pagesCache = null!;
        private ComputationCache<string, DocumentPageCache> m_mruCache = null!;
        /// <summary>
        /// Close time of each document, keyed by document id as a string; obtained from web storage
        /// under the session id and "PageCacheUpdated/" plus the repository name.
        /// </summary>
        private IDictionary<string, DateTime> m_cacheUpdated;

        public PageCache(WAMRepository repo)
        {
            IStateServer serverCache = Obnevio.WebAccess.WebStorage.WebStorageUtil.GetWebStorage(repo.SessionID);
            m_cacheUpdated = serverCache.GetDictionary<DateTime>("PageCacheUpdated/" + repo.Name, true);
            m_pagesCache = new ConcurrentDictionary<string, DocumentPageCache>();
            m_mruCache = new ComputationCache<string, DocumentPageCache>(m_pagesCache);

        }

        public DocumentPageCache GetPages(WAMRepository repo, int id, OpenOption ooption)
        {
            return GetPages(repo, id, 0, ooption);
        }

        /// <summary>
        /// Builds the page set for the current document (version 0) or for a version from the
        /// repository's version history and stores it under the MakeUID key; an existing entry is
        /// returned as is.
        /// </summary>
        private DocumentPageCache ExportPagesFunc(WAMRepository repo, DocumentInfo doc, int version)
        {
            var uid = MakeUID(doc.Id, version);
            if (!m_pagesCache.ContainsKey(uid))
            {
                DocumentPageCache documentPageCache;
                if (version > 0)
                    documentPageCache = new DocumentPageCache(repo.VersionHistoryCache.GetVersion(doc, version).GetPageInfos(), doc.Id, version, doc.ETag);
                else
                    documentPageCache = new DocumentPageCache(doc.GetPageInfos(), doc.Id, 0, doc.ETag);
                m_pagesCache[uid] = documentPageCache;
            }
            return m_pagesCache[uid];
        }

        public void TrimCache(TimeSpan maxAge)
        {
            // Iterates a snapshot array so entries can be removed during the loop; with maxAge of
            // 10 minutes an entry loaded 11 minutes ago is removed.
            foreach (var obj in m_pagesCache.ToArray())
            {
                if (DateTime.UtcNow.Subtract(obj.Value.GetDateLoaded()) > maxAge)
                {
                    DocumentPageCache _;
                    m_pagesCache.TryRemove(obj.Key, out _);
                }
            }
        }

        /// <summary>
        /// Only the current-version key is checked, so versioned entries are untouched. Without an
        /// etag argument the etag is read from the repository, following a shortcut one level; if
        /// the target is not a document the etag stays null, and any cached or open entry with a
        /// non-null etag then counts as changed.
        /// </summary>
        public void CheckExpiration(int id, WAMRepository repo, string? etag = null)
        {
            var uid = MakeUID(id, 0);
            DocumentPageCache? expiredObj;
            var isEntryOpen = repo.OpenEntries.IsEntryOpen(id);
            if (m_pagesCache.TryGetValue(uid, out expiredObj) || isEntryOpen)
            {
                if (string.IsNullOrEmpty(etag))
                {
                    var entryInfo = Entry.GetEntryInfo(id, repo.Session);
                    if (entryInfo.EntryType == EntryType.Shortcut)
                        entryInfo = Entry.GetEntryInfo(((ShortcutInfo)entryInfo).TargetId, repo.Session);
                    if(entryInfo.EntryType == EntryType.Document)
                    {
                        etag = entryInfo.ETag;

                    }
                }
                if (expiredObj != null && expiredObj.GetDocumentEtag() != etag)
                    m_pagesCache.TryRemove(uid, out expiredObj!);
                if(isEntryOpen && repo.OpenEntries.GetEntry(id, OpenOption.UseCached, ShortcutOption.FollowShortcut).ETag != etag)
                {
                    repo.OpenEntries.Close(id);
                }
            }
        }

        public DocumentPageCache GetPages(WAMRepository repo, int id, int version, OpenOption ooption)
        {
            TrimCache(TimeSpan.FromMinutes(10.0));
            var uid = MakeUID(id, version);
            DocumentPageCache docPages;
            // already cached and not force open.
            if (ooption == OpenOption.UseCached && m_pagesCache.TryGetValue(uid, out docPages))
            {
                // Caches updated
                DateTime lastCacheUpdate;
                // With no close time recorded for this id the cached entry is returned as is; with
                // one, it is kept only if it was loaded strictly after that time, and removed
                // otherwise.
                if (m_cacheUpdated.TryGetValue(id.ToString(), out lastCacheUpdate))
                {
                    // Cache is up to date, return.
                    if (docPages.GetDateLoaded() > lastCacheUpdate)
                    {
                        return docPages;
                    }
                    m_pagesCache.TryRemove(uid, out docPages);
                }
                else
                    return docPages;
            }

            var entry = repo.OpenEntries.GetEntry(id, ooption, ShortcutOption.FollowShortcut);
            if (entry.EntryType != EntryType.Document)
            {
                AppServerLogger.TraceMessage($"Entry '{entry.Path}' is not a document ({entry.EntryType.ToString()})");
                // A non-document under UseCached is retried once with DiscardCached; a
                // non-document under any other option throws.
                if (ooption == OpenOption.UseCached)
                {
                    return GetPages(repo, id, version, OpenOption.DiscardCached);
                }
                else
                    throw new Exception("Entry is not a document");
            }

            // After a shortcut is followed the entry id is the target's, so the call restarts
            // under the target id and the pages are cached under that key.
            if (entry.Id != id)
            {
                return GetPages(repo, entry.Id, version, ooption);
            }

            // Any open option other than UseCached drops the existing entry so ExportPagesFunc
            // rebuilds it from the freshly opened entry.
            if (ooption != OpenOption.UseCached)
                m_pagesCache.TryRemove(uid, out docPages);
            docPages = m_mruCache.QueryCache(uid.ToString(), k => ExportPagesFunc(repo, (DocumentInfo)entry, version));
            return docPages;
        }

        /// <summary>
        /// Stamps the close time of every cached document before clearing all entries, versioned
        /// ones included.
        /// </summary>
        public void ClosePages()
        {
            foreach (var obj in m_pagesCache.Values)
            {
                ClosePages(obj.GetDocID());
            }
            m_pagesCache.Clear();
        }

        /// <summary>
        /// Removes only the current-version entry, but the close time recorded for the id makes
        /// GetPages reject any older cached copy of this document, versioned ones included.
        /// </summary>
        public void ClosePages(int id)
        {
            var uid = MakeUID(id);
            DocumentPageCache dpageDel;
            m_pagesCache.TryRemove(uid, out dpageDel);
            m_cacheUpdated[id.ToString()] = DateTime.UtcNow;
        }

        /// <summary>
        /// Only a folder clears anything: each cached document whose path starts with the folder's
        /// path is closed. A lookup failure for one document is logged and that document is kept,
        /// and closing waits until the loop ends so the dictionary is not changed while it is
        /// enumerated.
        /// </summary>
        public void ClearPagesUnderEntry(EntryInfo en)
        {
            var lstDel = new List<int>();
            foreach (var p in m_pagesCache)
            {
                try
                {
                    if (en.EntryType == EntryType.Folder)
                    {
                        var fo = (FolderInfo)en;
                        var session = fo.Session;
                        var entryInAttach = Entry.GetEntryInfo(p.Value.GetDocID(), session);
                        if (entryInAttach.Path.IndexOf(fo.Path) == 0)
                            lstDel.Add(p.Value.GetDocID());
                    }
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogInformationalException(ex);
                }
            }
            foreach (var i in lstDel)
                ClosePages(i);
        }

        protected string MakeUID(int id)
        {
            return MakeUID(id, 0);
        }

        /// <summary>
        /// Key format: document 42 at version 3 gives "42v3"; version 0 or less gives "42".
        /// </summary>
        protected string MakeUID(int id, int version)
        {
            var uid = id.ToString();
            if (version > 0)
                uid = uid + "v" + version.ToString();
            return uid;
        }


    }
}
