using System;
using System.Collections.Concurrent;
using System.Web;
using System.Web.SessionState;

using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobileCommon.Connection;

namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// The server side of one ASP.NET session: its id and the connection manager that holds the
    /// session's repository connections. One object is kept per session id in this process; the
    /// connections themselves live in the web storage of the session (see WAMConnectionManager),
    /// so a new object for the same id finds them again. Settings that must survive the object
    /// are kept in <see cref="WebAccessMobileSessionInfo"/>.
    /// </summary>
    public class WebAccessMobileSession
    {
        private static readonly ConcurrentDictionary<string, Lazy<WebAccessMobileSession>> s_sessions =
            new ConcurrentDictionary<string, Lazy<WebAccessMobileSession>>(StringComparer.Ordinal);

        private WebAccessMobileSession(string sessionID)
        {
            SessionID = sessionID;
            ConnectionManager = new WAMConnectionManager(sessionID);
        }

        /// <summary>
        /// Id of the ASP.NET session.
        /// </summary>
        public string SessionID { get; private set; }

        /// <summary>
        /// The connection manager of the session.
        /// </summary>
        public WAMConnectionManager ConnectionManager { get; private set; }

        /// <summary>
        /// Returns the object of the session of the current request.
        /// </summary>
        public static WebAccessMobileSession GetSessionObject()
        {
            return GetSessionObject(HttpContext.Current?.Session);
        }

        /// <summary>
        /// Returns the object of the given session, created on first use.
        /// </summary>
        public static WebAccessMobileSession GetSessionObject(HttpSessionState session)
        {
            if (session == null)
            {
                throw new InvalidOperationException("The request has no session state.");
            }
            return Get(session.SessionID);
        }

        /// <summary>
        /// Tells whether this process holds a connection manager for the session.
        /// </summary>
        public static bool HasConnectionManager(string sessionId)
        {
            return !string.IsNullOrEmpty(sessionId) && s_sessions.ContainsKey(sessionId);
        }

        /// <summary>
        /// Returns the connection manager of any session by its id (for example another session of
        /// the same user), created on first use.
        /// </summary>
        public static WAMConnectionManager GetConnectionManager(string sessionId)
        {
            return Get(sessionId).ConnectionManager;
        }

        /// <summary>
        /// Logs the session out of one repository: the stored repository object of the session is
        /// destroyed and removed, and the session no longer counts as a logged-in user.
        /// </summary>
        public static void LogoutSession(string sessionID, string repoName)
        {
            IPersistedObject<WAMRepository> reference = WebStorageUtil.GetWebStorage(sessionID)
                .GetPersistedObject<WAMRepository>("WAMRepository/" + repoName + "/" + sessionID);
            WAMRepository repo = reference.Value;
            if (repo != null)
            {
                repo.Destroy();
                reference.Value = null;
                reference.Persist();
            }
            WAMConnectionManager.RemoveSessiontoUser(sessionID);
        }

        /// <summary>
        /// Forgets the session's object in this process and abandons the ASP.NET session when it
        /// is the one of the current request, so that the next request starts a new session.
        /// </summary>
        public static void AbandonSession(string sessionID)
        {
            Lazy<WebAccessMobileSession> removed;
            s_sessions.TryRemove(sessionID, out removed);
            HttpSessionState current = HttpContext.Current?.Session;
            if (current != null && current.SessionID == sessionID)
            {
                current.Abandon();
            }
        }

        /// <summary>
        /// Ends a session's connections: every repository of the session is logged out and the
        /// session's object is forgotten. Unless the session only changes repository
        /// (isRepoChange), its user record and cached session information are removed as well.
        /// </summary>
        public static void SessionEnded(string key, bool isRepoChange)
        {
            Lazy<WebAccessMobileSession> removed;
            s_sessions.TryRemove(key, out removed);
            WAMConnectionManager.LogoutSession(key);
            if (!isRepoChange)
            {
                WAMConnectionManager.RemoveCachedSessionInfo(key);
                WebAccessMobileSessionInfo.RemoveCachedSessionInfo(key);
            }
        }

        /// <summary>
        /// Ends every session this process holds (at application end).
        /// </summary>
        public static void LogoutSessions()
        {
            foreach (string key in s_sessions.Keys)
            {
                try
                {
                    SessionEnded(key, false);
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogException(ex);
                }
            }
        }

        private static WebAccessMobileSession Get(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                throw new ArgumentException("A session id is required.", nameof(sessionId));
            }
            return s_sessions.GetOrAdd(sessionId, id => new Lazy<WebAccessMobileSession>(() => new WebAccessMobileSession(id))).Value;
        }
    }
}
