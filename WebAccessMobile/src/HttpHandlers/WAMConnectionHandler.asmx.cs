/*
 * Serves the mobile client's connection web methods: listing the repositories and form servers a
 * device may use, logging in to them, switching between them, logging out, push-notification
 * subscription and a health check. Logins can use a username and password, the Windows identity, a
 * profile, or single sign-on through LFDS (on-premise) or ACS (cloud). Public login methods build
 * LoginCredentials through GetCredentials and pass them to InternalLoginToRepository or
 * InternalLoginToFormServer. Those call the connection manager or FormManager and turn the outcome
 * into a reply dictionary through a LoginResult overload, and ApplyAddonSettings then adds
 * client-wide settings to the reply. Throughout, the code branches on cloud operation mode and on
 * GCS web storage, which decide whether settings come from the local configuration or the cloud
 * configuration cache.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Web;
using System.Web.Services;
using System.Net;
using System.Text.RegularExpressions;
using System.Security.Principal;
using Obnevio.WebAccessMobile.Base;
using Obnevio.WebAccessMobile.Connection;
using Obnevio.WebAccessMobile.Helper;
using Obnevio.WebAccessMobile.Listings;
using Obnevio.WebAccessMobile.ClientConfiguration;
using Obnevio.WebAccessMobile.ImportAppendImage;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileCommon.UserSettings;
using Obnevio.WebAccessMobileResources;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobile.Exceptions;
using Obnevio.LicenseManager.LMO;
using Obnevio.WebAccessMobileConfig;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobileConfig.DataContract;
using System.Text;
using ConfigurationStorage;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Linq;
using ConfigurationStorage.ConfigurationModel;
using PlatformType = Obnevio.WebAccessMobile.Model.PlatformType;
using Configuration = Obnevio.WebAccessMobileConfig.Configuration;
using Server = Obnevio.LicenseManager.LMO.Server;
using System.Web.Script.Serialization;
using Obnevio.WebAccess.WebStorage;
using static Obnevio.WebAccessMobile.HttpHandlers.AnnotationHandler;

namespace Obnevio.WebAccessMobile.HttpHandlers
{
    /// <summary>
    /// WAMConnectionHandler is our web service to provide connection
    /// information to our Web Access Mobile application.
    /// 
    /// It inherits from BaseWAIHttpHandler to get the web method handling
    /// and implements the session state interfaces so we can access user sessions.
    /// </summary>
    public class WAMConnectionHandler : BaseWAIHttpHandler, System.Web.SessionState.IReadOnlySessionState,
        System.Web.SessionState.IRequiresSessionState
    {
        /// <summary>
        /// Local configuration singleton. Most settings here are read through its GetConfiguration
        /// result, including in cloud mode for values the cloud cache does not supply.
        /// </summary>
        private static readonly Configuration ConfigurationInstance = Configuration.Instance;
        /// <summary>
        /// Cloud configuration cache. It is consulted instead of the local configuration when
        /// operation mode is cloud and web storage is GCS.
        /// </summary>
        private static readonly CloudConfigurationCache ConfigurationCacheInstance = CloudConfigurationCache.Instance;

        [WAMWebMethod]
        [BlockDeviceParamAttribute]
        public bool IsLoggedIn(string repository)
        {
            try
            {
                // Any exception from the repository lookup or its session is logged and reported
                // as false, so this check never throws to the client.
                AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start);
                WAMRepository repo = GetRepositoryByName(repository);
                return repo.Session.IsConnected;
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
                return false;
            }
        }

        [WAMWebMethod]
        public string MakeAvailableForSharing(string repository)
        {
            try
            {
                AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start);
                WebAccessMobileSession mobileSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                // The key is produced by the connection manager of this user's session. On any
                // exception the method logs it and returns an empty string, which the client must
                // treat as failure.
                string sessionKey = mobileSession.ConnectionManager.MakeAvailableForSharing(repository);
                return sessionKey;
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
                return "";
            }
        }

        /// <summary>
        /// Builds the public forms URL for a forms identifier from the ExternalDomain app setting.
        /// A trailing slash is dropped first. If the domain ends with the fixed domain suffix
        /// (ignoring case), the labels before the suffix become a sub-label after "forms." and the
        /// identifier becomes the single path segment. With no setting, or a domain without the
        /// suffix, the plain forms host is used. GetFormsNameFromServerUrl reads the identifier
        /// back out of the URL built here.
        /// </summary>
        public static string GetExternalFormsServerUrlFromName(string formsID)
        {
            string externalDomain = System.Configuration.ConfigurationManager.AppSettings["ExternalDomain"];
            string urlAppendix = string.Empty;
            if (!string.IsNullOrEmpty(externalDomain))
            {
                if (externalDomain.EndsWith("/"))
                {
                    // Only one trailing slash is removed; the suffix test below must see the
                    // domain ending exactly in the suffix.
                    externalDomain = externalDomain.Substring(0, externalDomain.Length - 1);
                }
                if (externalDomain.EndsWith(".obnevio.com", StringComparison.OrdinalIgnoreCase))
                {
                    // Keeps everything before the suffix. A domain of "eu" plus the suffix gives
                    // the sub-label "eu", and a multi-label prefix such as "a.b" is kept whole.
                    urlAppendix = externalDomain.Substring(0, externalDomain.Length - ".obnevio.com".Length);
                }
            }
            // An empty sub-label, meaning no setting, no suffix, or a domain equal to the bare
            // suffix, falls through to the default forms host.
            if (!string.IsNullOrEmpty(urlAppendix))
            {
                return "https://forms." + urlAppendix + ".obnevio.com/" + formsID + "/";
            }
            return "https://forms.obnevio.com/" + formsID + "/";
        }

        /// <summary>
        /// Extracts the forms name from the Forms server URL (new format or consul service format)
        /// </summary>
        /// <param name="formsServer">The Forms server URL</param>
        /// <returns>The forms name</returns>
        public static string GetFormsNameFromServerUrl(string formsServer)
        {
            // Input matching neither pattern is returned unchanged, so a bare forms identifier
            // passes straight through.
            string formsName = formsServer;

            // Forms server can come in as the new public URL or as a consul service URL
            int domainIndex = formsServer.IndexOf(".obnevio.com");
            // Public URL form. The identifier is taken as the ten characters right after the
            // suffix and its following slash, which is the path segment
            // GetExternalFormsServerUrlFromName writes. At least ten characters must follow there,
            // or Substring throws. A match at index 0 is not treated as a URL.
            if (domainIndex > 0)
            {
                formsName = formsServer.Substring(domainIndex + ".obnevio.com".Length + 1, 10);
            }
            else
            {
                domainIndex = formsServer.IndexOf(".forms.service.consul");
                if (domainIndex > 0)
                {
                    formsName = formsServer.Substring("http://".Length, 10);
                }
            }

            return formsName;
        }

        [NoRepositoryParam]
        [BlockDeviceParam]
        [WAMWebMethod]
        public SerializableDictionary<string, object> GetRepositoryList()
        {
            // Builds the list shown on the login screen: repositories, form servers, their flags
            // and, on-premise with LFDS, the organization list. Keys both branches share are
            // seeded first. DefaultRepository starts empty and stays empty only when no repository
            // is found, which GetRepositoryListSubcheck reports as a degraded server.
            bool isCloudOperationMode = OperationMode.Mode == Mode.Cloud;
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start);
            SerializableDictionary<string, object> results = new SerializableDictionary<string, object>();
            results["DefaultRepository"] = (string)string.Empty;
            // PollPeriod and KeepAwakeForLongOp come from local configuration in every mode.
            results["PollPeriod"] = ConfigurationInstance.GetConfiguration().DocumentSyncSettings.PollPeriod;
            results["KeepAwakeForLongOp"] = ConfigurationInstance.GetConfiguration().KeepAwakeForLongOp;
            List<string> repoNameList = new List<string>();
            List<string> formNameList = new List<string>();
            List<bool> disableRememberMeList = new List<bool>();

            // In cloud GCS storage mode the lists come from the account's ACS resources rather
            // than from locally configured repositories.
            bool isCloudStorageOperationMode = OperationMode.Mode == Mode.Cloud && WebStorageUtil.GetWebStorageMode() == WebStorageMode.GCS;

            if (isCloudStorageOperationMode)
            {
                // Without an account id nothing is looked up, both names stay empty, and the
                // critical error below is thrown.
                String accountId = WAMConnectionManager.GetCloudAccountId();
                String repoName = string.Empty;
                String formName = string.Empty;
                if (!String.IsNullOrEmpty(accountId))
                {
                    // Resources are told apart only by prefix: "r-" marks a repository and "f-" a
                    // forms identifier. Later matches overwrite earlier ones, so at most one of
                    // each is kept, the last in list order. Anything else is ignored.
                    List<String> resouceList = ConfigurationInstance.GetConfiguration().GetAcsResourcesList(accountId);
                    foreach ( String resouce in resouceList)
                    {
                        if (resouce.StartsWith("r-"))
                        {
                            repoName = resouce;
                        }
                        else if (resouce.StartsWith("f-"))
                        {
                            formName = resouce;
                        }
                    }
                }
                List<Dictionary<String, Object>> repoList = new List<Dictionary<String, Object>>();
                if (!String.IsNullOrEmpty(repoName))
                {
                    // The single cloud repository is always the default. Its flags are strings
                    // here while the on-premise branch stores booleans, so clients must accept
                    // both shapes under the same keys.
                    repoList.Add(new Dictionary<String, Object>
                    {
                        {"IsDefault", "True"},
                        {"Name", repoName},
                        {"Server", "localhost"},
                        {"DisableRememberMe", "False"},
                        {"UseSSL","False" },
                        {"UseSSO","False"}
                    });
                    repoNameList.Add(repoName);

                    results["DefaultRepository"] = repoName;
                }
                List<Dictionary<String, Object>> formList = new List<Dictionary<string, object>>();
                if (!String.IsNullOrEmpty(formName))
                {
                    // Cloud forms are known by identifier only. The public URL is derived from
                    // ExternalDomain, and UseSSO is fixed to true.
                    string formServer = WAMConnectionHandler.GetExternalFormsServerUrlFromName(formName);

                    formList.Add(new Dictionary<string, object>()
                    {
                        {"IsDefault", "True"},
                        {"Name", formName},
                        {"ServerURL", formServer},
                        {"DisableRememberMe", "False"},
                        {"UseSSO","True" } //must use SSO
                    });
                    formNameList.Add(formName);
                }
                // Finding neither a repository nor a form resource replaces the whole reply with a
                // standardized critical exception. Cloud mode is always on inside this branch, so
                // the "rights" message is the one chosen.
                if (repoNameList.Count == 0 && formNameList.Count == 0)
                {
                    throw ErrorHandler.Standardize(new Exception(isCloudOperationMode ? StringTable.GetString("EXCEPTION_NO_REPO_AND_FORM_RIGHTS") : StringTable.GetString("EXCEPTION_NO_REPO_AND_FORM")),
                                                   WAMLoggingOptions.LogLevel.Critical);
                }

                results["WSVersion"] = GetVersionString();
                results["RepositoryList"] = repoNameList.ToArray();
                results["RepositoryObjects"] = repoList;
                results["FormServers"] = formNameList.ToArray();
                results["FormServerObjects"] = formList;

                results["SegmentAccessKey"] = null;
            }
            else
            {
                // On-premise and non-GCS cloud path. It reads repositories and form servers from
                // local configuration.
                results["SegmentAccessKey"] = null;
                Configuration.WAConfiguration config = ConfigurationInstance.GetConfiguration();
                bool foundDefault = false;

                //get repos
                List<Dictionary<string, Object>> repoList = new List<Dictionary<string, Object>>();
                // The Where filter is deferred, so it is evaluated per element after earlier names
                // were already added. A repository whose name repeats an earlier one
                // (case-sensitive) is skipped. The three lists stay index-aligned:
                // repoNameList[i], disableRememberMeList[i] and repoList[i] describe the same
                // repository.
                foreach (IRepositoryConfiguration repo in config.GetRepositories().Where(r => !repoNameList.Contains(r.RepositoryName)))
                {
                    repoNameList.Add(repo.RepositoryName);
                    // The cast expects each configured repository to be a RepositoryConfiguration,
                    // since IRepositoryConfiguration does not expose DisableRememberMe.
                    disableRememberMeList.Add(((RepositoryConfiguration)repo).DisableRememberMe);
                    repoList.Add(new Dictionary<string, object>()
                    {
                        {"IsDefault", repo.Default},
                        {"Name", repo.RepositoryName},
                        {"DisableRememberMe", ((RepositoryConfiguration)repo).DisableRememberMe},
                        {"Domain", !string.IsNullOrEmpty(repo.DefaultDomain) },
                        {"UseSSO", repo.UseSSO}
                    });

                    // If several repositories are flagged default, the last one wins
                    // DefaultRepository, though each keeps IsDefault true in its own object.
                    if (repo.Default)
                    {
                        results["DefaultRepository"] = repo.RepositoryName;
                        foundDefault = true;
                    }
                }

                // With no flagged default, the first listed repository is promoted in both places.
                // For repositories A and B with no default, DefaultRepository becomes "A" and
                // repoList[0]["IsDefault"] becomes true.
                if (!foundDefault && repoNameList.Count > 0)
                {
                    results["DefaultRepository"] = repoNameList[0];
                    repoList[0]["IsDefault"] = true;
                }

                //get forms
                var formServers = config.GetFormServers().Select(s => s.ServerURL).Where(str => !string.IsNullOrWhiteSpace(str));
                List<string> formNameListInOrder = formServers.ToList();
                // FormServers holds the non-blank form server URLs in configuration order. These
                // URLs are the names the client later passes back to the form login methods.
                results["FormServers"] = formNameListInOrder;

                // This is the same critical failure as the cloud branch when nothing is configured
                // at all. Here the message depends on whether cloud mode is on.
                if (repoNameList.Count == 0 && formNameListInOrder.Count == 0)
                {
                    throw ErrorHandler.Standardize(new Exception(isCloudOperationMode ? StringTable.GetString("EXCEPTION_NO_REPO_AND_FORM_RIGHTS") : StringTable.GetString("EXCEPTION_NO_REPO_AND_FORM")),
                                                   WAMLoggingOptions.LogLevel.Critical);
                }

                // The projection is deferred and runs when the reply is enumerated for
                // serialization, reading GetFormServers again at that time.
                results["FormServerObjects"] = config.GetFormServers().Where(fs => !string.IsNullOrWhiteSpace(fs.ServerURL)).Select(s =>
                {
                    int url;
                    var dict = new Dictionary<string, object>();
                    dict.Add("IsDefault", s.Default);
                    // With no ServerName, the name falls back to the first dot-separated label of
                    // the URL host. If that label parses as an int, as with a numeric IP host, the
                    // whole host is used instead. A host alpha.beta yields "alpha", while a host
                    // beginning "10." keeps all its numeric labels.
                    dict.Add("Name", string.IsNullOrEmpty(s.ServerName) ?
                        int.TryParse(new Uri(s.ServerURL).Host.Split('.').First(), out url) ?
                            new Uri(s.ServerURL).Host : new Uri(s.ServerURL).Host.Split('.').First() : s.ServerName);
                    dict.Add("ServerUrl", s.ServerURL);
                    dict.Add("DisableRememberMe", s.DisableRememberMe);
                    dict.Add("UseSSO", s.UseSSO);
                    return dict;
                });

                results["RepositoryObjects"] = repoList;

                results["RepositoryList"] = repoNameList.ToArray();

                // DisableAutoLogin is the global client switch. It is separate from the
                // per-repository DisableRememberMe flags listed further down.
                bool disableAutomaticLogin = iPhoneSettingsConfiguration.DisableAutoLogin;
                results["DisableAutoLogin"] = disableAutomaticLogin;

                results["WSVersion"] = GetVersionString();

                results["DisableRememberMe"] = disableRememberMeList.ToArray();

                // True when an LFDS server name is configured or the license is a cloud version.
                results["HasLFDSConfigured"] = HasLfdsConfigured;


                LfdsSettings lfdsSettings = Configuration.Instance.GetConfiguration().LfdsSettings;
                // The LFDS server is read from the license, not from configuration, and is
                // lower-cased before use.
                string lfdsServer = License.GetLicense().LFDSServer.ToLower();
                // Without a licensed LFDS server the reply ends here. LFDSServer, the login link,
                // Default and OrganizationList are all left out.
                if (string.IsNullOrEmpty(lfdsServer))
                {
                    return results;
                }

                results["LFDSServer"] = lfdsServer;

                //we need this for checking device used to log in for auto-login
                if (string.IsNullOrEmpty(lfdsSettings.WebSTS))
                {
                    results["LFDSServerLoginLink"] = (lfdsServer.StartsWith("http") ? "" : "https://") +
                        HttpUtility.UrlDecode(lfdsServer.TrimEnd('/') + "/LFDSSTS/Login?originalPathAndQuery=/LFDSSTS/?whr=urn:obnevio:lfdsdb:" +
                        License.GetLicense().LFDSRealm);
                }
                else
                {
                    // A configured WebSTS replaces the LFDS server as the base. Only "/Login" and
                    // the query are appended to it, whereas the default link adds the STS path
                    // segment itself.
                    results["LFDSServerLoginLink"] = (lfdsSettings.WebSTS.StartsWith("http") ? "" : "https://") +
                        HttpUtility.UrlDecode(lfdsSettings.WebSTS.TrimEnd('/') + "/Login?originalPathAndQuery=/LFDSSTS/?whr=urn:obnevio:lfdsdb:" +
                        License.GetLicense().LFDSRealm);
                }

                // Database and SSL choice come from LFDS settings, while the server address comes
                // from the license.
                bool securedb = lfdsSettings.UseSsl;
                string database = lfdsSettings.Database;
                LfdsSettings.OrganizationNode orgnode = lfdsSettings.Organizations.GetOrganizations().FirstOrDefault();
                // Default names the first configured organization, or "ROOT" when none is
                // configured.
                results["Default"] = orgnode == null ? "ROOT" : orgnode.Name;
                // Organization listing is best-effort. Any failure while connecting, logging in or
                // building the tree is logged, and the reply is returned without OrganizationList.
                try
                {
                    Server server = Server.Connect(lfdsServer, securedb, DMZMode.IsServerInDMZ);
                    Database db = server.GetDatabaseByRealmName(database);
                    // Logs in with the licensed service account, not the end user, to read the
                    // container tree. An empty licensed organization means ROOT. The renewable
                    // token flag is passed to the login parameters.
                    SessionTokenParameters stp = new SessionTokenParameters()
                    {
                        Username = License.GetLicense().LFDSServiceUserName,
                        Password = License.GetLicense().LFDSServiceUserPassword,
                        Organization = string.IsNullOrEmpty(License.GetLicense().LFDSOrganization) ? "ROOT" : License.GetLicense().LFDSOrganization,
                        MakeTokenRenewable = true
                    };
                    db.Login(stp);
                    //Organization
                    var listids = from par in db.GetAllContainers()
                                  select new OrgNode()
                                  {
                                      Name = par.Name,
                                      ParentID = par.ParentID,
                                      ID = par.ID
                                  };
                    // The query above is deferred and enumerated twice. Each pass creates new
                    // OrgNode objects, so children are attached to the first-pass instances stored
                    // in this dictionary, and outputtree walks only those.
                    var treeDictionary = new Dictionary<int, OrgNode>();
                    foreach (var node in listids)
                    {
                        // Add throws on a duplicate container ID, which abandons the whole listing
                        // through the catch below.
                        treeDictionary.Add(node.ID, node);
                    }
                    // A node whose parent ID is not among the containers is taken as the root. If
                    // several such nodes exist, the last one seen wins and the others are absent
                    // from the output. With no containers, root stays -1, the lookup in outputtree
                    // throws, and the list is omitted.
                    int root = -1;
                    foreach (var node in listids)
                    {
                        // Children are appended in enumeration order, which sets the order of
                        // siblings in the output.
                        if (treeDictionary.ContainsKey(node.ParentID))
                        {
                            treeDictionary[node.ParentID].child.Add(node.ID);
                        }
                        else
                        {
                            root = node.ID;
                        }
                    }
                    List<string> orglist = new List<string>();
                    // Produces the depth-first, dash-indented list of names sent to the client.
                    outputtree(ref orglist, treeDictionary, root, "");
                    results["OrganizationList"] = orglist;
                }
                catch (Exception lce)
                {
                    AppServerLogger.LogException(lce);
                }
            }

            return results;
        }

        [NoRepositoryParam]
        [BlockDeviceParam]
        [WAMWebMethod]
        public SerializableDictionary<string, object> GetServerInfo()
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start);
            // A lightweight probe that needs no repository. It returns only the version and a null
            // segment key. Any failure is logged and the partly filled dictionary is still
            // returned.
            SerializableDictionary<string, object> results = new SerializableDictionary<string, object>();

            try
            {
                results["WSVersion"] = GetVersionString();

                results["SegmentAccessKey"] = null;
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
            }

            return results;
        }

        /// <summary>
        /// Appends the node's name with the current prefix, then recurses into its children with
        /// two more dashes. A tree ROOT with child Sales and grandchild East yields "ROOT",
        /// "--Sales", "----East". The shared list is filled in place, and recursion depth equals
        /// tree depth.
        /// </summary>
        private void outputtree(ref List<String> output, Dictionary<int, OrgNode> nodelist, int id, String prefix)
        {
            OrgNode node = nodelist[id];
            output.Add(prefix + node.Name);
            prefix += "--";
            foreach (int cid in node.child)
            {
                outputtree(ref output, nodelist, cid, prefix);
            }
        }

        [BlockDeviceParam]
        [WAMWebMethod]
        public SerializableDictionary<string, object> LoginWithDeviceType(int deviceType, string repository, string username, string password, bool isAutoLogin, string uniqueID, string organization = "")
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start);

            // An empty username and password mean integrated Windows login. An anonymous or
            // non-Windows identity is rejected with IsAnonymous before any repository work.
            if (String.IsNullOrEmpty(username) && String.IsNullOrEmpty(password))
            {
                WindowsIdentity identity = HttpContext.Current.User.Identity as WindowsIdentity;
                if (identity == null || identity.IsAnonymous)
                {
                    throw new MobileException(ErrorSource.AddOn, (int)MobileErrorCode.IsAnonymous);
                }
            }

            // Outside cloud GCS mode, GetRepoConfigBooleanValue throws for a repository missing
            // from configuration, so such a name fails here before any credentials are built.
            bool needsSSO = GetRepoConfigBooleanValue(repository, "UseSSO");
            if (needsSSO)
            {
                username = PrependLfdsDomainIfNecessary(username);
            }

            // The credentials are built without a repository; it is filled in below once the
            // default is resolved.
            LoginCredentials credentials = GetCredentials(username, password, isAutoLogin, needsSSO, false, organization);

            String defaultRepo = null;
            // An empty repository is resolved to the cloud account's default. Without an account
            // id, Repository stays null.
            if (String.IsNullOrEmpty(repository))
            {
                string accountId = WAMConnectionManager.GetCloudAccountId();
                if (!string.IsNullOrEmpty(accountId))
                {
                    defaultRepo = GetDefaultRepository(accountId);
                }
            }
            else
            {
                defaultRepo = repository;
            }

            credentials.Repository = defaultRepo;

            // In cloud mode the repository server comes from the connection manager rather than
            // from local configuration.
            if (OperationMode.Mode == Mode.Cloud)
            {
                credentials.Server = WAMConnectionManager.GetCloudRepoServer(credentials.Repository);
            }

            SerializableDictionary<string, object> results;

            // Serializes concurrent login calls on this same handler object while the connection
            // manager sets up the session.
            lock (this)
            {
                results = InternalLoginToRepository(credentials, uniqueID, deviceType);
            }

            WebAccessMobileSession webAccessMobileSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
            // The repository is read back by the requested name, not by defaultRepo, only to log
            // the session user name.
            WAMRepository repo = webAccessMobileSession.ConnectionManager.GetRepositoryByName(repository, false);

            // Audit record of the login, keyed by session id, lower-cased user name and device id.
            WAMLogger.LogSqlite(Session.SessionID, repo.Session.UserName.ToLower(), uniqueID, "DEVICES_LOG_ACTION_LOGIN", repository, "");
            // Client-wide settings are merged into the repository reply after the audit entry is
            // written.
            ApplyAddonSettings(results);

            return results;
        }

        /// <summary>
        /// Asks this session's connection manager for the default repository name, optionally
        /// scoped by a cloud account id.
        /// </summary>
        private static string GetDefaultRepository(string id = null)
        {
            WebAccessMobileSession mobileSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
            return mobileSession.ConnectionManager.GetDefaultRepositoryName(id);
        }

        /// <summary>
        /// Asks this session's connection manager for the default form server, optionally scoped by
        /// a cloud account id.
        /// </summary>
        private static string GetDefaultForms(string id = null)
        {
            WebAccessMobileSession mobileSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
            return mobileSession.ConnectionManager.GetDefaultForms(id);
        }

        private bool IsinBlockList(string deviceID = null)
        {
            // Without an explicit id, the device id is read from the current request.
            if (string.IsNullOrEmpty(deviceID))
            {
                deviceID = WAMConnectionManager.GetDeviceId(HttpContext.Current.Request);
            }

            Obnevio.WebAccessMobileConfig.Configuration.WAConfiguration loadedConfig;
            loadedConfig = Configuration.Instance.GetConfiguration();
            // A blocked device is reported by throwing DeviceBlocked. Whenever the method returns,
            // it returns false, so callers rely on the exception.
            if (loadedConfig.IsBlocked(deviceID))
            {
                throw new MobileException(ErrorSource.AddOn, (int)MobileErrorCode.DeviceBlocked);
            }
            return false;
        }

        [NoRepositoryParam]
        [BlockDeviceParam]
        [WAMWebMethod]
        public SerializableDictionary<string, object> LoginToServers(int deviceType,
            string username, string password, bool isAutoLogin, string uniqueID,
            List<string> repositories, List<string> formServers, string organization = "")
        {
            // Logs one device into a repository and any number of form servers in a single call.
            // The repository login comes first because, in cloud mode, it supplies the form
            // server, SAML token and session key that the form logins reuse. Each attempt's
            // outcome becomes a per-server dictionary instead of failing the call. Only errors
            // outside those attempts are standardized and thrown.
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start);
            SerializableDictionary<string, object> result = new SerializableDictionary<string, object>();
            if (String.IsNullOrEmpty(username) && String.IsNullOrEmpty(password))
            {
                WindowsIdentity identity = HttpContext.Current.User.Identity as WindowsIdentity;
                if (identity == null || identity.IsAnonymous)
                {
                    throw new MobileException(ErrorSource.AddOn, (int)MobileErrorCode.IsAnonymous);
                }
            }

            // A blocked device throws inside IsinBlockList. A manual login that names neither
            // repositories nor form servers returns an empty result.
            if (IsinBlockList(uniqueID) || (!isAutoLogin && (repositories == null || repositories.Count == 0)
                && (formServers == null || formServers.Count == 0)))
            {
                return result;
            }

            // Both flags start true. A step that is skipped entirely does not count as a failure
            // for the audit log below.
            bool repoLoginSuccess = true;
            bool formLoginSuccess = true;

            bool isCloudOperationMode = OperationMode.Mode == Mode.Cloud;

            try
            {
                // The name as typed is kept so form logins can retry with it when credential
                // resolution replaced it, for example with a name taken from a SAML token.
                string originalUserName = username;
                bool isSsoEnabledCloud = isCloudOperationMode;
                // On-premise SSO is inferred only from an LFDS server name in the local
                // configuration.
                bool isOnPremSsoEnabled = !string.IsNullOrEmpty(ConfigurationInstance.GetConfiguration().LfdsSettings.ServerName);

                //prepend LFDS domain if sso is needed in OP and the username does not contain domain
                if (isOnPremSsoEnabled)
                {
                    username = PrependLfdsDomainIfNecessary(username);
                }

                // SSO is needed if any requested repository is configured for it. Outside cloud
                // GCS mode an unconfigured repository name throws here. Cloud mode always requires
                // SSO.
                bool needsSSO = repositories != null && repositories.Any(repoName => GetRepoConfigBooleanValue(repoName, "UseSSO"));
                if (!needsSSO && isCloudOperationMode)
                {
                    needsSSO = true;
                }

                // With no repository named, the session's default repository decides SSO. This
                // happens only in the scenarios where that default would actually be logged in
                // below.
                if (!needsSSO && (repositories == null || repositories.Count == 0) && (isCloudOperationMode || isOnPremSsoEnabled || (isAutoLogin && !string.IsNullOrEmpty(password))))
                {
                    // Get repository name and determines if repository uses SSO or not.
                    var reposName = GetDefaultRepository();
                    if (GetRepoConfigBooleanValue(reposName, "UseSSO") || isSsoEnabledCloud)
                    {
                        needsSSO = true;
                    }
                }

                // Any requested form server configured for SSO also makes the shared credentials
                // request SSO.
                if (!needsSSO && formServers != null && formServers.Any(formServer => DoesFormServerUseSSO(formServer)))
                {
                    needsSSO = true;
                }

                // On-premise only: with no form servers named, the default form server's SSO flag
                // decides. Cloud mode is false inside this block, so the inner condition reduces
                // to on-prem SSO or auto-login with a password, and isSsoEnabledCloud contributes
                // nothing.
                if (!isCloudOperationMode && !needsSSO && (formServers == null || formServers.Count == 0))
                {
                    if (isCloudOperationMode || isOnPremSsoEnabled || (isAutoLogin && !string.IsNullOrEmpty(password)))
                    {
                        var formServerName = GetDefaultForms();
                        if (DoesFormServerUseSSO(formServerName) || isSsoEnabledCloud)
                        {
                            needsSSO = true;
                        }
                    }
                }


                // One credential set is built for every target. Each target then works on its own
                // copy, so per-target stripping does not leak, except where values are copied back
                // on purpose.
                LoginCredentials repoCredentials = GetCredentials(username, password, isAutoLogin, needsSSO, false, organization);

                if (repositories != null)
                {
                    // A repository login runs when repositories are named or in the implicit
                    // scenarios: cloud mode, on-prem SSO, or auto-login with a password. Only the
                    // first named repository is logged in; the full list is used only in the audit
                    // log.
                    if ((repositories.Count > 0) || isCloudOperationMode || isOnPremSsoEnabled || (isAutoLogin && !string.IsNullOrEmpty(password)))
                    {
                        // The copy lets this repository's SSO stripping and server choice stay
                        // local to the repository attempt.
                        LoginCredentials repoCredCopy = new LoginCredentials(repoCredentials);

                        List<SerializableDictionary<string, object>> repoList = new List<SerializableDictionary<string, object>>();

                        string currentRepoToLogIn = null;
                        // With an empty list, the cloud account's default repository is used. If
                        // none resolves, the whole repository step is skipped and no Repositories
                        // key is written.
                        if (repositories.Count == 0)
                        {
                            String accountId = WAMConnectionManager.GetCloudAccountId();
                            currentRepoToLogIn = GetDefaultRepository(accountId);
                        }
                        else if (repositories.Count > 0)
                        {
                            currentRepoToLogIn = repositories[0];
                        }

                        if (!string.IsNullOrEmpty(currentRepoToLogIn))
                        {
                            // On-premise, a repository not configured for SSO must not receive the
                            // SAML token or SSO server, so its copy falls back to the plain
                            // username and password.
                            if ((!isCloudOperationMode) && (!GetRepoConfigBooleanValue(currentRepoToLogIn, "UseSSO")))
                            {
                                repoCredCopy.SamlToken = string.Empty;
                                repoCredCopy.SingleSignOnServer = null;
                            }

                            repoCredCopy.Repository = currentRepoToLogIn;
                            // With on-prem SSO the TLS choice comes from the repository
                            // configuration, overriding the LFDS UseSsl value set by
                            // GetCredentials. A repository missing from configuration aborts the
                            // whole call through the outer catch.
                            if (isOnPremSsoEnabled && (!isCloudOperationMode))
                            {
                                IRepositoryConfiguration repoconfig = Configuration.Instance.GetConfiguration().GetRepository(currentRepoToLogIn);
                                if (repoconfig == null)
                                {
                                    throw new Exception(StringTable.GetString("EXCEPTION_REPO_NOT_FOUND"));
                                }
                                repoCredCopy.IsSecure = repoconfig.UseSSL;
                            }
                            try
                            {
                                // In cloud mode the repository server is resolved by the
                                // connection manager from the repository name.
                                if (isCloudOperationMode)
                                {
                                    repoCredCopy.Server = WAMConnectionManager.GetCloudRepoServer(repoCredCopy.Repository);
                                }
                                SerializableDictionary<string, object> repoAttempt = InternalLoginToRepository(repoCredCopy, uniqueID, deviceType);
                                repoAttempt["Repository"] = currentRepoToLogIn;

                                repoList.Add(repoAttempt);

                                // In cloud mode the repository login feeds the forms step. The
                                // shared credentials take the repository, form server, SAML token
                                // and session key left in the copy, so each form login below
                                // starts from them.
                                if (isCloudOperationMode)
                                {
                                    repoCredentials.Repository = repoCredCopy.Repository;
                                    repoCredentials.FormServer = repoCredCopy.FormServer;
                                    repoCredentials.SamlToken = repoCredCopy.SamlToken;
                                    repoCredentials.SessionKey = repoCredCopy.SessionKey;

                                    // Only in cloud mode does LoggedIn false count as a failed
                                    // repository step.
                                    if (!(bool)repoAttempt["LoggedIn"])
                                    {
                                        repoLoginSuccess = false;
                                    }
                                }
                                else if (isOnPremSsoEnabled && needsSSO)
                                {
                                    // On-premise SSO passes only the token and session key on to
                                    // the form logins; LoggedIn is not checked here.
                                    repoCredentials.SamlToken = repoCredCopy.SamlToken;
                                    repoCredentials.SessionKey = repoCredCopy.SessionKey;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed repository attempt becomes an error entry instead of an
                                // exception. A SAML token obtained before the failure is still
                                // passed on, so form logins can proceed with it.
                                repoLoginSuccess = false;

                                AppServerLogger.LogException(ex);

                                SerializableDictionary<string, object> repoAttempt = new SerializableDictionary<string, object>();
                                AddExceptionInfo(AdjustForAddonException(ex), repoAttempt);
                                repoAttempt["Repository"] = currentRepoToLogIn;
                                repoList.Add(repoAttempt);

                                if (!string.IsNullOrEmpty(repoCredCopy.SamlToken))
                                {
                                    repoCredentials.SamlToken = repoCredCopy.SamlToken;
                                    repoCredentials.SessionKey = repoCredCopy.SessionKey;
                                }
                            }

                            // Repositories holds a single-entry list, the attempt or error for the
                            // one repository tried.
                            result["Repositories"] = repoList;
                        }
                    }
                }

                //try to authenticate against forms
                isSsoEnabledCloud = isCloudOperationMode;
                needsSSO = isSsoEnabledCloud;
                if (!needsSSO && (!isCloudOperationMode) && (formServers != null && formServers.Any(DoesFormServerUseSSO)))
                {
                    needsSSO = true;
                }

                if (!needsSSO && (formServers == null || formServers.Count == 0))
                {
                    if (isCloudOperationMode || isOnPremSsoEnabled || (isAutoLogin && !string.IsNullOrEmpty(password)))
                    {
                        var formServerName = GetDefaultForms();
                        if (DoesFormServerUseSSO(formServerName) || isSsoEnabledCloud)
                        {
                            needsSSO = true;
                        }
                    }
                }

                // Form logins run for named form servers or in the same implicit scenarios as the
                // repository step.
                if ((formServers != null && formServers.Count > 0) || isCloudOperationMode || isOnPremSsoEnabled || (isAutoLogin && !string.IsNullOrEmpty(password)))
                {
                    List<SerializableDictionary<string, object>> formList = new List<SerializableDictionary<string, object>>();
                    // Chooses the targets. In cloud mode, the form server learned from the
                    // repository login replaces whatever the client sent, and the client's list is
                    // kept only when none was learned. On-premise with none named, the default
                    // form server is added if one exists. An empty list leaves formList empty,
                    // which marks the forms step failed.
                    if (isCloudOperationMode || formServers == null || formServers.Count == 0)
                    {
                        if (isCloudOperationMode)
                        {
                            if (formServers == null)
                            {
                                formServers = new List<string>(1);
                            }
                            if (!string.IsNullOrEmpty(repoCredentials.FormServer))
                            {
                                formServers.Clear();
                                formServers.Add(repoCredentials.FormServer);
                            }
                        }
                        else
                        {
                            var formServerName = GetDefaultForms();
                            if (formServers == null)
                            {
                                formServers = new List<string>(1);
                            }
                            if (!string.IsNullOrEmpty(formServerName))
                            {
                                formServers.Add(formServerName);
                            }
                        }
                    }
                    foreach (var formServer in formServers)
                    {
                        SerializableDictionary<string, object> formAttempt = new SerializableDictionary<string, object>();
                        LoginCredentials formCred = new LoginCredentials(repoCredentials);
                        // Non-SSO form servers on-premise get the copy stripped of token, session
                        // key and SSO server, so they authenticate with the plain username and
                        // password.
                        if (!isCloudOperationMode && !(DoesFormServerUseSSO(formServer)))
                        {
                            formCred.SamlToken = String.Empty;
                            formCred.SessionKey = string.Empty;
                            formCred.SingleSignOnServer = null;
                        }
                        try
                        {
                            if (isCloudOperationMode)
                            {
                                var name = WAMConnectionHandler.GetFormsNameFromServerUrl(formServer);
                                formCred.FormServer = "http://" + name + ".forms.service.consul/" + name;
                            }
                            else
                            {
                                formCred.FormServer = formServer;
                            }

                            // Every key the form login returns is copied into this server's entry,
                            // next to the FormServer key added after the try.
                            var loginResults = InternalLoginToFormServer(deviceType, formCred, uniqueID);
                            foreach (KeyValuePair<string, object> result2 in loginResults)
                            {
                                formAttempt[result2.Key] = result2.Value;
                            }
                        }
                        catch (Exception ex)
                        {
                            // If we have an error we will try to see if by adding back the domain will allow us to log in
                            // Cannot test if someone can log in with their email since our servers doesn't support it.
                            if (formCred.UserName != originalUserName)
                            {
                                try
                                {
                                    // The retry uses the name as typed. It runs only when
                                    // credential resolution had changed the name.
                                    formCred.UserName = originalUserName;
                                    var formServerObject = Configuration.Instance.GetConfiguration().GetFormServer(formServer);
                                    // When the form server does not allow trustees, a user whose
                                    // typed name matches a listed trustee (ignoring case) is
                                    // denied before the retry is attempted.
                                    if (!formServerObject.AllowTrustees)
                                    {
                                        var trustees = formServerObject.GetTrustees();
                                        foreach (var trustee in trustees)
                                        {
                                            if (originalUserName.ToLower() == trustee.Name.ToLower())
                                            {
                                                throw new Exception(StringTable.GetString("ACCESS_IS_DENIED"));
                                            }
                                        }
                                    }
                                    var loginResults = InternalLoginToFormServer(deviceType, formCred, uniqueID);
                                    foreach (KeyValuePair<string, object> result2 in loginResults)
                                    {
                                        formAttempt[result2.Key] = result2.Value;
                                    }
                                }
                                catch (Exception failTheSecondTime)
                                {
                                    // A second failure is final for this server. Its error goes
                                    // into the entry, and the forms step is marked failed.
                                    AppServerLogger.LogException(failTheSecondTime);
                                    AddExceptionInfo(AdjustForAddonException(failTheSecondTime), formAttempt);
                                    formLoginSuccess = false;
                                    // We already adjusted the username we know this will not help us, send error back to user.
                                }
                            }
                            else
                            {
                                // With an unchanged name there is nothing to retry, so the first
                                // error is recorded directly.
                                formLoginSuccess = false;

                                AppServerLogger.LogException(ex);
                                AddExceptionInfo(AdjustForAddonException(ex), formAttempt);
                            }
                        }

                        // The client gets back the address form it knows. Cloud consul addresses
                        // are turned back into the public forms URL via the extracted identifier,
                        // and every other address is echoed unchanged.
                        formAttempt["FormServer"] = !isCloudOperationMode || (!formServer.Contains(".forms.service.consul")) ?
                            formServer : WAMConnectionHandler.GetExternalFormsServerUrlFromName(WAMConnectionHandler.GetFormsNameFromServerUrl(formServer));
                        formList.Add(formAttempt);
                    }

                    // FormServers is set only when at least one form server was attempted; an
                    // empty attempt list marks the forms step failed.
                    if (formList.Count > 0)
                    {
                        result["FormServers"] = formList;
                    }
                    else
                    {
                        formLoginSuccess = false;
                    }
                }

                if (repoLoginSuccess && formLoginSuccess)
                {
                    // This is a User Login information logging
                    bool repoLoggedIn = result.ContainsKey("Repositories");
                    // The session and the logged-in repository are read back only to find the user
                    // name for the audit log.
                    WebAccessMobileSession webAccessMobileSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                    String currentRepoToLogIn = null;
                    if (repositories == null || repositories.Count == 0)
                    {
                        String accountId = WAMConnectionManager.GetCloudAccountId();
                        currentRepoToLogIn = GetDefaultRepository(accountId);
                    }
                    else if (repositories.Count > 0)
                    {
                        currentRepoToLogIn = repositories[0];
                    }
                    // With no repository logged in, the audit user name comes from FullName in the
                    // first form server entry.
                    WAMRepository repo = repoLoggedIn ? webAccessMobileSession.ConnectionManager.GetRepositoryByName(currentRepoToLogIn, false) : null;
                    // The audit entry lists every requested repository and, if the forms step
                    // succeeded, every form server, comma-joined.
                    WAMLogger.LogSqlite(Session.SessionID,
                        repoLoggedIn ? repo.Session.UserName.ToLower() : ((List<SerializableDictionary<string, object>>)result["FormServers"])[0]["FullName"] as string,
                        uniqueID, "DEVICES_LOG_ACTION_LOGIN",
                        repoLoggedIn ? string.Join(",", repositories) : "",
                        formLoginSuccess && formServers != null ? string.Join(",", formServers) : "");
                }

                // Client settings are added whether or not individual attempts failed; failed
                // attempts are reported in their per-server entries.
                ApplyAddonSettings(result);
                return result;
            }
            catch (Exception e)
            {
                // Anything escaping the per-server handling, such as a repository missing from
                // configuration, is standardized and rethrown.
                throw ErrorHandler.Standardize(e);
            }
        }

        [NoRepositoryParam]
        [BlockDeviceParam]
        [WAMWebMethod]
        public SerializableDictionary<String, Object> GetRepoAndFormsList(String sessionKey)
        {
            // Exchanges an ACS session key for the account's repository and forms lists. Only the
            // first entry of each becomes a full object and the default, while the name arrays
            // carry all of them. When the ACS login returns false, the reply holds only the empty
            // DefaultRepository.
            bool isCloudOperationMode = OperationMode.Mode == Mode.Cloud;
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start);
            var result = new SerializableDictionary<string, object>();
            result["DefaultRepository"] = (string)string.Empty;

            List<String> repoList = new List<String>();
            List<String> formsList = new List<String>();

            try
            {
                String accountId = WAMConnectionManager.GetCloudAccountId();
                String defaultTrustee;
                // LoginToACS fills both lists and the default trustee through out parameters; its
                // return value decides whether the reply is filled at all.
                bool ret = WAMConnectionManager.LoginToACS(accountId, sessionKey, out repoList, out formsList, out defaultTrustee);
                if (ret)
                {
                    String repoName = String.Empty;
                    if (repoList.Count > 0)
                    {
                        repoName = repoList.FirstOrDefault();
                    }
                    List<Dictionary<String, Object>> repoObjs = new List<Dictionary<String, Object>>();
                    if (!String.IsNullOrEmpty(repoName))
                    {
                        // The cloud repository object carries its resolved server, unlike
                        // GetRepositoryList, which reports "localhost" in cloud GCS mode.
                        repoObjs.Add(new Dictionary<String, Object>
                        {
                            {"IsDefault", "True"},
                            {"Name", repoName},
                            {"Server", WAMConnectionManager.GetCloudRepoServer(repoName)},
                            {"DisableRememberMe", "False"},
                            {"UseSSL","False" },
                            {"UseSSO","False"}
                        });

                        result["DefaultRepository"] = repoName;
                    }
                    String formName = String.Empty;
                    if (formsList.Count > 0)
                    {
                        formName = formsList.FirstOrDefault();

                    }
                    List<Dictionary<String, Object>> formsObjs = new List<Dictionary<string, object>>();
                    if (!String.IsNullOrEmpty(formName))
                    {
                        string formServer = WAMConnectionHandler.GetExternalFormsServerUrlFromName(formName);
                        formsObjs.Add(new Dictionary<string, object>()
                        {
                            {"IsDefault", "True"},
                            {"Name", formName},
                            {"ServerURL", formServer},
                            {"UseSSO","True" } //must use SSO
                        });
                    }

                    // A successful ACS login that grants neither a repository nor a form is a
                    // critical error, standardized once here and again by the outer catch.
                    if (repoList.Count == 0 && formsList.Count == 0)
                    {
                        throw ErrorHandler.Standardize(new Exception(isCloudOperationMode ? StringTable.GetString("EXCEPTION_NO_REPO_AND_FORM_RIGHTS") : StringTable.GetString("EXCEPTION_NO_REPO_AND_FORM")),
                                                       WAMLoggingOptions.LogLevel.Critical);
                    }

                    // TrusteeId passes the default trustee from the ACS login through to the
                    // client.
                    result["TrusteeId"] = defaultTrustee;
                    result["RepositoryList"] = repoList.ToArray();
                    result["RepositoryObjects"] = repoObjs;
                    result["FormServers"] = formsList.ToArray();
                    result["FormServerObjects"] = formsObjs;
                    result["SegmentAccessKey"] = null;
                }

                return result;
            }
            catch (Exception e)
            {
                throw ErrorHandler.Standardize(e);
            }
        }

        [BlockDeviceParam]
        [WAMWebMethod]
        public SerializableDictionary<string, object> LoginWithProfile(int deviceType, string repository, string profile, string uniqueID)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start);
            // Blocked devices throw from IsinBlockList before any credentials are built.
            if (IsinBlockList(uniqueID))
            {
                return null;
            }

            try
            {
                // No username or password is set here; the login depends on Profile. IsAutoLogin
                // is false, so CheckAutoLogin never rejects it for remember-me settings, though an
                // unconfigured repository still throws there.
                LoginCredentials credentials = new LoginCredentials()
                {
                    Repository = repository,
                    Profile = profile,
                    Request = HttpContext.Current.Request,
                    Response = HttpContext.Current.Response,
                    IsAutoLogin = false
                };

                SerializableDictionary<string, object> results = InternalLoginToRepository(credentials, uniqueID, deviceType);
                WAMLogger.LogSqlite(Session.SessionID, credentials.UserName, uniqueID, "DEVICES_LOG_ACTION_LOGIN", repository, "");
                ApplyAddonSettings(results);
                return results;
            }
            catch (UserDeniedException)
            {
                // This one we know cannot be fixed by addon, since the correct error message will already be delivered.
                throw;
            }
            catch (AuthenticationException)
            {
                // This one we know cannot be fixed by addon, since the correct error message will already be delivered.
                throw;
            }
            catch (Exception e)
            {
                // Everything except the two exception types rethrown above is standardized before
                // leaving.
                throw ErrorHandler.Standardize(e);
            }
        }

        [NoRepositoryParam]
        [WAMWebMethod]
        public bool IsFormAccountAllowed(string username, string formserver)
        {
            // Missing input is refused outright.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(formserver))
            {
                return false;
            }
            // An unconfigured form server counts as allowed; the per-user rule applies only to
            // configured servers.
            var fs = Configuration.Instance.GetConfiguration().GetFormServer(formserver);
            return fs == null || fs.UserAllowed(username);
        }

        [NoRepositoryParam]
        [BlockDeviceParam]
        [WAMWebMethod]
        public SerializableDictionary<string, object> LoginToFormServer(int deviceType, string formServer,
                                                                        bool isAutoLogin, string uniqueID,
                                                                        string username, string password, string organization = "")
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start);
            // Same Windows-identity requirement as the other logins when both username and
            // password are empty.
            if (String.IsNullOrEmpty(username) && String.IsNullOrEmpty(password))
            {
                WindowsIdentity identity = HttpContext.Current.User.Identity as WindowsIdentity;
                if (identity == null || identity.IsAnonymous)
                {
                    throw new MobileException(ErrorSource.AddOn, (int)MobileErrorCode.IsAnonymous);
                }
            }

            if (IsinBlockList(uniqueID))
            {
                return null;
            }

            bool isCloudOperationMode = OperationMode.Mode == Mode.Cloud;

            // needsSSO follows only the form server's own flag. isSsoEnabled also turns on SSO
            // credentials in cloud mode, where the flag may be false.
            bool needsSSO = DoesFormServerUseSSO(formServer);
            bool isSsoEnabled = isCloudOperationMode || needsSSO;

            // The name as typed is kept for the retry paths below.
            string originalUserName = username; // We need to adjust username for ONP before we log out, but if addon authentication fails then we need to use this one.

            LoginCredentials credentials = null;
            try
            {
                if (needsSSO)
                {
                    username = PrependLfdsDomainIfNecessary(username);
                }

                credentials = GetCredentials(username, password, isAutoLogin, isSsoEnabled, false, organization);

                // If SSO was wanted but produced neither a token nor an SSO server, and the name
                // had changed, the credentials are rebuilt from the name as typed.
                if (needsSSO && credentials.SamlToken == null && credentials.SingleSignOnServer == null && credentials.UserName != originalUserName)
                {
                    credentials.UserName = originalUserName;
                    credentials = GetCredentials(originalUserName, password, isAutoLogin, isSsoEnabled, false, organization);
                }
                // In cloud mode the public URL is rewritten to the internal consul address;
                // on-premise the URL is used as given.
                if (isCloudOperationMode)
                {
                    var name = WAMConnectionHandler.GetFormsNameFromServerUrl(formServer);
                    credentials.FormServer = "http://" + name + ".forms.service.consul/" + name;
                }
                else
                {
                    credentials.FormServer = formServer;
                }

                // On success the login is audited with the username as adjusted, and client
                // settings are added.
                var results = InternalLoginToFormServer(deviceType, credentials, uniqueID);
                WAMLogger.LogSqlite(Session.SessionID, username, uniqueID, "DEVICES_LOG_ACTION_LOGIN", "", formServer);
                ApplyAddonSettings(results);
                return results;
            }
            catch (Exception ex)
            {
                // We failed with the modified user name, we now need to try again with the original
                // Cannot test if someone can log in with their email since our servers doesn't support it.
                if (credentials != null && !string.IsNullOrEmpty(originalUserName) && !string.IsNullOrEmpty(credentials.UserName) && credentials.UserName != originalUserName)
                {
                    try
                    {
                        // Retry path: only when credentials exist, both names are non-empty and
                        // the name in the credentials differs from what was typed. The rest of the
                        // credentials are reused unchanged.
                        credentials.UserName = originalUserName;
                        var results = InternalLoginToFormServer(deviceType, credentials, uniqueID);
                        WAMLogger.LogSqlite(Session.SessionID, username, uniqueID, "DEVICES_LOG_ACTION_LOGIN", "", formServer);
                        ApplyAddonSettings(results);
                        return results;
                    }
                    catch (Exception failTheSecondTime)
                    {
                        // One specific HResult is turned into the localized
                        // wrong-username-or-password message. Any other failure is standardized as
                        // is.
                        if (failTheSecondTime.HResult == -2146233079)
                        {
                            throw ErrorHandler.Standardize(new Exception(StringTable.GetString("USERNAME_PASSWORD_INCORRECT_MSG")));
                        }
                        throw ErrorHandler.Standardize(failTheSecondTime);
                    }
                }
                // Same HResult mapping for the first failure when no retry applied.
                if (ex.HResult == -2146233079)
                {
                    throw ErrorHandler.Standardize(new Exception(StringTable.GetString("USERNAME_PASSWORD_INCORRECT_MSG")));
                }
                throw ErrorHandler.Standardize(ex);
            }
        }

        [BlockDeviceParam]
        [WAMWebMethod]
        public SerializableDictionary<string, object> SwitchRepository(int deviceType, string repository, string username, string password, bool isAutoLogin, string uniqueID, string organization = "")
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start);
            // Switching requires a repository unless this is an auto-login; a blocked device
            // throws first.
            if (IsinBlockList(uniqueID) || (!isAutoLogin && String.IsNullOrEmpty(repository)))
            {
                return new SerializableDictionary<string, object>();
            }

            // SSO is requested only if this repository is configured for it, which also throws for
            // an unconfigured repository outside cloud GCS mode.
            LoginCredentials credentials = GetCredentials(username, password, isAutoLogin, GetRepoConfigBooleanValue(repository, "UseSSO"), true, organization);
            // On-prem SSO counts only when an LFDS server is configured and GetCredentials
            // actually produced both an SSO server and a SAML token.
            bool isOnPremSsoEnabled = !string.IsNullOrEmpty(ConfigurationInstance.GetConfiguration().LfdsSettings.ServerName) && (credentials.SingleSignOnServer != null) && !string.IsNullOrEmpty(credentials.SamlToken);

            credentials.Repository = repository;
            // With on-prem SSO the TLS choice comes from the repository configuration, replacing
            // the LFDS value GetCredentials set.
            if (isOnPremSsoEnabled)
            {
                IRepositoryConfiguration repoconfig = Configuration.Instance.GetConfiguration().GetRepository(repository);
                if (repoconfig == null)
                {
                    throw new Exception(StringTable.GetString("EXCEPTION_REPO_NOT_FOUND"));
                }
                credentials.IsSecure = repoconfig.UseSSL;
            }
            try
            {
                SerializableDictionary<string, object> results = InternalLoginToRepository(credentials, uniqueID, deviceType);
                WAMLogger.LogSqlite(Session.SessionID, username, uniqueID, "DEVICES_LOG_ACTION_SWITCHREPO", repository, "");
                ApplyAddonSettings(results);
                return results;
            }
            catch (UserDeniedException)
            {
                // This one we know cannot be fixed by addon, since the correct error message will already be delivered.
                throw;
            }
            catch (AuthenticationException)
            {
                // This one we know cannot be fixed by addon, since the correct error message will already be delivered.
                throw;
            }
            catch (Exception ex)
            {
                // A failure tagged with the code USERNAME_PASSWORD_INCORRECT in its Data is
                // wrapped in a MobileException with the username/password error code. Everything
                // else propagates unchanged.
                if (ex.Data.Contains("Code") && ex.Data["Code"].ToString() == "USERNAME_PASSWORD_INCORRECT")
                {
                    throw new MobileException(ErrorSource.AddOn, (int)MobileErrorCode.UsernamePasswordError, ex);
                }
                throw;
            }
        }

        [NoRepositoryParam]
        [BlockDeviceParam]
        [WAMWebMethod]
        public SerializableDictionary<string, object> SwitchForms(int deviceType, string formServer, string username, string password, bool isAutoLogin, string uniqueID, string organization = "")
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start);
            // A form server is required unless this is an auto-login.
            if (IsinBlockList(uniqueID) || (!isAutoLogin && String.IsNullOrEmpty(formServer)))
            {
                return new SerializableDictionary<string, object>();
            }

            // SSO is requested only when the form server is configured for it. Unlike
            // LoginToFormServer there is no consul rewrite and no retry with a changed name, and
            // failures propagate unchanged.
            LoginCredentials credentials = GetCredentials(username, password, isAutoLogin, DoesFormServerUseSSO(formServer), false, organization);

            credentials.FormServer = formServer;
            SerializableDictionary<string, object> results = InternalLoginToFormServer(deviceType, credentials, uniqueID);
            WAMLogger.LogSqlite(Session.SessionID, username, uniqueID, "DEVICES_LOG_ACTION_LOGIN", "", formServer);
            ApplyAddonSettings(results);
            return results;
        }

        [NoRepositoryParam]
        [BlockDeviceParam]
        [WAMWebMethod]
        public String SubscribeFormsNotification(String regtoken, String formServer, String deviceid, String sid)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start);
            // The subscription and the cookie registration both use the cookie container already
            // stored for this device id.
            CookieContainer cookieContainer = FormManager.Instance.containerdictionary[deviceid];
            PlatformType platform = PlatformType.Android;
            // The platform comes from the user agent. The iOS and Windows agents set their
            // platform and jump to the Android case, which performs the subscription. Any other
            // agent subscribes nothing and still returns an empty string.
            switch (Context.Request.UserAgent)
            {
                case "LFMobileTouch":
                    platform = PlatformType.iOS;
                    goto case "LFMobileDroid";
                case "LFMobileWindows":
                    platform = PlatformType.Windows;
                    goto case "LFMobileDroid";
                case "LFMobileDroid":
                    FormManager.Instance.SubscribeNotification(deviceid, cookieContainer, regtoken, formServer, sid, platform);
                    FormManager.Instance.AddCookieFormConnections(deviceid, cookieContainer);
                    break;
            }
            return "";
        }

        [NoRepositoryParam]
        [BlockDeviceParam]
        [WAMWebMethod]
        public String UnsubscribeFormsNotification(String deviceid)
        {
            // The notification subscription and the device's cookie-based form connections are
            // dropped together.
            FormManager.Instance.UnsubscribeNotification(deviceid);
            FormManager.Instance.RemoveCookieFormConnections(deviceid);
            return "";
        }

        [WAMWebMethod]
        public bool LogOut(string repository)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start);
            // The session's temporary PDFs are removed first, whether or not a repository is
            // named.
            TempFileManager.RemoveSessionTempPDF(HttpContext.Current.Session.SessionID);
            if (!String.IsNullOrEmpty(repository))
            {
                WebAccessMobileSession mobileSession = WebAccessMobileSession.GetSessionObject(Session);
                WAMRepository repo = mobileSession.ConnectionManager.GetRepositoryByName(repository, false);
                // Open entries are closed and image and local caches cleared while the repository
                // session still exists, before LogOutFromRepository disconnects it.
                repo.OpenEntries.CloseAll();
                repo.DocumentImageCache.ClearCache();
                // LogOutFromRepository clears the same local cache again; the repeat is harmless.
                LocalCacheManager.Instance.ClearCache(Session.SessionID);
                LogOutFromRepository(repository);
                LogOutFromAllFormServers();
                // The SamlAuthCode cookie is expired by sending it back with a null value and a
                // date one day in the past, which makes the browser discard it.
                HttpCookie cookie = HttpContext.Current.Request.Cookies.Get("SamlAuthCode");
                if (cookie != null)
                {
                    cookie.Expires = System.DateTime.Now.AddDays(-1);
                    cookie.Value = null;
                    HttpContext.Current.Response.SetCookie(cookie);
                }

                return true;
            }

            // With no repository named, only form connections and the SAML cookie are cleared.
            LogOutFromAllFormServers();
            HttpCookie samlCookie = HttpContext.Current.Request.Cookies.Get("SamlAuthCode");
            if (samlCookie != null)
            {
                samlCookie.Expires = System.DateTime.Now.AddDays(-1);
                samlCookie.Value = null;
                HttpContext.Current.Response.SetCookie(samlCookie);
            }
            return true;
        }

        [NoRepositoryParam]
        [WAMWebMethod]
        public bool LogOutFromRepository(string repoName)
        {
            try
            {
                // All steps share one try. A failure skips the remaining steps and is logged, and
                // the method still returns true.
                WebAccessMobileSession mobileSession = WebAccessMobileSession.GetSessionObject(Session);
                WAMRepository repo = mobileSession.ConnectionManager.GetRepositoryByName(repoName, false);
                repo.OpenEntries.CloseAll();
                LocalCacheManager.Instance.ClearCache(Session.SessionID);

                // Logged before Disconnect because the user name is read from the live repository
                // session.
                WAMLogger.LogSqlite(Session.SessionID, repo.Session.UserName.ToLower(), WAMConnectionManager.GetDeviceId(HttpContext.Current.Request),
                    "DEVICES_LOG_ACTION_LOGOUT", repoName, "");

                // Cached library and folder listings are dropped so nothing from this repository
                // outlives the logout in the session.
                WAMLibraryListing.RemoveAllLibrarylisting(Session);
                WAMFolderListing.RemoveAllFolderlisting(Session);

                WAMConnectionManager connectionManager = WAMConnectionManager.GetConnectionManager(Context.Session);

                // Teardown order: the connection manager disconnects the repository, then the
                // session is logged out for that repository, abandoned, and its cached info
                // removed.
                connectionManager.Disconnect(repoName);

                WebAccessMobileSession.LogoutSession(Context.Session.SessionID, repoName);
                WebAccessMobileSession.AbandonSession(Context.Session.SessionID);
                WAMConnectionManager.RemoveCachedSessionInfo(Context.Session.SessionID);
                AppServerLogger.TraceMessage("LogOut");
            }
            catch (Exception e)
            {
                AppServerLogger.LogException(e);
            }
            return true;
        }

        [NoRepositoryParam]
        [WAMWebMethod]
        public bool LogOutFromAllFormServers()
        {
            try
            {
                // Uses the device id from the request. Failures are logged and ignored, and the
                // method always returns true.
                FormManager.Instance.DisassociateDeviceFromAllFormConnections(WAMConnectionManager.GetDeviceId(HttpContext.Current.Request));
            }
            catch (Exception e)
            {
                AppServerLogger.LogException(e);
            }
            return true;
        }

        [NoRepositoryParam]
        [WAMWebMethod]
        public bool LogOutFromFormServer(string formServer)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start);
            // Unlike LogOutFromAllFormServers, errors here propagate to the caller.
            FormManager.Instance.DisassociateDeviceFromFormConnection(WAMConnectionManager.GetDeviceId(HttpContext.Current.Request), formServer);
            return true;
        }

        [NoRepositoryParam]
        [WAMWebMethod]
        public bool SendDeviceInfo(string name, string osVersion, string appVersion)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start);
            // A null device name falls back to the name read from the request. The device id and
            // type always come from the request.
            WAMLogger.UpdateDeviceSqlite(WAMConnectionManager.GetDeviceId(HttpContext.Current.Request),
                name ?? WAMConnectionManager.GetDeviceName(HttpContext.Current.Request),
                WAMConnectionManager.GetDeviceType(HttpContext.Current.Request).ToString(),
                osVersion,
                appVersion);
            return true;
        }

        [NoRepositoryParam]
        [WAMWebMethod]
        public SerializableDictionary<string, object> Health(string status)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start);
            SerializableDictionary<string, object> healthResult = new SerializableDictionary<string, object>();
            List<SerializableDictionary<string, object>> subchecks = new List<SerializableDictionary<string, object>>();
            // The only subcheck is the repository list. It calls GetRepositoryList, so a health
            // probe does the same work, including the LFDS organization login where configured.
            subchecks.Add(GetRepositoryListSubcheck());

            var subcheckResults = new Dictionary<string, int>();
            foreach (var subcheck in subchecks)
            {
                subcheckResults.Add((string)subcheck["name"], (int)subcheck["status"]);
            }
            // The HTTP-style code maps to a numeric status: 429 gives 1 "Warning", 500 gives 2
            // "Error", and anything else gives 0 "OK".
            var healthStatus = DetermineHealth(subcheckResults);
            healthResult["http_status_code"] = healthStatus;
            switch (healthStatus)
            {
                case 429:
                    healthResult["status"] = 1;
                    healthResult["output"] = "Warning";
                    break;
                case 500:
                    healthResult["status"] = 2;
                    healthResult["output"] = "Error";
                    break;
                default:
                    healthResult["status"] = 0;
                    healthResult["output"] = "OK";
                    break;
            }

            // Error codes and follow-up actions are always empty lists; the detail lives in the
            // subchecks.
            healthResult["error_code"] = new List<string>();
            healthResult["subchecks"] = subchecks;
            healthResult["follow_up_actions"] = new List<string>();

            return healthResult;
        }

        [WAMWebMethod]
        private SerializableDictionary<string, object> DummySubcheck()
        {
            return new SerializableDictionary<string, object>
            {
                { "name", "DummySubcheck" },
                { "status", 0},
                { "output", ""},
                { "error_code", new List<string>()},
                { "subchecks", null},
                { "follow_up_actions", new List<string>()}
            };
        }

        private SerializableDictionary<string, object> GetRepositoryListSubcheck()
        {
            try
            {
                // The full repository list is built only to see whether a default repository
                // exists.
                SerializableDictionary<string, object> results = GetRepositoryList();
                // Status 1 when no default repository was found, which happens when nothing is
                // configured or visible, otherwise 0.
                var status = ((string)results["DefaultRepository"] == String.Empty) ? 1 : 0;
                return new SerializableDictionary<string, object>
                {
                    { "name", "GetRepositoryListSubcheck" },
                    { "status", status},
                    { "output", ""},
                    { "error_code", new List<string>()},
                    { "subchecks", null},
                    { "follow_up_actions", new List<string>()}
                };
            }
            catch (Exception e)
            {
                // Any exception, including the critical "no repository and form" error, becomes
                // status 1 with the exception text as output.
                return new SerializableDictionary<string, object>
                {
                    { "name", "GetRepositoryListSubcheck" },
                    { "status", 1},
                    { "output", e.ToString()},
                    { "error_code", new List<string>()},
                    { "subchecks", null},
                    { "follow_up_actions", new List<string>()}
                };
            }
        }

        private int DetermineHealth(Dictionary<string, int> results)
        {
            int healthStatus = 200;
            // Any non-zero status of the repository subcheck downgrades the result to 429, and an
            // empty dictionary stays 200. A non-empty dictionary must contain a subcheck with this
            // exact name, or the lookup throws.
            if (results.Count != 0 && results["GetRepositoryListSubcheck"] != 0)
            {
                healthStatus = 429;
            }
            return healthStatus;
        }

        [WAMWebMethod]
        public void ChangePassword(string repository, string username, string oldpassword, string newpassword)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start);
            // The repository session is taken from this user's logged-in connections, not opened
            // anew.
            WebAccessMobileSession mobileSession = WebAccessMobileSession.GetSessionObject(Session);
            WAMRepository repo = mobileSession.ConnectionManager.GetRepositoryByName(repository, false);
            RepositoryRegistration repoReg = repo.Session.Repository;
            RepositoryConfiguration repoConfig = Configuration.Instance.GetConfiguration().GetRepository(repository);
            // Unqualified names get the repository's default domain prepended, while a leading
            // backslash opts out and is kept. With DefaultDomain CORP, "jdoe" becomes CORP\jdoe
            // and "\jdoe" stays unchanged.
            if (!username.StartsWith("\\") && repoConfig != null && !string.IsNullOrWhiteSpace(repoConfig.DefaultDomain))
            {
                username = repoConfig.DefaultDomain + "\\" + username;
            }
            // The old password is verified with a separate test connection, using the session's
            // server and security setting, before anything is changed.
            WAMConnectionManager.TestConnection(repoReg.ServerName, repository, username, oldpassword, repo.Session.IsSecure);

            AppServerLogger.TraceMethod(String.Format("Change password attempt. Repository: {0} User name: {1}", repoConfig, username),
                AppServerLogger.MethodProgress.None);
            // The password is changed on the live session, and the session is then saved.
            repo.Session.ChangePassword(oldpassword, newpassword);
            repo.Session.Save();
            AppServerLogger.TraceMethod(String.Format("Change password successful. Repository: {0} User name: {1}", repoConfig, username),
                AppServerLogger.MethodProgress.End);
        }

        [NoRepositoryParam]
        [BlockDeviceParam]
        [WAMWebMethod]
        public String SubscribeRepoNotification(String regtoken, String repoName, String deviceid, String sid)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start);
            PlatformType platform = PlatformType.Android;
            // Same user-agent dispatch as SubscribeFormsNotification; unknown agents subscribe
            // nothing.
            switch (Context.Request.UserAgent)
            {
                case "LFMobileTouch":
                    platform = PlatformType.iOS;
                    goto case "LFMobileDroid";
                case "LFMobileWindows":
                    platform = PlatformType.Windows;
                    goto case "LFMobileDroid";
                case "LFMobileDroid":
                    // The subscription is keyed by the repository's configured GUID and server
                    // name, both taken from local configuration.
                    RepositoryConfiguration repoConfig = Configuration.Instance.GetConfiguration().GetRepository(repoName);
                    MobileNotificationManager.Instance.SubscribeToRepo(deviceid, regtoken, (int)platform, repoName, repoConfig.GUID, repoConfig.ServerName);
                    break;
            }
            return "";
        }

        [NoRepositoryParam]
        [BlockDeviceParam]
        [WAMWebMethod]
        public String UnsubscribeRepoNotification(String deviceid)
        {
            // Unsubscribing is keyed by device id and repository GUID, so a single call clears the
            // device for every configured repository.
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start);
            // No repository is named: the device is unsubscribed from every configured repository.
            foreach (RepositoryConfiguration repoConfig in Configuration.Instance.GetConfiguration().GetRepositories())
            {
                MobileNotificationManager.Instance.UnSubscribeFromRepo(deviceid, repoConfig.GUID);
            }
            return "";
        }

        private LoginCredentials GetCredentials(string username, string password, bool isAutoLogin, bool needsSSO, bool isRepoSwitch = false, string organization = "")
        {
            IsinBlockList();    // Preloads the device id.

            // Builds the credentials shared by every login path. RememberMe and IsAutoLogin both
            // come from isAutoLogin. SamlToken starts null, which LoginToFormServer checks to see
            // whether SSO produced anything.
            LoginCredentials credentials = new LoginCredentials()
            {
                Repository = null,
                FormServer = null,
                UserName = username,
                Password = password,
                Request = HttpContext.Current.Request,
                Response = HttpContext.Current.Response,
                RememberMe = isAutoLogin,
                IsAutoLogin = isAutoLogin,
                SamlToken = null
            };

            // The request's accountid and customerid values switch on the ACS scenario even when
            // the license is not a cloud version.
            string accountId = HttpContext.Current.Request["accountid"];
            string customerId = HttpContext.Current.Request["customerid"];
            // ACS applies whenever the request names an account or a customer, or the license is a
            // cloud version.
            bool isAcsScenario = !String.IsNullOrEmpty(accountId) || !String.IsNullOrEmpty(customerId) || License.GetLicense().IsCloudVersion;
            if (isAcsScenario)
            {
                credentials.AcsAccountId = WAMConnectionManager.GetCloudAccountId();
            }

            // On-premise associated users are copied to ACS so login username could be <ACS user> or <on-prem domain\user>
            bool isOpSsoEnabled = (!License.GetLicense().IsCloudVersion) && (needsSSO) && !string.IsNullOrEmpty(ConfigurationInstance.GetConfiguration().LfdsSettings.ServerName);

            //this is the SSO via browser scenario, the password carries the session key
            bool isAcsWithSso = (isAcsScenario || isOpSsoEnabled) && (string.IsNullOrEmpty(username)) && (!string.IsNullOrEmpty(password));

            // LFDS takes precedence. When both on-prem SSO and ACS apply, only the LFDS SSO server
            // is set, and the ACS token exchange is skipped.
            if (isOpSsoEnabled || isAcsScenario)
            {
                if (isOpSsoEnabled)
                {
                    // The LFDS UseSsl value sets security for both the credentials and the SSO
                    // server info. Repository logins may later override it from their own
                    // configuration.
                    credentials.IsSecure = ConfigurationInstance.GetConfiguration().LfdsSettings.UseSsl;
                    credentials.SingleSignOnServer = new SsoInfo()
                    {
                        ServerName = License.GetLicense().LFDSServer,
                        DatabaseName = ConfigurationInstance.GetConfiguration().LfdsSettings.Database,
                        Organization = organization,
                        isSecure = ConfigurationInstance.GetConfiguration().LfdsSettings.UseSsl
                    };
                }
                else
                {
                    // ACS path: the SSO server is the configured ACS URL. In the browser scenario
                    // the password is a session key, which is exchanged for a SAML token and also
                    // kept as the session key.
                    credentials.SingleSignOnServer = new SsoInfo() { ServerName = ConfigurationInstance.GetConfiguration().AcsSettings.ServerUrl };

                    if (isAcsWithSso)
                    {
                        credentials.SamlToken = WAMConnectionManager.GetSamlTokenbySessionKey(password);
                        credentials.SessionKey = password;
                    }
                }

                if (isOpSsoEnabled)
                {
                    try
                    {
                        // Browser SSO on-premise: the password carries base64-encoded UTF-8 text
                        // holding an identifier. Otherwise the username and password go to LFDS
                        // directly.
                        if (isAcsWithSso)
                        {
                            // The pattern is greedy and spans from the first "<Identifier>" to the
                            // last "</Identifier>".
                            Regex pattern = new Regex("<Identifier>[\\w\\W]*</Identifier>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
                            byte[] data = Convert.FromBase64String(password);
                            string sessionKey = Encoding.UTF8.GetString(data);
                            if (pattern.IsMatch(sessionKey))
                            {
                                String email = pattern.Match(sessionKey).Groups[0].Value;
                                // Strips the tags: 12 characters of "<Identifier>" from the front
                                // and 25 in total, counting the 13 of "</Identifier>".
                                // "<Identifier>abc</Identifier>" is 28 characters long, giving
                                // Substring(12, 3), which is "abc".
                                email = email.Substring(12, email.Length - 25);

                                // The SSO server built above supplies the LFDS server name and its
                                // security setting.
                                Server server = Server.Connect(credentials.SingleSignOnServer.ServerName, credentials.SingleSignOnServer.isSecure, DMZMode.IsServerInDMZ);

                                try
                                {
                                    // A token is requested for the identifier directly. On one
                                    // particular HResult it falls back to a username/password
                                    // login to LFDS. Any other failure leaves SamlToken null.
                                    credentials.SamlToken = SessionTokenFactory.GetSecurityToken(server, email);
                                }
                                catch (Exception ex)
                                {
                                    // Only this HResult triggers the fallback; other errors are
                                    // swallowed without a token.
                                    if (ex.HResult == -2146233088)
                                    {
                                        credentials.SamlToken = WAMConnectionManager.LoginWithLFDS(credentials);
                                    }
                                }

                                // Get LFDS user name from saml.
                                credentials.UserName = WAMConnectionManager.GetSAMLValueByName("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", credentials.SamlToken);
                            }
                        }
                        else
                        {
                            // Direct LFDS login with the supplied username and password, which
                            // yields the SAML token.
                            credentials.SamlToken = WAMConnectionManager.LoginWithLFDS(credentials);
                        }
                    }
                    //supposed to fail if wrong user name or password
                    catch (LMOException lex)
                    {
                        // Only LMOException is caught, and it is rethrown, so every failure in
                        // this block reaches the caller.
                        throw lex;
                    }

                }
            }

            return credentials;
        }

        public SerializableDictionary<string, object> InternalLoginToFormServer(int deviceType,
                LoginCredentials credentials, string uniqueID)
        {
            // On-premise the form server must be configured, or the call throws before the device
            // association is touched.
            bool isCloudOperationMode = OperationMode.Mode == Mode.Cloud;
            if (!(isCloudOperationMode))
            {
                CheckFormServer(credentials.FormServer);
            }
            // A missing device id is replaced with a random ten-letter lowercase id, used for the
            // association and the LastDevice cookie.
            if (string.IsNullOrEmpty(uniqueID))
            {
                uniqueID = RandomString(10, true);
            }

            // All leading backslashes are removed, so "\jdoe" logs in to the form server as
            // "jdoe".
            if (!string.IsNullOrEmpty(credentials.UserName) && credentials.UserName.StartsWith("\\"))
            {
                credentials.UserName = credentials.UserName.TrimStart('\\');
            }

            AppServerLogger.TraceMessage("LoginEx start. Form Server:" + credentials.FormServer + " Username:" + credentials.UserName + " ID:" + uniqueID);

            // Without SSO, the form server's own allow rule is checked first. With SSO, the check
            // is the trustee-list test below.
            if (credentials.SingleSignOnServer == null)
            {
                FormConfigurationMobile server = Configuration.Instance.GetConfiguration().GetFormServer(credentials.FormServer);
                if (!server.UserAllowed(credentials.UserName))
                {
                    throw new MobileException(ErrorSource.AddOn, (int)MobileErrorCode.LoginBlocked);
                }
            }

            //user can connect from the same device expect ones that have tasks with the current connection
            ConnectionUsageManager.DeviceFormConnectionResponse deviceConnectionResponse = null;
            try
            {
                // Replaces any earlier association for this device and form server.
                deviceConnectionResponse = AssociateDeviceWithFormConnection(uniqueID, credentials, Session);
            }
            catch (Exception x)
            {
                // For an LMOException with one particular HResult, the SAML assertion is renewed
                // against LFDS and the association is tried once more. If the renewal returns
                // null, the retry uses the old token. Any other error is rethrown.
                if ((x is LMOException) && (x.HResult == -2146233088))
                {
                    Server server = Server.Connect(Configuration.Instance.GetConfiguration().LfdsSettings.ServerName, Configuration.Instance.GetConfiguration().LfdsSettings.UseSsl, DMZMode.IsServerInDMZ);
                    Database database = server.GetDatabaseByRealmName(Configuration.Instance.GetConfiguration().LfdsSettings.Database);
                    // The renewed token's serialized form is wrapped in a Ticket to obtain the
                    // token XML that credentials carry.
                    SessionToken renewedToken = SessionTokenFactory.RenewAssertion(database, credentials.SamlToken);
                    if (renewedToken != null)
                    {
                        Obnevio.SecurityTokenService.Ticket ticket = new Obnevio.SecurityTokenService.Ticket(renewedToken.SerializedToken);
                        credentials.SamlToken = ticket.TokenXml;
                    }
                    deviceConnectionResponse = AssociateDeviceWithFormConnection(uniqueID, credentials, Session);
                }
                else
                {
                    throw x;
                }
            }

            // Trustee filtering applies only on-premise, with both a SAML token and an SSO server
            // present.
            var needsSSO = !(isCloudOperationMode) && !string.IsNullOrEmpty(credentials.SamlToken) && (credentials.SingleSignOnServer != null);

            if (needsSSO)
            {
                // The organization and user name come from SAML claims. A missing organization
                // claim means ROOT.
                var orgname = WAMConnectionManager.GetSAMLValueByName("http://obnevio.com/identity/claims/namespace", credentials.SamlToken);
                var username = WAMConnectionManager.GetSAMLValueByName("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", credentials.SamlToken);
                orgname = string.IsNullOrEmpty(orgname) ? "ROOT" : orgname;
                var lic = License.GetLicense();
                var settings = Configuration.Instance.GetConfiguration().LfdsSettings;
                // The organization node is looked up in local LFDS settings. A null node skips the
                // trustee check below.
                var orgnode = settings.Organizations.GetOrganization(orgname);
                var server = Server.Connect(lic.LFDSServer.ToLower(), settings.UseSsl, DMZMode.IsServerInDMZ);
                SessionTokenParameters stp = new SessionTokenParameters()
                {
                    Username = lic.LFDSServiceUserName,
                    Password = lic.LFDSServiceUserPassword,
                    Organization = string.IsNullOrEmpty(lic.LFDSOrganization) ? "ROOT" : lic.LFDSOrganization,
                    MakeTokenRenewable = true
                };
                Database db = server.GetDatabaseByRealmName(settings.Database);
                // Logs in as the licensed service account so trustee names can be resolved to LFDS
                // users.
                db.Login(stp);
                //if the user is in the organization's denied trustee list then kill the connection
                if ((deviceConnectionResponse != null) && (orgnode != null) && (!orgnode.AllowTrustees) && (username != null))
                {
                    // The check runs only when the organization disallows trustees and the token
                    // carries a name claim.
                    var tl = orgnode.GetTrusteeListNode().GetTrustees();
                    foreach (var t in tl)
                    {
                        string adname = null;
                        try
                        {
                            // Trustees that cannot be resolved in this organization are skipped
                            // rather than failing the login.
                            var user = db.GetUser(t.Name.ToLower(), orgname);
                            adname = user.Name;
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                        // Names are compared ignoring case, after resolving the trustee to its
                        // user name.
                        if ((adname != null) && (username.ToLower() == adname.ToLower()))
                        {
                            // A match undoes the association just made before refusing the login
                            // with LoginBlocked.
                            FormManager.Instance.DisassociateDeviceFromFormConnection(uniqueID, credentials.FormServer);
                            throw new MobileException(ErrorSource.AddOn, (int)MobileErrorCode.LoginBlocked);
                        }
                    }
                }
            }

            string cookiename = "LastUsername";
            // Remembers the last form username in a cookie for 30 days.
            var lastUserNameCookie = HttpCookieFactory.GetCookie(HttpContext.Current.Request, cookiename, credentials.UserName);
            lastUserNameCookie.Expires = System.DateTime.Now.AddDays(30);
            HttpContext.Current.Response.SetCookie(lastUserNameCookie);

            // LastDevice stores "id,deviceType" URL-encoded and lasts 10 hours. Id "abcdefghij"
            // with type 2 is stored as "abcdefghij%2c2".
            StringBuilder sb = new StringBuilder();
            sb.Append(uniqueID);
            sb.Append(",");
            sb.Append(deviceType);
            var lastDeviceCookie = HttpCookieFactory.GetCookie(HttpContext.Current.Request, "LastDevice", HttpUtility.UrlEncode(sb.ToString()));
            lastDeviceCookie.Expires = System.DateTime.Now.AddHours(10);
            HttpContext.Current.Response.SetCookie(lastDeviceCookie);

            // The reply is built from the association response; this overload reads no repository
            // state.
            return LoginResult(uniqueID, deviceConnectionResponse);
        }

        public IRepositoryConfiguration GetRepositoryConfiguration(string repository)
        {
            IEnumerable<IRepositoryConfiguration> repCfgs = Configuration.Instance.GetConfiguration().GetRepositories();
            // An empty name is accepted only when exactly one repository is configured. Otherwise
            // names match ignoring case, and a miss returns null.
            if (String.IsNullOrEmpty(repository) && repCfgs.Count() == 1)
            {
                return repCfgs.First();
            }
            // The first case-insensitive match wins if names differ only by case.
            foreach (IRepositoryConfiguration repConfig in repCfgs)
            {
                if (String.Compare(repository, repConfig.RepositoryName, true) == 0)
                {
                    return repConfig;
                }
            }
            return null;
        }

        private SerializableDictionary<string, object> InternalLoginToRepository(LoginCredentials credentials, string uniqueID, int deviceType)
        {
            if (string.IsNullOrEmpty(uniqueID))
            {
                uniqueID = RandomString(10, true);
            }
            // Rejects auto-login when remember-me is disabled globally or for this repository. It
            // also throws for a repository missing from configuration outside cloud GCS mode.
            CheckAutoLogin(credentials.IsAutoLogin, credentials.Repository);
            if (credentials.SingleSignOnServer == null)
            {
                AppServerLogger.TraceMessage("LoginEx start. Repository:" + credentials.Repository + " Username:" + credentials.UserName + " ID:" + uniqueID);
            }
            else
            {
                AppServerLogger.TraceMessage(string.Format("LoginEx start. Authentication server:{0} Username:{1} ID:{2}", credentials.SingleSignOnServer, credentials.UserName, uniqueID));
            }
            // The connection manager performs the login and reports success. LoginResult then
            // reads the resulting repository back from the session by name.
            bool success = WAMConnectionManager.Login(credentials, uniqueID, deviceType, HttpContext.Current.Request, HttpContext.Current.Response);

            return LoginResult(success, credentials.Repository);
        }

        public ConnectionUsageManager.DeviceFormConnectionResponse AssociateDeviceWithFormConnection(string deviceID, LoginCredentials credentials, System.Web.SessionState.HttpSessionState session)
        {
            // Any existing association for this device and form server is dropped before a new one
            // is created with these credentials in this session.
            FormManager.Instance.DisassociateDeviceFromFormConnection(deviceID, credentials.FormServer);
            ConnectionUsageManager.DeviceFormConnectionResponse response = FormManager.Instance.AssociateDeviceWithNewFormConnection(deviceID, credentials, session);

            return response;
        }

        private ConnectionUsageManager.DeviceFormConnectionResponse ParseAccountInformation(string formServer, CookieContainer cookieContainer)
        {
            try
            {
                HttpWebResponse response = null;
                string data = WebHelper.GetData(
                    new Uri(formServer.TrimEnd('/') + "/usersettings/getusersettings"),
                    cookieContainer, false, out response);

                JavaScriptSerializer js = new JavaScriptSerializer();
                FormUserSettings accountSettings = js.Deserialize<FormUserSettings>(data);
                return new ConnectionUsageManager.DeviceFormConnectionResponse()
                {
                    FullName = accountSettings.name,
                    Email = accountSettings.email,
                    Displayname = accountSettings.@alias,
                    Sid = accountSettings.sid
                };
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
                return new ConnectionUsageManager.DeviceFormConnectionResponse();
            }

        }

        private class FormUserSettings
        {
            public string @alias { get; set; }
            public string email { get; set; }
            public string name { get; set; }
            public string sid { get; set; }
        }

        private static SerializableDictionary<string, object> LoginResult(bool loginSuccess, string name)
        {
            SerializableDictionary<string, object> results = new SerializableDictionary<string, object>();
            // A failed login returns only LoggedIn false, and so does a repository with no
            // registration.
            if (!loginSuccess)
            {
                results["LoggedIn"] = false;
                return results;
            }
            WebAccessMobileSession mobileSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
            WAMRepository repo = mobileSession.ConnectionManager.GetRepositoryByName(name, false);
            if (repo.RepoReg == null)
            {
                results["LoggedIn"] = false;
                return results;
            }
            // An expired password is thrown as an error rather than returned as a flag. A warning
            // period adds PasswordWarning and the number of days left.
            if (repo.Session.PasswordHasExpired)
            {
                throw new MobileException(ErrorSource.AddOn, (int)MobileErrorCode.PasswordExpired);
            }
            if (repo.Session.PasswordExpirationWarningDays > 0)
            {
                results["PasswordWarning"] = true;
                results["PasswordExpireDays"] = repo.Session.PasswordExpirationWarningDays;
            }
            results["LoggedIn"] = true;

            // ServerVersion is omitted when the version cannot be determined.
            Version version = RAHelper.GetVersion(repo.Server);
            if (version != null)
            {
                results["ServerVersion"] = version.ToString();
            }

            // In cloud GCS mode RepoGUID is the repository name itself.
            bool isCloudMode = (OperationMode.Mode == Mode.Cloud) && (WebStorageUtil.GetWebStorageMode() == WebStorageMode.GCS);

            if (isCloudMode)
            {
                results["RepoGUID"] = name;
            }
            else
            {
                // On-premise the GUID is cached in local configuration. When missing, it is read
                // from the repository and saved back, so later logins reuse it.
                string repoGuid = Configuration.Instance.GetConfiguration().GetRepository(repo.Name).GUID;

                if (string.IsNullOrEmpty(repoGuid))
                {
                    Obnevio.RepositoryAccess.Repository r = null;
                    if (loginSuccess)
                    {
                        r = new Obnevio.RepositoryAccess.Repository(repo.Session);
                    }
                    else if (repo.RepoReg != null)
                    {
                        r = new Obnevio.RepositoryAccess.Repository(repo.RepoReg);
                    }
                    if (r != null)
                    {
                        results["RepoGUID"] = repoGuid = r.Uuid.ToString();
                    }
                    else
                    {
                        results["RepoGUID"] = repoGuid = name;
                    }
                    Configuration.Instance.GetConfiguration().GetRepository(repo.Name).GUID = r.Uuid.ToString();
                    Configuration.Instance.GetConfiguration().Save();
                }
                else
                {
                    results["RepoGUID"] = repoGuid;
                }
            }

            results["RepoDisplayName"] = repo.DisplayName;
            results["RepoServer"] = repo.RepoReg.ServerName;
            // The port follows the TLS setting: SecurePort with TLS, Port otherwise.
            results["RepoPort"] = repo.RepoReg.UseTls ? repo.RepoReg.SecurePort : repo.RepoReg.Port;
            results["RepoUseTls"] = repo.RepoReg.UseTls;
            results["Username"] = repo.Session.UserName;
            // Each feature right the session holds adds a client feature name. They are joined
            // with "|", so a user holding only the create, search and print rights gets
            // "Scan|Search|Print".
            List<string> features = new List<string>();
            if (repo.Session.HasAllFeatureRights(Obnevio.RepositoryAccess.FeatureRights.CreateDocument))
            {
                features.Add("Scan");
            }
            if (repo.Session.HasAllFeatureRights(Obnevio.RepositoryAccess.FeatureRights.LaunchableImport))
            {
                features.Add("Import");
            }
            if (repo.Session.HasAllFeatureRights(Obnevio.RepositoryAccess.FeatureRights.SearchDatabase))
            {
                features.Add("Search");
            }
            if (repo.Session.HasAllFeatureRights(Obnevio.RepositoryAccess.FeatureRights.SetDocumentText))
            {
                features.Add("EditText");
            }
            if (repo.Session.HasAllFeatureRights(Obnevio.RepositoryAccess.FeatureRights.MoveEntry))
            {
                features.Add("Move");
            }
            if (repo.Session.HasAllFeatureRights(Obnevio.RepositoryAccess.FeatureRights.ExecuteProcess))
            {
                features.Add("Process");
            }
            if (repo.Session.HasAllFeatureRights(Obnevio.RepositoryAccess.FeatureRights.SetVoidMarkedForDeletion))
            {
                features.Add("ExtendedProperties");
            }
            if (repo.Session.HasAllFeatureRights(Obnevio.RepositoryAccess.FeatureRights.DeleteEntry))
            {
                features.Add("Delete");
            }
            if (repo.Session.HasAllFeatureRights(Obnevio.RepositoryAccess.FeatureRights.MigrateVersion))
            {
                features.Add("Migrate");
            }
            if (repo.Session.HasAllFeatureRights(Obnevio.RepositoryAccess.FeatureRights.PrintDocument))
            {
                features.Add("Print");
            }
            if (repo.Session.HasAllFeatureRights(Obnevio.RepositoryAccess.FeatureRights.ExportDocument))
            {
                features.Add("Export");
            }

            results["Features"] = String.Join("|", features.ToArray());
            Privileges privileges = repo.Session.Privileges;
            // Privileges are sent as the enum value itself for the client to test.
            results["PrivilegesFlag"] = privileges;
            // Digital signature support is detected by name in the server's feature list.
            results["ServerHasDigitalSignature"] = repo.Server.Features.Contains("Digital Signature");

            WebAccessMobileSession webAccessMobileSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
            // Per-user settings supply the folder sorting behaviour and the default import
            // template.
            WAMUserSettings us = webAccessMobileSession.ConnectionManager.GetLoggedInUserSettings(webAccessMobileSession);

            results["ListSortingDifferentForEachFolder"] = us.ColumnsDifferentForEachFolder;

            string defaultTemplateName = us["[SETTINGS]ImportTemplateName"];
            // The template name is reported even if resolving its id fails. The failure is
            // ignored, and DefaultTemplateID is then absent.
            if (!String.IsNullOrEmpty(defaultTemplateName))
            {
                try
                {
                    results["DefaultTemplateName"] = defaultTemplateName;
                    results["DefaultTemplateID"] = Template.GetInfo(defaultTemplateName, repo.Session).Id;
                }
                catch
                {
                }
            }

            // WA restricts version tracking privilege for repository privilege check. Legacy PDM will only restrict by version tracking setting.
            results["VersionTracking"] = !Obnevio.RepositoryAccess.Repository.GetOptions(repo.Session).VersionTrackingDisabled;

            String defaultVolumeID_us = us["[SETTINGS]ImportVolume"];
            string defaultVolumeID_Config;
            // The default volume comes from configuration, the cloud cache or local. Empty gives
            // -1, so the value is either a string id or the integer -1.
            if (isCloudMode)
            {
                defaultVolumeID_Config = ConfigurationCacheInstance.GetConfiguration().CloudGetRepository(repo.Name).VolumeId;
            }
            else
            {
                defaultVolumeID_Config = Configuration.Instance.GetConfiguration().GetRepository(repo.Name).VolumeId;
            }
            if (!string.IsNullOrEmpty(defaultVolumeID_Config))
            {
                results["DefaultVolumeID"] = defaultVolumeID_Config;
            }
            else
            {
                results["DefaultVolumeID"] = -1;
            }

            List<string> volumeList = new List<string>();
            // Only volumes with SourceVolumeId 0 are listed, as "id:name" joined with commas, for
            // example "1:DEFAULT,3:Archive".
            foreach (VolumeInfo volumeInfo in Volume.EnumAll(repo.Session))
            {
                if (volumeInfo.SourceVolumeId == 0)
                {
                    volumeList.Add(volumeInfo.Id + ":" + volumeInfo.Name);
                }
            }
            results["Volumes"] = String.Join(",", volumeList.ToArray());
            int geoFieldLocationIdInt;
            int.TryParse(us["[MOBILE]DefaultImportLocationId"], out geoFieldLocationIdInt);

            string geoFieldName = "";
            bool enableGeoField = false;
            // In cloud GCS mode the configured geo field id is overwritten with an empty string,
            // so the lookup by field name below runs there. On-premise the configured id is used
            // when geo fields are enabled, otherwise "-1".
            if (isCloudMode)
            {
                geoFieldName = ConfigurationCacheInstance.GetConfiguration().CloudGetRepository(repo.Name).GeoFieldName;
                enableGeoField = (ConfigurationCacheInstance.GetConfiguration().CloudGetRepository(repo.Name).EnableGeoField == "True");
                results["GeoFieldId"] = (ConfigurationCacheInstance.GetConfiguration().CloudGetRepository(repo.Name).EnableGeoField == "True") ?
                    ConfigurationCacheInstance.GetConfiguration().CloudGetRepository(repo.Name).GeoFieldId.ToString() : "-1";
                results["GeoFieldId"] = string.Empty;
            }
            else
            {
                geoFieldName = Configuration.Instance.GetConfiguration().GetRepository(repo.Name).GeoFieldName;
                enableGeoField = Configuration.Instance.GetConfiguration().GetRepository(repo.Name).EnableGeoField;
                results["GeoFieldId"] = Configuration.Instance.GetConfiguration().GetRepository(repo.Name).EnableGeoField ?
                    Configuration.Instance.GetConfiguration().GetRepository(repo.Name).GeoFieldId.ToString() : "-1";
            }
            // A blank id is resolved by name through the field cache when geo fields are enabled.
            // A failed lookup, or geo fields disabled, gives "-1".
            if (string.IsNullOrWhiteSpace((string)results["GeoFieldId"]))
            {
                if (enableGeoField)
                {
                    try
                    {
                        results["GeoFieldId"] = repo.FieldCache.GetFieldId(repo.Session, geoFieldName);
                    }
                    catch (Exception)
                    {
                        results["GeoFieldId"] = "-1";
                    }
                }
                else
                {
                    results["GeoFieldId"] = "-1";
                }
            }
            // Cloud mode always reports EnableGeoField true, regardless of the cached flag used
            // above; on-premise reports the configured flag.
            if (isCloudMode)
            {
                results["EnableGeoField"] = true;
            }
            else
            {
                results["EnableGeoField"] = Configuration.Instance.GetConfiguration().GetRepository(repo.Name).EnableGeoField;
            }
            // UserSID, read-only state and tag editing rights come from the repository session.
            results["UserSID"] = repo.TrusteeInfo.Sid.Value;
            results["IsReadOnly"] = repo.Session.IsReadOnly;
            results["CanEditTag"] = repo.Session.HasAnyPrivileges(Obnevio.RepositoryAccess.Privileges.EditTagTemplateField);

            string volName = "";

            // VolumeId follows the same pattern. In cloud mode the configured id is blanked so the
            // volume is looked up by its cached name.
            if (isCloudMode)
            {
                results["VolumeId"] = ConfigurationCacheInstance.GetConfiguration().CloudGetRepository(repo.Name).VolumeId;
                volName = ConfigurationCacheInstance.GetConfiguration().CloudGetRepository(repo.Name).VolumeName;
                results["VolumeId"] = string.Empty;
            }
            else
            {
                results["VolumeId"] = Configuration.Instance.GetConfiguration().GetRepository(repo.Name).VolumeId;
                volName = Configuration.Instance.GetConfiguration().GetRepository(repo.Name).VolumeName;
            }
            // A blank id is resolved from the volume name. A missing name gives the integer -1 and
            // a failed lookup the string "-1".
            if (string.IsNullOrWhiteSpace(results["VolumeId"] as string))
            {
                try
                {
                    if (string.IsNullOrEmpty(volName))
                    {
                        results["VolumeId"] = -1;
                    }
                    else
                    {
                        results["VolumeId"] = repo.VolumeCache.GetVolumeInfo(volName, repo.Session).Id;
                    }
                }
                catch (Exception)
                {
                    results["VolumeId"] = "-1";
                }
            }
            results["HideSearchStreaming"] = Configuration.Instance.GetConfiguration().HideSearchStreaming;
            results["SaveStickyNoteHistory"] = repo.RepositoryOptions.SaveStickyNoteHistory;

            bool isCloudOperationMode = OperationMode.Mode == Mode.Cloud;
            // The WOPI address comes from app settings in cloud mode and from configuration
            // on-premise.
            string serverLink = isCloudOperationMode ? ConfigurationManager.AppSettings["WopiAddress"] :
                ConfigurationInstance.GetConfiguration().WopiSetting.WopiAddress;

            // WOPI is always on in cloud mode and otherwise only when configuration enables it.
            // When off, WOPIHost is empty.
            bool enableWopiService = isCloudOperationMode || ConfigurationInstance.GetConfiguration().WopiSetting.UseWopiService;

            results["WOPIHost"] = enableWopiService ? serverLink : "";

            // Annotation reasons are sent only to servers newer than version 10.3, as id/text
            // pairs.
            if (version > new Version(10, 3))
            {
                List<WebAnnotationReason> webAnnotationReasons = new List<WebAnnotationReason>();
                foreach (Obnevio.RepositoryAccess.AnnotationReason annotationReason in Annotation.GetAnnotationReasons(repo.Session))
                {
                    WebAnnotationReason webAnnotationReason = new WebAnnotationReason();
                    webAnnotationReason.AnnotationReasonID = annotationReason.Id;
                    webAnnotationReason.AnnotationReason = annotationReason.Text;
                    webAnnotationReasons.Add(webAnnotationReason);
                }
                results["AnnotationReasons"] = webAnnotationReasons;
            }

            return results;
        }

        private static SerializableDictionary<string, object> LoginResult(string deviceID, ConnectionUsageManager.DeviceFormConnectionResponse deviceConnectionResponse)
        {
            SerializableDictionary<string, object> results = new SerializableDictionary<string, object>();
            // LoggedIn mirrors whether the device was associated with a form connection.
            results["LoggedIn"] = deviceConnectionResponse.AssociatedDeviceWithConnection;
            // The two auth cookies are sent only when an auth cookie exists.
            if (!string.IsNullOrWhiteSpace(deviceConnectionResponse.AuthCookie))
            {
                results["AuthCookie"] = deviceConnectionResponse.AuthCookie;
                results["GroupAuthCookie"] = deviceConnectionResponse.GroupAuthCookie;
            }

            results["SessionCookie"] = deviceConnectionResponse.SessionCookie;
            results["Version"] = deviceConnectionResponse.Version;
            results["DisplayName"] = deviceConnectionResponse.Displayname;
            results["Email"] = deviceConnectionResponse.Email;
            results["FullName"] = deviceConnectionResponse.FullName;

            // Sid is sent only when non-blank. The remaining account fields are always sent,
            // possibly null.
            if (!string.IsNullOrWhiteSpace(deviceConnectionResponse.Sid))
            {
                results["Sid"] = deviceConnectionResponse.Sid;
            }
            results["Cookies"] = deviceConnectionResponse.Cookies;
            return results;
        }

        private static SerializableDictionary<String, Object> LoginResult(String deviceID, Obnevio.WebAccessMobile.Connection.ConnectionUsageManager.DeviceConnectionResponse deviceConnectionResponse)
        {
            SerializableDictionary<String, Object> results = new SerializableDictionary<String, Object>();

            // Builds a repository reply from a device connection response. When the device was not
            // associated, a connection still held for async jobs becomes an
            // InvalidOperationException, with the connection id in the message when known.
            if (deviceConnectionResponse.AssociatedDeviceWithConnection)
            {
                // Volumes, account info, version and feature rights are all read through this new
                // Session object.
                Session session = new Session();

                VolumeInfoReader volumes = Volume.EnumAll(
                    VolumeReaderOptions.WithoutSourceVolume,
                    session);

                //Get Account Settings.
                AccountInfo accountInfo = Account.GetInfo(session.UserName, session);
                bool isReadonly = accountInfo.ReadonlyAccess;

                // ServerVersion is omitted when the version cannot be determined.
                Version version = RAHelper.GetVersion(session.Repository.GetServer());
                if (version != null)
                {
                    results["ServerVersion"] = version.ToString();
                }

                results["LoggedIn"] = true;
                results["IsReadOnly"] = isReadonly;
                results["PasswordExpired"] = session.PasswordHasExpired;
                results["Username"] = session.UserName;
                try
                {
                    // A failure to read the repository name just leaves RepoDisplayName out.
                    results["RepoDisplayName"] = session.Repository.Name;
                }
                catch
                {
                }

                List<SerializableDictionary<String, String>> formServers = new List<SerializableDictionary<string, string>>();
                // Form servers are listed from the cloud cache with the URL only, or from local
                // configuration with the URL plus its LFFORMAUTH value.
                if (OperationMode.Mode == Mode.Cloud && WebStorageUtil.GetWebStorageMode() == WebStorageMode.GCS)
                {
                    foreach (ConfigurationStorage.ConfigurationModel.FormServer fs in ConfigurationCacheInstance.GetConfiguration().CloudGetFormServers())
                    {
                        SerializableDictionary<String, String> fsDic = new SerializableDictionary<String, String>();
                        fsDic["ServerURL"] = fs.ServerURL;
                        formServers.Add(fsDic);
                    }
                    results["FormServers"] = formServers;
                }
                else
                {
                    foreach (FormConfigurationMobile fs in Configuration.Instance.GetConfiguration().GetFormServers())
                    {
                        SerializableDictionary<String, String> fsDic = new SerializableDictionary<String, String>();
                        fsDic["ServerURL"] = fs.ServerURL;
                        fsDic["LFFORMAUTH"] = fs.LFFORMAUTH;
                        formServers.Add(fsDic);
                    }
                    results["FormServers"] = formServers;
                }

                //UserSID
                results["UserSID"] = accountInfo.Id;

                List<string> volumeList = new List<string>();
                foreach (VolumeInfo volumeInfo in volumes)
                {
                    // Here a volume is listed only if it is not derived from another volume and
                    // the user has CreateEntry rights on it.
                    if ((volumeInfo.GetEffectiveRights() & (VolumeRights.CreateEntry)) != VolumeRights.None && volumeInfo.SourceVolumeId == 0)
                    {
                        volumeList.Add(volumeInfo.Id + ":" + volumeInfo.Name);
                    }
                }

                results["Volumes"] = String.Join(",", volumeList.ToArray());
                List<String> features = new List<String>();
                bool fallbackPrivileges = false;
                FeatureRights rights = session.FeatureRights;
                // Feature names come from bitwise tests on the session's feature rights, with the
                // same names as the repository overload.
                if (fallbackPrivileges || (rights & FeatureRights.CreateDocument) != FeatureRights.None)
                {
                    features.Add("Scan");
                }
                if (fallbackPrivileges || (rights & FeatureRights.LaunchableImport) != FeatureRights.None)
                {
                    features.Add("Import");
                }
                if (fallbackPrivileges || (rights & FeatureRights.SearchDatabase) != FeatureRights.None)
                {
                    features.Add("Search");
                }
                if (fallbackPrivileges || (rights & FeatureRights.SetDocumentText) != FeatureRights.None)
                {
                    features.Add("EditText");
                }
                if (fallbackPrivileges || (rights & FeatureRights.MoveEntry) != FeatureRights.None)
                {
                    features.Add("Move");
                }
                if (fallbackPrivileges || (rights & FeatureRights.ExecuteProcess) != FeatureRights.None)
                {
                    features.Add("Process");
                }
                if (fallbackPrivileges || (rights & FeatureRights.SetVoidMarkedForDeletion) != FeatureRights.None)
                {
                    features.Add("ExtendedProperties");
                }
                if (fallbackPrivileges || (rights & FeatureRights.DeleteEntry) != FeatureRights.None)
                {
                    features.Add("Delete");
                }
                if (fallbackPrivileges || (rights & FeatureRights.MigrateVersion) != FeatureRights.None)
                {
                    features.Add("Migrate");
                }
                if (fallbackPrivileges || (rights & FeatureRights.PrintDocument) != FeatureRights.None)
                {
                    features.Add("Print");
                }
                if (fallbackPrivileges || (rights & FeatureRights.ExportDocument) != FeatureRights.None)
                {
                    features.Add("Export");
                }

                results["Features"] = String.Join("|", features.ToArray());
                // Digital signature support is detected by name in the server's feature list.
                results["ServerHasDigitalSignature"] = session.Repository.GetServer().Features.Contains("Digital Signature");

                WebAccessMobileSession webAccessMobileSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                // The logged-in repository and user settings are read from this user's session
                // connection manager.
                WAMRepository repo = webAccessMobileSession.ConnectionManager.GetLoggedInRepository();
                WAMUserSettings us = webAccessMobileSession.ConnectionManager.GetLoggedInUserSettings(webAccessMobileSession);

                string defaultTemplateName = us["[SETTINGS]ImportTemplateName"];
                // As in the repository overload, a template whose id cannot be resolved is still
                // reported by name.
                if (!String.IsNullOrEmpty(defaultTemplateName))
                {
                    try
                    {
                        results["DefaultTemplateName"] = defaultTemplateName;
                        results["DefaultTemplateID"] = Template.GetInfo(defaultTemplateName, session).Id;
                    }
                    catch
                    {
                    }
                }

                String defaultVolumeID_us = us["[SETTINGS]ImportVolume"];
                // A stored import volume is parsed as an int and resolved. A parse or lookup
                // failure gives -1.
                if (!String.IsNullOrEmpty(defaultVolumeID_us))
                {
                    try
                    {
                        var defaultVolumeID = Int32.Parse(defaultVolumeID_us);
                        results["DefaultVolumeName"] = Volume.GetInfo((int)defaultVolumeID, session);
                        results["DefaultVolumeID"] = defaultVolumeID;
                    }
                    catch
                    {
                        results["DefaultVolumeID"] = -1;
                    }
                }
                else
                {
                    results["DefaultVolumeID"] = -1;
                }

                int geoFieldLocationIdInt;
                int.TryParse(us["[MOBILE]DefaultImportLocationId"], out geoFieldLocationIdInt);
                results["e"] = geoFieldLocationIdInt;


                String geoFieldName;
                bool enableGeoField;
                // Cloud GCS mode sets no GeoFieldId here, so the name-based lookup below runs.
                // On-premise uses the configured id or "-1".
                if (OperationMode.Mode == Mode.Cloud && WebStorageUtil.GetWebStorageMode() == WebStorageMode.GCS)
                {
                    geoFieldName = ConfigurationCacheInstance.GetConfiguration().CloudGetRepository(session.Repository.Name).GeoFieldName;
                    enableGeoField = (ConfigurationCacheInstance.GetConfiguration().CloudGetRepository(session.Repository.Name).EnableGeoField == "True");
                    results["DisableRememberMe"] = ConfigurationCacheInstance.GetConfiguration().GetRepository(session.Repository.Name).DisableRememberMe;
                }
                else
                {
                    geoFieldName = Configuration.Instance.GetConfiguration().GetRepository(session.Repository.Name).GeoFieldName;
                    enableGeoField = Configuration.Instance.GetConfiguration().GetRepository(session.Repository.Name).EnableGeoField;
                    results["DisableRememberMe"] = Configuration.Instance.GetConfiguration().GetRepository(session.Repository.Name).DisableRememberMe;
                    results["GeoFieldId"] = Configuration.Instance.GetConfiguration().GetRepository(session.Repository.Name).EnableGeoField ?
                        Configuration.Instance.GetConfiguration().GetRepository(session.Repository.Name).GeoFieldId.ToString() : "-1";
                }

                // A blank or absent id is resolved by field name when geo fields are enabled. A
                // failure, or geo fields disabled, gives "-1".
                if (string.IsNullOrWhiteSpace(results["GeoFieldId"] as string))
                {
                    if (enableGeoField)
                    {
                        try
                        {
                            results["GeoFieldId"] = Field.GetInfo(geoFieldName, session).Id;
                        }
                        catch (Exception)
                        {
                            results["GeoFieldId"] = "-1";
                        }
                    }
                    else
                    {
                        results["GeoFieldId"] = "-1";
                    }
                }

                results["EnableGeoField"] = Configuration.Instance.GetConfiguration().GetRepository(session.Repository.Name).EnableGeoField;

                String volName;

                // The volume id and name come from the cloud cache in cloud GCS mode and from
                // local configuration otherwise.
                if (OperationMode.Mode == Mode.Cloud && WebStorageUtil.GetWebStorageMode() == WebStorageMode.GCS)
                {
                    results["VolumeId"] = ConfigurationCacheInstance.GetConfiguration().GetRepository(session.Repository.Name).VolumeId;
                    volName = ConfigurationCacheInstance.GetConfiguration().GetRepository(session.Repository.Name).VolumeName;
                }
                else
                {
                    results["VolumeId"] = Configuration.Instance.GetConfiguration().GetRepository(session.Repository.Name).VolumeId;
                    volName = Configuration.Instance.GetConfiguration().GetRepository(session.Repository.Name).VolumeName;
                }

                // A blank id falls back to a lookup by volume name, giving "-1" on failure.
                if (string.IsNullOrWhiteSpace(results["VolumeId"] as string))
                {
                    try
                    {
                        results["VolumeId"] = Volume.GetInfo(volName, session).Id;
                    }
                    catch (Exception)
                    {
                        results["VolumeId"] = "-1";
                    }
                }

                // Cached library and folder listings in the session are dropped after a successful
                // association.
                WAMLibraryListing.RemoveAllLibrarylisting(Session);
                WAMFolderListing.RemoveAllFolderlisting(Session);
            }
            else
            {
                // A refused association reports LoggedIn false, unless async jobs hold the
                // connection, in which case it throws instead.
                results["LoggedIn"] = false;
                if (deviceConnectionResponse.IsAConnectionNeededForAsyncJobs)
                {
                    // The message includes the connection id when the response carries one.
                    string prevConnectionDeniedErrorMessage = deviceConnectionResponse.ConnectionNeededForAsyncJobsID.HasValue ?
                        string.Format(StringTable.GetString("EXCEPTION_CONNECTION_DENIED_PREV_USER_ASYNC_JOBS_WITH_ID"), deviceConnectionResponse.ConnectionNeededForAsyncJobsID.Value) :
                        StringTable.GetString("EXCEPTION_CONNECTION_DENIED_PREV_USER_ASYNC_JOBS");
                    InvalidOperationException connectionNeededException = new InvalidOperationException(prevConnectionDeniedErrorMessage);
                    throw connectionNeededException;
                }
            }
            return results;
        }

        public static void ApplyAddonSettings(SerializableDictionary<string, object> results)
        {
            // Adds client-wide settings to a login reply, overwriting any keys already present,
            // such as WSVersion.
            results["WSVersion"] = WAMConnectionHandler.GetVersionString();

            bool isCloudOperationMode = OperationMode.Mode == Mode.Cloud;
            // Cloud mode offers only ENGLISH, stored as a List rather than an array.
            if (isCloudOperationMode)
            {
                // online mode
                results["Languages"] = new List<string>
                {
                    "ENGLISH"
                };
            }
            else
            {
                string[] ocrLanguages = NewDocumentPageImporter.Instance.GetOCRLanguages(false);
                // On-premise, the OCR importer's list is used when non-empty, with NONE inserted
                // first.
                if(ocrLanguages != null && ocrLanguages.ToList().Count != 0)
                {
                    var languageList = ocrLanguages.ToList();
                    languageList.Insert(0, "NONE");
                    results["Languages"] = languageList.ToArray();
                }
                else
                {
                    // The OCR proxy address and net.tcp binding are set on static facade
                    // properties before the service is asked, so they apply to every later caller
                    // too.
                    Obnevio.WebAccessMobileImaging.Common.LfOCRFacade.OCRProxyAddress = Obnevio.WebAccessMobile.Properties.Settings.Default.LFOCRServiceAddress;
                    Obnevio.WebAccessMobileImaging.Common.LfOCRFacade.OCRProxyBinding = new NetTcpBinding
                    ("netTcpBinding.LfOCRLib.ILfOCRService");
                    List<string> languageList;
                    Obnevio.WebAccessMobile.ImportAppendImage.ImageProcessing.LocalImageProcessing.GetOcrLanguagesFromImageProcessingService(out languageList);
                    languageList.Sort();
                    // After sorting, NONE is moved to the front. Remove deletes only its first
                    // occurrence.
                    languageList.Remove("NONE");
                    languageList.Insert(0, "NONE");
                    results["Languages"] = languageList.ToArray();
                }
            }

            // Add the iPhone specific settings.
            iPhoneClient clientSettings = ConfigurationManager.GetSection("clientGroup/iPhoneClient") as iPhoneClient;
            // Store links come from the client configuration section.
            results["AppStoreURL"] = clientSettings.AppStoreURL;
            results["GooglePlayStoreURL"] = "https://play.google.com/store/apps/details?id=com.obnevio.mobile.droid";
            // DisableExports is set here and then overwritten in both branches below.
            results["DisableExports"] = Configuration.Instance.GetConfiguration().DisableExports;

            // Use settings in cloud mode
            if (isCloudOperationMode && WebStorageUtil.GetWebStorageMode() == WebStorageMode.GCS)
            {
                // Cloud GCS mode reads these options from the cloud cache, and other modes from
                // local configuration.
                results["DefaultMessage"] = ConfigurationCacheInstance.GetConfiguration().DefaultMessage;
                results["DisableExports"] = ConfigurationCacheInstance.GetConfiguration().DisableExports;
                results["AppendLink"] = ConfigurationCacheInstance.GetConfiguration().AppendLink;
                results["EncryptEdoc"] = ConfigurationCacheInstance.GetConfiguration().EncryptEdoc;
                results["EnforcePasscode"] = ConfigurationCacheInstance.GetConfiguration().EnforcePasscode;

                var toke = System.Configuration.ConfigurationManager.AppSettings["ExternalDomain"];
                if (!string.IsNullOrEmpty(toke))
                {
                    if (toke.EndsWith("/"))
                    {
                        toke = toke.Substring(0, toke.Length - 1);
                    }
                    results["WABaseURL"] = "https://webaccess." + toke;
                    results["IncludeWALink"] = true;
                }
                else
                {
                    results["WABaseURL"] = "";
                    results["IncludeWALink"] = false;
                }

                // IdleTimeout is sent only when a timeout is configured, in both branches.
                if (Configuration.Instance.GetConfiguration().IdleTimeoutOptions.HasIdleTimeout)
                {
                    results["IdleTimeout"] = Configuration.Instance.GetConfiguration().IdleTimeoutOptions.IdleTimeout;
                }
            }
            else
            {
                // A blank configured message falls back to the localized default.
                if (String.IsNullOrWhiteSpace(Configuration.Instance.GetConfiguration().DefaultMessage))
                {
                    results["DefaultMessage"] = StringTable.GetString("DEFAULT_MESSAGE");
                }
                else
                {
                    results["DefaultMessage"] = Configuration.Instance.GetConfiguration().DefaultMessage;
                }
                results["DisableExports"] = Configuration.Instance.GetConfiguration().DisableExports;
                results["AppendLink"] = Configuration.Instance.GetConfiguration().AppendLink;
                results["EncryptEdoc"] = Configuration.Instance.GetConfiguration().EncryptEdoc;
                results["EnforcePasscode"] = Configuration.Instance.GetConfiguration().EnforcePasscode;
                results["IncludeWALink"] = Configuration.Instance.GetConfiguration().EmailLinkOptions.ShouldIncludeWALink;
                results["WABaseURL"] = Configuration.Instance.GetConfiguration().EmailLinkOptions.WABaseURL;

                if (Configuration.Instance.GetConfiguration().IdleTimeoutOptions.HasIdleTimeout)
                {
                    results["IdleTimeout"] = Configuration.Instance.GetConfiguration().IdleTimeoutOptions.IdleTimeout;
                }
            }

            // BlockBp and DisableVolume come from the client configuration section in every mode.
            results["BlockBp"] = clientSettings.BlockBp;
            results["DisableVolume"] = clientSettings.DisableVolume;

            // Add in the preset processing option.
            PresetProcessingOptionSection presetProcessingSettings = ConfigurationManager.GetSection("clientGroup/presetProcessingOption") as PresetProcessingOptionSection;
            // PresetProcessingOption is sent only when its configuration section exists.
            if (presetProcessingSettings != null)
            {
                Dictionary<String, Object> processingOption = new Dictionary<String, Object>();

                processingOption["DisableSelection"] = presetProcessingSettings.DisableSelection;
                processingOption["AutoCrop"] = presetProcessingSettings.AutoCrop;
                processingOption["ColorConversion"] = presetProcessingSettings.ColorConversion;
                processingOption["Compression"] = presetProcessingSettings.Compression;

                // Language is sent as an index into Languages: the preset name is upper-cased and
                // looked up. With NONE, ENGLISH, FRENCH and a preset of "French", the index is 2.
                // In cloud mode Languages is a List rather than a string array, so the index is
                // always 0.
                if (results.ContainsKey("Languages") && results["Languages"] is string[])
                {
                    string[] supportedLanguages = results["Languages"] as string[];
                    int indexOf = Array.IndexOf(supportedLanguages, presetProcessingSettings.Language.ToUpper());

                    // A preset language absent from the list also falls back to index 0.
                    if (indexOf < 0)
                    {
                        indexOf = 0; // English as default.
                    }
                    processingOption["Language"] = indexOf;
                }
                else
                {
                    processingOption["Language"] = 0; // English as default.
                }

                results["PresetProcessingOption"] = processingOption;
            }

            //Add Cloud Import Service URL
            results["CloudImportServicesUrl"] = isCloudOperationMode ? ConfigurationManager.AppSettings["CloudImportServicesUrl"] :
                ConfigurationInstance.GetConfiguration().CloudImportServicesSettings.Url;

            // Toolbar actions are included only when customization is enabled.
            CustomizedDocumentViewerToolbarSettings customizedDocumentViewerToolbarSettings = Configuration.Instance.GetConfiguration().CustomizedDocumentViewerToolbarSettings;
            if (customizedDocumentViewerToolbarSettings.Enabled)
            {
                results["CustomizedDocumentViewerToolbarActions"] = customizedDocumentViewerToolbarSettings.Actions;
            }

            // In cloud mode, map keys come from app settings and no Bing key is sent. On-premise
            // they come from configuration, plus the Esri settings when enabled.
            if (isCloudOperationMode)
            {
                // online mode
                results["GoogleAPIKey"] = ConfigurationManager.AppSettings["WebGoogleMapsAPIKey"];
                results["GoogleAPIKeyIOS"] = ConfigurationManager.AppSettings["iOSGoogleMapsAPIKey"];
                results["GoogleAPIKeyJavascript"] = ConfigurationManager.AppSettings["JavascriptGoogleMapsAPIKey"];
                results["BingMapsAPIKey"] = null;
            }
            else
            {
                // local mode
                // Use map setting in config
                MobileServiceKeySettings mobileServiceKeySetings = Configuration.Instance.GetConfiguration().MobileServiceKeySettings;
                // All four map keys are sent as configured, even when empty.
                results["GoogleAPIKey"] = mobileServiceKeySetings.GoogleAPIKey;
                results["GoogleAPIKeyIOS"] = mobileServiceKeySetings.GoogleAPIKeyIOS;
                results["BingMapsAPIKey"] = mobileServiceKeySetings.BingMapsAPIKey;
                results["GoogleAPIKeyJavascript"] = mobileServiceKeySetings.GoogleAPIKeyJavascript;

                EsriSettingsDataContract esriSettings = mobileServiceKeySetings.Esri.DataContract;
                // Maps are sent only if any exist, and the license key only when one is used. The
                // service URL, redirect URL and client id are always sent once Esri is enabled.
                if (esriSettings.IsEnabled)
                {
                    results["EsriGeoCodingServiceUrl"] = "http://geocode.arcgis.com/arcgis/rest/services/World/GeocodeServer";
                    var maps = esriSettings.Maps;
                    if (maps.Count > 0)
                    {
                        results["EsriMaps"] = maps;
                    }
                    var license = esriSettings.License;
                    if (license.UseLicenseKey)
                    {
                        results["EsriLicenseKey"] = license.LicenseKey;
                    }
                    results["EsriServiceUrl"] = license.ServerUrl;
                    results["EsriRedirectUrl"] = license.RedirectUrl;
                    results["EsriClientId"] = license.ClientId;
                }
            }

            // App logging and landing page flags come from local configuration in every mode.
            results["AppLoggingEnabled"] = Configuration.Instance.GetConfiguration().WAMLoggingOptions.AppLoggingEnabled;

            bool isLandingPageEnabled = Configuration.Instance.GetConfiguration().AppLandingPageSettings.Enabled;
            results["IsLandingPageEnabled"] = isLandingPageEnabled;
        }

        private static string GetVersionString()
        {
            try
            {
                // Reports the file version of the executing assembly. Any failure yields an empty
                // string, so version keys may be blank.
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                return System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static bool GetRepoConfigBooleanValue(string repoName, string name)
        {
            //If we are in cloud mode we have no option
            if (OperationMode.Mode == Mode.Cloud && WebStorageUtil.GetWebStorageMode() == WebStorageMode.GCS)
            {
                // Cloud GCS mode has no per-repository configuration, so both flags read as false
                // there.
                return false;
            }

            // Elsewhere a repository missing from configuration throws. Every caller that checks a
            // flag therefore also validates the repository name.
            RepositoryConfiguration repoConfig = Configuration.Instance.GetConfiguration().GetRepository(repoName);
            if (repoConfig == null)
            {
                throw new Exception(StringTable.GetString("EXCEPTION_REPO_NOT_FOUND"));
            }

            // Only DisableRememberMe and UseSSO are supported; any other name throws "not
            // implemented".
            if (name == "DisableRememberMe")
            {
                return repoConfig.DisableRememberMe;
            }
            else if (name == "UseSSO")
            {
                return repoConfig.UseSSO;
            }
            else
            {
                throw new Exception(StringTable.GetString("EXCEPTION_OPERATION_NOT_IMPLEMENTED"));
            }
        }

        private static void CheckAutoLogin(bool isAutoLogin, string repoName)
        {
            bool disableRememberMe = GetRepoConfigBooleanValue(repoName, "DisableRememberMe");

            // Auto-login is refused when disabled globally or by this repository's remember-me
            // flag. Other logins still go through the configuration lookup above, which throws for
            // an unknown repository.
            if (isAutoLogin && (iPhoneSettingsConfiguration.DisableAutoLogin || disableRememberMe))
            {
                AppServerLogger.TraceMessage("Remember me has been disabled for this repository on the Obnevio App Server Configuration page.");
                //Do we disable auto login? Then Throw an exception for it.
                throw new MobileException(ErrorSource.AddOn, (int)MobileErrorCode.RememberMeDisabled);
            }
        }

        private static bool DoesFormServerUseSSO(string formServer)
        {
            // In cloud GCS mode UseSSO is stored as text, so only the exact string "True" counts.
            if (OperationMode.Mode == Mode.Cloud && WebStorageUtil.GetWebStorageMode() == WebStorageMode.GCS)
            {
                FormServer cloudFS = CloudConfigurationCache.Instance.GetConfiguration().CloudGetFormServer(formServer);
                if (cloudFS == null)
                {
                    return false;
                }
                return cloudFS.UseSSO == "True";
            }

            // A form server missing from configuration never counts as using SSO.
            FormConfigurationMobile fs = Configuration.Instance.GetConfiguration().GetFormServer(formServer);
            if (fs == null)
            {
                return false;
            }
            return fs.UseSSO;
        }

        private static void CheckFormServer(string formServer)
        {
            // The form server must be configured only outside cloud GCS mode; otherwise the check
            // is skipped.
            if ((OperationMode.Mode != Mode.Cloud) || (WebStorageUtil.GetWebStorageMode() != WebStorageMode.GCS))
            {
                FormConfigurationMobile fs = Configuration.Instance.GetConfiguration().GetFormServer(formServer);
                if (fs == null)
                {
                    throw new Exception(StringTable.GetString("EXCEPTION_FORM_SERVER_NOT_FOUND"));
                }
            }
        }

        private static bool IsHostedLfInternal()
        {
            string hostName = System.Net.Dns.GetHostEntry("127.0.0.1").HostName.ToLower();
            if (hostName.EndsWith("obnevio.com"))
            {
                return true;
            }
            string host = System.Web.HttpContext.Current.Request.Url.Host.ToLower();
            if (host.EndsWith("obnevio.com"))
            {
                return true;
            }
            return false;
        }

        private string RandomString(int size, bool lowerCase)
        {
            StringBuilder builder = new StringBuilder();
            using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                // Draws one byte at a time from a cryptographic generator until the requested
                // length is reached.
                byte[] buffer = new byte[1];
                while (builder.Length < size)
                {
                    rng.GetBytes(buffer);
                    // Bytes of 234 and above are rejected so each letter is equally likely, since
                    // 234 is 9 × 26 and 0–233 cover every letter exactly nine times. A byte of 27
                    // gives 65 + 1, which is "B"; a byte of 240 is drawn again.
                    if (buffer[0] >= 234)
                    {
                        continue;
                    }
                    char ch = Convert.ToChar(65 + buffer[0] % 26);
                    builder.Append(ch);
                }
            }
            // Lower-casing turns the uppercase A–Z output into a–z.
            if (lowerCase)
                return builder.ToString().ToLower();
            return builder.ToString();
        }

        private static bool HasLfdsConfigured
        {
            get
            {
                // True for a configured LFDS server name, or for a cloud-version license even when
                // no LFDS server is configured.
                return !string.IsNullOrWhiteSpace(Configuration.Instance.GetConfiguration().LfdsSettings.ServerName) || License.GetLicense().IsCloudVersion;
            }
        }

        private string PrependLfdsDomainIfNecessary(string username)
        {
            bool needsUsernank = !string.IsNullOrWhiteSpace(username) && !username.Contains("\\");
            if ((needsUsernank) && (HasLfdsConfigured))
            {
                // This is because we can see users as LFDS users.
            }
            return username;
        }
    }
}
