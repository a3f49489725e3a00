/*
 * Holds one lazily built configuration object of type T behind a lock and answers settings
 * questions through it, rebuilding it whenever it is missing or its FileUpdated check reports a
 * newer file. The nested WAConfiguration class supplies that object. It loads an XML document from
 * a path named in the application settings, or a built-in default document, and in account mode it
 * also loads a ConfigurationDataModel from a cache or store. Properties that exist in both forms
 * read the XML when CloudDoc is null and the data model otherwise, and XML getters add missing
 * elements in memory. Save writes the XML back, resets the shared holder and broadcasts a change
 * event. Cloud helpers get a session key from a ticket endpoint, with retries, then fetch and
 * parse a JSON resource list over HTTP.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using Obnevio.Catalyst.ServiceDiscoveryClient.LfcDns;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileConfig;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobileResources;
using Microsoft.Win32;
using System.Threading;
using System.Security.Cryptography;
using Web.Util;
using ConfigurationStorage;
using ConfigurationStorage.ConfigurationModel;
using Web.Util.Cloud;
using Repository = ConfigurationStorage.ConfigurationModel.Repository;
using TrusteeType = Obnevio.WebAccessMobileConfig.Configurations.TrusteeType;

namespace Obnevio.WebAccessMobileConfig
{
    /// <summary>
    /// Caches one T in Config and hands it out through GetConfiguration. The account constructor
    /// and GetConfiguration(string) create T through Activator with one string argument, so T also
    /// needs a public constructor taking a string, or those calls throw MissingMethodException.
    /// </summary>
    public class ConfigurationBase<T> where T : IConfiguration, new()
    {
        /// <summary>
        /// Static field of a generic class, so there is one lock for each closed type
        /// ConfigurationBase&lt;T&gt;, shared by all of its instances. Nested WAConfiguration code
        /// that names Lock gets its own instance field instead, because that member hides this one.
        /// </summary>
        private static readonly object Lock = new object();

        /// <summary>
        /// Account the current Config was built for. The parameterless GetConfiguration sets it to
        /// null, and the cloud getters then pass that null on, which GetConfiguration(string) turns
        /// into "Default".
        /// </summary>
        private string accountid;

        /// <summary>
        /// Cache for the tile setting. CloudForce8BitTiles and Force8BitTiles both read and fill
        /// this one field, and whichever getter runs first decides the value both return
        /// afterwards.
        /// </summary>
        private bool? _force8BitTiles;

        public const string AutologonProfile = "WAAutoLogonProfile";

        /// <summary>
        /// Current configuration object. GetConfiguration rebuilds it, SetConfiguration replaces it
        /// and Reset clears it so the next read rebuilds.
        /// </summary>
        protected T Config;

        /// <summary>
        /// Returns the cached configuration, building a new T with its parameterless constructor
        /// when none exists or when its file has changed. For WAConfiguration that constructor
        /// leaves CloudDoc null, so the result works only from the XML document.
        /// </summary>
        public T GetConfiguration()
        {

            // The check runs before the lock is taken, so two threads can both decide to rebuild;
            // each then assigns a new object under the lock and the later assignment stays. For
            // WAConfiguration, FileUpdated returns true while the static LastLoadTime is zero, so
            // if no instance ever loaded a file, every call builds a new object.
            if (Config == null || Config.FileUpdated())
            {
                using (new LockWrapper(Lock))
                {
                    // Cleared first so that account-based getters no longer assume an
                    // account-bound object.
                    accountid = null;
                    Config = new T();
                }
            }

            return Config;
        }

        /// <summary>
        /// Builds the configuration at once for the given account through T's one-string
        /// constructor, under the shared lock.
        /// </summary>
        public ConfigurationBase(string account)
        {
            using (new LockWrapper(Lock))
            {
                accountid = account;
                Config = Activator.CreateInstance(typeof(T), new object[] { accountid }) as T;
            }
        }

        /// <summary>
        /// Leaves Config null; the first GetConfiguration call builds it.
        /// </summary>
        public ConfigurationBase()
        {
        }

        /// <summary>
        /// Account-aware variant of GetConfiguration. A null or empty account becomes "Default".
        /// The account is used only when a rebuild happens: if Config already exists and
        /// FileUpdated is false, the existing object is returned whatever account it was built for.
        /// For example, after building for "A", a call with "B" still returns the "A" object until
        /// the file changes.
        /// </summary>
        public T GetConfiguration(string account)
        {
            if (String.IsNullOrEmpty(account))
            {
                account = "Default";
            }

            if (Config == null || Config.FileUpdated())
            {
                using (new LockWrapper(Lock))
                {
                    {
                        accountid = account;
                        Config = Activator.CreateInstance(typeof(T), new object[] { accountid }) as T;
                    }
                }
            }
            return Config;
        }


        /// <summary>
        /// PageLimit is stored as text and parsed on every read, so a non-numeric value throws
        /// FormatException and a null one throws ArgumentNullException. The ExportSettings getter
        /// adds an empty ExportSettings element to the in-memory document if none exists.
        /// </summary>
        public int PDFPageLimit
        {
            get
            {
                return int.Parse(GetConfiguration().ExportSettings.PageLimit);
            }
        }

        /// <summary>
        /// Reads the account model's page limit, rebuilding Config for accountid first if it is
        /// missing or stale.
        /// </summary>
        public int CloudPDFPageLimit
        {
            get
            {
                return GetConfiguration(accountid).CloudExportSettings;
            }
        }


        public bool UseLocalHelp
        {
            get { return GetConfiguration().UseLocalHelp; }
        }

        /// <summary>
        /// WAConfiguration computes this value once, in Init during construction, so later edits to
        /// the document show up only after a rebuild.
        /// </summary>
        public bool ValidateReferrer
        {
            get { return GetConfiguration().ValidateReferrer; }
        }

        /// <summary>
        /// For WAConfiguration this is true when the EnableViewStateKey element is absent.
        /// </summary>
        public bool EnableViewStateKey
        {
            get { return GetConfiguration().EnableViewStateKey; }
        }

        /// <summary>
        /// Cloud version of the tile flag. The stored value must equal "True" exactly, so "true" or
        /// null give false. Any exception, such as a null CloudDoc, yields false, and that false is
        /// cached in the shared field like a real value.
        /// </summary>
        public bool CloudForce8BitTiles
        {
            get
            {
                using (new LockWrapper(Lock))
                {
                    if (_force8BitTiles != null)
                    {
                        return _force8BitTiles.Value;
                    }

                    try
                    {
                        // The cache is filled first and the result then computed a second time
                        // from a fresh GetConfiguration call; both come from the same comparison.
                        _force8BitTiles =
                            (GetConfiguration(accountid).CloudDocViewerSettings == "True");
                        return (GetConfiguration(accountid).CloudDocViewerSettings == "True");

                    }
                    catch (Exception)
                    {
                        _force8BitTiles = false;
                        return false;
                    }
                }
            }
        }
        /// <summary>
        /// XML version of the tile flag, also cached in the shared field under the static lock.
        /// </summary>
        public bool Force8BitTiles
        {
            get
            {
                using (new LockWrapper(Lock))
                {
                    if (_force8BitTiles != null)
                    {
                        return _force8BitTiles.Value;
                    }

                    try
                    {
                        // The WAConfiguration getter adds a DocViewerSettings element when it is
                        // missing and returns null only when the root cannot be found, which the
                        // null check below turns into false.
                        var docViewerSettings =
                            GetConfiguration().DocViewerSettings;

                        var value = docViewerSettings != null &&
                         docViewerSettings.Force8BitTiles;


                        _force8BitTiles = value;

                        return value;
                    }
                    catch (Exception)
                    {
                        _force8BitTiles = false;
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// The repository and user name are not consulted. The result depends only on whether
        /// LfdsSettings on the shared instance's configuration is null. The WAConfiguration getter
        /// creates the Lfds element when needed, so for that type it returns a value or throws.
        /// </summary>
        public bool UserLFDSAllowed(string repo, string username)
        {
            if (Configuration.Instance.GetConfiguration().LfdsSettings == null)
                return false;
            return true;
        }
        /// <summary>
        /// Decides access for a user to a named repository from the XML configuration. The
        /// repository is found by case-insensitive name; an unknown name denies. For the account
        /// kind of the user, a set allow flag with a Deny list admits everyone not on the list, a
        /// cleared flag with an Allow list admits only those on it, and every other combination
        /// returns the flag as it stands. Example: Windows accounts not allowed, list type Allow,
        /// "CORP\ann" listed, so the result is true.
        /// </summary>
        public bool UserAllowed(string repo, string username)
        {
            // Reads Config directly, so it sees whatever object is cached, without the refresh
            // check GetConfiguration makes.
            var repository = new List<IRepositoryConfiguration>(Config.GetRepositories()).FirstOrDefault(r => r.RepositoryName.Equals(repo, StringComparison.InvariantCultureIgnoreCase));
            if (repository == null) { return false; }
            // The split on backslash decides the account kind: "CORP\ann" gives two parts and is a
            // Windows trustee, and "ann" gives one part and is the other trustee type. Any name
            // with one or more backslashes counts as Windows.
            var trusteeType = (username.Split('\\').Length < 2) ? TrusteeType.ObnevioTrustee : TrusteeType.WindowsTrustee;

            switch (trusteeType)
            {
                case TrusteeType.ObnevioTrustee:
                    if (repository.AllowObnevioAccounts && repository.TrusteeListType == Configurations.ListType.Deny)
                    {
                        return !repository.TrusteeList.IsTrusteeInTheList(username, trusteeType);
                    }

                    if (repository.AllowObnevioAccounts == false && repository.TrusteeListType == Configurations.ListType.Allow)
                    {
                        return repository.TrusteeList.IsTrusteeInTheList(username, trusteeType);
                    }

                    return repository.AllowObnevioAccounts;


                case TrusteeType.WindowsTrustee:
                    if (repository.AllowWindowsAccounts && repository.TrusteeListType == Configurations.ListType.Deny)
                    {
                        return !repository.TrusteeList.IsTrusteeInTheList(username, trusteeType);
                    }

                    if (repository.AllowWindowsAccounts == false && repository.TrusteeListType == Configurations.ListType.Allow)
                    {
                        return repository.TrusteeList.IsTrusteeInTheList(username, trusteeType);
                    }

                    return repository.AllowWindowsAccounts;


                default:
                    return false;
            }
        }

        /// <summary>
        /// Replaces the cached object without the lock and without changing accountid; the next
        /// GetConfiguration call still rebuilds it if its FileUpdated reports a change.
        /// </summary>
        public void SetConfiguration(T config)
        {
            Config = config;
        }

        /// <summary>
        /// GetConfiguration is called only for its refresh side effect; the path is then read from
        /// the refreshed Config field.
        /// </summary>
        public string GetInstallPath()
        {
            GetConfiguration();
            return Config.InstallPath;
        }

        /// <summary>
        /// Uses the default resource keys for the local and online help locations and no root
        /// prefix.
        /// </summary>
        public string GetHelpUrl(string relativePath)
        {
            GetConfiguration();
            return Config.GetHelpUrl(relativePath, "_HELP_LOCATION", "_HELP_ONLINE_LOCATION", null);
        }

        /// <summary>
        /// Same default resource keys, with a prefix prepended to local help paths.
        /// </summary>
        public string GetHelpUrl(string relativePath, string pathToRoot)
        {
            GetConfiguration();
            return Config.GetHelpUrl(relativePath, "_HELP_LOCATION", "_HELP_ONLINE_LOCATION", pathToRoot);
        }

		/// <summary>
		/// Fully parameterised form; the other two overloads fill in the keys, and all three
		/// delegate to the configuration's GetHelpUrl after a refresh.
		/// </summary>
		public string GetHelpUrl(string relativePath, string localPathID, string onlinePathID, string pathToRoot)
		{
			GetConfiguration();
			return Config.GetHelpUrl(relativePath, localPathID, onlinePathID, pathToRoot);
		}

        /// <summary>
        /// Returns the watermark text only when it is enabled for the document view, otherwise
        /// null. It reads Config without refreshing, and the WatermarkSettings getter adds the
        /// element in memory if it is missing.
        /// </summary>
        public string GetWatermarkText()
        {
            WatermarkSettings wMappconfig = Config.WatermarkSettings;
            if (wMappconfig.EnabledInDocView)
            {
                return wMappconfig.WatermarkText;
            }
            return null;
        }

        /// <summary>
        /// Cloud form of the watermark lookup; the enabled flag is text and must equal "True"
        /// exactly.
        /// </summary>
        public string CloudGetWatermarkText()
        {
            Watermark wMappconfig = Config.CloudWatermarkSettings;
            if (wMappconfig.EnabledInDocView == "True")
            {
                return wMappconfig.WatermarkText;
            }
            return null;
        }

        /// <summary>
        /// Returns the configured temp folder, creating it if needed, or else a "temp" folder under
        /// the user profile. Directory.CreateDirectory does nothing when the folder exists, so
        /// calling this each time is harmless, and a path that cannot be created makes it throw.
        /// </summary>
        public string GetTempDirectoryPath()
        {
            GetConfiguration();
            if (!string.IsNullOrEmpty(Config.TempPath))
            {
                Directory.CreateDirectory(Config.TempPath);
                return Config.TempPath;
            }

            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "temp");
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Unlike the temp path, this never creates the folder; it only builds the path. A
        /// configured CachePath wins. Otherwise the folder is a sibling of the application root, or
        /// is based on the executing assembly's location when there is no HTTP request.
        /// </summary>
        public string GetCacheDirectoryPath()
        {
            GetConfiguration();
            if (!string.IsNullOrEmpty(Config.CachePath))
                return Config.CachePath;

            string path;
            if (HttpContext.Current != null && HttpContext.Current.Server != null)
            {
                // MapPath("~") gives the application root, so "..\cacheDirectory" points at a
                // folder next to it; for a root of C:\site the result resolves to
                // C:\cacheDirectory.
                path = HttpContext.Current.Server.MapPath("~");
                path = Path.Combine(path, @"..\cacheDirectory");
            }
            else
            {
                // Location is the assembly file path, so the combined string is for example
                // C:\app\bin\x.dll\..\cacheDirectory, which resolves to C:\app\bin\cacheDirectory;
                // the string is returned without being normalised.
                path = Path.Combine(Assembly.GetExecutingAssembly().Location, @"..\cacheDirectory");
            }

            return path;
        }

        /// <summary>
        /// Drops the cached object so the next GetConfiguration builds a new one.
        /// WAConfiguration.Save calls this on the shared instance before writing the file.
        /// </summary>
        internal void Reset()
        {
            Config = default(T);
        }

        /// <summary>
        /// Configuration backed by an XmlDocument (Doc) and, in account mode, a
        /// ConfigurationDataModel (CloudDoc). Getters for optional sections mostly add an empty
        /// element when it is missing; those changes stay in memory until Save writes Doc to disk.
        /// </summary>
        public class WAConfiguration : IConfiguration
        {
            /// <summary>
            /// Filled once by Init from the ValidateReferrer element; true when that element is
            /// absent.
            /// </summary>
            private bool _validateReferrer;
            /// <summary>
            /// RootName is the required root element; GetChildNodeRelativeToRoot, GetChildNodeValue
            /// and SetChildNodeValue throw INVALID_CONFIG_FILE when the document root has another
            /// name.
            /// </summary>
            protected const string ConfigFile = "WebAccessConfig.xml";
            protected const string RootName = "WebAccessConfiguration";
            public const string Mobile_Key = "<MOBILE_APPLICATION_KEY>";
            /// <summary>
            /// Number of retries after the first attempt in GetCloudTicketRetryAsync, so up to
            /// three attempts in all.
            /// </summary>
            private const int RetryCount = 2;

            /// <summary>
            /// Lazily built by BlockList. The list keeps document order for index-based removal;
            /// the set gives IsBlocked a quick lookup by device ID. Both are changed only under
            /// BlockDeviceLock.
            /// </summary>
            private List<BlockDeviceConfigurationMobile> _blockList;
            private HashSet<string> _blockSet;
            protected string m_installPath;
            /// <summary>
            /// Static, so shared by every WAConfiguration of the same closed generic type: a load
            /// by any instance sets LastLoadTime, and the one-minute check window in FileUpdated is
            /// shared as well.
            /// </summary>
            protected static DateTime LastLoadTime;
            protected static DateTime NextModTimeCheck;
            /// <summary>
            /// True only when the account constructor loaded the real file; the parameterless
            /// constructor leaves it false.
            /// </summary>
            protected bool Valid;

            #region configuration options

            #region DisableExports

            /// <summary>
            /// XML mode reads DisableExports with false as the default and adds the element,
            /// holding "false", when it is missing. Cloud mode is true only for the exact text
            /// "True"; the setter writes bool.ToString(), which is "True" or "False", so it reads
            /// back correctly.
            /// </summary>
            public bool DisableExports
            {
                get
                {
                    if (CloudDoc == null)
                    {
                        return GetChildNodeValue("DisableExports", false, true);
                    }
                    else
                    {
                        return CloudDoc.DisableExports != null && CloudDoc.DisableExports == "True";
                    }

                }
                set
                {
                    if (CloudDoc == null)
                    {
                        SetChildNodeValue("DisableExports", value);
                    }
                    else
                    {
                        CloudDoc.DisableExports = value.ToString();
                    }
                }
            }
            #endregion

            #region IPadTileSizeFactor
            public double IPadTileSizeFactor
            {
                get
                {
                    if (CloudDoc == null)
                    {
                        return GetChildNodeValue("IPadTileSizeFactor", (double)1.0, true);
                    }
                    else
                    {
                        return Convert.ToDouble(CloudDoc.IPadTileSizeFactor);

                    }
                }
                set
                {
                    if (CloudDoc == null)
                    {
                        SetChildNodeValue("IPadTileSizeFactor", value);
                    }
                    else
                    {
                        CloudDoc.IPadTileSizeFactor = value.ToString();
                    }
                }
            }
            #endregion

            /// <summary>
            /// True when at least one repository does not disable "remember me"; an empty
            /// repository list gives false. In cloud mode only the exact text "False" counts, so a
            /// null value is treated as disabled.
            /// </summary>
            public bool HasDisableRememberUnchecked( )
            {
                if (CloudDoc == null)
                {
                    return GetRepositories().Cast<RepositoryConfiguration>().Any(repo => !repo.DisableRememberMe);
                }
                else
                {

                    return CloudDoc.RepositoryList.Cast<ConfigurationStorage.ConfigurationModel.Repository>().Any(repo => repo.DisableRememberMe == "False");
                }
            }
            /// <summary>
            /// Adds an empty FormServer entry, creating the FormServers container first if needed,
            /// and returns a wrapper over the new last entry. The change is in memory only; the
            /// caller sets fields on the wrapper and calls Save. A plain Exception is thrown when
            /// the new node cannot be selected.
            /// </summary>
            public FormConfigurationMobile AddFormConfiguration()
            {
                using (new LockWrapper(Lock))
                {
                    XPathNavigator navigator = Doc.CreateNavigator();
                    if (navigator.SelectSingleNode("/WebAccessConfiguration/FormServers") == null)
                    {
                        XPathNodeIterator iter = navigator.Select("/WebAccessConfiguration");
                        iter.MoveNext();
                        iter.Current.AppendChildElement(string.Empty, "FormServers", string.Empty, null);
                    }

                    XPathNodeIterator nodeIterator = navigator.Select("/WebAccessConfiguration/FormServers");
                    if (nodeIterator.MoveNext())
                    {
                        nodeIterator.Current.AppendChildElement(string.Empty, "FormServer", string.Empty, null);
                        // The new element is found again as the last FormServer, because
                        // AppendChildElement does not return a navigator to it.
                        nodeIterator = navigator.Select("/WebAccessConfiguration/FormServers/FormServer[last()]");
                        if (nodeIterator.MoveNext())
                            return new FormConfigurationMobile(nodeIterator.Current);
                    }
                    throw new Exception();
                }
            }

            /// <summary>
            /// Adds a device to the block list and saves the file at once. An ID that is already
            /// present gets a second BlockDevice element and a second list entry, while the set
            /// still holds it once.
            /// </summary>
            public void AddBlockDeviceConfiguration(string deviceID)
            {
                // The list and the set are loaded before the new device joins them.
                List<BlockDeviceConfigurationMobile> blockList = BlockList;
                // Uses BlockDeviceLock rather than Lock, so this can run alongside other writers
                // that take only Lock.
                using (new LockWrapper(BlockDeviceLock))
                {
                    XPathNavigator navigator = Doc.CreateNavigator();
                    if (navigator.SelectSingleNode("/WebAccessConfiguration/BlockList") == null)
                    {
                        XPathNodeIterator iter = navigator.Select("/WebAccessConfiguration");
                        iter.MoveNext();
                        iter.Current.AppendChildElement(string.Empty, "BlockList", string.Empty, null);
                    }

                    XPathNodeIterator nodeIterator = navigator.Select("/WebAccessConfiguration/BlockList");
                    if (nodeIterator.MoveNext())
                    {
                        nodeIterator.Current.AppendChildElement(string.Empty, "BlockDevice", string.Empty, null);
                        nodeIterator = navigator.Select("/WebAccessConfiguration/BlockList/BlockDevice[last()]");
                        if (nodeIterator.MoveNext())
                        {
                            // The wrapper sits on the iterator's current node without a clone, and
                            // setting DeviceID writes into the document before Save.
                            BlockDeviceConfigurationMobile newDevice = new BlockDeviceConfigurationMobile(nodeIterator.Current);
                            newDevice.DeviceID = deviceID;
                            // The set and the list must stay in step. IsBlocked reads only the
                            // set, and RemoveBlockDevice removes from both.
                            _blockSet.Add(deviceID);
                            blockList.Add(newDevice);
                            // Save also resets the shared configuration holder, so later readers
                            // receive a freshly built object.
                            Save();
                            return;
                        }
                    }
                    throw new Exception();
                }
            }

            /// <summary>
            /// Removes the entry at a list index from the list, the set and the XML, then saves. An
            /// index at or past Count is ignored. A negative index passes the check and makes the
            /// list indexer throw ArgumentOutOfRangeException.
            /// </summary>
            public void RemoveBlockDevice(int index)
            {
                if (BlockList.Count > index)
                {
                    using (new LockWrapper(BlockDeviceLock))
                    {
                        // The entry is read before RemoveAt so its DeviceID can still be removed
                        // from the set and its XML node deleted.
                        var block = BlockList[index];
                        _blockList.RemoveAt(index);
                        _blockSet.Remove(block.DeviceID);
                        block.RemoveBlockDevice();
                        this.Save();
                    }
                }
            }


            /// <summary>
            /// Ignores any stored repository list and returns one synthetic repository, named after
            /// the first repository resource the cloud service lists for the account, or "" when
            /// none is found. Getting the name makes blocking network calls: a ticket request with
            /// retries, then a resource-list request.
            /// </summary>
            public override List<ConfigurationStorage.ConfigurationModel.Repository> CloudGetRepositories(string accountid)
            {
                string acsRepo = GetACSRepository(accountid);

                Repository cloudrepo = new Repository
                {

                    Name = acsRepo,
                    Server = "",
                    UseSSL = "False",
                    UseSSO = "False",
                    Default = "False",
                    DisableRememberMe = "False",
                    EnableGeoField = "True",
                    AllowObnevioAccounts = "True",
                    TrusteeListType = "Allow",
                    AllowWindowsAccounts = "True"
                };

                return new List<Repository>() { cloudrepo };
            }
            /// <summary>
            /// Lazy sequence over the Repository elements, evaluated against Doc when enumerated.
            /// Each navigator is cloned so that a wrapper stays on its own node while the iterator
            /// moves on.
            /// </summary>
            public override IEnumerable<IRepositoryConfiguration> GetRepositories()
            {
                XPathNodeIterator nodeIterator = Doc.CreateNavigator().Select("/WebAccessConfiguration/RepositoryList/Repository");
                while (nodeIterator.MoveNext())
                    yield return new RepositoryConfiguration(nodeIterator.Current.Clone());
            }

            /// <summary>
            /// Sends a GET with redirects turned off, the given cookie container and an
            /// Accept-Language header taken from the current culture name, falling back to "en"
            /// when that name is null. In the synchronous case the caller gets the response through
            /// the out parameter and must dispose it together with the returned stream.
            /// </summary>
            private static Stream GetData(Uri uri, bool cloudMode, CookieContainer container, bool async, out HttpWebResponse response)
            {
                HttpWebRequest req = WebRequest.Create(uri) as HttpWebRequest;
                req.Method = "GET";
                req.ContentType = "application/x-www-form-urlencoded";
                req.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
                req.AllowAutoRedirect = false;

                req.CookieContainer = container;
                req.Headers.Add("Accept-Language", Thread.CurrentThread?.CurrentCulture?.Name ?? "en");

                // Fire-and-forget branch: the request runs through a delegate's BeginInvoke, a
                // .NET Framework feature, its result and errors are discarded, and the caller gets
                // null for both the stream and the response.
                if (async)
                {
                    Action a = () => { req.GetResponse(); };
                    a.BeginInvoke(iar =>
                    {
                        try
                        {
                            ((Action)iar.AsyncState).EndInvoke(iar);
                        }
                        catch (Exception)
                        {
                        }
                    }, a);
                    response = null;
                    return null;
                }
                response = req.GetResponse() as HttpWebResponse;
                return response.GetResponseStream();
            }
            /// <summary>
            /// Builds the login name as "!" + resource ID + ";" + key; for example ("r1", "k9")
            /// gives "!r1;k9".
            /// </summary>
            private string GenerateUserName(string resourceID, string applicationKey)
            {
                return String.Format("!{0};{1}", resourceID, applicationKey);
            }
            /// <summary>
            /// The text is hashed in the order resource ID, shared secret, application key, which
            /// is not the parameter order. It is encoded as UTF-8, hashed with SHA-256 to 32 bytes
            /// and returned as 44 Base64 characters. Example: ("a", "k", "s") hashes "ask".
            /// </summary>
            private string DerivePassword(string resourceID, string applicationKey, string sharedSecret)
            {
                StringBuilder str = new StringBuilder();
                str.Append(resourceID);
                str.Append(sharedSecret);
                str.Append(applicationKey);


                using (SHA256 sha256 = SHA256.Create())
                {
                    return Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(str.ToString())));
                }
            }

            /// <summary>
            /// Gets a session key for the account and returns it together with the endpoint it came
            /// from, as (endpoint, key). A CloudSessionException with status 401 or 403 is rethrown
            /// at once. Any other failure is retried after a delay of currentRetry seconds: 1 s
            /// after the first failure, 2 s after the second, and the third failure throws
            /// EXCEPTION_SAML_TOKEN_ERROR.
            /// </summary>
            public async Task<Tuple<string, string>> GetCloudTicketRetryAsync(string accountID)
            {
                var currentRetry = 0;
                string acsServer = string.Empty;
                LfcDnsAddress acsAddress = null;

                while (true)
                {
                    try
                    {
                        // The address object is created once and reused on later attempts.
                        if (acsAddress == null)
                            acsAddress = new LfcDnsAddress();

                        if (string.IsNullOrEmpty(acsServer))
                        {
                            acsServer = acsAddress.Acs();
                        }
                        // GetCloudTicket finishes synchronously and returns a completed task, so
                        // this await does not yield; only Task.Delay below makes the method wait
                        // asynchronously.
                        var cloudTicketAccuire = await GetCloudTicket(accountID, acsAddress.CloudTicketEndpoint());
                        return new Tuple<string, string>(acsAddress.CloudTicketEndpoint(), cloudTicketAccuire);
                    }
                    catch (CloudSessionException e)
                    {
                        // The status is read from the exception's Data dictionary and cast to int.
                        if (((int)e.Data["StatusCode"]) == 401 || ((int)e.Data["StatusCode"]) == 403)
                        {
                            throw;
                        }
                        else if (++currentRetry > RetryCount)
                        {
                            throw new Exception(StringTable.GetString("EXCEPTION_SAML_TOKEN_ERROR"));
                        }
                    }
                    catch (Exception)
                    {
                        // Every other exception type, including a bad endpoint URI, counts as a
                        // retryable failure.
                        if (++currentRetry > RetryCount)
                            throw new Exception(StringTable.GetString("EXCEPTION_SAML_TOKEN_ERROR"));
                    }
                    // TimeSpan(days, hours, minutes, seconds), so the wait grows by one second per
                    // failure.
                    await Task.Delay(new TimeSpan(0, 0, 0, currentRetry));
                }
            }

            /// <summary>
            /// Requests a ticket from the given endpoint with credentials built by GenerateUserName
            /// and DerivePassword, and wraps the session key in an already completed task.
            /// </summary>
            private Task<string> GetCloudTicket(string accountID, string endPoint)
            {
                Uri cloudTicketEndpoint = new Uri(endPoint);
                string username = GenerateUserName("", Mobile_Key);
                string password = DerivePassword("", Mobile_Key, "");

                 return Task.FromResult(CloudTicket.GetTicket(new CloudTicketRequestSettings()
                {
                    AccountId = accountID,
                    UserName = username,
                    Password = password,
                    CustomEndpoint = cloudTicketEndpoint
                }).SessionKey);
            }

            /// <summary>
            /// Returns the ID of the first repository resource listed for the account, or "" when
            /// the list is empty or cannot be parsed to AcsResourceIdList. It blocks on the async
            /// ticket call with .Result, so a failure there arrives wrapped in AggregateException.
            /// HttpContext.Current must be set, because Server.UrlEncode is used to escape the
            /// account ID and the session key.
            /// </summary>
            public string GetACSRepository(string AcsAccountId)
            {
                var awsDetails = GetCloudTicketRetryAsync(AcsAccountId).Result;
                Uri ep_uri = new Uri(awsDetails.Item1);
                // Item2 of the tuple is the session key, although the variable is named acsServer.
                string acsServer = awsDetails.Item2;

                CookieContainer loginTokenContainer = new CookieContainer();
                HttpWebResponse response;
                // Example request:
                // <endpoint>/getresourcelist/acct1?sessionKey=<key>&resourceTypes=1, where 1 is
                // ResourceType.Repository by declaration order.
                Stream stream =
                    GetData(
                        new Uri(ep_uri.AbsoluteUri + "/getresourcelist/" + HttpContext.Current.Server.UrlEncode(AcsAccountId) + "?sessionKey=" + HttpContext.Current.Server.UrlEncode(acsServer) + "&resourceTypes=" + (int)ResourceType.Repository),
                        true, loginTokenContainer, false, out response);

                // DataContractJsonSerializer maps JSON members to the DataMember properties by
                // name.
                var resourcelist = new DataContractJsonSerializer(typeof(AcsResourceIdList)).ReadObject(stream) as AcsResourceIdList;

                var resource = resourcelist?.Items?.FirstOrDefault();
                return resource?.ID ?? string.Empty;
            }


            /// <summary>
            /// Same flow as GetACSRepository but asks for resource type 2, ResourceType.Forms, and
            /// returns the first form resource ID or "".
            /// </summary>
            public string GetACSForm(string AcsAccountId)
            {
                var awsDetails = GetCloudTicketRetryAsync(AcsAccountId).Result;
                Uri ep_uri = new Uri(awsDetails.Item1);
                string acsServer = awsDetails.Item2;

                CookieContainer loginTokenContainer = new CookieContainer();
                HttpWebResponse response;
                Stream stream =
                    GetData(
                        new Uri(ep_uri.AbsoluteUri + "/getresourcelist/" + HttpContext.Current.Server.UrlEncode(AcsAccountId) + "?sessionKey=" + HttpContext.Current.Server.UrlEncode(acsServer) + "&resourceTypes=" + (int)ResourceType.Forms),
                        true, loginTokenContainer, false, out response);

                var resourcelist = new DataContractJsonSerializer(typeof(AcsResourceIdList)).ReadObject(stream) as AcsResourceIdList;

                var resource = resourcelist?.Items?.FirstOrDefault();
                return resource?.ID ?? string.Empty;
            }

            /// <summary>
            /// Same request flow with a literal resourceTypes value of 3. Of the items returned,
            /// only those whose type is Repository or Forms are kept, in response order; a null
            /// parse result gives an empty list.
            /// </summary>
            public List<string> GetAcsResourcesList(string AcsAccountId)
            {
                var awsDetails = GetCloudTicketRetryAsync(AcsAccountId).Result;
                Uri ep_uri = new Uri(awsDetails.Item1);
                string acsServer = awsDetails.Item2;

                CookieContainer loginTokenContainer = new CookieContainer();
                HttpWebResponse response;
                Stream stream =
                    GetData(
                        new Uri(ep_uri.AbsoluteUri + "/getresourcelist/" + HttpContext.Current.Server.UrlEncode(AcsAccountId) + "?sessionKey=" + HttpContext.Current.Server.UrlEncode(acsServer) + "&resourceTypes=3"),
                        true, loginTokenContainer, false, out response);

                var resourcelist = new DataContractJsonSerializer(typeof(AcsResourceIdList)).ReadObject(stream) as AcsResourceIdList;

                var resourceNames = new List<string>();
                if (resourcelist != null)

                    foreach (var resource in resourcelist.Items)
                    {
                        // Both branches add the ID, so the two types are mixed in one list of
                        // names.
                        if (resource.ResourceType == ResourceType.Repository)
                        {
                            resourceNames.Add(resource.ID);
                        }
                        else if (resource.ResourceType == ResourceType.Forms)
                        {
                            resourceNames.Add(resource.ID);
                        }
                    }
                return resourceNames;
            }

            /// <summary>
            /// One item of the resource-list JSON. The member names have no Name overrides, so the
            /// JSON keys must match the property names; ResourceType is read as the numeric enum
            /// value.
            /// </summary>
            [DataContract]
            internal class AcsResourceId
            {
                [DataMember]
                public string CustomerID { get; set; }

                [DataMember]
                public string ID { get; set; }

                [DataMember]
                public ResourceType ResourceType { get; set; }
            }

            /// <summary>
            /// Top-level shape of the resource-list response. The methods here read only Items, so
            /// only the first page of results is used.
            /// </summary>
            [DataContract]
            internal class AcsResourceIdList
            {
                [DataMember]
                public AcsResourceId[] Items { get; set; }

                [DataMember]
                public string NextPageLink { get; set; }

                [DataMember]
                public int? Count { get; set; }
            }


            /// <summary>
            /// Values run from 0 in declaration order (Customer 0, Repository 1, Forms 2 and so
            /// on). They are sent in query strings and read from JSON as numbers, so reordering or
            /// inserting members changes what is sent and received.
            /// </summary>
            public enum ResourceType
            {
                Customer,
                Repository,
                Forms,
                Mobile,
                WebAccess,
                Client,
                WebAdmin,
                AuditTrail,
                AuditTrailConfig,
                Workflow
            }

            /// <summary>
            /// Finds a repository by name with the custom equals() XPath function, which compares
            /// case-insensitively. The name is passed through XmlConvert.EncodeName before going
            /// into the quoted literal, so "My Repo" is looked for as "My_x0020_Repo" and an
            /// apostrophe cannot end the literal; a match needs the stored attribute to have the
            /// same form. It returns null when nothing matches, and the first match otherwise.
            /// </summary>
            public RepositoryConfiguration GetRepository(string repoName)
            {
                CustomContext customContext = new CustomContext((NameTable)Doc.NameTable);
                XPathNavigator navigator = Doc.CreateNavigator();
                XPathExpression query =
                        navigator.Compile(
                        "/WebAccessConfiguration/RepositoryList/Repository[equals(@Name,'" +
                        XmlConvert.EncodeName(repoName) + "')]");
                // The compiled expression must get the context before it is selected, or the
                // custom function cannot be resolved.
                query.SetContext(customContext);

                // equals() throws ArgumentException for a Repository element with no Name
                // attribute, so such an element makes this lookup throw rather than being skipped.
                XPathNodeIterator selectResults = navigator.Select(query);
                if (!selectResults.MoveNext())
                {
                    return null;
                }

                return new RepositoryConfiguration(selectResults.Current.Clone());

            }

            /// <summary>
            /// Makes no lookup: any name gives a new repository with fixed flags, and the result is
            /// never null.
            /// </summary>
            public Repository CloudGetRepository(string repoName)
            {

                Repository cloudrepo = new Repository
                {

                    Name = repoName,
                    Server = "",
                    UseSSL = "False",
                    UseSSO = "False",
                    Default = "False",
                    DisableRememberMe = "False",
                    EnableGeoField = "True",
                    AllowObnevioAccounts = "True",
                    TrusteeListType = "Allow",
                    AllowWindowsAccounts = "True"
                };

                return cloudrepo;
            }

            /// <summary>
            /// Lazy sequence over FormServer elements, cloned like the repositories so each wrapper
            /// keeps its node.
            /// </summary>
            public IEnumerable<FormConfigurationMobile> GetFormServers()
            {
                XPathNodeIterator nodeIterator = Doc.CreateNavigator().Select("/WebAccessConfiguration/FormServers/FormServer");
                while (nodeIterator.MoveNext())
                    yield return new FormConfigurationMobile(nodeIterator.Current.Clone());
            }

            /// <summary>
            /// Builds form servers from the forms listed in the current user's claims; each listed
            /// name becomes the ServerURL, with empty display name and SSO and default turned off.
            /// </summary>
            public IEnumerable<ConfigurationStorage.ConfigurationModel.FormServer> CloudGetFormServers()
            {
                return Web.Util.Cloud.ClaimsReader.GetCurrentClaims().GetForms().Select(name => new ConfigurationStorage.ConfigurationModel.FormServer { ServerURL = name, ServerName = "", Default = "False", UseSSO = "False" });
            }

            #region block list
            /// <summary>
            /// Built once per object under BlockDeviceLock from the BlockDevice elements, filling
            /// the list and the ID set together. It is not rebuilt when Doc changes except through
            /// AddBlockDeviceConfiguration and RemoveBlockDevice.
            /// </summary>
            public List<BlockDeviceConfigurationMobile> BlockList
            {
                get
                {
                    // The null check runs outside the lock, so two first callers can both enter
                    // and build; the later build replaces both collections.
                    if (_blockList == null)
                    {
                        using (new LockWrapper(BlockDeviceLock))
                        {
                            _blockList = new List<BlockDeviceConfigurationMobile>();
                            _blockSet = new HashSet<string>();
                            XPathNodeIterator nodeIterator = Doc.CreateNavigator().Select("/WebAccessConfiguration/BlockList/BlockDevice");
                            while (nodeIterator.MoveNext())
                            {
                                BlockDeviceConfigurationMobile config = new BlockDeviceConfigurationMobile(nodeIterator.Current.Clone());
                                _blockList.Add(config);
                                _blockSet.Add(config.DeviceID);
                            }
                        }
                    }
                    return _blockList;
                }
            }
            #endregion

            /// <summary>
            /// Minimal document used when the real file is not loaded: the root, an empty
            /// RepositoryList (which AddConfiguration needs) and logging levels of zero. Getters
            /// that add missing sections add them to this document in memory.
            /// </summary>
            protected const string DefaultXml = @"<WebAccessConfiguration>
                <RepositoryList></RepositoryList>
	            <WAMLoggingOptions>
		            <LogLevel>0</LogLevel>
		            <EventLogLevel>0</EventLogLevel>
		            <TraceLogLevel>0</TraceLogLevel>
	            </WAMLoggingOptions>
            </WebAccessConfiguration>";

            /// <summary>
            /// Separate lock for the block list and set, distinct from Lock.
            /// </summary>
            private object BlockDeviceLock = new object();

            /// <summary>
            /// Reading BlockList makes sure the set is built before the lookup. The set uses
            /// ordinal, case-sensitive matching, so "abc" and "ABC" are different devices.
            /// </summary>
            public bool IsBlocked(string deviceID)
            {
                if (BlockList != null && _blockSet.Contains(deviceID))
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Finds a form server by ServerURL in the same way as GetRepository. EncodeName also
            /// escapes characters such as "/", so "a/b" is searched as "a_x002F_b". It returns null
            /// when none matches.
            /// </summary>
            public FormConfigurationMobile GetFormServer(string formName)
            {
                CustomContext customContext = new CustomContext((NameTable)Doc.NameTable);
                XPathNavigator navigator = Doc.CreateNavigator();
                XPathExpression query = navigator.Compile("/WebAccessConfiguration/FormServers/FormServer[equals(@ServerURL,'" + XmlConvert.EncodeName(formName) + "')]");
                query.SetContext(customContext);

                XPathNodeIterator selectResults = navigator.Select(query);
                if (!selectResults.MoveNext())
                {
                    return null;
                }

                return new FormConfigurationMobile(selectResults.Current.Clone());
            }

            /// <summary>
            /// Linear scan of the claim-based form servers with an exact, case-sensitive
            /// comparison; null when the name is not listed.
            /// </summary>
            public ConfigurationStorage.ConfigurationModel.FormServer CloudGetFormServer(string formName)
            {
                foreach (var server in Web.Util.Cloud.ClaimsReader.GetCurrentClaims().GetForms().Select(name => new ConfigurationStorage.ConfigurationModel.FormServer { ServerURL = name, ServerName = "", Default = "False", UseSSO = "False" }))
                {
                    if (server.ServerURL == formName)
                    {
                        return server;
                    }
                }
                return null;
            }

            /// <summary>
            /// The element is added empty when missing, so the wrapper usually gets an empty
            /// element; the exception here only covers a null result from ChildNode.
            /// </summary>
            public JPEGCompressionOptions JPEGCompressionOptions
            {
                get
                {
                    XPathNavigator jpegOptions = GetChildNodeRelativeToRoot("JPEGCompressionOptions");
                    if (jpegOptions != null)
                    {
                        return new JPEGCompressionOptions(jpegOptions);
                    }
                    throw new Exception(StringTable.GetString("INVALID_CONFIG_FILE"));
                }
            }

            /// <summary>
            /// Same pattern as JPEGCompressionOptions for the IdleTimeoutOptions section.
            /// </summary>
            public Configurations.IdleTimeoutOptions IdleTimeoutOptions
            {
                get
                {
                    XPathNavigator navigator = GetChildNodeRelativeToRoot("IdleTimeoutOptions");
                    if (navigator != null)
                    {
                        return new Configurations.IdleTimeoutOptions(navigator);
                    }
                    throw new Exception(StringTable.GetString("INVALID_CONFIG_FILE"));
                }
            }

            /// <summary>
            /// Same pattern for DocumentSyncSettings: a missing element is added empty in memory.
            /// </summary>
            public DocumentSyncSettings DocumentSyncSettings
            {
                get
                {
                    XPathNavigator navigator = GetChildNodeRelativeToRoot("DocumentSyncSettings");
                    if (navigator != null)
                    {
                        return new DocumentSyncSettings(navigator);
                    }
                    throw new Exception(StringTable.GetString("INVALID_CONFIG_FILE"));
                }
            }

            /// <summary>
            /// Same pattern for AppLandingPageSettings.
            /// </summary>
            public AppLandingPageSettings AppLandingPageSettings
            {
                get
                {
                    XPathNavigator navigator = GetChildNodeRelativeToRoot("AppLandingPageSettings");
                    if (navigator != null)
                    {
                        return new AppLandingPageSettings(navigator);
                    }
                    throw new Exception(StringTable.GetString("INVALID_CONFIG_FILE"));
                }
            }

            /// <summary>
            /// Same pattern for FileShareSettings.
            /// </summary>
            public FileShareSettings FileShareSettings
            {
                get
                {
                    XPathNavigator navigator = GetChildNodeRelativeToRoot("FileShareSettings");
                    if (navigator != null)
                    {
                        return new FileShareSettings(navigator);
                    }
                    throw new Exception(StringTable.GetString("INVALID_CONFIG_FILE"));
                }
            }

            /// <summary>
            /// Account mode only; with CloudDoc null this throws NullReferenceException.
            /// </summary>
            public ConfigurationStorage.ConfigurationModel.IdleTimeoutOptions CloudIdleTimeoutOptions
            {
                get
                {
                    return CloudDoc.IdleTimeoutOptions;
                }
            }

            /// <summary>
            /// XML form of the e-mail link options, following the add-when-missing pattern.
            /// </summary>
            public Configurations.EmailLinkOptions EmailLinkOptions
            {
                get
                {
                    XPathNavigator navigator = GetChildNodeRelativeToRoot("EmailLinkOptions");
                    if (navigator != null)
                    {
                        return new Configurations.EmailLinkOptions(navigator);
                    }
                    throw new Exception(StringTable.GetString("INVALID_CONFIG_FILE"));
                }
            }

            public ConfigurationStorage.ConfigurationModel.EmailLinkOptions CloudEmailLinkOptions
            {
                get
                {
                    // populate defaults if null
                    if (CloudDoc.EmailLinkOptions == null)
                    {
                        // The default object is stored on CloudDoc, so later reads return this
                        // same instance; it is not written to the store here.
                        CloudDoc.EmailLinkOptions = new ConfigurationStorage.ConfigurationModel.EmailLinkOptions();
                        CloudDoc.EmailLinkOptions.ShouldIncludeWALink = "False";
                        CloudDoc.EmailLinkOptions.WABaseURL = "";
                    }
                    return CloudDoc.EmailLinkOptions;
                }
            }

            /// <summary>
            /// Empty string by default in both modes; XML mode adds an empty DefaultMessage element
            /// when it is missing.
            /// </summary>
            public string DefaultMessage
            {
                get
                {
                    if (CloudDoc == null)
                    {
                        return GetChildNodeValue("DefaultMessage", "", true);
                    }
                    else
                    {
                        return CloudDoc.DefaultMessage ?? "";
                    }
                }

                set
                {
                    if (CloudDoc == null)
                    {
                        SetChildNodeValue("DefaultMessage", value);
                    }
                    else
                    {
                        CloudDoc.DefaultMessage = value;
                    }
                }
            }

            /// <summary>
            /// Defaults to true in both modes: XML mode uses true as the default, and cloud mode
            /// treats null as "True".
            /// </summary>
            public bool AppendLink
            {
                get
                {
                    if (CloudDoc == null)
                    {
                        return GetChildNodeValue("AppendLink", true, true);
                    }
                    else
                    {
                        return CloudDoc.AppendLink == null || CloudDoc.AppendLink == "True";
                    }
                }

                set
                {
                    if (CloudDoc == null)
                    {
                        SetChildNodeValue("AppendLink", value);
                    }
                    else
                    {
                        CloudDoc.AppendLink = value ? "True" : "False";
                    }
                }
            }

            /// <summary>
            /// Defaults to false; cloud mode needs the exact text "True".
            /// </summary>
            public bool KeepAwakeForLongOp
            {
                get
                {
                    if (CloudDoc == null)
                    {
                        return GetChildNodeValue("KeepAwakeForLongOp", false, true);
                    }
                    else
                    {
                        return CloudDoc.KeepAwakeForLongOp != null && CloudDoc.KeepAwakeForLongOp == "True";
                    }
                }

                set
                {
                    if (CloudDoc == null)
                    {
                        SetChildNodeValue("KeepAwakeForLongOp", value);
                    }
                    else
                    {
                        CloudDoc.KeepAwakeForLongOp = value ? "True" : "False";
                    }
                }
            }

            public bool EncryptEdoc
            {
                get
                {
                    if (CloudDoc == null)
                    {
                        return GetChildNodeValue("EncryptEdoc", true, true); // default to encryption on if setting isn't found
                    }
                    else
                    {
                        return CloudDoc.EncryptEdoc == null || CloudDoc.EncryptEdoc == "True"; // default to encryption on if setting isn't found
                    }
                }

                set
                {
                    if (CloudDoc == null)
                    {
                        SetChildNodeValue("EncryptEdoc", value);
                    }
                    else
                    {
                        CloudDoc.EncryptEdoc = value ? "True" : "False";
                    }
                }
            }

            /// <summary>
            /// Defaults to false; cloud mode needs the exact text "True", and the setter writes
            /// "True" or "False".
            /// </summary>
            public bool EnforcePasscode
            {
                get
                {
                    if (CloudDoc == null)
                    {
                        return GetChildNodeValue("EnforcePasscode", false, true);
                    }
                    else
                    {
                        return CloudDoc.EnforcePasscode != null && CloudDoc.EnforcePasscode == "True";
                    }
                }

                set
                {
                    if (CloudDoc == null)
                    {
                        SetChildNodeValue("EnforcePasscode", value);
                    }
                    else
                    {
                        CloudDoc.EnforcePasscode = value ? "True" : "False";
                    }
                }
            }

            /// <summary>
            /// Cloud mode always reports true and its setter ignores the value; only XML mode
            /// stores it, defaulting to true.
            /// </summary>
            public bool PDFCOMPRESSION
            {
                get
                {
                    if (CloudDoc == null)
                    {
                        return GetChildNodeValue("PDFCOMPRESSION", true, true);
                    }
                    else
                    {
                        return true;
                    }
                }

                set
                {
                    if (CloudDoc == null)
                    {
                        SetChildNodeValue("PDFCOMPRESSION", value);
                    }
                }
            }
            /// <summary>
            /// XML mode keeps a comma-separated string, and cloud mode keeps a list that is joined
            /// with commas. The setter splits on "," without trimming, so "en, de" becomes "en" and
            /// " de", and an empty string becomes a list holding one empty entry.
            /// </summary>
            public string OCRLanguages
            {
                get
                {
                    if (CloudDoc == null)
                    {
                        return GetChildNodeValue("OCRLanguages", string.Empty, true);

                    }
                    else
                    {
                        return string.Join(",", CloudDoc.OCRLanguages);
                    }
                }

                set
                {
                    if (CloudDoc == null)
                    {
                        SetChildNodeValue("OCRLanguages", value);                                      
                    }
                    else
                    {
                        CloudDoc.OCRLanguages = value.Split(',').ToList();
                    }
                }
            }

            /// <summary>
            /// Exposes Valid, which is true only when the account constructor loaded a real file.
            /// </summary>
            public bool valid
            {
                get
                {
                    return Valid;
                }
            }
            /// <summary>
            /// Turns on WinHTTP tracing in the machine registry and sends the logs to the given
            /// folder, creating the folder when a path is given and ignoring errors from that step.
            /// If the tracing key does not exist, it returns true without writing anything. Opening
            /// the key for writing needs rights under HKLM; any failure there returns false.
            /// </summary>
            public bool EnableWinHTTPTracing(string path)
            {
                try
                {
                    using (var _wamRegistryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\WinHttp\Tracing", true))
                    {
                        try
                        {
                            if (!string.IsNullOrEmpty(path))
                            {
                                if (!Directory.Exists(path))
                                {
                                    Directory.CreateDirectory(path);
                                }
                            }
                        }
                        catch { }
                        if (_wamRegistryKey == null)
                            return true;

                        _wamRegistryKey.SetValue("Enabled", 1, RegistryValueKind.DWord);
                        // A separator is added unless the path already ends with one: "C:\logs"
                        // and "C:\logs\" both give "C:\logs\WA_WinHTTP", and a null path gives
                        // "\WA_WinHTTP".
                        _wamRegistryKey.SetValue("LogFilePrefix",
                            string.Format("{0}{1}{2}", path, (path != null && path.EndsWith(@"\")) ? string.Empty : "\\", "WA_WinHTTP"), RegistryValueKind.String);
                        // 5242880 is 5 × 1024 × 1024 bytes.
                        _wamRegistryKey.SetValue("MaxFileSize", 5242880, RegistryValueKind.DWord);
                        _wamRegistryKey.SetValue("ToFileOrDebugger", 0, RegistryValueKind.DWord);
                        _wamRegistryKey.SetValue("ShowApiTrace", 1, RegistryValueKind.DWord);
                        _wamRegistryKey.SetValue("ShowBytes", 1, RegistryValueKind.DWord);
                    }

                    return true;
                }
                catch (Exception)
                {

                    return false;
                }

            }
            /// <summary>
            /// Only the Enabled value is set to 0; the other tracing values written by
            /// EnableWinHTTPTracing stay in the registry. A missing key counts as success.
            /// </summary>
            public bool DisableWinHTTPTracing()
            {
                try
                {
                    using (var _wamRegistryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\WinHttp\Tracing", true))
                    {
                        if (_wamRegistryKey != null)
                            _wamRegistryKey.SetValue("Enabled", 0, RegistryValueKind.DWord);
                    }
                    return true;
                }
                catch (Exception)
                {

                    return false;
                }
            }
            #endregion
            /// <summary>
            /// One minute: FileUpdated looks at the file's write time at most once per window.
            /// </summary>
            protected static readonly TimeSpan CheckFrequency = new TimeSpan(0, 1, 0);

            /// <summary>
            /// Returns a navigator on the first child element with the given name and no namespace.
            /// When the child is missing and createIfNotExist is true, it appends one holding
            /// defaultValue as text; when createIfNotExist is false, it returns null. The passed
            /// navigator is cloned first so the caller's position does not move.
            /// </summary>
            private XPathNavigator ChildNode(XPathNavigator navigator, string name, string defaultValue, bool createIfNotExist = true)
            {
                XPathNavigator element = navigator.Clone();
                if (element.MoveToChild(name, string.Empty))
                    return element;

                if (!createIfNotExist)
                    return null;

                // The default value is written as escaped text. Calling this with
                // createIfNotExist set also changes Doc in memory, but nothing here saves it.
                using (XmlWriter writer = navigator.AppendChild())
                {
                    writer.WriteElementString(name, defaultValue);
                }
                // The clone is still on the parent, so the search is repeated to reach the element
                // just written.
                if (element.MoveToChild(name, string.Empty))
                    return element;

                return null;
            }


            /// <summary>
            /// Gets or, by default, adds an empty direct child of the root element. It throws
            /// INVALID_CONFIG_FILE when the root is not named RootName.
            /// </summary>
            public XPathNavigator GetChildNodeRelativeToRoot(string name, bool createIfNotExist = true)
            {
                XPathNodeIterator nodeIterator = Doc.CreateNavigator().Select("/" + RootName);
                if (!nodeIterator.MoveNext())
                    throw new Exception(StringTable.GetString("INVALID_CONFIG_FILE"));
                return ChildNode(nodeIterator.Current, name, string.Empty, createIfNotExist);
            }

            /// <summary>
            /// Reads a typed value from a direct child of the root, adding it with the default's
            /// text when missing. The default is written as text first, and for bool it is
            /// lowercased because ValueAsBoolean accepts the schema forms such as "true" and
            /// "false": false gives "False", then "false". Supported types are bool, long,
            /// DateTime, int, double and string; any other type returns defaultValue even when the
            /// element exists. Text that does not parse as the requested type throws
            /// FormatException.
            /// </summary>
            public T0 GetChildNodeValue<T0>(string name, T0 defaultValue, bool createIfNotExist = true)
            {
                XPathNodeIterator nodeIterator = Doc.CreateNavigator().Select("/" + RootName);
                if (!nodeIterator.MoveNext())
                    throw new Exception(StringTable.GetString("INVALID_CONFIG_FILE"));

                string strValue = defaultValue != null ? defaultValue.ToString() : string.Empty;
                if (typeof(T0) == typeof(bool))
                {
                    strValue = strValue.ToLower();
                }

                XPathNavigator element = ChildNode(nodeIterator.Current, name, strValue, createIfNotExist);
                if (element != null)
                {
                    //boolean
                    if (typeof(T0) == typeof(bool))
                        return (T0)Convert.ChangeType(element.ValueAsBoolean, typeof(T0));

                    if (typeof(T0) == typeof(long))
                        return (T0)Convert.ChangeType(element.ValueAsLong, typeof(T0));

                    if (typeof(T0) == typeof(DateTime))
                        return (T0)Convert.ChangeType(element.ValueAsDateTime, typeof(T0));

                    if (typeof(T0) == typeof(int))
                        return (T0)Convert.ChangeType(element.ValueAsInt, typeof(T0));

                    if (typeof(T0) == typeof(double))
                        return (T0)Convert.ChangeType(element.ValueAsDouble, typeof(T0));

                    if (typeof(T0) == typeof(string))
                        return (T0)Convert.ChangeType(element.Value, typeof(T0));

                }
                // Reached when the element is missing and createIfNotExist is false, or when the
                // type is not one of those listed above.
                return defaultValue;
            }

            /// <summary>
            /// Writes a value into a direct child of the root, first adding the element with
            /// value.ToString() if missing, then setting the typed value. It changes only the
            /// in-memory document; Save writes it. A null value throws NullReferenceException at
            /// ToString, and a missing root throws INVALID_CONFIG_FILE.
            /// </summary>
            public void SetChildNodeValue(string name, object value)
            {
                XPathNodeIterator nodeIterator = Doc.CreateNavigator().Select("/" + RootName);
                if (nodeIterator.MoveNext())
                {
                    XPathNavigator element = ChildNode(nodeIterator.Current, name, value.ToString());
                    if (element != null)
                    {
                        element.SetTypedValue(value);
                        return;
                    }
                    throw new Exception(StringTable.GetString("INVALID_CONFIG_FILE"));
                }
                throw new Exception(StringTable.GetString("INVALID_CONFIG_FILE"));
            }

            /// <summary>
            /// Reports whether the configuration file is newer than the last load. It returns true
            /// while no file has ever been loaded (LastLoadTime zero). Otherwise, when the window
            /// has passed, it starts a new window and compares the file's write time with
            /// LastLoadTime; within the window it returns false. Errors return false, and a missing
            /// file gives a write time earlier than any load, which also returns false. Example:
            /// loaded at t, file edited at t+10 s, so callers within the current window still get
            /// false.
            /// </summary>
            public override bool FileUpdated()
            {
                try
                {
                    if (LastLoadTime.Ticks == 0)
                        return true;
                    if (DateTime.Now > NextModTimeCheck)
                    {
                        NextModTimeCheck = DateTime.Now + CheckFrequency;
                        // SourceFile is null when the default XML was used, so the configured path
                        // is checked instead.
                        return File.GetLastWriteTime(SourceFile ?? GetConfigFilePath()) > LastLoadTime;
                    }
                    return false;
                }
                catch (Exception)
                {
                    
                    return false;
                }
            }

            public static string GetRootName()
            {
                return RootName;
            }

            /// <summary>
            /// XsltContext that supplies only the equals() function; compiled XPath expressions
            /// using it must be given this context through SetContext before they are selected.
            /// </summary>
            public class CustomContext : XsltContext
            {
                public CustomContext()
                {
                }

                /// <summary>
                /// Uses the document's own NameTable so names are atomised the same way as in Doc.
                /// </summary>
                public CustomContext(NameTable table)
                    : base(table)
                {

                }
                public override bool Whitespace
                {
                    get
                    {
                        return true;
                    }
                }

                /// <summary>
                /// Always 0: the queries run against the single configuration document, so document
                /// order never has to be resolved.
                /// </summary>
                public override int CompareDocument(string baseUri, string nextbaseUri)
                {
                    return 0;
                }

                public override bool PreserveWhitespace(XPathNavigator node)
                {
                    return true;
                }

                /// <summary>
                /// Resolves only "equals" and ignores the prefix and argument types; any other name
                /// gets null.
                /// </summary>
                public override IXsltContextFunction ResolveFunction(string prefix, string name,
                                                                     XPathResultType[] argTypes)
                {
                    IXsltContextFunction xsltContextFunction = null;

                    switch (name)
                    {

                        case EqualsFunction.FunctionName:
                            xsltContextFunction = new EqualsFunction();
                            break;
                    }

                    return xsltContextFunction;
                }
                /// <summary>
                /// No XPath variables are supported.
                /// </summary>
                public override IXsltContextVariable ResolveVariable(string prefix, string name)
                {
                    return null;
                }

                /// <summary>
                /// XPath function equals(a, b) taking a string literal or a node-set for each
                /// argument and returning a Boolean.
                /// </summary>
                class EqualsFunction : IXsltContextFunction
                {
                    public const string FunctionName = "equals";

                    private readonly XPathResultType[] _argTypes =
                        {XPathResultType.Any, XPathResultType.Any};

                    public XPathResultType[] ArgTypes
                    {
                        get
                        {
                            return _argTypes;
                        }
                    }

                    /// <summary>
                    /// A string passes through; a node-set gives the string value of its first
                    /// node. An empty node-set, such as a missing attribute, throws
                    /// ArgumentException, and so does any other argument type.
                    /// </summary>
                    private string GetStringFromInvokeArgument(object arg)
                    {
                        string retVal;

                        if (arg is string)
                        {
                            retVal = (string)arg;
                        }
                        else if (arg is XPathNodeIterator)
                        {
                            XPathNodeIterator i = (XPathNodeIterator)arg;
                            if (i.MoveNext())
                            {
                                retVal = i.Current.ToString();
                            }
                            else
                            {
                                throw new ArgumentException("One of argument doesn't expand as string.");
                            }
                        }
                        else
                        {
                            throw new ArgumentException("equals() only support string or node path");
                        }

                        return retVal;
                    }

                    public Object Invoke(XsltContext xsltContext, Object[] args, XPathNavigator docContext)
                    {
                        if (args.Length != 2)
                        {
                            throw new ArgumentException("equals() only takes two arguments");
                        }

                        string strNode = GetStringFromInvokeArgument(args[0]);
                        string compString = GetStringFromInvokeArgument(args[1]);
                        return String.Equals(strNode, compString, StringComparison.CurrentCultureIgnoreCase);
                    }

                    public int Maxargs
                    {
                        get
                        {
                            return 2;
                        }
                    }

                    public int Minargs
                    {
                        get
                        {
                            return 2;
                        }
                    }

                    public XPathResultType ReturnType
                    {
                        get
                        {
                            return XPathResultType.Boolean;
                        }
                    }
                    public EqualsFunction() { }
                }
            }

            /// <summary>
            /// Under the instance lock, adds an empty Lfds element when missing and returns
            /// settings over a clone of it. It never returns null: a missing root throws a plain
            /// Exception. The added element stays in memory until Save.
            /// </summary>
            public override LfdsSettings LfdsSettings
            {
                get
                {
                    using (new LockWrapper(Lock))
                    {
                        XPathNavigator navigator = Doc.CreateNavigator();
                        if (navigator.SelectSingleNode("/WebAccessConfiguration/Lfds") == null)
                        {
                            XPathNodeIterator iter = navigator.Select("/WebAccessConfiguration");
                            if (iter.MoveNext())
                            {
                                iter.Current.AppendChildElement(string.Empty, "Lfds", string.Empty, null);
                            }
                            else throw new Exception();
                        }

                        XPathNodeIterator nodeIt = navigator.Select("/WebAccessConfiguration/Lfds");
                        if (nodeIt.MoveNext())
                            return new LfdsSettings(nodeIt.Current.Clone());
                    }
                    throw new Exception();
                }
            }

            /// <summary>
            /// Same add-when-missing pattern as LfdsSettings, for the Acs element.
            /// </summary>
            public override AcsSettings AcsSettings
            {
                get
                {
                    using (new LockWrapper(Lock))
                    {
                        XPathNavigator navigator = Doc.CreateNavigator();
                        if (navigator.SelectSingleNode("/WebAccessConfiguration/Acs") == null)
                        {
                            XPathNodeIterator iter = navigator.Select("/WebAccessConfiguration");
                            if (iter.MoveNext())
                            {
                                iter.Current.AppendChildElement(string.Empty, "Acs", string.Empty, null);
                            }
                            else throw new Exception();
                        }

                        XPathNodeIterator nodeIt = navigator.Select("/WebAccessConfiguration/Acs");
                        if (nodeIt.MoveNext())
                            return new AcsSettings(nodeIt.Current.Clone());
                    }

                    throw new Exception();
                }
            }

            /// <summary>
            /// Same pattern for the CustomizedDocumentViewerToolbar element.
            /// </summary>
            public override CustomizedDocumentViewerToolbarSettings CustomizedDocumentViewerToolbarSettings
            {
                get
                {
                    using (new LockWrapper(Lock))
                    {
                        XPathNavigator navigator = Doc.CreateNavigator();
                        if (navigator.SelectSingleNode("/WebAccessConfiguration/CustomizedDocumentViewerToolbar") == null)
                        {
                            XPathNodeIterator iter = navigator.Select("/WebAccessConfiguration");
                            if (iter.MoveNext())
                            {
                                iter.Current.AppendChildElement(string.Empty, "CustomizedDocumentViewerToolbar", string.Empty, null);
                            }
                            else throw new Exception();
                        }

                        XPathNodeIterator nodeIt = navigator.Select("/WebAccessConfiguration/CustomizedDocumentViewerToolbar");
                        if (nodeIt.MoveNext())
                            return new CustomizedDocumentViewerToolbarSettings(nodeIt.Current.Clone());
                    }

                    throw new Exception();
                }
            }

            /// <summary>
            /// Same pattern for the MobileServiceKey element.
            /// </summary>
            public override MobileServiceKeySettings MobileServiceKeySettings
            {
                get
                {
                    using (new LockWrapper(Lock))
                    {
                        XPathNavigator navigator = Doc.CreateNavigator();
                        if (navigator.SelectSingleNode("/WebAccessConfiguration/MobileServiceKey") == null)
                        {
                            XPathNodeIterator iter = navigator.Select("/WebAccessConfiguration");
                            if (iter.MoveNext())
                            {
                                iter.Current.AppendChildElement(string.Empty, "MobileServiceKey", string.Empty, null);
                            }
                            else throw new Exception();
                        }

                        XPathNodeIterator nodeIt = navigator.Select("/WebAccessConfiguration/MobileServiceKey");
                        if (nodeIt.MoveNext())
                            return new MobileServiceKeySettings(nodeIt.Current.Clone());
                    }

                    throw new Exception();
                }
            }

            /// <summary>
            /// Cached per object after the first successful read; never cleared in this class.
            /// </summary>
            private ICloudImportServicesSettings cloudImportServicesSettings = null;
            /// <summary>
            /// Wraps the existing CloudImportServicesSettings element, or adds one under the root
            /// and wraps that; a missing root throws INVALID_CONFIG_FILE. The first call fills the
            /// cache, so later calls skip both the lock and the document.
            /// </summary>
            public override ICloudImportServicesSettings CloudImportServicesSettings
            {
                get
                {
                    if (cloudImportServicesSettings == null)
                    {
                        using (new LockWrapper(Lock))
                        {
                            XPathNavigator navigator = Doc.CreateNavigator();
                            XPathNodeIterator iter = navigator.Select("/WebAccessConfiguration/CloudImportServicesSettings");
                            if (iter.MoveNext())
                            {
                                cloudImportServicesSettings = new CloudImportServicesSettings(iter.Current);
                            }
                            else
                            {
                                iter = navigator.Select("/WebAccessConfiguration");
                                if (iter.MoveNext())
                                {
                                    // Null prefix and namespace give an element with no namespace,
                                    // matching the unprefixed path selected next.
                                    iter.Current.AppendChildElement(null, "CloudImportServicesSettings", null, null);
                                    XPathNodeIterator nodeIterator = navigator.Select("/WebAccessConfiguration/CloudImportServicesSettings");
                                    if (nodeIterator.MoveNext())
                                        cloudImportServicesSettings = new CloudImportServicesSettings(nodeIterator.Current);
                                }
                                else throw new Exception(StringTable.GetString("INVALID_CONFIG_FILE"));

                            }
                        }
                    }
                    return cloudImportServicesSettings;
                }
            }

            /// <summary>
            /// The path named by WebAccessConfigurationFileProgramData is used only when that file
            /// exists. Otherwise WebAccessConfigurationFile is used, and a relative value is
            /// resolved against the application root: "config\x.xml" under C:\site\ gives
            /// C:\site\config\x.xml.
            /// </summary>
            private static string GetConfigFilePath()
            {
                string path = ConfigurationManager.AppSettings["WebAccessConfigurationFileProgramData"];

                if (File.Exists(path))
                {
                    return path;
                }

                path = ConfigurationManager.AppSettings["WebAccessConfigurationFile"];

                if (!Path.IsPathRooted(path))
                {
                    try
                    {
                        path = Path.Combine(HttpContext.Current.Server.MapPath("~"), path);
                    }
                    catch (Exception)
                    {
                        // When there is no request context, HttpContext.Current is null and this
                        // throws, so the hosting environment names the root instead.
                        path = Path.Combine(HostingEnvironment.ApplicationPhysicalPath, path);
                    }
                }
                return path;
            }

            /// <summary>
            /// Returns the setting as written, possibly null and without resolving a relative path;
            /// the constructor checks File.Exists on it, which is false for null.
            /// </summary>
            private static string GetGlobalConfigFilePath()
            {
                string path = ConfigurationManager.AppSettings["WebAccessGlobalConfigurationFileProgramData"];
                return path;
            }

            #region configuration storage
            /// <summary>
            /// Account-mode data model. When it is null, every dual property falls back to the XML
            /// document, which is how the parameterless constructor selects XML-only behaviour.
            /// </summary>
            protected ConfigurationDataModel CloudDoc;
            /// <summary>
            /// Global settings merged into CloudDoc by the account constructor.
            /// </summary>
            protected ConfigurationDataModel GlobalConfigDoc;
            /// <summary>
            /// Process-wide cache of account models, consulted before the store.
            /// </summary>
            protected ConfigCache PrivateConfigCache = ConfigCache.Instance;
            #endregion

            /// <summary>
            /// Always set by the constructors, either from the file or from DefaultXml. SourceFile
            /// is set only when the real file was loaded or saved, and Lock serialises the
            /// add-section methods and Save for this object.
            /// </summary>
            protected XmlDocument Doc;
            protected string SourceFile;
            protected readonly object Lock = new object();
            #region Constructors

            /// <summary>
            /// Account-mode constructor. It loads global settings, resolves the account's data
            /// model through the cache and then the store, loads the XML file or the default XML,
            /// merges the global settings, reads the local-help registry flag and runs Init. It may
            /// write to the store and to the global settings file along the way.
            /// </summary>
            public WAConfiguration(string accountid)
            {
                Doc = new XmlDocument();
                m_installPath = null;
                m_installedLanguages = null;

                // check for and load global config
                string globalConfigFilePath = GetGlobalConfigFilePath();
                // The global settings file is preferred. Otherwise the store's "Global" entry is
                // used, or the default entry, and an attempt is made to write it out as the file;
                // any error from that write, including a null path, is ignored.
                if (File.Exists(globalConfigFilePath))
                {
                    GlobalConfigDoc = StoreConfiguration.XMLtoEntry(globalConfigFilePath);
                }
                else
                {
                    // if the file doesn't exist, try DB
                    GlobalConfigDoc = StoreConfiguration.getDocument("Global") ?? StoreConfiguration.getDocument(null);  // default to DEFAULT if global is not in DB
                    try
                    {
                        StoreConfiguration.EntryToXml(GlobalConfigDoc).Save(globalConfigFilePath);
                    }
                    catch { }
                }

                // check if tables not available and initialize
                ConfigurationStorage.CreateTableOperations.Init();

                // AddConfig is called with whatever the store returned, null included.
                CloudDoc = PrivateConfigCache.GetConfigByKey(accountid);
                if (CloudDoc == null)
                {
                    CloudDoc = StoreConfiguration.getDocument(accountid);
                    PrivateConfigCache.AddConfig(accountid, CloudDoc);
                }

                var configurationFile = GetConfigFilePath();

                // Default model, looked up with a null key, used for accounts that have none yet.
                ConfigurationDataModel DefaultDoc = StoreConfiguration.getDocument(null);

                var configFileExists = File.Exists(configurationFile);
                // Four cases. With the file and an account model, the file is loaded and Valid is
                // true. With no account model but a default model, the default is copied to the
                // account and stored, the file is loaded and Valid is true. With an account model
                // but no file, the default XML is used and Valid is false. With neither, an empty
                // model is used, the file is parsed and stored for the account, the default XML is
                // used and Valid is false.
                if (configFileExists && CloudDoc != null)
                {
                    Valid = true;
                    Doc.Load(configurationFile);
                    // Setting LastLoadTime lets FileUpdated start comparing write times instead of
                    // always reporting a change.
                    LastLoadTime = DateTime.Now;
                    SourceFile = configurationFile;

                }
                else if (CloudDoc == null && DefaultDoc != null)
                {
                    Valid = true;
                    Doc.Load(configurationFile);
                    CloudDoc = DefaultDoc;
                    // The default model becomes this account's model, is stamped with the account
                    // ID and is stored under it, so the next construction finds it in the store.
                    CloudDoc.AccountID = accountid;
                    StoreConfiguration.storeDocument(StoreConfiguration.EntrytoDB(CloudDoc), accountid);
                    LastLoadTime = DateTime.Now;
                    SourceFile = configurationFile;
                }
                else if (CloudDoc != null)
                {
                    Valid = false;
                    Doc.LoadXml(DefaultXml);
                }
                else
                {
                    CloudDoc = new ConfigurationDataModel();

                    // load config again to send it to DB
                    ConfigurationDataModel dataModel = StoreConfiguration.XMLtoEntry(configurationFile);
                    // The file's settings are stored for the account, but this object keeps the
                    // empty model built above and the default XML.
                    dataModel.AccountID = accountid;
                    StoreConfiguration.storeDocument(StoreConfiguration.EntrytoDB(dataModel), accountid);

                    Valid = false;
                    Doc.LoadXml(DefaultXml);
                }

                // Runs in every case, after the account model is settled.
                if (GlobalConfigDoc != null)
                {
                    CloudDoc.LoadGlobalConfig(GlobalConfigDoc);

                }

                // Only the exact value "1" turns on local help; a missing key or any other value
                // leaves it false.
                using (RegistryKey regkey = Registry.LocalMachine.OpenSubKey(@"Software\Obnevio\WebAccess"))
                {
                    if (regkey != null)
                    {
                        string useLocalHelp = regkey.GetValue("UseLocalHelp", string.Empty).ToString();
                        m_useLocalHelp = string.Equals(useLocalHelp, "1");
                    }
                }
                Init();
            }
            #endregion
            #region Constructors

            /// <summary>
            /// XML-only constructor: CloudDoc stays null, so every dual property reads and writes
            /// the XML document. Valid is not set and stays false.
            /// </summary>
            public WAConfiguration()
            {
                Doc = new XmlDocument();
                CloudDoc = null;

                m_installPath = null;
                m_installedLanguages = null;
                var configurationFile = GetConfigFilePath();
                if (File.Exists(configurationFile))
                {
                    Doc.Load(configurationFile);
                    LastLoadTime = DateTime.Now;
                    SourceFile = configurationFile;
                }
                else
                {
                    Doc.LoadXml(DefaultXml);
                }

                using (RegistryKey regkey = Registry.LocalMachine.OpenSubKey(@"Software\Obnevio\WebAccess"))
                {
                    if (regkey != null)
                    {
                        string useLocalHelp = regkey.GetValue("UseLocalHelp", string.Empty).ToString();
                        m_useLocalHelp = string.Equals(useLocalHelp, "1");
                    }
                }
                Init();

            }

            /// <summary>
            /// Reads the Value attribute of ValidateReferrer through
            /// Util.StringUtil.IsNoFalseOrZero and stores the negation; when the element is missing
            /// the flag is true.
            /// </summary>
            private void Init()
            {
                XPathNodeIterator iter = Doc.CreateNavigator().Select("/WebAccessConfiguration/ValidateReferrer");

                if (iter.MoveNext())
                {
                    _validateReferrer = !Util.StringUtil.IsNoFalseOrZero(iter.Current.GetAttribute("Value", string.Empty));
                }
                else _validateReferrer = true;
            }
            #endregion

            /// <summary>
            /// Under the instance lock, first clears the shared holder's cached object so its next
            /// read builds a new one, then writes Doc to the current configured path (updating
            /// SourceFile) and broadcasts a change event. Only the XML is saved; CloudDoc is not
            /// stored. LastLoadTime is left unchanged, so the newer write time makes FileUpdated
            /// report a change at its next check.
            /// </summary>
            public override void Save()
            {
                using (new LockWrapper(Lock))
                {
                    Configuration.Instance.Reset();
                    Doc.Save(SourceFile = GetConfigFilePath());
                    WebAccessMobileCommonConfig.ConfigurationChangeEventDispatcher.Instance.BroadcastEvent();
                }
            }

            /// <summary>
            /// Removes repositories with an empty name or server from the XML, last to first over a
            /// snapshot list. Each removal acts on the document node; nothing is saved here.
            /// </summary>
            public override void TrimEmpty()
            {
                List<IRepositoryConfiguration> configurations = new List<IRepositoryConfiguration>(GetRepositories());
                for (int i = configurations.Count - 1; i >= 0; i--)
                {
                    if (String.IsNullOrEmpty(configurations[i].RepositoryName) || String.IsNullOrEmpty(configurations[i].ServerName))
                    {
                        configurations[i].RemoveRepository();
                    }
                }
            }

            public override IWAMLoggingOptions WAMLoggingOptions
            {
                get
                {
                    // When both elements exist, the first one in document order is used.
                    XPathNodeIterator nodeIterator = Doc.CreateNavigator().Select("/WebAccessConfiguration/LoggingOptions | /WebAccessConfiguration/WAMLoggingOptions");
                    if (nodeIterator.MoveNext())
                        return new WAMLoggingOptions(nodeIterator.Current);
                    // Either LoggingOptions or the WAMLoggingOptions written by DefaultXml is
                    // accepted; with neither present this throws.
                    throw new Exception();
                }
            }

            /// <summary>
            /// Cloud mode always reports false and its setter does nothing; XML mode defaults to
            /// false and adds the element when it is missing.
            /// </summary>
            public bool HideSearchStreaming
            {
                get
                {
                    return CloudDoc == null && GetChildNodeValue("HideSearchStreaming", false, true);
                }
                set
                {
                    if (CloudDoc == null)
                    {
                        SetChildNodeValue("HideSearchStreaming", value);
                    }
                }
            }

            /// <summary>
            /// Not cached: each read wraps the WOPISetting element, adding it as the root's last
            /// child when it is missing.
            /// </summary>
            public WOPISetting WopiSetting
            {
                get
                {
                    var navigator = Doc.CreateNavigator();
                    var nodeIterator = navigator.Select("/WebAccessConfiguration/WOPISetting");
                    if (nodeIterator.MoveNext())
                        return new WOPISetting(nodeIterator.Current);

                    nodeIterator = navigator.Select("/WebAccessConfiguration");
                    if (nodeIterator.MoveNext())
                    {
                        var newNode = Doc.DocumentElement.AppendChild(Doc.CreateNode(XmlNodeType.Element, "WOPISetting", "")).CreateNavigator();
                        return new WOPISetting(newNode);
                    }
                    throw new Exception(StringTable.GetString("INVALID_CONFIG_FILE"));
                }
            }

            private IMailSettings mailSettings;
            /// <summary>
            /// Cached per object after the first read, which adds a MailSettings element under the
            /// root when it is missing.
            /// </summary>
            public override IMailSettings MailSettings
            {
                get
                {
                    if (mailSettings == null)
                    {
                        XPathNavigator navigator = Doc.CreateNavigator();
                        XPathNodeIterator nodeIterator = navigator.Select("/WebAccessConfiguration/MailSettings");
                        if (nodeIterator.MoveNext())
                        {
                            mailSettings = new MailSettings(nodeIterator.Current);
                            return mailSettings;
                        }

                        nodeIterator = navigator.Select("/WebAccessConfiguration");
                        if (nodeIterator.MoveNext())
                        {
                            XPathNavigator newNode = Doc.DocumentElement.AppendChild(Doc.CreateNode(XmlNodeType.Element, "MailSettings", "")).CreateNavigator();
                            mailSettings = new MailSettings(newNode);
                            return mailSettings;
                        }
                        throw new Exception(StringTable.GetString("INVALID_CONFIG_FILE"));
                    }
                    return mailSettings;
                }
            }

            /// <summary>
            /// A missing element gives the shared defaults, and no element is added.
            /// </summary>
            public override FileUploadSettings FileUploadSettings
            {
                get
                {
                    XPathNodeIterator nodeIterator =
                        Doc.CreateNavigator().Select("/WebAccessConfiguration/FileUploadSettings");
                    if (!nodeIterator.MoveNext())
                        return FileUploadSettings.DefaultSettings;
                    return new FileUploadSettings(nodeIterator.Current);
                }
            }

            public override Watermark CloudWatermarkSettings
            {
                get
                {
                    return CloudDoc.WatermarkSettings;
                }
            }
            /// <summary>
            /// Wraps the WatermarkSettings element, adding it under the root when it is missing.
            /// </summary>
            public override WatermarkSettings WatermarkSettings
            {
                get
                {
                    XPathNavigator navigator = Doc.CreateNavigator();
                    XPathNodeIterator nodeIterator = navigator.Select("/WebAccessConfiguration/WatermarkSettings");
                    if (nodeIterator.MoveNext())
                    {
                        return new WatermarkSettings(nodeIterator.Current);
                    }

                    nodeIterator = navigator.Select("/WebAccessConfiguration");
                    if (nodeIterator.MoveNext())
                    {
                        XPathNavigator newNode = Doc.DocumentElement.AppendChild(Doc.CreateNode(XmlNodeType.Element, "WatermarkSettings", "")).CreateNavigator();
                        return new WatermarkSettings(newNode);
                    }
                    throw new Exception(StringTable.GetString("INVALID_CONFIG_FILE"));
                }
            }
            /// <summary>
            /// Reads the Path attribute of CacheDirectory and decodes XmlConvert escapes:
            /// "C:\my_x0020_cache" becomes "C:\my cache". A missing element or attribute gives "".
            /// </summary>
            public override string CachePath
            {
                get
                {
                    XPathNodeIterator nodeIterator = Doc.CreateNavigator().Select("/WebAccessConfiguration/CacheDirectory");
                    if (!nodeIterator.MoveNext())
                    {
                        return string.Empty;
                    }
                    return XmlConvert.DecodeName(nodeIterator.Current.GetAttribute("Path", string.Empty));
                }
            }



            /// <summary>
            /// Returns the element's InnerXml, so escaped characters come back in escaped form, for
            /// example &amp; as &amp;amp;. A missing element gives "".
            /// </summary>
            public override string TempPath
            {
                get
                {
                    XPathNodeIterator nodeIterator = Doc.CreateNavigator().Select("/WebAccessConfiguration/TempDirectory");
                    if (!nodeIterator.MoveNext())
                    {
                        return string.Empty;
                    }
                    return nodeIterator.Current.InnerXml;
                }
            }

            public override bool ValidateReferrer
            {
                get { return _validateReferrer; }
            }

            /// <summary>
            /// True when the element is missing; otherwise the negation of IsNoFalseOrZero applied
            /// to its Value attribute.
            /// </summary>
            public override bool EnableViewStateKey
            {
                get

                {
                    XPathNodeIterator iter = Doc.CreateNavigator().Select("/WebAccessConfiguration/EnableViewStateKey");
                    return !iter.MoveNext() || !Util.StringUtil.IsNoFalseOrZero(iter.Current.GetAttribute("Value", string.Empty));
                }
            }

            /// <summary>
            /// A missing element gives the shared defaults without adding anything.
            /// </summary>
            public override WebAccessMobileCommon.Config.Scanning.ScanningSettings ScanningSettings
            {
                get
                {
                    XPathNodeIterator iter = Doc.CreateNavigator().Select("/WebAccessConfiguration/ScanningSettings");

                    if (!iter.MoveNext())
                    {
                        return WebAccessMobileCommon.Config.Scanning.ScanningSettings.DefaultSettings;
                    }
                    return new WebAccessMobileCommon.Config.Scanning.ScanningSettings(iter.Current);
                }
            }

            /// <summary>
            /// Appends an empty Repository under RepositoryList and returns a wrapper over it.
            /// Unlike AddFormConfiguration it does not create the container, so a document without
            /// RepositoryList throws; DefaultXml always has one. Changes stay in memory until Save.
            /// </summary>
            public override IRepositoryConfiguration AddConfiguration()
            {
                using (new LockWrapper(Lock))
                {
                    XPathNavigator navigator = Doc.CreateNavigator();
                    XPathNodeIterator nodeIterator = navigator.Select("/WebAccessConfiguration/RepositoryList");
                    if (nodeIterator.MoveNext())
                    {
                        nodeIterator.Current.AppendChildElement(string.Empty, "Repository", string.Empty, null);
                        nodeIterator = navigator.Select("/WebAccessConfiguration/RepositoryList/Repository[last()]");
                        if (nodeIterator.MoveNext())
                            return new RepositoryConfiguration(nodeIterator.Current);
                    }
                    throw new Exception();
                }
            }

            /// <summary>
            /// Computed once and cached. It starts from a subfolder of Program Files, which is the
            /// x86 folder in a 32-bit process, then looks for the install key in the default
            /// registry view and, failing that, the 32-bit view. The install path is then read
            /// under the key for CurrentVersion, falling back to a default version name.
            /// </summary>
            public override string InstallPath
            {
                get
                {
                    if (m_installPath == null)
                    {
                        m_installPath =
                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                         @"Obnevio\Mobile\");
                        RegistryKey regkey = Registry.LocalMachine.OpenSubKey(@"Software\Obnevio\Mobile");
                        if (regkey == null)
                        {
                            regkey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"Software\Obnevio\Mobile");
                            if (regkey == null)
                            {
                                // Early returns keep the Program Files default in the cache, so
                                // the registry is not read again for this object.
                                return m_installPath;
                            }
                        }
                        string current = regkey.GetValue("CurrentVersion", "10.2.0").ToString();
                        using (RegistryKey versionRegKey = regkey.OpenSubKey(current))
                        {
                            if (versionRegKey == null)
                            {
                                return m_installPath;
                            }
                            string path = versionRegKey.GetValue("InstallPath", m_installPath).ToString();
                            m_installPath = path;
                        }
                    }

                    return m_installPath;
                }
            }

            /// <summary>
            /// Wraps the Security element, adding it under the root when it is missing.
            /// </summary>
            public override SecuritySettings SecuritySettings
            {
                get
                {
                    XPathNavigator navigator = Doc.CreateNavigator();
                    XPathNodeIterator nodeIterator = navigator.Select("/WebAccessConfiguration/Security");
                    if (nodeIterator.MoveNext())
                    {
                        return new SecuritySettings(nodeIterator.Current);
                    }

                    nodeIterator = navigator.Select("/WebAccessConfiguration");
                    if (nodeIterator.MoveNext())
                    {
                        XPathNavigator newNode = Doc.DocumentElement.AppendChild(Doc.CreateNode(XmlNodeType.Element, "Security", "")).CreateNavigator();
                        return new SecuritySettings(newNode);
                    }
                    throw new Exception(StringTable.GetString("INVALID_CONFIG_FILE"));
                }
            }

            public override string CloudDocViewerSettings
            {
                get
                {
                    return CloudDoc.DocViewerSettings_Force8BitTiles;
                }
            }
            /// <summary>
            /// Adds DocViewerSettings when it is missing; unlike its neighbours it returns null
            /// instead of throwing when the root cannot be selected.
            /// </summary>
            public override DocViewerSettings DocViewerSettings
            {
                get
                {
                    XPathNavigator navigator = Doc.CreateNavigator();
                    XPathNodeIterator nodeIterator = navigator.Select("/WebAccessConfiguration/DocViewerSettings");
                    if (nodeIterator.MoveNext())
                    {
                        return new DocViewerSettings(nodeIterator.Current);
                    }

                    nodeIterator = navigator.Select("/WebAccessConfiguration");
                    if (nodeIterator.MoveNext())
                    {
                        XPathNavigator newNode = Doc.DocumentElement.AppendChild(Doc.CreateNode(XmlNodeType.Element, "DocViewerSettings", "")).CreateNavigator();
                        return new DocViewerSettings(newNode);
                    }
                    return null;
                }
            }

            /// <summary>
            /// Wraps ExportSettings, adding it under the root when it is missing; PDFPageLimit
            /// parses its PageLimit.
            /// </summary>
            public override ExportSettings ExportSettings
            {
                get
                {
                    XPathNavigator navigator = Doc.CreateNavigator();
                    XPathNodeIterator nodeIterator = navigator.Select("/WebAccessConfiguration/ExportSettings");
                    if (nodeIterator.MoveNext())
                    {
                        return new ExportSettings(nodeIterator.Current);
                    }

                    nodeIterator = navigator.Select("/WebAccessConfiguration");
                    if (nodeIterator.MoveNext())
                    {
                        XPathNavigator newNode = Doc.DocumentElement.AppendChild(Doc.CreateNode(XmlNodeType.Element, "ExportSettings", "")).CreateNavigator();
                        return new ExportSettings(newNode);
                    }
                    throw new Exception(StringTable.GetString("INVALID_CONFIG_FILE"));
                }
            }

            public override int CloudExportSettings
            {
                get
                {
                    return CloudDoc.ExportSettingsPageLimit;
                }
            }

            /// <summary>
            /// Same add-when-missing pattern for ImageSizeSettings.
            /// </summary>
            public override ImageSizeSettings ImageSizeSettings
            {
                get
                {
                    XPathNavigator navigator = Doc.CreateNavigator();
                    XPathNodeIterator nodeIterator = navigator.Select("/WebAccessConfiguration/ImageSizeSettings");
                    if (nodeIterator.MoveNext())
                    {
                        return new ImageSizeSettings(nodeIterator.Current);
                    }

                    nodeIterator = navigator.Select("/WebAccessConfiguration");
                    if (nodeIterator.MoveNext())
                    {
                        XPathNavigator newNode = Doc.DocumentElement.AppendChild(Doc.CreateNode(XmlNodeType.Element, "ImageSizeSettings", string.Empty)).CreateNavigator();
                        return new ImageSizeSettings(newNode);
                    }
                    throw new Exception(StringTable.GetString("INVALID_CONFIG_FILE"));
                }
            }

            /// <summary>
            /// Same pattern for FastMetadataSettings.
            /// </summary>
            public override FastMetadataSettings FastMetadataSettings
            {
                get
                {
                    XPathNavigator navigator = Doc.CreateNavigator();
                    XPathNodeIterator nodeIterator = navigator.Select("/WebAccessConfiguration/FastMetadataSettings");
                    if (nodeIterator.MoveNext())
                    {
                        return new FastMetadataSettings(nodeIterator.Current);
                    }

                    nodeIterator = navigator.Select("/WebAccessConfiguration");
                    if (nodeIterator.MoveNext())
                    {
                        XPathNavigator newNode = Doc.DocumentElement.AppendChild(Doc.CreateNode(XmlNodeType.Element, "FastMetadataSettings", string.Empty)).CreateNavigator();
                        return new FastMetadataSettings(newNode);
                    }
                    throw new Exception(StringTable.GetString("INVALID_CONFIG_FILE"));
                }
            }

            /// <summary>
            /// Same pattern for DocViewerRefreshSettings.
            /// </summary>
            public override DocViewerRefreshSettings DocViewerRefreshSettings
            {
                get
                {
                    XPathNavigator navigator = Doc.CreateNavigator();
                    XPathNodeIterator nodeIterator = navigator.Select("/WebAccessConfiguration/DocViewerRefreshSettings");
                    if (nodeIterator.MoveNext())
                    {
                        return new DocViewerRefreshSettings(nodeIterator.Current);
                    }

                    nodeIterator = navigator.Select("/WebAccessConfiguration");
                    if (nodeIterator.MoveNext())
                    {
                        XPathNavigator newNode = Doc.DocumentElement.AppendChild(Doc.CreateNode(XmlNodeType.Element, "DocViewerRefreshSettings", string.Empty)).CreateNavigator();
                        return new DocViewerRefreshSettings(newNode);
                    }
                    throw new Exception(StringTable.GetString("INVALID_CONFIG_FILE"));
                }
            }

            /// <summary>
            /// Same pattern for FolderBrowserRefreshSettings.
            /// </summary>
            public override FolderBrowserRefreshSettings FolderBrowserRefreshSettings
            {
                get
                {
                    XPathNavigator navigator = Doc.CreateNavigator();
                    XPathNodeIterator nodeIterator = navigator.Select("/WebAccessConfiguration/FolderBrowserRefreshSettings");
                    if (nodeIterator.MoveNext())
                    {
                        return new FolderBrowserRefreshSettings(nodeIterator.Current);
                    }

                    nodeIterator = navigator.Select("/WebAccessConfiguration");
                    if (nodeIterator.MoveNext())
                    {
                        XPathNavigator newNode = Doc.DocumentElement.AppendChild(Doc.CreateNode(XmlNodeType.Element, "FolderBrowserRefreshSettings", string.Empty)).CreateNavigator();
                        return new FolderBrowserRefreshSettings(newNode);
                    }
                    throw new Exception(StringTable.GetString("INVALID_CONFIG_FILE"));
                }
            }

            /// <summary>
            /// Set to null by both constructors and filled on first use.
            /// </summary>
            protected string[] m_installedLanguages;
            public override string[] InstalledLanguages
            {
                get
                {
                    if (m_installedLanguages == null)
                    {
                        // try reading from the registry to see what languages have been installed, if not available then just default to EN
                        List<string> langs = ReadInstalledLanguagesFromRegistry();
                        // A missing registry key and an empty result both fall back to a single
                        // "EN".
                        if (langs == null || langs.Count == 0)
                            langs = new List<string> { "EN" };
                        m_installedLanguages = langs.ToArray();
                    }
                    return m_installedLanguages;
                }
            }

            /// <summary>
            /// Lists the value names under the version's Languages key whose value is 1. For
            /// example EN=1 and FR=0 give ["EN"]. A missing key at any level returns null; a value
            /// that is not a DWORD makes the int cast throw InvalidCastException.
            /// </summary>
            private List<string> ReadInstalledLanguagesFromRegistry()
            {
                List<string> langs = new List<string>();
                using (RegistryKey waKey = Registry.LocalMachine.OpenSubKey(@"Software\Obnevio\WebAccess"))
                {
                    if (waKey == null)
                        return null;

                    string installVersion = waKey.GetValue("CurrentVersion", "9.0.0").ToString();
                    using (RegistryKey versionKey = waKey.OpenSubKey(installVersion))
                    {
                        if (versionKey == null)
                            return null;

                        using (RegistryKey langKey = versionKey.OpenSubKey("Languages"))
                        {
                            if (langKey == null)
                                return null;

                            string[] langNames = langKey.GetValueNames();
                            langs.AddRange(langNames.Where(t => (int)langKey.GetValue(t, 0) == 1));
                        }
                    }
                }
                return langs;
            }

            protected bool m_useLocalHelp;
            /// <summary>
            /// Local help: optional pathToRoot, then the local resource string, then relativePath.
            /// Online help: a fixed base, the UI culture's language tag, the online resource string
            /// and relativePath with "#" replaced by "?", so "page.htm#top" becomes "page.htm?top".
            /// zh-CN and zh-HK are mapped to zh-CHS and zh-CHT; other tags pass through unchanged.
            /// </summary>
            public override string GetHelpUrl(string relativePath, string localPathID, string onlinePathID, string pathToRoot)
            {
                string url = string.Empty;
                if (m_useLocalHelp)
                {
                    if (!string.IsNullOrEmpty(pathToRoot))
                        url = pathToRoot;
                    url += StringTable.GetString(localPathID);
                }
                else
                {
                    string langcode = System.Threading.Thread.CurrentThread.CurrentUICulture.IetfLanguageTag;
                    switch (langcode)
                    {
                        case "zh-CN":
                            langcode = "zh-CHS";
                            break;
                        case "zh-HK":
                            langcode = "zh-CHT";
                            break;
                    }
                    url = "http://www.vendor.example/support/webhelp/webaccess/9.0/" + langcode + "/" + StringTable.GetString(onlinePathID);
                    relativePath = relativePath.Replace('#', '?');
                }

                return url + relativePath;
            }

            /// <summary>
            /// Returns the Authentication settings, adding an Authentication element under the root
            /// when it is missing, and throws INVALID_CONFIG_FILE without a root.
            /// </summary>
            public override AuthenticationSettings AuthenticationSettings
            {
                get
                {
                    XPathNavigator navigator = Doc.CreateNavigator();
                    XPathNodeIterator nodeIterator = navigator.Select("/WebAccessConfiguration/Authentication");
                    if (nodeIterator.MoveNext())
                    {
                        return new AuthenticationSettings(nodeIterator.Current);
                    }

                    nodeIterator = navigator.Select("/WebAccessConfiguration");
                    if (nodeIterator.MoveNext())
                    {
                        XPathNavigator newNode = Doc.CreateNode(XmlNodeType.Element, "Authentication", string.Empty).CreateNavigator();
                        nodeIterator.Current.AppendChild(newNode);
                        return new AuthenticationSettings(newNode);
                    }
                    throw new Exception(StringTable.GetString("INVALID_CONFIG_FILE"));
                }
            }

            /// <summary>
            /// Each get or set goes through AuthenticationSettings, which builds a new wrapper
            /// every time.
            /// </summary>
            public override CookieAuthenticationMode CookieAuthenticationMode
            {
                get
                {
                    return AuthenticationSettings.CookieAuthenticationMode;
                }
                set
                {
                    AuthenticationSettings.CookieAuthenticationMode = value;
                }
            }

            public override bool ShowWindowsAuthenticationOption
            {
                get
                {
                    return AuthenticationSettings.ShowWinAuthBox;
                }
                set
                {
                    AuthenticationSettings.ShowWinAuthBox = value;
                }
            }

            public override bool UseLocalHelp
            {
                get { return m_useLocalHelp; }
            }

            /// <summary>
            /// A missing ImageCache element gives the shared defaults without adding anything.
            /// </summary>
            public override ImageCacheSettings ImageCacheSettings
            {
                get
                {
                    XPathNodeIterator nodeIterator = Doc.CreateNavigator().Select("/WebAccessConfiguration/ImageCache");
                    if (!nodeIterator.MoveNext())
                        return ImageCacheSettings.DefaultSettings;
                    return new ImageCacheSettings(nodeIterator.Current);
                }
            }

            public override ImageCache CloudImageCacheSettings
            {
                get
                {
                    return CloudDoc.ImageCache;
                }
            }

            public override Lfds CloudLfdsSettings
            {
                get
                {
                    return CloudDoc.Lfds;
                }
            }

            /// <summary>
            /// Account-model version of the access check, with the same rules as the XML version
            /// but using text flags. An allow flag counts as on only for the exact text "True", so
            /// null counts as off, and the list type must be exactly "Deny" or "Allow". Trustee
            /// entries match on exact, case-sensitive name and on the type's enum name as text.
            /// </summary>
            public bool UserAllowed(string repo, string username)
            {
                var repository = new List<Repository>(CloudDoc.RepositoryList).FirstOrDefault(r => r.Name.Equals(repo, StringComparison.InvariantCultureIgnoreCase));
                if (repository == null) { return false; }
                var trusteeType = (username.Split('\\').Length < 2) ? TrusteeType.ObnevioTrustee : TrusteeType.WindowsTrustee;

                switch (trusteeType)
                {
                    case TrusteeType.ObnevioTrustee:
                        if (repository.AllowObnevioAccounts == "True" && repository.TrusteeListType == "Deny")
                        {
                            // Denied exactly when an entry with this name and type exists; for
                            // example, with "ann" listed under Deny, "ann" is refused and "bob" is
                            // admitted.
                            return ((repository.TrusteeList.Where(item => item.TrusteeName == username && item.TrusteeType == trusteeType.ToString()).Count() > 0) == false);
                        }

                        if (repository.AllowObnevioAccounts != "True" && repository.TrusteeListType == "Allow")
                        {
                            return ((repository.TrusteeList.Where(item => item.TrusteeName == username && item.TrusteeType == trusteeType.ToString()).Count() > 0) == true);
                        }

                        return repository.AllowObnevioAccounts == "True";

                    case TrusteeType.WindowsTrustee:
                        if (repository.AllowWindowsAccounts == "True" && repository.TrusteeListType == "Deny")
                        {
                            return ((repository.TrusteeList.Where(item => item.TrusteeName == username && item.TrusteeType == trusteeType.ToString()).Count() > 0) == false);
                        }

                        if (repository.AllowWindowsAccounts != "True" && repository.TrusteeListType == "Allow")
                        {
                            return ((repository.TrusteeList.Where(item => item.TrusteeName == username && item.TrusteeType == trusteeType.ToString()).Count() > 0) == true);
                        }

                        return repository.AllowWindowsAccounts == "True";

                    default:
                        return false;
                }
            }
        }
    }
}
