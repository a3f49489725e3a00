/*
 * Keeps, for each mobile device, the login cookies from every Forms server it signs in to, and
 * makes the sign-in, sign-out and push-notification calls to those servers.
 * AssociateDeviceWithNewFormConnection checks the server version first. It then signs in either by
 * posting a wrapped SAML token or through the plain account login form, and on some failures it
 * falls back from the first to the second. Both sign-in paths record the returned cookies in a
 * device-to-server-to-cookie map while holding a lock on that map, then fetch the user's settings
 * to fill the response and to store the device's cookie container. The logoff methods rebuild
 * cookies from that map, log the action, request the server's logoff page and drop the entries;
 * both maps live on the one shared instance, so every caller works on the same state, and several
 * methods read HttpContext.Current and its session, so they must run inside a web request.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Protocols.WSTrust;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Xml;
using Obnevio.LicenseManager.LMO;
using Obnevio.WebAccessMobile.Exceptions;
using Obnevio.WebAccessMobile.Helper;
using Obnevio.WebAccessMobile.Model;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobileResources;
using NotificationHost.ServiceInterface;
using HtmlAgilityPack;

namespace Obnevio.WebAccessMobile.Connection
{
    /// <summary>
    /// Singleton: the private constructor and the static Manager field make Instance the only way
    /// in, so the cookie maps below are shared across the whole process.
    /// </summary>
    public class FormManager
    {
        private FormManager()
        {
        }


        /// <summary>
        /// Receives the user settings JSON in ParseAccountInformation; these four values are copied
        /// into the connection response.
        /// </summary>
        private class FormUserSettings
        {
            public string alias { get; set; }
            public string email { get; set; }
            public string name { get; set; }
            public string sid { get; set; }
        }
        private static readonly FormManager Manager = new FormManager();
        /// <summary>
        /// Used by both the subscribe and the unsubscribe paths, which ask it for a proxy on each
        /// call.
        /// </summary>
        private static INotificationServiceProxyFactory NotificationServiceProxyFactory = new NotificationServiceProxy();
        /// <summary>
        /// Evaluated once when the class is initialised, and nothing in this class assigns it
        /// again, so the cloud or on-premises choice it drives is fixed from then on.
        /// </summary>
        private static bool CloudMode = OperationMode.Mode == Mode.Cloud;

        public static FormManager Instance
        {
            get { return Manager; }
        }


        /// <summary>
        /// A map of session keys to free DSIDs
        /// </summary>
        private readonly Dictionary<Tuple<string, string>, string> _sessionKeys = new Dictionary<Tuple<string, string>, string>();
        /// <summary>
        /// Maps a device ID to the cookie container last used to reach a Forms server. An entry is
        /// filled only after a successful user settings read and is removed on logoff; access is
        /// guarded by locking the dictionary itself.
        /// </summary>
        public SerializableDictionary<string, CookieContainer> containerdictionary = new SerializableDictionary<string, CookieContainer>();

        /// <summary>
        /// Keyed by device ID, then by the Forms server URL exactly as given at login, then by
        /// cookie name, giving the cookie value. URLs that differ only by a trailing slash become
        /// separate entries; writers lock this dictionary.
        /// </summary>
        private Dictionary<string, Dictionary<string, Dictionary<string, string>>> deviceToFormsServerCookieContainer = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();

        /// <summary>
        /// Joins the device's server URLs with commas, e.g. servers a and b give "a,b"; an unknown
        /// or null device ID throws inside the try, and the method returns an empty string.
        /// </summary>
        public string GetFormServerFormDeviceID(string deviceID)
        {
            lock (this.deviceToFormsServerCookieContainer)
            {
                try
                {
                    return string.Join(",", this.deviceToFormsServerCookieContainer[deviceID].Keys.ToArray());

                }
                catch (Exception) { return ""; }
            }
        }

        // Add a cookie container to containerDictionary based on device ID param
        public void AddCookieFormConnections(string deviceID, CookieContainer container)
        {
            lock (this.containerdictionary)
            {
                // Replaces any earlier container, so only the cookies from the device's most
                // recent login are kept.
                if (containerdictionary.ContainsKey(deviceID))
                {
                    containerdictionary[deviceID] = container;
                }
                else
                {
                    containerdictionary.Add(deviceID, container);
                }
            }
        }


        // Unsubscribe the device from notifications when the Forms version is unknown or older than 10.3
        public bool UnsubscribeNotification(string deviceID, string formsVersion = null)
        {
            bool send = true;

            // A null or blank version is treated as unknown, so the device is unsubscribed.
            // Otherwise the comparison decides: "10.2" gives send true, while "10.3" or "11.0"
            // gives false. A string that Version cannot parse throws here before any service call.
            if (!string.IsNullOrWhiteSpace(formsVersion))
            {
                Version minVer = new Version("10.3");
                Version ver = new Version(formsVersion);

                send = ver < minVer;
            }

            if (send)
            {
                IServiceInterface proxy = NotificationServiceProxyFactory.GetNotificationServiceProxy();

                proxy.UnSubscribeFromForms(deviceID);
            }

            // The result tells DisassociateDeviceFromAllFormConnections whether an unsubscribe
            // call was actually made.
            return send;
        }

        #region Mobile Connection

        /// <summary>
        /// Removes the cookie container stored for the device
        /// </summary>
        /// <param name="deviceID">Device Id</param>
        public void RemoveCookieFormConnections(string deviceID)
        {
            lock (this.containerdictionary)
            {
                if (this.containerdictionary.ContainsKey(deviceID))
                {
                    this.containerdictionary.Remove(deviceID);
                }
            }

        }
        #endregion

        /// <summary>
        /// Logs the device out of all Forms servers it is connected to and removes its stored cookies
        /// </summary>
        /// <param name="deviceID">Device Id</param>
        public void DisassociateDeviceFromAllFormConnections(string deviceID)
        {
            // The container entry is removed even for a device with no server map, because that
            // check only comes after this call.
            this.RemoveCookieFormConnections(deviceID);

            lock (deviceToFormsServerCookieContainer)
            {
                // A null or blank ID, or a device with no recorded servers, ends here with only
                // its container entry removed.
                if (string.IsNullOrWhiteSpace(deviceID) || !deviceToFormsServerCookieContainer.ContainsKey(deviceID))
                {
                    return;
                }


                bool notificationSvcCalled = false;
                foreach (KeyValuePair<string, Dictionary<string, string>> entry in deviceToFormsServerCookieContainer[deviceID])
                {
                    string formsURL = entry.Key;
                    string version = WebHelper.ParseVersion(formsURL, CloudMode);
                    // The unsubscribe goes out at most once per device. After a call returns true,
                    // later servers skip it; a server at 10.3 or above returns false, so the next
                    // server's version is tried.
                    if (!notificationSvcCalled)
                    {
                        notificationSvcCalled = UnsubscribeNotification(deviceID, version);
                    }

                    // Only the five known session cookies are rebuilt, each with path "/" on the
                    // server's host, so that the logoff request sends them.
                    CookieContainer container = new CookieContainer();
                    if (entry.Value.ContainsKey(".LFFORMSAUTH"))
                    {
                        container.Add(new Cookie(".LFFORMSAUTH", entry.Value[".LFFORMSAUTH"], "/", (new Uri(entry.Key)).Host));
                    }
                    if (entry.Value.ContainsKey(".LFFORMSGROUP"))
                    {
                        container.Add(new Cookie(".LFFORMSGROUP", entry.Value[".LFFORMSGROUP"], "/", (new Uri(entry.Key)).Host));
                    }
                    if (entry.Value.ContainsKey("ASP.NET_SessionId"))
                    {
                        container.Add(new Cookie("ASP.NET_SessionId", entry.Value["ASP.NET_SessionId"], "/", (new Uri(entry.Key)).Host));
                    }
                    if (entry.Value.ContainsKey("LMAuth"))
                    {
                        container.Add(new Cookie("LMAuth", entry.Value["LMAuth"], "/", (new Uri(entry.Key)).Host));

                    }
                    if (entry.Value.ContainsKey(".ASPXAUTH"))
                    {
                        container.Add(new Cookie(".ASPXAUTH", entry.Value[".ASPXAUTH"], "/", (new Uri(entry.Key)).Host));
                    }


                    // Requires HttpContext.Current and its session; the username is looked up per
                    // server URL, so each logoff is logged against its own server.
                    WAMLogger.LogSqlite(HttpContext.Current.Session.SessionID, WAMConnectionManager.GetLastUsername(HttpContext.Current.Request, entry.Key), WAMConnectionManager.GetDeviceId(HttpContext.Current.Request), "DEVICES_LOG_ACTION_LOGOUT", "", entry.Key);

                    HttpWebResponse resp; //We could technically just wait for this to finish
                    // The response is not inspected; the request only asks the server to end the
                    // session that these cookies belong to.
                    WebHelper.GetData(new Uri(entry.Key.TrimEnd('/') + "/account/logoff"), container, true, out resp);
                }

                // The device entry is removed after the loop, because the loop is enumerating that
                // entry's dictionary.
                deviceToFormsServerCookieContainer.Remove(deviceID);
            }
        }

        public void DisassociateDeviceFromFormConnection(string deviceID, string formServer)
        {
            Dictionary<string, string> sessionVars = null;
            // Only the cookie dictionary is fetched under the lock; the cookies are built after
            // the lock is released.
            lock (deviceToFormsServerCookieContainer)
            {
                // If the device or the server is unknown, there is nothing to log off, so the
                // method returns without logging or making a request.
                if (!deviceToFormsServerCookieContainer.ContainsKey(deviceID))
                {
                    return;
                }

                if (!deviceToFormsServerCookieContainer[deviceID].ContainsKey(formServer))
                {
                    return;
                }

                sessionVars = deviceToFormsServerCookieContainer[deviceID][formServer];
            }

            CookieContainer container = new CookieContainer();
            if (sessionVars.ContainsKey(".LFFORMSAUTH"))
            {
                container.Add(new Cookie(".LFFORMSAUTH", sessionVars[".LFFORMSAUTH"], "/", (new Uri(formServer)).Host));
            }
            if (sessionVars.ContainsKey(".LFFORMSGROUP"))
            {
                container.Add(new Cookie(".LFFORMSGROUP", sessionVars[".LFFORMSGROUP"], "/", (new Uri(formServer)).Host));
            }
            if (sessionVars.ContainsKey("ASP.NET_SessionId"))
            {
                container.Add(new Cookie("ASP.NET_SessionId", sessionVars["ASP.NET_SessionId"], "/", (new Uri(formServer)).Host));
            }
            if (sessionVars.ContainsKey("LMAuth"))
            {
                container.Add(new Cookie("LMAuth", sessionVars["LMAuth"], "/", (new Uri(formServer)).Host));
            }
            if (sessionVars.ContainsKey(".ASPXAUTH"))
            {
                container.Add(new Cookie(".ASPXAUTH", sessionVars[".ASPXAUTH"], "/", (new Uri(formServer)).Host));
            }

            //  No need to make a web request for regenerated cookies for device ids that don't exist in the map
            lock (deviceToFormsServerCookieContainer)
            {
                // When this method is called from a login method that already holds this lock, the
                // same thread simply re-enters it, because C# locks are reentrant. Removing the
                // device key after its last server leaves no device entry without servers.
                deviceToFormsServerCookieContainer[deviceID].Remove(formServer);
                if (deviceToFormsServerCookieContainer[deviceID].Count == 0)
                {
                    deviceToFormsServerCookieContainer.Remove(deviceID);
                }
            }

            WAMLogger.LogSqlite(HttpContext.Current.Session.SessionID, WAMConnectionManager.GetLastUsername(HttpContext.Current.Request, formServer), WAMConnectionManager.GetDeviceId(HttpContext.Current.Request), "DEVICES_LOG_ACTION_LOGOUT", "", formServer);

            HttpWebResponse resp; //We could technically just wait for this to finish
            // The entries are removed before the logoff request, so the map is already updated
            // even if this request throws.
            WebHelper.GetData(new Uri(formServer.TrimEnd('/') + "/account/logoff"), container, true, out resp);
        }


        public void SubscribeNotification(string deviceID, CookieContainer cookieContainer, string regtoken,
            string formServer, string formSid, PlatformType platformType)
        {
            // formServer is appended to directly here, so it must end with a slash; the other
            // methods trim the URL and add one themselves.
            var url = new Uri(formServer + "webapi/v1/notification/GetPushNotificationToken?forceNew=false&skipErrMsg=true");


            // Creation of the web request
            var request = WebRequest.Create(url) as HttpWebRequest;

            // Set values for the request back
            request.Method = "GET";
            request.ContentType = "application/json";
            request.ContentLength = 0;
            request.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
            // Redirects are returned as they are instead of being followed.
            request.AllowAutoRedirect = false;
            request.CookieContainer = cookieContainer;
            try
            {
                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    Stream getPushTokenStream = response.GetResponseStream();
                    if (getPushTokenStream == null)
                    {
                        // A missing stream, or a body that deserializes to null, ends the method
                        // quietly without any subscription.
                        return;
                    }
                    var getPushTokenSerializer = new DataContractJsonSerializer(typeof(PushServiceRegisterResponse));
                    var pushTokenResponse = getPushTokenSerializer.ReadObject(getPushTokenStream) as PushServiceRegisterResponse;
                    if (pushTokenResponse == null)
                    {
                        return;
                    }
                    // Got push token, register with Notification server
                    try
                    {
                        // The push hub details from the server, the device's registration token,
                        // the license serial and the platform number are sent together. Any
                        // failure here is logged as critical and not rethrown, so the caller
                        // cannot tell that it failed.
                        IServiceInterface proxy = NotificationServiceProxyFactory.GetNotificationServiceProxy();

                        string serialno = License.GetLicense().Serial;

                        proxy.SubscribeToForms(License.GetLicense().Serial, deviceID, regtoken, pushTokenResponse.Token, pushTokenResponse.HubAddress, pushTokenResponse.HubName, (int)platformType, formSid);
                    }
                    catch (Exception e)
                    {
                        // we are silently failing
                        AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical);
                    }
                }
            }
            catch (WebException we)
            {
                AppServerLogger.LogException(we, WAMLoggingOptions.LogLevel.Important);

                // An error status arrives as a WebException, whose body may carry a JSON list of
                // errors from the server.
                Stream responseStream = we.Response?.GetResponseStream();
                if (responseStream == null)
                {
                    throw we;
                }
                FormsErrors result;
                // If that list cannot be read, or is empty, the original WebException is rethrown;
                // the catch below also catches the throw made inside this try and rethrows the
                // same exception.
                try
                {
                    var serializer = new DataContractJsonSerializer(typeof(FormsErrors));
                    result = serializer.ReadObject(responseStream) as FormsErrors;
                    if (result == null || result.Errors == null || result.Errors.Length == 0)
                    {
                        throw we;
                    }
                }
                catch
                {
                    throw we;
                }

                // Only the first server error is reported: its status becomes the error code, and
                // its message is used both as the text and as the string code.
                throw new MobileException(ErrorSource.Forms, result.Errors[0].Message)
                {
                    ErrorCode = result.Errors[0].Status,
                    ErrorStringCode = result.Errors[0].Message
                };
            }
        }

        /// <summary>
        /// Fetches the signed-in user's settings with the login cookies and maps them to a
        /// connection response; the container is stored for the device only when this succeeds. Any
        /// failure is logged and returns an empty, non-null response, so callers can set fields on
        /// it without a null check, but its name, email and sid are null.
        /// </summary>
        private ConnectionUsageManager.DeviceFormConnectionResponse ParseAccountInformation(string deviceID, string formServer, CookieContainer cookieContainer)
        {
            try
            {
                HttpWebResponse usersettingsresponse;
                Uri userSettingsUrl = new Uri(formServer.TrimEnd('/') + "/usersettings/getusersettings");
                string userSettingsData = WebHelper.GetData(userSettingsUrl, cookieContainer, false, out usersettingsresponse);
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                FormUserSettings result = serializer.Deserialize<FormUserSettings>(userSettingsData);
                AddCookieFormConnections(deviceID, cookieContainer);
                return new ConnectionUsageManager.DeviceFormConnectionResponse()
                {
                    FullName = result.name,
                    Email = result.email,
                    Displayname = result.alias,
                    Sid = result.sid
                };
            }
            catch (Exception e)
            {
                AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Important, AppServerLogger.ErrorType.Generic, StringTable.GetString("EXCEPTION_FORM_SERVER_CONNECTION_ERROR"));
                return new ConnectionUsageManager.DeviceFormConnectionResponse();
            }
        }

        /// <summary>
        /// issue a LoginHandler request to Forms. 
        /// </summary>
        /// <param name="deviceID"></param>
        /// <param name="credentials"></param>
        /// <param name="cookieContainer"></param>
        /// <returns>return null if LoginHandler request fails. return a DeviceFormConnectionResponse if successful</returns>
        private ConnectionUsageManager.DeviceFormConnectionResponse IssueLoginRequest(string deviceID, LoginCredentials credentials, out string responseData, out CookieContainer cookieContainer)
        {
            HttpWebResponse response;
            Uri formLoginUrl = new Uri(credentials.FormServer.TrimEnd('/') + "/account/login");
            cookieContainer = new CookieContainer();
            // The mobile client's own ASP.NET session cookie is forwarded to the Forms host, so
            // the login runs in that session; a missing or empty cookie is skipped.
            var cookie = HttpContext.Current.Request.Cookies.Get("ASP.NET_SessionId");
            if (cookie != null && !string.IsNullOrEmpty(cookie.Value))
            {
                cookieContainer.Add(new Cookie(cookie.Name, cookie.Value, string.IsNullOrEmpty(cookie.Path) ? null : cookie.Path)
                {
                    Domain = formLoginUrl.Host
                });
            }

            // The request is rejected here only when both values are empty; if just one is empty,
            // the request still goes to the server.
            if (string.IsNullOrEmpty(credentials.Password) && string.IsNullOrEmpty(credentials.UserName))
            {
                throw new Exception(StringTable.GetString("USERNAME_PASSWORD_INCORRECT_MSG"));
            }

            responseData = WebHelper.PostFormData(formLoginUrl, cookieContainer, new Dictionary<string, Object>()
            {
                {"UserName", ((credentials.Domain == null) ?
                credentials.UserName :
                credentials.Domain + @"\" + credentials.UserName)},
                {"Password",credentials.Password},
                {"RememberMe",credentials.RememberMe}
            }, out response);

            // If redirected, the Forms Server detected an error.
            if (response.StatusCode == HttpStatusCode.Found)
            {
                // A redirect to the home error404 page is treated as a server too old for this
                // login; any other redirect goes on to the cookie check.
                string message = response.Headers["Location"];
                if (message != null && message.ToLower().StartsWith("/forms/home/error404"))
                {
                    throw new Exception(StringTable.GetString("EXCEPTION_FORM_SERVER_VERSION_LOW"));
                }
            }
            // The .LFFORMSAUTH cookie marks a successful login; without it, the returned HTML page
            // is searched for the reason.
            Cookie authCookie = response.Cookies[".LFFORMSAUTH"];
            if (authCookie == null)
            {
                // login failed -  parse the HTML response for the error messages, and throw an exception.
                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(responseData);
                var htmlBody = doc.DocumentNode;
                if (htmlBody != null)
                {
                    if (htmlBody.InnerHtml.Contains("LFF2300-AuthenticationDisabled"))
                    {
                        throw new Exception(StringTable.GetString("USERNAME_PASSWORD_INCORRECT_MSG"));
                    }
                    // Every error paragraph inside an err_page block is collected, joined one per
                    // line and thrown as a single message. If none is found, the method returns
                    // null and the caller decides what to do.
                    HtmlNodeCollection errorNodes = htmlBody.SelectNodes("//div[contains(@class, 'err_page')]/p[contains(@class,'lf-body-1')]");
                    if (errorNodes != null && errorNodes.Count > 0)
                    {
                        string allErrors = string.Join("\n", errorNodes.Select(node => node.InnerText));
                        throw new Exception(allErrors);
                    }
                }
                return null;
            }
            Cookie sessionCookie = response.Cookies["ASP.NET_SessionId"];
            Cookie groupCookie = response.Cookies[".LFFORMSGROUP"];
            Cookie lmAuthCookie = response.Cookies["LMAuth"];
            Cookie aspxAuthCookie = response.Cookies[".ASPXAUTH"];

            lock (deviceToFormsServerCookieContainer)
            {
                // Save away the auth, session and group cookies for use in future requests
                if (authCookie != null || sessionCookie != null || groupCookie != null ||
                    lmAuthCookie != null || aspxAuthCookie != null)
                {
                    if (!this.deviceToFormsServerCookieContainer.ContainsKey(deviceID))
                    {
                        this.deviceToFormsServerCookieContainer.Add(deviceID, new Dictionary<string, Dictionary<string, string>>());
                    }

                    // A previous session on the same server is logged off first. That call
                    // re-enters this lock and may remove the device key, and the assignment below
                    // puts the key back.
                    if (this.deviceToFormsServerCookieContainer[deviceID].ContainsKey(credentials.FormServer))
                    {
                        DisassociateDeviceFromFormConnection(deviceID, credentials.FormServer);
                    }

                    // The device's whole server map is replaced, so after this login it holds only
                    // this server; entries for any other server are dropped without a logoff
                    // request.
                    this.deviceToFormsServerCookieContainer[deviceID] = new Dictionary<string, Dictionary<string, string>>();
                    this.deviceToFormsServerCookieContainer[deviceID].Add(credentials.FormServer, new Dictionary<string, string>());
                }

                if (authCookie != null)
                {
                    this.deviceToFormsServerCookieContainer[deviceID][credentials.FormServer].Add(".LFFORMSAUTH", authCookie.Value);
                }

                // If the server sets no new session cookie, the one forwarded from the client
                // request is recorded instead, so that logoff can still send it.
                if (sessionCookie != null)
                {
                    this.deviceToFormsServerCookieContainer[deviceID][credentials.FormServer].Add("ASP.NET_SessionId", sessionCookie.Value);
                } else if (cookie != null && !string.IsNullOrEmpty(cookie.Value))
                {
                    this.deviceToFormsServerCookieContainer[deviceID][credentials.FormServer].Add("ASP.NET_SessionId", cookie.Value);
                }

                if (groupCookie != null)
                {
                    this.deviceToFormsServerCookieContainer[deviceID][credentials.FormServer].Add(".LFFORMSGROUP",
                        groupCookie.Value);
                }

                if (lmAuthCookie != null)
                {
                    this.deviceToFormsServerCookieContainer[deviceID][credentials.FormServer].Add("LMAuth",
                        lmAuthCookie.Value);
                }

                if (aspxAuthCookie != null)
                {
                    this.deviceToFormsServerCookieContainer[deviceID][credentials.FormServer].Add(".ASPXAUTH",
                        aspxAuthCookie.Value);
                }

            }

            // The user settings are read with the same container the login used, and that read
            // also stores the container for the device.
            if (authCookie != null || sessionCookie != null || groupCookie != null || lmAuthCookie != null || aspxAuthCookie != null)
            {
                // Retrieve additional user settings information
                ConnectionUsageManager.DeviceFormConnectionResponse connectionResult = ParseAccountInformation(deviceID, credentials.FormServer, cookieContainer);
                connectionResult.AssociatedDeviceWithConnection = true;
                connectionResult.AuthCookie = authCookie != null ? authCookie.Value : "";
                connectionResult.GroupAuthCookie = groupCookie != null ? groupCookie.Value : "";
                connectionResult.SessionCookie = sessionCookie != null ? sessionCookie.Value : "";
                connectionResult.Cookies = new List<ConnectionUsageManager.FormServerCookieEntry>();
                // Cookies lists every stored name and value, including LMAuth and .ASPXAUTH, which
                // have no response field of their own.
                foreach (var entry in deviceToFormsServerCookieContainer[deviceID][credentials.FormServer])
                {
                    connectionResult.Cookies.Add(new ConnectionUsageManager.FormServerCookieEntry(entry.Key, entry.Value));
                }

                return connectionResult;
            }
            return null;
        }

        /// <summary>
        /// Removes an XML declaration in either of these two exact spellings, so the result starts
        /// at the response element. Null, empty or blank input is returned unchanged.
        /// </summary>
        public static string SanitizeRSTRXml(string rstr)
        {
            if (string.IsNullOrWhiteSpace(rstr))
            {
                return rstr;
            }
            rstr = rstr.Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", string.Empty);
            rstr = rstr.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", string.Empty);
            return rstr;
        }

        /// <summary>
        /// Parses the SAML token XML, which must be well formed or LoadXml throws. Its root element
        /// is then wrapped as the requested token of a WS-Trust 1.3 response marked as a SAML 2.0
        /// token.
        /// </summary>
        public static string WrapTokenXmlInRSTR(string token)
        {
            XmlDocument samlDoc = new XmlDocument();
            samlDoc.LoadXml(token);


            RequestSecurityTokenResponse rstr = new RequestSecurityTokenResponse();
            rstr.TokenType = @"http://docs.oasis-open.org/wss/oasis-wss-saml-token-profile-1.1#SAMLV2.0";
            rstr.RequestedSecurityToken = new RequestedSecurityToken(samlDoc.DocumentElement);

            WSTrust13ResponseSerializer tokenSerializer = new WSTrust13ResponseSerializer();
            StringBuilder strb = new StringBuilder();

            // A writer over a StringBuilder declares utf-16. Disposing it before ToString flushes
            // all the output, and the sanitizer then strips that declaration.
            using (XmlWriter writer = XmlWriter.Create(strb))

            {
                tokenSerializer.WriteXml(rstr, writer, new WSTrustSerializationContext());
            }

            return SanitizeRSTRXml(strb.ToString());
        }

        /// <summary>
        /// Signs in by posting to the server URL itself: wa, a session key, a cookie lifetime and
        /// the wrapped SAML token as wresult. It returns the filled response, or null when the
        /// sign-in is not accepted.
        /// </summary>
        private ConnectionUsageManager.DeviceFormConnectionResponse PostWSignInRequest(string deviceID, LoginCredentials credentials, out string responseData, out CookieContainer cookieContainer)
        {
            HttpWebResponse response;
            Uri postUrl = new Uri(credentials.FormServer);
            cookieContainer = new CookieContainer();
            var cookie = HttpContext.Current.Request.Cookies.Get("ASP.NET_SessionId");
            if (!string.IsNullOrEmpty(cookie?.Value))
            {
                cookieContainer.Add(new Cookie(cookie.Name, cookie.Value, string.IsNullOrEmpty(cookie.Path) ? null : cookie.Path)
                {
                    Domain = postUrl.Host
                });
            }

            string sessionKey = null;
            // In cloud mode the caller supplies the session key. On premises, the key is obtained
            // from the sign-on server named in the credentials in exchange for the SAML token, so
            // SingleSignOnServer must be set.
            if (CloudMode)
            {
                sessionKey = credentials.SessionKey;
            }
            else
            {
                Server server = Server.Connect(credentials.SingleSignOnServer.ServerName, credentials.SingleSignOnServer.isSecure, DMZMode.IsServerInDMZ);
                sessionKey = SessionTokenFactory.GetSessionToken(server, credentials.SamlToken);
            }

            string wResult = WrapTokenXmlInRSTR(credentials.SamlToken);
            responseData = WebHelper.PostFormData(postUrl, cookieContainer, new Dictionary<string, Object>()
            {
                {"wa", "wsignin1.0"},
                {"SessionKey", sessionKey},
                {"cookieLifeTime", 1440},
                {"wresult", wResult }
            }, out response);

            // If redirected, the Forms Server detected an error.
            if (response.StatusCode == HttpStatusCode.Found)
            {
                // Two redirect targets are turned into errors: error404 means the server is too
                // old, and lf5013 means the user is outside any group allowed to sign in; the
                // second is logged only at informational level.
                string message = response.Headers["Location"];
                if (message != null && message.ToLower().StartsWith("/forms/home/error404"))
                {
                    throw ErrorHandler.Standardize(new Exception(StringTable.GetString("EXCEPTION_FORM_SERVER_VERSION_LOW")), WAMLoggingOptions.LogLevel.Critical);
                }
                if (message != null && message.ToLower().StartsWith("/forms/home/error/lf5013"))
                {
                    throw ErrorHandler.Standardize(new Exception("The user does not belong to a group that is authorized to sign in to Obnevio Forms."), WAMLoggingOptions.LogLevel.Informational);
                }
            }
            Cookie authCookie = response.Cookies[".LFFORMSAUTH"];
            Cookie sessionCookie = response.Cookies["ASP.NET_SessionId"];
            Cookie groupCookie = response.Cookies[".LFFORMSGROUP"];
            Cookie lmAuthCookie = response.Cookies["LMAuth"];
            Cookie aspxAuthCookie = response.Cookies[".ASPXAUTH"];
            Cookie acsCookie = response.Cookies["FormsACSAuth"];
            // Unlike the form login, FormsACSAuth also counts as a returned login cookie here.
            bool hasCookies = (authCookie != null || sessionCookie != null || groupCookie != null ||
                lmAuthCookie != null || aspxAuthCookie != null || acsCookie != null);

            lock (deviceToFormsServerCookieContainer)
            {
                // Save away the auth, session and group cookies for use in future requests
                if (hasCookies)
                {
                    if (!this.deviceToFormsServerCookieContainer.ContainsKey(deviceID))
                    {
                        this.deviceToFormsServerCookieContainer.Add(deviceID, new Dictionary<string, Dictionary<string, string>>());
                    }

                    if (this.deviceToFormsServerCookieContainer[deviceID].ContainsKey(credentials.FormServer))
                    {
                        // As in IssueLoginRequest, an older session on this server is logged off
                        // first, and the device's server map is then replaced by one holding only
                        // this server.
                        this.DisassociateDeviceFromFormConnection(deviceID, credentials.FormServer);
                    }

                    this.deviceToFormsServerCookieContainer[deviceID] = new Dictionary<string, Dictionary<string, string>>()
                    {
                        {credentials.FormServer, new Dictionary<string, string>()}
                    };

                    if (response.Cookies.Count == 0)
                    {
                        return null;
                    }

                    // Every cookie in the response is recorded by name, not just the five known
                    // ones.
                    foreach (Cookie loginCookie in response.Cookies)
                    {
                        deviceToFormsServerCookieContainer[deviceID][credentials.FormServer].Add(loginCookie.Name, loginCookie.Value);
                        // Cookies scoped below the root are copied with path "/", so the user
                        // settings request and later requests outside that path also send them;
                        // the domain from the response is kept.
                        if (loginCookie.Path != "/")
                        {
                            cookieContainer.Add(new Cookie(loginCookie.Name, loginCookie.Value, "/", (loginCookie.Domain)));
                        }
                    }

                    // This call runs inside the map lock, so the lock is held until the user
                    // settings request returns.
                    ConnectionUsageManager.DeviceFormConnectionResponse connectionResult = ParseAccountInformation(deviceID, credentials.FormServer, cookieContainer);
                    connectionResult.AssociatedDeviceWithConnection = true;
                    connectionResult.AuthCookie = authCookie != null ? authCookie.Value : "";
                    connectionResult.GroupAuthCookie = groupCookie != null ? groupCookie.Value : "";
                    connectionResult.SessionCookie = sessionCookie != null ? sessionCookie.Value : "";
                    connectionResult.Cookies = new List<ConnectionUsageManager.FormServerCookieEntry>();
                    foreach (var entry in deviceToFormsServerCookieContainer[deviceID][credentials.FormServer])
                    {
                        connectionResult.Cookies.Add(new ConnectionUsageManager.FormServerCookieEntry(entry.Key, entry.Value));
                    }

                    // If only session, .ASPXAUTH or FormsACSAuth cookies came back, this counts as
                    // a failed sign-in, even though those cookies stay stored and the settings
                    // have already been read.
                    if (authCookie == null && groupCookie == null && lmAuthCookie == null)
                    {
                        return null;
                    }
                    return connectionResult;
                }
                return null;
            }
        }

        /// <summary>
        /// Logs the device in to a Forms server with the given credentials, using a SAML token where possible.
        /// </summary>
        /// <param name="deviceID"></param>
        /// <param name="credentials"></param>
        /// <param name="session"></param>
        /// <returns>A response object containing a sid, email, displayname, and fullname</returns>
        public ConnectionUsageManager.DeviceFormConnectionResponse AssociateDeviceWithNewFormConnection(string deviceID, LoginCredentials credentials, System.Web.SessionState.HttpSessionState session)
        {
            // An empty version string is reported as a connection error. Otherwise Version parses
            // the string: e.g. "10.2.0" passes the 9.2 check and allows SAML when a sign-on server
            // is set.
            string formsVersion = WebHelper.ParseVersion(credentials.FormServer, CloudMode);
            if (formsVersion == "")
            {
                throw ErrorHandler.Standardize(new Exception(StringTable.GetString("EXCEPTION_FORM_SERVER_CONNECTION_ERROR")), WAMLoggingOptions.LogLevel.Important);
            }
            Version ver = new Version(formsVersion);

            Version minVer = new Version("9.2");
            if (ver < minVer)
            {
                throw ErrorHandler.Standardize(new Exception(StringTable.GetString("EXCEPTION_FORM_SERVER_VERSION_LOW")), WAMLoggingOptions.LogLevel.Important);
            }

            // For example, on premises a 9.4 server always uses the login form, and a 10.1 server
            // with a sign-on server starts with SAML; cloud mode always starts with SAML.
            bool useSamlToken = CloudMode || (ver >= new Version("10.0") && credentials.SingleSignOnServer != null);

            if (useSamlToken)
            {
                // Missing token material is obtained here. If it cannot be obtained, useSamlToken
                // is cleared and the login form is used instead.
                if (string.IsNullOrEmpty(credentials.SamlToken) || string.IsNullOrEmpty(credentials.SessionKey))
                {
                    if (CloudMode)
                    {
                        // In cloud mode, only a missing SAML token triggers an ACS login; a token
                        // without a session key goes on to the SAML post as it is.
                        if (string.IsNullOrEmpty(credentials.SamlToken))
                        {
                            bool success = WAMConnectionManager.LoginToACS(credentials);
                            if (!success)
                            {
                                useSamlToken = false;
                            }
                        }
                    }
                    else
                    {
                        // A machine tag marks a shared license and is appended to the application
                        // name, e.g. tag T gives "<name> [MachineTag=T]"; without a tag the
                        // license is not shared.
                        var machineTag = WAMConnectionManager.GetMachineTag(HttpContext.Current.Request, HttpContext.Current.Response);
                        credentials.AppName = StringTable.GetString("LFMOBILE_8");
                        if (string.IsNullOrEmpty(machineTag))
                        {
                            credentials.SharedLicense = false;
                        }
                        else
                        {
                            credentials.SharedLicense = true;
                            credentials.AppName = $"{credentials.AppName} [MachineTag={machineTag}]";
                        }

                        try
                        {
                            if (string.IsNullOrEmpty(credentials.SamlToken))
                            {
                                credentials.SamlToken = WAMConnectionManager.LoginWithLFDS(credentials);
                            }
                        }
                        catch
                        {
                            // saml token is missing
                            credentials.SamlToken = null;
                            // SingleSignOnServer is cleared as well, so later code sees no sign-on
                            // server for these credentials.
                            credentials.SingleSignOnServer = null;
                            useSamlToken = false;
                        }

                        if (string.IsNullOrEmpty(credentials.SamlToken))
                        {
                            useSamlToken = false;
                        }
                    }
                }
            }

            string responseData = null;
            CookieContainer newcontainer = null;
            ConnectionUsageManager.DeviceFormConnectionResponse responses = null;
            try
            {
                // A non-null result is a completed sign-in and is returned with the version; null
                // falls through to the HTML checks below.
                responses = useSamlToken ? PostWSignInRequest(deviceID, credentials, out responseData, out newcontainer) : IssueLoginRequest(deviceID, credentials, out responseData, out newcontainer);
                if (responses != null)
                {
                    responses.Version = formsVersion;
                    return responses;
                }

            }
            catch (Exception e)
            {
                if (useSamlToken &&
                    string.IsNullOrEmpty(credentials.UserName) &&
                    !string.IsNullOrEmpty(credentials.Password))
                {
                    // user went through our login page and is trying to login using FormsAuth mode
                    // just throw the SSO login error back
                    throw;
                }
                // On premises, a failed SAML post falls back to the login form, except for
                // exceptions with this one HResult, which are rethrown. The fallback call sits
                // outside the try, so its own exceptions propagate without being standardised.
                if (useSamlToken && !CloudMode)
                {
                    if (e.HResult == -2146233088)
                    {
                        throw;
                    }
                    // the user is using LFDS session token to login, and it failed
                    // most likely due to SSO is disabled and the License server has multiple active DSs
                    // we can try fallback to use login form if the forms server support it
                    useSamlToken = false;
                    responses = IssueLoginRequest(deviceID, credentials, out responseData, out newcontainer);
                }
                else
                {
                    // For cloud or form logins, an exception with this HResult is reported as
                    // wrong credentials; every other exception is standardised and logged as
                    // critical.
                    if (e.HResult == -2146233079)
                    {
                        throw ErrorHandler.Standardize(new Exception(StringTable.GetString("USERNAME_PASSWORD_INCORRECT_MSG")), WAMLoggingOptions.LogLevel.Important);
                    }
                    throw ErrorHandler.Standardize(e, WAMLoggingOptions.LogLevel.Critical);
                }
            }


            if (!CloudMode)
            {
                // The HTML is examined when no response came back but a page did, or when a
                // response lacks the auth cookie.
                if (responses == null && responseData != null || responses != null && string.IsNullOrEmpty(responses.AuthCookie))
                {
                    HtmlDocument doc = new HtmlDocument();
                    doc.LoadHtml(responseData);
                    var htmlBody = doc.DocumentNode;
                    if (htmlBody != null)
                    {
                        // check for a local Forms login error
                        HtmlNode node = htmlBody.SelectSingleNode("//div[contains(@class,'validation-summary-errors')]/ul/li");
                        if (!string.IsNullOrWhiteSpace(node?.InnerText))
                        {
                            // The text of the first validation error becomes the message, with
                            // <br/> turned into a newline and HTML entities decoded.
                            throw new Exception(HttpUtility.HtmlDecode(node.InnerText.Replace("<br/>", "\n")));
                        }
                        // Only after a SAML attempt: a page that mentions LF5011 or LF5013 leads
                        // to one retry through the login form with the same credentials.
                        if (useSamlToken && !string.IsNullOrEmpty(htmlBody.InnerHtml))
                        {

                            // check some known forms errors that can be resolved by trying the token with FormsAuth
                            if (htmlBody.InnerHtml.Contains("Error/LF5011") || htmlBody.InnerHtml.Contains("Error/LF5013"))
                            {
                                responses = IssueLoginRequest(deviceID, credentials, out responseData, out newcontainer);
                                if (responses != null)
                                {
                                    responses.Version = formsVersion;
                                    return responses;
                                }

                            }
                        }
                    }
                }
            }
            // Any case still unresolved ends in an exception: a connection error in cloud mode,
            // and an unexpected-error message otherwise.
            if (CloudMode && responses == null)
            {
                throw ErrorHandler.Standardize(new Exception(StringTable.GetString("EXCEPTION_FORM_SERVER_CONNECTION_ERROR")), WAMLoggingOptions.LogLevel.Important);
            }
            throw ErrorHandler.Standardize(new Exception(StringTable.GetString("EXCEPTION_FORM_SERVER_UNEXPECTED_ERROR")), WAMLoggingOptions.LogLevel.Important);
        }

    }
}
