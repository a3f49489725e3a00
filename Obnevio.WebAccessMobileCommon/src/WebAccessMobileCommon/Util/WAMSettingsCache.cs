/*
 * Caches per-session settings and security data for the current user and the Everyone group.
 * Current-user trustee attributes live in state-server objects keyed by a prefix plus a caller
 * key. The keys that were loaded are recorded in a state-server set, so that SaveUserSettings can
 * write modified ones back and ClearTrusteeAttributeSessionCache can drop them all. Everyone
 * attributes sit under a single state-server key that is filled on first read and cleared after
 * every write through SetEveryoneAttributes. Trustee info for both principals is kept in fields
 * and fetched again whenever it is missing or no longer connected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Web.Util;
using UserSettings = Obnevio.WebAccessMobileCommon.UserSettings;

namespace WebAccessMobileCommon.Util
{
    public class WAMSettingsCache
    {
        private readonly IStateServer m_stateServer;
        private readonly ISet<string> m_loadedCurrentUserSettings;
        private const string currentUserPersistedKey = "currentUserCachedAttributes-";
        private const string everyonePersistedKey = "everyoneCachedAttributes-";

        public WAMSettingsCache(IStateServer stateServer)
        {
            m_stateServer = stateServer;
            // Set of caller keys whose attribute caches were created by GetOrAddUserAttribute;
            // SaveUserSettings and ClearTrusteeAttributeSessionCache walk it.
            m_loadedCurrentUserSettings = stateServer.GetSet("cachedCurrentUserAttributes");
        }

        // cache of user settings. Use GetUserSettings instead
        private UserSettings.WAMUserSettings m_userSettingsObj;
        // Cache trustee info that doesn't change for a current session.
        protected TrusteeInfo m_EveryoneTrustee;
        protected TrusteeInfo m_CurrentTrustee;
        /// <summary>
        /// Null until CurrentTrustee first fetches, and "" after ClearTrusteeAttributeSessionCache
        /// until the next fetch.
        /// </summary>
        protected string m_currentTrusteeSID;

        /// <summary>
        /// Fetches settings when none are held, or when checkExpired is true and the held ones
        /// report Expired; with checkExpired false, an expired object is still returned. The test
        /// sits outside the LockWrapper, so callers that each see a stale value each fetch in turn.
        /// </summary>
        public UserSettings.WAMUserSettings GetUserSettings(WAMRepository repo, bool checkExpired = true)
        {
            if (m_userSettingsObj == null || (checkExpired && m_userSettingsObj.Expired))
            {
                using (new LockWrapper(this))
                {
                    m_userSettingsObj = UserSettings.WAMUserSettings.GetUserSettings(repo);
                }
            }

            return m_userSettingsObj;
        }

        /// <summary>
        /// Drops every session-level trustee cache: both trustee fields, each loaded current-user
        /// attribute cache, the loaded-key set and the Everyone attributes. User settings in
        /// m_userSettingsObj are kept.
        /// </summary>
        public void ClearTrusteeAttributeSessionCache()
        {
            m_EveryoneTrustee = null;
            m_CurrentTrustee = null;
            m_currentTrusteeSID = "";

            // Each loaded key maps to its persisted object, whose value is nulled so the next
            // GetOrAddUserAttribute rebuilds it from the factory.
            foreach (var pidKey in m_loadedCurrentUserSettings.Select(prefix => m_stateServer.GetPersistedObject<UserSettings.TrusteeAttributeCache>(currentUserPersistedKey + prefix)))
            {
                pidKey.Value = null;
            }

            m_loadedCurrentUserSettings.Clear();
            ClearEveryoneAttributes();
        }

        /// <summary>
        /// Builds the cache on first use of a key by calling the factory once and copying every
        /// attribute into a case-insensitive dictionary, so "Theme" and "theme" share one entry and
        /// the later one wins. There is no lock here, so two first calls for one key may both
        /// invoke the factory.
        /// </summary>
        public UserSettings.TrusteeAttributeCache GetOrAddUserAttribute(string key, Func<TrusteeAttributeCollection> factory)
        {
            var pidKey = m_stateServer.GetPersistedObject<UserSettings.TrusteeAttributeCache>(currentUserPersistedKey + key);
            if (pidKey.Value == null)
            {
                pidKey.Value = new UserSettings.TrusteeAttributeCache { cachedAttributes = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase), trusteeAttrObj = factory.Invoke() };
                foreach (var kvp in pidKey.Value.trusteeAttrObj)
                {
                    pidKey.Value.cachedAttributes[kvp.Key] = kvp.Value;
                }
                // Recording the key is what lets SaveUserSettings find this cache later.
                m_loadedCurrentUserSettings.Add(key);
            }
            return pidKey.Value;
        }

        /// <summary>
        /// Only reads: returns false and a null out value when nothing is cached, and never calls a
        /// factory.
        /// </summary>
        public bool TryGetAddUserAttribute(string key, out UserSettings.TrusteeAttributeCache attributes)
        {
            var pidKey = m_stateServer.GetPersistedObject<UserSettings.TrusteeAttributeCache>(currentUserPersistedKey + key);

            attributes = pidKey.Value;

            return attributes != null;
        }

        /// <summary>
        /// Nulls the cached value but leaves the key in the loaded set; SaveUserSettings then skips
        /// it because its value is null.
        /// </summary>
        public void RemoveUserAttribute(string key)
        {
            var pidKey = m_stateServer.GetPersistedObject<UserSettings.TrusteeAttributeCache>(currentUserPersistedKey + key);
            pidKey.Value = null;
        }

        /// <summary>
        /// Writes back only caches whose attribute collection reports IsModified. When
        /// PersistentStorageMode reports true, a saved cache is also dropped, so the next read
        /// reloads it from the repository.
        /// </summary>
        public void SaveUserSettings()
        {
            foreach (var key in m_loadedCurrentUserSettings)
            {
                var pidKey = m_stateServer.GetPersistedObject<UserSettings.TrusteeAttributeCache>(currentUserPersistedKey + key);
                try
                {
                    var val = pidKey.Value;
                    
                    if (val == null)
                    {
                        continue;
                    }

                    using (new LockWrapper(val))
                    {
                        if (val.trusteeAttrObj.IsModified)
                        {
                            try
                            {
                                val.trusteeAttrObj.Save();

                                if (WebStorageUtil.PersistentStorageMode())
                                {
                                    m_loadedCurrentUserSettings.Remove(key);
                                    pidKey.Value = null;
                                }
                            }
                            catch
                            {
                                // If Save throws, every session trustee cache is discarded before
                                // the exception continues, so unsaved values are not served later.
                                ClearTrusteeAttributeSessionCache();
                                throw;
                            }
                        }
                    }
                }
                catch (NoConnectionException nex)
                {
                    // sometimes we get SID homes empty because of timeout when saving. Don't worry to much about it as it'll be saved next time.
                    AppServerLogger.LogInformationalException(nex);
                    // A NoConnectionException, including one rethrown from the inner catch, stops
                    // the loop without raising, leaving later keys unsaved for this call.
                    return;
                }
            }
        }

        /// <summary>
        /// Reuses the cached Everyone trustee while it reports IsConnected. A null field, or an
        /// IsConnected check that throws, leads to a fresh lookup by the World SID.
        /// </summary>
        public TrusteeInfo EveryoneTrustee(Session session)
        {
            bool connected = false;
            try
            {
                connected = ((m_EveryoneTrustee != null) && (m_EveryoneTrustee.IsConnected));
            }
            catch (Exception)
            {
                connected = false;
            }
            if (!connected)
            {
                m_EveryoneTrustee = Trustee.GetInfo(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null), session);
            }
            return m_EveryoneTrustee;
        }

        public Dictionary<string, string> GetEveryoneAttributes(WAMRepository repo)
        {
            var val = m_stateServer.GetPersistedObject<Dictionary<string, string>>(everyonePersistedKey);
            // Filled from the repository on the first read after construction or after
            // ClearEveryoneAttributes.
            if (val.Value == null)
            {
                // don't think we need lock as this is read only part of code. Though it can be an extra read of settings,
                // it is still better only have one thread sending query to SQL storage, that can result in exception of data locking.

                var attributes = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
                // Stored under the constant key everyonePersistedKey, with no per-user suffix, only once fully filled.
                foreach (KeyValuePair<string, string> kvp in Trustee.GetAttributes(new System.Security.Principal.SecurityIdentifier("S-1-1-0"), repo.Session))
                {
                    attributes[kvp.Key] = kvp.Value;
                }
                val.Value = attributes;
            }

            return val.Value;
        }

        /// <summary>
        /// Returns null when the key is absent, which callers can tell apart from a stored empty
        /// string.
        /// </summary>
        public string GetEveryoneAttribute(WAMRepository repo, string key)
        {
            var attributescollection = GetEveryoneAttributes(repo);
            string value = "";
            if (!attributescollection.TryGetValue(key, out value))
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Wraps one key in a dictionary; passing a null value removes the attribute.
        /// </summary>
        internal void SetEveryoneAttribute(WAMRepository repo, string key, string value)
        {
            var dictNew = new Dictionary<string, string>();
            dictNew[key] = value;
            SetEveryoneAttributes(repo, dictNew);
        }

        /// <summary>
        /// Loads the current Everyone attributes from the repository rather than the cache, then
        /// applies each pair: a null value removes the key, and any other value adds or replaces
        /// it. It saves and then clears the cached copy, so the next GetEveryoneAttributes reads
        /// the saved state. A null dictionary does nothing.
        /// </summary>
        internal void SetEveryoneAttributes(WAMRepository repo, Dictionary<string, string> dict)
        {
            if (dict == null)
            {
                return;
            }

            var attributescollection = Trustee.GetAttributes(new System.Security.Principal.SecurityIdentifier("S-1-1-0"), repo.Session);
            foreach (var keyval in dict)
            {
                if (keyval.Value == null)
                {
                    attributescollection.Remove(keyval.Key);
                }
                else
                {
                    attributescollection[keyval.Key] = keyval.Value;
                }
            }
            attributescollection.Save();
            ClearEveryoneAttributes();
        }

        public void ClearEveryoneAttributes()
        {
            var pidKey = m_stateServer.GetPersistedObject<Dictionary<string, string>>(everyonePersistedKey);
            pidKey.Value = null;
        }

        /// <summary>
        /// Same reconnect rule as EveryoneTrustee, for the session's user identity; each fetch also
        /// refreshes the SID string behind CurrentTrusteeSID.
        /// </summary>
        public TrusteeInfo CurrentTrustee(Session session)
        {
            bool connected = false;
            try
            {
                connected = ((m_CurrentTrustee != null) && (m_CurrentTrustee.IsConnected));
            }
            catch (Exception)
            {
                connected = false;
            }
            if (!connected)
            {
                m_CurrentTrustee = Trustee.GetInfo(session.UserIdentity, session);
                m_currentTrusteeSID = m_CurrentTrustee.Sid.ToString();
            }
            return m_CurrentTrustee;
        }

        /// <summary>
        /// Does not fetch; it reflects only the last CurrentTrustee lookup.
        /// </summary>
        public string CurrentTrusteeSID { get { return m_currentTrusteeSID; } }
    }
}
