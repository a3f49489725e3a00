/*
 * Manages the repository connections of each web session. It keeps one persisted repository object
 * per repository name and session in web storage. Users log in through one of several paths: the
 * Windows or claims identity, a connection stored with the authentication service, a user name and
 * password, a directory-server SAML assertion, or a cloud ticket. The repository each session is
 * logged in to is recorded in session info and in an in-process cache. Dictionaries in the shared
 * "<global>" storage map devices, sessions and async jobs to user IDs, so Login can reuse a
 * session's connection or clean it up across sessions. Cookies carry the device, last connection,
 * authentication codes and profile between requests, and MakeConnectionFromAuthCode rebuilds a
 * lost session from them, which AutoReconnect and RunActionWithReconnect use to retry an action
 * once.
 */
namespace Obnevio.WebAccessMobileCommon.Connection;

using LfAuthenticationLib;
using Obnevio.Catalyst.ServiceDiscoveryClient.LfcDns;
using Obnevio.LicenseManager.LMO;
using Obnevio.RepositoryAccess;
using Obnevio.SecurityTokenService;
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobileConfig;
using Obnevio.WebAccessMobileConfig.Configurations;
using TrusteeType = Obnevio.WebAccessMobileConfig.Configurations.TrusteeType;
using Obnevio.WebAccessMobileConfig.Util;
using Obnevio.WebAccessMobileCommon.Interfaces;
using Obnevio.WebAccessMobileCommon.Metadata;
using Obnevio.WebAccessMobileCommon.UserSettings;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileResources;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.SessionState;
using System.Xml;
using static Obnevio.WebAccessMobileCommon.Util.PrometheusMetricsManager;

/// <summary>
/// Each instance serves one session ID and reads and writes that session's web storage. The static
/// fields hold state shared by every session in the process: the device, session and async-job
/// maps, the sharing table and its timer, the logged-in repository cache, and the lock around the
/// authentication service proxy.
/// </summary>
public sealed class WAMConnectionManager
{
    /// <summary>
    /// Supplies the authentication service proxy used to store, fetch and remove serialized
    /// connections and SAML tokens. The property is static and settable, so replacing it changes
    /// the proxy for every later caller in the process.
    /// </summary>
    public static IConnectionServiceProxyFactory AuthenticationServiceFactory { get; set; }

    /// <summary>
    /// Installs the default proxy manager before any static member is used, so
    /// AuthenticationServiceFactory is never null unless a caller later assigns null to it.
    /// </summary>
    static WAMConnectionManager()
    {
        AuthenticationServiceFactory = new WAMConnectionServiceProxyManager();
    }

    /// <summary>
    /// Maps a device ID to the user last logged in from that device. Every constructor call
    /// reassigns this field from the global web storage dictionary of the same name, so the static
    /// methods that read it depend on at least one connection manager having been constructed.
    /// </summary>
    private static IDictionary<string, WAMUserID> _DeviceToLoggedInUser;
    /// <summary>
    /// Maps an ASP.NET session ID to the user logged in on that session. Login adds entries and the
    /// two Remove methods delete them, and the live-session gauge is incremented or decremented
    /// alongside these changes.
    /// </summary>
    private static IDictionary<string, WAMUserID> _SessionToUser;
    /// <summary>
    /// Maps an async job ID to the user whose connection the job runs on.
    /// AssociateAsyncJobWithDeviceConnection adds entries, and Login drops every entry whose user
    /// equals the user who is logging in again.
    /// </summary>
    private static IDictionary<string, WAMUserID> _AsyncJobToUser;

    /// <summary>
    /// Holds a per-user flag keyed case-insensitively by user name under the current culture.
    /// MakeConnection reads it, and a missing entry leaves the flag false.
    /// </summary>
    private static IDictionary<string, bool> _loginTypeCache = new ConcurrentDictionary<string, bool>(StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// Evaluated once when the type is initialized, so a later change to OperationMode.Mode is not
    /// seen here, although several methods below read OperationMode.Mode directly instead.
    /// </summary>
    private static bool CloudMode = OperationMode.Mode == Mode.Cloud;
    static ConcurrentDictionary<string, string> m_repoVersionNum = new ConcurrentDictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
    /// <summary>
    /// Captures three groups of digits, for example "10.4.2" gives the groups 10, 4 and 2.
    /// </summary>
    static Regex m_versionPattern = new Regex(@"(\d+).(\d+).(\d+)");

    /// <summary>
    /// The gauge is null when no metric of this name is registered; every use goes through ?. so
    /// counting is then skipped without an error.
    /// </summary>
    static PrometheusMetrics liveSession_mPerfCount = PrometheusMetricsManager.Instance.TryGetPrometheusMetric("live_sessions_total_count");

    /// <summary>
    /// Reads the account ID from the request indexer, which searches the query string, form,
    /// cookies and server variables, and falls back to the older "customerid" key. Outside an HTTP
    /// context the result is empty; inside one with neither key present, the indexer's null is
    /// returned.
    /// </summary>
    public static string GetCloudAccountId()
    {
        // check first priority, get from request
        string accountId = HttpContext.Current != null ? HttpContext.Current.Request["accountid"] : string.Empty;
        if (!String.IsNullOrEmpty(accountId))
        {
            return accountId;
        }

        // check second priority, legacy, get from request
        accountId = HttpContext.Current != null ? HttpContext.Current.Request["customerid"] : string.Empty;
        return accountId;
    }

    /// <summary>
    /// The key of this manager's web storage and the suffix of every persisted repository key built
    /// by GetPersistedRepository.
    /// </summary>
    public string SessionID { get; internal set; }

    /// <summary>
    /// Per-session storage opened with SessionID; holds the persisted repositories, the auto-logon
    /// flag, the profile name and the sharing keys.
    /// </summary>
    IStateServer m_webStorage;
    /// <summary>
    /// Shared storage opened under the fixed "&lt;global&gt;" key, so every manager in the process
    /// sees the same sharing table and user maps.
    /// </summary>
    IStateServer m_globalWebStorage;
    /// <summary>
    /// One timer per repository name, compared case-insensitively; StartWopiLocksTimer creates
    /// entries on demand and StopWopiLocksTimer removes and disposes them.
    /// </summary>
    ConcurrentDictionary<string, System.Threading.Timer> m_wopiLocksTimers = new ConcurrentDictionary<string, System.Threading.Timer>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards AutoReconnect so that concurrent requests for the same manager run only one
    /// reconnect.
    /// </summary>
    private Web.Util.SingleComputationLock m_reconnectComputationLock;

    /// <summary>
    /// Opens both storages, then loads the sharing table and the three user maps from global
    /// storage into the static fields. The order matters: StartSharingTimer only creates the
    /// process-wide cleanup timer once, and the callback reads _SharingTable, which is assigned
    /// just before.
    /// </summary>
    public WAMConnectionManager(string sessionID)
    {
        SessionID = sessionID;
        m_webStorage = WebStorageUtil.GetWebStorage(SessionID);
        m_globalWebStorage = WebStorageUtil.GetWebStorage("<global>");
        _SharingTable = m_globalWebStorage.GetDictionary<SharingInformation>("SharingTable", true);
        this.m_reconnectComputationLock = new Web.Util.SingleComputationLock();

        StartSharingTimer();
        _DeviceToLoggedInUser = m_globalWebStorage.GetDictionary<WAMUserID>("DeviceToLoggedInUser", true);
        _SessionToUser = m_globalWebStorage.GetDictionary<WAMUserID>("SessionToUser", true);
        _AsyncJobToUser = m_globalWebStorage.GetDictionary<WAMUserID>("AsyncJobToUser", true);

        // The handler is found by its name string through reflection as a private instance method,
        // so renaming it breaks the lookup. It is registered as a weak delegate, so the dispatcher
        // does not keep this manager alive.
        var method = this.GetType().GetMethod("OnConfigurationChange", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        WebAccessMobileCommonConfig.ConfigurationChangeEventDispatcher.Instance.AddWeakDelegate(this, method);
    }

    /// <summary>
    /// Stored in the cached session info keyed by the ASP.NET session ID of the current request,
    /// not by this manager's SessionID. Without a current session, reads return an empty string and
    /// writes are dropped; each write saves the session info at once.
    /// </summary>
    public string LastLoginError
    {
        get
        {
            if (HttpContext.Current?.Session == null)
            {
                return "";
            }
            var sessionInfo = WebAccessMobileSessionInfo.GetCachedSessionInfo(HttpContext.Current.Session.SessionID, false);
            return sessionInfo.LastLoginError;
        }
        set
        {
            if (HttpContext.Current?.Session == null)
            {
                return;
            }
            var sessionInfo = WebAccessMobileSessionInfo.GetCachedSessionInfo(HttpContext.Current.Session.SessionID, false);
            sessionInfo.LastLoginError = value;
            sessionInfo.Save();
        }
    }

    /// <summary>
    /// Cache for GetDefaultRepositoryName; an empty value means the configuration has not been
    /// searched yet or had no default.
    /// </summary>
    string m_defaultrepo = "";
    /// <summary>
    /// Cache for GetDefaultForms, with the same meaning of an empty value.
    /// </summary>
    string m_defaultforms = "";

    /// <summary>
    /// Stored as the text "Yes" or "No" in session storage. A missing value reads as false, and any
    /// other text is parsed by StringUtil.GetBooleanValue with false as the fallback.
    /// </summary>
    public bool IsAutoLoggedOn
    {
        get
        {
            string autoLoggedOn = m_webStorage.GetStorage<string>("AutoLoggedOn").Read();
            if (autoLoggedOn == null)
            {
                return false;
            }
            return StringUtil.GetBooleanValue(autoLoggedOn, false);
        }
        internal set => m_webStorage.GetStorage<string>("AutoLoggedOn").Write(value ? "Yes" : "No");
    }

    /// <summary>
    /// A value of -1 means the license has not been read yet.
    /// </summary>
    static int s_databaseCount = -1;

    /// <summary>
    /// The first read copies the license's database count into s_databaseCount. When the license
    /// has no count, null is returned and the field stays at -1, so the next read asks the license
    /// again. The setter overrides the cached count.
    /// </summary>
    internal static int? DatabaseCount
    {
        get
        {
            if (s_databaseCount < 0)
            {
                if (License.GetLicense().Databases.HasValue == false)
                {
                    return null;
                }
                s_databaseCount = (int)License.GetLicense().Databases;
            }
            return s_databaseCount;
        }
        set
        {
            s_databaseCount = (int)value;
        }
    }

    /// <summary>
    /// Created lazily by ServiceDiscovery on first use and then reused for every lookup of cloud
    /// endpoints.
    /// </summary>
    static LfcDnsAddress s_serviceDiscovery = null;

    /// <summary>
    /// With a value of 2, GetCloudTicketRetryAsync makes up to three attempts in total.
    /// </summary>
    private const int RetryCount = 2;

    /// <summary>
    /// Returns the single process-wide discovery client, creating it on the first call.
    /// </summary>
    public static LfcDnsAddress ServiceDiscovery
    {
        get
        {
            if (s_serviceDiscovery == null)
            {
                s_serviceDiscovery = new LfcDnsAddress();
            }
            return s_serviceDiscovery;
        }
    }

    public static string GetCloudFormsServer(string formsID)
    {
        if (!String.IsNullOrWhiteSpace(formsID))
        {
            return @"http://" + ServiceDiscovery.LfFormsInstallServer(formsID) + "/" + formsID;
        }
        return String.Empty;
    }

    /// <summary>
    /// Resolves the application server for a cloud repository ID through service discovery; unlike
    /// GetCloudLFSName, it does not check the ID for emptiness first.
    /// </summary>
    public static string GetCloudRepoServer(string repoID)
    {
        return ServiceDiscovery.LfRepositoryApplicationServer(repoID);
    }

    /// <summary>
    /// Parses the token as XML, takes the first Assertion element and its first AttributeStatement,
    /// and returns the inner text of the first child whose Name attribute equals name. It returns
    /// null when there is no statement or no match. The children are cast to XmlElement, so the
    /// statement is expected to contain only elements, and a token without an Assertion element
    /// fails with a NullReferenceException.
    /// </summary>
    public static string GetSAMLValueByName(string name, string samlToken)
    {
        XmlDocument xdoc = new XmlDocument();
        xdoc.LoadXml(samlToken);

        XmlNodeList nodelst = ((XmlElement)xdoc.GetElementsByTagName("Assertion")[0]).GetElementsByTagName("AttributeStatement");
        if (nodelst.Count > 0)
        {
            foreach (XmlElement xmlElement in nodelst[0].ChildNodes.Cast<XmlElement>().Where(xmlElement => xmlElement?.GetAttribute("Name") == name))
            {
                return xmlElement.InnerText;
            }
        }
        return null;
    }

    /// <summary>
    /// Reader locks are taken around fetching stored connections and tokens, and writer locks
    /// around storing or removing them, so a removal never overlaps a read through the shared
    /// proxy.
    /// </summary>
    private static readonly ReaderWriterLockSlim m_connectionServiceProxyReadWriteLock = new ReaderWriterLockSlim();
    /// <summary>
    /// In stateless cloud mode the answer comes from the cloud configuration cache; otherwise it
    /// comes from the local configuration. It is true when at least one repository is listed.
    /// </summary>
    public bool HasRepositories()
    {
        if (CloudMode && WebStorageUtil.GetWebStorageMode() == WebStorageMode.Stateless)
        {
            return CloudConfigurationCache.Instance.GetConfiguration().GetRepositories().FirstOrDefault() != null;
        }
        return Configuration.Instance.GetConfiguration().GetRepositories().FirstOrDefault() != null;
    }

    /// <summary>
    /// Replaces the persisted repository of this session with a new WAMRepository built around the
    /// given session and token. The name comes from the session when one is given, otherwise from
    /// the registration. When nothing is persisted under that name, it returns false and changes
    /// nothing. A failure to terminate the old connection is logged and does not stop the
    /// replacement. The ref parameter is updated so that the caller holds the new object.
    /// </summary>
    private bool UpdateRepositoryReference(Session session, RepositoryRegistration repoReg, ref WAMRepository repo, string token)
    {
        string repoName = session != null ? session.Repository.Name : repoReg.Name;
        IPersistedObject<WAMRepository> persistedRepo = GetPersistedRepository(repoName);
        if (persistedRepo.Value == null)
        {
            return false;
        }
        try
        {
            persistedRepo.Value.TerminateConnection();
        }
        catch (Exception ex)
        {
            AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Authentication, null);
        }
        persistedRepo.Value = repo = new WAMRepository(session, repoReg, this.SessionID, token);
        return true;
    }

    /// <summary>
    /// Gives the destination manager its own copy of the source manager's connection. When the
    /// source repository has a token, nothing is cloned: the token is handed back and the method
    /// returns false, so the caller can log in with it instead. Otherwise the source session is
    /// serialized and recreated, then installed in the destination. Because repo is a value
    /// parameter here, the caller's reference is not replaced, which is why Login fetches the
    /// repository again afterwards. Any exception is logged and yields false.
    /// </summary>
    private static bool CloneDatabaseConnection(WAMConnectionManager destCM, WAMConnectionManager sourceCM, WAMRepository repo, out string token)
    {
        token = string.Empty;
        try
        {
            WAMRepository sourceRepo = sourceCM.GetRepositoryByName(repo.Name);
            if (!string.IsNullOrEmpty(sourceRepo.Token))
            {
                token = sourceRepo.Token;
                return false;
            }
            sourceRepo.ClearCache(false);
            if (IsLoggedIn(sourceRepo.Session))
            {
                Session clonedSess = Session.CreateFromSerializedLFConnection(sourceRepo.Session.GetSerializedConnection(10)) as Session;
                if (clonedSess != null)
                {
                    destCM.UpdateRepositoryReference(clonedSess, repo.RepoReg, ref repo, sourceRepo.Token);
                    LoggedInRepo = repo.Name;
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Authentication, null);
        }
        return false;
    }


    //
    // Get the connection management object for the session.
    //
    public static WAMConnectionManager GetConnectionManager(HttpSessionState Session)
    {
        // Every session object carries one connection manager, and this returns that one, so all
        // requests of one ASP.NET session share it.
        return WebAccessMobileSession.GetSessionObject(Session).ConnectionManager;
    }

    //
    // Methods to get and set the l cookies.
    //
    public static string GetMachineTag(HttpRequest Request, HttpResponse Response)
    {
        // Returns the MachineTag cookie from the request, or creates a new GUID tag and sets it on
        // the response for one day. A null request or null response raises a
        // NullReferenceException with the same localized message.
        if (Request == null)
            throw new NullReferenceException(StringTable.GetString("REQUEST_OBJECT_IS_NULL"));

        if (Response == null)
            throw new NullReferenceException(StringTable.GetString("REQUEST_OBJECT_IS_NULL"));

        string machineTag = string.Empty;

        HttpCookie requestCookie = Request.Cookies.Get("MachineTag");
        if (requestCookie == null)
        {
            machineTag = Guid.NewGuid().ToString();
            requestCookie = HttpCookieFactory.GetCookie(Request, "MachineTag", machineTag);
            requestCookie.Expires = DateTime.Now.AddDays(1);
            Response.SetCookie(requestCookie);
        }
        else
        {
            machineTag = requestCookie.Value;
        }

        return machineTag;
    }
    /// <summary>
    /// The LastDevice cookie is URL-decoded and split on commas with empty entries removed, and the
    /// first part is returned. For example, "dev42,1" gives "dev42". Because empty entries are
    /// dropped, a value such as ",1" shifts "1" into the first position.
    /// </summary>
    public static string GetDeviceId(HttpRequest request)
    {
        if (request == null)
            throw new NullReferenceException(StringTable.GetString("REQUEST_OBJECT_IS_NULL"));

        HttpCookie requestCookie = request.Cookies.Get("LastDevice");
        string encodedCookieData = requestCookie != null ? HttpUtility.UrlDecode(requestCookie.Value) : string.Empty;

        string[] parts = encodedCookieData.Split(new String[] { "," }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length > 0)
        {
            return parts[0];
        }
        else
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the second part of the LastDevice cookie as a number, for example 1 for "dev42,1",
    /// or 0 when the cookie has fewer than two parts. A non-numeric part throws a FormatException
    /// from Convert.ToInt16.
    /// </summary>
    public static int GetDeviceType(HttpRequest request)
    {
        if (request == null)
            throw new NullReferenceException(StringTable.GetString("REQUEST_OBJECT_IS_NULL"));

        HttpCookie requestCookie = request.Cookies.Get("LastDevice");
        string encodedCookieData = requestCookie != null ? HttpUtility.UrlDecode(requestCookie.Value) : string.Empty;

        string[] parts = encodedCookieData.Split(new String[] { "," }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length > 1)
        {
            return Convert.ToInt16(parts[1]);
        }
        else
        {
            return 0;
        }
    }

    /// <summary>
    /// Returns the third part of the LastDevice cookie. Login writes only the device ID and type,
    /// so for cookies written there this returns an empty string.
    /// </summary>
    public static string GetDeviceName(HttpRequest request)
    {
        if (request == null)
            throw new NullReferenceException(StringTable.GetString("REQUEST_OBJECT_IS_NULL"));

        HttpCookie requestCookie = request.Cookies.Get("LastDevice");
        string encodedCookieData = requestCookie != null ? HttpUtility.UrlDecode(requestCookie.Value) : string.Empty;

        string[] parts = encodedCookieData.Split(new String[] { "," }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length > 2)
        {
            return parts[2];
        }
        else
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the value of the cookie named exactly "LastUsername", or an empty string when the
    /// request has none.
    /// </summary>
    public static string GetLastUsername(HttpRequest Request, string database)
    {
        if (Request == null)
            throw new NullReferenceException(StringTable.GetString("REQUEST_OBJECT_IS_NULL"));

        string username = string.Empty;

        HttpCookie requestCookie = Request.Cookies.Get("LastUsername");
        if (requestCookie != null)
        {
            username = requestCookie.Value;
        }

        return username;
    }

    // Check if user-device-credential has a session
    private static bool UserSessionExists(WAMUserID user, out string sessionId)
    {
        // Scans every session entry and returns the first one whose user equals the given user.
        // The hash codes are compared first as a cheap filter before the equality operator. When
        // several sessions match, the one found first depends on the dictionary's enumeration
        // order.
        foreach (KeyValuePair<string, WAMUserID> item in _SessionToUser)
        {
            if (item.Value != null && (item.Value.GetHashCode() == user.GetHashCode()) && item.Value == user)
            {
                sessionId = item.Key;
                return true;
            }
        }
        sessionId = null;
        return false;
    }

    // Clean up global object when session has timed out
    public static void RemoveCachedSessionInfo(string _sessionId)
    {
        // Removes the session entry and also the device entry of that session's user. The gauge is
        // decremented only when the session was present, so calling this twice for one session
        // counts it once.
        WAMUserID _userId = null;
        bool found = _SessionToUser.TryGetValue(_sessionId, out _userId);
        if (found)
        {
            _SessionToUser.Remove(_sessionId);
            liveSession_mPerfCount?.Decrement();
            if (_userId != null)
                _DeviceToLoggedInUser.Remove(_userId.DeviceID);
        }
    }

    // Clean up global object when log out
    public static void RemoveSessiontoUser(string _sessionId)
    {
        // Unlike RemoveCachedSessionInfo, this keeps the device-to-user entry, so a later Login
        // from the same device still finds the previous user.
        Obnevio.WebAccessMobileCommon.Util.WAMUserID _userId = null;
        bool found = _SessionToUser.TryGetValue(_sessionId, out _userId);
        if (found)
        {
            _SessionToUser.Remove(_sessionId);
            liveSession_mPerfCount?.Decrement();
        }
    }

    /// <summary>
    /// Always returns "Public", whatever the request or response hold. LoginInternal passes this
    /// value to MakeConnection, so the stored-connection path there always has a non-empty profile.
    /// </summary>
    public static string GetAuthenticationProfile(HttpRequest Request, HttpResponse Response)
    {
        return "Public";
    }

    /// <summary>
    /// Any profile other than "Public" or "Private", including null, is written as "Public".
    /// MakeConnectionFromAuthCode passes null and so resets the cookie to "Public". The cookie
    /// lasts 30 days, and a null response skips the write.
    /// </summary>
    public static void SetAuthenticationProfile(HttpResponse Response, HttpRequest Request, string profile)
    {
        if (Response == null) { return; }

        string validvalue = profile;
        if (validvalue != "Public" && validvalue != "Private") { validvalue = "Public"; }

        HttpCookie responseCookie = HttpCookieFactory.GetCookie(Request, "AuthProfile", validvalue);
        responseCookie.Expires = DateTime.Now.AddDays(30); // days
        Response.SetCookie(responseCookie);
    }

    /// <summary>
    /// The "G" format writes the enum member name, for example "Private", which GetSecurityMode
    /// compares against later.
    /// </summary>
    public static void SetSecurityMode(HttpResponse response, HttpRequest request, SecurityMode mode)
    {

        if (response == null) return;

        HttpCookie responseCookie = HttpCookieFactory.GetCookie(request, "SecurityProfile", mode.ToString("G"));
        responseCookie.Expires = DateTime.Now.AddDays(30);
        response.SetCookie(responseCookie);
    }

    /// <summary>
    /// Writes the mode name into the AuthProfile cookie, the same cookie that
    /// SetAuthenticationProfile writes and that GetAuthenticationSecurityMode parses back into the
    /// enum.
    /// </summary>
    public static void SetAuthenticationSecurityMode(HttpResponse response, HttpRequest request, SecurityMode mode)
    {
        if (response == null) return;
        HttpCookie responseCookie = HttpCookieFactory.GetCookie(request, "AuthProfile", mode.ToString(), true);
        responseCookie.Expires = DateTime.Now.AddDays(30); // days
        response.SetCookie(responseCookie);
    }

    /// <summary>
    /// Prefers a SecurityProfile cookie already set on this response, and falls back to the request
    /// cookie. Only "Private" and "None" are returned as they are; "Public", any other text or a
    /// missing cookie all give "None". The response parameter is dereferenced without a null check.
    /// </summary>
    public static string GetSecurityMode(HttpRequest request, HttpResponse response)
    {
        if (request == null)
            throw new NullReferenceException(StringTable.GetString("REQUEST_OBJECT_IS_NULL"));

        // try to get from response from a new cookie
        HttpCookie responseCookie = response.Cookies.Get("SecurityProfile");
        if (responseCookie == null || string.IsNullOrEmpty(responseCookie.Value))
        {
            // Reading a missing cookie through Response.Cookies adds an empty cookie to the
            // response; removing it keeps that empty cookie from being sent back to the client.
            response.Cookies.Remove("SecurityProfile");
            responseCookie = request.Cookies.Get("SecurityProfile");
        }

        if (responseCookie != null)
        {
            if (responseCookie.Value == SecurityMode.Private.ToString("G") || responseCookie.Value == SecurityMode.None.ToString("G"))
            {
                return responseCookie.Value;
            }
        }

        return SecurityMode.None.ToString("G");
    }

    /// <summary>
    /// The configured cookie mode decides the result. Only AnyProfile reads the AuthProfile cookie,
    /// first from the response and then from the request, and parses it with Enum.TryParse, which
    /// is case-sensitive and also accepts numeric text. Text that does not parse gives None, and an
    /// unrecognized configured mode gives Public.
    /// </summary>
    public static SecurityMode GetAuthenticationSecurityMode(HttpRequest request, HttpResponse response)
    {
        if (request == null)
            throw new NullReferenceException(StringTable.GetString("REQUEST_OBJECT_IS_NULL"));

        CookieAuthenticationMode cookiemode = Configuration.Instance.GetConfiguration().CookieAuthenticationMode;
#pragma warning disable CS0618 // nativeOnly and dualCookie values are deprecated. Not removing for backwards compatibility.
        switch (cookiemode)
        {
            case CookieAuthenticationMode.AnyProfile:
                {
                    HttpCookie requestCookie = response.Cookies.Get("AuthProfile");
                    if (requestCookie == null || string.IsNullOrEmpty(requestCookie.Value))
                    {
                        // As in GetSecurityMode, this removes the empty cookie that reading from
                        // the response collection created, so the empty cookie is not sent.
                        response.Cookies.Remove("AuthProfile");
                        requestCookie = request.Cookies.Get("AuthProfile");
                    }
                    if (requestCookie != null && Enum.TryParse<SecurityMode>(requestCookie.Value, out var result))
                    {
                        return result;
                    }
                    return SecurityMode.None;
                }
            case CookieAuthenticationMode.PublicOnly:
                {
                    return SecurityMode.Public;
                }
            case CookieAuthenticationMode.PrivateOnly:
                {
                    return SecurityMode.Private;
                }
            case CookieAuthenticationMode.Disabled:
                {
                    return SecurityMode.None;
                }
            default:
                {
                    return SecurityMode.Public;
                }
        }
#pragma warning restore CS0618
    }

    /// <summary>
    /// Parses the LastConnection cookie, which Login and MakeConnection write as
    /// "server,repository" with an optional ",directoryServer,realm". At least two parts are needed
    /// for a true result. The directory values are set only when four or more parts are present, so
    /// "srv,Main,dir" gives the server and repository with null directory values.
    /// </summary>
    public static bool GetLastConnectionDetails(HttpContext context, out string server, out string repo, out string lfdsServer, out string lfdsRealm)
    {
        if (context?.Request == null)
            throw new NullReferenceException(StringTable.GetString("REQUEST_OBJECT_IS_NULL"));
        server = repo = lfdsServer = lfdsRealm = null;

        var requestCookie = context.Request.Cookies.Get("LastConnection");
        var encodedCookieData = requestCookie == null ? null : HttpUtility.UrlDecode(requestCookie.Value);
        if (string.IsNullOrEmpty(encodedCookieData))
            return false;

        var parts = encodedCookieData.Split(new String[] { "," }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return
            false;

        server = parts[0];
        repo = parts[1];

        lfdsServer = parts.Length > 3 ? parts[2] : null;
        lfdsRealm = parts.Length > 3 ? parts[3] : null;

        return true;
    }

    /// <summary>
    /// The instance GUID is read before the lock is taken. A thread that waited on the lock can
    /// then see that another thread already replaced that instance and logged it in. The reconnect
    /// forces a new repository object, which destroys the old one, and rebuilds its session from
    /// the stored authentication code. If no session can be rebuilt, the new repository stays
    /// without a session. An empty repoName throws from GetRepositoryByName before any locking.
    /// </summary>
    public void AutoReconnect(string repoName, HttpContext context)
    {
        // The repository is replaced inside the synchronized section. A thread that waited there
        // skips the reconnect when another thread has already replaced the repository it found
        // and logged it in.
        Guid lostInstance = GetRepositoryByName(repoName).InstanceGuid;
        Func<bool> computePrecondition = () =>
        {
            WAMRepository current = GetRepositoryByName(repoName);
            return current.InstanceGuid != lostInstance && WAMConnectionManager.IsLoggedIn(current);
        };
        Action reconnect = () =>
        {
            WAMRepository repo = GetNewRepositoryByName(repoName);
            WAMConnectionManager.MakeConnectionFromAuthCode(repo);
            LoggedInRepo = repoName;
            repo.ClearCache(true);
        };
        // Synchronize these connections so that only one would attempt a reconnect.
        // This prevents inundation of async jobs causing one entry to be opened and
        // then closed multiple times due to inter-thread conflicts.
        this.m_reconnectComputationLock.Synchronize(computePrecondition, reconnect);
    }

    /// <summary>
    /// Runs the action once, and on one of three kinds of connection failure reconnects and runs it
    /// a second time. It returns true only when a reconnect happened and the second run completed.
    /// It returns false when the first run succeeded, and a failure of the second run propagates to
    /// the caller. The failures are an InvalidOperationException with the localized
    /// EIC_NOT_IDENTIFIED message, any ConnectionException, and a repository exception that is a
    /// NoConnectionException or carries error code 9037 or 9067. Code 9067 is the one
    /// GetRepositoryByName throws for an empty name, and 9037 is the one MakeConnectionFromAuthCode
    /// throws.
    /// </summary>
    public static bool RunActionWithReconnect(string repoName, HttpContext context, Action action)
    {
        WAMConnectionManager cm = WAMConnectionManager.GetConnectionManager(context.Session);
        try
        {
            action.Invoke();
        }
        catch (InvalidOperationException ex)
        {
            if (ex.Message == StringTable.GetErrorString("EIC_NOT_IDENTIFIED"))
            {
                cm.AutoReconnect(repoName, context);
                action.Invoke();
                return true;
            }
            else
            {   // Any other exceptions are unexpected. Throwing.
                throw;
            }
        }
        catch (ConnectionException)
        {
            cm.AutoReconnect(repoName, context);
            action.Invoke();
            return true;
        }
        catch (ObnevioRepositoryException ex)
        {
            if (ex is NoConnectionException || ex.ErrorCode == 9037 || ex.ErrorCode == 9067)
            {
                cm.AutoReconnect(repoName, context);
                action.Invoke();
                return true;
            }
            else
            {
                throw;
            }
        }

        return false;
    }


    /// <summary>
    /// Returns the raw cloud configuration entry and is used only in cloud mode; outside it the
    /// result is null. An empty name selects the account's only repository when exactly one exists.
    /// Otherwise the first entry whose name matches case-insensitively is returned, or null.
    /// </summary>
    public static ConfigurationStorage.ConfigurationModel.Repository CloudGetRepositoryConfiguration(string repository)
    {
        if (OperationMode.Mode == Mode.Cloud)
        {
            var repoList = CloudConfigurationCache.Instance.GetConfiguration().CloudGetRepositories(WAMConnectionManager.GetCloudAccountId());
            if (String.IsNullOrEmpty(repository) && repoList.Count() == 1)
            {
                return repoList[0];
            }
            else
            {
                foreach (var c in repoList)
                {
                    if (String.Compare(repository, c.Name, true) == 0)
                    {
                        return c;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// In cloud mode, the string fields of the cloud entry are mapped onto a repository
    /// configuration object. Flags become true only for the exact text "True", so "true" gives
    /// false. A list type other than "Allow" becomes Deny, and a trustee type other than the exact
    /// ObnevioTrustee text becomes WindowsTrustee. The trustee list is a deferred LINQ projection,
    /// so it is rebuilt each time it is enumerated. Outside cloud mode the local configuration
    /// entry is returned by the same empty-name and case-insensitive name rules.
    /// </summary>
    public static IRepositoryConfiguration GetRepositoryConfiguration(string repository)
    {
        if (OperationMode.Mode == Mode.Cloud)
        {
            var repoList = CloudConfigurationCache.Instance.GetConfiguration().CloudGetRepositories(WAMConnectionManager.GetCloudAccountId());
            if (string.IsNullOrEmpty(repository) && repoList.Count() == 1)
            {
                var cloudRepoConfig = new Obnevio.WebAccessMobileConfig.Configurations.IRepository()
                {
                    ServerName = repoList[0].Server,
                    RepositoryName = repoList[0].Name,
                    Default = repoList[0].Default == "True",
                    UseSSL = repoList[0].UseSSL == "True",
                    UseSSO = repoList[0].UseSSO == "True",
                };
                cloudRepoConfig.VolumeId = repoList[0].VolumeId ?? "";
                cloudRepoConfig.VolumeName = repoList[0].VolumeName ?? "";
                cloudRepoConfig.DefaultDomain = repoList[0].DefaultDomain;
                cloudRepoConfig.DisableRememberMe = repoList[0].DisableRememberMe == "True";
                cloudRepoConfig.EnableGeoField = repoList[0].EnableGeoField == "True";
                cloudRepoConfig.GeoFieldId = repoList[0].GeoFieldId ?? "";
                cloudRepoConfig.GeoFieldName = repoList[0].GeoFieldName ?? "";
                cloudRepoConfig.TrusteeListType = repoList[0].TrusteeListType == "Allow" ? ListType.Allow : ListType.Deny;
                cloudRepoConfig.ITrusteeList = repoList[0].TrusteeList?.Select(item => new Obnevio.WebAccessMobileConfig.Configurations.ITrustee()
                {
                    TrusteeName = item.TrusteeName,
                    TrusteeType = item.TrusteeType == "ObnevioTrustee" ? TrusteeType.ObnevioTrustee : TrusteeType.WindowsTrustee,
                });
                return cloudRepoConfig;
            }
            else
            {
                foreach (var c in repoList)
                {
                    if (String.Compare(repository, c.Name, true) == 0)
                    {
                        var cloudRepoConfig = new Obnevio.WebAccessMobileConfig.Configurations.IRepository()
                        {
                            ServerName = c.Server,
                            RepositoryName = c.Name,
                            Default = c.Default == "True",
                            UseSSL = c.UseSSL == "True",
                            UseSSO = c.UseSSO == "True",
                        };
                        cloudRepoConfig.VolumeId = c.VolumeId ?? "";
                        cloudRepoConfig.VolumeName = c.VolumeName ?? "";
                        cloudRepoConfig.DefaultDomain = c.DefaultDomain;
                        cloudRepoConfig.DisableRememberMe = c.DisableRememberMe == "True";
                        cloudRepoConfig.EnableGeoField = c.EnableGeoField == "True";
                        cloudRepoConfig.GeoFieldId = c.GeoFieldId ?? "";
                        cloudRepoConfig.GeoFieldName = c.GeoFieldName ?? "";
                        cloudRepoConfig.TrusteeListType = c.TrusteeListType == "Allow" ? ListType.Allow : ListType.Deny;
                        cloudRepoConfig.ITrusteeList = c.TrusteeList?.Select(item => new Obnevio.WebAccessMobileConfig.Configurations.ITrustee()
                        {
                            TrusteeName = item.TrusteeName,
                            TrusteeType = item.TrusteeType == "ObnevioTrustee" ? TrusteeType.ObnevioTrustee : TrusteeType.WindowsTrustee,
                        });
                        return cloudRepoConfig;
                    }
                }
            }
        }
        else
        {
            var repositories = Configuration.Instance.GetConfiguration().GetRepositories();
            if (string.IsNullOrEmpty(repository) && repositories.Count() == 1)
            {
                // An empty or null name with exactly one configured repository selects that
                // repository; with several, the loop below compares the empty name against each
                // name and normally finds none.
                return repositories.First();
            }
            else
            {
                foreach (var r in repositories)
                {
                    if (String.Compare(repository, r.RepositoryName, true) == 0)
                    {
                        return r;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Reads the repository recorded for the current HTTP session, so it needs a current
    /// HttpContext with a session; the instance's own SessionID is not used.
    /// </summary>
    public string GetLoggedInRepositoryName()
    {
        return WAMConnectionManager.LoggedInRepo;
    }

    /// <summary>
    /// Resolves the recorded name through GetRepositoryByName; when nothing is recorded, the empty
    /// name makes that call throw the repository exception with code 9067.
    /// </summary>
    public WAMRepository GetLoggedInRepository()
    {
        return GetRepositoryByName(WAMConnectionManager.LoggedInRepo);
    }

    ///
    /// Return default repository if it exists. Otherwise null if no Default is found in config file
    /// 
    public string GetDefaultRepositoryName(string id)
    {
        // The first configured repository marked Default is cached in m_defaultrepo. In stateless
        // cloud mode the cache is overwritten on every call by the first resource of the given ID
        // that starts with "r-", or by an empty string. For example, the resources "f-9" and "r-3"
        // give "r-3", and an empty id gives an empty result.
        if (string.IsNullOrEmpty(m_defaultrepo))
        {
            foreach (IRepositoryConfiguration r in Configuration.Instance.GetConfiguration().GetRepositories())
            {
                if (r.Default)
                {
                    m_defaultrepo = r.RepositoryName;
                    break;
                }
            }
        }

        if (CloudMode && WebStorageUtil.GetWebStorageMode() == WebStorageMode.Stateless)
        {
            string defaultrepo = String.Empty;

            if (!String.IsNullOrEmpty(id))
            {
                foreach (var resource in Configuration.Instance.GetConfiguration().GetAcsResourcesList(id))
                {
                    if (resource.StartsWith("r-"))
                    {
                        defaultrepo = resource;
                        break;
                    }
                }
            }
            m_defaultrepo = defaultrepo;
        }
        return m_defaultrepo;
    }
    ///
    /// Return default forms server if it exists. Otherwise null if no Default is found in config file
    /// 
    public string GetDefaultForms(string id)
    {
        // Follows the same steps as GetDefaultRepositoryName, but uses the ServerURL of the first
        // default forms server and, in stateless cloud mode, the first resource starting with
        // "f-".
        if (string.IsNullOrEmpty(m_defaultforms))
        {
            foreach (FormConfigurationMobile r in Configuration.Instance.GetConfiguration().GetFormServers())
            {
                if (r.Default)
                {
                    m_defaultforms = r.ServerURL;
                    break;
                }
            }
        }

        if (CloudMode && WebStorageUtil.GetWebStorageMode() == WebStorageMode.Stateless)
        {
            string defaultforms = String.Empty;

            if (!String.IsNullOrEmpty(id))
            {
                foreach (var resource in Configuration.Instance.GetConfiguration().GetAcsResourcesList(id))
                {
                    if (resource.StartsWith("f-"))
                    {
                        defaultforms = resource;
                        break;
                    }
                }
            }
            m_defaultforms = defaultforms;
        }
        return m_defaultforms;
    }

    /// <summary>
    /// Stored in session storage; a missing value reads as an empty string.
    /// </summary>
    public string ProfileName
    {
        get
        {
            string profileName = m_webStorage.GetStorage<string>("ProfileName").Read();
            if (profileName == null)
            {
                return "";
            }

            return profileName;
        }
        internal set => m_webStorage.GetStorage<string>("ProfileName").Write(value);
    }

    /// <summary>
    /// Goes through GetRepositoryByName, so it creates and persists the repository object when none
    /// exists yet, and throws for an empty name.
    /// </summary>
    public RepositoryRegistration GetRepositoryRegistrationByName(string repoName)
    {
        return GetRepositoryByName(repoName).RepoReg;
    }

    /// <summary>
    /// Builds the storage key "WAMRepository/&lt;name&gt;/&lt;session ID&gt;", for example
    /// "WAMRepository/Main/abc". Every path that reads or replaces this session's repository
    /// objects uses this key form, including the static methods that rebuild it from a session ID.
    /// </summary>
    private IPersistedObject<WAMRepository> GetPersistedRepository(string repoName)
    {
        return m_webStorage.GetPersistedObject<WAMRepository>("WAMRepository/" + repoName + "/" + this.SessionID);
    }

    /// <summary>
    /// The result is evaluated lazily, so each enumeration reads storage again. Names with no
    /// stored repository are skipped.
    /// </summary>
    private IEnumerable<IPersistedObject<WAMRepository>> GetPersistedRepositories()
    {
        return GetAllKnownRepositories(this.SessionID)
            .Select(repoName => m_webStorage.GetPersistedObject<WAMRepository>("WAMRepository/" + repoName + "/" + this.SessionID))
            .Where(obj => obj.Value != null);
    }
    // This method will first retrieve the repository based name, then try to make a connection if required. 
    // The method takes in a LoginCredentials object which would provide the user name, password if the user chooses
    // to login in as a different user. 
    public WAMRepository GetRepositoryByCredentials(LoginCredentials credentials, string username, string deviceid)
    {
        // Reuses the persisted repository when one exists. Otherwise it builds one from the server
        // and repository in the credentials, with TLS off and the credentials' SAML token. A
        // repository exception with code 9013 is turned into a standardized NoConnectionException;
        // every other failure is standardized and rethrown as well.
        IPersistedObject<WAMRepository> persistedRepo = GetPersistedRepository(credentials.Repository);
        if (persistedRepo.Value == null)
        {
            try
            {
                RepositoryRegistration repoReg = null;
                repoReg = new RepositoryRegistration(credentials.Server, credentials.Repository);
                repoReg.UseTls = false;
                persistedRepo.Value = new WAMRepository(null, repoReg, this.SessionID, credentials.SamlToken);
            }
            catch (Exception ex)
            {
                if ((ex as ObnevioRepositoryException)?.ErrorCode == 9013)
                {
                    throw ErrorHandler.Standardize(new NoConnectionException(), WAMLoggingOptions.LogLevel.Critical);
                }
                else
                {
                    throw ErrorHandler.Standardize(ex, WAMLoggingOptions.LogLevel.Critical);
                }
            }
        }
        return persistedRepo.Value;
    }

    /// <summary>
    /// Forces GetRepositoryByName to destroy any existing repository object and persist a fresh one
    /// without a session.
    /// </summary>
    public WAMRepository GetNewRepositoryByName(string repoName)
    {
        return GetRepositoryByName(repoName, true);
    }

    /// <summary>
    /// Resolves the cloud repository server through service discovery; an empty name returns an
    /// empty string without a discovery call.
    /// </summary>
    public static string GetCloudLFSName(string repoName)
    {
        if (!String.IsNullOrEmpty(repoName))
        {
            return ServiceDiscovery.LfRepositoryApplicationServer(repoName);
        }
        return String.Empty;
    }

    /// <summary>
    /// Each call returns a new handler bound to the given repository.
    /// </summary>
    public ITag GetTag(WAMRepository repository)
    {
        return new TagHandler(repository);
    }

    // This method will first retrieve the repository based name, then try to make a connection if required. 
    //
    // Because the authentication depends on the RepositoryRegistration objects being created even if there
    // is no connection, we leave that alone after the connection is gone.  The user may still want to log
    // back in, so we keep the name and URL.
    public WAMRepository GetRepositoryByName(string repoName, bool forceNew = false, string username = "", string deviceid = "")
    {
        // An empty name throws the repository exception with code 9067 and the session timeout
        // message; RunActionWithReconnect treats that code as a reason to reconnect.
        if (string.IsNullOrEmpty(repoName))
        {
            throw new ObnevioRepositoryException(9067, StringTable.GetString("SESSION_TIMEOUT"));
        }
        IPersistedObject<WAMRepository> persistedRepo = GetPersistedRepository(repoName);
        // A new object is built when nothing is stored or when forceNew is set. In both cases a
        // stored object is destroyed first, and a failure while destroying is only logged.
        if (persistedRepo.Value == null || forceNew)
        {
            try
            {
                try
                {
                    WAMRepository curRepo = persistedRepo.Value;
                    if (curRepo != null)
                        curRepo.Destroy();
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Authentication, null);
                }


                RepositoryRegistration repoReg = null;
                if (CloudMode)
                {
                    repoReg = new RepositoryRegistration(GetCloudLFSName(repoName), repoName);
                    repoReg.UseTls = false;
                }
                else
                {
                    // First throws when no configured repository matches case-insensitively; that
                    // failure is caught below and standardized.
                    IRepositoryConfiguration repo = Configuration.Instance.GetConfiguration().GetRepositories().First(c => String.Compare(c.RepositoryName, repoName, StringComparison.InvariantCultureIgnoreCase) == 0);
                    // Ideally the server setting would have port number separately
                    string[] components = repo.ServerName.Split(new char[] { ':' });
                    // A server of the form "host:port" is split on the colon, for example
                    // "srv:8080" gives the host "srv" and port 8080 used for both ports. Without a
                    // colon the registration's default ports apply. A non-numeric port throws a
                    // FormatException, which is standardized below.
                    string server = components[0];
                    if (components.Length > 1)
                    {
                        int port = Convert.ToInt32(components[1]);
                        repoReg = new RepositoryRegistration(server, repoName, port, port) { UseTls = repo.UseSSL };
                    }
                    else
                    {
                        repoReg = new RepositoryRegistration(server, repoName) { UseTls = repo.UseSSL };
                    }

                }

                // The new repository has no session yet; a login path later replaces it through
                // UpdateRepositoryReference.
                persistedRepo.Value = new WAMRepository(null, repoReg, this.SessionID, "");
            }
            catch (Exception ex)
            {
                // Error code 9013 is mapped to a standardized NoConnectionException, and
                // everything else is standardized and rethrown.
                if ((ex as ObnevioRepositoryException)?.ErrorCode == 9013)
                {
                    throw ErrorHandler.Standardize(new NoConnectionException(), WAMLoggingOptions.LogLevel.Critical);
                }
                else
                {
                    throw ErrorHandler.Standardize(ex, WAMLoggingOptions.LogLevel.Critical);
                }
            }
        }
        return persistedRepo.Value;
    }

    //
    // Static meethods to manage multiple repos
    //

    public static List<string> GetAllKnownRepositories(string sessionId)
    {
        // Starts with the names in the session's "KnownRepositories" set and appends each
        // configured repository name not already present. Contains compares case-sensitively, so
        // "Main" and "MAIN" would both be kept.
        IStateServer globalWebStorage = WebStorageUtil.GetWebStorage(sessionId);
        List<string> repoNames = new List<string>();
        foreach (string repo in globalWebStorage.GetSet("KnownRepositories"))
        {
            repoNames.Add(repo);
        }

        foreach (IRepositoryConfiguration r in Configuration.Instance.GetConfiguration().GetRepositories())
        {
            if (!repoNames.Contains(r.RepositoryName))
            {
                repoNames.Add(r.RepositoryName);
            }
        }

        return repoNames;
    }

    /// <summary>
    /// Collects the live sessions of every known repository of the given session and serializes
    /// them as one list. A failure while collecting is logged and the sessions gathered so far are
    /// kept. The result is null when no session was found or when serialization fails.
    /// </summary>
    public static byte[] GetSerializedSessions(string sessionId)
    {
        List<ISession> serializableSessions = new List<ISession>();

        try
        {
            IStateServer webStorage = WebStorageUtil.GetWebStorage(sessionId);
            List<string> allKnown = GetAllKnownRepositories(sessionId);
            IStateServer globalWebStorage = WebStorageUtil.GetWebStorage(sessionId);
            foreach (IStorageCell<WAMRepository> reference in allKnown.Select(repoName => globalWebStorage.GetStorage<WAMRepository>("WAMRepository/" + repoName + "/" + sessionId)))
            {
                WAMRepository incoming = reference.Read();
                if (incoming != null)
                {
                    if (!incoming.IsNullSession())
                    {
                        serializableSessions.Add(incoming.Session);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Authentication, null);
        }

        if (serializableSessions.Count == 0)
        {
            return null;
        }

        try
        {
            return PersistentBase.Serialize(serializableSessions);
        }
        catch (Exception ex)
        {
            AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Authentication, "PersistentBase.Serialize");
        }
        return null;
    }

    /// <summary>
    /// Null or empty input does nothing. Each session is logged out in turn; a failure on one is
    /// logged and the loop continues, while a failure to deserialize the list is logged once.
    /// </summary>
    public static void LogoutSerializedSessions(byte[] serializedSessionList)
    {
        if (serializedSessionList == null || serializedSessionList.Length == 0)
        {
            return;
        }

        try
        {
            var sessionList = PersistentBase.Deserialize<List<Session>>(serializedSessionList);

            foreach (Session repository in sessionList)
            {
                try
                {
                    repository.LogOut();
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Authentication, null);
                    // keep going: leaking a few database connections won't kill us
                }
            }
        }
        catch (Exception ex)
        {
            AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Authentication, "LogoutSerializedSessions");
        }
    }

    /// <summary>
    /// Destroys each stored repository of the session and persists null in its place, then removes
    /// the session's temporary PDF files. One try block covers the whole loop, so the first
    /// exception is logged and skips the remaining repositories and the PDF cleanup.
    /// </summary>
    public static void LogoutSession(string sessionId)
    {
        try
        {
            List<string> allKnown = GetAllKnownRepositories(sessionId);
            IStateServer globalWebStorage = WebStorageUtil.GetWebStorage(sessionId);
            foreach (IPersistedObject<WAMRepository> reference in allKnown.Select(repoName => globalWebStorage.GetPersistedObject<WAMRepository>("WAMRepository/" + repoName + "/" + sessionId)))
            {
                WAMRepository incoming = reference.Value;
                if (incoming != null)
                {
                    incoming.Destroy();
                    reference.Value = null;
                    reference.Persist();
                }
            }
            // remove temp PDF based on user's session id
            TempFileManager.RemoveSessionTempPDF(sessionId);
        }
        catch (Exception ex)
        {
            AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Authentication, "LogoutSession");
        }
    }

    // 
    // Finds a single Olson time zone matching the passed-in UTC and DST offsets.
    // 
    private string FindTimeZoneMatch(Session sess, int utcOffset, int dstOffset)
    {
        // Load the time zone info
        XmlDocument xdoc = new XmlDocument();
        // Looks for a language-specific file such as TimeZones_de.xml, built from the two-letter
        // language code in the string table, and falls back to TimeZones.xml.
        string ct = StringTable.GetString("_TWO_LETTER_ISO_LANGUAGE_STRING");
        string altTimezonePath = HttpContext.Current.Server.MapPath("~/Assets/TimeZones/TimeZones") + "_" + ct + ".xml";
        if (File.Exists(altTimezonePath))
        {
            xdoc.Load(altTimezonePath);
        }
        else
        {
            xdoc.Load(HttpContext.Current.Server.MapPath("~/Assets/TimeZones/TimeZones") + ".xml");
        }
        XmlNodeList xnl_zones = xdoc.SelectNodes("/TimeZones/TimeZone");

        // Find time zones that might match our region's UTC offset and DST state
        string strMatch = null;
        List<string> exactMatches = new List<string>();
        List<string> secondaryMatches = new List<string>();
        foreach (XmlNode xn in xnl_zones)
        {
            var xnav = xn.CreateNavigator();

            var tzName = xnav.GetAttribute("OlsonTZ", "");
            // Offset is parsed as a required integer, so a zone without it throws; a missing DST
            // attribute counts as 0.
            int _utcOffset = Int32.Parse(xnav.GetAttribute("Offset", ""));
            int _dstOffset = 0;
            var dstStr = xnav.GetAttribute("DST", "");
            if (string.IsNullOrEmpty(dstStr) == false)
                _dstOffset = Int32.Parse(dstStr);

            // An exact match agrees on both offsets, while a secondary match agrees only on the
            // UTC offset. For example, zones A (offset X, DST Y) and B (offset X, DST 0) searched
            // with (X, Y) put A in the exact list and B in the secondary list.
            if (_utcOffset == utcOffset && _dstOffset == dstOffset)
            {
                exactMatches.Add(tzName);
            }
            else if (_utcOffset == utcOffset)
            {
                secondaryMatches.Add(tzName);
            }
        }

        // Look up the matching time zone
        if (exactMatches.Count == 1)
        {
            // There's only one Olson time zone name anyway
            strMatch = exactMatches[0];
        }

        // There's a possibility we didn't find a unique match because the web.config calls up a language for which there isn't an XML file.
        // Look up the culture name - whether in the web.config or the browser - to find a more user-specific entry.
        if (strMatch == null)
        {
            // This step runs only when the culture name has a hyphen, for example "en-US". A hit
            // confirms that some exact match is a time zone known to the repository, and the
            // result is still the first exact match.
            var currentCulture = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
            int hyphenPos = currentCulture.IndexOf('-');
            if (hyphenPos >= 0)
            {
                foreach (string olsonName in Obnevio.RepositoryAccess.Repository.GetAllTimeZones(sess))
                {
                    if (exactMatches.Contains(olsonName))
                    {
                        strMatch = exactMatches[0];
                        break;
                    }
                }
            }
        }

        // If we still don't have a match, give up looking for the appropriate daylight savings state & return the first name in the list of names
        if (strMatch == null)
        {
            // The fallback order is the first exact match, then the first match on the UTC offset
            // alone, then the fixed default zone.
            if (exactMatches.Count > 0)
                strMatch = exactMatches[0];
            else if (secondaryMatches.Count > 0)
                strMatch = secondaryMatches[0];
            else
                strMatch = "America/Los_Angeles"; // The Obnevio default
        }

        return strMatch;
    }


    //
    // Checks if user is logged in (Session != null && Session.IsConnected)
    //
    public static bool IsLoggedIn(WAMRepository repo)
    {
        // Null, a repository without a session, or any exception while inspecting the session all
        // count as not logged in, so this never throws.
        if (repo == null)
        {
            return false;
        }
        try
        {
            if (repo.IsNullSession())
            {
                return false;
            }
            return IsLoggedIn(repo.Session);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// All three of these must hold: the session has a repository, it is connected, and it is
    /// authenticated.
    /// </summary>
    public static bool IsLoggedIn(Session sess)
    {
        if (sess?.Repository == null || !sess.IsConnected || !sess.IsAuthenticated)
        {
            return false;
        }
        return true;
    }

    //
    // Gets repository UserSettings for the current user.
    //
    public WAMUserSettings GetLoggedInUserSettings(WebAccessMobileSession WASession)
    {
        // Uses the repository recorded for the current HTTP session and returns its settings
        // through the repository's settings cache.
        WAMRepository repo = GetLoggedInRepository();
        return repo.SettingsCache.GetUserSettings(repo, true);
    }

    // Tries to find a default import volume in the per-user configuration options.
    // Failing that, returns -1.
    //	Assumption: volume IDs are always positive integers
    //
    public int GetVolumeIDStoredInConfig(WebAccessMobileSession WASession)
    {
        // The per-user default import volume is stored as text; for example "12" gives 12, while
        // an empty or non-numeric value gives -1.
        int volID;
        WAMUserSettings userSettings = this.GetLoggedInUserSettings(WASession);
        if (!int.TryParse(userSettings.DefaultImportVolume, out volID))
            return -1;
        return volID;
    }

    // Tries to find a default import volume in the per-user configuration options.
    // Failing that, returns -1.
    //	Assumption: volume IDs are always positive integers
    //
    public int GetVolumeIDStoredInConfig(WAMRepository repo)
    {
        // Does the same as the overload above, but uses the given repository instead of the
        // logged-in one.
        int volID;
        WAMUserSettings userSettings = repo.SettingsCache.GetUserSettings(repo, true);
        if (!int.TryParse(userSettings.DefaultImportVolume, out volID))
            return -1;
        return volID;
    }


    /// <summary>
    /// Obtains a cloud ticket session key and SAML token for the given credentials, retrying transient failures.
    /// </summary>
    /// <param name="credentials">client credentials</param>
    /// <param name="acsServerEndPoint">Access Control server endpoint</param>
    /// <returns></returns>
    public static async Task<Tuple<string, string>> GetCloudTicketRetryAsync(LoginCredentials credentials, string acsServerEndPoint)
    {
        // Traced with RetryCount 2: the first transient failure sets the counter to 1 and waits 1
        // second, the second sets it to 2 and waits 2 seconds, and the third sets it to 3 and
        // rethrows. A CloudSessionException expects an int StatusCode in its Data. A 401 or 403 is
        // rethrown at once, unless the retry limit has already been reached, in which case it is
        // rethrown by the check before it.
        int currentRetry = 0;

        for (; ; )
        {
            try
            {
                Tuple<string, string> ticket = await GetCloudTicket(credentials, acsServerEndPoint);

                return new Tuple<string, string>(ticket.Item1, ticket.Item2);
            }
            catch (CloudSessionException e)
            {
                // transient error - fail when retry hits the limit.
                if (++currentRetry > RetryCount)
                {
                    throw;
                }

                //400: Bad Request
                //401: Unauthorized  //user name or password is incorrect
                //403: Forbidden
                if ((int)e.Data["StatusCode"] == 401 || (int)e.Data["StatusCode"] == 403)
                {
                    AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Debug, AppServerLogger.ErrorType.Authentication);

                    //Authorization has been denied for this request does not retry.
                    throw;
                }
            }
            catch (Exception e)
            {
                AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Debug, AppServerLogger.ErrorType.Authentication);

                if (++currentRetry > RetryCount)
                {
                    throw;
                }
            }
            // The delay grows by one second per attempt, because currentRetry is used as the
            // number of seconds.
            await Task.Delay(new TimeSpan(0, 0, 0, currentRetry)).ConfigureAwait(false); // delay the retry in seconds with progressively increasing length of wait.
        }
    }

    /// <summary>
    /// Requests the ticket synchronously and wraps the session key and SAML token in an already
    /// completed task, so the retry loop's await returns at once and only Task.Delay actually
    /// yields.
    /// </summary>
    private static Task<Tuple<string, string>> GetCloudTicket(LoginCredentials credentials, string endPoint)
    {
        Uri customEndPoint = new Uri(endPoint, UriKind.Absolute);

        CloudTicket cloudSession = CloudTicket.GetTicket(new CloudTicketRequestSettings { AccountId = credentials.AcsAccountId, UserName = credentials.UserName, Password = credentials.Password, CustomEndpoint = customEndPoint });

        return Task.FromResult(new Tuple<string, string>(cloudSession.SessionKey, cloudSession.GetSamlToken()));
    }

    public static bool LoginToACS(LoginCredentials credentials)
    {
        // Checks the trustee first, so a user who is not enabled gets a UserDeniedException before
        // any endpoint is contacted.
        if (!Configuration.Instance.GetConfiguration().AcsSettings.IsTrusteeEnabled(credentials.UserName))
        {
            throw new UserDeniedException();
        }

        string acsServerEndPoint = ServiceDiscovery.Acs();

        // the cloud repo service
        var repoServiceEndPoint = ServiceDiscovery.LfRepositoryApplicationServer(credentials.Repository);
        // Requires credentials.SingleSignOnServer to be set; its server name is replaced with the
        // discovered ACS endpoint.
        credentials.SingleSignOnServer.ServerName = acsServerEndPoint;

        Uri cloudTicketEndPoint = new Uri(ServiceDiscovery.CloudTicketEndpoint(), UriKind.Absolute);

        CloudTicketRequestSettings cloudTicketSettings = new CloudTicketRequestSettings
        {
            AccountId = credentials.AcsAccountId,
            UserName = credentials.UserName,
            Password = credentials.Password,
            CustomEndpoint = cloudTicketEndPoint
        };
        //// retrieve client info from request
        try
        {
            // Copies the client address from the X-Forwarded-For header into the request settings
            // when the header is present.
            var clientAddressString = HttpContext.Current.Request.Headers["X-Forwarded-For"];
            if (!String.IsNullOrEmpty(clientAddressString))
            {
                cloudTicketSettings.ClientAddress = clientAddressString;
            }
            // Blocks on the async retry loop with .Result, so a failure arrives wrapped in an
            // AggregateException and its HResult is checked below.
            var ticket = GetCloudTicketRetryAsync(credentials, ServiceDiscovery.CloudTicketEndpoint()).Result;

            credentials.SessionKey = ticket.Item1;
            credentials.SamlToken = ticket.Item2;
        }
        catch (Exception ex)
        {
            // Only this specific HResult becomes the standardized cloud repository access error;
            // any other failure is logged and the login returns false.
            if (ex.HResult == -2146233088)
            {
                throw ErrorHandler.Standardize(new Exception(StringTable.GetString("CLOUD_REPO_ACCESS_ERROR")), WAMLoggingOptions.LogLevel.Critical);
            }
            else
            {
                AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Authentication, null);
                return false;
            }
        }

        if (String.IsNullOrEmpty(credentials.SamlToken))
        {
            return false;
        }

        // The assertion is cached under "SamlAssertion" in the current session's storage, where
        // GetCachedSamlToken and MakeConnectionFromAuthCode read it later.
        IStateServer storage = WebStorageUtil.GetWebStorage(HttpContext.Current.Session.SessionID);
        storage.GetStorage<string>("SamlAssertion").Write(credentials.SamlToken);

        XmlDocument xdoc = new XmlDocument();
        xdoc.LoadXml(credentials.SamlToken);

        List<string> repoList = new List<string>();
        List<string> formsList = new List<string>();

        // As in GetSAMLValueByName, this uses the first Assertion element and its first
        // AttributeStatement, and fails with a NullReferenceException when the token has no
        // Assertion.
        XmlNodeList nodelst = ((XmlElement)xdoc.GetElementsByTagName("Assertion")[0]).GetElementsByTagName("AttributeStatement");

        if (nodelst.Count > 0)
        {
            // Each role value has the form "<id>:<permission>". For example, "r-12:CreateSession"
            // adds "r-12", while "r-12:Read" adds nothing. A value that starts with "r-" but has
            // no colon throws an IndexOutOfRangeException at parts[1].
            repoList.AddRange(nodelst[0].ChildNodes.Cast<XmlElement>()
                .Where(attribute => attribute.GetAttribute("Name") ==
                                            "http://obnevio.com/identity/claims/catalyst/roles")
                .SelectMany(attribute => attribute.ChildNodes.Cast<XmlElement>(),
                                        (attribute, attributeValue) => attributeValue.InnerText)
                .Select(role => new
                {
                    role = role,
                    parts = role.Split(':')
                })
                .Where(a => a.role.StartsWith("r-"))
                .Select(a => new
                {
                    a,
                    part0 = a.parts[0]
                })
                .Select(a => new
                {
                    a,
                    part1 = a.a.parts[1]
                })
                .Where(a => a.part1 == "CreateSession")
                .Select(a => a.a.part0));


            // Does the same for forms: for example, "f-3:CreateFormsSession" adds "f-3".
            formsList.AddRange(nodelst[0].ChildNodes.Cast<XmlElement>()
                            .Where(attribute => attribute.GetAttribute("Name") ==
                                                        "http://obnevio.com/identity/claims/catalyst/roles")
                            .SelectMany(attribute => attribute.ChildNodes.Cast<XmlElement>(),
                                                    (attribute, attributeValue) => attributeValue.InnerText)
                            .Select(role => new
                            {
                                role = role,
                                parts = role.Split(':')
                            })
                            .Where(a => a.role.StartsWith("f-"))
                            .Select(a => new
                            {
                                a,
                                part0 = a.parts[0]
                            })
                            .Select(a => new
                            {
                                a,
                                part1 = a.a.parts[1]
                            })
                            .Where(a => a.part1 == "CreateFormsSession")
                            .Select(a => a.a.part0));
        }
        else
        {
            return false;
        }

        //set repository
        credentials.Repository = repoList.FirstOrDefault();
        // The repository becomes the first granted repository ID, or null when none is granted;
        // Login returns false for that case. The server is the endpoint discovered for the
        // repository that was requested on entry.
        credentials.Server = repoServiceEndPoint;

        // Only the first forms role is used; the forms server URL is built the same way as in
        // GetCloudFormsServer.
        var firstFormRole = formsList.FirstOrDefault();
        if (!String.IsNullOrWhiteSpace(firstFormRole))
        {
            credentials.FormServer = "http://" + ServiceDiscovery.LfFormsInstallServer(firstFormRole) + "/" + firstFormRole;
        }
        return true;
    }

    /// <summary>
    /// Reads the assertion that LoginToACS or GetSamlTokenbySessionKey cached for the current
    /// ASP.NET session, and returns an empty string when none is cached. It needs a current HTTP
    /// session.
    /// </summary>
    public static string GetCachedSamlToken()
    {
        IStorageCell<string> samlAssertion = WebStorageUtil.GetWebStorage(HttpContext.Current.Session.SessionID).GetStorage<string>("SamlAssertion");
        var samlToken = samlAssertion.Read();

        if (!String.IsNullOrEmpty(samlToken))
        {
            return samlToken;
        }

        return String.Empty;
    }

    /// <summary>
    /// Exchanges a URL-encoded session key for a SAML token and caches the token in the session's
    /// "SamlAssertion" cell. Failures with the one HResult checked here are rethrown; any other
    /// failure is logged and gives an empty string, which is not cached.
    /// </summary>
    public static string GetSamlTokenbySessionKey(string sessionKey)
    {
        string samlToken = "";
        string acsServerEndPoint = ServiceDiscovery.Acs();
        Uri cloudTicketEndPoint = new Uri(ServiceDiscovery.CloudTicketEndpoint(), UriKind.Absolute);

        try
        {
            samlToken = new CloudTicket(HttpUtility.UrlDecode(sessionKey), cloudTicketEndPoint).GetSamlToken();
        }
        catch (Exception e)
        {
            if (e.HResult == -2146233088)
            {
                // preserve the source of the stack trace
                throw;
            }
            else
            {
                AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Authentication, null);
                return string.Empty;
            }
        }

        if (String.IsNullOrEmpty(samlToken))
        {
            return string.Empty;
        }

        IStateServer storage = WebStorageUtil.GetWebStorage(HttpContext.Current.Session.SessionID);
        storage.GetStorage<string>("SamlAssertion").Write(samlToken);

        return samlToken;
    }

    /// <summary>
    /// Parses the roles from the token obtained for the session key: repository IDs with
    /// CreateSession, forms IDs with CreateFormsSession, and the first trustee ID attribute. It
    /// returns false when the assertion has no attribute statement. When the token lookup yields an
    /// empty string, LoadXml throws an XmlException instead of returning false.
    /// </summary>
    public static bool LoginToACS(string accountId, string sessionKey, out List<string> repoList, out List<string> formsList, out string trusteeId)
    {
        // generate saml token from session key
        string samlToken = GetSamlTokenbySessionKey(sessionKey);

        XmlDocument xdoc = new XmlDocument();
        xdoc.LoadXml(samlToken);

        repoList = new List<string>();
        formsList = new List<string>();
        trusteeId = string.Empty;

        XmlNodeList assertionNodeList = ((XmlElement)xdoc.GetElementsByTagName("Assertion")[0]).GetElementsByTagName("AttributeStatement");

        if (assertionNodeList.Count > 0)
        {
            repoList.AddRange(assertionNodeList[0].ChildNodes.Cast<XmlElement>()
                .Where(attribute => attribute.GetAttribute("Name") ==
                                            "http://obnevio.com/identity/claims/catalyst/roles")
                .SelectMany(attribute => attribute.ChildNodes.Cast<XmlElement>(),
                                        (attribute, attributeValue) => attributeValue.InnerText)
                .Select(role => new
                {
                    role = role,
                    parts = role.Split(':')
                })
                .Where(a => a.role.StartsWith("r-"))
                .Select(a => new
                {
                    a,
                    part0 = a.parts[0]
                })
                .Select(a => new
                {
                    a,
                    part1 = a.a.parts[1]
                })
                .Where(a => a.part1 == "CreateSession")
                .Select(a => a.a.part0));


            formsList.AddRange(assertionNodeList[0].ChildNodes.Cast<XmlElement>()
            .Where(attribute => attribute.GetAttribute("Name") ==
                                        "http://obnevio.com/identity/claims/catalyst/roles")
            .SelectMany(attribute => attribute.ChildNodes.Cast<XmlElement>(),
                                    (attribute, attributeValue) => attributeValue.InnerText)
            .Select(role => new
            {
                role = role,
                parts = role.Split(':')
            })
            .Where(a => a.role.StartsWith("f-"))
            .Select(a => new
            {
                a,
                part0 = a.parts[0]
            })
            .Select(a => new
            {
                a,
                part1 = a.a.parts[1]
            })
            .Where(a => a.part1 == "CreateFormsSession")
            .Select(a => a.a.part0));

            // Only the first trustee ID attribute is used; the loop breaks after the first
            // element.
            var trusteAttributeNodeList = assertionNodeList[0].ChildNodes.Cast<XmlElement>().Where(attributeValue => attributeValue?.GetAttribute("Name") == "http://obnevio.com/identity/claims/catalyst/trusteeid");

            foreach (XmlElement xmlElement in trusteAttributeNodeList)
            {
                trusteeId = xmlElement.InnerText;
                break;
            }
        }
        else
        {
            return false;
        }

        return true;
    }

    // This is the version of Login that is used by the controller
    public static bool Login(LoginCredentials credentials, string deviceId, int deviceType, HttpRequest request, HttpResponse response)
    {
        // Only device types 0 and 1 are accepted; anything else throws before any state changes.
        if (deviceType != 0 && deviceType != 1)
        {
            throw new Exception(StringTable.GetString("INVALID_OPERATION_ERROR"));
        }

        bool loggedIn = false;

        // In cloud mode without a SAML token, the ACS login fills in the token, repository and
        // server first. A failed ACS login, or one that grants no repository, ends the login with
        // false.
        if (CloudMode == true && string.IsNullOrEmpty(credentials.SamlToken))
        {
            loggedIn = WAMConnectionManager.LoginToACS(credentials);

            // the user may not have a repository assigned to them
            if (!loggedIn || string.IsNullOrEmpty(credentials.Repository))
            {
                return false;
            }
        }

        loggedIn = false;
        WAMUserID currentUserId = null;

        // Builds the user ID that is compared against the device and session maps. The profile is
        // always "Public", and the single sign-on server is included only when the credentials
        // carry one.
        if (credentials.SingleSignOnServer == null)
            currentUserId = new WAMUserID(deviceId, credentials.UserName, "Public", credentials.Repository, credentials.Password);
        else
            currentUserId = new WAMUserID(deviceId, credentials.UserName, "Public", credentials.Repository, credentials.Password, credentials.SingleSignOnServer);

        var WASession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);

        // Cloud mode builds the repository from the credentials' server and token; otherwise the
        // configured repository is looked up by name. Either way the persisted object is reused
        // when it exists.
        WAMRepository repo = CloudMode ? WASession.ConnectionManager.GetRepositoryByCredentials(credentials, credentials.UserName, deviceId) : WASession.ConnectionManager.GetRepositoryByName(credentials.Repository, false, credentials.UserName, deviceId);
        bool reloggedIn = false;

        // if there is an existing Async Job for this user, cancel it before we proceed.
        // Don't want the user to login with a new device but the previous jobs still going
        if (DoesUserHaveAsyncJob(currentUserId))
        {
            // The matching job IDs are copied into a list before removal, so the dictionary is not
            // changed while it is being enumerated. Only the mappings are dropped here.
            var jobs = _AsyncJobToUser.Keys.Cast<string>().Where((string asyncJobID) => _AsyncJobToUser[asyncJobID].Equals(currentUserId)).ToList();
            foreach (var job in jobs)
                _AsyncJobToUser.Remove(job);
        }

        WAMUserID currentLoggedInUsername = null;
        IRepositoryConfiguration currentRepoConfig = Configuration.Instance.GetConfiguration().GetRepository(repo.Name);
        // The reuse paths below apply only when this device already has a logged-in user and a
        // session exists for a user equal to the one logging in.
        bool found = _DeviceToLoggedInUser.TryGetValue(deviceId, out currentLoggedInUsername);
        if (found)
        {
            string sessionId = null;
            bool sessionFound = UserSessionExists(currentUserId, out sessionId);

            if (sessionFound)
            {
                // Outside cloud mode, a user who logged in through a single sign-on server must
                // still be allowed by the directory-server rules for this repository.
                if (!CloudMode && currentLoggedInUsername.SingleSignOnServer != null && Configuration.Instance.UserLFDSAllowed(credentials.Repository, currentLoggedInUsername.UserName) == false)
                {
                    throw new UserDeniedException();
                }

                if (sessionId == HttpContext.Current.Session.SessionID) // is there an existing session for this user on the current device and current repository? If yes, use it.
                {
                    // Reuse requires the same user name and password; a logged-in repository is
                    // then kept as it is, and a disconnected one falls through to a new login.
                    if ((currentLoggedInUsername.UserName == currentUserId.UserName) && (currentLoggedInUsername.Password == currentUserId.Password))
                    {
                        reloggedIn = true;
                        if (WAMConnectionManager.IsLoggedIn(repo))
                        {
                            LoggedInRepo = repo.Name;
                            loggedIn = true;
                        }
                        else
                        {
                            reloggedIn = false; // user has opened a logout page, which caused the ASP.NET session to be forcelogged out. Reconnect below via connection clone.
                        }
                    }
                }
                else //is there an existing session from a different session for the same user?
                {
                    if ((currentLoggedInUsername.UserName == currentUserId.UserName) && (currentLoggedInUsername.Password == currentUserId.Password))
                    {
                        // In cloud mode or with stateless storage, the other session's repository
                        // cache is only cleared, and loggedIn stays false, so the login continues
                        // with a fresh connection below.
                        if (CloudMode || WebStorageUtil.GetWebStorageMode() == WebStorageMode.Stateless)
                        {
                            WebAccessMobileSession.GetConnectionManager(sessionId).GetRepositoryByName(repo.Name).ClearCache(false);
                        }
                        else
                        {
                            WAMConnectionManager cm = GetConnectionManager(HttpContext.Current.Session);
                            if (WebAccessMobileSession.HasConnectionManager(sessionId))
                            {
                                WAMConnectionManager cmClone = WebAccessMobileSession.GetConnectionManager(sessionId);

                                if (cmClone != null)
                                {
                                    string token;
                                    // Copies the other session's connection into this session's
                                    // manager. When the other repository has a token, no clone is
                                    // made and the token is carried into credentials.SamlToken
                                    // below instead.
                                    loggedIn = CloneDatabaseConnection(cm, cmClone, repo, out token);
                                    repo = cm.GetRepositoryByName(credentials.Repository); // Get the repository joined to this session's connection manager

                                    // Reading the Session property populates it; an exception
                                    // there means the cloned connection cannot be used, and a
                                    // fresh login follows.
                                    try
                                    {
                                        // Get the session to populate it for further action.
                                        var sess = repo.Session;
                                    }
                                    catch
                                    {
                                        loggedIn = false;
                                    }

                                    if (!String.IsNullOrEmpty(token))
                                    {
                                        credentials.SamlToken = token;
                                    }
                                }
                                if (loggedIn)
                                {
                                    LoggedInRepo = repo.Name;
                                }
                            }
                        }
                    }
                }
            }
        }


        // A fresh login happens only when no existing session was reused or cloned.
        if (!reloggedIn && !loggedIn)
        {
            // if the following condtion is met: device A log into repository A as user U, then device log into repository B as user U. the connection DBRef 
            // that belongs to A and B will be added since there is only one new user session created. We need to release the connection when a user log into a new repository.
            if ((!reloggedIn) && (currentLoggedInUsername != null) &&
                currentLoggedInUsername.UserName == currentUserId.UserName &&
                (currentLoggedInUsername.Password == currentUserId.Password))
            {
                // When the device's previous user has the same name and password, the repository
                // is destroyed and every session from the same device is ended. This releases
                // connections held by a previous login to another repository.
                repo.Destroy();
                //close idle sessions which are holding the connections.
                foreach (KeyValuePair<string, WAMUserID> entry in _SessionToUser)
                {
                    // Sessions are matched by device ID. Each one has its logged-in repository
                    // cache cleared before it is ended.
                    if (entry.Value.DeviceID == currentUserId.DeviceID)
                    {
                        WAMConnectionManager.ClearLoggedinRepositoryCache(entry.Key);
                        // isRepoChange is false only for the current session when it is still on
                        // the same repository; every other session of the device is ended as a
                        // repository change.
                        var isRepoChange = entry.Key.Equals(HttpContext.Current.Session.SessionID) && entry.Value.RepoName.Equals(repo.Name) ? false : true;
                        WebAccessMobileSession.SessionEnded(entry.Key, isRepoChange);
                    }
                }
            }

            if (!reloggedIn && !loggedIn)
            {
                string machineTag = WAMConnectionManager.GetMachineTag(request, response);
                WAMConnectionManager cm = GetConnectionManager(HttpContext.Current.Session);
                // Forces a new connection and validates it. The machine tag marks the connection
                // as shareable under that tag, and the profile is always "Public".
                loggedIn = LoginInternal(repo, credentials, WAMLoginOptions.ForceLogin | WAMLoginOptions.ValidateConnection, machineTag, GetAuthenticationProfile(request, response));

                //and store the username in the cookie to auto populate
                if (loggedIn && !string.IsNullOrEmpty(credentials.UserName) && !CloudMode)
                {
                    // The cookie name carries the repository name in upper case, for example
                    // "LastUsername-MAIN", and it is written only for non-cloud logins with a user
                    // name.
                    var cookieName = "LastUsername-" + repo.Name.ToUpper();
                    HttpCookie responseCookie = HttpCookieFactory.GetCookie(request, cookieName, credentials.UserName);
                    responseCookie.Expires = DateTime.Now.AddDays(30);
                    response.SetCookie(responseCookie);
                }
            }
        }

        // login finished, check if login succeed or not. If yes, update the device tag and session id of current user in global storage.
        if (loggedIn && currentUserId != null && HttpContext.Current.Session != null)
        {
            // On success, the device and the current session are both mapped to this user, and the
            // live-session gauge is incremented.
            LoggedInRepo = repo.Name;
            _DeviceToLoggedInUser[deviceId] = currentUserId;
            _SessionToUser[HttpContext.Current.Session.SessionID] = currentUserId;
            liveSession_mPerfCount?.Increment();

            // The LastDevice value is "deviceId,deviceType", for example "dev42,1", URL-encoded
            // with a 10-hour expiry; GetDeviceId and GetDeviceType read it back.
            StringBuilder cookieValue = new StringBuilder();
            cookieValue.Append(deviceId);               // use the device ID as the key to get the user's password
            cookieValue.Append(",");
            cookieValue.Append(deviceType);
            HttpCookie responseCookie = HttpCookieFactory.GetCookie(HttpContext.Current.Request, "LastDevice", HttpUtility.UrlEncode(cookieValue.ToString()));
            responseCookie.Expires = DateTime.Now.AddHours(10);
            response.SetCookie(responseCookie);

            // The LastConnection value is "server,repository", extended with the single sign-on
            // server and realm when a database name is set, in the form GetLastConnectionDetails
            // parses.
            StringBuilder cookieValue2 = new StringBuilder();
            cookieValue2.Append(credentials.Server);    // get the URL to the last connection to the Repository Web Service               
            cookieValue2.Append(",");
            cookieValue2.Append(credentials.Repository);
            if (credentials.SingleSignOnServer != null && credentials.SingleSignOnServer.DatabaseName != null)
            {
                cookieValue2.Append(",");
                cookieValue2.Append(credentials.SingleSignOnServer.ServerName);
                cookieValue2.Append(",");
                cookieValue2.Append(credentials.SingleSignOnServer.DatabaseName);
            }

            HttpCookie responseCookie2 = HttpCookieFactory.GetCookie(HttpContext.Current.Request, "LastConnection", HttpUtility.UrlEncode(cookieValue2.ToString()));
            responseCookie2.Expires = DateTime.Now.AddHours(10);
            HttpContext.Current.Response.SetCookie(responseCookie2);
        }
        else
        {
            // On failure, the device and session mappings are removed and the live-session gauge
            // is decremented.
            _DeviceToLoggedInUser.Remove(deviceId);
            _SessionToUser.Remove(HttpContext.Current.Session.SessionID);
            liveSession_mPerfCount?.Decrement();
        }

        return loggedIn;
    }

    //assume DUX doesn't allow the same user to log in more than once to the same repo from a single client app.
    public void AssociateAsyncJobWithDeviceConnection(string asyncJobID, string deviceId)
    {
        // The device must already be logged in, otherwise an ArgumentException is thrown. The job
        // is then bound to the device's current user. When the job ID was bound to a different
        // user, that old binding is removed before the new one is written.
        if (!_DeviceToLoggedInUser.ContainsKey(deviceId))
        {
            throw new ArgumentException("Trying to associate async job, " + asyncJobID + ", with the connection associated with device, " + deviceId + ", but device not connected.");
        }

        WAMUserID userIDForAsyncJob = _DeviceToLoggedInUser[deviceId];

        // Close the connection the device previously used to start the job of the same ID.
        if ((_AsyncJobToUser.ContainsKey(asyncJobID)) && (!_AsyncJobToUser[asyncJobID].Equals(userIDForAsyncJob)))
        {
            CloseAsyncJobConnectionIfNotInUseex(asyncJobID);
        }

        _AsyncJobToUser[asyncJobID] = userIDForAsyncJob;
    }

    /// <summary>
    /// Does nothing for an empty job ID or a job that is not mapped; otherwise the mapping is
    /// removed.
    /// </summary>
    public static void DissociateAsyncJobFromConnection(string asyncJobID)
    {
        if (string.IsNullOrEmpty(asyncJobID) || _AsyncJobToUser == null || !_AsyncJobToUser.ContainsKey(asyncJobID))
        {
            return;
        }

        CloseAsyncJobConnectionIfNotInUse(asyncJobID);
        return;
    }

    // 
    // Removes the association between a completed async job and its user.
    //
    private void CloseAsyncJobConnectionIfNotInUseex(string asyncJobID)
    {
        // This instance method has the same effect as the static CloseAsyncJobConnectionIfNotInUse
        // below: it removes the mapping when present.
        if (_AsyncJobToUser == null || !_AsyncJobToUser.ContainsKey(asyncJobID))
        {
            return;
        }

        WAMUserID userIDForAsyncJob = _AsyncJobToUser[asyncJobID];
        _AsyncJobToUser.Remove(asyncJobID);
    }

    /// <summary>
    /// Does nothing when the map is not loaded or the job is unknown.
    /// </summary>
    private static void CloseAsyncJobConnectionIfNotInUse(string asyncJobID)
    {
        if (_AsyncJobToUser == null || !_AsyncJobToUser.ContainsKey(asyncJobID))
        {
            return;
        }

        WAMUserID userIDForAsyncJob = _AsyncJobToUser[asyncJobID];
        _AsyncJobToUser.Remove(asyncJobID);
    }

    /// <summary>
    /// The repository is found through the current HTTP session's manager, not through this
    /// instance, using the repository name stored in the user ID. It is destroyed, and the stack
    /// trace is recorded.
    /// </summary>
    private void CloseConnectionIfNotInUse(WAMUserID userID)
    {
        WAMRepository repo = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session).ConnectionManager.GetRepositoryByName(userID.RepoName);
        repo.Destroy();
        AppServerLogger.TraceMessage("ConnectionUsageManager.CloseConnectionIfNotInUse - Connection closed. \n" + Environment.StackTrace);
    }

    // Checks to see if the *same user* has any async jobs.
    private static bool DoesUserHaveAsyncJob(WAMUserID userID)
    {
        // Compares every job's user with Equals and stops at the first match; null entries are
        // skipped.
        if (userID == null || _AsyncJobToUser == null || _AsyncJobToUser.Values == null)
        {
            return false;
        }

        foreach (WAMUserID tempUserID in _AsyncJobToUser.Values)
        {
            if (tempUserID != null && tempUserID.Equals(userID))
            {
                return true;
            }
        }

        return false;
    }


    /// <summary>
    /// An in-process fallback for LoggedInRepo, keyed by session ID. It is consulted only when the
    /// session info has no repository recorded.
    /// </summary>
    static ConcurrentDictionary<string, string> s_loggedinrepoCache = new ConcurrentDictionary<string, string>(); // sessionID to repo name

    /// <summary>
    /// Drops the in-process entry of one session; the value saved in session info is left
    /// unchanged.
    /// </summary>
    public static void ClearLoggedinRepositoryCache(string sessionId)
    {
        string ignored;
        s_loggedinrepoCache.TryRemove(sessionId, out ignored);
    }

    public static bool IsDeny(string username, string domain, bool isSSOLogin, string repo)
    {
        if (String.IsNullOrEmpty(username))
        {
            username = ((WindowsIdentity)HttpContext.Current.User.Identity).Name;
            domain = "";
        }

        if (isSSOLogin)
        {
            bool persistentStorageMode = WebStorageUtil.PersistentStorageMode();
            // In cloud mode with persistent storage, the settings come from the cloud
            // configuration cache; otherwise they come from the local configuration.
            var acsSettings = OperationMode.Mode == Mode.Cloud && persistentStorageMode ? CloudConfigurationCache.Instance.GetConfiguration().AcsSettings : Configuration.Instance.GetConfiguration().AcsSettings;
            if (!acsSettings.AllowTrustees)
            {
                foreach (var tr in acsSettings.GetTrustees())
                {
                    if (string.IsNullOrEmpty(domain))
                    {
                        if (tr.Name == username)
                            throw new Exception(StringTable.GetString("ACCESS_IS_DENIED"));
                    }
                    else
                    {
                        if (tr.Name == domain + "\\" + username)
                            throw new Exception(StringTable.GetString("ACCESS_IS_DENIED"));
                    }
                }
            }
        }
        else
        {
            // A repository without configuration yields null here, and the next line then throws.
            IRepositoryConfiguration config = WAMConnectionManager.GetRepositoryConfiguration(repo);
            var deny_Users = config.TrusteeList.GetTrustees();

            if (config.TrusteeListType == ListType.Deny)
            {
                foreach (var tr in deny_Users)
                {
                    if (string.IsNullOrEmpty(domain))
                    {
                        if (tr.TrusteeName == username)
                            throw new Exception(StringTable.GetString("EXCEPTION_ACCOUNT_BLOCKED_BY_REPO"));
                    }
                    else
                    {
                        if (tr.TrusteeName == domain + "\\" + username)
                            throw new Exception(StringTable.GetString("EXCEPTION_ACCOUNT_BLOCKED_BY_REPO"));
                    }
                }
            }
        }

        return true;
    }

    // Prepares the credentials for the repository, checks the access lists and the license,
    // then makes the connection and records the logged-in repository.
    internal static bool LoginInternal(WAMRepository repo, LoginCredentials credentials, WAMLoginOptions options, string machineTag, string authProfile)
    {
        // Prepares the credentials in a fixed order: default domain, the already-logged-in check,
        // the license check, the application name, user name and domain normalization, then the
        // deny and allow checks. Only then does it connect, apply the organization trustee check
        // for single sign-on, and record the logged-in repository. It returns false for a null
        // repository, or when the repository is already logged in and ForceLogin is not set.
        string userName = credentials.UserName?.Trim();
        if (repo == null)
        {
            return false;
        }

        // Outside cloud mode, TLS and the default domain come from the repository's registration
        // and configuration; a failure while reading the domain is ignored.
        bool useTls = false;
        string defaultDomain = null;
        if (!CloudMode)
        {
            useTls = repo.RepoReg.UseTls;
            RepositoryConfiguration repoConfig = Configuration.Instance.GetConfiguration().GetRepository(repo.Name);
            try
            {
                if (repoConfig != null)
                {
                    defaultDomain = repoConfig.DefaultDomain;
                }
            }
            catch (Exception)
            {
            }
        }

        bool forceLogin = (options & WAMLoginOptions.ForceLogin) == WAMLoginOptions.ForceLogin;
        bool alreadyLoggedIn = IsLoggedIn(repo);
        if (!forceLogin && alreadyLoggedIn)
        {
            return false;
        }

        // A license that is not a cloud version checks the connection against the repository, and
        // any failure there propagates before a connection is made.
        License license = License.GetLicense();
        if (license != null && !license.IsCloudVersion)
        {
            license.CheckConnection(repo);
        }

        string appName = StringTable.GetString("LFMOBILE_8");
        // With a machine tag, the application name becomes, for example, the localized name
        // followed by " [MachineTag=<tag>]", and the license is shared; without one, the license
        // is not shared.
        if (string.IsNullOrEmpty(machineTag))
        {
            credentials.SharedLicense = false;
            credentials.AppName = appName;
        }
        else
        {
            credentials.SharedLicense = true;
            credentials.AppName = string.Format("{0} [MachineTag={1}]", appName, machineTag);
        }

        credentials.Repository = repo.Name;
        if (!CloudMode)
        {
            credentials.Server = repo.RepoReg.ServerName;
        }

        // Cloud logins always count as single sign-on; otherwise a single sign-on server with both
        // a server name and a database name is required.
        bool isSSOLogin = CloudMode;
        if (!isSSOLogin)
        {
            isSSOLogin = credentials.SingleSignOnServer != null
                && !string.IsNullOrEmpty(credentials.SingleSignOnServer.ServerName)
                && !string.IsNullOrEmpty(credentials.SingleSignOnServer.DatabaseName);
        }

        // An empty user name with an empty password means Windows authentication with the
        // request's identity, so both values are cleared.
        if (string.IsNullOrEmpty(userName) && string.IsNullOrEmpty(credentials.Password))
        {
            credentials.UserName = null;
            credentials.Password = null;
            credentials.IsWinAuth = true;
        }
        else if (!isSSOLogin && userName.Contains("\\"))
        {
            // Outside single sign-on, "CORP\ann" becomes the domain CORP and the user ann. A name
            // with more than one backslash, such as "a\b\c", throws INVALID_USERNAME.
            string[] userParts = userName.Split(new char[] { '\\' });
            if (userParts.Length != 2)
            {
                throw new Exception(StringTable.GetString("INVALID_USERNAME"));
            }
            credentials.UserName = userParts[1];
            credentials.Domain = userParts[0];
            credentials.IsWinAuth = true;
        }
        else if (!string.IsNullOrEmpty(defaultDomain))
        {
            // A configured default domain turns a plain user name into a Windows login in that
            // domain.
            credentials.UserName = userName;
            credentials.Domain = defaultDomain;
            credentials.IsWinAuth = true;
        }
        else
        {
            credentials.UserName = userName;
        }

        // IsDeny throws for a denied user, so a denial surfaces as an exception here.
        if (!isSSOLogin && !IsDeny(credentials.UserName, credentials.Domain, isSSOLogin, repo.Name))
        {
            return false;
        }

        if (!CloudMode && credentials.SingleSignOnServer == null)
        {
            string trusteeName;
            if (string.IsNullOrEmpty(credentials.Domain) || string.IsNullOrEmpty(credentials.UserName))
            {
                trusteeName = credentials.IsWinAuth && string.IsNullOrEmpty(credentials.UserName) ? ((WindowsIdentity)HttpContext.Current.User.Identity)?.Name : credentials.UserName;
                if (trusteeName == null)
                {
                    trusteeName = "";
                }
            }
            else
            {
                trusteeName = string.Format("{0}\\{1}", credentials.Domain, credentials.UserName);
            }

            if (!Configuration.Instance.UserAllowed(credentials.Repository, trusteeName))
            {
                throw new UserDeniedException();
            }
        }

        if (!CloudMode)
        {
            try
            {
                credentials.IsSecure = useTls;
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Debug, AppServerLogger.ErrorType.Authentication, null);
            }
        }

        // The session is created and stored through UpdateRepositoryReference inside
        // MakeConnection, so the repository object used below may not be the one this method was
        // given.
        Session sess = MakeConnection(credentials, repo, authProfile);

        if (isSSOLogin && !CloudMode)
        {
            // The organization comes from the SAML namespace claim, or from the credentials when
            // the token lacks it. When that organization disallows trustees, a listed user name
            // matches case-insensitively and the new session is logged out before the exception is
            // thrown.
            string sessionUserName = sess.UserName;
            string organization = GetSAMLValueByName("http://obnevio.com/identity/claims/namespace", credentials.SamlToken);
            organization = string.IsNullOrEmpty(organization) ? credentials.SingleSignOnServer.Organization : organization;
            LfdsSettings.OrganizationNode organizationNode = Configuration.Instance.GetConfiguration().LfdsSettings.Organizations.GetOrganization(organization);
            if (organizationNode != null && !organizationNode.AllowTrustees && sessionUserName != null)
            {
                foreach (LfdsTrustee trustee in organizationNode.GetTrusteeListNode().GetTrustees())
                {
                    if (trustee.Name.ToLower() == sessionUserName.ToLower())
                    {
                        sess.LogOut();
                        throw new Exception(StringTable.GetString("EXCEPTION_ACCOUNT_BLACKLISTED"));
                    }
                }
            }
        }

        // Clears the repository's cached data so that the new connection starts without values
        // from before the login.
        repo.ClearCache(false);

        // For auto-login, if the current session's logged-in repository is this one but its
        // session is disconnected, it is replaced with the new session. Failures are logged and do
        // not undo the login.
        if (credentials.IsAutoLogin && sess != null)
        {
            try
            {
                WAMConnectionManager cm = GetConnectionManager(HttpContext.Current?.Session);
                WAMRepository currentRepo = cm.GetLoggedInRepository();
                Session currentSession = currentRepo?.Session;
                if (currentRepo != null && currentRepo.Name == repo.Name && currentSession != null && !currentSession.IsConnected)
                {
                    cm.UpdateRepositoryReference(sess, currentRepo.RepoReg, ref repo, repo.Token);
                }
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Authentication, null);
            }
        }

        // Records the repository name from the registration as the session's logged-in repository,
        // on top of any recording MakeConnection did.
        LoggedInRepo = repo.RepoReg.Name;
        return true;
    }

    // Rebuilds the repository session from the stored authentication code cookie or, in cloud mode,
    // from the cached SAML assertion.
    internal static Session MakeConnectionFromAuthCode(WAMRepository repo)
    {
        // Outside cloud mode, the session is rebuilt from the repository's "AuthCode-<NAME>"
        // cookie, or from "SamlAuthCode" when that cookie is missing. In cloud mode, it is rebuilt
        // from the SAML assertion cached in session storage. Whatever is rebuilt replaces the
        // persisted repository and becomes the logged-in repository. It returns null when no
        // cookie, code, stored connection or cached assertion is available.
        bool loginToCloud = OperationMode.Mode == Mode.Cloud;
        Session sess = null;
        WAMConnectionManager cm = GetConnectionManager(HttpContext.Current.Session);

        if (!loginToCloud)
        {
            string authCode = null;
            bool isSamlAuthCode = false;
            // The cookie name uses the repository name in upper case, for example "AuthCode-MAIN",
            // matching the name MakeConnection writes.
            HttpCookie authCookie = HttpContext.Current.Request.Cookies.Get("AuthCode-" + repo.RepoReg.Name.ToUpper());
            if (authCookie == null)
            {
                authCookie = HttpContext.Current.Request.Cookies.Get("SamlAuthCode");
                isSamlAuthCode = true;
            }
            if (authCookie == null)
            {
                return null;
            }

            authCode = HttpUtility.UrlDecode(authCookie.Value);
            if (string.IsNullOrEmpty(authCode))
            {
                return null;
            }

            ILfAuthenticationService proxy = AuthenticationServiceFactory.GetConnectionServiceProxy();
            LfAuthenticationResponse response = null;
            bool renewal = false;
            // The read runs under the reader lock, so it never overlaps a store or removal made
            // under the writer lock.
            using (Web.Util.Lock.GetReaderLock(m_connectionServiceProxyReadWriteLock))
            {
                try
                {
                    if (!isSamlAuthCode)
                    {
                        response = proxy.GetConnection(authCode, null);
                    }
                    else
                    {
                        response = proxy.GetSamlToken(authCode, null, out renewal);
                    }
                }
                catch (System.ServiceModel.EndpointNotFoundException e)
                {
                    // An unreachable authentication service leaves the response null, so the
                    // method returns null and no session is rebuilt.
                    AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Debug, AppServerLogger.ErrorType.Authentication, "Could not connect to the Obnevio Authentication Service:");
                    response = null;
                }
                catch (Exception e)
                {
                    AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Debug, AppServerLogger.ErrorType.Authentication, null);
                    // Any other failure becomes the repository exception with code 9037, which is
                    // one of the codes RunActionWithReconnect reconnects on.
                    throw new ObnevioRepositoryException(9037);
                }
            }

            // A response without a connection stream means nothing is stored under this code.
            if (response != null && response.ConnectionStream == null)
            {
                return null;
            }

            if (response != null)
            {
                LfConnectionSerializer serializer = new LfConnectionSerializer();
                if (!isSamlAuthCode)
                {
                    // A plain authentication code stores a whole serialized connection, which is
                    // deserialized into a session.
                    sess = serializer.GetLFSessionFromSerializedConnection(response.ConnectionStream);
                }
                else
                {
                    var lfdsSettings = Configuration.Instance.GetConfiguration().LfdsSettings;
                    // A SAML authentication code stores an assertion. A new session is created
                    // with the directory-server TLS setting and logged in with a ticket built from
                    // that assertion.
                    sess = new Session { ApplicationName = StringTable.GetString("LFMOBILE_8"), IsSecure = lfdsSettings.UseSsl };

                    Ticket token = null;
                    // When the service reports a renewal, the stored connection is removed and the
                    // assertion is renewed against the directory server. If no renewed token comes
                    // back, the ticket stays null.
                    if (!renewal)
                    {
                        token = new Ticket(Encoding.UTF8.GetString(response.ConnectionStream));
                    }
                    else
                    {
                        using (Web.Util.Lock.GetWriterLock(m_connectionServiceProxyReadWriteLock))
                        {
                            proxy.RemoveConnection(authCode, "Public");
                        }

                        var renewedToken = SessionTokenFactory.RenewAssertion(
                            Obnevio.LicenseManager.LMO.Server.Connect(lfdsSettings.ServerName, lfdsSettings.UseSsl, DMZMode.IsServerInDMZ).GetDatabaseByRealmName(lfdsSettings.Database),
                            Encoding.UTF8.GetString(response.ConnectionStream), null);
                        if (renewedToken != null)
                        {
                            token = new Ticket(renewedToken.SerializedToken);
                        }
                    }

                    sess.LogIn(repo.RepoReg, token);
                    if (renewal && token != null)
                    {
                        // A renewed token is stored again, which writes a new SamlAuthCode cookie.
                        CacheSamlToken(token.TokenXml);
                    }
                }

                // The authentication code returned by the service is written to the
                // "AuthCode-<NAME>" cookie for 10 hours, including after a SAML rebuild.
                authCookie = HttpCookieFactory.GetCookie(HttpContext.Current.Request, "AuthCode-" + sess.Repository.Name.ToUpper(), HttpUtility.UrlEncode(response.AuthenticationCode));
                authCookie.Expires = DateTime.Now.AddHours(10);
                HttpContext.Current.Response.SetCookie(authCookie);
                // Passing null resets the AuthProfile cookie to "Public".
                SetAuthenticationProfile(HttpContext.Current.Response, HttpContext.Current.Request, null);
            }
        }
        else
        {
            string cachedToken = WebStorageUtil.GetWebStorage(HttpContext.Current.Session.SessionID).GetStorage<string>("SamlAssertion").Read();
            if (!String.IsNullOrEmpty(cachedToken))
            {
                sess = new Session { IsSecure = repo.RepoReg.UseTls, ApplicationName = StringTable.GetString("LFMOBILE_8") };
                // With persistent storage, the cloud session is set to reconnect on its own.
                if (WebStorageUtil.PersistentStorageMode())
                {
                    sess.AutoReconnect = true;
                }

                Ticket token = new Ticket(cachedToken);
                sess.LogIn(repo.RepoReg, token);
            }
        }

        if (sess != null)
        {
            // Looks up the registration by the session's repository name and stores the new
            // session in a new repository object for this manager.
            cm.UpdateRepositoryReference(sess, cm.GetRepositoryRegistrationByName(sess.Repository.Name), ref repo, repo.Token);
            LoggedInRepo = repo.RepoReg.Name;
            return sess;
        }
        return null;
    }

    // Logs on to the repository while impersonating the given Windows account.
    public static Session MakeWindowsConnection(Session sess, RepositoryRegistration repoReg, string user, string domain, string password)
    {
        // Logs the account on with the network-cleartext logon type, impersonates it only while
        // the session logs in, and undoes the impersonation and closes the handle on both the
        // success and failure paths. A failed logon throws AuthenticationException before any
        // handle is opened.
        IntPtr userToken = IntPtr.Zero;
        if (!LogonUser(user, domain, password, (int)LOGON_TYPE.LOGON32_LOGON_NETWORK_CLEARTEXT, (int)LOGON_PROVIDER.LOGON32_PROVIDER_DEFAULT, out userToken))
        {
            throw new AuthenticationException();
        }

        WindowsImpersonationContext impersonationContext = null;
        try
        {
            impersonationContext = WindowsIdentity.Impersonate(userToken);
            sess.LogIn(repoReg);
        }
        catch (Exception)
        {
            if (impersonationContext != null)
            {
                impersonationContext.Undo();
            }
            CloseHandle(userToken);
            throw;
        }

        if (impersonationContext != null)
        {
            impersonationContext.Undo();
        }
        if (userToken != IntPtr.Zero)
        {
            CloseHandle(userToken);
        }
        return sess;
    }

    /// <summary>
    /// Builds a temporary registration and credentials, logs in once and closes the session. The
    /// result is true on success, and any failure is thrown. A user of the form "CORP\ann" goes
    /// through a Windows logon, and more than one backslash throws INVALID_USERNAME.
    /// </summary>
    public static bool TestConnection(string server, string database, string user, string password, bool useSSL)
    {
        RepositoryRegistration repoReg = new RepositoryRegistration(WAMRepository.GetServer(server, useSSL), database);
        LoginCredentials credentials = new LoginCredentials
        {
            AppName = StringTable.GetString("LFMOBILE_8"),
            Repository = database,
            Server = server,
            IsSecure = useSSL
        };

        if (user.Contains("\\"))
        {
            string[] userParts = user.Split(new char[] { '\\' });
            if (userParts.Length != 2)
            {
                throw new Exception(StringTable.GetString("INVALID_USERNAME"));
            }
            credentials.UserName = userParts[1];
            credentials.Domain = userParts[0];
            credentials.Password = password;
            credentials.IsWinAuth = true;
        }
        else
        {
            credentials.UserName = user;
            credentials.Password = password;
            credentials.IsWinAuth = false;
        }

        Session sess = CreateSession(credentials);
        if (credentials.IsWinAuth)
        {
            MakeWindowsConnection(sess, repoReg, credentials.UserName, credentials.Domain, credentials.Password);
        }
        else
        {
            sess.LogIn(credentials.UserName, credentials.Password, repoReg);
        }
        sess.Close();
        return true;
    }

    /// <summary>
    /// Writes the cookie with an expiry chosen from the security mode by GetCookieExpirationTime.
    /// </summary>
    static void AddSecurityCookie(string cookieName, string cookieValue, SecurityMode securityMode)
    {
        HttpCookie securityCookie = HttpCookieFactory.GetCookie(HttpContext.Current.Request, cookieName, cookieValue, true);
        securityCookie.Expires = GetCookieExpirationTime(securityMode);
        HttpContext.Current.Response.SetCookie(securityCookie);
    }

    /// <summary>
    /// Gives one hour for None, ten hours for Private, and the current time for Public and any
    /// other value.
    /// </summary>
    static DateTime GetCookieExpirationTime(SecurityMode mode)
    {
        switch (mode)
        {
            case SecurityMode.None: // Short-Lived Cookies
                return DateTime.Now.AddHours(1);
            case SecurityMode.Public: // Session Cookies
                return DateTime.Now;
            case SecurityMode.Private: // Long-Lived Cookies
                return DateTime.Now.AddHours(10);
            default:
                return DateTime.Now;
        }
    }

    /// <summary>
    /// The session info's recorded repository wins. The in-process cache is read only when that is
    /// empty, and a missing value in both gives an empty string. A null session throws an exception
    /// with an empty message.
    /// </summary>
    static string LoggedInRepoFromSession(HttpSessionState session)
    {
        if (session == null)
        {
            throw new Exception("");
        }

        var sessionInfo = WebAccessMobileSessionInfo.GetCachedSessionInfo(session.SessionID, false);

        string logged = sessionInfo.LoggedInRepository;

        if (string.IsNullOrEmpty(logged))
        {
            s_loggedinrepoCache.TryGetValue(session.SessionID, out logged);
        }

        return logged ?? String.Empty;
    }

    // logged-in repository per session
    static string LoggedInRepo
    {
        // Read and written through the current HTTP session, so both accessors throw when called
        // outside a request. The setter writes the in-process cache and the session info and saves
        // the session info at once.
        get
        {
            if (HttpContext.Current != null)
            {
                return LoggedInRepoFromSession(HttpContext.Current.Session);
            }
            throw new Exception("");
        }
        set
        {
            HttpSessionState session = HttpContext.Current == null ? null : HttpContext.Current.Session;
            if (session == null)
            {
                throw new Exception("");
            }


            s_loggedinrepoCache[session.SessionID] = value;
            var sessionInfo = WebAccessMobileSessionInfo.GetCachedSessionInfo(session.SessionID, false);

            sessionInfo.LoggedInRepository = value;

            sessionInfo.Save();
        }
    }

    /// <summary>
    /// The process-wide timer that removes old sharing entries; created once by StartSharingTimer
    /// and cleared by StopSharingTimer.
    /// </summary>
    static TimerWrapper _SharingTableTimer = null;

    /// <summary>
    /// Describes one repository connection offered for sharing, stored in _SharingTable under a
    /// sharing key. A new entry is inactive and expires two minutes after creation. The first
    /// AddReference activates it, extends the expiry by a day and sets the count to 2, for the
    /// owner and the first sharer. Later references increment the count, and Release decrements it,
    /// clearing the activation at the last reference. Example: an entry created at 10:00 expires at
    /// 10:02; shared at 10:01, it expires at 10:02 the next day with a count of 2, and two releases
    /// bring it to 0.
    /// </summary>
    [Serializable]
    class SharingInformation : IDisposable
    {
        /// <summary>
        /// The lifetime of an entry that has not been shared yet.
        /// </summary>
        private static TimeSpan DefaultExpiredTimeout = TimeSpan.FromMinutes(2);
        /// <summary>
        /// The extra lifetime added when the entry is first shared.
        /// </summary>
        private static TimeSpan MaxExpiredTimeout = TimeSpan.FromDays(1);

        private bool isActivated;
        private int refCount;
        private string sharingKey;

        private Session session;
        private RepositoryRegistration repoRegistration;

        public object MessageQueue { get; private set; }

        public SharingInformation(WAMConnectionManager manager, string repoName, object msgQueue) : this(manager, repoName, System.DateTime.Now + DefaultExpiredTimeout)
        {
            this.MessageQueue = msgQueue;
        }

        private string repoName = string.Empty;
        /// <summary>
        /// Takes this session's sharing key for the repository, creating one if needed, and
        /// captures the repository's session and registration. When the repository has no session,
        /// the name stays empty, so ShareConnection's name check fails for this entry.
        /// </summary>
        public SharingInformation(WAMConnectionManager manager, string repoName, DateTime expiredTime)
        {
            this.expiredTime = expiredTime;
            this.sharingKey = WAMConnectionManager.GetSharingKey(manager, repoName);
            WAMRepository repo = manager.GetRepositoryByName(repoName);
            if (repo.Session != null)
            {
                this.session = repo.Session;
                this.repoRegistration = repo.RepoReg;
                this.repoName = repoName;
            }
        }

        private DateTime expiredTime;
        public DateTime ExpireTime
        {
            get
            {
                return this.expiredTime;
            }
            set
            {
                this.expiredTime = value;
            }
        }

        /// <summary>
        /// Expiry is compared with local time, the same clock used to set it.
        /// </summary>
        public bool IsExpired
        {
            get
            {
                return System.DateTime.Now > this.ExpireTime;
            }
        }

        /// <summary>
        /// True more than 24 hours after expiry; CleanupSharedDataCallback removes such entries.
        /// </summary>
        public bool IsAncient
        {
            get
            {
                return (System.DateTime.Now.Subtract(this.ExpireTime).TotalHours > 24);
            }
        }

        public bool IsActivated
        {
            get
            {
                return this.isActivated;
            }
        }

        public string Repository
        {
            get
            {
                return this.repoName;
            }
        }

        public RepositoryRegistration RepositoryRegistration
        {
            get
            {
                return this.repoRegistration;
            }
        }

        public Session Session
        {
            get
            {
                return this.session;
            }
        }

        /// <summary>
        /// Writes this entry's sharing key into the destination manager's storage, so that its
        /// later Disconnect finds the same entry and releases it. The first call activates the
        /// entry and sets the count to 2; later calls increment it and return true while the count
        /// stays positive.
        /// </summary>
        public bool AddReference(WAMConnectionManager destinationManager)
        {
            WAMConnectionManager.SetSharingKey(destinationManager, this.repoName, this.sharingKey);

            if (!this.IsActivated)
            {
                this.isActivated = true;
                this.expiredTime += MaxExpiredTimeout;
                this.refCount = 2;
                return true;
            }
            else if (Interlocked.Increment(ref this.refCount) > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Clears the activation when the last reference is released and returns the decremented
        /// count. A count already at or below zero is returned unchanged.
        /// </summary>
        internal int Release(WAMConnectionManager connectionManager)
        {
            if (this.refCount > 0)
            {
                if (this.refCount == 1)
                {
                    this.isActivated = false;
                }

                return Interlocked.Decrement(ref this.refCount);
            }
            else
            {
                return this.refCount;
            }
        }

        /// <summary>
        /// Deactivates the entry and ends its lifetime now, so RetrieveSharedConnection treats it
        /// as expired.
        /// </summary>
        public void Dispose()
        {
            if (this.IsActivated)
            {
                this.isActivated = false;
                this.expiredTime = System.DateTime.Now;
            }
        }

        /// <summary>
        /// Formats the localized text with false as the first argument and either the expiry time
        /// or the time remaining as the second.
        /// </summary>
        public override string ToString()
        {
            if (this.IsExpired)
            {
                return string.Format(StringTable.GetString("MANAGER_ALIVE_PROMPT_X_EXPIRE_AT_PROMPT_Y_FORMATTER"), false, this.expiredTime);
            }
            else
            {
                return string.Format(StringTable.GetString("MANAGER_ALIVE_PROMPT_X_EXPIRE_IN_PROMPT_Y_FORMATTER"), false, (this.expiredTime - System.DateTime.Now));
            }
        }

        /// <summary>
        /// Replaces the session data with that of the newer entry while keeping this entry's count,
        /// activation and expiry.
        /// </summary>
        public void UpdateReferences(SharingInformation info)
        {
            this.session = info.session;
            this.repoRegistration = info.repoRegistration;
            this.repoName = info.repoName;
        }
    }
    /// <summary>
    /// The first run comes after 30 to 89 seconds, since Next() % 60 lies in 0..59, and later runs
    /// follow every hour. The null check means only the first constructor call creates the timer.
    /// </summary>
    private static void StartSharingTimer()
    {
        if (_SharingTableTimer == null)
        {
            int due = 30 + (new Random().Next() % 60);  // 30 to 90 seconds
            _SharingTableTimer = new TimerWrapper(new TimerCallback(WAMConnectionManager.CleanupSharedDataCallback), null, TimeSpan.FromSeconds(due), TimeSpan.FromHours(1), "CleanupSharedDataCallback");
        }
    }

    /// <summary>
    /// Disposes the timer if one exists and clears the field, so StartSharingTimer can create a new
    /// one.
    /// </summary>
    private static void StopSharingTimer()
    {
        if (_SharingTableTimer != null)
        {
            _SharingTableTimer.Dispose();
        }
        _SharingTableTimer = null;
    }

    /// <summary>
    /// Maps sharing keys to shared connections. It is assigned from the global storage dictionary
    /// "SharingTable" in every constructor.
    /// </summary>
    static IDictionary<string, SharingInformation> _SharingTable;

    #region Win32 Member

    /// <summary>
    /// The Win32 logon call used by MakeWindowsConnection; on success, the token handle must be
    /// closed with CloseHandle.
    /// </summary>
    [DllImport("advapi32.dll")]
    private static extern bool LogonUser(String lpszUsername, String lpszDomain, String lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

    [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
    public static extern bool CloseHandle(IntPtr handle);

    //-----------------------------------------------
    private enum LOGON_TYPE : int
    {
        /// <summary>
        /// These values match the Win32 logon type constants; only the network-cleartext type is
        /// passed in this class.
        /// </summary>
        LOGON32_LOGON_INTERACTIVE = 2,
        LOGON32_LOGON_NETWORK = 3,
        LOGON32_LOGON_BATCH = 4,
        LOGON32_LOGON_NETWORK_CLEARTEXT = 8
    }

    private enum LOGON_PROVIDER : int
    {
        /// <summary>
        /// These values match the Win32 logon provider constants; only the default provider is
        /// passed in this class.
        /// </summary>
        LOGON32_PROVIDER_DEFAULT = 0,
        LOGON32_PROVIDER_WINNT35 = 1,
        LOGON32_PROVIDER_WINNT40 = 2,
        LOGON32_PROVIDER_WINNT50 = 3
    };
    #endregion

    /// <summary>
    /// Returns null when the current user's identity is not a claims identity.
    /// </summary>
    public static System.Security.Claims.ClaimsIdentity GetClaimsIdentity()
    {
        return HttpContext.Current.User.Identity as ClaimsIdentity;
    }

    /// <summary>
    /// Copies the application name, TLS and license-sharing settings. Windows authentication turns
    /// automatic reconnect off. Otherwise, with persistent storage, it is turned on only in cloud
    /// mode, and without persistent storage the session's own default is kept.
    /// </summary>
    public static Session CreateSession(LoginCredentials connInfo)
    {
        Session sess = new Session();
        sess.ApplicationName = connInfo.AppName;
        sess.IsSecure = connInfo.IsSecure;
        sess.CanShareLicense = connInfo.SharedLicense;
        if (connInfo.IsWinAuth)
        {
            sess.AutoReconnect = false;
        }
        else if (WebStorageUtil.PersistentStorageMode())
        {
            sess.AutoReconnect = CloudMode;
        }
        return sess;
    }

    // This method makes the connection to the repository. Depending on the credentials, it logs on
    // with the current Windows or claims identity, stores the connection with the authentication
    // service for the given profile, logs on directly with user name and password, logs on through
    // the directory server with a SAML assertion, or logs on to the cloud with a SAML token.

    internal static Session MakeConnection(LoginCredentials connInfo, WAMRepository repo, string profile)
    {
        // Exactly one branch builds the session: the request's Windows or claims identity when no
        // user name or password is given, the authentication service's stored connection when a
        // profile is given, a direct logon, a directory-server assertion, or a cloud SAML token.
        // Every branch first applies the allow or deny rules and then stores the new session in
        // this session's repository, and the type of login is recorded in an "AuthType-<NAME>"
        // cookie.
        bool loginToCloud = CloudMode;
        // Single sign-on needs both a server name and a database name on the single sign-on
        // server, and is never used in cloud mode.
        bool isSSOLogin = !loginToCloud && !string.IsNullOrEmpty(connInfo.SingleSignOnServer?.ServerName)
                                        && !string.IsNullOrEmpty(connInfo.SingleSignOnServer.DatabaseName);

        // LoginInternal passes GetAuthenticationProfile, which is "Public", so this is true on
        // that path unless the profile branch below fails.
        bool useProfiles = !string.IsNullOrEmpty(profile);

        bool useCrossPlatformClaims = false;
        if (!string.IsNullOrEmpty(connInfo.UserName))
            _loginTypeCache.TryGetValue(connInfo.UserName, out useCrossPlatformClaims);
        if (string.IsNullOrEmpty(connInfo.UserName))
            useCrossPlatformClaims = true;

        Session sess = null;
        // With neither a user name nor a password, the request's own identity is used instead of
        // credentials.
        bool UseWindowsIdentityCookieOnly = string.IsNullOrEmpty(connInfo.UserName) && string.IsNullOrEmpty(connInfo.Password);

        if (UseWindowsIdentityCookieOnly && !isSSOLogin && !loginToCloud)
        {
            sess = CreateSession(connInfo);

            // An anonymous Windows identity sets the "Send401" item and fails with access denied,
            // so the response can ask the client for credentials.
            if (HttpContext.Current.User.Identity is System.Security.Principal.WindowsIdentity wif)
            {
                if (wif.IsAnonymous)
                {
                    HttpContext.Current.Items["Send401"] = true;
                    throw new Exception(StringTable.GetString("ACCESS_IS_DENIED"));
                }
                else
                {
                    using (wif.Impersonate())
                    {
                        if (loginToCloud && WebStorageUtil.GetWebStorageMode() == WebStorageMode.Stateless)
                        {
                            if (CloudConfigurationCache.Instance.GetConfiguration().LfdsSettings == null)
                                isSSOLogin = false;
                        }
                        else
                        {
                            if (Configuration.Instance.GetConfiguration().LfdsSettings == null)
                                isSSOLogin = false;
                        }

                        // The Windows account name must pass the repository's allow rules before
                        // the impersonated logon.
                        if (Configuration.Instance.UserAllowed(repo.RepoReg.Name, wif.Name) == false)
                            throw new UserDeniedException();
                        sess.LogIn(repo.RepoReg);

                        // The AuthType cookie is named with the repository name in upper case, for
                        // example "AuthType-MAIN", and expires after 10 hours.
                        HttpCookie cookie = HttpCookieFactory.GetCookie(HttpContext.Current.Request, "AuthType-" + sess.Repository.Name.ToUpper(), WAMAuthentication_Type.WINDOWS.ToString());
                        cookie.Expires = DateTime.Now.AddHours(10);
                        HttpContext.Current.Response.SetCookie(cookie);
                    }
                }
            }
            else if (HttpContext.Current.User.Identity is System.Security.Claims.ClaimsIdentity claimsId)
            {
                // A "sessionKey" claim logs in with a fixed user name string and the claim value
                // as the password; without that claim, the identity's bootstrap token is used as a
                // ticket.
                var claim = claimsId.Claims.Where(c => c.Type == "sessionKey").FirstOrDefault();
                if (claim != null)
                {
                    sess.LogIn("SESSION_KEY$", claim.Value, repo.RepoReg);
                }
                else
                {
                    if ((!string.IsNullOrEmpty(claimsId.Name)) && (Configuration.Instance.UserAllowed(repo.RepoReg.Name, claimsId.Name) == false))
                        throw new UserDeniedException();
                    Ticket token = new Ticket(GetBootstrapTokenXml(claimsId));
                    sess.LogIn(repo.RepoReg, token);
                }

                HttpCookie cookie = HttpCookieFactory.GetCookie(HttpContext.Current.Request, "AuthType-" + sess.Repository.Name.ToUpper(), WAMAuthentication_Type.AUTO.ToString());
                cookie.Expires = DateTime.Now.AddHours(10);
                HttpContext.Current.Response.SetCookie(cookie);
            }
            else // unexpected type..
            {
                throw new Exception(StringTable.GetString("UNKNOWN_IDENTITY_TYPE"));
            }

            WAMConnectionManager connMgr = GetConnectionManager(HttpContext.Current.Session);
            // Stores the session in a new repository object for this session's manager, without a
            // token.
            connMgr.UpdateRepositoryReference(sess, connMgr.GetRepositoryRegistrationByName(sess.Repository.Name), ref repo, null);
        }

        // Store the connection with the authentication service under the given profile.
        else if (useProfiles && !isSSOLogin && !loginToCloud)
        {
            // A domain is joined to the name, for example "CORP" and "ann" give "CORP\ann", and
            // the joined name must pass the allow rules.
            string userName = string.IsNullOrEmpty(connInfo.Domain) ? connInfo.UserName : connInfo.Domain + "\\" + connInfo.UserName;

            // Confirm that the user is not denied access with a subtle error.
            if (!Configuration.Instance.UserAllowed(repo.RepoReg.Name, userName))
            {
                throw new UserDeniedException();
            }

            LfConnectionSerializer serializer = new LfConnectionSerializer();
            LfConnectionInfo serialConnInfo = null;
            // A domain-qualified name is split again into domain and user and stored as a Windows
            // login; otherwise the credentials' own domain and Windows flag are kept.
            string[] usernameparts = userName.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
            if (usernameparts.Length > 1)
            {
                serialConnInfo = new LfConnectionInfo
                {
                    appname = connInfo.AppName,
                    database = connInfo.Repository,
                    domain = usernameparts[0],
                    password = connInfo.Password,
                    secure = connInfo.IsSecure,
                    server = connInfo.Server,
                    shared = connInfo.SharedLicense,
                    username = usernameparts[1],
                    winauth = true
                };
            }
            else
            {
                serialConnInfo = new LfConnectionInfo
                {
                    appname = connInfo.AppName,
                    database = connInfo.Repository,
                    domain = connInfo.Domain,
                    password = connInfo.Password,
                    secure = connInfo.IsSecure,
                    server = connInfo.Server,
                    shared = connInfo.SharedLicense,
                    username = connInfo.UserName,
                    winauth = connInfo.IsWinAuth
                };
            }

            byte[] serialized = serializer.SerializeConnection(serialConnInfo);

            // Storing runs under the writer lock, so it cannot overlap a read of another stored
            // connection.
            using (Web.Util.Lock.GetWriterLock(m_connectionServiceProxyReadWriteLock))
            {
                try
                {
                    // The service stores the serialized connection under the profile and returns
                    // an authentication code. The session is then deserialized locally from the
                    // same bytes, and the code goes into the "AuthCode-<NAME>" cookie that
                    // MakeConnectionFromAuthCode reads.
                    LfAuthenticationResponse response = AuthenticationServiceFactory.GetConnectionServiceProxy().StoreConnection(serialized, profile);

                    sess = serializer.GetLFSessionFromSerializedConnection(serialized);

                    HttpCookie authenticationCookie = HttpCookieFactory.GetCookie(HttpContext.Current.Request, "AuthCode-" + sess.Repository.Name.ToUpper(), HttpUtility.UrlEncode(response.AuthenticationCode));
                    authenticationCookie.Expires = DateTime.Now.AddHours(10);
                    HttpContext.Current.Response.SetCookie(authenticationCookie);

                    SetAuthenticationProfile(HttpContext.Current.Response, HttpContext.Current.Request, profile);

                    WAMConnectionManager cm = GetConnectionManager(HttpContext.Current.Session);
                    cm.UpdateRepositoryReference(sess, cm.GetRepositoryRegistrationByName(sess.Repository.Name), ref repo, null);

                    HttpCookie cookie = HttpCookieFactory.GetCookie(HttpContext.Current.Request, "AuthType-" + sess.Repository.Name.ToUpper(), WAMAuthentication_Type.LF.ToString());
                    // The LF AuthType cookie lasts one hour for the "Public" profile and ten hours
                    // otherwise.
                    cookie.Expires = (profile == "Public") ? DateTime.Now.AddHours(1) : DateTime.Now.AddHours(10);
                    HttpContext.Current.Response.SetCookie(cookie);
                }
                catch (Exception ex)
                {
                    // Any failure in the profile branch is logged and turns useProfiles off, so
                    // the direct logon below runs instead.
                    AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Debug, AppServerLogger.ErrorType.Authentication, "Could not connect to the Obnevio Authentication Service:");
                    useProfiles = false;
                    // connection with server was unsuccessful. Continue with the alternate login type.
                }
            }
        }

        // The direct logon runs when there is no profile or the profile branch failed, and only
        // for explicit credentials outside single sign-on and cloud.
        if (!useProfiles && !UseWindowsIdentityCookieOnly && !isSSOLogin && !loginToCloud)
        {
            try
            {
                sess = CreateSession(connInfo);
                // Confirm that the user is not denied access with a subtle error.
                string userName = string.IsNullOrEmpty(connInfo.Domain) ? connInfo.UserName : connInfo.Domain + "\\" + connInfo.UserName;
                if (!Configuration.Instance.UserAllowed(repo.RepoReg.Name, userName))
                {
                    throw new UserDeniedException();
                }

                string[] usernameparts = userName.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                // A domain-qualified name goes through LogonUser with impersonation; Windows
                // authentication with a separate domain does the same; anything else logs in with
                // the user name and password.
                if (usernameparts.Length > 1 && !string.IsNullOrEmpty(usernameparts[0]))
                {
                    try
                    {
                        MakeWindowsConnection(sess, repo.RepoReg, usernameparts[1], usernameparts[0], connInfo.Password);
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                }
                else if (connInfo.IsWinAuth && !string.IsNullOrEmpty(connInfo.Domain)) // LoginToSingleRepositoryForm is using login mode WinNt or Claims
                {
                    try
                    {
                        MakeWindowsConnection(sess, repo.RepoReg, connInfo.UserName, connInfo.Domain, connInfo.Password);
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                }
                else
                    sess.LogIn(connInfo.UserName, connInfo.Password, repo.RepoReg);

                WAMConnectionManager connMgr = GetConnectionManager(HttpContext.Current.Session);
                connMgr.UpdateRepositoryReference(sess, connMgr.GetRepositoryRegistrationByName(sess.Repository.Name), ref repo, null);
                LoggedInRepo = repo.RepoReg.Name;
            }
            catch (Exception exx)
            {
                // A TargetInvocationException is unwrapped first. A message containing "[9010]"
                // becomes an AuthenticationException whose Data Code is
                // USERNAME_PASSWORD_INCORRECT. An inner timeout message becomes the localized
                // server retrieval error naming the server, and other failures are thrown as they
                // are.
                if (exx.InnerException != null && exx is System.Reflection.TargetInvocationException)
                {
                    exx = exx.InnerException;
                }
                if (exx.Message.Contains("[9010]"))
                {
                    AuthenticationException ex = new AuthenticationException();
                    ex.Data.Add("Code", "USERNAME_PASSWORD_INCORRECT");
                    throw ex;
                }
                else if (exx.InnerException != null && exx.InnerException.Message.Contains("An HTTP operation has timed out"))
                {
                    throw new Exception(String.Format(StringTable.GetString("SERVER_INFORMATION_RETRIEVAL_ERROR"), repo.RepoReg.ServerName));
                }
                else
                {
                    throw exx;
                }
            }
        }
        else if (isSSOLogin && !loginToCloud)
        {
            // Confirm that the user is not denied access with a subtle error.
            if (UseWindowsIdentityCookieOnly)
            {
                // Single sign-on applies the directory-server allow rules, using the Windows
                // identity's name when no credentials were given and the given user name
                // otherwise.
                if (!Configuration.Instance.UserLFDSAllowed(repo.RepoReg.Name, ((WindowsIdentity)HttpContext.Current.User.Identity).Name))
                {
                    throw new UserDeniedException();
                }
            }
            else
            {
                if (!Configuration.Instance.UserLFDSAllowed(repo.RepoReg.Name, connInfo.UserName))
                {
                    throw new UserDeniedException();
                }
            }

            // An assertion carried in the credentials is used first; otherwise LoginWithLFDS
            // obtains one.
            string assertion = connInfo.SamlToken;


            if (string.IsNullOrEmpty(assertion))
            {
                assertion = LoginWithLFDS(connInfo);
            }

            // The LastConnection cookie gets all four parts here: repository server, repository,
            // single sign-on server and realm.
            HttpCookie cookie2 = HttpCookieFactory.GetCookie(HttpContext.Current.Request, "LastConnection", HttpUtility.UrlEncode(repo.Server.Name + "," + repo.Name + "," + connInfo.SingleSignOnServer.ServerName + "," + connInfo.SingleSignOnServer.DatabaseName));
            cookie2.Expires = DateTime.Now.AddHours(10);
            HttpContext.Current.Response.SetCookie(cookie2);

            try
            {
                Ticket token = new Ticket(assertion);

                sess = CreateSession(connInfo);
                sess.LogIn(repo.RepoReg, token);

                WAMConnectionManager cm = GetConnectionManager(HttpContext.Current.Session);
                cm.UpdateRepositoryReference(sess, cm.GetRepositoryRegistrationByName(sess.Repository.Name), ref repo, assertion);

                LoggedInRepo = repo.RepoReg.Name;
            }
            catch (ObnevioRepositoryException rx)
            {
                // Error code 9530 is rethrown unchanged, without any renewal or fallback.
                if (rx.ErrorCode == 9530)
                {
                    throw;
                }
                else if (rx is AccessDeniedException && rx.HResult == -2146233088)
                {
                    // An access-denied failure with this HResult first removes the connection
                    // stored under the SamlAuthCode cookie, ignoring any error from the removal.
                    var samlAuthCookie = connInfo.Request.Cookies.Get("SamlAuthCode");
                    if (samlAuthCookie != null && !String.IsNullOrEmpty(samlAuthCookie.Value))
                    {
                        var authCode = HttpUtility.UrlDecode(samlAuthCookie.Value);
                        using (Web.Util.Lock.GetWriterLock(m_connectionServiceProxyReadWriteLock))
                        {
                            // remove the previous connection with a mismatched saml token
                            try
                            {
                                AuthenticationServiceFactory.GetConnectionServiceProxy().RemoveConnection(authCode, "Public");
                            }
                            // We dont do anything here because there is no modification to the current user session
                            catch (Exception)
                            {
                            }
                        }
                    }
                    // refresh the invalid session token
                    try
                    {
                        // The assertion is renewed against the directory-server realm. If no
                        // renewed token comes back, the old assertion is kept. The login is
                        // retried with it, and the assertion is cached and copied back into the
                        // credentials.
                        var sessionToken = SessionTokenFactory.RenewAssertion(Obnevio.LicenseManager.LMO.Server.Connect(connInfo.SingleSignOnServer.ServerName, connInfo.SingleSignOnServer.isSecure, DMZMode.IsServerInDMZ).GetDatabaseByRealmName(connInfo.SingleSignOnServer.DatabaseName), connInfo.SamlToken, null);

                        if (sessionToken != null)
                        {
                            assertion = sessionToken.SerializedToken;
                        }
                        Ticket token = new Ticket(assertion);

                        sess = CreateSession(connInfo);
                        sess.LogIn(repo.RepoReg, token);
                        CacheSamlToken(assertion);

                        connInfo.SamlToken = assertion;

                        WAMConnectionManager cm = GetConnectionManager(HttpContext.Current.Session);
                        cm.UpdateRepositoryReference(sess, cm.GetRepositoryRegistrationByName(sess.Repository.Name), ref repo, assertion);

                        LoggedInRepo = repo.RepoReg.Name;
                    }
                    catch (Exception)
                    {
                        // Fall back to logging on directly to the repository.
                        if (isSSOLogin && string.IsNullOrEmpty(connInfo.UserName) && !string.IsNullOrEmpty(connInfo.Password))
                        {
                            // With single sign-on, a password but no user name, the renewal
                            // failure is rethrown instead of falling back to a direct logon.
                            throw;
                        }

                        try
                        {
                            // The fallback logs in directly: with the request's Windows identity
                            // when Windows authentication was requested, and otherwise with the
                            // given name and password.
                            sess = CreateSession(connInfo);
                            if (connInfo.IsWinAuth)
                            {
                                // we should logon with the windows credentials... the user doesnt want explicit logon.
                                if (HttpContext.Current.User.Identity is System.Security.Principal.WindowsIdentity identity)
                                {
                                    if (identity.IsAnonymous)
                                    {
                                        HttpContext.Current.Items["Send401"] = true;
                                        throw new Exception(StringTable.GetString("ACCESS_IS_DENIED"));
                                    }
                                    else
                                    {
                                        using (identity.Impersonate())
                                        {
                                            if (Configuration.Instance.UserAllowed(repo.RepoReg.Name, identity.Name) == false)
                                                throw new UserDeniedException();

                                            sess.LogIn(repo.RepoReg);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A domain-qualified name first tries a Windows logon. If that
                                // fails, a plain logon with the user name and password is tried,
                                // and if that also fails the original Windows failure is thrown.
                                string windowsUser2 = string.IsNullOrEmpty(connInfo.Domain) ? connInfo.UserName : connInfo.Domain + "\\" + connInfo.UserName;
                                if (!string.IsNullOrEmpty(windowsUser2))
                                {
                                    string[] windowsProcessedUser = windowsUser2.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                                    if (windowsProcessedUser.Length > 1)
                                    {
                                        try
                                        {
                                            MakeWindowsConnection(sess, repo.RepoReg, windowsProcessedUser[1], windowsProcessedUser[0], connInfo.Password);
                                        }
                                        catch (Exception exception)
                                        {
                                            try
                                            {
                                                sess.LogIn(connInfo.UserName, connInfo.Password, repo.RepoReg);
                                            }
                                            catch
                                            {
                                                throw exception;
                                            }
                                        }
                                    }
                                    else
                                        sess.LogIn(connInfo.UserName, connInfo.Password, repo.RepoReg);
                                }
                            }

                            // This bit of code basically replicated what would have occurred if we could have fallen back.
                            var miniConnMgr = GetConnectionManager(HttpContext.Current.Session);
                            miniConnMgr.UpdateRepositoryReference(sess, miniConnMgr.GetRepositoryRegistrationByName(sess.Repository.Name), ref repo, null);
                        }
                        catch (Exception xx)
                        {
                            // Finally, we have reached the end of our patience and just forwade the message onto the user.
                            if (xx.InnerException != null && xx is System.Reflection.TargetInvocationException)
                            {
                                xx = xx.InnerException;
                            }
                            if (xx.Message.Contains("[9010]"))
                            {
                                var newAuthEx = new Exception(StringTable.GetString("USERNAME_PASSWORD_INCORRECT_MSG"));
                                newAuthEx.Data.Add("Code", "USERNAME_PASSWORD_INCORRECT");
                                throw newAuthEx;
                            }
                            else if (xx.InnerException != null && xx.InnerException.Message.Contains("An HTTP operation has timed out"))
                            {
                                throw new Exception(String.Format(StringTable.GetString("SERVER_INFORMATION_RETRIEVAL_ERROR"), repo.RepoReg.ServerName));
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                }
            }
            catch (System.ComponentModel.Win32Exception lex)
            {
                // A Win32Exception with this error code becomes an AuthenticationException whose
                // Data Code is USERNAME_PASSWORD_INCORRECT; other Win32 failures are logged and
                // rethrown.
                if (lex.ErrorCode == -2147467259)
                {
                    AuthenticationException ex = new AuthenticationException();
                    ex.Data.Add("Code", "USERNAME_PASSWORD_INCORRECT");
                    throw ex;
                }
                else
                {
                    AppServerLogger.LogException(lex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Authentication, null);
                    throw;
                }
            }

            // with the cookie, we can determine later how the user was authenticated
            HttpCookie cookie = HttpCookieFactory.GetCookie(HttpContext.Current.Request, "AuthType-" + sess.Repository.Name.ToUpper(), WAMAuthentication_Type.LFDS.ToString());
            // The LFDS AuthType cookie records how the user was authenticated and expires after 10
            // hours.
            cookie.Expires = DateTime.Now.AddHours(10);
            HttpContext.Current.Response.SetCookie(cookie);

        }
        else if (loginToCloud)
        {
            // The cloud registration comes straight from the credentials, with TLS off, and the
            // session logs in with the SAML token as a ticket.
            RepositoryRegistration cloudSessionRepoReg = new RepositoryRegistration(connInfo.Server, connInfo.Repository);
            cloudSessionRepoReg.UseTls = false;

            try
            {
                sess = CreateSession(connInfo);
                Ticket token = new Ticket(connInfo.SamlToken);
                sess.LogIn(cloudSessionRepoReg, token);

                WAMConnectionManager cm = GetConnectionManager(HttpContext.Current.Session);
                cm.UpdateRepositoryReference(sess, cloudSessionRepoReg, ref repo, connInfo.SamlToken);

                connInfo.Server = cloudSessionRepoReg.ServerName;
                connInfo.Repository = cloudSessionRepoReg.Name;

                // The credentials' password is URL-encoded into the WAMACSAuth cookie with a
                // 10-hour expiry.
                HttpCookie acsauthCookie = HttpCookieFactory.GetCookie(HttpContext.Current.Request, "WAMACSAuth", HttpUtility.UrlEncode(connInfo.Password));
                acsauthCookie.Expires = DateTime.Now.AddHours(10);
                HttpContext.Current.Response.SetCookie(acsauthCookie);
            }
            catch (Exception ex)
            {
                // A failure with this HResult is replaced by the localized cloud repository access
                // error; any other failure is rethrown as it is.
                if (ex.HResult == -2146233088)
                {
                    ex = new Exception(StringTable.GetString("CLOUD_REPO_ACCESS_ERROR"));
                }
                throw ex;
            }
        }

        return sess;
    }

    /// <summary>
    /// An empty token does nothing. Otherwise the token's UTF-8 bytes are stored with the
    /// authentication service under the "Public" profile. The returned code goes into the HttpOnly
    /// SamlAuthCode cookie for 12 hours, marked Secure when the request is, and the AuthProfile
    /// cookie is set to "Public".
    /// </summary>
    public static void CacheSamlToken(string samlToken)
    {
        if (String.IsNullOrEmpty(samlToken))
        {
            return;
        }
        byte[] serialized = Encoding.UTF8.GetBytes(samlToken);

        using (Web.Util.Lock.GetWriterLock(m_connectionServiceProxyReadWriteLock))
        {
            try
            {
                // Store the SAML token in a cache
                LfAuthenticationResponse response = AuthenticationServiceFactory.GetConnectionServiceProxy().StoreConnection(serialized, "Public");
                if (!String.IsNullOrEmpty(response.AuthenticationCode))
                {
                    HttpCookie authenticationCookie = new HttpCookie("SamlAuthCode", HttpUtility.UrlEncode(response.AuthenticationCode));
                    authenticationCookie.Secure = HttpContext.Current.Request.IsSecureConnection;
                    authenticationCookie.HttpOnly = true;
                    authenticationCookie.Expires = DateTime.Now.AddHours(12);
                    HttpContext.Current.Response.SetCookie(authenticationCookie);
                }
                // Set the authentication type to public
                SetAuthenticationProfile(HttpContext.Current.Response, HttpContext.Current.Request, "Public");
            }
            catch (System.ServiceModel.EndpointNotFoundException e)
            {
                AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Debug, AppServerLogger.ErrorType.Authentication, "Could not connect to the Obnevio Authentication Service:");
            }
        }
    }

    // This method uses the directory server given in the credentials to authenticate the user.
    // It first tries to reuse a cached SAML assertion when logging on automatically or without a password;
    // otherwise, it logs on with the Windows identity or with the user name and password provided.

    public static string LoginWithLFDS(LoginCredentials credentials)
    {
        // Returns a SAML assertion for the credentials and caches it through CacheSamlToken,
        // unless the authentication service was found unreachable. It can return null when the
        // directory-server login fails with the one HResult that is swallowed below.
        string assertion = null;
        LfAuthenticationLib.ILfAuthenticationService proxy = AuthenticationServiceFactory.GetConnectionServiceProxy();
        bool proxyIsGood = true;

        var lfdsSettings = Configuration.Instance.GetConfiguration().LfdsSettings;

        if (string.IsNullOrEmpty(credentials.UserName) && string.IsNullOrEmpty(credentials.Password))
        {
            var userIdentity = (WindowsIdentity)HttpContext.Current.User.Identity;
        }

        // A stored assertion is reused only for auto-login or when no password is given.
        bool isLogOn = (credentials.IsAutoLogin || string.IsNullOrEmpty(credentials.Password));

        if (isLogOn)
        {
            HttpCookie authenticationCookie = credentials.Request.Cookies.Get("SamlAuthCode");
            if (authenticationCookie != null && !String.IsNullOrEmpty(authenticationCookie.Value))
            {
                string authCode = HttpUtility.UrlDecode(authenticationCookie.Value);
                LfAuthenticationResponse response = null;
                bool renewal = false;
                using (Web.Util.Lock.GetReaderLock(m_connectionServiceProxyReadWriteLock))
                {
                    try
                    {
                        response = proxy.GetSamlToken(authCode, "Public", out renewal);
                    }
                    catch (System.ServiceModel.EndpointNotFoundException e)
                    {
                        // An unreachable service marks the proxy as unusable, which also skips
                        // caching the final assertion.
                        proxyIsGood = false;
                        AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Debug, AppServerLogger.ErrorType.Authentication, "Could not connect to the Obnevio Authentication Service:");
                        response = null;
                        proxy = null; // just to make double sure we dont use it later because the .net service condition is unknown at this point
                    }
                }
                if (response?.ConnectionStream != null)
                {
                    if (!renewal)
                    {
                        assertion = Encoding.UTF8.GetString(response.ConnectionStream);
                    }
                    else
                    {
                        // On renewal, the stored assertion is removed and a renewed one is
                        // requested from the directory-server realm; if none comes back, the fresh
                        // login below runs.
                        proxy.RemoveConnection(authCode, "Public");

                        Obnevio.LicenseManager.LMO.SessionToken tok = Obnevio.LicenseManager.LMO.SessionTokenFactory.RenewAssertion(
                            Obnevio.LicenseManager.LMO.Server.Connect(credentials.SingleSignOnServer.ServerName, credentials.SingleSignOnServer.isSecure, DMZMode.IsServerInDMZ).GetDatabaseByRealmName(credentials.SingleSignOnServer.DatabaseName),
                                Encoding.UTF8.GetString(response.ConnectionStream), null);

                        if (tok != null)
                        {
                            assertion = tok.SerializedToken;
                        }
                    }
                }
            }
        }

        // Without a reusable assertion, the user logs in to the realm on the single sign-on
        // server.
        if (String.IsNullOrEmpty(assertion))
        {
            Obnevio.LicenseManager.LMO.Database database = Obnevio.LicenseManager.LMO.Server.Connect(credentials.SingleSignOnServer.ServerName, credentials.IsSecure, DMZMode.IsServerInDMZ).GetDatabaseByRealmName(credentials.SingleSignOnServer.DatabaseName);
            // The organization is normalized: empty becomes "ROOT", "(root)" in any case becomes
            // "ROOT", "--" sequences are removed and the result is upper-cased. For example,
            // "--Sales--" becomes "SALES".
            string org = string.IsNullOrEmpty(credentials.SingleSignOnServer.Organization) ? "" : credentials.SingleSignOnServer.Organization;
            if (String.IsNullOrWhiteSpace(org))
            {
                org = "ROOT";
            }
            if (org.ToUpper() == "(ROOT)")
            {
                org = "ROOT";
            }
            org = org.Replace("--", "");    // Clean up string which is constructed from filters.
            org = org.ToUpper();
            string userName = credentials.UserName;
            // A leading backslash is trimmed, for example "\ann" becomes "ann".
            if (!String.IsNullOrEmpty(credentials.UserName) && credentials.UserName.StartsWith("\\"))
            {
                userName = credentials.UserName.TrimStart(new char[] { '\\' });
            }

            try
            {
                // With neither a user name nor a password, the login runs under the request's
                // Windows identity; otherwise the name, password and organization are sent and a
                // renewable token is requested.
                if (String.IsNullOrEmpty(credentials.UserName) && String.IsNullOrEmpty(credentials.Password))
                {
                    WindowsIdentity id = (WindowsIdentity)HttpContext.Current.User.Identity;
                    using (id.Impersonate())
                    {
                        database.LoginWindows();
                        assertion = database.SessionToken.SerializedToken;
                    }
                }
                else
                {
                    Obnevio.LicenseManager.LMO.SessionTokenParameters lfdsLoginParameters = new Obnevio.LicenseManager.LMO.SessionTokenParameters
                    {
                        Username = userName,
                        Password = credentials.Password,
                        Organization = org,
                        MakeTokenRenewable = true
                    };

                    database.Login(lfdsLoginParameters);
                    assertion = database.SessionToken.SerializedToken;
                }
            }
            catch (Obnevio.LicenseManager.LMO.LMOException rex)
            {
                // A directory-server exception with this HResult is swallowed and leaves the
                // assertion null; any other one is rethrown.
                if (rex.HResult != -2146233088)
                    throw rex;
            }
            catch (Exception e1)
            {
                try
                {
                    string domain = "";
                    // The user has not explicatly requested windows auth, but they did not use UPN form..
                    if (!credentials.UserName.Contains("\\") && !String.IsNullOrEmpty(domain))
                    {
                        string windowsUserName = domain + "\\" + credentials.UserName;
                        if (String.IsNullOrEmpty(credentials.UserName) && String.IsNullOrEmpty(credentials.Password))
                        {
                            WindowsIdentity id = (WindowsIdentity)HttpContext.Current.User.Identity;
                            using (id.Impersonate())
                            {
                                database.LoginWindows();
                                assertion = database.SessionToken.SerializedToken;
                            }
                        }
                        else
                        {
                            Obnevio.LicenseManager.LMO.SessionTokenParameters lfdsLoginParameters = new Obnevio.LicenseManager.LMO.SessionTokenParameters
                            {
                                Username = windowsUserName,
                                Password = credentials.Password,
                                Organization = org,
                                MakeTokenRenewable = true
                            };

                            database.Login(lfdsLoginParameters);
                            assertion = database.SessionToken.SerializedToken;
                        }
                    }
                    else
                    {
                        throw e1;
                    }
                }
                catch (Exception e2)
                {
                    // The two named directory-server exception types, recognized by their exact
                    // messages, become localized errors naming the database. A Win32 or COM
                    // failure with these codes rethrows the later failure, and anything else
                    // rethrows the first one.
                    if (e1.Message == "Exception of type 'Obnevio.LicenseManager.InvalidUsernamePasswordException' was thrown.")
                    {
                        throw new Exception(string.Format(StringTable.GetString("INVALID_CREDENTIAL_ERROR_FORMATTER"), database.Name));
                    }
                    else if (e1.Message == "Exception of type 'Obnevio.LicenseManager.UserNotFoundException' was thrown.")
                    {
                        throw new Exception(string.Format(StringTable.GetString("EXCEPTION_LFDS_NO_USERNAME_EXISTENCE"), credentials.UserName, database.Name));
                    }
                    // Logon should not complain about missing SQL permissions, if they are otherwise authenticated.
                    // The HResult exception is thrown when the SQL service does not have UPN alias, Win Service is detected for the failure as well.
                    if (e1 is System.ComponentModel.Win32Exception && (e1 as System.ComponentModel.Win32Exception).ErrorCode == -2147467259 ||
                        e1 is System.Runtime.InteropServices.COMException && (e1 as System.Runtime.InteropServices.COMException).ErrorCode == -1073470670)
                    {
                        throw e2;
                    }
                    throw e1;
                }
            }
        }

        // Caching writes the SamlAuthCode cookie that the reuse path above reads on the next
        // auto-login.
        if (proxyIsGood)
        {
            CacheSamlToken(assertion);
        }

        return assertion;
    }

    // return client version - refer to the sever assembly version
    private static string GetVersionString()
    {
        // Returns the file version of the executing assembly, or an empty string when it cannot be
        // read.
        try
        {
            return System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
        }
        catch (Exception)
        {
            return String.Empty;
        }
    }

    /// <summary>
    /// Uses the bootstrap token string when the context carries one. Otherwise it writes the
    /// context's SAML 2 security token to XML with the token handler. It returns null when the
    /// identity has no bootstrap context.
    /// </summary>
    private static string GetBootstrapTokenXml(System.Security.Claims.ClaimsIdentity claimsId)
    {
        string bootstrapTokenXml = null;       // in CTP 2 format

        var bootstrapContext = claimsId.BootstrapContext as BootstrapContext;
        if (bootstrapContext != null)
        {
            if (bootstrapContext.Token == null)
            {   // we need to manually serialize the token
                var samlToken = bootstrapContext.SecurityToken as Saml2SecurityToken;

                var tokenHandler = new Saml2SecurityTokenHandler(new SamlSecurityTokenRequirement());

                // Create XmlTextreader from bootstrapToken string
                StringBuilder bootstrapTokenStrBuilder = new StringBuilder();
                using (XmlWriter writer = XmlWriter.Create(bootstrapTokenStrBuilder))
                {
                    tokenHandler.WriteToken(writer, samlToken);
                }
                bootstrapTokenXml = bootstrapTokenStrBuilder.ToString();
            }
            else
            {   // we can use the token as it is
                bootstrapTokenXml = bootstrapContext.Token;
            }
        }
        return bootstrapTokenXml;
    }


    /// <summary>
    /// Disconnects only when the repository is logged in and releasing the shared reference leaves
    /// no other user of the connection. Errors are logged, and the trustee attribute cache is
    /// cleared afterwards, but only during a request with a session.
    /// </summary>
    public void Disconnect(string repoName)
    {
        WAMRepository repo = null;

        try
        {
            repo = GetRepositoryByName(repoName);
            if (IsLoggedIn(repo))
            {
                if (this.ReleaseSharedDatabaseReference(repo))
                {
                    ForceDisconnect(repo);
                }
            }
        }
        catch (Exception ex)
        {
            AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Debug, AppServerLogger.ErrorType.Authentication, "Error while logging out of repository/Disconnect/ForceDisconnect:");
        }

        try
        {
            if (HttpContext.Current != null && HttpContext.Current.Session != null && repo != null)
            {
                repo.SettingsCache.ClearTrusteeAttributeSessionCache();
            }
        }
        catch (Exception ex)
        {
            AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Debug, AppServerLogger.ErrorType.Authentication, "Error while logging out of repository/Disconnect/ClearTrusteeAttributeSessionCache:");
        }
    }

    /// <summary>
    /// Force-disconnects every stored repository without checking sharing references, clears its
    /// trustee attribute cache and destroys it. Disconnect and cache errors are logged, while an
    /// exception from Destroy stops the loop.
    /// </summary>
    public void DisconnectAll()
    {
        foreach (var persistedRepo in GetPersistedRepositories())
        {
            try
            {
                ForceDisconnect(persistedRepo.Value);
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Debug, AppServerLogger.ErrorType.Authentication, "Error while logging out of repository/DisconnectAll/ForceDisconnect:");
            }

            try
            {
                persistedRepo.Value.SettingsCache.ClearTrusteeAttributeSessionCache();
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Debug, AppServerLogger.ErrorType.Authentication, "Error while logging out of repository/DisconnectAll/ClearTrusteeAttributeSessionCache:");
            }

            persistedRepo.Value.Destroy();
        }
    }

    /// <summary>
    /// Clears every stored repository's cache, passing true to each one.
    /// </summary>
    public void ClearAllRepositoryCaches()
    {
        foreach (var persistedRepo in GetPersistedRepositories())
        {
            persistedRepo.Value.ClearCache(true);
        }
    }

    /// <summary>
    /// Counts stored repositories whose session exists and is connected; a repository that throws
    /// while being inspected is logged and not counted.
    /// </summary>
    public int ConnectedRepositoryCount()
    {
        int count = 0;
        foreach (var persistedRepo in GetPersistedRepositories())
        {
            try
            {
                if (!persistedRepo.Value.IsNullSession() && persistedRepo.Value.Session.IsConnected)
                {
                    count++;
                }
            }
            catch (Exception e)
            {
                AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Debug, AppServerLogger.ErrorType.Authentication);
            }
        }
        return count;
    }

    /// Closes the open entries, terminates the repository connection and removes the stored
    /// authentication code of the connection from the authentication service.
    /// 
    private void ForceDisconnect(WAMRepository repo)
    {
        // Closes open entries before the connection ends. Then, unless the cookie mode is
        // PublicOnly, it removes the stored authentication code from the service. A repository
        // without a token uses "AuthCode-<NAME>", and one with a token uses "SamlAuthCode". The
        // code is read from the response cookie set during this request first, then from the
        // request.
        string repoName = repo.RepoReg.Name;
        repo.OpenEntries.CloseAll();
        repo.TerminateConnection();
        AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.None, "ForceDisconnect");

#pragma warning disable CS0618 // nativeOnly is deprecated. Not removing for backwards compatibility.
        if ((Configuration.Instance.GetConfiguration().CookieAuthenticationMode != CookieAuthenticationMode.PublicOnly) &&
            (HttpContext.Current != null) && (HttpContext.Current.Request != null))
#pragma warning restore CS0618
        {
            string authCode = null;
            string authCodeCookieName = String.IsNullOrEmpty(repo.Token) ? "AuthCode-" + repoName.ToUpper() : "SamlAuthCode";

            HttpCookie authCookie = HttpContext.Current.Response.Cookies.Get(authCodeCookieName);
            if (authCookie != null)
            {
                authCode = HttpUtility.UrlDecode(authCookie.Value);
            }
            if (String.IsNullOrEmpty(authCode))
            {
                authCookie = HttpContext.Current.Request.Cookies.Get(authCodeCookieName);
                authCode = authCookie == null ? null : HttpUtility.UrlDecode(authCookie.Value);
            }
            if (!string.IsNullOrEmpty(authCode))
            {
                ILfAuthenticationService proxy = AuthenticationServiceFactory.GetConnectionServiceProxy();
                // The removal runs under the writer lock; an unreachable service is ignored.
                using (Web.Util.Lock.GetWriterLock(m_connectionServiceProxyReadWriteLock))
                {
                    try
                    {
                        proxy.RemoveConnection(authCode, GetAuthenticationProfile(HttpContext.Current.Request, HttpContext.Current.Response));
                    }
                    catch (System.ServiceModel.EndpointNotFoundException)
                    { // Ignored: For backwards compatibility.
                    }
                }
            }
        }
    }

    /// <summary>
    /// Attaches the connection shared under the given key to this connection manager.
    /// </summary>
    /// <param name="repoName"></param>
    /// <returns></returns>
    public bool ShareConnection(string repoName, string user, string sharingKey, IRepositoryConfiguration configuration, bool throwIfFail)
    {
        // A missing configuration is looked up by name, and a repository without configuration
        // cannot be shared. The entry is fetched for sharing, and its message queue is restored
        // into the current session. The repository name must match exactly, with case, before this
        // manager references the shared session. The updated entry is written back to the table.
        // An AccessViolationException from the lookup is not an ApplicationException and
        // propagates.
        if (configuration == null)
        {
            configuration = GetRepositoryConfiguration(repoName);
            if (configuration == null)
            {
                return false;
            }
        }

        try
        {
            SharingInformation info = RetrieveSharedConnection(sharingKey, true);
            if (info != null)
            {
                WebStorageUtil.GetWebStorage(HttpContext.Current.Session.SessionID).SetSerializedMessageQueue(info.MessageQueue);

                try
                {
                    if (info.Repository != repoName)
                    {
                        return false;
                    }

                    // Keeps an existing authenticated repository and otherwise installs the shared
                    // session.
                    this.AddRepositoryReference(repoName, info.Session, info.RepositoryRegistration, true);

                    // The last activity: Update the repository.
                    if (info.AddReference(this))
                    {
                        _SharingTable[sharingKey] = info;
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception e)
                {
                    if (throwIfFail)
                    {
                        throw;
                    }
                    AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Authentication, null);
                    // fall through
                }
            }
        }
        catch (ApplicationException)
        {
            return false;
        }
        return false;
    }

    /// <summary>
    /// Releases a reference to the shared connection; returns true when the connection can be closed.
    /// </summary>
    /// <returns></returns>

    private bool ReleaseSharedDatabaseReference(WAMRepository repo)
    {
        // Retrieve SessionKey
        string sharingKey = GetSharingKey(this, repo.Name);
        // No entry means nothing is shared, so the connection may be closed. For a matching
        // repository, one reference is released and the entry written back, and the connection may
        // close once the count reaches zero: 2 to 1 gives false, 1 to 0 gives true. An entry for
        // another repository gives false.
        SharingInformation information = RetrieveSharedConnection(sharingKey, false);

        if (information == null)
        {
            return true;
        }
        else if (repo.Name == information.Repository)
        {
            bool result = (information.Release(this) <= 0);
            _SharingTable[sharingKey] = information;
            return result;
        }

        return false;
    }

    /// <summary>
    /// Serializes the session's long-poll message queue into a new sharing entry and returns the
    /// sharing key that another session passes to ShareConnection.
    /// </summary>
    public string MakeAvailableForSharing(string repoName)
    {
        IStateServer webStorage = WebStorageUtil.GetWebStorage(HttpContext.Current.Session.SessionID);
        object msgQueue = webStorage.SerializeMessageQueue(webStorage.GetLongPollMessageQueue());
        return AddInformationToShareTable(this, repoName, msgQueue);
    }

    /// <summary>
    /// Works on a snapshot from ToArray, so removal does not disturb the enumeration. Entries more
    /// than a day past expiry, or ones that throw when checked, are removed. Every exception is
    /// swallowed, because an unhandled exception in a timer callback would end the process.
    /// </summary>
    private static void CleanupSharedDataCallback(object state)
    {
        try
        {
            List<string> deleteList = new List<string>();
            foreach (var item in _SharingTable.ToArray())
            {
                try
                {
                    if (item.Value.IsAncient)
                    {
                        deleteList.Add(item.Key);
                    }
                }
                catch (Exception)
                {
                    deleteList.Add(item.Key);
                }
            }

            if (deleteList.Count > 0)
            {
                foreach (var key in deleteList)
                {
                    _SharingTable.Remove(key);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns the stored entry whether or not it has expired; expiry only gates the sharing check.
    /// When fetched for sharing, a live, activated entry whose key ends with its lower-cased
    /// repository name throws an AccessViolationException. An ApplicationException gives null.
    /// </summary>
    static private SharingInformation RetrieveSharedConnection(string key, bool forSharing)
    {
        try
        {
            SharingInformation info = null;
            if (_SharingTable.TryGetValue(key, out info))
            {
                if (info != null && !info.IsExpired)
                {
                    if (forSharing)
                    {
                        if (info.IsActivated && !string.IsNullOrEmpty(info.Repository) && key.EndsWith(info.Repository.ToLower()))
                        {
                            throw new System.AccessViolationException(WebAccessMobileResources.StringTable.GetString("UNAUTHORIZED_SHARING_KEY_ACCESS_VIOLATION"));
                        }
                    }
                }
            }
            return info;
        }
        catch (ApplicationException)
        {
            // fall-through
        }

        return null;
    }

    /// <summary>
    /// Builds a new entry from this manager's repository session under its sharing key.
    /// </summary>
    static private string AddInformationToShareTable(WAMConnectionManager cm, string repoName, object messageQueue)
    {
        return AddInformationToShareTable(GetSharingKey(cm, repoName), new SharingInformation(cm, repoName, messageQueue));
    }

    /// <summary>
    /// A live entry under the key keeps its count and expiry and only takes the new session data; a
    /// missing or expired entry is replaced. Exceptions are ignored and the key is always returned.
    /// </summary>
    static private string AddInformationToShareTable(string key, SharingInformation info)
    {
        try
        {
            SharingInformation originalInfo = null;
            if (_SharingTable.TryGetValue(key, out originalInfo) && (originalInfo != null) && !originalInfo.IsExpired)
            {
                _SharingTable[key].UpdateReferences(info);
            }
            else
            {
                _SharingTable[key] = info;
            }
        }
        catch (Exception)
        {
            // Don't care...
        }
        return key;
    }

    /// <summary>
    /// Each session and repository has one key stored under "SharingKey/&lt;repository&gt;",
    /// created from the next token on first use and reused afterwards.
    /// </summary>
    static private string GetSharingKey(WAMConnectionManager manager, string repoName)
    {
        var session = WebStorageUtil.GetWebStorage(manager.SessionID).GetStorage<string>("SharingKey/" + repoName);
        string sharingKey = session.Read();
        if (sharingKey == null)
        {
            sharingKey = Obnevio.WebAccessMobileCommon.Util.TokenFactory.NextToken().ToString();
            session.Write(sharingKey);
        }
        return sharingKey;
    }

    /// <summary>
    /// Overwrites the key stored for the repository in the manager's session, so that manager
    /// releases the shared entry under that key.
    /// </summary>
    static private void SetSharingKey(WAMConnectionManager manager, string repoName, string sharingKey)
    {
        IStateServer sessionState = WebStorageUtil.GetWebStorage(manager.SessionID);
        sessionState.GetStorage<string>("SharingKey/" + repoName).Write(sharingKey);
        return;
    }

    //
    // Removes out of session 
    //
    void RemoveExpiredWopiLocks(string repositoryName)
    {
        // Loads the repository, creating it if needed and ignoring failures, then disposes this
        // repository's timer and schedules a new one with nextCheckMs as its due time.
        int nextCheckMs = 0;
        try
        {
            GetRepositoryByName(repositoryName);
        }
        catch
        {
        }

        StopWopiLocksTimer(repositoryName);
        StartWopiLocksTimer(repositoryName, nextCheckMs);
    }

    void AddRepositoryReference(string repoName, Session sess, RepositoryRegistration repoReg, bool skipNotification = false)
    {
        // A new repository is created only when none exists or its session is missing or
        // unauthenticated, and only then is its timer started with no delay.
        IPersistedObject<WAMRepository> persistedRepo = GetPersistedRepository(repoName);

        WAMRepository repo = persistedRepo.Value;
        if (repo == null || repo.IsNullSession() || !repo.Session.IsAuthenticated)
        {
            repo = new WAMRepository(sess, repoReg, this.SessionID, "");
            persistedRepo.Value = repo;

            StartWopiLocksTimer(repo.Name, 0);
        }

        return;
    }

    internal void StartWopiLocksTimer(string repositoryName, int dueTime)
    {
        // One timer per repository is created on first use with both times infinite, so it does
        // not fire until Change sets a due time. The period stays infinite, so each Change
        // schedules a single run with the repository name as its state.
        System.Threading.Timer wopiLocksTimer = m_wopiLocksTimers.GetOrAdd(repositoryName, r => new System.Threading.Timer(o => RemoveExpiredWopiLocks((string)o), r, Timeout.Infinite, Timeout.Infinite));
        wopiLocksTimer.Change(dueTime, Timeout.Infinite);
    }

    private void StopWopiLocksTimer(string repositoryName)
    {
        System.Threading.Timer repoTimer;
        // Removing the entry first means a later StartWopiLocksTimer creates a fresh timer;
        // failures while stopping or disposing the old one are ignored.
        if (m_wopiLocksTimers.TryRemove(repositoryName, out repoTimer))
        {
            try { repoTimer.Change(Timeout.Infinite, Timeout.Infinite); }
            catch { }
            try { repoTimer.Dispose(); }
            catch { }
        }
    }

    //
    // Static methods that provides Web Api methods with quick access Session objects
    //
    public static WAMRepository GetRepositoryHelper(WebAccessMobileSession WASession, string repoName)
    {
        // Goes through GetRepositoryByName, so a missing repository object is created and an empty
        // name throws.
        return WASession.ConnectionManager.GetRepositoryByName(repoName);
    }
    /// <summary>
    /// Finds the manager of the given ASP.NET session first, then the repository.
    /// </summary>
    public static WAMRepository GetRepositoryHelper(HttpSessionState session, string repoName)
    {
        return WebAccessMobileSession.GetSessionObject(session).ConnectionManager.GetRepositoryByName(repoName);
    }
    /// <summary>
    /// Returns the repository's session, which may not be logged in; IsLoggedIn checks that.
    /// </summary>
    public static ISession GetSessionHelper(WebAccessMobileSession WASession, string repoName)
    {
        return WASession.ConnectionManager.GetRepositoryByName(repoName).Session;
    }
    /// <summary>
    /// Loads the user settings through the repository's settings cache, passing the same true flag
    /// as GetLoggedInUserSettings.
    /// </summary>
    public static WAMUserSettings GetSettingsHelper(WebAccessMobileSession WASession, string repoName)
    {
        WAMRepository repo = WASession.ConnectionManager.GetRepositoryByName(repoName);
        return repo.SettingsCache.GetUserSettings(repo, true);
    }
}
