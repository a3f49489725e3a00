using System;
using System.Collections.Concurrent;
using System.Web;

using Obnevio.WebAccess.WebStorage;

namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// Class for persisting important session information through Asp.net Cache independent of 
    /// Session state.  When getting an instance, changes that are made to the object are not stored 
    /// unless the Save() method is called.
    /// </summary>
    [Serializable]
    public class WebAccessMobileSessionInfo
    {
        /// <summary>
        /// This value is used to store unserialized instances of current WebAccessMobileSessionInfo that are associated with a session.
        /// Should be seemlessly updated and kept in sync via the WebAccessMobileSessionInfo.GetCachedSessionInfo call
        /// </summary>
        private static ConcurrentDictionary<string, WebAccessMobileSessionInfo> s_SessionInfoCache = new ConcurrentDictionary<string, WebAccessMobileSessionInfo>();

        /// <summary>
        /// Auto Detected Timezone
        /// </summary>
        public string DetectedTZ = "";
        /// <summary>
        /// Id of the session this info belongs to
        /// </summary>
        internal string m_sessionId;

        /// <summary>
        /// Last Language loaded
        /// </summary>
        public string SessionLanguage = "";

        /// <summary>
        /// Last Language loaded for login;
        /// </summary>
        public string LastLanguage = "";

        /// <summary>
        /// Last repository logged in
        /// </summary>
        public string LoggedInRepository = "";

        /// <summary>
        /// Last Login Error e.g. Login Failed
        /// </summary>
        public string LastLoginError = "";

        /// <summary>
        /// Offset from UTC
        /// </summary>
        public int UTCOffset;

        /// <summary>
        /// Daylight Savings Offset from UTC
        /// </summary>
        public int DSTOffset;

        /// <summary>
        /// Protect default constructor to prevent usage improper usage of this class
        /// </summary>
        internal WebAccessMobileSessionInfo(string _sessionId)
        {
            // The session id is the key for both the memory cache and the web storage, so it has
            // to match the id used with GetCachedSessionInfo.
            m_sessionId = _sessionId;
        }

        /// <summary>
        /// Save object to the cache using same session id as retrieved in <seealso cref="GetCachedSessionInfo"/>.
        /// </summary>
        public void Save()
        {
            // Writes to persistent storage first, then replaces the memory entry. This keeps later
            // memory reads in line with what was stored.
            var storage = WebStorageUtil.GetWebStorage(m_sessionId);
            var webId = storage.GetStorage<WebAccessMobileSessionInfo>("SessionInfo");
            webId.Write(this);
            s_SessionInfoCache[m_sessionId] = this;
        }

        /// <summary>
        /// Returns instance of WebAccessMobileSessionInfo from the specific sessionId
        /// </summary>
        /// <param name="_sessionId"></param>
        /// <param name="forceReload">Forces reload from Persistent storage</param>
        /// <returns></returns>
        public static WebAccessMobileSessionInfo GetCachedSessionInfo(string _sessionId, bool forceReload)
        {
            WebAccessMobileSessionInfo webID;
            if (!forceReload)
            {
                //return memory cache
                if (s_SessionInfoCache.TryGetValue(_sessionId, out webID))
                {
                    return webID;
                }
            }

            //This call will not modify cache.
            webID = WebStorageUtil.GetWebStorage(_sessionId).GetStorage<WebAccessMobileSessionInfo>("SessionInfo").Read();

            // A fresh instance is cached but not persisted until Save is called.
            if (webID == null) //its new session so return new id
            {
                webID = new WebAccessMobileSessionInfo(_sessionId);
            }

            s_SessionInfoCache[_sessionId] = webID;

            return webID;
        }

        /// <summary>
        /// Removes cached session info;
        /// </summary>
        /// <param name="_sessionId"></param>
        public static void RemoveCachedSessionInfo(string _sessionId)
        {
            WebAccessMobileSessionInfo webId;
            s_SessionInfoCache.TryRemove(_sessionId, out webId);
        }

        /// <summary>
        /// Flushes any cache not beloning to active session.
        /// </summary>
        public static void FlushCachedSessions()
        {
            if (WebStorageUtil.PersistentStorageMode())
            {
                // Only in persistent mode. It drops memory entries whose storage record no longer
                // exists; this reads storage once per cached session.
                foreach (var key  in s_SessionInfoCache.Keys)
                {
                    var webId = WebStorageUtil.GetWebStorage(key).GetStorage<WebAccessMobileSessionInfo>("SessionInfo").Read();
                    if (webId == null)
                        s_SessionInfoCache.TryRemove(key, out webId);
                }
            }
        }
    }
}
