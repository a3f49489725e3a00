/*
 * Holds one user's per-repository settings and exposes them as typed properties with fallbacks
 * from hostedDefaults. The settings are stored as trustee attributes whose names start with a
 * bracketed section such as [SETTINGS]. User reads go through the prefix maps that
 * EnsurePrefixInMaps caches in the repository's SettingsCache, then fall back to the Everyone
 * trustee, and RetrieveAttribute reassembles values that were split into numbered chunks. Writes
 * go through SetAttribute, which splits values of 3000 characters or more and deletes chunk keys
 * left over from a longer earlier value. Group attributes are loaded from the repository by SID on
 * each read, and saved on each write. Lockdown decides which properties are read from Everyone
 * instead of the user, and static reflection and name maps let callers list the ExposedUserSetting
 * properties and hidden-dialog keys.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobileConfig.Util;

#endregion

namespace Obnevio.WebAccessMobileCommon.UserSettings
{
	/// <summary>
	/// Abstract base whose concrete subclasses supply the indexer, Update and the trustee members.
	/// Every typed property below reads and writes only through the indexer, so storage rules live
	/// in the subclass. Instances need a non-null WAMRepository, because its Session, Name,
	/// SettingsCache and Server are used throughout.
	/// </summary>
	[Serializable]
	public abstract class WAMUserSettings
	{
        /// <summary>
        /// Start of the expiry window tested by Expired. It is not assigned in this class; left at
        /// its default of DateTime.MinValue, Expired reports true.
        /// </summary>
        protected DateTime initTime;

		/// <summary>
		/// 1200 seconds, which is 20 minutes. An instance whose initTime is 10:00:00 reports
		/// Expired from just after 10:20:00.
		/// </summary>
		private readonly static TimeSpan MAXAGE = new TimeSpan(0, 0, 1200);

        /// <summary>
        /// Marks the header value of a split attribute, and the text after it is the chunk count. A
        /// value split in three is stored as "MULTI-ATTR:3" under its own name, with the text in
        /// the chunk keys.
        /// </summary>
        private const string MULTIATTRIBUTE = "MULTI-ATTR:";

        /// <summary>
        /// Current chunk-key format: the attribute name followed directly by the chunk index. For
        /// example, "[SETTINGS]X" has chunks "[SETTINGS]X0", "[SETTINGS]X1" and so on.
        /// </summary>
        private const string MULTIFORMAT = "{0}{1}";

        /// <summary>
        /// Older chunk-key format, the same key with a trailing "$", such as "[SETTINGS]X0$". The
        /// readers fall back to it when the current-format chunk is null or empty, and nothing here
        /// writes it.
        /// </summary>
        private const string OLD_MULTIFORMAT = "{0}{1}$";

        /// <summary>
        /// Values shorter than this are stored as one attribute. A value of exactly 3000 characters
        /// or more is split into chunks of at most 3000.
        /// </summary>
        private const int MAXSIZE = 3000;

        /// <summary>
        /// The well-known SID string of the Everyone group.
        /// </summary>
        private const string EveryoneTrusteeSID = "S-1-1-0";

        /// <summary>
        /// Maps each ExposedUserSetting property name to its getter MethodInfo. It stays null until
        /// CacheSettingsGetters builds it, and is reused after that.
        /// </summary>
        private static Dictionary<string, System.Reflection.MethodInfo> settingsGetters = null;

        /// <summary>
        /// Maps each exposed hidden-dialog property name to the attribute key that property reads.
        /// It is built lazily by CacheHiddenDialogMapping.
        /// </summary>
        private static Dictionary<string, string> hiddenDialogMapping = null;

        //get correct settings
        [NonSerialized]
        protected global::WebAccessMobileCommon.Util.HostedDefaults hostedDefaults = global::WebAccessMobileCommon.Util.HostedDefaults.GetHostedDefaults();

        /// <summary>
        /// Props locked for this user, consulted by ReadLockedValue. The empty set from the
        /// initializer is replaced in the constructor by the set Lockdown computes for the
        /// repository session.
        /// </summary>
        public readonly HashSet<LockdownProp> LockedProps = new HashSet<LockdownProp>();

        /// <summary>
        /// Used in this class only by UserSettingsOffset. Any failure reading its locale, including
        /// while it is still null, is caught there.
        /// </summary>
        internal Obnevio.RepositoryAccess.Session m_session = null;

        /// <summary>
        /// Backing store for WaitToUpdate. This class only stores the flag and never reads it
        /// itself.
        /// </summary>
        protected bool m_waitToUpdate = false;

        /// <summary>
        /// Supplies the session, the name used in every cache key, the SettingsCache and the server
        /// feature list. It is set once by the constructor.
        /// </summary>
        protected WAMRepository m_repo = null;

		/// <summary>
		/// Computed afresh from Lockdown on every read. Callers get a new set, so changing it does
		/// not affect LockedProps.
		/// </summary>
		public HashSet<LockdownProp> EveryoneLockedProps
		{
            get
            {
                return new HashSet<LockdownProp>(Lockdown.GetEveryoneLockedDownProps(this));
            }
		}

		public bool Expired
		{
			get
			{
				// Both sides use local DateTime.Now time. The instance counts as expired only once
				// strictly more than MAXAGE has passed since initTime.
				return this.initTime + MAXAGE < DateTime.Now;
			}
		}

		/// <summary>
		/// Implemented by subclasses. LocalStoragePassword calls it immediately after storing a
		/// newly generated password through the indexer.
		/// </summary>
		public abstract void Update();

        public abstract bool IsObnevioAccount { get; }

        public abstract Obnevio.RepositoryAccess.TrusteeType TrusteeType { get; }

        public abstract Obnevio.RepositoryAccess.Session Session { get; }

        public abstract TrusteeInfo SecurableTrustee { get; }

        public abstract TrusteeInfo GetEveryoneTrustee { get; }

        /// <summary>
        /// Storage access used by every typed property below. A missing value is expected to come
        /// back as null, which is what the null checks in the string properties test for.
        /// </summary>
        public abstract string this[string s] { get; set; }

		/// <summary>
		/// Scans the public properties of WAMUserSettings itself, not of the runtime subclass, and
		/// records the getter of each one that carries ExposedUserSetting. It runs only while the
		/// map is null, so repeated calls do nothing. For example, SearchPartialMatches and
		/// DocViewerDefaultZoom are recorded, while GroupListingsByEntryType is not.
		/// </summary>
		public static void CacheSettingsGetters()
		{
            if (settingsGetters == null)
            {
                settingsGetters = new Dictionary<string, MethodInfo>();
                PropertyInfo[] props = typeof(WAMUserSettings).GetProperties();
                foreach (PropertyInfo prop in props)
                {
                    object[] attrs = prop.GetCustomAttributes(typeof(ExposedUserSetting), true);
                    if (attrs.Length > 0)
                    {
                        // Keyed by property name, so lookups by a caller must use the exact C#
                        // property name.
                        settingsGetters[prop.Name] = prop.GetGetMethod();
                    }
                }
            }
        }

        /// <summary>
        /// Fills the map once. Keys are the names of the Confirm and Warn properties below, and
        /// values are the attribute keys those properties read. The two do not always match:
        /// ConfirmAnnDelete reads [HIDDENDIALOGS]ConfirmAnnotDelete, and ConfirmBadAttachChecksum
        /// reads [HIDDENDIALOGS]IgnoreBadAttachChecksum.
        /// </summary>
        public static void CacheHiddenDialogMapping()
        {
            if (hiddenDialogMapping == null)
            {
                hiddenDialogMapping = new Dictionary<string, string>();
                hiddenDialogMapping["ConfirmPageDelete"] = "[HIDDENDIALOGS]ConfirmPageDelete";
                hiddenDialogMapping["ConfirmAnnDelete"] = "[HIDDENDIALOGS]ConfirmAnnotDelete";
                hiddenDialogMapping["ConfirmMoveCopy"] = "[HIDDENDIALOGS]ConfirmMoveCopy";
                hiddenDialogMapping["ConfirmSaveDoc"] = "[HIDDENDIALOGS]ConfirmSaveDocument";
                hiddenDialogMapping["ConfirmScanMode"] = "[HIDDENDIALOGS]ConfirmScanMode";
                hiddenDialogMapping["ConfirmExitLF"] = "[HIDDENDIALOGS]ConfirmExitLF";
                hiddenDialogMapping["ConfirmDeleteEmptyDoc"] = "[HIDDENDIALOGS]DeleteEmptyDoc";
                hiddenDialogMapping["ConfirmRecycleEntries"] = "[HIDDENDIALOGS]RecycleEntries";
                hiddenDialogMapping["ConfirmAskToCreateFolderOnImport"] = "[HIDDENDIALOGS]AskToCreateFolderOnImport";
                hiddenDialogMapping["ConfirmNoLocationsForRange"] = "[HIDDENDIALOGS]NoLocationsForRange";
                hiddenDialogMapping["ConfirmWarnVersionNoSave"] = "[HIDDENDIALOGS]WarnVersionNoSave";
                hiddenDialogMapping["ConfirmVersionDelete"] = "[HIDDENDIALOGS]ConfirmVersionDelete";
                hiddenDialogMapping["ConfirmVersionDeleteThis"] = "[HIDDENDIALOGS]ConfirmVersionDeleteThis";
                hiddenDialogMapping["ConfirmRelationshipDelete"] = "[HIDDENDIALOGS]ConfirmRelationshipDelete";
                hiddenDialogMapping["ConfirmDeleteSignature"] = "[HIDDENDIALOGS]DeleteSignature";
                hiddenDialogMapping["ConfirmMultiImageExportPage"] = "[HIDDENDIALOGS]ConfirmMultiImageExportPage";
                hiddenDialogMapping["ConfirmBadAttachChecksum"] = "[HIDDENDIALOGS]IgnoreBadAttachChecksum";
                hiddenDialogMapping["ConfirmBadImageExportChecksum"] = "[HIDDENDIALOGS]IgnoreBadImageExportChecksum";
                hiddenDialogMapping["ConfirmBadImageDisplayChecksum"] = "[HIDDENDIALOGS]IgnoreBadImageDisplayChecksum";
                hiddenDialogMapping["ConfirmBadEdocExportChecksum"] = "[HIDDENDIALOGS]IgnoreBadEdocExportChecksum";
                hiddenDialogMapping["ConfirmBadFolderExportChecksum"] = "[HIDDENDIALOGS]IgnoreBadFolderExportChecksum";
                hiddenDialogMapping["ConfirmBadEmailChecksum"] = "[HIDDENDIALOGS]IgnoreBadEmailChecksum";
                hiddenDialogMapping["DeleteCounterSignedSignature"] = "[HIDDENDIALOGS]DeleteCounterSignedSignature";
                hiddenDialogMapping["WarnVersionDeleteNoSave"] = "[HIDDENDIALOGS]WarnVersionDeleteNoSave";
                hiddenDialogMapping["WarnVersionRevertNoSave"] = "[HIDDENDIALOGS]WarnVersionRevertNoSave";
                hiddenDialogMapping["WarnVersionStartTracking"] = "[HIDDENDIALOGS]WarnVersionStartTracking";
                hiddenDialogMapping["ConfirmPageGeneration"] = "[HIDDENDIALOGS]ConfirmPageGeneration";
                hiddenDialogMapping["ConfirmInsertBeforePage"] = "[HIDDENDIALOGS]InsertBeforePage";
            }
        }

        /// <summary>
        /// Builds the map on first use and returns the shared static dictionary itself, not a copy.
        /// Any change a caller makes is therefore seen by every later caller.
        /// </summary>
        public static Dictionary<string, string> GetHiddenDialogMapping()
        {
            CacheHiddenDialogMapping();
            return hiddenDialogMapping;
        }

        public WAMRepository Repository
        {
            get
            {
                return m_repo;
            }
        }

        /// <summary>
        /// Stores the repository, then replaces the empty LockedProps set with the props Lockdown
        /// reports as locked for this session and instance. A null repo throws
        /// NullReferenceException at repo.Session.
        /// </summary>
        public WAMUserSettings(WAMRepository repo)
        {
            m_repo = repo;

            LockedProps = new HashSet<LockdownProp>(Lockdown.GetLockedDownProps(repo.Session, this));
        }

        /// <summary>
        /// Returns the text between a leading '[' and the first ']'. "[SETTINGS]Zoom" gives
        /// "SETTINGS", and "[]Zoom" gives "". A name with no leading '[' or no ']' at all, such as
        /// "Zoom" or "[SETTINGS", also gives "". A null name throws on name.Length.
        /// </summary>
        private string ExtractPrefix(string name)
        {
            // Two characters is the shortest name that can hold an opening bracket followed by
            // anything; shorter names and unbracketed names have no prefix.
            if (name.Length < 2 || name[0] != '[')
                return string.Empty;

            StringBuilder sbPrefix = new StringBuilder();
            int nLength = name.Length;
            for (int i = 1; i < nLength; i++)
            {
                if (name[i] == ']')
                    return sbPrefix.ToString();
                sbPrefix.Append(name[i]);
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the current user's cache entry for one prefix, creating it on first use. The key
        /// is "&lt;repository name&gt;:&lt;prefix&gt;", and the loader asks Trustee.GetAttributes
        /// for the user's identity with "[prefix]" as the filter argument. The key string keeps the
        /// prefix's case as given, so "Settings" and "SETTINGS" produce different key strings.
        /// </summary>
        protected TrusteeAttributeCache EnsurePrefixInMaps(string prefix)
        {
            // Any user attribute name without a bracketed section ends here with
            // ArgumentException. Every user read, write and remove path therefore needs names of
            // the form "[section]key".
            if (string.IsNullOrEmpty(prefix))
            {
                throw new ArgumentException("prefix");
            }

            var cachekey = m_repo.Name + ":" + prefix;
            // The lambda captures prefix and m_repo, so whichever caller first creates the entry
            // loads it with the same "[prefix]" filter that matches its key.
            TrusteeAttributeCache retVal = m_repo.SettingsCache.GetOrAddUserAttribute(cachekey, () =>
            {
                return Obnevio.RepositoryAccess.Trustee.GetAttributes(m_repo.Session.UserIdentity, "[" + prefix + "]", m_repo.Session);
            });
            return retVal;
        }

        /// <summary>
        /// Drops the cached map for one prefix, so the next EnsurePrefixInMaps for that prefix
        /// reloads it from the repository. The prefix must be the same string, in the same case,
        /// that built the key, and an empty one throws ArgumentException.
        /// </summary>
        public void ClearPrefixCache(string prefix)
        {
            if (string.IsNullOrEmpty(prefix))
            {
                throw new ArgumentException("prefix");
            }
            var cachekey = m_repo.Name + ":" + prefix;
            m_repo.SettingsCache.RemoveUserAttribute(cachekey);
        }

        /// <summary>
        /// Reads one name only from the map already cached for its prefix; it never loads. It
        /// returns null when that prefix has not been cached yet, which is why GetRawAttribute
        /// calls EnsurePrefixInMaps first.
        /// </summary>
        protected string GetAttributeFromCurrentUser(string name)
        {
            string retValue = null;

            string prefix = ExtractPrefix(name);
            TrusteeAttributeCache trusteeMaps = null;
            if (m_repo.SettingsCache.TryGetAddUserAttribute(m_repo.Name + ":" + prefix, out trusteeMaps))
            {
                // The same LockWrapper guard on the map entry is taken by
                // SetUserAttributeInternal, RemoveAttribute and GetKeysFromCurrentTrustee while
                // they touch the dictionary.
                using (new global::Web.Util.LockWrapper(trusteeMaps))
                {
                    trusteeMaps.cachedAttributes.TryGetValue(name, out retValue);
                }
            }
            return retValue;
        }

        /// <summary>
        /// Everyone values come from the repository-wide SettingsCache, not from the per-user
        /// prefix maps.
        /// </summary>
        protected string GetAttributeFromEveryoneUser(string name)
        {
            return m_repo.SettingsCache.GetEveryoneAttribute(m_repo, name);
        }

        /// <summary>
        /// Loads every attribute of the group SID from the repository on each call, copies them
        /// into a dictionary and returns the named one, or null if it is absent. An invalid SID
        /// string throws from the SecurityIdentifier constructor. Because RetrieveAttribute calls
        /// this once for the header and once per chunk, reading a value split in three loads the
        /// group's attributes four times.
        /// </summary>
        protected string GetAttributeFromGroup(string name, string sid)
        {
            var trusteeAttributes = Obnevio.RepositoryAccess.Trustee.GetAttributes(new SecurityIdentifier(sid), m_repo.Session);
            Dictionary<string, string> map = new Dictionary<string, string>();
            foreach (var nvp in trusteeAttributes)
            {
                map[(string)nvp.Key] = (string)nvp.Value;
            }

            string retVal = "";
            if (!map.TryGetValue(name, out retVal))
                return null;
            return retVal;
        }

        /// <summary>
        /// Resolves one stored key for the current user. It loads the prefix map if needed, reads
        /// the user's value, and falls back to Everyone only when that value is null and
        /// excludeEveryone is false. Errors inside the try are logged as informational and give
        /// null. The ArgumentException that EnsurePrefixInMaps throws for an unprefixed name is
        /// outside the try, so it propagates.
        /// </summary>
        protected string GetRawAttribute(string name, bool excludeEveryone = false)
        {
            string prefix = ExtractPrefix(name);
            EnsurePrefixInMaps(prefix);

            string retVal = null;
            try
            {
                retVal = GetAttributeFromCurrentUser(name);
                if (retVal == null && !excludeEveryone)
                {
                    retVal = GetAttributeFromEveryoneUser(name);
                }
            }
            catch (Exception ex)
            {
                AppServerLogger.LogInformationalException(ex);
            }

            return retVal;
        }

        /// <summary>
        /// Reads a value that may be split, through the given getter. A plain value is returned
        /// unchanged. A header "MULTI-ATTR:n" makes it read name0 to name(n-1) and join them in
        /// order. Example: header "MULTI-ATTR:2", "[X]Y0"="abc", no "[X]Y1" but "[X]Y1$"="de"
        /// returns "abcde". A header whose count is not an integer makes int.Parse throw
        /// FormatException, and a count of 0 gives "".
        /// </summary>
        private string RetrieveAttribute(string attribute, Func<string, string> attributeGetter)
        {
            string retVal = null;
            string val = attributeGetter(attribute);
            if (val != null && val.StartsWith(MULTIATTRIBUTE))
            {
                int len = int.Parse(val.Substring(MULTIATTRIBUTE.Length));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < len; i++)
                {
                    var input = string.Format(MULTIFORMAT, attribute, i);
                    var result = attributeGetter(input);

                    // Check for old Multi-value format
                    if (String.IsNullOrEmpty(result))
                    {
                        string oldMultiFormat = String.Format(OLD_MULTIFORMAT, attribute, i);
                        result = attributeGetter(oldMultiFormat);
                    }

                    // StringBuilder.Append(null) appends nothing, so a chunk missing in both
                    // formats shortens the result without any error.
                    sb.Append(result);
                }
                retVal = sb.ToString();
            }
            else
            {
                retVal = val;
            }

            return retVal;
        }

        protected string RetrieveEveryoneAttribute(string attribute)
        {
            return this.RetrieveAttribute(attribute, this.GetAttributeFromEveryoneUser);
        }

        /// <summary>
        /// The group getter reloads that group's attributes for the header and again for each
        /// chunk, so all parts come from one SID but from separate loads.
        /// </summary>
        protected string RetrieveGroupAttribute(string attribute, string sid)
        {
            return this.RetrieveAttribute(
                attribute,
                (string s) =>
                {
                    return this.GetAttributeFromGroup(s, sid);
                });
        }

        /// <summary>
        /// excludeEveryone is passed to the header read and to every chunk read. With it set, no
        /// part of the value can come from the Everyone trustee.
        /// </summary>
        protected string RetrieveUserAttribute(string attribute, bool excludeEveryone = false)
        {
            return this.RetrieveAttribute(
                attribute,
                (string s) =>
                {
                    return this.GetRawAttribute(s, excludeEveryone);
                });

        }

        /// <summary>
        /// Writes a value through attributeSetter, splitting it if it is long, then clears chunks
        /// the previous value used that the new one does not. The previous chunk count comes from
        /// attributeGetter before anything is written, so the getter must read the same trustee the
        /// setter writes. Example: replacing a 7000-character value ("MULTI-ATTR:3") with 4000
        /// characters writes "MULTI-ATTR:2" plus chunks 0 and 1, then deletes chunk 2.
        /// </summary>
        private void SetAttribute(string name, string value, Func<string, string> attributeGetter, Action<string, string> attributeSetter)
        {
            int origSize = 0;
            string origVal = attributeGetter(name);
            if (origVal != null && origVal.StartsWith(MULTIATTRIBUTE))
            {
                // TryParse leaves origSize at 0 for a malformed header, so no old chunks are
                // deleted in that case.
                int.TryParse(origVal.Substring(MULTIATTRIBUTE.Length), out origSize);
            }
            int newSize = 0;
            // Null and short values go straight to the setter and overwrite any old header.
            // newSize stays 0, so the loop below clears every old chunk.
            if (value == null || value.Length < MAXSIZE)
            {
                attributeSetter(name, value);
            }
            else
            {
                // The count is length divided by 3000, rounded up, computed in decimal so the
                // fraction survives until Ceiling. 7000 characters give 3 chunks of 3000, 3000 and
                // 1000; exactly 3000 gives one chunk.
                newSize = decimal.ToInt32(decimal.Ceiling(value.Length / (decimal)MAXSIZE));
                attributeSetter(name, MULTIATTRIBUTE + newSize.ToString());
                for (int i = 0; i < newSize; i++)
                {
                    var input = string.Format(MULTIFORMAT, name, i);
                    // The last chunk takes only what remains: for 7000 characters at i = 2 that is
                    // 7000 − 6000 = 1000. Math.Min keeps Substring inside the string.
                    int len = Math.Min(MAXSIZE, value.Length - i * MAXSIZE);
                    attributeSetter(input, value.Substring(i * MAXSIZE, len));
                }
            }

            // Runs from the new chunk count up to the old one. Each deletion has its own try, so
            // one failure is logged and the remaining old chunks are still cleared.
            for (int i = newSize; i < origSize; i++)
            {
                try
                {
                    var input = string.Format(MULTIFORMAT, name, i);
                    attributeSetter(input, null);
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogInformationalException(ex);
                }
            }
        }

        /// <summary>
        /// Writes to the group's own attributes. Each setter call loads, changes and saves the
        /// group, so a three-chunk write saves four times: the header plus each chunk. Clearing
        /// each leftover old chunk adds one more save.
        /// </summary>
        public void SetGroupAttribute(string name, string value, string sid)
        {
            this.SetAttribute(
                name,
                value,
                (string s) =>
                {
                    return GetAttributeFromGroup(s, sid);
                },
                (string n, string v) =>
                {
                    this.SetGroupAttributeInternal(n, v, sid);
                });
        }

        /// <summary>
        /// A null value removes the key and any other value replaces it. Every call saves
        /// immediately, whereas SetUserAttributeInternal makes no Save call itself.
        /// </summary>
        private void SetGroupAttributeInternal(string name, string value, string sid)
        {
            var allTrusteeAttributes = Obnevio.RepositoryAccess.Trustee.GetAttributes(new SecurityIdentifier(sid), m_repo.Session);

            if (value == null)
                allTrusteeAttributes.Remove(name);
            else
                allTrusteeAttributes[name] = value;

            allTrusteeAttributes.Save();
        }

        /// <summary>
        /// Writes to the current user. The old chunk count is read with excludeEveryone set, so a
        /// split Everyone value under the same name does not make this clear chunk keys the user
        /// never had.
        /// </summary>
        public void SetUserAttribute(string name, string value)
        {
            this.SetAttribute(name, value, (string s) => { return this.GetRawAttribute(s, true); }, this.SetUserAttributeInternal);
        }

        /// <summary>
        /// Applies one key to both the cached dictionary and the trustee attribute object under the
        /// entry's lock, keeping the two in step; it calls no Save itself. A null value removes the
        /// key only when it is cached. The prefix map is loaded first, so an unprefixed name throws
        /// ArgumentException before the lock.
        /// </summary>
        private void SetUserAttributeInternal(string name, string value)
        {
            string prefix = ExtractPrefix(name);
            var trusteeMaps = this.EnsurePrefixInMaps(prefix);
            using (new global::Web.Util.LockWrapper(trusteeMaps))
            {
                if (!string.IsNullOrEmpty(name))
                {
                    if (value == null)
                    {
                        if (trusteeMaps.cachedAttributes.ContainsKey(name))
                        {
                            trusteeMaps.cachedAttributes.Remove(name);
                            trusteeMaps.trusteeAttrObj.Remove(name);
                        }
                    }
                    else
                    {
                        // Writes only for a new key or a changed value, so storing the same value
                        // again leaves the trustee object untouched.
                        if (!trusteeMaps.cachedAttributes.ContainsKey(name) || (trusteeMaps.cachedAttributes[name] != value))
                        {
                            trusteeMaps.cachedAttributes[name] = value;
                            trusteeMaps.trusteeAttrObj[name] = value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes a single key from the current user's cached map and trustee object, loading the
        /// prefix map first if it is not cached yet. A key that is not in the map is ignored. An
        /// unprefixed name finds no entry and then throws ArgumentException from
        /// EnsurePrefixInMaps.
        /// </summary>
        public void RemoveAttribute(string name)
        {
            string prefix = this.ExtractPrefix(name);
            TrusteeAttributeCache trusteeMaps = null;
            if (!m_repo.SettingsCache.TryGetAddUserAttribute(m_repo.Name + ":" + prefix, out trusteeMaps))
            {
                trusteeMaps = this.EnsurePrefixInMaps(prefix);
            }

            if (trusteeMaps != null)
            {
                using (new global::Web.Util.LockWrapper(trusteeMaps))
                {
                    if (trusteeMaps.cachedAttributes.ContainsKey(name))
                    {
                        trusteeMaps.cachedAttributes.Remove(name);
                        trusteeMaps.trusteeAttrObj.Remove(name);
                    }
                }
            }
        }

        /// <summary>
        /// Collects distinct keys for a bare section name such as "SETTINGS". It takes every key of
        /// the user's cached map for that prefix and, when bCheckEveryone is set, every Everyone
        /// key that starts with "[SETTINGS]" regardless of case. A null or empty prefix logs a
        /// debug warning and returns an empty set. Only keys are returned, and Everyone chunk keys
        /// such as "[SETTINGS]X0" match too.
        /// </summary>
        public ICollection<string> GetKeysByPrefix(string prefix, bool bCheckEveryone)
        {
            HashSet<string> retVal = new HashSet<string>();

            if (string.IsNullOrEmpty(prefix))
            {
                AppServerLogger.LogWarning("GetKeysByPrefix empty/null prefix detected.", WAMLoggingOptions.LogLevel.Debug);
                return retVal;
            }
            GetKeysFromCurrentTrustee(prefix, m_repo, retVal);
            if (bCheckEveryone)
                GetKeysFromEveryoneTrustee(prefix, m_repo, retVal);

            return retVal;
        }

        /// <summary>
        /// Returns the current user's attribute keys that match some blacklist pattern and no
        /// whitelist pattern. All of the user's attributes are loaded with an empty filter. Each
        /// key is tested against every blacklist regex, ignoring case, and then any key matching a
        /// whitelist pattern is removed again, so the whitelist wins. Example:
        /// "[SETTINGS]DefaultZoom" is returned, but "[SETTINGS]OptionalWatermark" is not. Any
        /// exception is standardized and rethrown.
        /// </summary>
        public ICollection<string> BlackListGenerator(string repoName)
        {
            try
            {
                HashSet<string> setOfRawTrusteeAttributes = new HashSet<string>();
                HashSet<string> blackListedAttributes = new HashSet<string>();

                m_repo.SettingsCache.GetUserSettings(m_repo, true);

                foreach (var nvp in Obnevio.RepositoryAccess.Trustee.GetAttributes(m_repo.Session.UserIdentity, "", m_repo.Session))
                {
                    setOfRawTrusteeAttributes.Add((string)nvp.Key);
                }

                var whitelist_regular_expressions = getWhiteListRegex();
                var blacklist_regular_expressions = getBlackListRegex();

                foreach (string a in setOfRawTrusteeAttributes)
                {
                    foreach (string blacklist in blacklist_regular_expressions)
                    {
                        // Regex.Match searches anywhere in the key, not only at its start. A key
                        // that merely contains "[OCR]" after other text is therefore blacklisted
                        // too.
                        var r = new Regex(blacklist, RegexOptions.IgnoreCase);
                        if (r.Match(a).Success)
                        {
                            blackListedAttributes.Add(a);
                        }
                    }
                }

                foreach (string whitelist in whitelist_regular_expressions)
                {
                    var r = new Regex(whitelist, RegexOptions.IgnoreCase);
                    foreach (string a in setOfRawTrusteeAttributes)
                    {
                        if (r.Match(a).Success)
                        {
                            // Removal from a HashSet is a no-op for keys that were never
                            // blacklisted, so whitelist matches on unlisted keys change nothing.
                            blackListedAttributes.Remove(a);
                        }
                    }
                }
                return blackListedAttributes;
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex, WAMLoggingOptions.LogLevel.Important);
            }
        }

        /// <summary>
        /// Patterns are unanchored and matched without regard to case, so the "[Search]" and
        /// "[SEARCH]" spellings here behave the same. An entry only has an effect when some
        /// blacklist pattern also matches the key.
        /// </summary>
        private HashSet<string> getWhiteListRegex()
        {
            return new HashSet<string>()
            {
                @"\[COLUMNPROFILE\]",
                @"\[WEBACCESSMEMORY\]LastLightSearch",
                @"\[WEBACCESS\]SavedSearches",
                @"\[SAVEDSEARCH\]",
                @"\[SEARCH\]QuickSearchFlags",
                @"\[SETTINGS\]CustomQuickSearch",
                @"\[SETTINGS\]OptionalWatermark",
                @"\[SETTINGS\]SelectedWatermark",
                @"\[SETTINGS\]FavoriteBusinessProcesses",
                @"\[Search\]SelectedQuickSearches",
                @"\[Search\]SelectedEveryoneQuickSearches",
                @"\[Search\]CustomQuickSearchXml"
            };
        }

        /// <summary>
        /// Most entries match a complete bracketed section. "\[WEBACCESS", "\[SCANNING" and
        /// "\[BASICSCANNING" have no closing bracket, so they also match sections whose names
        /// merely start with those letters. For example, "[WEBACCESSMEMORY]Other" is blacklisted,
        /// while "[WEBACCESSMEMORY]LastLightSearch" is rescued by the whitelist.
        /// </summary>
        private HashSet<string> getBlackListRegex()
        {
            return new HashSet<string>()
            {
                @"\[COLORS\]",
                @"\[DEFAULTS\]",
                @"\[DOCFRAME\]",
                @"\[SEARCH\]",
                @"\[OCR\]",
                @"\[OPTIONS\]",
                @"\[RECENTITEMS\]",
                @"\[SETTINGS\]",
                @"\[SIGNING\]",
                @"\[TOOLBARS\]",
                @"\[TRACING\]",
                @"\[WEBACCESS",
                @"\[SCANNING",
                @"\[BASICSCANNING",
                @"\[HIDDENDIALOGS\]",
                @"\[OFFICEPLUGIN\]",
                @"\[XMLCOLUMNDISPLAY\]",
                @"\[WANEWDOCVIEW\]",
                @"\[WADOCVIEW\]"
            };
        }

		/// <summary>
		/// Accepts either "SETTINGS" or "[SETTINGS]" and wraps the bare form in brackets. It then
		/// adds every Everyone key that starts with that text, comparing lower-cased copies made
		/// with the current culture.
		/// </summary>
		private static void GetKeysFromEveryoneTrustee(string effPrefix, WAMRepository repo, HashSet<string> retVal)
		{
			if (!effPrefix.StartsWith("["))
			{
				effPrefix = string.Format("[{0}]", effPrefix);
			}

            var allAttribs = repo.SettingsCache.GetEveryoneAttributes(repo);
            foreach (var attribKey in allAttribs.Keys)
            {
                if (attribKey.ToLower().StartsWith(effPrefix.ToLower()))
                {
                    if (!retVal.Contains(attribKey))
                        retVal.Add(attribKey);
                }
            }
		}

		/// <summary>
		/// Uses the same "&lt;repository name&gt;:&lt;prefix&gt;" key as EnsurePrefixInMaps, so it
		/// shares, and may create, that entry. It copies every key of the cached map without
		/// filtering again. The prefix must be bare, because the loader adds the brackets itself.
		/// </summary>
		private static void GetKeysFromCurrentTrustee(string effPrefix, WAMRepository repo, HashSet<string> retVal)
		{
            var cachekey = string.Format("{0}:{1}", repo.Name, effPrefix);
            var trusteeMaps = repo.SettingsCache.GetOrAddUserAttribute(cachekey, () =>
            {
                return Obnevio.RepositoryAccess.Trustee.GetAttributes(repo.Session.UserIdentity, string.Format("[{0}]", effPrefix), repo.Session);
            });

            // Holding the entry's guard while enumerating keeps the writers that take the same
            // guard from changing the dictionary during the loop.
            using (new global::Web.Util.LockWrapper(trusteeMaps))
            {
                var attribKeys = trusteeMaps.cachedAttributes.Keys;
                foreach (var attribKey in attribKeys)
                {
                    if (!retVal.Contains(attribKey))
                        retVal.Add(attribKey);
                }
                return;
            }
		}

		/// <summary>
		/// Returns the Everyone attributes of one section as name/value pairs in sorted key order,
		/// with split values reassembled and their chunk keys left out. Keys are taken from the
		/// front of a sorted list. A name sorts ahead of its own chunk keys ("[S]X" before
		/// "[S]X0"), so the header is reached first and removes its chunks from the list. Example:
		/// "[S]X"="MULTI-ATTR:2", "[S]X0"="ab", "[S]X1"="c" yields one pair ("[S]X", "abc").
		/// </summary>
		public IEnumerable<KeyValuePair<string, string>> GetEveryoneAttributes(string effPrefix)
		{
			if (!effPrefix.StartsWith("["))
			{
				effPrefix = string.Format("[{0}]", effPrefix);
			}

            List<KeyValuePair<string, string>> retVal = new List<KeyValuePair<string, string>>();

            // Here we load the everyone trustee attributes to support public sessions.
            var mapTrusteeAttributes = m_repo.SettingsCache.GetEveryoneAttributes(m_repo);
            List<string> attribList = mapTrusteeAttributes.Keys.ToList();
            // The sort uses the default string comparer, so the order of the returned pairs
            // follows the current culture.
            attribList.Sort();
            while (attribList.Count > 0)
            {
                string attribKey = attribList[0];
                attribList.RemoveAt(0);
                // Keys outside the section are dropped without being returned, and the match
                // ignores case just as GetKeysFromEveryoneTrustee does.
                if (attribKey.ToLower().StartsWith(effPrefix.ToLower()))
                {
                    string tmpVal = string.Empty;
                    if (mapTrusteeAttributes[attribKey] != null && mapTrusteeAttributes[attribKey].StartsWith(MULTIATTRIBUTE))
                    {
                        // A header whose count is not an integer makes int.Parse throw
                        // FormatException, which leaves this method.
                        int len = int.Parse(mapTrusteeAttributes[attribKey].Substring(MULTIATTRIBUTE.Length));
                        StringBuilder innerValue = new StringBuilder();
                        for (int i = 0; i < len; i++)
                        {
                            string iteratedKey = string.Format(MULTIFORMAT, attribKey, i);
                            string value;
                            mapTrusteeAttributes.TryGetValue(iteratedKey, out value);
                            // A chunk key that is found is taken out of the pending list so the
                            // while loop does not return it as a separate pair. List.Remove
                            // deletes the first equal entry and does nothing if there is none.
                            if (value != null)
                            {
                                attribList.Remove(iteratedKey);
                            }

                            // Check for old Multi-value format
                            if (String.IsNullOrEmpty(value))
                            {
                                iteratedKey = string.Format(OLD_MULTIFORMAT, attribKey, i);
                                mapTrusteeAttributes.TryGetValue(iteratedKey, out value);
                                if (value != null)
                                {
                                    attribList.Remove(iteratedKey);
                                }
                            }
                            // A chunk absent in both formats leaves value null, which appends
                            // nothing.
                            innerValue.Append(value);
                        }
                        tmpVal = innerValue.ToString();
                    }
                    else { tmpVal = mapTrusteeAttributes[attribKey]; }

                    retVal.Add(new KeyValuePair<string, string>(attribKey, tmpVal));
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns the user's value, or Everyone's value unless excludeEveryone is set, with split
        /// values reassembled.
        /// </summary>
        public string GetUserAttribute(string name, bool excludeEveryone = false)
        {
            return this.RetrieveUserAttribute(name, excludeEveryone);
        }

        /// <summary>
        /// Reads straight from the group's stored attributes, with no user or Everyone fallback.
        /// </summary>
        public string GetGroupAttribute(string name, string sid)
        {
            return this.RetrieveGroupAttribute(name, sid);
        }

        public string GetEveryoneAttribute(string name)
        {
            return this.RetrieveEveryoneAttribute(name);
        }

        /// <summary>
        /// Uses the same split-and-clear logic as user writes. The old chunk count is read from
        /// Everyone, and every key, including chunk deletions, goes through the repository's
        /// SettingsCache.
        /// </summary>
        internal void SetEveryoneAttribute(string name, string value)
        {
            this.SetAttribute(
                name,
                value,
                this.GetAttributeFromEveryoneUser,
                (string key, string val) =>
                {
                    m_repo.SettingsCache.SetEveryoneAttribute(m_repo, key, val);
                });
        }

        internal void SetEveryoneXmlAttribute(string name, XmlDocument xmlDoc)
        {
            // A null document writes a null value. SetAttribute then also passes null for every
            // chunk of an earlier split value.
            this.SetEveryoneAttribute(name, xmlDoc != null ? xmlDoc.OuterXml : null);
        }

        public void SetGroupXmlAttribute(string name, string xmlstring, string sid)
        {
            SetGroupAttribute(name, xmlstring, sid);
        }

        public void SetGroupXmlAttribute(string category, string name, string xmlstring, string sid)
        {
            // Builds the key as "[category]name". Category "SETTINGS" and name "Layout" give
            // "[SETTINGS]Layout".
            SetGroupXmlAttribute(string.Format("[{0}]{1}", category, name), xmlstring, sid);
        }

        /// <summary>
        /// trustee XML attr by name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public XmlDocument GetXmlAttribute(string name, bool excludeEveryone = false)
        {
            // Takes the user value first, then Everyone's value unless excludeEveryone is set.
            // Missing, empty or unparsable text gives null rather than an empty document.
            string attrValue = GetUserAttribute(name, excludeEveryone);
            return this.ParseAttributeXml(attrValue);
        }

        /// <summary>
        /// get a trustee XML attr based upon a prop type that might be locked
        /// </summary>
        /// <param name="prop"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public XmlDocument GetLockedXmlAttribute(LockdownProp prop, string name)
        {
            // Uses Everyone's value when the prop is locked for this user, otherwise the indexer,
            // and then parses it. A missing or bad value gives null.
            string strXML = ReadLockedValue(prop, name);
            return this.ParseAttributeXml(strXML);
        }

        /// <summary>
        /// Returns null for null or empty text, or when parsing fails twice. Otherwise it returns
        /// the loaded document. After a first failure is logged, the text is HTML-decoded and
        /// parsed again, so "&amp;lt;root/&amp;gt;" loads as &lt;root/&gt;. Text that is neither
        /// well-formed XML nor encoded XML gives null.
        /// </summary>
        private XmlDocument ParseAttributeXml(string xml)
        {
            XmlDocument retVal = new XmlDocument();
            if (!string.IsNullOrEmpty(xml))
            {
                try
                {
                    retVal.LoadXml(xml);
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogInformationalException(ex);
                    try
                    {
                        // Backwards compatibility with values that were stored HTML encoded.
                        retVal.LoadXml(HttpUtility.HtmlDecode(xml));
                    }
                    catch (Exception ex1)
                    {
                        AppServerLogger.LogInformationalException(ex1);
                        return null; // return null for convenience
                    }
                }
                return retVal;
            }

            return null; // return null for convenience
        }

        /// <summary>
        /// group specific XML attribute
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public XmlDocument GetXmlAttributeGroup(string name, string sid)
        {
            // Reads the group's own value only; there is no fallback to the user or to Everyone.
            XmlDocument strRetVal = ParseAttributeXml(GetGroupAttribute(name, sid));
            return strRetVal;
        }

        public XmlDocument GetXmlAttributeEveryone(string name)
        {
            XmlDocument strRetVal = ParseAttributeXml(GetEveryoneAttribute(name));
            return strRetVal;
        }

        public XmlDocument GetXmlAttribute(string category, string name)
        {
            // excludeEveryone keeps its default of false here, so Everyone's value is used when
            // the user has none.
            return this.GetXmlAttribute(string.Format("[{0}]{1}", category, name));
        }

        /// <summary>
        /// set XML attribute by name
        /// </summary>
        /// <param name="name"></param>
        /// <param name="xmlstring"></param>
        public void SetXmlAttribute(string name, string xmlstring)
        {
            // XML is stored as a plain string through SetUserAttribute. Documents of 3000
            // characters or more are therefore split into chunks like any other value.
            this.SetUserAttribute(name, xmlstring);
        }

        public void SetXmlAttribute(string category, string name, string xmlstring)
        {
            SetXmlAttribute(string.Format("[{0}]{1}", category, name), xmlstring);
        }

        public static WAMUserSettings GetUserSettings(WAMRepository repo)
        {
            // Clears the repository's trustee-attribute session cache, then returns a new
            // WAMTrusteeSettings for the repository, so every call starts with that cache emptied.
            repo.SettingsCache.ClearTrusteeAttributeSessionCache();
            return new WAMTrusteeSettings(repo);
        }

        public bool WaitToUpdate
        {
            get
            {
                return m_waitToUpdate;
            }
            set
            {
                m_waitToUpdate = value;
            }
        }

        // Tries to read a lockable value that could potentially be overridden by Everyone.
        protected string ReadLockedValue(LockdownProp propType, string key)
        {
            // When the prop is locked, Everyone's value is returned even if it is null, and the
            // user's own value is never consulted. Otherwise the subclass indexer decides.
            if (LockedProps.Contains(propType))
            {
                return GetEveryoneAttribute(key);
            }
            else
            {
                return this[key];
            }
        }

        /// <summary>
        /// Typical setting getter: the raw string from the indexer and a default from
        /// hostedDefaults both go to StringUtil.GetBooleanValue, which picks the result. The
        /// boolean setters in this class write "Yes" or "No".
        /// </summary>
        public bool GroupListingsByEntryType
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ColumnGroupedByFoldersAndDocuments"], hostedDefaults.GroupListingsByEntryType);
            }
        }

        public bool SearchIncludeRootWordVariants
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]EnableStemming"], hostedDefaults.SearchIncludeRootWordVariants);
            }
        }

        public bool QuickSearchWithinFolders
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SEARCH]QuickSearchWithinFolders"], hostedDefaults.QuickSearchWithinFolders);
            }
        }

        /// <summary>
        /// The fallback here is the literal true rather than a hosted default.
        /// </summary>
        public bool SearchUseDefaultCollation
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]UseDefaultCollation"], true);
            }
        }

        /// <summary>
        /// Null or empty stored text falls back to the hosted rule. Most string settings below use
        /// the same null-or-empty test unless noted.
        /// </summary>
        public string SearchCollationRule
        {
            get
            {
                var val = this["[SETTINGS]SearchCollationRule"];
                if (!string.IsNullOrEmpty(val))
                {
                    return val;
                }
                return hostedDefaults.SearchCollationRule;
            }
        }

        /// <summary>
        /// Derived from SearchCollationRule. It is accent-sensitive unless the rule contains "AI",
        /// checked case-sensitively: "X_CI_AI" gives false and "X_CI_AS" gives true.
        /// </summary>
        public bool Search_AccentSensitive
        {
            get
            {
                return !SearchCollationRule.Contains("AI");
            }
        }

        /// <summary>
        /// Marked ExposedUserSetting, so CacheSettingsGetters records its getter under the name
        /// "SearchPartialMatches".
        /// </summary>
        [ExposedUserSetting]
        public bool SearchPartialMatches
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]SearchPartialMatches"], hostedDefaults.SearchPartialMatches);
            }
        }

        /// <summary>
        /// True for any stored or default fuzzy type other than FUZZY_TYPE_NONE_FUZZY.
        /// </summary>
        public bool FuzzySearchOn
        {
            get
            {
                return this.TypeOfFuzzySearch != Client_Fuzzy_Type.FUZZY_TYPE_NONE_FUZZY;
            }
        }

        /// <summary>
        /// Enum.TryParse accepts member names and also any numeric string, so "99" parses even if
        /// no member has that value. Null or other text falls back to the hosted default cast to
        /// the enum.
        /// </summary>
        public Client_Fuzzy_Type TypeOfFuzzySearch
        {
            get
            {
                Client_Fuzzy_Type retVal;
                if (Enum.TryParse<Client_Fuzzy_Type>(this["[SEARCH]Option"], out retVal))
                {
                    return retVal;
                }

                return (Client_Fuzzy_Type)hostedDefaults.TypeOfFuzzySearch;
            }
        }

        public int FuzzySearchErrorValue
        {
            get
            {
                return StringUtil.GetIntValue(this["[SEARCH]Error"], hostedDefaults.FuzzySearchErrorValue);
            }
        }

        /// <summary>
        /// An empty stored colour counts as unset, so the hosted colour is returned instead of "".
        /// </summary>
        [ExposedUserSetting]
        public string ImageSearchHitColor
        {
            get
            {
                String hitColorStr = this["[SETTINGS]ImageSearchHitColor"];
                if (!String.IsNullOrEmpty(hitColorStr))
                {
                    return hitColorStr;
                }
                return hostedDefaults.ImageSearchHitColor;
            }
        }

        /// <summary>
        /// Builds the key from the field name, so "Subject" reads "[Settings]MsgImp_Field_Subject".
        /// The raw indexer result is returned with no default applied.
        /// </summary>
        public string GetMessageImportField(string fieldName)
        {
            return this["[Settings]MsgImp_Field_" + fieldName];
        }

        public bool ShowContextHits
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]DisplayContextLines"], hostedDefaults.ShowContextHits);
            }
        }

        public int LengthOfContextHitLine
        {
            get
            {
                return StringUtil.GetIntValue(this["[SEARCH]ContextHitLength"], hostedDefaults.LengthOfContextHitLine);
            }
        }

        public bool SearchDisplayResolveShortcuts
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SEARCH]IncludeShortcuts"], hostedDefaults.SearchDisplayResolveShortcuts);
            }
        }

        public bool SearchDisplayReturnLatestInLinkGroup
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SEARCH]LatestVersionsSearch"], hostedDefaults.SearchDisplayReturnLatestInLinkGroup);
            }
        }

        /// <summary>
        /// The setter stores "Yes" or "No", which the getter then hands to GetBooleanValue.
        /// </summary>
        public bool LimitResultsForTextSearch
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]LimitSearchResults"], hostedDefaults.LimitResultsForTextSearch);
            }
            set
            {
                this["[SETTINGS]LimitSearchResults"] = (value ? "Yes" : "No");
            }
        }

        /// <summary>
        /// The setter stores the integer's ToString() text, which the getter parses back through
        /// GetIntValue.
        /// </summary>
        public int MaxResultsForFullTextSearch
        {
            get
            {
                return StringUtil.GetIntValue(this["[SEARCH]FullTextSearchLimit"], hostedDefaults.MaxResultsForFullTextSearch);
            }
            set
            {
                this["[SEARCH]FullTextSearchLimit"] = value.ToString();
            }
        }

        // Below are user specific settings that are exposed through the REST methods

        [ExposedUserSetting]
        public int DocViewerDefaultZoom
        {
            get
            {
                return StringUtil.GetIntValue(this["[SETTINGS]DefaultZoom"], hostedDefaults.DocViewerDefaultZoom);
            }
        }

        [ExposedUserSetting]
        public int DocViewerKeepZoomWhenScrolling
        {
            get
            {
                return StringUtil.GetIntValue(this["[SETTINGS]KeepZoomFactor"], hostedDefaults.DocViewerKeepZoomWhenScrolling);
            }
        }

        [ExposedUserSetting]
        public bool ZoomKeepPointFocused
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ZoomKeepPointFocused"], hostedDefaults.ZoomKeepPointFocused);
            }
        }

        [ExposedUserSetting]
        public bool ContinuousScrollingMode
        {
            get
            {
                // The getter and setter share the [WADocView] key, so a write is visible on the
                // next read through the indexer.
                return StringUtil.GetBooleanValue(this["[WADocView]PageDisplayScrollingMode"], hostedDefaults.ContinuousScrollingMode);
            }
            set
            {
                this["[WADocView]PageDisplayScrollingMode"] = (value ? "Yes" : "No");
            }
        }

        [ExposedUserSetting]
        public bool PageScrolling
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[Settings]PageScrolling"], hostedDefaults.PageScrolling);
            }
        }

        [ExposedUserSetting]
        public int DocViewerPageDisplayColumnCount
        {
            // should never have a zero column set
            get
            {
                // The getter clamps with Math.Max(1, …), so a stored "0" or "-3" reads as 1, while
                // the setter stores whatever it is given.
                return Math.Max(1, StringUtil.GetIntValue(this["[WADocView]PageDisplayColumnCount"], hostedDefaults.DocViewerPageDisplayColumnCount));
            }
            set
            {
                this["[WADocView]PageDisplayColumnCount"] = value.ToString();
            }
        }

        [ExposedUserSetting]
        public bool DocViewerShowThumbnailPane
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[WADocView]ShowThumbnailPane"], hostedDefaults.DocViewerShowThumbnailPane);
            }
            set
            {
                this["[WADocView]ShowThumbnailPane"] = (value ? "Yes" : "No");
            }
        }

        [ExposedUserSetting]
        public int DocViewerThumbnailColumnCount
        {
            get
            {
                // Uses the same clamp to at least 1 as DocViewerPageDisplayColumnCount, and the
                // setter is likewise unchecked.
                return Math.Max(1, StringUtil.GetIntValue(this["[WADocView]ThumbnailColumnCount"], hostedDefaults.DocViewerThumbnailColumnCount));
            }
            set
            {
                this["[WADocView]ThumbnailColumnCount"] = value.ToString();
            }
        }

        [ExposedUserSetting]
        public bool DocViewerShowImagePane
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[WADocView]ShowImagePane"], hostedDefaults.DocViewerShowImagePane);
            }
            set
            {
                this["[WADocView]ShowImagePane"] = value ? "Yes" : "No";
            }
        }

        [ExposedUserSetting]
        public bool DocViewerShowBusinessPane
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[WADocView]ShowBusinessPane"], hostedDefaults.DocViewerShowBusinessPane);
            }
            set
            {
                this["[WADocView]ShowBusinessPane"] = value ? "Yes" : "No";
            }
        }

        [ExposedUserSetting]
        public bool DocViewerHideEmptyBusinessPane
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[WADocView]HideEmptyBusinessPane"], hostedDefaults.DocViewerHideEmptyBusinessPane);
            }
            set
            {
                this["[WADocView]HideEmptyBusinessPane"] = value ? "Yes" : "No";
            }
        }

        [ExposedUserSetting]
        public bool DocViewerExpandBusinessPane
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[WADocView]ExpandBusinessPane"], hostedDefaults.DocViewerExpandBusinessPane);
            }
            set
            {
                this["[WADocView]ExpandBusinessPane"] = value ? "Yes" : "No";
            }
        }

        [ExposedUserSetting]
        public bool DocViewerShowTextPane
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[WADocView]ShowTextPane"], hostedDefaults.DocViewerShowTextPane);
            }
            set
            {
                this["[WADocView]ShowTextPane"] = value ? "Yes" : "No";
            }
        }

        [ExposedUserSetting]
        public bool DocViewerExpandTextPane
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[WADocView]ExpandTextPane"], hostedDefaults.DocViewerExpandTextPane);
            }
            set
            {
                this["[WADocView]ExpandTextPane"] = value ? "Yes" : "No";
            }
        }

        [ExposedUserSetting]
        public bool DocViewerShowMetadataPane
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[WADocView]ShowMetadataPane"], hostedDefaults.DocViewerShowMetadataPane);
            }
            set
            {
                this["[WADocView]ShowMetadataPane"] = value ? "Yes" : "No";
            }
        }

        [ExposedUserSetting]
        public bool DocViewerExpandMetadataPane
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[WADocView]ExpandMetadataPane"], hostedDefaults.DocViewerExpandMetadataPane);
            }
            set
            {
                this["[WADocView]ExpandMetadataPane"] = value ? "Yes" : "No";
            }
        }

        [ExposedUserSetting]
        public bool DocViewerShowHitPreviews
        {
            get
            {
                // The fallback comes from hostedDefaults.ShowHitPreviews, while the key is
                // [WADocView]ShowHitPreviews.
                return StringUtil.GetBooleanValue(this["[WADocView]ShowHitPreviews"], hostedDefaults.ShowHitPreviews);
            }
            set
            {
                this["[WADocView]ShowHitPreviews"] = value ? "Yes" : "No";
            }
        }

        [ExposedUserSetting]
        public bool DocViewerShowFields
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[WADocView]ShowFields"], hostedDefaults.DocViewerShowFields);
            }
            set
            {
                this["[WADocView]ShowFields"] = value ? "Yes" : "No";
            }
        }

        [ExposedUserSetting]
        public bool DocViewerShowTags
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[WADocView]ShowTags"], hostedDefaults.DocViewerShowTags);
            }
            set
            {
                this["[WADocView]ShowTags"] = value ? "Yes" : "No";
            }
        }

        [ExposedUserSetting]
        public bool DocViewerShowLinks
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[WADocView]ShowLinks"], hostedDefaults.DocViewerShowLinks);
            }
            set
            {
                this["[WADocView]ShowLinks"] = value ? "Yes" : "No";
            }
        }

        [ExposedUserSetting]
        public bool DocViewerShowVersions
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[WADocView]ShowVersions"], hostedDefaults.DocViewerShowVersions);
            }
            set
            {
                this["[WADocView]ShowVersions"] = value ? "Yes" : "No";
            }
        }

        [ExposedUserSetting]
        public bool DocViewerShowVersionHistory
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[WADocView]ShowVersionHistory"], hostedDefaults.DocViewerShowVersionHistory);
            }
            set
            {
                this["[WADocView]ShowVersionHistory"] = value ? "Yes" : "No";
            }
        }

        [ExposedUserSetting]
        public bool DocViewerShowSignatures
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[WADocView]ShowSignatures"], hostedDefaults.DocViewerShowSignatures);
            }
            set
            {
                this["[WADocView]ShowSignatures"] = value ? "Yes" : "No";
            }
        }

        [ExposedUserSetting]
        public bool DocViewerShowAnnotations
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[WADocView]ShowAnnotations"], hostedDefaults.DocViewerShowAnnotations);
            }
            set
            {
                this["[WADocView]ShowAnnotations"] = value ? "Yes" : "No";
            }
        }

        [ExposedUserSetting]
        public bool DocViewerShowProperties
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[WADocView]ShowProperties"], hostedDefaults.DocViewerShowProperties);
            }
            set
            {
                this["[WADocView]ShowProperties"] = value ? "Yes" : "No";
            }
        }

        [ExposedUserSetting]
        public bool CacheFieldValues
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[Settings]CacheFieldValues"], hostedDefaults.CacheFieldValues);
            }
        }

        [ExposedUserSetting]
        public int MaxDropDownLength
        {
            get
            {
                return StringUtil.GetIntValue(this["[Settings]MaxDropDownLength"], hostedDefaults.MaxDropDownLength);
            }
        }

        [ExposedUserSetting]
        public int MaxDynamicFieldResults
        {
            get
            {
                return StringUtil.GetIntValue(this["[Settings]MaxDynamicFieldResults"], hostedDefaults.MaxDynamicFieldResults);
            }
        }

        [ExposedUserSetting]
        public bool EncryptLocalStorage
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[Settings]EncryptLocalStorage"], hostedDefaults.EncryptLocalStorage);
            }
        }

        [ExposedUserSetting]
        public int LocalStorageTimeoutInHours
        {
            get
            {
                return StringUtil.GetIntValue(this["[WebAccess]LocalStorageTimeoutInHours"], hostedDefaults.LocalStorageTimeoutInHours);
            }
        }

        /// <summary>
        /// Reading this can write. When no value is stored, 32 bytes from RandomNumberGenerator are
        /// Base64-encoded into a 44-character string. That string is stored under
        /// [WebAccess]LocalStoragePassword, and then Update() is called, so later reads find and
        /// return the same string. An empty stored string is treated like a missing one and
        /// replaced.
        /// </summary>
        [ExposedUserSetting]
        public string LocalStoragePassword
        {
            get
            {
                string localStoragePassword = this["[WebAccess]LocalStoragePassword"];
                if (string.IsNullOrEmpty(localStoragePassword))
                {
                    using (var rng = RandomNumberGenerator.Create())
                    {
                        var passwordBytes = new byte[32];
                        rng.GetBytes(passwordBytes);
                        localStoragePassword = Convert.ToBase64String(passwordBytes);
                    }

                    this["[WebAccess]LocalStoragePassword"] = localStoragePassword;
                    Update();
                }
                return localStoragePassword;
            }
        }

        [ExposedUserSetting]
        public bool TreeAutoExpand
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[WebAccess]TreeAutoExpand"], hostedDefaults.TreeAutoExpand);
            }
        }

        [ExposedUserSetting]
        public bool ShowMetadataForFolderPane
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[WebAccess]ShowMetadataForFolderPane"], hostedDefaults.ShowMetadataForFolderPane);
            }
        }

        [ExposedUserSetting]
        public bool ShowMetadataForMultiSelect
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[WebAccess]ShowMetadataForMultiSelect"], hostedDefaults.ShowMetadataForMultiSelect);
            }
        }

        [ExposedUserSetting]
        public bool ShowMetadataForSingleSelect
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[WebAccess]ShowMetadataForSingleSelect"], hostedDefaults.ShowMetadataForSingleSelect);
            }
        }

        [ExposedUserSetting]
        public bool ShowMetadataForFocusedEntry
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[WebAccess]ShowMetadataForFocusedEntry"], hostedDefaults.ShowMetadataForFocusedEntry);
            }
        }

        [ExposedUserSetting]
        public int ConcurrentUploadLimit
        {
            get
            {
                return StringUtil.GetIntValue(this["[WebAccess]ConcurrentUploadLimit"], hostedDefaults.ConcurrentUploadLimit);
            }
        }

        [ExposedUserSetting]
        public int DragDropConcurrentUploadLimit
        {
            get
            {
                return StringUtil.GetIntValue(this["[WebAccess]DragDropConcurrentUploadLimit"], hostedDefaults.DragDropConcurrentUploadLimit);
            }
        }

        [ExposedUserSetting]
        public bool LinkNewAnnotations
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]LinkNewAnnotations"], hostedDefaults.LinkNewAnnotations);
            }
        }

        public string DefaultAnnotationState
        {
            get
            {
                // An empty stored state counts as unset, so the hosted state is used instead.
                string annotationState = this["[SETTINGS]DefaultAnnotationState"];
                if (!string.IsNullOrEmpty(annotationState))
                {
                    return annotationState;
                }
                return hostedDefaults.DefaultAnnotationState;
            }
        }

        // Template and Volume defaults for import dialogs.
        public string DefaultImportTemplate
        {
            get
            {
                // The import template and volume below both treat an empty stored name as unset
                // and use the hosted name.
                var val = this["[SETTINGS]ImportTemplateName"];
                if (!string.IsNullOrEmpty(val))
                {
                    return val;
                }
                return hostedDefaults.DefaultImportTemplate;
            }
        }

        public string DefaultImportVolume
        {
            get
            {
                var val = this["[SETTINGS]ImportVolume"];
                if (!string.IsNullOrEmpty(val))
                {
                    return val;
                }
                return hostedDefaults.DefaultImportVolume;
            }
        }

        public bool RetainEdocFileExtensions
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[OPTIONS]RetainFileExtensions"], hostedDefaults.RetainEdocFileExtensions);
            }
        }

        public bool GeneratePagesOnPdfImport
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ImportPDFPages"], hostedDefaults.GeneratePagesOnPdfImport);
            }
        }

        public bool ConvertPdfAnnotationsOnImport
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]IncludePDFAnnots"], hostedDefaults.ConvertPdfAnnotationsOnImport);
            }
            set
            {
                this["[SETTINGS]IncludePDFAnnots"] = value ? "Yes" : "No";
            }
        }

        public bool ConvertPdfAnnotsWhenGeneratingPages
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]IncludePDFAnnotsExistingDocs"], hostedDefaults.IncludePdfAnnotsWhenGeneratingPages);
            }
            set
            {
                this["[SETTINGS]IncludePDFAnnotsExistingDocs"] = value ? "Yes" : "No";
            }
        }

        public bool ExtractEdocTextOnImport
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]EnableEDocTextExtract"], hostedDefaults.ExtractEdocTextOnImport);
            }
        }

        public string PdfTextExtractMethod
        {
            get
            {
                // Null or empty text gives the hosted method, which UseNativePdfTextExtract then
                // compares.
                var val = this["[WEBACCESS]PDFTextExtractMethod"];
                if (!string.IsNullOrEmpty(val))
                {
                    return val;
                }
                return hostedDefaults.PdfTextExtractMethod;
            }
        }

        /// <summary>
        /// True for any method other than exactly "ifilter", compared case-sensitively. "IFilter",
        /// an empty hosted default and null all choose native extraction.
        /// </summary>
        public bool UseNativePdfTextExtract
        {
            get
            {
                return !string.Equals(this.PdfTextExtractMethod, "ifilter");
            }
        }

        /// <summary>
        /// Always the opposite of UseNativePdfTextExtract, so exactly one of the two is true.
        /// </summary>
        public bool UseIFilterPdfTextExtract
        {
            get
            {
                return !this.UseNativePdfTextExtract;
            }
        }

        public bool GeneratePagesAsMonochrome
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[Settings]GeneratePagesMonochrome"], hostedDefaults.GeneratePagesAsMonochrome);
            }
            set
            {
                this["[Settings]GeneratePagesMonochrome"] = value ? "Yes" : "No";
            }
        }

        public bool AutoExtractTextFromOffice
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[OfficePlugin]TextExtraction"], hostedDefaults.AutoExtractTextFromOffice);
            }
        }

        public bool KeepPdfFileAfterImport
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[WEBACCESS]KeepPDFAfterImport"], hostedDefaults.KeepPdfFileAfterImport);
            }
        }

        public bool PdfImportMonochrome
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]PdfImportMonochrome"], hostedDefaults.PdfImportMonochrome);
            }
        }

        [ExposedUserSetting]
        public bool ShowMetadataDialogOnImport
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]MImportShowTemplate"], hostedDefaults.ShowMetadataDialogOnImport);
            }
            set
            {
                this["[SETTINGS]MImportShowTemplate"] = value ? "Yes" : "No";
            }
        }

        /// <summary>
        /// There is no hosted default. Missing or non-numeric text gives null: "300" gives 300, and
        /// "300dpi" gives null.
        /// </summary>
        public int? PdfImportResolution
        {
            get
            {
                var pdfImportResolutionStr = this["[Settings]PdfImportResolution"];
                var pdfImportRes = 0;
                if (!string.IsNullOrEmpty(pdfImportResolutionStr) && int.TryParse(pdfImportResolutionStr, out pdfImportRes))
                {
                    return pdfImportRes;
                }

                return null;
            }
        }

        [ExposedUserSetting]
        public int ImportNameConflictOption
        {
            get
            {
                return StringUtil.GetIntValue(this["[SETTINGS]ImportNameConflictOption"], hostedDefaults.ImportNameConflictOption);
            }
        }

        [ExposedUserSetting]
        public int ImportNameConflictVersionControlOption
        {
            get
            {
                return StringUtil.GetIntValue(this["[SETTINGS]ImportNameConflictVersionControlOption"], hostedDefaults.ImportNameConflictVersionControlOption);
            }
        }

        [ExposedUserSetting]
        public bool OpenEdocAsDoc
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]OpenEdocAsDoc"], hostedDefaults.OpenEdocAsDoc);
            }
        }

        [ExposedUserSetting]
        public bool ForceEdocOpenAsExport
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[WEBACCESS]ForceEDocOpenAsExport"], hostedDefaults.ForceEdocOpenAsExport);
            }
        }

        [ExposedUserSetting]
        public bool OpenEdocsUsingWebDAV
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]OpenEdocsUsingWebDAV"], hostedDefaults.OpenEdocsUsingWebDAV);
            }
        }

        [ExposedUserSetting]
        public bool OpenEdocReadOnly
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]OpenEdocReadOnly"], hostedDefaults.OpenEdocReadOnly);
            }
        }

        [ExposedUserSetting]
        public bool OpenPdfUsingWebDAV
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]OpenPDFUsingWebDAV"], hostedDefaults.OpenPdfUsingWebDAV);
            }
        }

        [ExposedUserSetting]
        public bool OpenPdfReadOnly
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]OpenPDFReadOnly"], hostedDefaults.OpenPdfReadOnly);
            }
        }

        public bool OpenPdfAsDoc
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]OpenPDFAsDoc"], hostedDefaults.OpenPdfAsDoc);
            }
        }

        public bool OpenPagelessWithMetadataDialog
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]OpenPagelessWithMetadataDlg"], hostedDefaults.OpenPagelessWithMetadataDialog);
            }
        }

        [ExposedUserSetting]
        public bool OpenDocImmediatelyAfterStartingVersionTracking
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]VersionTrackingEnableOpenDoc"], hostedDefaults.OpenDocImmediatelyAfterStartingVersionTracking);
            }
        }

        [ExposedUserSetting]
        public bool BriefcaseImportCreateNewFolders
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]FolderConflictOption"], hostedDefaults.BriefcaseImportCreateNewFolders);
            }
            set
            {
                this["[SETTINGS]FolderConflictOption"] = value ? "Yes" : "No";
            }
        }

        /// <summary>
        /// Any integer is cast to the enum, even one no member defines, while non-numeric or
        /// missing text uses the hosted default. The setter stores the enum's integer value, so
        /// values round-trip as numbers.
        /// </summary>
        public WA_Document_Format ExportImageFormat
        {
            get
            {
                int formatVal;
                var format = this["[SETTINGS]ExportImageFormat"];

                if (int.TryParse(format, out formatVal))
                {
                    return (WA_Document_Format)formatVal;
                }
                else
                {
                    return (WA_Document_Format)hostedDefaults.ExportImageFormat;
                }
            }
            set
            {
                this["[SETTINGS]ExportImageFormat"] = ((int)value).ToString();
            }
        }

        public bool ExportImageMultipageTiff
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ExportImageMultipageTiff"], hostedDefaults.ExportImageMultipageTiff);
            }
            set
            {
                this["[SETTINGS]ExportImageMultipageTiff"] = (value ? "Yes" : "No");
            }
        }

        [ExposedUserSetting]
        public bool ExportImageIncludeRedacts
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ExportImageIncludeRedacts"], hostedDefaults.ExportImageIncludeRedacts);
            }
            set
            {
                this["[SETTINGS]ExportImageIncludeRedacts"] = (value ? "Yes" : "No");
            }
        }

        public bool ExportImageIncludeAnnotations
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ExportImageIncludeAnnotations"], hostedDefaults.ExportImageIncludeAnnotations);
            }
            set
            {
                this["[SETTINGS]ExportImageIncludeAnnotations"] = (value ? "Yes" : "No");
            }
        }

        public bool ExportImageConvertPdfAnnotations
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ExportImageConvertPdfAnnotations"], hostedDefaults.ExportImageConvertPdfAnnotations);
            }
            set
            {
                this["[SETTINGS]ExportImageConvertPdfAnnotations"] = (value ? "Yes" : "No");
            }
        }

        public bool ExportImagePdfA
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ExportImagePdfA"], hostedDefaults.ExportImagePdfA);
            }
            set
            {
                this["[SETTINGS]ExportImagePdfA"] = (value ? "Yes" : "No");
            }
        }

        public bool ExportImagePdfLossless
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ExportImagePdfLossless"], hostedDefaults.ExportImagePdfLossless);
            }
        }

        /// <summary>
        /// Accepts only 0 to 100 inclusive: "85" gives 85, while "150" or "-1" give the hosted
        /// default. The setter stores any integer unchecked, so an out-of-range write reads back as
        /// the default.
        /// </summary>
        public int JpegPdfCompressionQuality
        {
            get
            {
                int qualityValue = 0;
                if (int.TryParse(this["[SETTINGS]JPEGCompression"], out qualityValue) && qualityValue <= 100 && qualityValue >= 0)
                {
                    return qualityValue;
                }
                else
                {
                    return hostedDefaults.JpegPdfCompressionQuality;
                }
            }
            set
            {
                this["[SETTINGS]JPEGCompression"] = value.ToString();
            }
        }

        public bool ExportTextAsUnicode
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ExportTextUnicode"], hostedDefaults.ExportTextAsUnicode);
            }
        }

        public bool ReplaceRedactedTextOnExport
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ExportTextRedactText"], hostedDefaults.ReplaceRedactedTextOnExport);
            }
        }

        public string ReplaceRedactedTextWith
        {
            get
            {
                var val = this["[SETTINGS]ExportTextRedactChar"];
                if (!string.IsNullOrEmpty(val))
                {
                    return val;
                }
                return hostedDefaults.ReplaceRedactedTextWith;
            }
        }

        public bool ExportAllPagesOfTextAsSingleFile
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ExportTextSingleFile"], hostedDefaults.ExportAllPagesOfTextAsSingleFile);
            }
        }

        public bool ExportTextSeparateWithPageBreaks
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ExportTextLineBreaks"], hostedDefaults.ExportTextSeparateWithPageBreaks);
            }
        }

        public string ExportImagePagePrefix
        {
            get
            {
                var val = this["[SETTINGS]ExportImagePagePrefix"];
                if (!string.IsNullOrEmpty(val))
                {
                    return val;
                }
                return hostedDefaults.ExportImagePagePrefix;
            }
        }

        /// <summary>
        /// Any integer that parses is returned, including 0 or a negative one; otherwise the hosted
        /// length is used.
        /// </summary>
        public int ExportImagePageNumberLength
        {
            get
            {
                var val = this["[Settings]ExportImagePageNumberLength"];
                var intval = 0;
                if (!string.IsNullOrEmpty(val) && int.TryParse(val, out intval))
                {
                    return intval;
                }
                else
                {
                    return hostedDefaults.ExportImagePageNumberLength;
                }
            }
        }

        /// <summary>
        /// Falls back only on null, unlike most string settings here, so a stored empty string is
        /// returned as an empty footer.
        /// </summary>
        public string DefaultEmailFooter
        {
            get
            {
                string footer = this["[Settings]DefaultEmailFooter"];
                if (footer == null)
                {
                    footer = hostedDefaults.DefaultEmailFooter;
                }
                return footer;
            }
        }

        /// <summary>
        /// Like DefaultEmailFooter, only a null stored message uses the hosted default, and an
        /// empty one is kept.
        /// </summary>
        public string DefaultEmailMessage
        {
            get
            {
                string message = this["[Settings]DefaultEmailMessage"];
                if (message == null)
                {
                    message = hostedDefaults.DefaultEmailMessage;
                }
                return message;
            }
        }

        public bool CheckEmailAttachmentSize
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ExportEmailCheckAttachSize"], hostedDefaults.CheckEmailAttachmentSize);
            }
            set
            {
                this["[SETTINGS]ExportEmailCheckAttachSize"] = value ? "Yes" : "No";
            }
        }

        /// <summary>
        /// Negative or non-numeric sizes use the hosted default; 0 is accepted and returned.
        /// </summary>
        public int WarnIfEmailAttachmentSizeIsAbove
        {
            get
            {
                int size = 0;
                if (int.TryParse(this["[SETTINGS]ExportEmailAttachSize"], out size) && size >= 0)
                {
                    return size;
                }
                else
                {
                    return hostedDefaults.WarnIfEmailAttachmentSizeIsAbove;
                }
            }
            set
            {
                this["[SETTINGS]ExportEmailAttachSize"] = value.ToString();
            }
        }

        public bool EmailAttachFiles
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ExportEmailSendCopy"], hostedDefaults.EmailAttachFiles);
            }
            set
            {
                this["[SETTINGS]ExportEmailSendCopy"] = value ? "Yes" : "No";
            }
        }

        public bool CombineAttachmentsIntoZip
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ExportEmailAttachZip"], hostedDefaults.CombineAttachmentsIntoZip);
            }
            set
            {
                this["[SETTINGS]ExportEmailAttachZip"] = value ? "Yes" : "No";
            }
        }

        public bool EmailUsingOutlook
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[WebAccess]Outlook"], hostedDefaults.EmailUsingOutlook);
            }
            set
            {
                this["[WebAccess]Outlook"] = value ? "Yes" : "No";
            }
        }

        public bool ExportBriefcaseImages
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ExportBriefcaseImages"], hostedDefaults.EmailAttachFiles);
            }
        }

        public bool ExportBriefcaseText
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ExportBriefcaseText"], hostedDefaults.ExportBriefcaseText);
            }
        }

        public bool ExportBriefcaseEdocs
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ExportBriefcaseElectDocs"], hostedDefaults.ExportBriefcaseEdocs);
            }
        }

        public bool ExportBriefcaseAnnotations
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ExportBriefcaseAnnotations"], hostedDefaults.ExportBriefcaseAnnotations);
            }
        }

        public bool ExportBriefcaseShortcuts
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ExportBriefcaseShortcuts"], hostedDefaults.ExportBriefcaseShortcuts);
            }
        }

        public bool ExportBriefcaseRMData
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ExportBriefcaseRMData"], hostedDefaults.ExportBriefcaseRMData);
            }
        }

        public bool ExportBriefcaseSignatures
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ExportBriefcaseSignatures"], hostedDefaults.ExportBriefcaseSignatures);
            }
        }

        public bool ExportBriefcaseVersionHist
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ExportBriefcaseVersionHist"], hostedDefaults.ExportBriefcaseVersionHist);
            }
        }

        /// <summary>
        /// Falls back to the ExportImageIncludeRedacts setting, which itself falls back to its
        /// hosted default, so an unset value follows the image-export choice.
        /// </summary>
        public bool ExportBriefcaseRedactImages
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ExportBriefcaseRedactImages"], this.ExportImageIncludeRedacts);
            }
        }

        public bool ExportBriefcaseIncludeSubfolders
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ExportBriefcaseSubfolders"], hostedDefaults.ExportBriefcaseIncludeSubfolders);
            }
        }

        public bool ExportBriefcasePreserveFolderStructure
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]ExportBriefcaseFolderStructure"], hostedDefaults.ExportBriefcasePreserveFolderStructure);
            }
        }

        /// <summary>
        /// Depends on the server's "Digital Signature" feature. Without that feature, the getter
        /// returns false whatever is stored, and the setter returns without writing.
        /// </summary>
        [ExposedUserSetting]
        public bool SignBriefcaseOnExport
        {
            get
            {
                if (!this.m_repo.Server.Features.Contains("Digital Signature"))
                {
                    return false;
                }
                return StringUtil.GetBooleanValue(this["[SETTINGS]SignBriefcaseOnExport"], hostedDefaults.SignBriefcaseOnExport);
            }
            set
            {
                if (!this.m_repo.Server.Features.Contains("Digital Signature"))
                {
                    return;
                }
                this["[SETTINGS]SignBriefcaseOnExport"] = value ? "Yes" : "No";
            }
        }

        [ExposedUserSetting]
        public bool AutoSignDocuments
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]AutoSignDocuments"], hostedDefaults.AutoSignDocuments);
            }
        }

        [ExposedUserSetting]
        public bool EnforceNSASuiteB
        {
            get
            {
                // The fallback is the literal false, not a hosted default.
                return StringUtil.GetBooleanValue(this["[SETTINGS]EnforceNSASuiteB"], false);
            }
        }

        [ExposedUserSetting]
        public bool CopyAccessRightsAlongWithEntry
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]CopyACL"], hostedDefaults.CopyAccessRightsAlongWithEntry);
            }
            set
            {
                this["[SETTINGS]CopyACL"] = value ? "Yes" : "No";
            }
        }

        [ExposedUserSetting]
        public bool OverrideBrowserControlF
        {
            get
            {
                // The fallback is the literal true, not a hosted default.
                return StringUtil.GetBooleanValue(this["[SETTINGS]OverrideBrowserControlF"], true);
            }
        }

        public string GetEveryoneAttributeValue(string attrName)
        {
            // Same result as GetEveryoneAttribute, including reassembly of split values.
            var retVal = GetEveryoneAttribute(attrName);
            return retVal;
        }

        /// <summary>
        /// The setter stores its value as given, so writing null or "" makes the getter return the
        /// hosted language again.
        /// </summary>
        [ExposedUserSetting]
        public string OcrLanguageName
        {
            get
            {
                var val = this["[OCR]Language"];
                if (!string.IsNullOrEmpty(val))
                {
                    return val;
                }
                return hostedDefaults.OcrLanguageName;
            }
            set
            {
                this["[OCR]Language"] = value;
            }
        }

        public int OcrOptimization
        {
            get
            {
                int retVal = 0;
                // Any integer that parses is returned unchanged, including negative values.
                if (int.TryParse(this["[OCR]Optimization"], out retVal))
                {
                    return retVal;
                }
                return hostedDefaults.OcrOptimization;
            }
        }

        /// <summary>
        /// Stored as a code rather than Yes/No. "0" reads as true and any other non-empty text as
        /// false, and the setter writes "0" for true and "1" for false. Only a missing or empty
        /// value uses the hosted default.
        /// </summary>
        public bool OcrDecolumnize
        {
            get
            {
                var val = this["[OCR]ForceSingleColumn"];
                if (!string.IsNullOrEmpty(val))
                {
                    return string.Equals(val, "0");
                }
                return hostedDefaults.OcrDecolumnize;
            }
            set
            {
                this["[OCR]ForceSingleColumn"] = value ? "0" : "1";
            }
        }

        /// <summary>
        /// A stored "2" reads as true and other non-empty text as false, and the setter writes "2"
        /// or "0". This flag gates OcrDeskew, OcrDespeckle, OcrRotateImage and both line-removal
        /// settings.
        /// </summary>
        public bool OcrPerformImageEnhancement
        {
            get
            {
                var val = this["[OCR]UseFormFix"];
                if (!string.IsNullOrEmpty(val))
                {
                    return string.Equals(val, "2");
                }
                return hostedDefaults.OcrPerformImageEnhancement;
            }
            set
            {
                this["[OCR]UseFormFix"] = value ? "2" : "0";
            }
        }

        /// <summary>
        /// False whenever image enhancement is off. The &amp;&amp; short-circuits, so the
        /// [LFImageCleanup] value is not even read in that case.
        /// </summary>
        public bool OcrDeskew
        {
            get
            {
                return this.OcrPerformImageEnhancement && StringUtil.GetBooleanValue(this["[LFImageCleanup]Deskew"], hostedDefaults.OcrDeskew);
            }
        }

        public bool OcrDespeckle
        {
            get
            {
                return this.OcrPerformImageEnhancement && StringUtil.GetBooleanValue(this["[LFImageCleanup]Despeckle"], hostedDefaults.OcrDespeckle);
            }
        }

        /// <summary>
        /// Unlike OcrDespeckle, this is not gated by OcrPerformImageEnhancement; any integer that
        /// parses is returned.
        /// </summary>
        public int OcrSpeckleSize
        {
            get
            {
                int speckleSize;
                if (int.TryParse(this["[LFImageCleanup]SpeckleSize"], out speckleSize))
                {
                    return speckleSize;
                }
                return hostedDefaults.OcrSpeckleSize;
            }
        }

        /// <summary>
        /// Gated by OcrPerformImageEnhancement like OcrDeskew. The default comes from
        /// hostedDefaults.OcrRotate.
        /// </summary>
        public bool OcrRotateImage
        {
            get
            {
                return this.OcrPerformImageEnhancement && StringUtil.GetBooleanValue(this["[LFImageCleanup]Rotate"], hostedDefaults.OcrRotate);
            }
        }

        /// <summary>
        /// Accepts only 0, 90, 180 or 270. "45" or non-numeric text gives the hosted rotation type.
        /// </summary>
        public int OcrRotationType
        {
            get
            {
                int rotationType;
                if (int.TryParse(this["[LFImageCleanup]RotateType"], out rotationType))
                {
                    switch (rotationType)
                    {
                        case 0:
                        case 90:
                        case 180:
                        case 270:
                            return rotationType;
                        default:
                            break;
                    }
                }

                return hostedDefaults.OcrRotationType;
            }
        }

        public int OcrLineRemovalCharProtection
        {
            get
            {
                // Any integer that parses is returned as-is; otherwise the hosted default is used.
                var removal = 1;
                if (int.TryParse(this["[LFImageCleanup]LineRemovalCharProtection"], out removal))
                {
                    return removal;
                }
                return hostedDefaults.OcrLineRemovalCharProtection;
            }
        }

        /// <summary>
        /// The horizontal and vertical line-removal flags are both false whenever image enhancement
        /// is off.
        /// </summary>
        public bool OcrHorizLineRemoval
        {
            get
            {
                return this.OcrPerformImageEnhancement && StringUtil.GetBooleanValue(this["[LFImageCleanup]HorizLineRemoval"], hostedDefaults.OcrHorizLineRemoval);
            }
        }

        public bool OcrVertLineRemoval
        {
            get
            {
                return this.OcrPerformImageEnhancement && StringUtil.GetBooleanValue(this["[LFImageCleanup]VertLineRemoval"], hostedDefaults.OcrVertLineRemoval);
            }
        }

        [ExposedUserSetting]
        public string DefaultScanMode
        {
            get
            {
                // Returns the raw stored value with no default, so callers may receive null or "".
                return this["[WEBACCESS]DefaultScanMode"];
            }
            set
            {
                this["[WEBACCESS]DefaultScanMode"] = value;
            }
        }

        [ExposedUserSetting]
        public int OcrMixedFileChoice
        {
            get
            {
                return StringUtil.GetIntValue(this["[Settings]OCRConflict"], hostedDefaults.OcrMixedFileChoice);
            }
            set
            {
                this["[Settings]OCRConflict"] = value.ToString();
            }
        }

        [ExposedUserSetting]
        public string Calendar
        {
            get
            {
                var val = this["[SETTINGS]Calendar"];

                // Only null becomes ""; a stored empty string is returned as it is.
                return val ?? "";
            }
            set
            {
                this["[SETTINGS]Calendar"] = value;
            }
        }

        public string TimeZone
        {
            get
            {
                // Both null and empty stored values become "", so callers never get null here.
                var val = this["[SETTINGS]TimeZone"];
                return !string.IsNullOrEmpty(val) ? val : "";
            }
            set
            {
                this["[SETTINGS]TimeZone"] = value;
            }
        }

        public bool UseDocIconsForEdocs
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]UseDocumentIcons"], hostedDefaults.UseDocIconsForEdocs);
            }
        }

        public bool ShowOnlyLatestDocInLinkGroup
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]LatestVersionsOnly"], hostedDefaults.ShowOnlyLatestDocInLinkGroup);
            }
        }

        public string FolderListStyle
        {
            get
            {
                // Also read by EnableFolderThumbnails, which compares this value with "4".
                var val = this["[SETTINGS]FolderListStyle"];
                if (!string.IsNullOrEmpty(val))
                {
                    return val;
                }
                return hostedDefaults.FolderListStyle;
            }
        }

        public bool ColumnsDifferentForEachFolder
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]UniqueFolderColumns"], hostedDefaults.ColumnsDifferentForEachFolder);
            }
            set
            {
                this["[SETTINGS]UniqueFolderColumns"] = (value ? "Yes" : "No");
            }
        }

        public bool ShowLocalizedNameOnly
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[Settings]showLocalizedNameOnly"], hostedDefaults.showLocalizedNameOnly);
            }
            set
            {
                this["[Settings]showLocalizedNameOnly"] = (value ? "Yes" : "No");
            }
        }

        /// <summary>
        /// [Search]SelectedQuickSearches is on BlackListGenerator's whitelist, so it is never
        /// reported as blacklisted.
        /// </summary>
        [ExposedUserSetting]
        public string SelectedQuickSearches
        {
            get
            {
                var val = this["[Search]SelectedQuickSearches"];
                if (!string.IsNullOrEmpty(val))
                {
                    return val;
                }
                return hostedDefaults.SelectedQuickSearches;
            }
            set
            {
                this["[Search]SelectedQuickSearches"] = value;
            }
        }

        [ExposedUserSetting]
        public bool PersistAnnotationTools
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[OPTIONS]PersistAnnotationTools"], hostedDefaults.PersistAnnotationTools);
            }
        }

        public string ImportConversionList
        {
            get
            {
                // Uses ?? rather than the null-or-empty test, so a stored empty list is kept
                // instead of falling back.
                return this["[OPTIONS]ImportConversionList"] ?? hostedDefaults.ImportConversionList;
            }
        }

        public bool AutoNameImports
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]AutonameImports"], hostedDefaults.AutonameImports);
            }
        }

        public bool AutonameBlanks
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]AutonameBlanks"], hostedDefaults.AutonameBlanks);
            }
        }

        public bool AutonameThumbs
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]AutonameThumbs"], hostedDefaults.AutonameThumbs);
            }
        }

        public bool AutonameEmails
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]AutonameEmails"], hostedDefaults.AutonameEmails);
            }
        }

        public bool AutonameScans
        {
            get
            {
                return StringUtil.GetBooleanValue(this["[SETTINGS]AutonameScans"], hostedDefaults.AutonameScans);
            }
        }

        public string AutonameDefDocName
        {
            get
            {
                var val = this["[SETTINGS]AutonameDefDocName"];
                if (!string.IsNullOrEmpty(val))
                {
                    return val;
                }
                return hostedDefaults.AutonameDefDocName;
            }
        }

        [ExposedUserSetting]
        public string AutonameCounter
        {
            get
            {
                // The setter stores its value unchanged; writing "" or null makes later reads
                // return the hosted counter.
                var val = this["[Settings]AutonameCounter"];
                if (!string.IsNullOrEmpty(val))
                {
                    return val;
                }
                return hostedDefaults.AutonameCounter;
            }
            set
            {
                this["[Settings]AutonameCounter"] = value;
            }
        }

        /// <summary>
        /// Returns the session locale's time zone id under "name" and a minute offset under
        /// "offset". The offset comes from locale.ToLocalTime(DateTime.Now) minus DateTime.Now. Its
        /// hours are rounded with Math.Round's default to-even rule before multiplying by 60, so
        /// 5.5 hours gives 360, 4.5 gives 240, and half-hour differences come out as whole hours.
        /// Any exception yields name "" and offset −1 × 60 × 8 = −480.
        /// </summary>
        [ExposedUserSetting]
        public Dictionary<string, object> UserSettingsOffset
        {
            get
            {
                Dictionary<string, object> retVal = new Dictionary<string, object>();

                try
                {
                    var locale = m_session.GetSessionLocale();
                    // Math.Floor is applied to an already rounded whole number of hours times 60,
                    // so it leaves the value unchanged.
                    int offset = (int)(Math.Floor(Math.Round((locale.ToLocalTime(DateTime.Now) - DateTime.Now).TotalHours) * 60));
                    retVal["name"] = locale.TimeZoneId;
                    retVal["offset"] = offset;
                }
                catch (Exception)
                {
                    retVal["name"] = "";
                    retVal["offset"] = -1 * 60 * 8;
                }

                return retVal;
            }
        }

        [ExposedUserSetting]
        public string DocViewerMetadataSelected
        {
            get
            {
                // An empty stored tab counts as unset, so the hosted initial tab is returned.
                var val = this["[WEBACCESS]Layout-DocViewerMetadataSelected"];
                if (!string.IsNullOrEmpty(val))
                {
                    return val;
                }
                return hostedDefaults.InitialDocViewerMetadataTab;
            }
        }

        [ExposedUserSetting]
        public string FolderBrowserMetadataSelected
        {
            get
            {
                var val = this["[WEBACCESS]Layout-FolderBrowserMetadataSelected"];
                if (!string.IsNullOrEmpty(val))
                {
                    return val;
                }
                return hostedDefaults.InitialFolderBrowserMetadataTab;
            }
        }

        [ExposedUserSetting]
        public bool FolderBrowserShowMetadataPane
        {
            get
            {
                return WebAccessMobileConfig.Util.StringUtil.GetBooleanValue(this["[WebAccess]ShowMetadataPane"], hostedDefaults.FolderBrowserShowMetadataPane);
            }
            set
            {
                this["[WebAccess]ShowMetadataPane"] = (value ? "Yes" : "No");
            }
        }

        /// <summary>
        /// Most hidden-dialog flags return true unless the stored text is exactly "6", compared
        /// ordinally, so a missing value reads as true. The exceptions below are WarnVersionNoSave
        /// and ConfirmMultiImageExportPage, which compare with "1"; ConfirmInsertBeforePage, which
        /// negates GetBooleanValue; and DeleteCounterSignedSignature, which is not negated.
        /// </summary>
        [ExposedUserSetting]
        public bool ConfirmPageDelete
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]ConfirmPageDelete"], "6");
            }
        }

        [ExposedUserSetting]
        public bool ConfirmAnnDelete
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]ConfirmAnnotDelete"], "6");
            }
        }

        [ExposedUserSetting]
        public bool ConfirmMoveCopy
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]ConfirmMoveCopy"], "6");
            }
        }

        [ExposedUserSetting]
        public bool ConfirmSaveDoc
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]ConfirmSaveDocument"], "6");
            }
        }

        /// <summary>
        /// The only hidden-dialog setter here: true writes "1" and false writes "6", so a write
        /// reads back unchanged through the getter.
        /// </summary>
        [ExposedUserSetting]
        public bool ConfirmScanMode
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]ConfirmScanMode"], "6");
            }
            set
            {
                this["[HIDDENDIALOGS]ConfirmScanMode"] = value ? "1" : "6";
            }
        }

        [ExposedUserSetting]
        public bool ConfirmExitLF
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]ConfirmExitLF"], "6");
            }
        }

        /// <summary>
        /// Reads through GetBooleanValue with a default of false and negates the result, so an
        /// unset key reads as true.
        /// </summary>
        [ExposedUserSetting]
        public bool ConfirmInsertBeforePage
        {
            get
            {
                return !StringUtil.GetBooleanValue(this["[HIDDENDIALOGS]InsertBeforePage"], false);
            }
        }

        [ExposedUserSetting]
        public bool ConfirmDeleteEmptyDoc
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]DeleteEmptyDoc"], "6");
            }
        }

        [ExposedUserSetting]
        public bool ConfirmRecycleEntries
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]RecycleEntries"], "6");
            }
        }

        [ExposedUserSetting]
        public bool ConfirmAskToCreateFolderOnImport
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]AskToCreateFolderOnImport"], "6");
            }
        }

        [ExposedUserSetting]
        public bool ConfirmNoLocationsForRange
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]NoLocationsForRange"], "6");
            }
        }

        /// <summary>
        /// True only when FolderListStyle, stored or hosted, is exactly "4".
        /// </summary>
        [ExposedUserSetting]
        public bool EnableFolderThumbnails
        {
            get
            {
                return string.Equals(this.FolderListStyle, "4");
            }
        }

        /// <summary>
        /// Compared with "1" rather than "6", so a stored "6" reads as true here.
        /// </summary>
        [ExposedUserSetting]
        public bool ConfirmWarnVersionNoSave
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]WarnVersionNoSave"], "1");
            }
        }

        [ExposedUserSetting]
        public bool ConfirmVersionDelete
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]ConfirmVersionDelete"], "6");
            }
        }

        [ExposedUserSetting]
        public bool ConfirmVersionDeleteThis
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]ConfirmVersionDeleteThis"], "6");
            }
        }

        [ExposedUserSetting]
        public bool ConfirmRelationshipDelete
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]ConfirmRelationshipDelete"], "6");
            }
        }

        [ExposedUserSetting]
        public bool ConfirmDeleteSignature
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]DeleteSignature"], "6");
            }
        }

        /// <summary>
        /// Like ConfirmWarnVersionNoSave, only a stored "1" makes this false.
        /// </summary>
        [ExposedUserSetting]
        public bool ConfirmMultiImageExportPage
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]ConfirmMultiImageExportPage"], "1");
            }
        }

        [ExposedUserSetting]
        public bool ConfirmBadAttachChecksum
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]IgnoreBadAttachChecksum"], "6");
            }
        }

        [ExposedUserSetting]
        public bool ConfirmBadImageExportChecksum
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]IgnoreBadImageExportChecksum"], "6");
            }
        }

        [ExposedUserSetting]
        public bool ConfirmBadImageDisplayChecksum
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]IgnoreBadImageDisplayChecksum"], "6");
            }
        }

        [ExposedUserSetting]
        public bool ConfirmBadEdocExportChecksum
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]IgnoreBadEdocExportChecksum"], "6");
            }
        }

        [ExposedUserSetting]
        public bool ConfirmBadFolderExportChecksum
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]IgnoreBadFolderExportChecksum"], "6");
            }
        }

        [ExposedUserSetting]
        public bool ConfirmBadEmailChecksum
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]IgnoreBadEmailChecksum"], "6");
            }
        }

        /// <summary>
        /// Not negated: true only when the stored text is exactly "6". An unset key therefore reads
        /// as false, the opposite default from its neighbours.
        /// </summary>
        [ExposedUserSetting]
        public bool DeleteCounterSignedSignature
        {
            get
            {
                return string.Equals(this["[HIDDENDIALOGS]DeleteCounterSignedSignature"], "6");
            }
        }

        [ExposedUserSetting]
        public bool WarnVersionDeleteNoSave
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]WarnVersionDeleteNoSave"], "6");
            }
        }

        [ExposedUserSetting]
        public bool WarnVersionRevertNoSave
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]WarnVersionRevertNoSave"], "6");
            }
        }

        [ExposedUserSetting]
        public bool WarnVersionStartTracking
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]WarnVersionStartTracking"], "6");
            }
        }

        /// <summary>
        /// Reads [HIDDENDIALOGS]ConfirmPageGeneration, the key that CacheHiddenDialogMapping lists
        /// for this property name.
        /// </summary>
        [ExposedUserSetting]
        public bool ConfirmPageGeneration
        {
            get
            {
                return !string.Equals(this["[HIDDENDIALOGS]ConfirmPageGeneration"], "6");
            }
        }
    }
}
