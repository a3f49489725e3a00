// Stands in for Obnevio.WebAccess.WebStorage.WebStorageUtil (shared web library, not shipped): hands
// out the store of a session id or of "<global>", and expires session stores. The persistent mode
// needs a cloud table store that cannot be had here, so every store is kept in this process;
// PersistentStorageMode() only reports the web.config setting, which switches on the session
// timers of Global.asax.cs (ping, expire, clean up) that then work on these in-process stores.
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Web.Configuration;
using Obnevio.WebAccess.WebStorage.Common.InMemoryStorage;

namespace Obnevio.WebAccess.WebStorage
{
    public static class WebStorageUtil
    {
        /// <summary>The key of the store shared by all sessions.</summary>
        public const string GlobalKey = "<global>";

        private static readonly ConcurrentDictionary<string, InMemoryStateServer> s_stores =
            new ConcurrentDictionary<string, InMemoryStateServer>();

        private static readonly ConcurrentDictionary<string, InMemoryStateServer> s_expired =
            new ConcurrentDictionary<string, InMemoryStateServer>();

        public static IStateServer GetWebStorage(string key)
        {
            return s_stores.GetOrAdd(key, k =>
            {
                var store = new InMemoryStateServer(k);
                store.Touch(SessionTimeout());
                return store;
            });
        }

        /// <summary>appSettings "PersistentStorageMode" (true/false); false when absent.</summary>
        public static bool PersistentStorageMode()
        {
            bool persistent;
            return bool.TryParse(ConfigurationManager.AppSettings["PersistentStorageMode"], out persistent) && persistent;
        }

        /// <summary>appSettings "WebStorageMode" (a WebStorageMode name); InProc when absent.</summary>
        public static WebStorageMode GetWebStorageMode()
        {
            WebStorageMode mode;
            return Enum.TryParse(ConfigurationManager.AppSettings["WebStorageMode"], true, out mode) ? mode : WebStorageMode.InProc;
        }

        /// <summary>Marks the session's store as used now, so it does not expire before the session timeout.</summary>
        public static void PingSession(string sessionId)
        {
            ((InMemoryStateServer)GetWebStorage(sessionId)).Touch(SessionTimeout());
        }

        /// <summary>Sets each session store to expire one session timeout after its last ping.</summary>
        public static void UpdateSessionTimeouts()
        {
            TimeSpan timeout = SessionTimeout();
            foreach (var store in s_stores.Values)
                store.UpdateTimeout(timeout);
        }

        /// <summary>Takes the session stores whose time is up out of use; a later request of that session starts empty.</summary>
        public static void ExpireSessions()
        {
            DateTime now = DateTime.UtcNow;
            foreach (var entry in s_stores)
            {
                InMemoryStateServer store;
                if (entry.Key != GlobalKey && entry.Value.ExpiresAt < now && s_stores.TryRemove(entry.Key, out store))
                    s_expired[entry.Key] = store;
            }
        }

        /// <summary>Drops what the expired session stores still hold.</summary>
        public static void CleanupExpiredSessions()
        {
            foreach (string key in s_expired.Keys)
            {
                InMemoryStateServer store;
                if (s_expired.TryRemove(key, out store))
                    store.Clear();
            }
        }

        /// <summary>Drops the store of a session that ended.</summary>
        public static void ClearSessionInProcStorage(string sessionId)
        {
            InMemoryStateServer store;
            if (sessionId != GlobalKey && s_stores.TryRemove(sessionId, out store))
                store.Clear();
        }

        /// <summary>The AWS settings of the cloud storage, from appSettings (see AWSClientSettings).</summary>
        public static AWSClientSettings GetDynamoDBConfigSettings()
        {
            return AWSClientSettings.FromAppSettings();
        }

        private static TimeSpan SessionTimeout()
        {
            var section = WebConfigurationManager.GetSection("system.web/sessionState") as SessionStateSection;
            return section?.Timeout ?? TimeSpan.FromMinutes(20);
        }
    }
}
