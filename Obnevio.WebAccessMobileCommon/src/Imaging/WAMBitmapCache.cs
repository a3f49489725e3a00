/*
 * Renders repository document pages to image files on demand. Each result is kept as an upload
 * token in a per-instance cache keyed by the string form of WAMCacheKey. GetBitmapCacheEntryPath
 * builds the key and calls PrepareCache. Under a per-session, per-key lock, PrepareCache looks for
 * a fresh entry; otherwise ComputationCache runs ExportFunc, and an entry older than the document
 * or with another rotation is replaced. ExportFunc sets up a DocumentExporter with scale,
 * rotation, annotations, search hits and watermarks, schedules the export and uploads the file.
 * When the first lookup misses, PrepareCache also queues a thread-pool job that warms neighbouring
 * pages through PrepareCachePre, which queues nothing further.
 */
using Obnevio.DocumentServices;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Common;
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Imaging;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig;
using Configuration = Obnevio.WebAccessMobileConfig.Configuration;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobileResources;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Script.Serialization;
using Web.Util.Cache;

namespace Obnevio.WebAccessMobileCommon.Imaging
{
    /// <summary>
    /// Instances own their entries and dispose them, and with them the uploaded files, in
    /// Dispose(true); the lock table and cache manager are static and shared by every instance.
    /// </summary>
    public class WAMBitmapCache : IDisposable
    {
        /// <summary>
        /// One manager for the whole process; each constructor registers its own m_dict with it.
        /// </summary>
        private static WAMCacheManager s_cacheMan = new WAMCacheManager();

        private StaticProperties m_statProps;
        /// <summary>
        /// Computes an entry through ExportFunc on a miss and stores it in m_dict, so both fields
        /// see the same entries under the same string keys.
        /// </summary>
        private ComputationCache<String, CacheEntry> m_mruCache;
        /// <summary>
        /// Keyed by WAMCacheKey.ToString(), not by the struct; writers take lock(m_dict) before
        /// assigning into it.
        /// </summary>
        private IDictionary<String, CacheEntry> m_dict;

        /// <summary>
        /// Describes one rendered variant of a page. Equality through CompareTo looks at fewer
        /// fields than ToString, and the string is what the cache dictionaries are keyed on.
        /// </summary>
        [Serializable]
        internal struct WAMCacheKey : IComparable<WAMCacheKey>
        {
            public String ReposName;
            public Int64 PageId;
            public Int32 Scale;
            public Int32 Rotation;
            public DateTime CacheTime;
            public Obnevio.RepositoryAccess.Search SearchGuid;
            public Int64 TimeStamp;
            public String SessionID;
            public String UserSID;
            public Int32 Version;
            public Boolean annotation;
            public AnnotationType[] excludeanno;

            public Boolean usingipad;

            /// <summary>
            /// SessionID is not a parameter; it is taken from the current HTTP request when there
            /// is one.
            /// </summary>
            public WAMCacheKey(String reposName, Int64 pageGuid, Int32 version, Int32 scale, Int32 rotation, DateTime lastModified, Obnevio.RepositoryAccess.Search search, Int64 ticks, String userSID,
                Boolean anno, AnnotationType[] exanno, Boolean usingipad)
            {
                ReposName = reposName;
                PageId = pageGuid;
                Scale = scale;
                Rotation = rotation;
                CacheTime = lastModified;
                SearchGuid = search;
                TimeStamp = ticks;

                // Without an HttpContext, as on a thread-pool worker, the key gets an empty
                // session id, so its lock object falls under the "" session in i_lock.
                if (HttpContext.Current != null)
                    SessionID = HttpContext.Current.Session.SessionID;
                else
                    SessionID = "";

                UserSID = userSID;

                Version = version;
                annotation = anno;

                // A null exclusion list becomes an empty array, so CompareTo and ToString can read
                // Length and serialize it without null checks.
                if (exanno == null) exanno = new AnnotationType[0];
                excludeanno = exanno;
                this.usingipad = usingipad;
            }

            /// <summary>
            /// Gives the cache dictionary key. It includes rotation, cache time, timestamp,
            /// annotation and iPad flags, but not SessionID, so two sessions of the same user share
            /// entries. Exclusions are written as JSON, so their order changes the string.
            /// </summary>
            public override String ToString()
            {
                return ReposName + "/" + PageId + "/" + Scale + "/" + Rotation + "/" + CacheTime + "/" + TimeStamp + "/" + UserSID + "/" + Version + "/" + annotation + "/" + this.usingipad + "/" + new JavaScriptSerializer().Serialize(excludeanno) + "/" + (SearchGuid == null ? "" : SearchGuid.SearchUuid);
            }

            /// <summary>
            /// Unboxes directly; an argument of another type throws InvalidCastException, and a
            /// null argument throws NullReferenceException, rather than returning false.
            /// </summary>
            public override Boolean Equals(Object obj)
            {
                return Equals((WAMCacheKey)obj);
            }

            public Boolean Equals(WAMCacheKey other)
            {
                return (0 == this.CompareTo(other));
            }

            /// <summary>
            /// Mixes the same fields CompareTo checks first, except Version, so keys differing only
            /// by version share a hash bucket.
            /// </summary>
            public override Int32 GetHashCode()
            {
                String searchGuid = SearchGuid == null ? "" : SearchGuid.SearchUuid;
                return
                    UserSID.GetHashCode() ^
                    Scale.GetHashCode() ^
                    PageId.GetHashCode() ^
                    ReposName.GetHashCode() ^
                    searchGuid.GetHashCode() ^
                    excludeanno.GetHashCode();
            }

            /// <summary>
            /// Zero means equal. The exclusion sets are compared first: any length difference gives
            /// -1, and a type in other missing from this gives 1. For example, {A,B} against {A,C}
            /// returns 1 because C is absent. Otherwise the fields are compared in this order: page
            /// id, user SID, scale, repository name, search uuid, version. Rotation, cache time,
            /// timestamp, annotation flag and iPad flag take no part.
            /// </summary>
            public Int32 CompareTo(WAMCacheKey other)
            {
                Int32 result = 0;

                List<AnnotationType> excludelist = new List<AnnotationType>(excludeanno);
                if (this.excludeanno.Length != other.excludeanno.Length)
                {
                    return -1;
                }
                foreach (AnnotationType antype in other.excludeanno)
                {
                    if (excludelist.IndexOf(antype) == -1)
                    {
                        return 1;
                    }
                }

                String searchGuid = SearchGuid == null ? "" : SearchGuid.SearchUuid;
                String otherSearchGuid = other.SearchGuid == null ? "" : other.SearchGuid.SearchUuid;
                // Each nested level only runs when the previous comparison was zero, so the first
                // non-zero field decides the result.
                if (0 == (result = this.PageId.CompareTo(other.PageId)))
                {
                    if (0 == (result = this.UserSID.CompareTo(other.UserSID)))
                    {
                        if (0 == (result = this.Scale.CompareTo(other.Scale)))
                        {
                            if (0 == (result = this.ReposName.CompareTo(other.ReposName)))
                            {
                                if (0 == (result = String.Compare(searchGuid, otherSearchGuid)))
                                {
                                    if (0 == (result = this.Version.CompareTo(other.Version)))
                                    {
                                        return result;
                                    }
                                    return result;
                                }
                                return result;
                            }
                            return result;
                        }
                        return result;
                    }
                    return result;
                }
                return result;
            }
        }

        /// <summary>
        /// Holds the key an entry was built for and the upload token of its rendered file.
        /// Disposing deletes that file through WAMUploadManager.
        /// </summary>
        [Serializable]
        internal class CacheEntry : IDisposable
        {
            private bool IsDisposed { get; set; }

            internal WAMCacheKey Key;
            public Token token;

            public Boolean IsChecksumInvalid { get; private set; }
            public DateTime LastAccess { get; private set; }
            /// <summary>
            /// Starts at -1 and is only assigned in Dispose, where it becomes 0.
            /// </summary>
            private long m_fileSize = -1;


            /// <summary>
            /// LastAccess starts at creation time; MarkAccessed moves it forward on later hits.
            /// </summary>
            internal CacheEntry(WAMCacheKey key, Token fileName)
            {
                this.Key = key;
                this.token = fileName;
                this.IsChecksumInvalid = false;
                this.LastAccess = DateTime.Now;
            }

            /// <summary>
            /// Returns the same instance so a call can be chained onto a lookup.
            /// </summary>
            public CacheEntry MarkAccessed()
            {
                this.LastAccess = DateTime.Now;
                return this;
            }

            public void SetChecksumInvalid()
            {
                this.IsChecksumInvalid = true;
            }
            public long FileSize
            {
                get { return m_fileSize; }
            }

            /// <summary>
            /// The file is removed at most once, guarded by IsDisposed. A failing removal is logged
            /// at debug level and the entry still counts as disposed, so nothing is retried.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    m_fileSize = 0;
                    if (!IsDisposed)
                    {
                        WAMUploadManager.RemoveFile(token);
                    }
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Debug, AppServerLogger.ErrorType.Service, "BitmapCache/Dispose:");
                }
                IsDisposed = true; GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// The dictionary must exist before the ComputationCache and the manager registration,
        /// because both are handed the same instance.
        /// </summary>
        public WAMBitmapCache()
        {
            m_dict = new Dictionary<String, CacheEntry>();
            m_mruCache = new ComputationCache<String, CacheEntry>(m_dict);
            s_cacheMan.RegisterCache(m_dict);
        }

        /// <summary>
        /// Maps session id to a table of lock objects keyed by cache-key string. It is static, so
        /// all instances serialize on the same objects for the same session and key.
        /// </summary>
        private static ConcurrentDictionary<String, ConcurrentDictionary<String, object>> i_lock = new ConcurrentDictionary<string, ConcurrentDictionary<string, object>>();
        /// <summary>
        /// GetOrAdd leaves an existing session table unchanged, so a repeated call is harmless.
        /// </summary>
        public void addSession(String session)
        {
            i_lock.GetOrAdd(session, new ConcurrentDictionary<String, Object>());
        }

        /// <summary>
        /// Drops the session's lock table. A request still running keeps the lock object it already
        /// holds, but a later call for the same key creates a new one.
        /// </summary>
        public void removeSession(String session)
        {
            ConcurrentDictionary<String, Object> dict = null;
            i_lock.TryRemove(session, out dict);
            if (dict != null) dict.Clear();
        }

        /// <summary>
        /// Returns the token for a page image, exporting it if needed, or null when the export
        /// fails. The whole body runs under the lock for this session and key string, so two
        /// requests for the same variant in one session never export it twice. Different sessions
        /// of the same user lock separately but share entries, because SessionID is not in the
        /// string.
        /// </summary>
        private Token PrepareCache(WAMRepository repo, WAMCacheKey key, DocumentInfo doc, int version, PageInfo page, DocumentPageFormat format, Int32 pagePriority, Boolean anno, AnnotationType[] excludeanno = null)
        {
            lock (i_lock.GetOrAdd(key.SessionID, new ConcurrentDictionary<String, Object>()).GetOrAdd(key.ToString(), new Object()))
            {
            // A fresh hit returns at once without marking access or queueing neighbour preloading.
            CacheEntry cache = FindCacheEntryWithoutChange(key);
            if (cache != null)
            {
                return cache.token;
            }

            string bitmapuser = page.Session.UserIdentity.ToString();

            DateTime lastModified = doc.LastModifiedTime;
            // ComputationCache runs ExportFunc only when the string key is absent.
            cache = m_mruCache.QueryCache(key.ToString(), (k) => ExportFunc(repo,key, doc, version, page, format, pagePriority, anno, excludeanno));

            if (cache != null)
            {
                // A cached render is discarded when the document changed after it was built or it
                // was drawn at another rotation. Only a successful Remove disposes it, so an entry
                // another path already removed does not get its file deleted here.
                if (cache.Key.CacheTime < lastModified || cache.Key.Rotation != key.Rotation)
                {
                    if (m_mruCache.Remove(key.ToString()))
                        cache.Dispose();
                    cache = m_mruCache.QueryCache(key.ToString(), (k) => ExportFunc(repo,key, doc, version, page, format, pagePriority, anno, excludeanno));
                }
            }
            // m_dict is the store behind m_mruCache, so this write is what lookups see. A failed
            // export (null) is not kept, so the next request exports the page again.
            if (cache == null)
            {
                m_mruCache.Remove(key.ToString());
                return null;
            }
            // Assigns the returned entry back under the m_dict lock so the stored value is this
            // exact instance.
            lock (m_dict) m_dict[key.ToString()] = cache;
            try
            {
                // Preloading runs on a pool thread, so this request returns without waiting for
                // neighbouring pages to render.
                System.Threading.ThreadPool.QueueUserWorkItem(delegate (Object unused)
                {
                    // A failure here has no caller to reach, so it is logged rather than left to
                    // end the process.
                    try
                    {
                        PreLoadingCache(repo,key, doc, version, page, format, pagePriority, anno, excludeanno);
                    }
                    catch (Exception ex)
                    {
                        AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Generic);
                    }
                });
            }
            catch(Exception e)
            {

            }
            // Access is marked only after a compute path, not on the early hit above.
            cache.MarkAccessed();
            return cache.token;
            }
        }

        /// <summary>
        /// Same lookup, stale replacement and export as PrepareCache, but without queueing
        /// preloading, so background warming does not cascade. Any exception is logged as critical
        /// and null is returned, because it runs on a worker thread with no caller to report to.
        /// </summary>
        private Token PrepareCachePre(WAMRepository repo, WAMCacheKey key, DocumentInfo doc, int version, PageInfo page, DocumentPageFormat format, Int32 pagePriority, Boolean anno, AnnotationType[] excludeanno = null)
        {
           try
            {
                lock (i_lock.GetOrAdd(key.SessionID, new ConcurrentDictionary<String, Object>()).GetOrAdd(key.ToString(), new Object()))
                {
                    CacheEntry cache = FindCacheEntryWithoutChange(key);
                    if (cache != null)
                    {
                        return cache.token;
                    }
                    string bitmapuser = page.Session.UserIdentity.ToString();
                    DateTime lastModified = doc.LastModifiedTime;
                    cache = m_mruCache.QueryCache(key.ToString(), (k) => ExportFunc(repo,key, doc, version, page, format, pagePriority, anno, excludeanno));

                    if (cache != null)
                    {
                        if (cache.Key.CacheTime < lastModified || cache.Key.Rotation != key.Rotation)
                        {
                            if (m_mruCache.Remove(key.ToString()))
                                cache.Dispose();
                            cache = m_mruCache.QueryCache(key.ToString(), (k) => ExportFunc(repo,key, doc, version, page, format, pagePriority, anno, excludeanno));
                        }
                    }
                    if (cache == null)
                    {
                        m_mruCache.Remove(key.ToString());
                        return null;
                    }
                    // Kept in step with PrepareCache so that entries warmed in the background are
                    // stored the same way.
                    lock (m_dict) m_dict[key.ToString()] = cache;
                    cache.MarkAccessed();
                    return cache.token;
                }
            }
            catch(Exception ex)
            {
                AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Generic);
            }
			return null;
        }

        /// <summary>
        /// Warms three variants in this order: the next page at the same scale, the same page at a
        /// doubled scale, and the previous page. Each is exported only when no fresh entry exists.
        /// Each export goes through PrepareCachePre in turn on this one worker thread, so a slow
        /// page delays the ones after it.
        /// </summary>
        private void PreLoadingCache(WAMRepository repo, WAMCacheKey key, DocumentInfo doc, int version, PageInfo page, DocumentPageFormat format, Int32 pagePriority, Boolean anno, AnnotationType[] excludeanno = null)
        {
            //count of pages
            int count = doc.PageCount;
            
            //loading next page
            if (page.PageNumber < count)
            {
                // The neighbour is loaded fresh by page number, so its own page id and its
                // document's modification time go into the key.
                WAMPage wampage   =  new  WAMPage(repo, doc.Id, version, page.PageNumber + 1);
                PageInfo pageinfo = wampage.Page;
                DateTime lastModified = wampage.DocumentInfo.LastModifiedTime;
                string userSID = repo.Session.UserIdentity.ToString();

                // The new key keeps the requested scale, rotation, search, timestamp and iPad
                // flag. Its SessionID comes from whatever HttpContext this worker thread has.
                WAMCacheKey keynext = new WAMCacheKey(repo.Name, pageinfo.PageId, version, key.Scale, key.Rotation, lastModified, key.SearchGuid, key.TimeStamp, userSID, anno, excludeanno, key.usingipad);
                CacheEntry cachenext = FindCacheEntryWithoutChange(keynext);
                if(cachenext==null)
                  LoadingPageBackGround(repo, keynext, doc, version, pageinfo, format, pagePriority, anno, excludeanno);
            }

            //loading thumb

            int thumbscale = 0;
            // Integer arithmetic: a scale of 2500 gives 5000 * 2 / 100 = 50, later stored as 5000.
            // A scale of 2549 also gives 50, so the result is about twice the scale, rounded down
            // to a multiple of 100.
            thumbscale =key.Scale*2/100;
            // Scales up to 5049 pass this test (5049 * 2 / 100 = 100); from 5050 upward the value
            // is 101 or more and this step is skipped.
            if (thumbscale <= 100)
            {
                WAMPage wampage = new WAMPage(repo, doc.Id, version, page.PageNumber);
                PageInfo pageinfo = wampage.Page;
                DateTime lastModified = wampage.DocumentInfo.LastModifiedTime;
                string userSID = repo.Session.UserIdentity.ToString();

                // thumbscale * 100 puts the value back in the units key.Scale uses.
                WAMCacheKey keynext = new WAMCacheKey(repo.Name, pageinfo.PageId, version, thumbscale*100, key.Rotation, lastModified, key.SearchGuid, key.TimeStamp, userSID, anno, excludeanno, key.usingipad);
                CacheEntry cachenext = FindCacheEntryWithoutChange(keynext);
                if (cachenext == null)
                    LoadingPageBackGround(repo, keynext, doc, version, pageinfo, format, pagePriority, anno, excludeanno);
            }

            //loading previous page
            if (page.PageNumber > 1)
            {
                WAMPage wampage = new WAMPage(repo, doc.Id, version, page.PageNumber - 1);
                PageInfo pageinfo = wampage.Page;
                DateTime lastModified = wampage.DocumentInfo.LastModifiedTime;
                string userSID = repo.Session.UserIdentity.ToString();

                WAMCacheKey keynext = new WAMCacheKey(repo.Name, pageinfo.PageId, version, key.Scale, key.Rotation, lastModified, key.SearchGuid, key.TimeStamp, userSID, anno, excludeanno , key.usingipad);
                CacheEntry cachenext = FindCacheEntryWithoutChange(keynext);
                if (cachenext == null)
                    LoadingPageBackGround(repo, keynext, doc, version, pageinfo, format, pagePriority, anno, excludeanno);
            }
        }
        /// <summary>
        /// Runs synchronously on the caller's thread; "background" here means the pool thread
        /// PrepareCache queued.
        /// </summary>
        private void LoadingPageBackGround(WAMRepository repo, WAMCacheKey key, DocumentInfo doc, int version, PageInfo page, DocumentPageFormat format, Int32 pagePriority, Boolean anno,AnnotationType[] excludeanno=null)
        {
            PrepareCachePre(repo, key, doc, version, page, format, pagePriority, anno, excludeanno);
        }
        /// <summary>
        /// Overload with a fixed priority of 100, for callers that do not choose one.
        /// </summary>
        private CacheEntry ExportFunc(WAMRepository repo,WAMCacheKey key, DocumentInfo doc, int version, PageInfo page, DocumentPageFormat format, Boolean anno, AnnotationType[] excludeanno = null)
        {
            Int32 pagePriority = 100;
            return ExportFunc(repo,key, doc, version, page, format, pagePriority, anno, excludeanno);
        }

        /// <summary>
        /// Renders one page and wraps the upload token in a new CacheEntry. Any exception,
        /// including a failed search highlight, is logged as critical and turned into null, which
        /// PrepareCache treats as "do not cache".
        /// </summary>
        private CacheEntry ExportFunc(WAMRepository repo, WAMCacheKey key, DocumentInfo doc, int version, PageInfo page, DocumentPageFormat format, Int32 pagePriority, Boolean anno, AnnotationType[] excludeanno = null)
        {
            try
            {
                string tempDir = Configuration.Instance.GetTempDirectoryPath();
                int versionNum = version;
                // A fresh GUID prefix keeps concurrent exports of the same page, for example at
                // different scales, from writing the same temporary file.
                string tempFile = Guid.NewGuid().ToString() + "_" + doc.Id + "_" + versionNum + "_" + page.PageNumber + "_" + page.PageId + ".TMP";
                string exportDestPath = Path.Combine(tempDir, tempFile);
                // The path is registered with the temp-file manager before anything is written to
                // it.
                TempFileManager.AddPath(exportDestPath);

                DocumentExporter de = new DocumentExporter();
                // The pixel limits only apply when the page has image data. For example, a 24-bit
                // page of 30000 × 20000 = 600,000,000 pixels exceeds the first limit and returns
                // null without exporting.
                if (page.ImageDataSize > 0)
                {
                    long pageVol = ((long)page.ImageHeight) * ((long)page.ImageWidth);
                    // Depth 24 meets both conditions, so the lower first limit is the one that
                    // decides it.
                    if (page.ImageDepth >= 24 && pageVol > 536870912L)
                        return null;
                    if (page.ImageDepth >= 8 && page.ImageDepth <= 24 && pageVol > 2147483648L)
                        return null;
                }

                de.PageFormat = format;
                de.IncludeAnnotations = anno;
                // Including annotations also turns on blackout of redactions.
                if (anno)
                    de.BlackoutRedactions = true;
                de.ScaleFactor = key.Scale;
                if (excludeanno != null) de.ExcludedAnnotationTypes = excludeanno;
                de.AllowInterpolation = true;

                // One-bit pages are exported at 8 bits per pixel.
                if (page.ImageDepth == 1)
                    de.BitsPerPixel = 8;

                // Highlights come from the search object carried in the key, so keys with
                // different searches render separately.
                if (key.SearchGuid != null)
                {
                    Obnevio.RepositoryAccess.Search srch = null;
                    try
                    {
                        string settings = repo.SettingsCache.GetUserSettings(repo, true).ImageSearchHitColor;
                        // Reads the first "(...)" group as three comma-separated integers;
                        // "(144,238,144)" becomes r=144, g=238, b=144. A setting without that
                        // shape throws, and the throw below then makes the whole export return
                        // null.
                        int left = settings.IndexOf("(") + 1;
                        int right = settings.IndexOf(")");
                        string midStr = settings.Substring(left, right - left);
                        String[] parts = midStr.Split(',');
                        int r = int.Parse(parts[0]);
                        int g = int.Parse(parts[1]);
                        int b = int.Parse(parts[2]);
                        LfColor lightGreen = LfColor.FromRgb(r, g, b);

                        srch = key.SearchGuid;
                        de.AddSearchHitHighlights(
                            srch.GetHitHighlights(doc.Id, page.PageNumber),
                            lightGreen);
                    }
                    catch (Exception ex)
                    {
                        AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Debug, AppServerLogger.ErrorType.Service, "Error applying search highlights:");
                        throw new Exception("Error applying search highlights: " + ex.Message, ex);
                    }
                }

                // Rotation is relative to the page's stored angle. With a requested 90 and a
                // stored 180, -90 % 360 is -90, which becomes 270 and is passed as 27000.
                int angle = (key.Rotation - page.ImageRotationAngle) % 360;
                if (angle < 0)
                {
                    //Make positive angle
                    angle += 360;
                }

                // Only multiples of 90 reach the exporter; any other angle leaves RotationAngle at
                // the exporter's default.
                switch (angle)
                {
                    case 0:
                    case 90:
                    case 180:
                    case 270:
                        de.RotationAngle = angle * 100;
                        break;
                }

                string watermarkText;
                // Cloud mode with mixed web storage reads watermark text and the doc-view switch
                // from the cloud configuration; every other mode reads them from the local
                // Configuration.
                if (OperationMode.Mode == Mode.Cloud && WebStorageUtil.GetWebStorageMode() == WebStorageMode.Mixed)
                {
                    watermarkText = CloudConfigurationCache.Instance.GetBaseConfiguration().CloudGetWatermarkText();
                }
                else
                {
                    watermarkText = Configuration.Instance.GetWatermarkText();
                }

                // Built once per cache instance from the first exported document's session, then
                // reused for every later export on this instance whatever its session.
                if (m_statProps == null)
                    m_statProps = new StaticProperties(doc.Session);

                List<WatermarkSpecification> watList = new List<WatermarkSpecification>();

                Boolean enabledInDocView = watermarkText != null;
                if (OperationMode.Mode == Mode.Cloud && WebStorageUtil.GetWebStorageMode() == WebStorageMode.Mixed)
                {
                    enabledInDocView = CloudConfigurationCache.Instance.GetBaseConfiguration().GetConfiguration().CloudWatermarkSettings.EnabledInDocView == "1";
                }
                else
                {
                    enabledInDocView = Configuration.Instance.GetConfiguration().WatermarkSettings.EnabledInDocView;
                }

                // Group watermarks need both the doc-view switch and at least one watermark on the
                // session that built m_statProps.
                if (enabledInDocView && m_statProps.UserHasGroupWatermark)
                {
                    //make the legacy group watermark
                    RepositoryOptions repoOpts = repo.RepositoryOptions;

                    // An empty configured text falls back to the localized default string.
                    if (String.IsNullOrEmpty(watermarkText))
                    {
                        watermarkText = StringTable.GetString("DEFAULT_WATERMARK");
                    }

                    WatermarkSpecification wat = new WatermarkSpecification();
                    wat.Text = watermarkText;
                    // If the text is still blank, a single U+0001 character is used instead of
                    // empty or whitespace text.
                    if (String.IsNullOrWhiteSpace(wat.Text))
                        wat.Text = "\u0001";
                    wat.Span = repoOpts.WatermarkPointSize;
                    wat.FooterText = WAMSystemTokenReplacer.ReplaceTokensInGroupWatermark(doc.Session, repoOpts.WatermarkFooter);
                    wat.FooterScale = repoOpts.WatermarkFooterPointSize;
                    wat.HeaderText = WAMSystemTokenReplacer.ReplaceTokensInGroupWatermark(doc.Session, repoOpts.WatermarkHeader);
                    wat.HeaderScale = repoOpts.WatermarkHeaderPointSize;
                    wat.Position = repoOpts.WatermarkPosition;
                    wat.Angle = repoOpts.WatermarkRotationAngle;
                    watList.Add(wat);

                    // Each session watermark string is used for body, header and footer alike,
                    // with the repository's sizes, position and angle.
                    WatermarkCollection aggregateWatermarks = repo.Session.GetWatermarks();
                    if (aggregateWatermarks != null)
                    {
                        foreach (String newWatermark in aggregateWatermarks)
                        {
                            WatermarkSpecification wat2 = new WatermarkSpecification();
                            wat2.Text = newWatermark;
                            wat2.Span = repoOpts.WatermarkPointSize;
                            wat2.FooterText = newWatermark;
                            wat2.FooterScale = repoOpts.WatermarkFooterPointSize;
                            wat2.HeaderText = newWatermark;
                            wat2.HeaderScale = repoOpts.WatermarkHeaderPointSize;
                            wat2.Position = repoOpts.WatermarkPosition;
                            wat2.Angle = repoOpts.WatermarkRotationAngle;
                            watList.Add(wat2);
                        }
                    }
                }

                // Tag watermarks are added when the server reports the "Watermark" feature; they
                // carry no header or footer text.
                if (m_statProps.ServerHasWatermarks)
                {
                    //add server side tag watermarks here

                    var tagWatermarks = doc.GetTagWatermarks();
                    foreach (var tagW in tagWatermarks)
                    {
                        WatermarkSpecification wat = new WatermarkSpecification();
                        wat.Angle = tagW.WatermarkRotation;
                        wat.Position = tagW.WatermarkPosition;
                        wat.Span = tagW.WatermarkTextSize;
                        wat.Text = tagW.WatermarkText;
                        wat.HeaderText = "";
                        wat.FooterText = "";

                        watList.Add(wat);
                    }
                }

                // A demo licence adds one more watermark after all the others.
                if (m_statProps.DemoWatermark)
                {
                    // Add the demo watermark.

                    WatermarkSpecification demoWatermark = WAMWatermarkSpecHelper.CreateDemoWatermark();
                    watList.Add(demoWatermark);
                }

                // The exporter's Watermarks is set only when the list has something in it.
                if (watList.Count > 0)
                    de.Watermarks = watList;

                Int32 docID = doc.Id;

                WAMScheduleManager scheduleManager = WAMScheduleManager.Manager;

                IDocumentContents docContents;
                // A positive version renders that stored version from the version history; 0 or
                // less renders the current document.
                if (version > 0)
                    docContents = repo.VersionHistoryCache.GetVersion(doc, version);
                else
                    docContents = doc;


                // Priority comes from the caller; GetBitmapCacheEntryPath passes the Bitmap
                // schedule type as an int.
                WAMDoExport de2 = new WAMDoExport(exportDestPath, de, docContents, page, docID, repo);
                scheduleManager.DoWork(pagePriority, de2);
                // The upload is tagged with the key's session id, which is empty for exports made
                // on a worker thread without an HttpContext.
                var tokenNew = WAMUploadManager.Put(exportDestPath, "", key.SessionID, "");
                return new CacheEntry(key, tokenNew);
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Generic);
                return null;
            }
        }

        /// <summary>
        /// Watermark facts read once from a session: whether it has group watermarks, whether the
        /// server lists the "Watermark" feature, and whether a demo licence applies.
        /// </summary>
        public class StaticProperties
        {
            public Boolean ServerHasWatermarks { get; private set; }

            public Boolean UserHasGroupWatermark { get; private set; }

            public Boolean DemoWatermark { get; private set; }

            public StaticProperties(Session sess)
            {
                WatermarkCollection aggregatedWatermarks = sess.GetWatermarks();
                this.UserHasGroupWatermark = (aggregatedWatermarks != null) && (aggregatedWatermarks.Count > 0);

                ServerHasWatermarks = sess.Repository.GetServer().Features.Contains("Watermark");

                DemoWatermark = WAMWatermarkSpecHelper.HasDemoLicense(sess);
            }
        }

        /// <summary>
        /// Add-or-get for a dictionary keyed by the struct itself. A duplicate key makes Add throw
        /// ArgumentException; the value already stored is then returned through existingVal with
        /// false.
        /// </summary>
        private bool TryAdd(IDictionary<WAMCacheKey, CacheEntry> dict, WAMCacheKey key, CacheEntry value, out CacheEntry existingVal)
        {
            try
            {
                dict.Add(key, value);
                existingVal = null;
                return true;
            }
            catch (ArgumentException)
            {
                existingVal = dict[key];
                return false;
            }
        }


        /// <summary>
        /// Lookup that also marks the entry accessed. A hit older than the requested cache time, or
        /// with another rotation, is removed without being disposed and reported as a miss.
        /// </summary>
        private CacheEntry FindCacheEntry(WAMCacheKey key)
        {
            CacheEntry cacheVal = null;
            if (m_mruCache.TryGetValue(key.ToString(), out cacheVal))
            {
                //check cache date
                if (cacheVal.Key.CacheTime < key.CacheTime || cacheVal.Key.Rotation != key.Rotation)
                {
                    //remove that cache
                    m_mruCache.Remove(key.ToString());
                    return null;
                }
                // A valid hit is marked accessed and written back under the m_dict lock.
                cacheVal.MarkAccessed();
                lock (m_dict) m_dict[key.ToString()] = cacheVal;
                return cacheVal;
            }
            return null;
        }

        /// <summary>
        /// Same check as FindCacheEntry without touching LastAccess. A stored null is treated as a
        /// miss; a stale entry is removed from the MRU cache without disposing it.
        /// </summary>
        private CacheEntry FindCacheEntryWithoutChange(WAMCacheKey key)
        {
            CacheEntry cacheVal = null;
            if (m_mruCache.TryGetValue(key.ToString(), out cacheVal))
            {
                if (cacheVal == null)
                {
                    return null;
                }
                //check cache date
                if (cacheVal.Key.CacheTime < key.CacheTime || cacheVal.Key.Rotation != key.Rotation)
                {
                    //remove that cache
                    m_mruCache.Remove(key.ToString());
                    return null;
                }
                // The hit is reassigned to the same key under the lock.
                lock (m_dict) m_dict[key.ToString()] = cacheVal;
                return cacheVal;
            }
            return null;
        }

        /// <summary>
        /// Returns the cached token for a fresh entry, or null; it never exports.
        /// </summary>
        private Token FindEntryPath(WAMCacheKey key)
        {
            CacheEntry cache = FindCacheEntryWithoutChange(key);
            if (cache != null)
            {
                return cache.token;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Public entry point. It returns the upload token of the rendered PNG, or null if the
        /// export failed. pageId goes into the key while the rendered page is chosen by documentId,
        /// versionNum and pageNum, so callers must pass a pageId matching that page.
        /// </summary>
        public Token GetBitmapCacheEntryPath(WAMRepository repo, Int64 pageId, Int32 rotation, Int32 scale,
           Int32 documentId, Int32 pageNum, Obnevio.RepositoryAccess.Search search, Int64 ticks, Boolean anno, AnnotationType[] exanno, Boolean usingipad, Int32 versionNum = 0)
        {

            // Loading the page here supplies the document's modification time, which becomes the
            // key's cache time, so a changed document gives a newer key.
            WAMPage page = new WAMPage(repo, documentId, versionNum, pageNum); // would have already loaded everything required for this operation
            DocumentPageFormat dpf = DocumentPageFormat.PNG;
            int exportPriority = (int)WAMScheduleManager.ScheduleType.Bitmap;
            DocumentInfo doc = page.DocumentInfo;
            PageInfo docPage = page.Page;
            DateTime lastModified = page.DocumentInfo.LastModifiedTime;
            string userSID = repo.Session.UserIdentity.ToString();

            // The user identity in the key keeps one user's rendered pages, with that user's
            // watermarks and highlights, from being served to another.
            WAMCacheKey key = new WAMCacheKey(repo.Name, pageId, versionNum, scale, rotation, lastModified, search, ticks, userSID, anno, exanno, usingipad);

            return PrepareCache(repo, key, doc, versionNum, docPage, dpf, exportPriority, anno, exanno);
        }

        /// <summary>
        /// Only the explicit Dispose path touches entries; from the finalizer, disposing is false
        /// and nothing is done. Failures while clearing are swallowed.
        /// </summary>
        private void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                // Dispose the cached entries here.
                try
                {
                    // Takes m_dict's value collection, clears the MRU cache, then disposes the
                    // entries that collection yields; each Dispose removes its uploaded file.
                    ICollection<CacheEntry> vals = m_dict.Values;
                    m_mruCache.Clear();
                    foreach (CacheEntry entry in vals)
                    {
                        entry.Dispose();
                    }
                }
                catch
                {
                    //we are shutting down anyway.
                }
            }
        }

        /// <summary>
        /// Calls Dispose(false), so finalization never deletes uploaded files.
        /// </summary>
        ~WAMBitmapCache()
        {
            Dispose(false);
        }

        /// <summary>
        /// Disposes entries and then suppresses finalization, since the finalizer would have
        /// nothing left to do.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        public void TrimCache(TimeSpan maxAge)
        {

        }
    }
}
