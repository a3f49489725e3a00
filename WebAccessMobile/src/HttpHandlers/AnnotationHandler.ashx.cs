/*
 * Serves annotation, stamp and attachment web methods over a repository connection. Reading
 * methods open the document inside WAMConnectionManager.RunActionWithReconnect, capturing the
 * document and pages into locals. They then load annotations page by page through
 * LoadAnnotationsWrapper, which checks volume read rights and sorts each page's list with
 * AnnSorter. Saving registers each batch of changes per page, then saves and clears the session's
 * pending changes for the document, in that order. Stamp methods join the repository's public and
 * personal stamps with recent-stamp slots kept in user settings as paired token and "RGB(...)"
 * colour strings, and a count that UpdateRecentStamps holds at five or below.
 */
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.UserSettings;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobile.Base;
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.SessionState;
using static Obnevio.WebAccessMobileCommon.Connection.WAMConnectionManager;
using Obnevio.WebAccessMobileCommon;
using static Obnevio.WebAccessMobileConfig.Configurations.WAMLoggingOptions;
using WebAccessMobileCommon.Util;
using Session = Obnevio.RepositoryAccess.Session;

namespace Obnevio.WebAccessMobile.HttpHandlers
{
    /// <summary>
    /// Web methods are the members marked WAMWebMethod; IReadOnlySessionState gives the handler
    /// read access to the ASP.NET session, which the methods use for the session id and the
    /// WebAccessMobileSession object.
    /// </summary>
    public class AnnotationHandler : BaseWAIHttpHandler, IReadOnlySessionState
    {
        /// <summary>
        /// The magic special string that indicates that a subentry was not listed due to the page limit
        /// </summary>
        private const string SKIP_LISTING = "SKIP_LISTING";

        private const int STAMP_DATA1_MAX_LENGTH = 500;

        /// <summary>
        /// Maps each AnnotationType value to its index in AnnotationUtil.AnnTypeOrder, or -1 when
        /// the type is absent from that order, since List.IndexOf returns -1 for a missing item.
        /// </summary>
        public static Dictionary<AnnotationType, int> AnnTypeOrderDict;

        private static void SetAnnTypeOrder()
        {
            // Rebuilds only when the map is null or empty, so a filled map is kept as is; the
            // field is public and static, so all requests share it.
            if (AnnTypeOrderDict == null || AnnTypeOrderDict.Count == 0)
            {
                AnnTypeOrderDict = new Dictionary<AnnotationType, int>();
                // Copying the order into a List gives access to IndexOf.
                List<AnnotationType> typeOrder = new List<AnnotationType>(AnnotationUtil.AnnTypeOrder);
                foreach (AnnotationType type in Enum.GetValues(typeof(AnnotationType)))
                {
                    AnnTypeOrderDict[type] = typeOrder.IndexOf(type);
                }
            }
        }

        /// <summary>
        /// Runs once before the type's first use, so the map is filled before any member of the
        /// handler reads it.
        /// </summary>
        static AnnotationHandler()
        {
            SetAnnTypeOrder();
        }

        public class AllAnnotationList
        {
            public AnnotationInfo[] Annotations;
        }

        /// <summary>
        /// Returns the annotations of one page of one document version, sorted, or an empty array
        /// when the user lacks the ReadAnnotations volume right.
        /// </summary>
        [WAMWebMethod]
        public AllAnnotationList GetAnnotations(string repository, int documentId, int versionNum, int pageNum)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetAnnotations");
            AllAnnotationList toReturn = new AllAnnotationList();
            // The versionNum argument is passed through to the helper. A
            // pageId of 0 makes the lookup go by page number.
            toReturn.Annotations = GetAnnotationsHelper(repository, documentId, versionNum, new[] { pageNum }, new long[] { 0 });
            return toReturn;
        }

        /// <summary>
        /// Resolves the requested pages inside the reconnect wrapper, then hands them to
        /// LoadAnnotationsWrapper. Pages are given as parallel arrays of numbers and ids; either
        /// array may be null, but not both.
        /// </summary>
        private AnnotationInfo[] GetAnnotationsHelper(string repository, int documentId, int versionNum, int[] pageNums, long[] pageIds)
        {
            try
            {
                var repo = GetRepositoryByName(repository);
                //open document and get the last version
                DocumentInfo doc = null;
                PageInfo[] pages = null;
                DocumentPageCache lfpages = null;

                // The closure assigns doc, pages and lfpages in the enclosing scope, and
                // RunActionWithReconnect runs it against the repository connection; the values are
                // read only after that call returns.
                Action openAction = () =>
                {
                    doc = (DocumentInfo)repo.OpenEntries.GetEntry(documentId, OpenOption.UseCached, ShortcutOption.FollowShortcut);

                    int numPages = 0;
                    // A positive versionNum takes the page count from that version's statistics; 0
                    // or less uses the current document's count.
                    if (versionNum > 0)
                    {
                        DocumentStatistics stats = repo.VersionHistoryCache.GetVersionStatistics(doc, versionNum);
                        numPages = stats.PageCount;
                    }
                    else
                    {
                        numPages = doc.PageCount;
                    }

                    if (numPages == 0)
                    {
                        // A document with no pages throws a localized error, which the catch below
                        // logs and rethrows.
                        throw new Exception(Obnevio.WebAccessMobileResources.StringTable.GetString("THIS_DOCUMENT_CONTAINS_NO_PAGES"));
                    }


                    lfpages = repo.PageCache.GetPages(repo, documentId, versionNum, OpenOption.UseCached);

                    // When only one array is given, the other is filled with zeros of the same
                    // length so each index falls back to the other lookup: GetAllAnnotations
                    // passes pageNums {1,2,3} and null pageIds, giving pageIds {0,0,0} and lookup
                    // by number.
                    if (pageNums == null && pageIds == null)
                    {
                        throw new Exception("Invalid pages");
                    }

                    if (pageNums == null)
                    {
                        pageNums = new int[pageIds.Length];
                    }
                    else if (pageIds == null)
                    {
                        pageIds = new long[pageNums.Length];
                    }

                    // One slot per requested index; an index whose id and number are both 0 or
                    // less leaves its slot null.
                    pages = new PageInfo[pageNums.Length];
                    for (int i = 0; i < pageNums.Length; i++)
                    {
                        // Page numbers above the count throw; when the numbers were zero-filled,
                        // this check always passes.
                        if (pageNums[i] > numPages)
                        {
                            throw new Exception(string.Format(Obnevio.WebAccessMobileResources.StringTable.GetString("COULD_NOT_LOCATE_PAGE_X_FORMATTER"), pageNums[i]));
                        }

                        // A positive id takes precedence over the page number at the same index.
                        if (pageIds[i] > 0)
                        {
                            pages[i] = lfpages.GetPageById(pageIds[i]);
                        }
                        else if (pageNums[i] > 0)
                        {
                            pages[i] = lfpages.GetPage(pageNums[i]);
                        }
                    }
                };

                WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, openAction);

                // Annotation loading runs after the reconnect wrapper has returned, using the
                // session held by repo.
                return LoadAnnotationsWrapper(repo, doc, pages, lfpages, repo.Session);
            }
            catch (Exception ex)
            {
                // Failures are logged as critical and rethrown by a bare throw, which keeps the
                // original stack trace.
                AppServerLogger.LogException(ex, LogLevel.Critical, AppServerLogger.ErrorType.Generic, null);
                throw;
            }
        }

        /// <summary>
        /// Loads annotations for the given pages of a document or version. Only a DocumentInfo goes
        /// through the volume rights check and owner test; for any other IDocumentContents the
        /// modify flag stays false and no rights are checked.
        /// </summary>
        public static AnnotationInfo[] LoadAnnotationsWrapper(WAMRepository repo, IDocumentContents docOrVersion, PageInfo[] pages, DocumentPageCache pageCache, Obnevio.RepositoryAccess.Session session)
        {
            List<AnnotationInfo> annInfoList = new List<AnnotationInfo>();
            bool hasAnnotationModifiedRight = false;
            if (docOrVersion is DocumentInfo)
            {
                //get annotation rights
                DocumentInfo doc = (DocumentInfo)docOrVersion;
                VolumeInfo volInfo = repo.VolumeCache.GetVolumeInfo(doc.VolumeName, session);
                VolumeSecurity volSecurity = repo.VolumeCache.GetVolumeSecurity(doc.VolumeName, session);
                VolumeRights rights = volSecurity.EffectiveRights;

                // Without the ReadAnnotations bit in the effective rights the caller gets an empty
                // array, not an error.
                if ((rights & VolumeRights.ReadAnnotations) != VolumeRights.ReadAnnotations)
                {
                    return annInfoList.ToArray();
                }

                System.Security.Principal.SecurityIdentifier docOwnerSID = doc.OwnerSid;

                // The modify flag passed to AnnotationUtil is true only when the session user is
                // the document owner.
                hasAnnotationModifiedRight = session.UserIdentity == docOwnerSID;

            }

            if (pages != null)
            {
                // Each page's list is sorted on its own and appended, so the result is grouped
                // page by page in request order, each group in AnnSorter order.
                for (int i = 0; i < pages.Length; i++)
                {
                    var pagesAnnInfo = AnnotationUtil.LoadAnnotations(docOrVersion, pages[i], pageCache, session.UserIdentity, hasAnnotationModifiedRight, session);
                    pagesAnnInfo.Sort(new AnnSorter());
                    annInfoList = annInfoList.Concat(pagesAnnInfo).ToList(); 
                }
            } 
            else
            {
                // With no page array, a null page is passed and the returned list is not sorted.
                annInfoList = AnnotationUtil.LoadAnnotations(docOrVersion, null, pageCache, session.UserIdentity, hasAnnotationModifiedRight, session);
            }

            return annInfoList.ToArray();
        }

        /// <summary>
        /// Lists annotation reasons as id and text pairs; when the server version number is below
        /// 1030 no query is made and an empty array is returned.
        /// </summary>
        [WAMWebMethod]
        public WebAnnotationReason[] GetAllAnnotationReasons(string repository)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetAllAnnotationReasons");
            List<WebAnnotationReason> reasons = new List<WebAnnotationReason>();

            Action annReasonAction = () =>
            {
                var repo = GetRepositoryByName(repository);
                if (repo.Session.ServerVersionNumber >= 1030)
                {
                    foreach (AnnotationReason reason in Annotation.GetAnnotationReasons(repo.Session))
                    {
                        WebAnnotationReason annReason = new WebAnnotationReason();
                        annReason.AnnotationReasonID = reason.Id;
                        annReason.AnnotationReason = reason.Text;
                        reasons.Add(annReason);
                    }
                }
            };

            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, annReasonAction);

            return reasons.ToArray();
        }

        [Serializable]
        public class WebAnnotationReason
        {
            public int AnnotationReasonID;
            public string AnnotationReason;
        }

        /// <summary>
        /// Returns annotations of every page of the document version. Pages are counted first from
        /// the page cache, then the helper opens the document again through the cache to load them.
        /// </summary>
        [WAMWebMethod]
        public AllAnnotationList GetAllAnnotations(string repository, int documentId, int versionNum = 0)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetAllAnnotations");
            var toReturn = new AllAnnotationList();
            WAMRepository repo = GetRepositoryByName(repository);
            DocumentInfo doc = null;
            int[] pages = null;

            Action openAction = () =>
            {
                doc = repo.OpenEntries.GetEntry(documentId, OpenOption.UseCached, ShortcutOption.FollowShortcut) as DocumentInfo;
                // An entry that is not a DocumentInfo fails the as-cast and leaves pages null; the
                // method then returns a list whose Annotations field is null rather than an empty
                // array.
                if (doc == null)
                {
                    return;
                }

                var documentCache = repo.PageCache.GetPages(repo, documentId, versionNum, OpenOption.UseCached);
                var pagesInDoc = documentCache.GetPageCount();
                // Page numbers are 1-based: a 3-page document yields {1, 2, 3}.
                pages = new int[pagesInDoc];
                for (int i = 0; i < pagesInDoc; i++)
                    pages[i] = i + 1;
            };

            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, openAction);

            if (pages == null)
                return toReturn;

            toReturn.Annotations = GetAnnotationsHelper(repository, documentId, versionNum, pages, null);

            return toReturn;
        }

        /// <summary>
        /// Records one batch of changes for a page in the session's pending changes without saving
        /// them; the last argument is true, as SaveAnnotations passes for the first batch of each
        /// page. pageId must parse as a long, or long.Parse throws and the error is logged and
        /// rethrown.
        /// </summary>
        [WAMWebMethod]
        public bool RegisterChanges(string repository, int documentId, string pageId, AnnotationChangeInfo[] changes)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "RegisterChanges");
            try
            {
                AnnotationUtil.RegisterAnnotationChanges(WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session), repository, changes, documentId, long.Parse(pageId), true);
                return true;
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex, LogLevel.Critical, AppServerLogger.ErrorType.Generic, null);
                throw;
            }
        }

        /// <summary>
        /// Registers any batches of changes, then saves and clears the pending changes for
        /// documentId. Returns false when the entry can't be opened or is not a document; pageNum
        /// is used only when neither the batch nor pageId gives a page id.
        /// </summary>
        [WAMWebMethod]
        public bool SaveAnnotations(string repository, int documentId, int versionNum, int pageNum, string pageId, AnnotationChanges[] annchanges)
        {
            var wamSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
            WAMRepository repo = wamSession.ConnectionManager.GetRepositoryByName(repository, false);

            long lPageId;
            // A pageId that fails to parse leaves lPageId at 0, which sends the id lookup below to
            // pageNum.
            long.TryParse(pageId, out lPageId);

            EntryInfo entry = null;
            Action openAction = () =>
            {
                entry = repo.OpenEntries.OpenEntry(documentId, OpenOption.UseCached);

                // convert shortcut to target
                if (entry is EntryInfo && entry.EntryType == EntryType.Shortcut)
                {
                    // A shortcut is replaced by its target, opened through the same cache; the is
                    // test above also excludes a null entry.
                    EntryInfo sc = Entry.GetShortcutTarget(entry.Id, repo.Session);
                    entry = repo.OpenEntries.OpenEntry(sc.Id, OpenOption.UseCached);
                }
            };

            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, openAction);

            if (entry == null)
                return false;

            List<long> pagesWithRevisions = new List<long>();
            List<AnnotationType> updatedAnnTypes = new List<AnnotationType>();
            DocumentInfo doc = entry as DocumentInfo;
            if (doc == null)
                return false;

            if (annchanges != null && annchanges.Any())
            {
                foreach (AnnotationChanges changes in annchanges)
                {
                    // A batch with page id 0 takes lPageId, or else the id of page pageNum, which
                    // is then stored in lPageId so later id-less batches reuse it: with pageId
                    // empty and pageNum 2, the first such batch looks up page 2 and the rest share
                    // its id.
                    if (changes.AnnPageID == 0)
                    {
                        if(lPageId > 0)
                        {
                            changes.AnnPageID = lPageId;
                        }
                        else
                        {
                            PageInfo page = doc.GetPageInfo(pageNum);
                            changes.AnnPageID = lPageId = page.PageId;
                        }
                    }
                    string pageRepository = changes.AnnRepository;
                    // The document id for registration comes from the batch, not from documentId,
                    // and int.Parse throws on a non-numeric value.
                    int docId = int.Parse(changes.AnnDocID);

                    // The flag is true only for the first batch seen for a page id; later batches
                    // for the same page pass false.
                    bool changedCountEachPage = false;
                    if (pagesWithRevisions.Contains(changes.AnnPageID))
                    {
                        changedCountEachPage = false;
                    }
                    else
                    {
                        pagesWithRevisions.Add(changes.AnnPageID);
                        changedCountEachPage = true;
                    }

                    AnnotationUtil.RegisterAnnotationChanges(wamSession, repository, changes.AnnChanges, docId, changes.AnnPageID, changedCountEachPage);
                }
            }

            // Saving runs before the pending changes for this session id, repository and document
            // are cleared.
            AnnotationUtil.SaveAnnotationChanges(repository, documentId, wamSession, HttpContext.Current, ref updatedAnnTypes);
            AnnotationUtil.ClearDocumentChanges(HttpContext.Current.Session.SessionID, repository, documentId);
            return true;
        }
        /// <summary>
        /// Response of GetStampListing: all stamps, and the recent ones that could be matched in
        /// that list, with their colours.
        /// </summary>
        [Serializable]
        public class StampListing
        {
            public StampGridItem[] Stamps { get; set; }
            public ColorStampGridItem[] RecentStamps { get; set; }
        }
        /// <summary>
        /// One stamp row; Data1 holds the stamp's custom data and PublicLabel a localized PUBLIC or
        /// PERSONAL string chosen from IsPublic.
        /// </summary>
        public class StampGridItem
        {
            public string StampName { get; set; }
            public bool IsPublic { get; set; }
            public int StampID { get; set; }
            public string Data1 { get; set; }
            public string PublicLabel { get; set; }

            /// <summary>
            /// Copies every property, including the already localized label, for
            /// ColorStampGridItem's constructor.
            /// </summary>
            protected StampGridItem(StampGridItem other)
            {
                StampName = other.StampName;
                IsPublic = other.IsPublic;
                StampID = other.StampID;
                Data1 = other.Data1;
                PublicLabel = other.PublicLabel;
            }

            public StampGridItem(string stampName, bool isPublic, int stampID, string data1)
            {
                StampName = stampName;
                IsPublic = isPublic;
                StampID = stampID;
                Data1 = data1;
                PublicLabel = Obnevio.WebAccessMobileResources.StringTable.GetString(isPublic ? "PUBLIC" : "PERSONAL");
            }
        }
        /// <summary>
        /// Recent-stamp row: a copied StampGridItem plus a packed colour integer.
        /// </summary>
        public class ColorStampGridItem : StampGridItem
        {
            // color stored in a 24 hex rgb value in BGR format
            public int Color { get; set; }
            /// <summary>
            /// Matches only digits with no spaces, such as RGB(255,128,0), in any letter case.
            /// </summary>
            static Regex _regex = new Regex(@"RGB\((\d+),(\d+),(\d+)\)",
                                                  RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // Initializes the Color field using the "RGB(xxx,xxx,xxx)" string
            // returned in the Global settings
            public ColorStampGridItem(StampGridItem item, string color) : base(item)
            {
                // A null colour or a string that doesn't match leaves Color at 0; a digit run too
                // long for an int makes int.Parse throw.
                if (color != null)
                {
                    Match match = _regex.Match(color);
                    if (match.Success)
                    {
                        int red = int.Parse(match.Groups[1].Value);
                        int green = int.Parse(match.Groups[2].Value);
                        int blue = int.Parse(match.Groups[3].Value);
                        // Red goes in the low byte and blue in bits 16 to 23: RGB(255,128,0) gives
                        // 0x0080FF, 33023. Since UpdateRecentStamps writes the colour's low byte
                        // first, parsing its string returns the low 24 bits of the int it was
                        // given.
                        int value = (blue << 16) | (green << 8) | red;
                        Color = value;
                    }
                }
            }
        }

        /// <summary>
        /// One recent-stamp slot parsed from user settings: Type is the token's first character,
        /// Info the text from index 2 on, Color the raw stored colour string.
        /// </summary>
        [Serializable]
        public class RecentStamp
        {
            public char Type { get; set; }
            public string Info { get; set; }
            public string Color { get; set; }
        }

        /// <summary>
        /// The reconnect action only fetches the repository session and discards it; the listing
        /// itself is built after the wrapper returns, outside the reconnect.
        /// </summary>
        [WAMWebMethod]
        public StampListing GetStampListing(string repository)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetStampListing");
            try
            {
                Action stampListingAction = () =>
                {
                    var session = Obnevio.WebAccessMobileCommon.Connection.WAMConnectionManager.GetSessionHelper(WebAccessMobileSession.GetSessionObject(Context.Session), repository);
                };

                WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, stampListingAction);

                return GetStampListingHelper(WebAccessMobileSession.GetSessionObject(Context.Session), repository);
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex, LogLevel.Critical, AppServerLogger.ErrorType.Generic, null);
                throw;
            }
        }

        public static StampListing GetStampListingHelper(WebAccessMobileSession wamSession, string repoName)
        {
            // The recent-stamp query below is deferred and runs at ToArray. For each recent slot
            // it takes the first matching stamp: type 'C' needs a public stamp, type 'P' a
            // personal one, both with a StampID whose string equals Info; other types match
            // nothing. A slot of type 'C' with Info "12" matches public stamp 12. Unmatched slots
            // are dropped and slot order is kept.
            var stamps = GetListing(wamSession, repoName);
            
            // aggregate recent stamps
            var recentStamps = from recent in GetRecentStamps(wamSession, repoName)
                               // map to a StampGridItem & Color pair
                               let entry = (from stamp in stamps
                                            let check = recent.Type == 'C' ? stamp.IsPublic &&
                                                stamp.StampID.ToString() == recent.Info : recent.Type == 'P' && !stamp.IsPublic &&
                                                stamp.StampID.ToString() == recent.Info
                                            where check
                                            select new Tuple<StampGridItem, string>(stamp, recent.Color)).FirstOrDefault()

                                // only pick up recent stamps that we can locate in the grid
                                where entry != null

                                // map to the returned type used in the UI
                                select new ColorStampGridItem(entry.Item1, entry.Item2);

            // Stamps holds every stamp, RecentStamps only the matched recent ones, each carrying
            // its slot's colour string parsed into an int.
            return new StampListing
            {
                Stamps = stamps,
                RecentStamps = recentStamps.ToArray(),
            };
        }

        /// <summary>
        /// Moves id to slot 0 of the recent-stamp list with its colour, keeping the count at five
        /// or below, and commits the settings with Update. The id is stored as the whole slot
        /// value, which GetRecentStamps later splits into type and info.
        /// </summary>
        [NoRepositoryParam]
        [WAMWebMethod]
        public bool UpdateRecentStamps(string repoName, string id, int color)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "UpdateRecentStamps");
            try
            {
                // Color.FromArgb splits the int as 0xAARRGGBB and the string lists the blue byte
                // first: 0x0080FF becomes RGB(255,128,0), which ColorStampGridItem parses back to
                // 0x0080FF.
                var rgb = Color.FromArgb(color);
                var c = string.Format("RGB({0},{1},{2})", rgb.B, rgb.G, rgb.R);

                var repository = WAMConnectionManager.GetRepositoryHelper(HttpContext.Current.Session, repoName);
                var userSettings = repository.SettingsCache.GetUserSettings(repository, true);

                var cString = userSettings.GetUserAttribute("[Settings]RecentStampCount", false);
                // With no parsable count, the count is set to 1 and nothing shifts, so only slot 0
                // is written below.
                if (!int.TryParse(cString, out int count))
                {
                    userSettings.SetUserAttribute("[Settings]RecentStampCount", "1");
                }
                else
                {
                    // locate the index of the GUID if it exists
                    int index = -1;
                    // Only the first min(count, 5) slots are searched for id.
                    for (int i = 0; i < Math.Min(count, 5); ++i)
                    {
                        if (userSettings.GetUserAttribute("[Settings]RecentStamp" + i, false) == id)
                        {
                            index = i;
                            break;
                        }
                    }

                    // not found - drag all entries down by one and append it to the front
                    if (index == -1)
                    {
                        // slide existing entries down by one
                        for (int i = Math.Min(count, 5); i > 0; --i)
                        {
                            // The loop runs from the highest slot down so each slot is copied
                            // before being overwritten: with count 3 it copies 2 to 3, 1 to 2 and
                            // 0 to 1, freeing slot 0. A slot missing its stamp or colour is not
                            // copied, leaving the slot above unchanged.
                            string stampKey = "[Settings]RecentStamp" + (i - 1);
                            string recentStamp = userSettings.GetUserAttribute(stampKey, false);

                            string colorKey = "[Settings]RecentStampColor" + (i - 1);
                            string recentStampColor = userSettings.GetUserAttribute(colorKey, false);

                            if (recentStamp != null && recentStampColor != null)
                            {
                                userSettings.SetUserAttribute("[Settings]RecentStamp" + i, recentStamp);
                                userSettings.SetUserAttribute("[Settings]RecentStampColor" + i, recentStampColor);
                            }
                        }

                        // increment count, if applicable
                        if (count < 5)
                        {
                            // The count rises by one up to 5; at 5, the slot shifted into index 5
                            // is written but lies beyond the count, so it is never read back.
                            userSettings.SetUserAttribute("[Settings]RecentStampCount", (count + 1).ToString());
                        }
                    }
                    else // existing content - move it to the front and re-append it to the front
                    {
                        // slide existing entries down by one
                        for (int i = index; i > 0; --i)
                        {
                            // Only slots below the found index move down, overwriting it; slots
                            // above and the count stay. Found at slot 2, it copies 1 to 2 and 0 to
                            // 1; found at slot 0, nothing moves and only the colour is rewritten.
                            string stampKey = "[Settings]RecentStamp" + (i - 1);
                            string recentStamp = userSettings.GetUserAttribute(stampKey, false);

                            string colorKey = "[Settings]RecentStampColor" + (i - 1);
                            string recentStampColor = userSettings.GetUserAttribute(colorKey, false);

                            if (recentStamp != null && recentStampColor != null)
                            {
                                userSettings.SetUserAttribute("[Settings]RecentStamp" + i, recentStamp);
                                userSettings.SetUserAttribute("[Settings]RecentStampColor" + i, recentStampColor);
                            }
                        }
                    }
                }

                // make sure the stamp always goes at the top of the list
                userSettings.SetUserAttribute("[Settings]RecentStamp0", id);
                userSettings.SetUserAttribute("[Settings]RecentStampColor0", c);
                // All the Set calls above go through this one settings object, and Update runs
                // once after the last of them.
                userSettings.Update();

                return true;
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex, LogLevel.Critical, AppServerLogger.ErrorType.Generic, null);
                throw;
            }
        }

        /// <summary>
        /// Builds the stamp grid: public stamps first, then personal ones, in enumeration order;
        /// IsPublic comes from each StampInfo and Data1 from its custom data.
        /// </summary>
        private static StampGridItem[] GetListing(WebAccessMobileSession wamSession, string repoName)
        {
            var session = WAMConnectionManager.GetSessionHelper(wamSession, repoName);
            List<StampGridItem> list = new List<StampGridItem>();
            foreach (StampInfo s in Stamp.EnumPublicStamps(session))
                list.Add(new StampGridItem(s.Name, s.IsPublic, s.Id, s.CustomData));
            foreach (StampInfo s in Stamp.EnumPersonalStamps(session))
                list.Add(new StampGridItem(s.Name, s.IsPublic, s.Id, s.CustomData));
            return list.ToArray();
        }

        /// <summary>
        /// Reads count slots of the recent-stamp list; the count is not capped at five here.
        /// </summary>
        private static List<RecentStamp> GetRecentStamps(WebAccessMobileSession WASession, string repoName)
        {
            List<RecentStamp> list = new List<RecentStamp>();
            WAMUserSettings settings = WAMConnectionManager.GetSettingsHelper(WASession, repoName);
            string countString = settings.GetUserAttribute("[Settings]RecentStampCount", false);
            int count;
            if (int.TryParse(countString, out count))
            {
                for (int i = 0; i < count; i++)
                {
                    // A bad slot is logged and skipped while the loop goes on: a missing or empty
                    // token fails at tokenString[0], one of length 1 fails in Substring, and one
                    // of exactly 2 characters gives an empty Info.
                    try
                    {
                        string stringKey = "[Settings]RecentStamp" + i.ToString();
                        string tokenString = settings.GetUserAttribute(stringKey, false);
                        char type = tokenString[0];

                        // The colour may be null; ColorStampGridItem then leaves Color at 0.
                        var color = settings.GetUserAttribute("[Settings]RecentStampColor" + i.ToString(), false);

                        RecentStamp s = new RecentStamp
                        {
                            Type = type,
                            Info = tokenString.Substring(2),
                            Color = color,
                        };

                        list.Add(s);
                    }
                    catch (Exception ex)
                    {
                        AppServerLogger.LogException(ex, LogLevel.Critical, AppServerLogger.ErrorType.Generic, null);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the upload manager's result for the parsed token; an exception from parsing or
        /// removal is logged and rethrown.
        /// </summary>
        [NoRepositoryParam]
        [WAMWebMethod]
        /// <summary>
        /// Removes the file referenced by the token from the Upload Manager
        /// </summary>
        public bool DeleteAttachmentFileByToken(string token)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "DeleteAttachmentFileByToken");
            try
            {
                return WAMUploadManager.RemoveFile(Obnevio.WebAccessMobileCommon.Util.Token.Parse(token));
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex, LogLevel.Critical, AppServerLogger.ErrorType.Generic, null);
                throw;
            }
        }

        /// <summary>
        /// Copies an attachment annotation's file into the upload manager and returns a dictionary
        /// with ChecksumInvalid, IgnoreBadAttachChecksum and Token, the last in the form
        /// DeleteAttachmentFileByToken accepts.
        /// </summary>
        [WAMWebMethod]
        public Dictionary<string, object> GetAttachmentFileToken(string repository, int documentId, string strPageId, int annotationId)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetAttachmentFileToken");
            try
            {
                Dictionary<string, object> toReturn = new Dictionary<string, object>();
                WAMConnectionManager connMgr = WAMConnectionManager.GetConnectionManager(HttpContext.Current.Session);
                WAMRepository repo = connMgr.GetRepositoryByName(repository, false);
                AttachmentAnnotation ann = null;
                long pageId = 0;
                // A page id that fails to parse stays 0.
                long.TryParse(strPageId, out pageId);
                // The cast throws when the annotation is not an attachment; the error is logged
                // and rethrown.
                ann = (AttachmentAnnotation)Annotation.GetInfo(documentId, pageId, annotationId, repo.Session);
                MemoryStream ms = new MemoryStream();
                using (ObnevioReadStream reader = ann.GetAttachmentReader())
                {
                    // The whole file is read into memory in 1 MiB chunks until Read returns 0.
                    byte[] buffer = new byte[1024 * 1024];
                    int nread;
                    while ((nread = reader.Read(buffer, 0, buffer.Length)) > 0)
                        ms.Write(buffer, 0, nread);
                    reader.Close();
                    string storedCheckSum = reader.StoredChecksum;
                    bool checksumInvalid = false;
                    // Checksums are read after the reader is closed. An empty stored checksum
                    // counts as valid; otherwise any difference from the computed one sets the
                    // flag.
                    if (!String.IsNullOrEmpty(storedCheckSum) && !storedCheckSum.Equals(reader.ComputedChecksum))
                        { checksumInvalid = true;  }
                    toReturn["ChecksumInvalid"] = checksumInvalid;

                    //Check if user has webaccess setting to ignore invalid attachment checksums
                    WebAccessMobileSession wamSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                    WAMUserSettings wamSettings = wamSession.ConnectionManager.GetLoggedInUserSettings(wamSession);
                    // True only for the exact value "Yes", compared ordinally and
                    // case-sensitively.
                    toReturn["IgnoreBadAttachChecksum"] = string.Equals(wamSettings["[HiddenDialogs]IgnoreBadAttachChecksum"], "Yes");
                }
                // The writes left the stream at its end, so it is rewound before being handed
                // over.
                ms.Seek(0, SeekOrigin.Begin);
                // The file is stored under a random name with an attachment_ prefix, the session
                // id and the annotation's MIME type.
                Token attToken = WAMUploadManager.Put(ms, "attachment_" + Path.GetRandomFileName(), HttpContext.Current.Session.SessionID, ann.MimeType);
                toReturn["Token"] = attToken.ToString();
                ms.Close();

                return toReturn;
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex, LogLevel.Critical, AppServerLogger.ErrorType.Generic, null);
                throw;
            }

        }

        /// <summary>
        /// Orders annotations within one page for LoadAnnotationsWrapper. Two sticky notes sort top
        /// to bottom by Y, and on equal Y by descending X: at Y 10, a note at X 20 comes before one
        /// at X 5. Different types sort by their first appearance in AnnotationUtil.AnnTypeOrder.
        /// </summary>
        public class AnnSorter : IComparer<AnnotationInfo>
        {
            public int Compare(AnnotationInfo ai1, AnnotationInfo ai2)
            {
                if (ai1.Type == ai2.Type && ai1.Type == (int)AnnotationType.StickyNote)
                {
                    if (((StickyNoteAnnotationInfo)ai1.MoreInfo).Position.Y < ((StickyNoteAnnotationInfo)ai2.MoreInfo).Position.Y)
                    {
                        return -1;
                    }
                    else if (((StickyNoteAnnotationInfo)ai1.MoreInfo).Position.Y > ((StickyNoteAnnotationInfo)ai2.MoreInfo).Position.Y)
                    {
                        return 1;
                    }
                    else
                    {
                        if (((StickyNoteAnnotationInfo)ai1.MoreInfo).Position.X < ((StickyNoteAnnotationInfo)ai2.MoreInfo).Position.X)
                        {
                            return 1;
                        }
                        else if (((StickyNoteAnnotationInfo)ai1.MoreInfo).Position.X > ((StickyNoteAnnotationInfo)ai2.MoreInfo).Position.X)
                        {
                            return -1;
                        }

                        return 0;
                    }

                }
                else if (ai1.Type != ai2.Type)
                {
                    // Whichever type appears first in the order sorts first; if neither appears,
                    // the loop finishes and the redaction, highlight and underline rules below
                    // decide.
                    foreach (AnnotationType t in AnnotationUtil.AnnTypeOrder)
                    {
                        if ((int)t == ai1.Type)
                            return -1;
                        if ((int)t == ai2.Type)
                            return 1;
                    }
               
                }

                // These rules only decide order between annotations of different types.
                // Annotations of the same type go on to the ZOrder check.
                if (ai1.Type != ai2.Type && (ai1.Type == (int)AnnotationType.Redaction || ai1.Type == (int)AnnotationType.Highlight || ai2.Type == (int)AnnotationType.Underline))
                    return 1;
                if (ai1.Type != ai2.Type && (ai2.Type == (int)AnnotationType.Redaction || ai2.Type == (int)AnnotationType.Highlight || ai1.Type == (int)AnnotationType.Underline))
                    return -1;
                // Same-type annotations other than sticky notes, and different types that no rule
                // decides, sort by ascending ZOrder.
                if (ai1.ZOrder < ai2.ZOrder)
                    return -1;
                if (ai1.ZOrder == ai2.ZOrder)
                    return 0;
                else
                    return 1;
            }
        }
    }
}
