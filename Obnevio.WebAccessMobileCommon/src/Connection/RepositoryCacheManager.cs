/*
 * Keeps lazily built copies of repository data and helper caches for one session, so repeated
 * requests avoid fetching them again. Most getters follow one pattern: if the backing field is
 * null, build the value from the WAMRepository's session, store it, and return the stored value;
 * later calls get the stored value whatever repo they pass. Init creates the two image caches
 * under m_lock. Clear resets most fields under the same lock, so the next getter call rebuilds
 * them, and it disposes the bitmap cache. TrimCache ages out entries in the four caches that
 * support it, and the three property getters parse server responses through DeserializeFromString
 * into name-keyed dictionaries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Web;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobileCommon.Imaging;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig.Configurations;
using Trustee = Obnevio.RepositoryAccess.Trustee;
using TrusteeType = Obnevio.RepositoryAccess.TrusteeType;
using LfPortable.Security.Principal;
using Web.Util;
using WebAccessMobileCommon.Metadata;

namespace Obnevio.WebAccessMobileCommon.Connection
{
    /// <summary>
    /// Ties its state to the session id taken from the repository it is built with; the fields
    /// below start null and are filled on first use by their getters.
    /// </summary>
    public class RepositoryCacheManager
    {
        /// <summary>
        /// Set by Init once creating the image caches has been tried, even if that threw; Clear
        /// resets it so the next Init builds them again.
        /// </summary>
        private bool m_initialized;
        private EffectiveAccessTokenInfo m_effectiveAccessToken;
        private UserInfo m_lfUserInfo;
        private string[] m_groups;
        private TrusteeInfo m_trInfo;
        /// <summary>
        /// Maps SIDs to resolved account names; only successful lookups are stored, so a SID whose
        /// lookup failed is tried again on its next request.
        /// </summary>
        private ConcurrentDictionary<SecurityIdentifier, string> m_accountNameCache;
        private Server m_server;
        /// <summary>
        /// Maps each Privileges value to whether the session holds it; null until the first
        /// HasPrivilege call and again after Clear.
        /// </summary>
        private ConcurrentDictionary<Privileges, bool> m_privilege;
        private RepositoryOptions m_dbo;
        private global::WebAccessMobileCommon.Util.WAMSettingsCache m_settingsCache;
        private global::WebAccessMobileCommon.Util.DigitalSignatureCache m_sigCache;
        private global::WebAccessMobileCommon.Util.SignatureImageCache m_SignatureImageCache;
        private global::WebAccessMobileCommon.Util.VolumeCache m_volumeCache;
        private global::WebAccessMobileCommon.Util.VersionHistoryCache m_versionCache;
        private global::Obnevio.WebAccessMobileCommon.Util.FieldCache m_fieldCache;
        private global::WebAccessMobileCommon.Util.TagCache m_tagCache;
        private List<WAMLinkDefinition> m_linkDefinitions;
        private List<EntryLinkTypeInfo> m_linkTypes;
        private List<TagInfo> m_authorizedTags;
        private global::WebAccessMobileCommon.Util.WordLocationCache m_WordLocationCache;
        private global::WebAccessMobileCommon.Util.SingleEntryListingCache m_SingleEntryListingCache;
        private global::WebAccessMobileCommon.Util.BreadcrumbCache m_BreadcrumbCache;
        private WAMImageCache m_DocumentImageCache;
        private global::Obnevio.WebAccessMobileCommon.Util.PageCache m_PageCache;
        private WAMBitmapCache m_BitmapCache;
        private global::Obnevio.WebAccessMobileCommon.Util.BusinessProcessPermissionCache m_BusinessProcessPermissionCache;
        protected List<ClassificationLevelInfo> m_classificationLevels;
        /// <summary>
        /// The three property maps are keyed by the tag, template or field name cut from each
        /// response href; null means not yet loaded or cleared.
        /// </summary>
        private Dictionary<string, WAPropertyCollection> m_tagProperties;
        private Dictionary<string, WAPropertyCollection> m_templateProperties;
        private Dictionary<string, WAPropertyCollection> m_fieldProperties;

        /// <summary>
        /// Copied from the repository in the constructor; SettingsCache uses it to find the web
        /// storage its settings are read from.
        /// </summary>
        public string SessionID { get; internal set; }

        /// <summary>
        /// Guards Init, Clear and GetServer; the link types and classification levels use their own
        /// locks below, so their enumerations do not contend with these.
        /// </summary>
        private object m_lock = new object();
        private object m_linkDefinitionsLock = new object();
        protected object m_classificationLevelLock = new object();

        /// <summary>
        /// Takes only the session id from repo and does not keep the repo, so every later getter
        /// that needs the server must be passed one.
        /// </summary>
        public RepositoryCacheManager(WAMRepository repo)
        {
            SessionID = repo.SessionID;
            Init();
        }

        /// <summary>
        /// Double-checked: the unlocked test skips locking once initialized, and the second test
        /// inside the lock stops two threads that both passed the first from creating the caches
        /// twice.
        /// </summary>
        public void Init()
        {
            if (m_initialized)
                return;

            using (new LockWrapper(m_lock))
            {
                if (!m_initialized)
                {
                    // A failure here is logged rather than thrown and m_initialized is still set,
                    // so a cache that failed to construct stays null until Clear followed by
                    // another Init.
                    try
                    {
                        if (m_BitmapCache == null)
                            m_BitmapCache = new WAMBitmapCache();
                        if (m_DocumentImageCache == null)
                            m_DocumentImageCache = new WAMImageCache();
                    }
                    catch (Exception ex)
                    {
                        AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Generic, null);
                    }
                    m_initialized = true;
                }
            }
        }

        /// <summary>
        /// With disposing false the Server object survives, so GetServer does not fetch and refresh
        /// it again; the access token, user info, groups, account names and link lists are not
        /// assigned here and are kept across Clear.
        /// </summary>
        public void Clear(bool disposing = true)
        {
            using (new LockWrapper(m_lock))
            {
                // Resetting the flag lets the next DocumentImageCache or WAMBitmapCache access run
                // Init and recreate both image caches.
                m_initialized = false;
                m_trInfo = null;
                if (disposing)
                    m_server = null;
                m_privilege = null;
                m_dbo = null;
                m_settingsCache = null;
                m_sigCache = null;
                m_SignatureImageCache = null;
                m_volumeCache = null;
                m_fieldCache = null;
                m_tagCache = null;
                m_authorizedTags = null;
                m_WordLocationCache = null;
                m_BreadcrumbCache = null;
                m_BusinessProcessPermissionCache = null;
                m_classificationLevels = null;
                m_SingleEntryListingCache = null;
                m_DocumentImageCache = null;
                m_PageCache = null;
                if (m_versionCache != null)
                    m_versionCache = null;
                m_tagProperties = null;
                m_templateProperties = null;
                m_fieldProperties = null;
                // Only the bitmap cache is disposed; the other caches are just dropped. A failing
                // Dispose is logged and the field is still nulled, so a fresh cache is created
                // later.
                if (m_BitmapCache != null)
                {
                    try
                    {
                        m_BitmapCache.Dispose();
                    }
                    catch (Exception ex)
                    {
                        AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Service, "Method: Clear");
                    }
                    m_BitmapCache = null;
                }
            }
        }

        /// <summary>
        /// Runs outside m_lock and skips caches that are null. Each trim is wrapped on its own, so
        /// a throw from the image cache is logged as informational and the bitmap, page and version
        /// caches are still trimmed.
        /// </summary>
        public void TrimCache(TimeSpan maxAge)
        {
            if (m_DocumentImageCache != null)
            {
                try
                {
                    m_DocumentImageCache.TrimCache(maxAge);
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogInformationalException(ex);
                }
            }
            if (m_BitmapCache != null)
            {
                try
                {
                    m_BitmapCache.TrimCache(maxAge);
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogInformationalException(ex);
                }
            }
            if (m_PageCache != null)
            {
                try
                {
                    m_PageCache.TrimCache(maxAge);
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogInformationalException(ex);
                }
            }
            if (m_versionCache != null)
            {
                try
                {
                    m_versionCache.TrimCache(maxAge);
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogInformationalException(ex);
                }
            }
        }

        /// <summary>
        /// The first repo passed decides the result; later calls return the stored token without
        /// touching repo.
        /// </summary>
        public EffectiveAccessTokenInfo GetEffectiveAccessTokenInfo(WAMRepository repo)
        {
            if (m_effectiveAccessToken == null)
                m_effectiveAccessToken = Trustee.GetEffectiveAccessTokenInfo(repo.Session.UserIdentity, repo.Session);
            return m_effectiveAccessToken;
        }

        /// <summary>
        /// Loaded only when the trustee type is LFUser; for other trustee types the result stays
        /// null, and each call repeats the check against the cached trustee info.
        /// </summary>
        public UserInfo GetLFUserInfo(WAMRepository repo)
        {
            if (m_lfUserInfo == null && GetTrusteeInfo(repo).TrusteeType == TrusteeType.LFUser)
                m_lfUserInfo = (UserInfo)Account.GetInfo(repo.Session.UserIdentity, repo.Session);
            return m_lfUserInfo;
        }

        /// <summary>
        /// Three cases on the session's user SID: an account SID reads that account's own group
        /// list; any other SID except the world SID collects the names of its linked trustees of
        /// type LFGroup; the world SID gets an empty array rather than null. The result is cached
        /// in every case.
        /// </summary>
        public string[] GetGroups(WAMRepository repo)
        {
            if (m_groups == null)
            {
                LFSecurityIdentifier userSid = repo.Session.LFUserIdentity;
                if (AccountReference.IsAccountSid(userSid))
                {
                    m_groups = Account.GetInfo(userSid, repo.Session).Groups;
                }
                else if (!userSid.IsWellKnown(WellKnownSidType.WorldSid))
                {
                    m_groups = Trustee.GetLinkedAccounts((LFIdentityReference)userSid, repo.Session)
                        .Where(g => g.TrusteeType == TrusteeType.LFGroup)
                        .Select(group => group.AccountName)
                        .ToArray();
                }
                else
                {
                    m_groups = new string[0];
                }
            }
            return m_groups;
        }

        /// <summary>
        /// Cached after the first lookup; GetLFUserInfo depends on it, and Clear resets it so the
        /// next call asks the server again.
        /// </summary>
        public TrusteeInfo GetTrusteeInfo(WAMRepository repo)
        {
            if (m_trInfo == null)
                m_trInfo = Trustee.GetInfo(repo.Session.UserIdentity, repo.Session);
            return m_trInfo;
        }

        /// <summary>
        /// The dictionary is created on the first call. A lookup that throws is logged and returns
        /// null without caching, so callers must handle null.
        /// </summary>
        public string GetAccountName(WAMRepository repo, SecurityIdentifier sid)
        {
            if (m_accountNameCache == null)
                m_accountNameCache = new ConcurrentDictionary<SecurityIdentifier, string>();

            string accountName;
            if (!m_accountNameCache.TryGetValue(sid, out accountName))
            {
                try
                {
                    accountName = new AccountReference(sid, repo.Session).AccountName;
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogInformationalException(ex);
                    return null;
                }
                m_accountNameCache[sid] = accountName;
            }
            return accountName;
        }

        /// <summary>
        /// The whole fetch is held under m_lock, so concurrent callers wait and share one Server;
        /// Refresh runs only when the object is first obtained, not on later calls.
        /// </summary>
        public Server GetServer(WAMRepository repo)
        {
            using (new LockWrapper(m_lock))
            {
                if (m_server == null)
                {
                    m_server = repo.RepoReg.GetServer();
                    m_server.Refresh();
                }
            }
            return m_server;
        }

        /// <summary>
        /// The session passed on the first call fills the map for every Privileges name through
        /// HasAllPrivileges; later calls ignore their session argument. A value with no entry in
        /// the map yields false, because TryGetValue leaves hasPrivilege false.
        /// </summary>
        public bool HasPrivilege(Privileges p, Session session)
        {
            if (m_privilege == null)
            {
                // Filled into a local dictionary and assigned only when complete, so a concurrent
                // caller never sees a partly filled map.
                ConcurrentDictionary<Privileges, bool> privileges = new ConcurrentDictionary<Privileges, bool>();
                foreach (string name in Enum.GetNames(typeof(Privileges)))
                {
                    Privileges privilege = (Privileges)Enum.Parse(typeof(Privileges), name);
                    privileges[privilege] = session.HasAllPrivileges(privilege);
                }
                m_privilege = privileges;
            }
            bool hasPrivilege = false;
            m_privilege.TryGetValue(p, out hasPrivilege);
            return hasPrivilege;
        }

        /// <summary>
        /// With a null session nothing is cached and null is returned, so a later call that has a
        /// session can still build the options.
        /// </summary>
        public RepositoryOptions GetRepositoryOptions(WAMRepository repo)
        {
            if (m_dbo == null && repo.Session != null)
                m_dbo = new RepositoryOptions(repo.Session);
            return m_dbo;
        }

        /// <summary>
        /// Created on first access over the web storage looked up by SessionID, which the
        /// constructor has already set.
        /// </summary>
        public global::WebAccessMobileCommon.Util.WAMSettingsCache SettingsCache
        {
            get
            {
                if (m_settingsCache == null)
                {
                    IStateServer storage = WebStorageUtil.GetWebStorage(SessionID);
                    m_settingsCache = new global::WebAccessMobileCommon.Util.WAMSettingsCache(storage);
                }
                return m_settingsCache;
            }
        }

        public global::WebAccessMobileCommon.Util.DigitalSignatureCache SignatureCache
        {
            get
            {
                if (m_sigCache == null)
                    m_sigCache = new global::WebAccessMobileCommon.Util.DigitalSignatureCache();
                return m_sigCache;
            }
        }

        public global::WebAccessMobileCommon.Util.SignatureImageCache SignatureImageCache
        {
            get
            {
                if (m_SignatureImageCache == null)
                    m_SignatureImageCache = new global::WebAccessMobileCommon.Util.SignatureImageCache();
                return m_SignatureImageCache;
            }
        }

        public global::WebAccessMobileCommon.Util.VolumeCache VolumeCache
        {
            get
            {
                if (m_volumeCache == null)
                    m_volumeCache = new global::WebAccessMobileCommon.Util.VolumeCache();
                return m_volumeCache;
            }
        }

        public global::WebAccessMobileCommon.Util.VersionHistoryCache VersionHistoryCache
        {
            get
            {
                if (m_versionCache == null)
                    m_versionCache = new global::WebAccessMobileCommon.Util.VersionHistoryCache();
                return m_versionCache;
            }
        }

        public global::Obnevio.WebAccessMobileCommon.Util.FieldCache FieldCache
        {
            get
            {
                if (m_fieldCache == null)
                    m_fieldCache = new global::Obnevio.WebAccessMobileCommon.Util.FieldCache();
                return m_fieldCache;
            }
        }

        public global::WebAccessMobileCommon.Util.TagCache TagCache
        {
            get
            {
                if (m_tagCache == null)
                    m_tagCache = new global::WebAccessMobileCommon.Util.TagCache();
                return m_tagCache;
            }
        }

        /// <summary>
        /// Shared by GetLinkDefinitions and GetLinkTypes, so one enumeration fills both lists; the
        /// outer null check avoids taking the lock once they exist.
        /// </summary>
        private void InitLinkTypes(WAMRepository repo)
        {
            if (m_linkDefinitions == null)
            {
                using (new LockWrapper(m_linkDefinitionsLock))
                {
                    if (m_linkDefinitions == null)
                    {
                        // Filled locally and published only when complete; the link types are
                        // assigned first because the unlocked check reads the definitions.
                        List<WAMLinkDefinition> definitions = new List<WAMLinkDefinition>();
                        List<EntryLinkTypeInfo> types = new List<EntryLinkTypeInfo>();
                        // Each link type adds one definition and one type entry, so both lists
                        // have the same length and order, and index i in one matches index i in
                        // the other.
                        foreach (IEntryLinkTypeInfo linkTypeInfo in EntryLinkType.EnumAll(repo.Session))
                        {
                            EntryLinkTypeInfo linkType = (EntryLinkTypeInfo)linkTypeInfo;
                            definitions.Add(new WAMLinkDefinition(linkType));
                            types.Add(linkType);
                        }
                        m_linkTypes = types;
                        m_linkDefinitions = definitions;
                    }
                }
            }
        }

        public List<WAMLinkDefinition> GetLinkDefinitions(WAMRepository repo)
        {
            InitLinkTypes(repo);
            return m_linkDefinitions;
        }

        public List<EntryLinkTypeInfo> GetLinkTypes(WAMRepository repo)
        {
            InitLinkTypes(repo);
            return m_linkTypes;
        }

        /// <summary>
        /// Read through a disposable reader, copied into a list and cached until
        /// ClearAuthorizedTags or Clear drops it.
        /// </summary>
        public List<TagInfo> GetAuthorizedTags(WAMRepository repo)
        {
            if (m_authorizedTags == null)
            {
                List<TagInfo> tags = new List<TagInfo>();
                using (TagInfoReader reader = repo.Session.EnumAuthorizedTags())
                {
                    foreach (ITagInfo tagInfo in reader)
                        tags.Add((TagInfo)tagInfo);
                }
                m_authorizedTags = tags;
            }
            return m_authorizedTags;
        }

        /// <summary>
        /// Only drops the list; the next GetAuthorizedTags call reads the tags from the session
        /// again.
        /// </summary>
        public void ClearAuthorizedTags()
        {
            m_authorizedTags = null;
        }

        public global::WebAccessMobileCommon.Util.WordLocationCache WordLocationCache
        {
            get
            {
                if (m_WordLocationCache == null)
                    m_WordLocationCache = new global::WebAccessMobileCommon.Util.WordLocationCache();
                return m_WordLocationCache;
            }
        }

        public global::WebAccessMobileCommon.Util.SingleEntryListingCache SingleEntryListingCache
        {
            get
            {
                if (m_SingleEntryListingCache == null)
                    m_SingleEntryListingCache = new global::WebAccessMobileCommon.Util.SingleEntryListingCache();
                return m_SingleEntryListingCache;
            }
        }

        public global::WebAccessMobileCommon.Util.BreadcrumbCache BreadcrumbCache
        {
            get
            {
                if (m_BreadcrumbCache == null)
                    m_BreadcrumbCache = new global::WebAccessMobileCommon.Util.BreadcrumbCache();
                return m_BreadcrumbCache;
            }
        }

        /// <summary>
        /// Calls Init first so a cache dropped by Clear is recreated before it is returned; the
        /// value can still be null if its constructor threw.
        /// </summary>
        public WAMImageCache DocumentImageCache
        {
            get
            {
                Init();
                return m_DocumentImageCache;
            }
        }

        /// <summary>
        /// The page cache is built with the repo given on the first call; repos passed later are
        /// ignored until Clear drops it.
        /// </summary>
        public global::Obnevio.WebAccessMobileCommon.Util.PageCache GetPageCache(WAMRepository repo)
        {
            if (m_PageCache == null)
                m_PageCache = new global::Obnevio.WebAccessMobileCommon.Util.PageCache(repo);
            return m_PageCache;
        }

        public WAMBitmapCache WAMBitmapCache
        {
            get
            {
                Init();
                return m_BitmapCache;
            }
        }

        public global::Obnevio.WebAccessMobileCommon.Util.BusinessProcessPermissionCache BusinessProcessPermissionCache
        {
            get
            {
                if (m_BusinessProcessPermissionCache == null)
                    m_BusinessProcessPermissionCache = new global::Obnevio.WebAccessMobileCommon.Util.BusinessProcessPermissionCache();
                return m_BusinessProcessPermissionCache;
            }
        }

        /// <summary>
        /// Uses its own lock, separate from m_lock, and is filled again on the next call after
        /// Clear sets the list to null.
        /// </summary>
        public List<ClassificationLevelInfo> GetClassificationLevels(WAMRepository repo)
        {
            if (m_classificationLevels == null)
            {
                using (new LockWrapper(m_classificationLevelLock))
                {
                    // Checked again inside the lock; the list is filled locally and published
                    // only when complete.
                    if (m_classificationLevels == null)
                    {
                        List<ClassificationLevelInfo> levels = new List<ClassificationLevelInfo>();
                        using (ClassificationLevelInfoReader reader = ClassificationLevel.Enum(repo.Session))
                        {
                            foreach (ClassificationLevelInfo level in reader)
                                levels.Add(level);
                        }
                        m_classificationLevels = levels;
                    }
                }
            }
            return m_classificationLevels;
        }

        /// <summary>
        /// Asks the server for the single LF:Name property of every tag, and uses only responses
        /// whose first PropStat status contains 200. A thrown exception, including a duplicate name
        /// rejected by Dictionary.Add, is logged, and the entries gathered so far are still cached
        /// as the result.
        /// </summary>
        public Dictionary<string, WAPropertyCollection> GetTagProperties(WAMRepository repo)
        {
            if (m_tagProperties == null)
            {
                Dictionary<string, WAPropertyCollection> properties = new Dictionary<string, WAPropertyCollection>();
                try
                {
                    List<PropValue> requested = new List<PropValue>();
                    requested.Add(new PropValue() { Name = "LF:Name", Namespace = "http://obnevio.com/namespaces/cr/fields/" });
                    foreach (PropResponse response in Tag.GetExtendedProperties(requested, repo.Session))
                    {
                        if (response.PropStat[0].Status.Contains("200"))
                        {
                            // The href is URL decoded and the name taken after the marker; the
                            // offset 8 is the length of "+LF/tag/", so a decoded href ending in
                            // +LF/tag/Invoice gives the key Invoice.
                            string href = HttpUtility.UrlDecode(response.Href);
                            int nameStart = href.IndexOf("+LF/tag/") + 8;
                            WAPropertyCollection collection = new WAPropertyCollection();
                            // Each returned property replaces languages, so the collection keeps
                            // only the last property's parsed pairs; with one property requested,
                            // those are the pairs of that value.
                            foreach (PropValue prop in response.PropStat[0].Props)
                                collection.languages = DeserializeFromString(prop.Value);
                            properties.Add(href.Substring(nameStart), collection);
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Generic, null);
                }
                m_tagProperties = properties;
            }
            return m_tagProperties;
        }

        /// <summary>
        /// Only drops the map; the next GetTagProperties call fetches it from the server again.
        /// </summary>
        public void ClearTagProperties()
        {
            m_tagProperties = null;
        }

        /// <summary>
        /// Same flow as GetTagProperties, reading template responses and keying them by the text
        /// after "+LF/pset/"; the offset 9 is that marker's length.
        /// </summary>
        public Dictionary<string, WAPropertyCollection> GetTemplateProperties(WAMRepository repo)
        {
            if (m_templateProperties == null)
            {
                Dictionary<string, WAPropertyCollection> properties = new Dictionary<string, WAPropertyCollection>();
                try
                {
                    List<PropValue> requested = new List<PropValue>();
                    requested.Add(new PropValue() { Name = "LF:Name", Namespace = "http://obnevio.com/namespaces/cr/fields/" });
                    foreach (PropResponse response in Template.GetExtendedProperties(requested, repo.Session))
                    {
                        if (response.PropStat[0].Status.Contains("200"))
                        {
                            string href = HttpUtility.UrlDecode(response.Href);
                            int nameStart = href.IndexOf("+LF/pset/") + 9;
                            WAPropertyCollection collection = new WAPropertyCollection();
                            foreach (PropValue prop in response.PropStat[0].Props)
                                collection.languages = DeserializeFromString(prop.Value);
                            properties.Add(href.Substring(nameStart), collection);
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Generic, null);
                }
                m_templateProperties = properties;
            }
            return m_templateProperties;
        }

        /// <summary>
        /// Only drops the map; the next GetTemplateProperties call fetches it again.
        /// </summary>
        public void ClearTemplateProperties()
        {
            m_templateProperties = null;
        }

        /// <summary>
        /// Same flow again for fields, keyed by the text after "+LF/prop/", whose length gives the
        /// offset 9; cached until ClearFieldProperties or Clear.
        /// </summary>
        public Dictionary<string, WAPropertyCollection> GetFieldProperties(WAMRepository repo)
        {
            if (m_fieldProperties == null)
            {
                Dictionary<string, WAPropertyCollection> properties = new Dictionary<string, WAPropertyCollection>();
                try
                {
                    List<PropValue> requested = new List<PropValue>();
                    requested.Add(new PropValue() { Name = "LF:Name", Namespace = "http://obnevio.com/namespaces/cr/fields/" });
                    foreach (PropResponse response in Field.GetExtendedProperties(requested, repo.Session))
                    {
                        if (response.PropStat[0].Status.Contains("200"))
                        {
                            string href = HttpUtility.UrlDecode(response.Href);
                            int nameStart = href.IndexOf("+LF/prop/") + 9;
                            WAPropertyCollection collection = new WAPropertyCollection();
                            foreach (PropValue prop in response.PropStat[0].Props)
                                collection.languages = DeserializeFromString(prop.Value);
                            properties.Add(href.Substring(nameStart), collection);
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Generic, null);
                }
                m_fieldProperties = properties;
            }
            return m_fieldProperties;
        }

        /// <summary>
        /// Only drops the map; the next GetFieldProperties call fetches it again.
        /// </summary>
        public void ClearFieldProperties()
        {
            m_fieldProperties = null;
        }

        /// <summary>
        /// Parses lines of key=value text into pairs. Null or empty input, or input made only of
        /// line breaks, returns null rather than an empty array.
        /// </summary>
        public static WAPropertyPair[] DeserializeFromString(string serialized)
        {
            if (string.IsNullOrEmpty(serialized))
                return null;

            // Splitting on \r and \n separately turns each CRLF into an empty entry, which
            // RemoveAll drops; for "EN = Invoice\r\nfr=Facture" the lines left are "EN = Invoice"
            // and "fr=Facture".
            List<string> lines = serialized.Split(new char[] { '\r', '\n' }).ToList();
            lines.RemoveAll(item => string.IsNullOrEmpty(item));
            if (lines == null || lines.Count == 0)
                return null;

            List<WAPropertyPair> pairs = new List<WAPropertyPair>();
            foreach (string line in lines)
            {
                if (!string.IsNullOrEmpty(line))
                {
                    // Only the first '=' separates, so "a=b=c" gives key a and value "b=c". A line
                    // without '=' throws, which the property getters catch and log.
                    int separator = line.IndexOf('=');
                    if (separator == -1)
                        throw new Exception("Could not parse serialized properties");
                    // Keys are trimmed and lowercased while values are only trimmed, so the
                    // example above yields the pairs (en, Invoice) and (fr, Facture).
                    string key = line.Substring(0, separator).Trim().ToLower();
                    string value = line.Substring(separator + 1).Trim();
                    pairs.Add(new WAPropertyPair() { key = key, value = value });
                }
            }
            return pairs.ToArray();
        }
    }
}
