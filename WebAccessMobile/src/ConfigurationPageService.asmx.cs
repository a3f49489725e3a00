using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon; //WAM Common library
using Obnevio.WebAccessMobileConfig; //WAM Configuration library
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobile.Connection;
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Services;
using System.Xml;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileResources;
using WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileImaging.Common;
using Obnevio.WebAccessMobile.ImportAppendImage.ImageProcessing;
using System.Linq;
using Microsoft.Win32;
using System.Net;
using Obnevio.WebAccessMobileConfig.DataContract;
using System.DirectoryServices.ActiveDirectory;
using Obnevio.WebAccessMobile.Helper;
using LMO = Obnevio.LicenseManager.LMO;
using Trustee = Obnevio.WebAccessMobileConfig.Configurations.Trustee;
using TrusteeType = Obnevio.WebAccessMobileConfig.Configurations.TrusteeType;
using WAConfiguration = Obnevio.WebAccessMobileConfig.Configuration.WAConfiguration;

namespace Obnevio.WebAccessMobile
{
    /// <summary>
    /// Public methods marked WebMethod become SOAP endpoints; ScriptService also lets browser
    /// script call them with JSON, and EnableSession on each method makes HttpContext.Session
    /// available inside it.
    /// </summary>
    [WebService(Namespace = "http://www.vendor.example/webservices/webaccessmobile/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class ConfigurationPageService : System.Web.Services.WebService
    {
        private static string validFormsUrlPattern = @"^https?:\/\/[-_A-Za-z0-9]+(\.[-_A-Za-z0-9]+)*\.?(:\d+)?\/(F|f)orms\/$";
        /// <summary>
        /// Repository field description sent to the page as JSON; instances are built only from a
        /// FieldInfo, and the private setters keep them unchanged afterwards.
        /// </summary>
        public class SupplementalFieldInfo
        {
            public string ID { get; private set; }

            public string Name { get; private set; }

            public string Type { get; private set; }

            public int Width { get; private set; }

            public bool Valid { get; private set; }

            /// <summary>
            /// Maps each FieldType value, cast to int, to its localized display name; being static,
            /// the table is built once, on first use of the type.
            /// </summary>
            private static readonly Dictionary<int, string> FieldTypeNames = new Dictionary<int, string>()
            {
                { (int)FieldType.Number, StringTable.GetString("FIELD_TYPE_NUMBER") },
                { (int)FieldType.Long, StringTable.GetString("FIELD_TYPE_LONG") },
                { (int)FieldType.Short, StringTable.GetString("FIELD_TYPE_SHORT") },
                { (int)FieldType.String, StringTable.GetString("FIELD_TYPE_STRING") },
                { (int)FieldType.Time, StringTable.GetString("FIELD_TYPE_TIME") },
                { (int)FieldType.Date, StringTable.GetString("FIELD_TYPE_DATE") },
                { (int)FieldType.Datetime, StringTable.GetString("FIELD_TYPE_DATETIME") },
                { (int)FieldType.Blob, StringTable.GetString("FIELD_TYPE_BLOB") },
                { (int)FieldType.List, StringTable.GetString("FIELD_TYPE_LIST") }
            };

            /// <summary>
            /// A field type missing from FieldTypeNames makes the lookup throw
            /// KeyNotFoundException, so construction fails for it. Valid is true only for String
            /// fields; GetFieldsInfo admits only String fields, so every instance it builds reports
            /// Valid as true.
            /// </summary>
            public SupplementalFieldInfo(FieldInfo field)
            {
                ID = field.Id.ToString();
                Name = field.Name;
                Type = FieldTypeNames[(int)field.FieldType];
                Width = field.Length;
                Valid = (field.FieldType == FieldType.String);
            }
        }

        /// <summary>
        /// Win32 logon and handle-closing entry points; a token returned through phToken by
        /// LogonUser is a kernel handle that has to be released with CloseHandle.
        /// </summary>
        [DllImport("advapi32.dll")]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
            int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public extern static bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Passes the connection test to WAMConnectionManager; any exception is logged through
        /// ErrorHandler.Standardize at Critical level and the standardized exception is thrown to
        /// the caller in place of the original.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public bool TestConnection(string server, string repository, string name, string password, bool useSSL)
        {
            try
            {
                return WAMConnectionManager.TestConnection(server, repository, name, password, useSSL);
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex, WAMLoggingOptions.LogLevel.Critical);
            }
        }

        /// <summary>
        /// Switches the UI language for this session and for later visits: the value is stored
        /// under two session keys, sent back as a cookie, and applied to the current thread's
        /// cultures.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public bool SetLanguage(string language)
        {
            try
            {
                HttpContext ctx = HttpContext.Current;
                ctx.Session["SessionLanguage"] = language;

                //write cookie for next time we need a language setting
                ctx.Session["_LastLanguage"] = language;
                HttpCookie lastLanguageCookie = HttpCookieFactory.GetCookie(ctx.Request, "_LastLanguage", language);
                // The cookie expires 30 days from the server's local time; a cookie without an
                // expiry would only last for the browser session.
                lastLanguageCookie.Expires = DateTime.Now.AddDays(30);
                ctx.Response.Cookies.Add(lastLanguageCookie);

                // Sets both the formatting and UI culture for the rest of this request's thread.
                // CreateSpecificCulture throws for an unrecognised name; by then the session
                // values and cookie are already set, and the catch rethrows the standardized
                // error.
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture(language);

                return true;
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex, WAMLoggingOptions.LogLevel.Critical);
            }
        }

        /// <summary>
        /// Testing the server version
        /// </summary>
        /// <param name="server"></param>
        /// <param name="database"></param>
        /// <param name="ssl"></param>
        /// <returns>An error message, or an empty string</returns>
        public string TestNewRepo(Server server, string database, bool ssl = false)
        {
            // Checks a repository on an already obtained server in three steps: the name must be
            // registered on the server, the server details are refreshed if incomplete, and the
            // server version must be at least 8.2.0. Returns a localized message for the first
            // failing step, or an empty string when all pass. The license is fetched before the
            // try, so a failure there is thrown rather than returned as a message.
            License license = License.GetLicense();
            try
            {
                RepositoryRegistrationCollection reps = server.GetRepositories();
                bool find = false;
                foreach (RepositoryRegistration reg in reps)
                {
                    // Both names are upper-cased before comparing, so a configured "Sales" matches
                    // a registered "SALES"; the loop stops at the first match.
                    if (reg.Name.ToUpper() == database.ToUpper())
                    {
                        find = true;
                        break;
                    }
                }
                if (!find)
                    return string.Format(StringTable.GetString("REPOSITORY_NOT_FOUND_ERROR_FORMATTER"), database, server.Name);

                // An incomplete server object is refreshed before its version is read.
                if (!server.IsComplete)
                    server.Refresh();

                Version serverVersion = RAHelper.GetVersion(server);
                // A missing version or one below 8.2.0 is rejected: 8.1.9 fails, 8.2.0 passes.
                // When RAHelper returns null, the message shows the server's raw Version string
                // instead.
                if (serverVersion == null || serverVersion < new Version(8, 2, 0))
                    return String.Format(WebAccessMobileResources.StringTable.GetString("SERVER_WRONG_VERSION_ERROR_FORMATTER"), server.Name, serverVersion?.ToString() ?? server.Version);
            }
            catch (LicenseException ex)
            {
                // License errors come back with their own message text rather than the generic
                // retrieval error.
                return ex.Message;
            }
            catch
            {
                // Any other failure, including one from GetRepositories or Refresh, becomes the
                // generic message naming the server.
                return String.Format(WebAccessMobileResources.StringTable.GetString("SERVER_INFORMATION_RETRIEVAL_ERROR"), server.Name);
            }
            return "";
        }

        /// <summary>
        /// Returns the PDF compression flag as the lower-case text "true" or "false".
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GetPDFCompression()
        {
            WAConfiguration configuration = Configuration.Instance.GetConfiguration();
            return configuration.PDFCOMPRESSION.ToString().ToLower();
        }

        /// <summary>
        /// Builds the mobile app link to this server's index page, using the LFMobiles scheme when
        /// the current request came over HTTPS and LFMobile otherwise.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public String GetLink()
        {
            try
            {
                String DomainName;
                // GetComputerDomain throws when the machine's domain cannot be found, for example
                // when it is not joined to one, which sends control to the localhost fallback.
                DomainName = Domain.GetComputerDomain().ToString();
                if (HttpContext.Current.Request.IsSecureConnection)
                {
                    return "LFMobiles://" + Environment.MachineName.ToLower() + "." + Domain.GetComputerDomain() + "/mobile/index.aspx";
                }
                else
                {
                    return "LFMobile://" + Environment.MachineName.ToLower() + "." + Domain.GetComputerDomain() + "/mobile/index.aspx";
                }
            }
            catch (Exception)
            {
                // Fallback link with localhost as the host, keeping the same scheme choice as
                // above.
                if (HttpContext.Current.Request.IsSecureConnection)
                {
                    return "LFMobiles://localhost/mobile/index.aspx";
                }
                else
                {
                    return "LFMobile://localhost/mobile/index.aspx";
                }
            }
        }

        /// <summary>
        /// Serialises the DMZ LDSA setting to JSON; the final Replace turns any backtick in the
        /// output into a double quote, the same substitution the list-taking methods apply to their
        /// input.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public String GetLDSA()
        {
            // use the Javascript serializer
            JavaScriptSerializer s = new JavaScriptSerializer();
            // annddd .. serialize our class to a JSON string
            return s.Serialize(DMZMode.GetLDSASetting()).Replace('`', '"');
        }

        /// <summary>
        /// Hands the posted setting to DMZMode.SetLDSASetting.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void SetLDSA(LDSASetting ldsasetting)
        {
            DMZMode.SetLDSASetting(ldsasetting);
        }

        /// <summary>
        /// Updates the PDF compression flag and saves the configuration at once.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void SetPDFCompression(bool enable)
        {
            var currentConfiguration = Configuration.Instance.GetConfiguration();
            currentConfiguration.PDFCOMPRESSION = enable;
            currentConfiguration.Save();
        }

        /// <summary>
        /// Looks up the server by name first and returns the generic retrieval error if that
        /// throws; otherwise the Server overload performs the repository and version checks.
        /// testRepo calls this overload.
        /// </summary>
        public string TestNewRepo(string serverName, string database, bool ssl = false)
        {
            Server server = null;
            try
            {
                server = WAMRepository.GetServer(serverName, ssl);
            }
            catch
            {
                return String.Format(WebAccessMobileResources.StringTable.GetString("SERVER_INFORMATION_RETRIEVAL_ERROR"), serverName);
            }

            return TestNewRepo(server, database, ssl);
        }

        /// <summary>
        /// Runs TestNewRepo against every configured repository and returns the distinct failure
        /// messages joined by newlines, or an empty string when all pass. Repositories that pass
        /// and have no GUID get one from the repository's Uuid, and the configuration is saved once
        /// after the loop.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string VerifyAllRepositories()
        {
            WAConfiguration configuration = Configuration.Instance.GetConfiguration();

            string result = "";
            // Caches one Server per server name so repositories sharing a server cause a single
            // lookup; a null entry records a lookup that failed.
            Dictionary<String, Server> serverCache =
                new Dictionary<String, Server>(configuration.GetRepositories().Count());
            List<String> messages = new List<String>();
            foreach (RepositoryConfiguration repo in configuration.GetRepositories())
            {
                Server server = null;
                try
                {
                    if (serverCache.ContainsKey(repo.ServerName))
                    {
                        server = serverCache[repo.ServerName];
                        // A cached null means the server could not be looked up earlier, so this
                        // repository is skipped without adding a message.
                        if (server == null)//failed, give up
                            continue;
                    }
                    else
                    {
                        server = WAMRepository.GetServer(repo.ServerName, repo.UseSSL);
                        serverCache[repo.ServerName] = server;
                    }
                }
                catch (Exception)
                {
                    // Marks the server name as failed; later repositories on that server hit the
                    // cached null. With repositories on servers A, A and B and a failing lookup of
                    // A, both A entries are skipped and only B is tested.
                    serverCache[repo.ServerName] = null;
                    continue;
                }
                // An empty string from TestNewRepo means the checks passed, which is the branch
                // that fills in missing GUIDs.
                String message = TestNewRepo(server, repo.RepositoryName, repo.UseSSL);
                if (!String.IsNullOrEmpty(message))
                {
                    messages.Add(message);
                }
                else
                {
                    if (String.IsNullOrEmpty(repo.GUID))
                    {
                        try
                        {
                            // Opening the repository to read its Uuid can fail even after the test
                            // passed; that failure is ignored and the GUID stays empty until a
                            // later run.
                            Repository wrepo = new Repository(new RepositoryRegistration(server, repo.RepositoryName));
                            repo.GUID = wrepo.Uuid.ToString();
                        }
                        catch
                        {

                        }
                    }
                }
            }
            configuration.Save();

            if (messages.Count > 0)
            {
                // Distinct collapses repeated messages, such as the same version error produced
                // for several repositories on one server.
                result = String.Join("\n", messages.Distinct());
            }

            return result;
        }

        [WebMethod(EnableSession = true)]
        public string Verify_Account(string serverName, string repoName, bool ssl, string username, string password, int auth)
        {
            WindowsImpersonationContext context = null;
            string err = "";
            Session session = new Session();
            try
            {
                Server server = WAMRepository.GetServer(serverName, ssl);
                RepositoryRegistration repVerify = new RepositoryRegistration(server, repoName);

                // auth 0 uses the credentials passed in the call; any other value uses the Windows
                // identity of the HTTP caller.
                if (auth == 0)
                {
                    if (username.Contains('\\'))
                    {
                        string[] temp = username.Split('\\');
                        if (temp.Length != 2)
                        {
                            throw new Exception(WebAccessMobileResources.StringTable.GetString("INVALID_USERNAME"));
                        }
                        username = temp[1];
                        string domain = temp[0];
                        // Windows-account login with explicit domain and password, made on this
                        // session through the shared connection manager.
                        WAMConnectionManager.MakeWindowsConnection(session, repVerify, username, domain, password);
                        err = "true";
                    }
                    else
                    {
                        session.LogIn(username, password, repVerify);

                        err = "false";
                    }
                }
                else
                {
                    WindowsIdentity identity = System.Web.HttpContext.Current.User.Identity as WindowsIdentity;

                    // Without an authenticated Windows identity the response is set to 401 and the
                    // Send401 item is stored in the request context; the thrown exception then
                    // lands in the catch, so the returned text is the standardized Unauthorized
                    // message.
                    if (identity == null || identity.IsAnonymous)
                    {
                        HttpContext.Current.Items["Send401"] = true;
                        HttpContext.Current.Response.StatusCode = 401;
                        HttpContext.Current.Response.StatusDescription = "Unauthorized";
                        throw new Exception("Unauthorized");
                    }
                    // The repository login runs while impersonating the caller, so the repository
                    // sees the caller's Windows identity; leaving the using block ends the
                    // impersonation.
                    using (context = identity.Impersonate())
                    {
                        session.LogIn(repVerify);
                        err = "true";
                    }
                }
            }
            catch (Exception e)
            {
                // Appends to err instead of replacing it; err is set only after a successful
                // login, so on failure it is normally empty and the result is just the message.
                err += ErrorHandler.Standardize(e, WAMLoggingOptions.LogLevel.Critical).Message;

                session = null; //for security
            }
            finally
            {
                // A session that got through the try is logged out; the catch clears the
                // reference, so failed attempts skip LogOut. An impersonation context, if one was
                // created, is undone either way.
                if (session != null)
                {
                    session.LogOut();
                }
                if (context != null)
                {
                    context.Undo();
                }


            }
            return err;
        }

        /// <summary>
        /// Logs in the same way as Verify_Account, then creates or refreshes the subscriber service
        /// account in that repository. Returns "true" when the account was set up, "false" when an
        /// existing account was kept because overwrite is false, or an error message.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string Activate_Account(string serverName, string repoName, bool ssl, string username, string password, int auth, bool overwrite)
        {
            WindowsImpersonationContext context = null;
            string err = "";
            Session session = new Session();
            // The application name is given to the session before any of the login calls below
            // run.
            session.ApplicationName = "Obnevio MDNAgent";
            try
            {
                Server server = WAMRepository.GetServer(serverName, ssl);
                RepositoryRegistration repVerify = new RepositoryRegistration(server, repoName);

                if (auth == 0)
                {
                    if (username.Contains('\\'))
                    {
                        string[] temp = username.Split('\\');
                        if (temp.Length != 2)
                        {
                            throw new Exception(WebAccessMobileResources.StringTable.GetString("INVALID_USERNAME"));
                        }
                        username = temp[1];
                        string domain = temp[0];
                        WAMConnectionManager.MakeWindowsConnection(session, repVerify, username, domain, password);
                    }
                    else
                    {
                        session.LogIn(username, password, repVerify);
                    }
                }
                else
                {
                    WindowsIdentity identity = System.Web.HttpContext.Current.User.Identity as WindowsIdentity;
                    if (identity == null || identity.IsAnonymous)
                    {
                        HttpContext.Current.Items["Send401"] = true;
                        HttpContext.Current.Response.StatusCode = 401;
                        HttpContext.Current.Response.StatusDescription = "Unauthorized";
                        throw new Exception("Unauthorized");
                    }
                    using (context = identity.Impersonate())
                    {
                        session.LogIn(repVerify);
                    }
                }
                // Runs only after a successful login; its string becomes the result as is.
                err = VerifyAccountForSubscriberService(session, overwrite);
            }
            catch (Exception e)
            {
                err += ErrorHandler.Standardize(e, WAMLoggingOptions.LogLevel.Critical).Message;

                session = null; //for security
            }
            finally
            {
                if (session != null)
                {
                    session.LogOut();
                }
                if (context != null)
                {
                    context.Undo();
                }
            }
            return err;
        }

        /// <summary>
        /// Returns true when the server's VersionNumber reaches the threshold below. The SSL flag
        /// comes from the saved configuration of repoName, so that repository has to be configured
        /// already.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public bool NeedActivatePowerAccount(string serverName, string repoName)
        {
            RepositoryConfiguration repo = Configuration.Instance.GetConfiguration().GetRepository(repoName);
            Server server = WAMRepository.GetServer(serverName, repo.UseSSL);
            server.GetRepositories();
            if (!server.IsComplete)
            {
                server.Refresh();
            }

            RAHelper.GetVersion(server);
            // The threshold evaluates to 10 * 100 + 40 = 1040; a VersionNumber of 1039 returns
            // false, 1040 or higher returns true.
            return server.VersionNumber >= 10 * 100 + 40;
        }

        /// <summary>
        /// Logs into the repository with the posted credentials or the caller's Windows identity,
        /// then returns as JSON the string fields the logged-in user may use in searches. Any
        /// failure returns the literal text {success: false, info: null} instead of throwing.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GetFieldsInfo(string serverName, string repoName, string wa, string useSSL,
            string username = "", string passw = "")
        {
            List<SupplementalFieldInfo> result = new List<SupplementalFieldInfo>();
            Session session = new Session();
            WindowsImpersonationContext context = null;
            try
            {
                Server server = WAMRepository.GetServer(serverName, useSSL);

                RepositoryRegistration repCheck = new RepositoryRegistration(server, repoName);
                // wa counts as Windows authentication only for "1", "True" or "true"; null, "0",
                // "TRUE" or any other text uses the posted credentials.
                bool windowsAuth = wa != null && (wa == "1" || wa == "True" || wa == "true");
                if (!windowsAuth)
                {
                    if (username.Contains('\\'))
                    {
                        string[] temp = username.Split('\\');
                        if (temp.Length != 2)
                        {
                            throw new Exception(WebAccessMobileResources.StringTable.GetString("INVALID_USERNAME"));
                        }
                        username = temp[1];
                        string domain = temp[0];

                        WAMConnectionManager.MakeWindowsConnection(session, repCheck, username, domain, passw);
                    }
                    else
                    {
                        session.LogIn(username, passw, repCheck);
                    }
                }
                else //logined into the prism page
                {
                    // Unlike Verify_Account, an anonymous or non-Windows caller gets the plain
                    // text "Unauthorized" with no 401 status set.
                    WindowsIdentity identity = HttpContext.Current.User.Identity as WindowsIdentity;
                    if (identity == null || identity.IsAnonymous)
                    {
                        return "Unauthorized";
                    }
                    // Impersonation starts without a using block; the finally block undoes it
                    // after the field enumeration, which therefore also runs under the caller's
                    // identity.
                    context = identity.Impersonate();

                    session.LogIn(repCheck);
                }

                FieldInfoReader reader = Field.EnumAll(session);
                foreach (FieldInfo field in reader)
                {
                    // Only String fields whose effective rights include UseInSearches are kept, in
                    // the order Field.EnumAll yields them.
                    if (field.FieldType == FieldType.String && field.GetEffectiveRights().HasAll(FieldRights.UseInSearches))
                    {
                        result.Add(new SupplementalFieldInfo(field));
                    }
                }

                // Logging out here and clearing the reference keeps the finally block from logging
                // out a second time.
                session.LogOut();
                session = null;

                return new JavaScriptSerializer().Serialize(result).Replace('`', '"');
            }
            catch
            {
                session = null;
                // The session reference is cleared so finally does not log it out; any
                // impersonation is still undone there.
                return "{success: false, info: null}";
            }
            finally
            {
                session?.LogOut();
                context?.Undo();
            }
        }

        /// <summary>
        /// Returns as JSON the repository's volumes that have SourceVolumeId 0, sorted by name,
        /// after the same login choice as GetFieldsInfo. The server lookup runs outside the try, so
        /// a failure to reach the server is thrown rather than returned as a message.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GetVolumes(string serverName, string repoName, string wa, string useSSL,
            string username = "", string passw = "")
        {
            Server server = null;

            server = WAMRepository.GetServer(serverName, useSSL);


            RepositoryRegistration repCheck = new RepositoryRegistration(server, repoName);
            WindowsImpersonationContext context = null;
            Session session = new Session();

            try
            {
                bool windowsAuth = wa != null && (wa == "1" || wa == "true" || wa == "True");
                if (!windowsAuth)
                {
                    if (username.Contains('\\'))
                    {
                        string[] temp = username.Split('\\');
                        if (temp.Length != 2)
                        {
                            throw new Exception(WebAccessMobileResources.StringTable.GetString("INVALID_USERNAME"));
                        }
                        username = temp[1];
                        string domain = temp[0];

                        WAMConnectionManager.MakeWindowsConnection(session, repCheck, username, domain, passw);
                    }
                    else
                    {
                        session.LogIn(username, passw, repCheck);
                    }
                }
                else //logined into the prism page
                {
                    WindowsIdentity identity = HttpContext.Current.User.Identity as WindowsIdentity;
                    if (identity == null || identity.IsAnonymous)
                    {
                        return "Unauthorized";
                    }
                    context = identity.Impersonate();

                    session.LogIn(repCheck);
                }

                Dictionary<int, string> volumes = new Dictionary<int, string>();
                VolumeInfoReader volReader = Volume.EnumAll(session);
                foreach (VolumeInfo vol in volReader)
                {
                    // Keying by Id means a repeated Id keeps the last name seen.
                    if (vol.SourceVolumeId == 0)
                        volumes[vol.Id] = vol.Name;
                }

                // Ordered by name, the pairs serialise as an array of objects with Key (volume id)
                // and Value (volume name), for example
                // [{"Key":3,"Value":"Archive"},{"Key":1,"Value":"Default"}].
                var volumeSortedByName = volumes.OrderBy(entry => entry.Value);
                session.LogOut();
                session = null;

                return new JavaScriptSerializer().Serialize(volumeSortedByName).Replace('`', '"');
            }
            catch (Exception e)
            {
                // Errors return the raw exception message where JSON would be, so the caller tells
                // the two apart by content.
                return e.Message;
            }
            finally
            {
                session?.LogOut();
                context?.Undo();
            }
        }


        /// <summary>
        /// Makes the repository at position index the only default, counting positions in
        /// configuration order; an index outside the list, such as -1, leaves no repository marked
        /// default.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void UpdateDefault(int index)
        {
            WAConfiguration configuration = Configuration.Instance.GetConfiguration();
            int i = 0;
            foreach (IRepositoryConfiguration r in configuration.GetRepositories())
            {
                RepositoryConfiguration rr = (RepositoryConfiguration)r;
                // Each entry is cast to RepositoryConfiguration, so every configured repository
                // has to be of that concrete type or the cast throws.
                rr.Default = (index == i);
                i++;
            }
            configuration.TrimEmpty();
            configuration.Save();
        }

        /// <summary>
        /// Same positional default selection for forms servers: index 0 marks the first listed
        /// server default and clears the flag on all others.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void UpdateDefaultForm(int index)
        {
            WAConfiguration configuration = Configuration.Instance.GetConfiguration();
            int i = 0;
            foreach (var r in configuration.GetFormServers())
            {
                r.Default = (index == i);
                i++;
            }
            configuration.Save();
        }

        /// <summary>
        /// Returns the names of the repositories registered on the given server as a JSON array, in
        /// the order the server lists them.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string UpdateRepoList(string server, bool useSsl)
        {
            try
            {
                Server s = WAMRepository.GetServer(server, useSsl);
                RepositoryRegistrationCollection repos = s.GetRepositories();
                ArrayList returndata = new ArrayList();
                foreach (RepositoryRegistration rr in repos)
                {
                    returndata.Add(rr.Name);
                }

                // use the Javascript serializer
                JavaScriptSerializer js = new JavaScriptSerializer();
                // annddd .. serialize our class to a JSON string
                return js.Serialize(returndata).Replace('`', '"');
            }
            catch (Exception)
            {
                // On failure the result is a warning sentence instead of JSON, starting with the
                // localized warning prompt.
                return WebAccessMobileResources.StringTable.GetString("WARNING_PROMPT") + " " + String.Format(WebAccessMobileResources.StringTable.GetString("SERVER_INFORMATION_RETRIEVAL_ERROR"), server);
            }
        }

        /// <summary>
        /// Lists every known repository server name as a JSON array, sorted with the default
        /// comparer.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string UpdateServerList()
        {
            ArrayList returndata = new ArrayList();
            ArrayList repos = new ArrayList();

            ServerCollection servers = Obnevio.RepositoryAccess.Server.GetAllServers();
            foreach (Server s in servers)
            {
                returndata.Add(s.Name);
            }

            returndata.Sort();
            // use the Javascript serializer
            JavaScriptSerializer js = new JavaScriptSerializer();
            // annddd .. serialize our class to a JSON string
            return js.Serialize(returndata).Replace('`', '"');
        }

        /// <summary>
        /// Clamps the requested JPEG quality into the range 50 to 100 and returns the clamped
        /// value: 120 becomes 100 and 30 becomes 50.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public int SetJPEGCompression(int qualityPercent)
        {
            WAConfiguration configuration = Configuration.Instance.GetConfiguration();
            JPEGCompressionOptions option = configuration.JPEGCompressionOptions;
            if (qualityPercent > 100)
            {
                qualityPercent = 100;
            }
            if (qualityPercent < 50)
            {
                qualityPercent = 50;
            }

            // The value is stored and saved only when compression for colour imports is on;
            // otherwise nothing changes, though the clamped number is still returned.
            if (option.UseForColorImports)
            {
                option.QualityPercent = qualityPercent;
                configuration.Save();
            }

            return qualityPercent;
        }

        /// <summary>
        /// Gets the directory server address from the license and the saved
        /// sign-on settings to populate the directory server modal
        /// </summary>
        /// <returns>{ ServerUrl, DisableRememberMe, Domain, WebSTS }</returns>
        [WebMethod(EnableSession = true)]
        public string GetLfdslist()
        {
            // Combines the directory server address from the license, lower-cased, with WebSTS and
            // DisableRememberMe from the saved sign-on settings. Domain is always sent as an empty
            // string.
            LfdsSettingsex returndata = new LfdsSettingsex();
            var lfdsSettings = Configuration.Instance.GetConfiguration().LfdsSettings;

            returndata.ServerUrl = License.GetLicense().LFDSServer.ToLower();
            returndata.Domain = "";
            returndata.WebSTS = lfdsSettings.WebSTS;
            returndata.DisableRememberMe = lfdsSettings.DisableRememberMe;

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(returndata).Replace('`', '"');
        }

        /// <summary>
        /// JSON shape returned by GetLfdslist.
        /// </summary>
        public class LfdsSettingsex
        {
            public string ServerUrl { get; set; }

            public bool DisableRememberMe { get; set; }

            public string Domain { get; set; }

            public string WebSTS { get; set; }
        }

        /// <summary>
        /// Gets whether the license file has server name attribute
        /// This server name is used to show the LFDS tab in the configuration page 
        /// </summary>
        /// <returns>true or false</returns>
        [WebMethod(EnableSession = true)]
        public bool HasLfdsServerInLicense()
        {
            // True when the license names a directory server, meaning LFDSServer is neither null
            // nor empty.
            return !String.IsNullOrEmpty(License.GetLicense().LFDSServer);
        }

        /// <summary>
        /// Gets the organizations known to the directory server named in the license
        /// </summary>
        [WebMethod(EnableSession = true)]
        public List<string> GetAllOrganizationsFromLFDS()
        {
            // Collects organization names from the directory server named in the license, signing
            // in with the license's service account to the database of the license's realm.
            // Returns an empty list when the license names no server; connection and login
            // failures are thrown to the caller.
            List<string> organizations = new List<string>();
            License license = License.GetLicense();
            if (String.IsNullOrEmpty(license.LFDSServer))
            {
                return organizations;
            }

            var lfdsConfigSettings = Configuration.Instance.GetConfiguration().LfdsSettings;
            string serverName = license.LFDSServer.ToLower();
            LMO.Server server = LMO.Server.Connect(serverName, lfdsConfigSettings.UseSsl, DMZMode.IsServerInDMZ);
            // An empty organization in the license falls back to ROOT, and the session token is
            // requested as renewable.
            LMO.SessionTokenParameters tokenParams = new LMO.SessionTokenParameters()
            {
                Username = license.LFDSServiceUserName,
                Password = license.LFDSServiceUserPassword,
                Organization = (String.IsNullOrEmpty(license.LFDSOrganization)) ? "ROOT" : license.LFDSOrganization,
                MakeTokenRenewable = true
            };
            LMO.Database db = server.GetDatabaseByRealmName(license.LFDSRealm);
            db.Login(tokenParams);

            // Organization names are the distinct Namespace values of all containers, so several
            // containers sharing a namespace yield one entry.
            List<string> namespaces = db.GetAllContainers().Select(container => container.Namespace).Distinct().ToList();
            foreach (string ns in namespaces)
            {
                organizations.Add(ns);
            }
            return organizations;
        }

        /// <summary>
        /// Gets all the saved organizations in WA.config
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GetSavedLfdsOrganizationlist()
        {
            // Returns the organizations stored in the configuration as JSON, each with its
            // allow/deny choice as the ListType integer and its trustee names; the directory
            // server is not contacted.
            List<LfdsOrganizationex> returndata = new List<LfdsOrganizationex>();
            var orgList = Configuration.Instance.GetConfiguration().LfdsSettings.Organizations.GetOrganizations();

            foreach (var org in orgList)
            {
                LfdsOrganizationex x = new LfdsOrganizationex();
                x.Name = org.Name;
                // AllowTrustees true maps to the Allow integer, false to Deny.
                x.TrusteeListType = org.AllowTrustees ? (int)ListType.Allow : (int)ListType.Deny;
                x.TrusteeList = new List<string>();
                var trustees = new List<LfdsTrustee>(org.GetTrusteeListNode().GetTrustees());
                foreach (var trustee in trustees)
                {
                    x.TrusteeList.Add(trustee.Name);
                }
                returndata.Add(x);
            }

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(returndata).Replace('`', '"');
        }

        /// <summary>
        /// True as soon as any configured organization has at least one trustee; false when there
        /// are no organizations or every trustee list is empty.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public bool HasSSOTrustees()
        {
            WAConfiguration configuration = Configuration.Instance.GetConfiguration();
            var orglist = configuration.LfdsSettings.Organizations.GetOrganizations();

            foreach (var org in orglist)
            {
                List<LfdsTrustee> trusteelist = new List<LfdsTrustee>(org.GetTrusteeListNode().GetTrustees());
                if (trusteelist.Count != 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// JSON shape for one organization; TrusteeListType carries the ListType value as an
        /// integer, and TrusteeList may arrive null from the page.
        /// </summary>
        public class LfdsOrganizationex
        {
            public string Name { get; set; }

            public int TrusteeListType { get; set; }

            public List<string> TrusteeList { get; set; }
        }

        /// <summary>
        /// Update to match with LFDS configurations 
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GetLfdsOrganizationlist()
        {
            // Brings the stored organization list in line with the directory server, then returns
            // it in the same JSON shape as GetSavedLfdsOrganizationlist. Organizations present in
            // both keep their trustee settings; only new ones are added and vanished ones removed.
            List<LfdsOrganizationex> returndata = new List<LfdsOrganizationex>();
            List<string> oldOrgList =
                new List<string>(Configuration.Instance.GetConfiguration().LfdsSettings.Organizations.GetOrganizations().Select(o => o.Name));

            List<string> newOrgList = new List<string>();
            LfdsSettings.OrganizationListNode orgListConfig;

            try
            {
                // If the directory cannot be queried, the error is logged and an empty JSON array
                // is returned, leaving the stored list untouched.
                newOrgList = GetAllOrganizationsFromLFDS();
            }
            catch (Exception e)
            {
                Obnevio.WebAccessMobileCommon.Util.AppServerLogger.LogException(e);
                JavaScriptSerializer errserializer = new JavaScriptSerializer();
                return errserializer.Serialize(returndata).Replace('`', '"');
            }

            orgListConfig = Configuration.Instance.GetConfiguration().LfdsSettings.Organizations;

            // Remove organization that do not exist in LFDS
            foreach (var oldOrgName in oldOrgList)
            {
                // Names are compared ignoring case and blank stored names are never removed. With
                // stored {sales, hr} and directory {HR, ops}, sales is removed, hr stays, and ops
                // is added by the next loop.
                if (!string.IsNullOrEmpty(oldOrgName) && !newOrgList.Exists((n) => n?.ToLower() == oldOrgName.ToLower()))
                {
                    orgListConfig.RemoveOrganization(oldOrgName);
                }
            }

            // Add new LFDS org that do not exist in WA.config 
            foreach (var newOrgName in newOrgList)
            {
                if (!string.IsNullOrEmpty(newOrgName) && !oldOrgList.Exists((n) => n?.ToLower() == newOrgName.ToLower()))
                {
                    LfdsSettings.OrganizationNode newOrg = orgListConfig.AddOrganization();
                    // New organizations are stored under lower-cased names, so a directory name
                    // OPS is saved as ops.
                    newOrg.Name = newOrgName.ToLower();
                }
            }

            // The list is read again after the changes so the returned JSON includes the additions
            // and excludes the removals.
            var orgList = Configuration.Instance.GetConfiguration().LfdsSettings.Organizations.GetOrganizations();

            foreach (var org in orgList)
            {
                LfdsOrganizationex x = new LfdsOrganizationex();
                x.Name = org.Name;
                x.TrusteeListType = org.AllowTrustees ? (int)ListType.Allow : (int)ListType.Deny;
                x.TrusteeList = new List<string>();
                var trustees = new List<LfdsTrustee>(org.GetTrusteeListNode().GetTrustees());
                foreach (var trustee in trustees)
                {
                    x.TrusteeList.Add(trustee.Name);
                }
                returndata.Add(x);
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(returndata).Replace('`', '"');
        }

        [WebMethod(EnableSession = true)]
        public string ClearOrganizationlist()
        {
            // Removes every organization and then the organization list node itself before saving;
            // the page gets "true" whenever no exception occurs.
            Configuration.Instance.GetConfiguration().LfdsSettings.Organizations.RemoveAllOrganizations();
            Configuration.Instance.GetConfiguration().LfdsSettings.Organizations.Remove();
            Configuration.Instance.GetConfiguration().Save();
            return "true";
        }

        [WebMethod(EnableSession = true)]
        public string changeOrgList(string liststring)
        {
            // Replaces all stored organizations with the posted list: backticks in the text become
            // double quotes, the JSON is deserialised to LfdsOrganizationex entries, and each
            // entry becomes a new organization node.
            liststring = liststring.Replace('`', '"');
            JavaScriptSerializer jss = new JavaScriptSerializer();
            List<LfdsOrganizationex> newOrgList = jss.Deserialize<List<LfdsOrganizationex>>(liststring);

            LfdsSettings lfdsSettings = Configuration.Instance.GetConfiguration().LfdsSettings;

            // The organizations are copied into a new list first, so the removal loop walks a
            // fixed snapshot while nodes are taken out of the configuration.
            List<LfdsSettings.OrganizationNode> orgList = new List<LfdsSettings.OrganizationNode>(lfdsSettings.Organizations.GetOrganizations());
            // remove the old organizations
            foreach (var org in orgList)
            {
                org.RemoveOrganization();
            }

            foreach (var org in newOrgList)
            {
                LfdsSettings.OrganizationNode newOrg = lfdsSettings.Organizations.AddOrganization();
                newOrg.Name = org.Name;
                // AllowTrustees is true only when TrusteeListType equals the Allow value; any
                // other integer means a deny list.
                newOrg.AllowTrustees = (org.TrusteeListType == (int)ListType.Allow);
                if (org.TrusteeList != null)
                {
                    foreach (var trustee in org.TrusteeList)
                    {
                        // Trustee names are trimmed of surrounding whitespace; a null TrusteeList
                        // adds none.
                        newOrg.AddTrustee(trustee.Trim());
                    }
                }
            }

            Configuration.Instance.GetConfiguration().Save();
            return "";
        }


        /// <summary>
        /// Imports repositories, directory sign-on and WOPI settings from a web client
        /// configuration document, taken from posted XML text or, when local is true, from the
        /// configuration file of the web client installed on this machine. Only repositories whose
        /// names are not yet configured are added, and the configuration is saved once after all
        /// sections are read. Returns an empty string on success or an error message.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string ImportWAConfig(string path, string username, string password, bool local, string configContent)
        {
            path = path.Trim(' ');

            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // A null XmlResolver keeps the loader from fetching external resources, such as a
                // DTD, referenced by the document.
                xmlDoc.XmlResolver = null;
                if (!local)
                {
                    // Remote imports parse the posted configContent text.
                    xmlDoc.LoadXml(configContent);
                }
                else
                {
                    // Open the key that tells where the web client is installed
                    using (RegistryKey installLocationKey = Registry.LocalMachine.OpenSubKey("Software\\Obnevio\\WebAccess", false))
                    {

                        // Make sure we could get the key
                        if (installLocationKey == null)
                        {
                            throw new Exception("There is no Web Client installed on the local machine");
                        }
                        // Get the most recently installed version
                        string currentVersion = installLocationKey.GetValue("CurrentVersion", "").ToString();

                        // Read that key storing the most recently installed version of the web client
                        using (RegistryKey versionKey = installLocationKey.OpenSubKey(currentVersion))
                        {
                            // Make sure we could get the key
                            if (versionKey == null)
                            {
                                throw new Exception("There is no Web Client installed on the local machine");
                            }
                            // The InstallPath value of the current version's subkey, for example
                            // D:\Client, is combined with the fixed relative location, giving
                            // D:\Client\Web Files\Config\WebAccessConfig.xml.
                            path = versionKey.GetValue("InstallPath", "").ToString();
                            // Combine the install path and the path to the WA Config file
                            path = Path.Combine(path, "Web Files\\Config\\WebAccessConfig.xml");
                        }
                    }
                    xmlDoc.Load(path);
                }
                #region Repository List
                XmlNodeList list = xmlDoc.SelectNodes("/WebAccessConfiguration/RepositoryList/Repository");

                WAConfiguration configuration = Configuration.Instance.GetConfiguration();


                // Records whether a configured repository is already default; if one is, no
                // imported repository may become default.
                bool defaultExist = configuration.GetRepositories().Where(item => item.Default).Count() > 0;
                // Existing names are lower-cased so the skip check below ignores case.
                List<string> repos = (from item in new List<IRepositoryConfiguration>(configuration.GetRepositories()) select item.RepositoryName.ToLower()).ToList();

                for (int i = 0; i < list.Count; i++)
                {
                    // Attribute values pass through XmlConvert.DecodeName, which turns _xHHHH_
                    // escapes back into the characters they encode; a missing Name attribute gives
                    // an empty name.
                    string name = list[i].Attributes["Name"] == null ? "" : XmlConvert.DecodeName(list[i].Attributes["Name"].InnerText);

                    if (!repos.Contains(name.ToLower()))
                    {
                        IRepositoryConfiguration config = configuration.AddConfiguration();
                        config.RepositoryName = name;
                        config.ServerName = list[i].Attributes["Server"] == null ? "" : XmlConvert.DecodeName(list[i].Attributes["Server"].InnerText);
                        // Boolean attributes go through bool.Parse, so text other than true or
                        // false in any letter case throws; the catch then returns the message and
                        // the final Save is not reached.
                        config.UseSSL = (list[i].Attributes["UseSSL"] == null) ? false : bool.Parse(XmlConvert.DecodeName(list[i].Attributes["UseSSL"].InnerText));
                        // Imported repositories always start with UseSSO off.
                        config.UseSSO = false;
                        if (defaultExist)
                        {
                            config.Default = false;
                        }
                        else
                        {
                            // With no existing default, each imported repository takes its own
                            // Default attribute, a missing one meaning false.
                            config.Default = (list[i].Attributes["Default"] == null) ? false : bool.Parse(XmlConvert.DecodeName(list[i].Attributes["Default"].InnerText));
                        }
                        config.DefaultDomain = (list[i].Attributes["LoginDomain"] == null) ? "" : XmlConvert.DecodeName(list[i].Attributes["LoginDomain"].InnerText);
                        // Missing AllowObnevioAccounts and AllowWindowsAccounts attributes default
                        // to true, unlike the other flags.
                        config.AllowObnevioAccounts = (list[i].Attributes["AllowObnevioAccounts"] == null) ? true : bool.Parse(XmlConvert.DecodeName(list[i].Attributes["AllowObnevioAccounts"].InnerText));
                        config.AllowWindowsAccounts = (list[i].Attributes["AllowWindowsAccounts"] == null) ? true : bool.Parse(XmlConvert.DecodeName(list[i].Attributes["AllowWindowsAccounts"].InnerText));

                        if (list[i].HasChildNodes)
                        {
                            // The list type is read from the repository element's first child;
                            // only the exact text Allow gives Allow, and a missing attribute or
                            // any other text gives Deny.
                            config.TrusteeListType = (list[i].FirstChild.Attributes["ListType"] == null) ? ListType.Deny : (XmlConvert.DecodeName(list[i].FirstChild.Attributes["ListType"].InnerText) == "Allow") ? ListType.Allow : ListType.Deny;
                        }
                        XmlNodeList dbtrustee = list[i].SelectNodes("TrusteeList/Trustee");
                        for (int j = 0; j < dbtrustee.Count; j++)
                        {
                            // A trustee counts as Windows only when its TrusteeType text is
                            // exactly WindowsTrustee; a missing TrusteeType or TrusteeName
                            // attribute throws and ends the import through the catch.
                            TrusteeType type = (XmlConvert.DecodeName(dbtrustee[j].Attributes["TrusteeType"].InnerText) == "WindowsTrustee") ? TrusteeType.WindowsTrustee : TrusteeType.ObnevioTrustee;
                            config.TrusteeList.AddTrustee(XmlConvert.DecodeName(dbtrustee[j].Attributes["TrusteeName"].InnerText), type);
                        }
                    }
                }
                #endregion

                LfdsSettings settings = Configuration.Instance.GetConfiguration().LfdsSettings;

                //only import LFDS on non-cloud configuration
                if (string.IsNullOrEmpty(License.GetLicense().LFDSServer.ToLower()))
                {
                    // When the document has sign-on settings, the issuer URL becomes WebSTS and
                    // the database, remember-me and account options are reset to fixed values.
                    list = xmlDoc.SelectNodes("/WebAccessConfiguration/LFDSSettings");
                    if (list.Count > 0)
                    {
                        settings.WebSTS = (list[0].Attributes["IssuerUrl"] == null)
                            ? "" : XmlConvert.DecodeName(list[0].Attributes["IssuerUrl"].InnerText);

                        settings.Database = "";
                        settings.DisableRememberMe = false;
                        settings.AllowAccounts = true;
                    }
                }

                list = xmlDoc.SelectNodes("/WebAccessConfiguration/LfWopiServerSettings");
                if (list.Count > 0)
                {
                    configuration.WopiSetting.UseWopiService = list[0].Attributes["Enabled"] == null ? false : bool.Parse(XmlConvert.DecodeName(list[0].Attributes["Enabled"].InnerText));
                    var baseurl = list[0].Attributes["BaseUrl"] == null ? "" : XmlConvert.DecodeName(list[0].Attributes["BaseUrl"].InnerText).TrimEnd('/');
                    configuration.WopiSetting.WopiAddress = baseurl + (baseurl.EndsWith("/LFWOPIHost") ? "" : "/LFWOPIHost");
                }

                // One save covers all three sections; an exception in any of them skips it.
                configuration.Save();

                return "";
            }
            catch (Exception e)
            {
                // On any failure cmd.exe is run with net use Z: /delete, removing the Z: drive
                // connection, before the error text is chosen.
                System.Diagnostics.Process Process = new System.Diagnostics.Process();
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                startInfo.FileName = System.Environment.ExpandEnvironmentVariables("%SystemRoot%") + "\\System32\\cmd.exe";
                startInfo.Arguments = "/c net use Z: /delete"; //delete is cmd command for deleting the connection
                startInfo.Verb = "runas";
                startInfo.CreateNoWindow = false;
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true; // area for reading the command line output of cmd.exe
                startInfo.RedirectStandardError = true; // area for reading errors.

                Process.StartInfo = startInfo;
                Process.Start();
                // Reading standard output to the end blocks until the command closes its output,
                // so the command has run before Dispose.
                string rdOutput = Process.StandardOutput.ReadToEnd();
                Process.Dispose(); //this is important to release the process

                // One specific HResult is reported as the localized incorrect user name or
                // password message; every other failure returns the exception's own message.
                if (e.HResult == -2147024891)
                {
                    return WebAccessMobileResources.StringTable.GetString("USERNAME_PASSWORD_INCORRECT_MSG");
                }
                else
                {
                    return e.Message;
                }
            }
        }

        /// <summary>
        /// Returns the databases listed by the shared LfdsConnectionManager instance.
        /// </summary>
        private IEnumerable<LMO.Database> GetAllLfdsDatabases(string url, bool useSsl)
        {
            var connectionManager = LfdsConnectionManager.Instance;
            var databases = connectionManager.GetAllDatabases();
            return databases;
        }

        /// <summary>
        /// Replaces the configured repositories with the given list
        /// </summary>
        /// <returns>empty string</returns>
        [WebMethod(EnableSession = true)]
        public string changerepoList(string liststring)
        {
            // Replaces every configured repository with the posted list, copying each field,
            // rebuilding trustee lists, passing the new GUIDs to MobileNotificationManager and
            // saving. Returns an empty string unless an exception escapes.
            liststring = liststring.Replace('`', '"');
            JavaScriptSerializer jss = new JavaScriptSerializer();
            List<IRepositoryConfigurationex> deserializedCustomers = jss.Deserialize<List<IRepositoryConfigurationex>>(liststring);

            WAConfiguration configuration =
                        Configuration.Instance.GetConfiguration();
            // The repositories are copied into a list before removal so the loop does not walk a
            // collection that shrinks underneath it.
            var repos = new List<IRepositoryConfiguration>(configuration.GetRepositories());

            List<String> guids = new List<string>();

            // Every existing entry is removed, so a repository missing from the posted list is
            // dropped and a posted one is rebuilt from the posted fields alone.
            foreach (var repo in repos)
            {
                repo.RemoveRepository();
            }

            foreach (var del in deserializedCustomers)
            {
                IRepositoryConfiguration r = configuration.AddConfiguration();
                r.RepositoryName = del.RepositoryName;
                r.ServerName = del.ServerName;
                ((RepositoryConfiguration)r).GUID = del.GUID ?? "";
                r.UseSSL = del.UseSSL;
                r.Default = del.Default;
                r.UseSSO = del.UseSSO;
                ((RepositoryConfiguration)r).GeoFieldName = del.GeoFieldName;
                // An empty geo field name clears the geo field id; a null name keeps whatever id
                // was posted.
                if (del.GeoFieldName == "")
                {
                    ((RepositoryConfiguration)r).GeoFieldId = "";
                }
                else
                {
                    ((RepositoryConfiguration)r).GeoFieldId = del.GeoFieldId;
                }
                ((RepositoryConfiguration)r).EnableGeoField = del.EnableGeoField;
                ((RepositoryConfiguration)r).DefaultDomain = del.DefaultDomain;
                ((RepositoryConfiguration)r).VolumeId = del.VolumeId;
                ((RepositoryConfiguration)r).VolumeName = del.VolumeName;
                ((RepositoryConfiguration)r).DisableRememberMe = del.DisableRememberMe;
                ((RepositoryConfiguration)r).AllowObnevioAccounts = del.AllowObnevioAccounts;
                ((RepositoryConfiguration)r).AllowWindowsAccounts = del.AllowWindowsAccounts;
                ((RepositoryConfiguration)r).TrusteeListType = (del.TrusteeListType == (int)ListType.Allow) ? ListType.Allow : ListType.Deny;

                if (del.TrusteeList != null) // "{}" for empty, should never be null
                {
                    foreach (var trustee in del.TrusteeList)
                    {
                        var trim = trustee.Trim();
                        var split = trim.Split('\\');
                        var type = split.Length >= 2 ? TrusteeType.WindowsTrustee : TrusteeType.ObnevioTrustee;
                        // The same name and type posted twice is added once.
                        if (!r.TrusteeList.IsTrusteeInTheList(trim, type))
                        {
                            r.TrusteeList.AddTrustee(trim, type);
                        }
                    }
                }
                // GUIDs are collected in posted order, with an empty string for any entry posted
                // without one.
                guids.Add(((RepositoryConfiguration)r).GUID);
            }
            // The notification manager receives the full GUID list before the configuration is
            // saved.
            MobileNotificationManager.Instance.UpdateRepoList(guids);
            configuration.Save();

            return "";
        }

        /// <summary>
        /// Tests whether the repository can be reached on the server
        /// </summary>
        /// <param name="server"></param>
        /// <param name="repo"></param>
        /// <param name="ssl"></param>
        /// <returns>string for error message</returns>
        [WebMethod(EnableSession = true)]
        public string testRepo(string server, string repo, bool ssl = false)
        {
            // A blank server or repository means there is nothing to test and counts as success.
            // Otherwise a failure message from TestNewRepo is returned with the localized warning
            // prompt in front.
            if (String.IsNullOrEmpty(repo) || String.IsNullOrEmpty(server))
            {
                return "";
            }
            WAConfiguration configuration =
                Configuration.Instance.GetConfiguration();
            var result = TestNewRepo(server, repo, ssl);
            if (result != "")
            {
                return WebAccessMobileResources.StringTable.GetString("WARNING_PROMPT") + " " + result;
            }
            return "";
        }
        /// <summary>
        /// Actually adding the repo to configuration
        /// </summary>
        /// <param name="server"></param>
        /// <param name="repo"></param>
        /// <param name="ssl"></param>
        /// <param name="sso"></param>
        /// <returns>string for error message</returns>
        [WebMethod(EnableSession = true)]
        public string AddRepo(string server, string repo, bool ssl = false, bool sso = true)
        {
            // Adds one repository entry, failing with a message when the name is already
            // configured, the server cannot be looked up or the repository's GUID cannot be read.
            // Blank arguments return an empty string without adding anything.
            if (String.IsNullOrEmpty(repo) || String.IsNullOrEmpty(server))
            {
                return "";
            }

            IRepositoryConfiguration temp;
            // The duplicate check looks the repository up by name through
            // IConfiguration.TryRetrieveRepositoryConfiguration.
            if (IConfiguration.TryRetrieveRepositoryConfiguration(repo, out temp))
            {
                return String.Format(StringTable.GetString("REPOSITORY_NAME_ALREADY_EXIST_ERROR_FORMATTER"), repo);
            }

            Server s;
            try
            {
                s = WAMRepository.GetServer(server, ssl);
            }
            catch (Exception)
            {
                return WebAccessMobileResources.StringTable.GetString("WARNING_PROMPT") + " " + String.Format(WebAccessMobileResources.StringTable.GetString("SERVER_INFORMATION_RETRIEVAL_ERROR"), server);
            }
            var configuration = Configuration.Instance.GetConfiguration();
            // The entry is added to the configuration before the GUID lookup; if that lookup fails
            // the method returns before either Save below.
            var r = configuration.AddConfiguration();
            r.RepositoryName = repo;
            r.ServerName = server;
            r.UseSSL = ssl;
            r.UseSSO = sso;

            try
            {
                WebAccessMobileSession mobileSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                var wamr = mobileSession.ConnectionManager.GetRepositoryByName(r.RepositoryName, false);
                // Opening the repository supplies the Uuid stored as the entry's GUID.
                Repository repository = new Repository(new RepositoryRegistration(s, r.RepositoryName));
                ((RepositoryConfiguration)r).GUID = repository.Uuid.ToString();
            }
            catch (Exception)
            {
                return WebAccessMobileResources.StringTable.GetString("WARNING_PROMPT") + " " + String.Format(WebAccessMobileResources.StringTable.GetString("SERVER_INFORMATION_RETRIEVAL_ERROR"), server);
            }

            // The first repository in the configuration becomes the default automatically.
            if (configuration.GetRepositories().Count() == 1) r.Default = true;
            configuration.Save();

            var nr = configuration.GetRepository(repo);
            // The entry is fetched again by name, given an Allow trustee list, and saved a second
            // time.
            nr.TrusteeListType = ListType.Allow;
            configuration.Save();


            return "";
        }

        /// <summary>
        /// Returns whatever text the landing page button settings' validate method produces.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string ValidateCustomizedButtons()
        {
            var configuration = Configuration.Instance.GetConfiguration();
            return configuration.AppLandingPageSettings.validate();
        }

        /// <summary>
        /// Projects every configured repository into the IRepositoryConfigurationex shape and
        /// returns the list as JSON; changerepoList accepts the same shape back.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GetRepolist()
        {
            List<IRepositoryConfigurationex> returndata = new List<IRepositoryConfigurationex>();
            var repos = Configuration.Instance.GetConfiguration().GetRepositories();
            foreach (var repo in repos)
            {
                IRepositoryConfigurationex i = new IRepositoryConfigurationex();
                i.RepositoryName = repo.RepositoryName;
                i.ServerName = repo.ServerName;
                i.UseSSL = repo.UseSSL;
                i.UseSSO = repo.UseSSO;
                i.Default = repo.Default;
                // These casts require every entry to be a RepositoryConfiguration; another
                // implementation would throw InvalidCastException.
                i.GUID = ((RepositoryConfiguration)repo).GUID;
                i.GeoFieldId = ((RepositoryConfiguration)repo).GeoFieldId;
                i.GeoFieldName = ((RepositoryConfiguration)repo).GeoFieldName;
                i.EnableGeoField = ((RepositoryConfiguration)repo).EnableGeoField;
                i.DefaultDomain = ((RepositoryConfiguration)repo).DefaultDomain;
                i.VolumeId = ((RepositoryConfiguration)repo).VolumeId;
                i.VolumeName = ((RepositoryConfiguration)repo).VolumeName;
                i.DisableRememberMe = ((RepositoryConfiguration)repo).DisableRememberMe;
                i.AllowObnevioAccounts = ((RepositoryConfiguration)repo).AllowObnevioAccounts;
                i.AllowWindowsAccounts = ((RepositoryConfiguration)repo).AllowWindowsAccounts;
                // The trustee list type is sent as the integer value of Allow or Deny; anything
                // that is not Allow is reported as Deny.
                i.TrusteeListType = (((RepositoryConfiguration)repo).TrusteeListType == ListType.Allow) ? (int)ListType.Allow : (int)ListType.Deny;
                i.TrusteeList = new List<String>();
                var trustees = new List<Trustee>(repo.TrusteeList.GetTrustees());
                for (int j = 0; j < trustees.Count; j++)
                {
                    i.TrusteeList.Add(trustees[j].TrusteeName);
                }



                returndata.Add(i);
            }

            // use the Javascript serializer
            JavaScriptSerializer js = new JavaScriptSerializer();
            // annddd .. serialize our class to a JSON string
            return js.Serialize(returndata).Replace('`', '"');
        }

        /// <summary>
        /// Projects every forms server into the Formex shape and returns the list as JSON.
        /// Serialising a Formex also reads HostName, so a stored ServerURL that is not an absolute
        /// URI makes this call throw.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GetFormlist()
        {
            List<Formex> returndata = new List<Formex>();
            var forms = Configuration.Instance.GetConfiguration().GetFormServers();
            foreach (var form in forms)
            {
                Formex i = new Formex();
                i.LFFORMAUTH = form.LFFORMAUTH;
                i.ServerName = form.ServerName;
                i.ServerURL = form.ServerURL;
                i.UseSSO = form.UseSSO;
                i.Default = form.Default;
                i.AllowObnevioAccounts = form.AllowObnevioAccounts;
                i.AllowWindowsAccounts = form.AllowWindowsAccounts;
                i.DisableRememberMe = form.DisableRememberMe;
                // AllowTrustees true maps to the Allow integer, false to Deny.
                i.TrusteeListType = (form.AllowTrustees) ? (int)ListType.Allow : (int)ListType.Deny;
                i.TrusteeList = new List<String>();
                foreach (var trustee in form.TrusteeList)
                {
                    i.TrusteeList.Add(trustee.Name);
                }
                returndata.Add(i);
            }

            // use the Javascript serializer
            JavaScriptSerializer js = new JavaScriptSerializer();
            // annddd .. serialize our class to a JSON string
            String output = js.Serialize(returndata).Replace('`', '"');
            return output;
        }

        [WebMethod(EnableSession = true)]
        public string islocal()
        {
            // Lower-case "true" when HttpRequest.IsLocal reports the request as coming from the
            // local machine.
            return HttpContext.Current.Request.IsLocal.ToString().ToLower();
        }

        /// <summary>
        /// Replaces the configured forms servers with the given list
        /// </summary>
        /// <returns>The errors of the servers that could not be added, one per line</returns>
        [WebMethod(EnableSession = true)]
        public string changeformList(string liststring)
        {
            // Removes all forms servers and saves, then re-adds each posted server through
            // AddFormServer, saving after each one. Because the removal is saved first, a posted
            // server that fails validation ends up absent.
            liststring = liststring.Replace('`', '"');
            JavaScriptSerializer jss = new JavaScriptSerializer();
            List<Formex> newFormList = jss.Deserialize<List<Formex>>(liststring);

            var forms = new List<FormConfigurationMobile>(Configuration.Instance.GetConfiguration().GetFormServers());
            foreach (var form in forms)
            {
                form.RemoveForm();
            }
            Configuration.Instance.GetConfiguration().Save();

            string result = "";
            foreach (var form in newFormList)
            {
                // Each failure adds a line of the form URL : error; two bad entries give two
                // newline-terminated lines, and an empty result means every server was added.
                string error = AddFormServer(form.ServerName, form.ServerURL, form.Default, form.UseSSO, form.AllowObnevioAccounts,
                    form.AllowWindowsAccounts, form.DisableRememberMe, form.TrusteeListType, form.TrusteeList);
                if (error != "")
                {
                    result = result + form.ServerURL + " : " + error + "\n";
                }
                Configuration.Instance.GetConfiguration().Save();
            }
            return result;
        }

        private bool IsFormsUrlValid(ref string serverurl, out string errStr)
        {
            errStr = "";
            if (string.IsNullOrEmpty(serverurl))
            {
                errStr = StringTable.GetString("FORM_URL_EMPTY_ERROR");
                return false;
            }
            if (serverurl[serverurl.Length - 1] != '/')
            {
                serverurl = serverurl + "/";
            }
            if (!serverurl.StartsWith("http://") && !serverurl.StartsWith("https://"))
            {
                serverurl = "http://" + serverurl;
            }
            try
            {
                // The Uri constructor throws for text it cannot parse, which lands in the catch
                // with the same invalid-URL message as a pattern mismatch.
                new Uri(serverurl);
                if (!Regex.IsMatch(serverurl, validFormsUrlPattern))
                {
                    errStr = StringTable.GetString("EXCEPTION_FORM_URL_NOT_VALID");
                    return false;
                }
            }
            catch (Exception)
            {
                errStr = StringTable.GetString("EXCEPTION_FORM_URL_NOT_VALID");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Validates every posted forms server URL without saving anything and returns one URL :
        /// error line per failure, or an empty string when all are valid.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string testformList(string liststring)
        {
            liststring = liststring.Replace('`', '"');
            JavaScriptSerializer jss = new JavaScriptSerializer();
            List<Formex> formList = jss.Deserialize<List<Formex>>(liststring);

            string result = "";
            foreach (var form in formList)
            {
                // Only the URL decides the result of the four-argument testFormServer.
                string error = testFormServer(form.ServerName, form.ServerURL, form.Default, form.UseSSO);
                if (error != "")
                {
                    result = result + form.ServerURL + " : " + error + "\n";
                }
            }
            return result;
        }

        /// <summary>
        /// Trims the URL and returns IsFormsUrlValid's error text, empty when the URL is valid;
        /// name, def and usesso do not change the result.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string testFormServer(string name, string serverurl, bool def, bool usesso)
        {
            serverurl = serverurl.Trim();
            string errStr = string.Empty;
            IsFormsUrlValid(ref serverurl, out errStr);
            return errStr;
        }

        /// <summary>
        /// Checks a new forms server before it is added: the URL is normalised and matched as in
        /// IsFormsUrlValid, forms/ is rewritten to Forms/, and the server must not clash by name or
        /// URL with a configured one. Returns an empty string when it may be added, "false" for a
        /// blank URL, or a localized message.
        /// </summary>
        [WebMethod(EnableSession = true, MessageName = "testNewFormServer")]
        public string testFormServer(string name, string serverurl)
        {
            serverurl = serverurl.Trim();
            if (string.IsNullOrWhiteSpace(serverurl))
            {
                return "false";
            }

            if (serverurl[serverurl.Length - 1] != '/')
            {
                serverurl += "/";
            }
            if (!serverurl.StartsWith("http://") && !serverurl.StartsWith("https://"))
            {
                serverurl = "http://" + serverurl;
            }
            if (!Regex.IsMatch(serverurl, validFormsUrlPattern))
            {
                return StringTable.GetString("EXCEPTION_FORM_URL_NOT_VALID");
            }
            if (serverurl.EndsWith("forms/"))
            {
                serverurl = serverurl.Substring(0, serverurl.Length - 6) + "Forms/";
            }
            if (Configuration.Instance.GetConfiguration().GetFormServers().Any(c => (!string.IsNullOrEmpty(name) && c.ServerName.Equals(name)) || c.ServerURL.Equals(serverurl)))
            {
                return StringTable.GetString("EXCEPTION_FORM_EXISTS");
            }
            try
            {
                new Uri(serverurl.TrimEnd('/') + "/account/login");
            }
            catch (Exception)
            {
                return StringTable.GetString("EXCEPTION_FORM_URL_NOT_VALID");
            }
            return "";
        }

        /// <summary>
        /// Validates and stores one forms server. An invalid URL returns IsFormsUrlValid's message
        /// without adding anything, a clash with a configured name or URL returns
        /// EXCEPTION_FORM_EXISTS, and success saves the configuration and returns an empty string.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string AddFormServer(string name, string serverurl, bool def, bool usesso, bool allowObnevioAccounts, bool allowWindowsAccounts,
            bool disableRememberMe, int trusteeType = 1, List<string> trustees = null)
        {
            serverurl = serverurl.Trim();
            string errStr = string.Empty;
            bool invalid = false;
            if (!IsFormsUrlValid(ref serverurl, out errStr))
            {
                invalid = true;
            }

            if (!invalid)
            {
                // Same forms/ to Forms/ rewrite as testNewFormServer, applied before both the
                // duplicate check and storage.
                if (serverurl.EndsWith("forms/"))
                {
                    serverurl = serverurl.Substring(0, serverurl.Length - 6) + "Forms/";
                }
                if (Configuration.Instance.GetConfiguration().GetFormServers().Any(c => (!string.IsNullOrEmpty(name) && c.ServerName.Equals(name)) || c.ServerURL.Equals(serverurl)))
                {
                    return StringTable.GetString("EXCEPTION_FORM_EXISTS");
                }
            }

            if (!invalid)
            {
                WAConfiguration configuration = Configuration.Instance.GetConfiguration();
                FormConfigurationMobile form = configuration.AddFormConfiguration();
                form.ServerURL = serverurl;
                form.ServerName = name;
                form.Default = def;
                form.UseSSO = usesso;
                form.AllowObnevioAccounts = allowObnevioAccounts;
                form.AllowWindowsAccounts = allowWindowsAccounts;
                form.DisableRememberMe = disableRememberMe;
                // AllowTrustees is set only when trusteeType equals the Allow value of ListType;
                // the default argument of 1 goes through the same comparison.
                form.AllowTrustees = (trusteeType == (int)ListType.Allow);
                if (trustees != null)
                {
                    var trusteeListNode = form.GetTrusteeListNode();
                    foreach (var trustee in trustees)
                    {
                        // Trustee names are stored as given, without the trimming changeOrgList
                        // applies.
                        trusteeListNode.AddTrustee(trustee);
                    }
                }
                configuration.Save();
            }
            // errStr is empty here on success, so an empty string tells the caller the server was
            // added.
            return errStr;
        }

        public class server_info
        {
            public string name { get; set; }
        }

        /// <summary>
        /// Repository settings in the JSON form exchanged by GetRepolist and changerepoList;
        /// TrusteeListType is the ListType value as an integer.
        /// </summary>
        public class IRepositoryConfigurationex
        {
            public bool UseSSO { get; set; }
            public string RepositoryName { get; set; }
            public string ServerName { get; set; }
            public string GUID { get; set; }
            public bool Default { get; set; }
            public bool UseSSL { get; set; }
            public string GeoFieldId { get; set; }
            public string GeoFieldName { get; set; }
            public bool EnableGeoField { get; set; }
            public string DefaultDomain { get; set; }
            public string VolumeId { get; set; }
            public string VolumeName { get; set; }
            public bool DisableRememberMe { get; set; }
            public bool AllowObnevioAccounts { get; set; }
            public bool AllowWindowsAccounts { get; set; }
            public int TrusteeListType { get; set; }
            public List<string> TrusteeList { get; set; }
            /// <summary>
            /// JavaScriptSerializer works only with public members, so these private properties
            /// never appear in the JSON and are never filled from it.
            /// </summary>
            private bool AllowConnectionSharing { get; set; }
            private IAutoLogon AutoLogon { get; set; }
            private ICollection<IAutoLogon> Profiles { get; set; }
        }

        /// <summary>
        /// Forms server entry exchanged with the configuration page
        /// </summary>
        public class Formex
        {
            public String ServerURL { get; set; }
            /// <summary>
            /// Computed from ServerURL on every read; a null or relative ServerURL makes the getter
            /// throw.
            /// </summary>
            public String HostName
            {
                get
                {
                    return new System.Uri(ServerURL).Host;
                }
                // Any value assigned through the empty setter is discarded, so HostName always
                // follows ServerURL.
                private set { }
            }
            public bool Default { get; set; }
            public bool UseSSO { get; set; }
            public String ServerName { get; set; }
            public String LFFORMAUTH { get; set; } //LFFORMAUTH flag
            public int TrusteeListType { get; set; }
            public List<string> TrusteeList { get; set; }
            public bool AllowObnevioAccounts { get; set; }
            public bool AllowWindowsAccounts { get; set; }
            public bool DisableRememberMe { get; set; }
        }


        /// <summary>
        /// Stores the posted default message and saves; empty text is stored as is, and
        /// GetDefaultMessage then falls back to the resource default.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void SaveDefaultMessage_Click(string message)
        {
            Configuration.Instance.GetConfiguration().DefaultMessage = message;
            Configuration.Instance.GetConfiguration().Save();
        }

        [WebMethod(EnableSession = true)]
        public String GetDefaultMessage()
        {
            var message = Configuration.Instance.GetConfiguration().DefaultMessage;
            // Blank or whitespace-only stored text is replaced by the localized DEFAULT_MESSAGE
            // string.
            return String.IsNullOrWhiteSpace(message) ? StringTable.GetString("DEFAULT_MESSAGE") : message;
        }

        /// <summary>
        /// Returns the email link options as JSON.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GetEmailOperation()
        {
            var configuration = Configuration.Instance.GetConfiguration();
            var emailOptions = configuration.EmailLinkOptions;

            JavaScriptSerializer js = new JavaScriptSerializer();
            String output = js.Serialize(emailOptions).Replace('`', '"');
            return output;
        }

        /// <summary>
        /// Saves the include-link flag and base URL first, then probes the URL; the returned bool
        /// reports reachability only and does not undo the save. A null or empty url is stored as
        /// an empty string.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public bool IncludeWALinkCheck_CheckedChanged(bool includeurl, string url)
        {
            var configuration = Configuration.Instance.GetConfiguration();
            var emailOptions = configuration.EmailLinkOptions;

            emailOptions.ShouldIncludeWALink = includeurl;

            if (!string.IsNullOrEmpty(url))
            {
                emailOptions.WABaseURL = url;
            }
            else
            {
                emailOptions.WABaseURL = "";
            }

            configuration.Save();

            // With a null url, VerifyWAURL fails inside its outer try and returns false.
            return VerifyWAURL(url);
        }

        /// <summary>
        /// Treats the web client as reachable when a GET of Configuration/Configuration.aspx under
        /// URL answers 200, or fails with status 500 or 401. Any other outcome, including an
        /// unparsable URL, returns false.
        /// </summary>
        public bool VerifyWAURL(string URL)
        {
            try
            {
                if (!URL.EndsWith("/"))
                    URL = URL + "/";

                Uri u3 = new Uri(new Uri(URL), "Configuration/Configuration.aspx");
                HttpWebRequest WReq = (HttpWebRequest)WebRequest.Create(u3);
                WReq.UserAgent = "Mozilla/4.0+(compatible;+MSIE+5.01;+Windows+NT+5.0";
                WReq.Method = WebRequestMethods.Http.Get;

                try
                {
                    HttpWebResponse WResp = (HttpWebResponse)WReq.GetResponse();
                    // Checking for the WA url status 
                    if (WResp.StatusCode == HttpStatusCode.OK)
                    {
                        return true;
                    }
                }

                catch (WebException e)
                {
                    // A WebException carries the response for HTTP error statuses; it is null for
                    // failures such as name resolution errors or timeouts, which fall through to
                    // logging and false.
                    HttpWebResponse httpWebResponse = (HttpWebResponse)e.Response;

                    if (httpWebResponse != null)
                    {
                        if (httpWebResponse.StatusCode == HttpStatusCode.InternalServerError
                            || httpWebResponse.StatusCode == HttpStatusCode.Unauthorized)
                        {

                            // Server errors and authentication challenges still mean the host is reachable
                            return true;
                        }
                    }

                    // Statuses other than 500 and 401 are logged and end in false.
                    AppServerLogger.LogException(e);
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogException(ex);
                }

            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Stores the append-link flag and saves; any exception, including one from Save, is
        /// swallowed so the call always completes.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void AppendLinkCheck_CheckedChanged(bool check)
        {
            try
            {
                var configuration = Configuration.Instance.GetConfiguration();

                configuration.AppendLink = check;
                configuration.Save();
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Lower-case "true" or "false" for the append-link flag.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public String AppendLink()
        {
            var configuration = Configuration.Instance.GetConfiguration();
            return configuration.AppendLink.ToString().ToLower();
        }

        /// <summary>
        /// Stores the idle timeout flag and value and saves; empty text counts as 0.
        /// Convert.ToInt32 throws FormatException for non-numeric text before Save is reached.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void HasIdleTimeout_CheckedChanged(bool check, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                text = "0";
            }
            IdleTimeoutOptions IdleTimeoutOptions = Configuration.Instance.GetConfiguration().IdleTimeoutOptions;
            IdleTimeoutOptions.HasIdleTimeout = check;
            IdleTimeoutOptions.IdleTimeout = Convert.ToInt32(text);
            Configuration.Instance.GetConfiguration().Save();

        }

        /// <summary>
        /// Returns the idle timeout options as JSON.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public String IdleTimeout()
        {
            IdleTimeoutOptions IdleTimeoutOptions = Configuration.Instance.GetConfiguration().IdleTimeoutOptions;

            JavaScriptSerializer js = new JavaScriptSerializer();
            String output = js.Serialize(IdleTimeoutOptions).Replace('`', '"');
            return output;
        }

        /// <summary>
        /// Returns the encrypt-document flag as lower-case text; SetEncryptEdoc writes it and
        /// saves.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GetEncryptEdoc()
        {
            string result = Configuration.Instance.GetConfiguration().EncryptEdoc.ToString().ToLower();
            return result;
        }
        [WebMethod(EnableSession = true)]
        public void SetEncryptEdoc(bool check)
        {
            Configuration.Instance.GetConfiguration().EncryptEdoc = check;
            Configuration.Instance.GetConfiguration().Save();
        }
        /// <summary>
        /// Returns the enforce-passcode flag as lower-case text; SetEnforcePasscodec writes it and
        /// saves.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GetEnforcePasscode()
        {
            string result = Configuration.Instance.GetConfiguration().EnforcePasscode.ToString().ToLower();
            return result;
        }
        [WebMethod(EnableSession = true)]
        public void SetEnforcePasscodec(bool check)
        {
            Configuration.Instance.GetConfiguration().EnforcePasscode = check;
            Configuration.Instance.GetConfiguration().Save();
        }

        /// <summary>
        /// Returns the disable-exports flag as lower-case text; SetDisableExports writes it and
        /// saves.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GetDisableExports()
        {
            string result = Configuration.Instance.GetConfiguration().DisableExports.ToString().ToLower();
            return result;
        }
        [WebMethod(EnableSession = true)]
        public void SetDisableExports(bool check)
        {
            Configuration.Instance.GetConfiguration().DisableExports = check;
            Configuration.Instance.GetConfiguration().Save();
        }


        /// <summary>
        /// Returns the watermark settings as JSON, showing the localized default watermark when no
        /// text is stored. The default is placed in the settings object only for serialisation and
        /// the empty text is restored right after, so the stored value stays empty.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GetWatermarks()
        {
            string result = "";
            var WatermarkSettings = Configuration.Instance.GetConfiguration().WatermarkSettings;
            if (string.IsNullOrEmpty(WatermarkSettings.WatermarkText))
            {
                WatermarkSettings.WatermarkText = Obnevio.WebAccessMobileResources.StringTable.GetString("DEFAULT_WATERMARK");
                JavaScriptSerializer js = new JavaScriptSerializer();
                result = js.Serialize(WatermarkSettings).Replace('`', '"');
                WatermarkSettings.WatermarkText = "";
            }
            else
            {
                JavaScriptSerializer js = new JavaScriptSerializer();
                result = js.Serialize(WatermarkSettings).Replace('`', '"');
            }
            return result;
        }

        /// <summary>
        /// Saves the watermark flag and text; text equal to the localized default is stored as
        /// empty, matching GetWatermarks, so an untouched default keeps showing the current
        /// resource string.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void SetWatermarks(bool check, string WatermarkText)
        {
            var configuration = Configuration.Instance.GetConfiguration();

            if (WatermarkText == Obnevio.WebAccessMobileResources.StringTable.GetString("DEFAULT_WATERMARK"))
            {
                WatermarkText = "";
            }
            configuration.WatermarkSettings.EnabledInDocView = check;
            configuration.WatermarkSettings.WatermarkText = WatermarkText;
            configuration.Save();
        }

        /// <summary>
        /// Returns the security settings, including remote access and the admin group, as JSON.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public String GetRemoteAccess()
        {
            var SecuritySettings = Configuration.Instance.GetConfiguration().SecuritySettings;

            JavaScriptSerializer js = new JavaScriptSerializer();
            String output = js.Serialize(SecuritySettings).Replace('`', '"');
            return output;

        }

        /// <summary>
        /// Stores the remote-access flag and the admin group name as given, then saves.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void SetRemoteAccess(bool check, string AdminGroup)
        {
            var configuration = Configuration.Instance.GetConfiguration();

            configuration.SecuritySettings.AllowRemoteAccess = check;
            configuration.SecuritySettings.AdminGroup = AdminGroup;
            configuration.Save();
        }
        /// <summary>
        /// Splits the stored OCR language codes on commas, semicolons or pipes and returns them as
        /// JSON key/value pairs of code and localized language name. For a stored value a,b||c the
        /// empty piece between the pipes is skipped, giving three pairs.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GetOCRList()
        {
            var configuration = Configuration.Instance.GetConfiguration();
            string OCRList = configuration.OCRLanguages;
            string[] OCRPair = OCRList.Split(new[] { ',', ';', '|' });
            string[] OCRArray = new string[OCRPair.Count()];
            if (OCRList == "")
            {
                OCRArray = new string[] { };
            }
            int i = 0;
            Dictionary<String, String> returndata = new Dictionary<String, String>();
            foreach (var ocr in OCRPair)
            {
                if (ocr != "")
                {
                    OCRArray[i] = ocr;
                    // Dictionary.Add throws ArgumentException when the same code is stored twice,
                    // as in a,a.
                    returndata.Add(ocr, StringTable.GetLanguageString(ocr));
                    i++;
                }
            }
            JavaScriptSerializer js = new JavaScriptSerializer();
            // An array of KeyValuePair serialises as objects with Key and Value, the shape the lan
            // class reads back in UpdateLang_Click.
            String output = js.Serialize(returndata.ToArray()).Replace('`', '"');
            return output;
        }

        /// <summary>
        /// Adds one OCR language code when it is not yet stored, rewriting the list
        /// comma-separated; an empty code, or one already present, changes and saves nothing.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void AddLang_Click(string language)
        {
            if (language == "")
            {
                return;
            }

            var configuration = Configuration.Instance.GetConfiguration();

            List<string> ocrLanguages = configuration.OCRLanguages.Split(new[] { ',', ';', '|' }).ToList();
            // List.Remove drops only the first empty entry, which covers an empty stored value,
            // since splitting "" gives one empty string.
            ocrLanguages.Remove("");
            bool less = ocrLanguages.Contains(language);
            if (!less)
            {
                ocrLanguages.Add(language);
                // Joining with commas also rewrites any semicolon or pipe separators in the stored
                // value.
                configuration.OCRLanguages = String.Join(",", ocrLanguages);
                configuration.Save();
            }
        }

        /// <summary>
        /// Removes the first matching code and saves, even when the code was not in the list.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void RemoveLang_Click(string language)
        {
            var configuration = Configuration.Instance.GetConfiguration();
            List<string> ocrLanguages = configuration.OCRLanguages.Split(new[] { ',', ';', '|' }).ToList();

            ocrLanguages.Remove(language);
            configuration.OCRLanguages = String.Join(",", ocrLanguages);
            configuration.Save();
        }

        /// <summary>
        /// Key/value pair matching the JSON written by GetOCRList and OCRLanguage.
        /// </summary>
        public class lan
        {
            public string Key { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// Replaces the OCR language list with the Key of each posted pair, in posted order, after
        /// the backtick-to-quote swap.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void UpdateLang_Click(string language)
        {
            string list = language.Replace('`', '"');
            JavaScriptSerializer jss = new JavaScriptSerializer();
            List<lan> deserializedCustomers = jss.Deserialize<List<lan>>(list);
            var configuration = Configuration.Instance.GetConfiguration();
            List<String> ocrLanguages = new List<string>();
            foreach(var s in deserializedCustomers)
            {
                ocrLanguages.Add(s.Key);
            }
            configuration.OCRLanguages = string.Join(",", ocrLanguages);
            configuration.Save();
        }

        /// <summary>
        /// Asks the OCR service for its supported languages and returns them sorted, without NONE,
        /// as JSON key/value pairs of code and localized name. The facade's address and binding are
        /// set from application settings before the query.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string OCRLanguage()
        {
            Dictionary<String, String> resultdata = new Dictionary<String, String>();
            LfOCRFacade.OCRProxyAddress = Properties.Settings.Default.LFOCRServiceAddress;
            // The binding is built from the named netTcpBinding configuration, which has to exist
            // in the application's configuration file or the constructor throws.
            LfOCRFacade.OCRProxyBinding = new System.ServiceModel.NetTcpBinding("netTcpBinding.LfOCRLib.ILfOCRService");

            List<string> languages;
            LocalImageProcessing.GetOcrLanguagesFromImageProcessingService(out languages);
            // Only the first NONE entry is removed, before sorting.
            languages.Remove("NONE");
            languages.Sort();
            foreach (var l in languages)
            {
                // Dictionary.Add throws if the service reports the same language twice.
                resultdata.Add(l, StringTable.GetLanguageString(l));
            }


            JavaScriptSerializer js = new JavaScriptSerializer();
            String output = js.Serialize(resultdata.ToArray()).Replace('`', '"');
            return output;
        }

        /// <summary>
        /// Returns the logging options as JSON.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GetLogging()
        {
            WAConfiguration configuration = Configuration.Instance.GetConfiguration();


            JavaScriptSerializer js = new JavaScriptSerializer();
            String output = js.Serialize(configuration.WAMLoggingOptions).Replace('`', '"');
            return output;
        }

        /// <summary>
        /// Lower-case text of the hide-search-streaming flag; SetHideSearchStreaming writes it.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public String GetHideSearchStreaming()
        {
            WAConfiguration configuration = Configuration.Instance.GetConfiguration();
            return configuration.HideSearchStreaming.ToString().ToLower();
        }

        /// <summary>
        /// Returns the data contract view of the mobile service key settings; SetMapSetting assigns
        /// a whole contract back and saves.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public MobileServiceKeySettingsDataContract GetMapSetting()
        {
            return Configuration.Instance.GetConfiguration().MobileServiceKeySettings.DataContract;
        }

        [WebMethod(EnableSession = true)]
        public void SetMapSetting(MobileServiceKeySettingsDataContract data)
        {
            var configuration = Configuration.Instance.GetConfiguration();
            configuration.MobileServiceKeySettings.DataContract = data;
            configuration.Save();
        }

        /// <summary>
        /// Returns the cloud import service settings as JSON.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GetImportSetting()
        {
            return new JavaScriptSerializer().Serialize(Configuration.Instance.GetConfiguration().CloudImportServicesSettings).Replace('`', '"');
        }

        /// <summary>
        /// Stores the cloud import settings; the two enabled flags arrive as text, and anything
        /// bool.TryParse rejects, such as "yes" or null, is stored as false.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void SetImportSetting(string Url, string OneDriveEnabled, string OneDriveClientID, string OneDriveAppKey, string OneDriveRedirectURI, string GoogleDriveEnabled, string GoogleDriveClientID, string GoogleDriveAppKey)
        {
            var configuration = Configuration.Instance.GetConfiguration();

            configuration.CloudImportServicesSettings.Url = Url;

            bool tmp = false;
            bool.TryParse(OneDriveEnabled, out tmp);
            configuration.CloudImportServicesSettings.OneDriveEnabled = tmp;
            configuration.CloudImportServicesSettings.OneDriveClientID = OneDriveClientID;
            configuration.CloudImportServicesSettings.OneDriveAppKey = OneDriveAppKey;
            configuration.CloudImportServicesSettings.OneDriveRedirectURI = OneDriveRedirectURI;

            tmp = false;
            bool.TryParse(GoogleDriveEnabled, out tmp);
            configuration.CloudImportServicesSettings.GoogleDriveEnabled = tmp;
            configuration.CloudImportServicesSettings.GoogleDriveClientID = GoogleDriveClientID;
            configuration.CloudImportServicesSettings.GoogleDriveAppKey = GoogleDriveAppKey;

            configuration.Save();
        }

        /// <summary>
        /// Returns the WOPI settings as JSON.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GetWopiSetting()
        {
            return new JavaScriptSerializer().Serialize(Configuration.Instance.GetConfiguration().WopiSetting).Replace('`', '"');
        }

        /// <summary>
        /// Saves the WOPI settings, probing the WOPI discovery endpoint first when the service is
        /// being enabled with an address. A failed probe returns the localized LFCR_WOPI_ERROR text
        /// and saves nothing; otherwise the result is an empty string.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string SetWopiSetting(bool UseWopiService, string WopiAddress, string OfficeAddress)
        {
            if (UseWopiService && !string.IsNullOrEmpty(WopiAddress))
            {
                try
                {
                    Uri u3 = new Uri(WopiAddress.TrimEnd('/') + "/wopihost/discovery");
                    HttpWebRequest WReq = (HttpWebRequest)WebRequest.Create(u3);

                    WReq.UserAgent = "Mozilla/4.0+(compatible;+MSIE+5.01;+Windows+NT+5.0";
                    WReq.Method = WebRequestMethods.Http.Get;
                    HttpWebResponse WResp = (HttpWebResponse)WReq.GetResponse();
                    // Checking for the WOPI url status 
                    if (WResp.StatusCode == HttpStatusCode.OK) { }
                    else
                    {
                        // A response other than 200 is turned into an exception so it takes the
                        // same error path as a failed request.
                        throw new Exception();
                    }
                }
                catch (Exception)
                {
                    return Obnevio.WebAccessMobileResources.StringTable.GetErrorString("LFCR_WOPI_ERROR");
                }
            }

            var configuration = Configuration.Instance.GetConfiguration();
            configuration.WopiSetting.UseWopiService = UseWopiService;
            // Addresses are stored without trailing slashes, and both are cleared when the service
            // is off.
            configuration.WopiSetting.WopiAddress = UseWopiService ? WopiAddress.TrimEnd('/') : "";
            configuration.WopiSetting.OfficeAddress = UseWopiService ? OfficeAddress.TrimEnd('/') : "";
            configuration.Save();
            return "";
        }

        /// <summary>
        /// Stores the hide-search-streaming flag and saves.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void SetHideSearchStreaming(bool param)
        {
            WAConfiguration configuration = Configuration.Instance.GetConfiguration();
            configuration.HideSearchStreaming = param;
            configuration.Save();
        }

        /// <summary>
        /// Applies the posted logging options: repository access tracing restarts the method tracer
        /// in a MobileRA folder under the trace path, WAM tracing and the log file both depend on
        /// that path, and the logger is reset after the save.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void SetLogging(bool RepositoryAccessTracingEnabled, bool WAMTracingEnabled, bool UseSystemEventTrace,
            WAMLoggingOptions.LogLevel EventLogLevel, WAMLoggingOptions.LogLevel TraceLogLevel,
            string RepositoryAccessTracePath, bool AppLoggingEnabled)
        {
            var configuration = Configuration.Instance.GetConfiguration();
            IWAMLoggingOptions wamLogging = configuration.WAMLoggingOptions;

            // Repository access tracing needs a non-empty path, otherwise it is turned off. Either
            // way the tracer is shut down first, so an enabled tracer always restarts with the
            // current path.
            if (RepositoryAccessTracingEnabled && !String.IsNullOrEmpty(RepositoryAccessTracePath))
            {
                wamLogging.RepositoryAccessTracingEnabled = true;
                MethodTracer.ShutdownMethodTracer();
                // With trace path D:\Logs the tracer writes under D:\Logs\MobileRA.
                MethodTracer.InitializeMethodTracer(Path.Combine(RepositoryAccessTracePath, "MobileRA"));
            }
            else
            {
                wamLogging.RepositoryAccessTracingEnabled = false;
                MethodTracer.ShutdownMethodTracer();
            }

            // WAM tracing also counts as off when no path is given.
            if (WAMTracingEnabled && !String.IsNullOrEmpty(RepositoryAccessTracePath))
            {
                wamLogging.WAMTracingEnabled = true;

            }
            else
            {
                wamLogging.WAMTracingEnabled = false;
                wamLogging.NLogPath = ""; //There is no reason to actually have this setting if wam tracing is disabled 
            }

            // The log file depends only on TraceLogLevel and overrides the NLogPath cleared above:
            // any level other than None sets path plus logfile.txt, for example
            // D:\Logs\logfile.txt. Path.Combine throws on a null path, so such a level needs a
            // path.
            if (TraceLogLevel != WAMLoggingOptions.LogLevel.None)
            {
                wamLogging.NLogPath = Path.Combine(RepositoryAccessTracePath, "logfile.txt");
            }
            else
            {
                wamLogging.NLogPath = "";
            }

            wamLogging.AppLoggingEnabled = AppLoggingEnabled;

            wamLogging.EventLogLevel = EventLogLevel;
            wamLogging.TraceLogLevel = TraceLogLevel;
            wamLogging.RepositoryAccessTracePath = RepositoryAccessTracePath;
            wamLogging.UseSystemEventTrace = UseSystemEventTrace;

            Configuration.Instance.GetConfiguration().Save();
            // AppServerLogger.Reset runs after the save, once the new options are stored.
            AppServerLogger.Reset();
        }

        /// <summary>
        /// Turns WinHTTP tracing on with the given path, or off when unchecked or the path is
        /// empty, then saves.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void WinHTTPTraceSave(bool check, string path)
        {
            if (check && !String.IsNullOrEmpty(path))
            {
                Configuration.Instance.GetConfiguration().EnableWinHTTPTracing(path);
            }
            else
            {
                Configuration.Instance.GetConfiguration().DisableWinHTTPTracing();
            }
            Configuration.Instance.GetConfiguration().Save();
        }

        /// <summary>
        /// Returns "true" only when the WinHTTP Tracing key exists and its Enabled value is 1; a
        /// missing key or value, or a value that is not an integer, gives "false".
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GetWinHTTPEnabled()
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\WinHttp\\Tracing"))
                {
                    if (rk != null)
                    {
                        int enabled = (int)rk.GetValue("Enabled", 0);
                        return (enabled == 1).ToString().ToLower();
                    }
                    return false.ToString().ToLower();
                }
            }
            catch (Exception)
            {
                return false.ToString().ToLower();
            }
        }

        /// <summary>
        /// Returns the folder of the WinHTTP LogFilePrefix value with each backslash doubled, so
        /// C:\Trace\winhttp gives C:\\Trace. A missing key or prefix gives an empty string.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GetWinHTTPTracePath()
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\WinHttp\\Tracing"))
                {
                    if (rk != null)
                    {
                        string actualPath = (string)rk.GetValue("LogFilePrefix");
                        string result = Path.GetDirectoryName(actualPath);
                        return result.Replace("\\", "\\\\");
                    }
                    else
                    {
                        return String.Empty;
                    }
                }
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Creates the WinHttp and Tracing registry keys under Internet Settings when missing, then
        /// writes default values only for names the Tracing key lacks, leaving existing values
        /// untouched. Failures, such as missing write permission, are logged at Informational level
        /// and not rethrown.
        /// </summary>
        protected void SetupDefaultHTTPTracingRegKey()
        {
            try
            {
                // Each key is opened for writing and created from its parent only when absent; if
                // the parent cannot be opened, nothing is created.
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\WinHttp", true))
                {
                    if (rk == null)
                    {
                        using (RegistryKey rk2 = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", true))
                        {
                            if (rk2 != null)
                            {
                                rk2.CreateSubKey("WinHttp");
                            }
                        }
                    }
                }

                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\WinHttp\\Tracing", true))
                {
                    if (rk == null)
                    {
                        using (RegistryKey rk2 = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\WinHttp", true))
                        {
                            if (rk2 != null)
                            {
                                rk2.CreateSubKey("Tracing");
                            }
                        }
                    }
                }

                // If the Tracing key still cannot be opened, for example because creating it
                // failed, the defaults are skipped.
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\WinHttp\\Tracing", true))
                {
                    if (rk == null)
                    {
                        return;
                    }

                    // The existing value names are read once, so each default below is written
                    // only where that name was missing.
                    List<string> valueNames = new List<string>(rk.GetValueNames());

                    if (!valueNames.Contains("Enabled"))
                    {
                        rk.SetValue("Enabled", 0, RegistryValueKind.DWord);
                    }

                    if (!valueNames.Contains("LogFilePrefix"))
                    {
                        rk.SetValue("LogFilePrefix", "", RegistryValueKind.String);
                    }


                    if (!valueNames.Contains("MaxFileSize"))
                    {
                        rk.SetValue("MaxFileSize", 5242880, RegistryValueKind.DWord);
                    }

                    if (!valueNames.Contains("ShowApiTrace"))
                    {
                        rk.SetValue("ShowApiTrace", 1, RegistryValueKind.DWord);
                    }

                    if (!valueNames.Contains("ShowBytes"))
                    {
                        rk.SetValue("ShowBytes", 0, RegistryValueKind.DWord);
                    }

                    if (!valueNames.Contains("ToFileOrDebugger"))
                    {
                        rk.SetValue("ToFileOrDebugger", 0, RegistryValueKind.DWord);
                    }

                }

            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Informational);
            }
        }

        /// <summary>
        /// Returns "true" when this process can write the WinHTTP Tracing key, after making sure
        /// the key and its defaults exist.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string CanWriteWinHTTPTracingRegKey()
        {
            try
            {
                SetupDefaultHTTPTracingRegKey();

                int value;
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\WinHttp\\Tracing", true))
                {
                    // ShowBytes is written back with its current value to test for write access.
                    value = (int)rk.GetValue("ShowBytes");
                    // Opening the key writable or setting the value throws without permission, and
                    // a key that still does not exist gives a null that also throws; every failure
                    // is logged and reported as "false".
                    rk.SetValue("ShowBytes", value, RegistryValueKind.DWord);
                }
                return true.ToString().ToLower();
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Informational);
                return false.ToString().ToLower();
            }
        }


        /// <summary>
        /// Returns the repository names available for log queries as JSON.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GetSearchRepo()
        {
            List<String> repoList = WAMLogger.GetRepoQueryList();
            JavaScriptSerializer js = new JavaScriptSerializer();
            string output = js.Serialize(repoList).Replace('`', '"');
            return output;
        }

        /// <summary>
        /// Returns the forms server names available for log queries as JSON.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GetSearchForm()
        {
            List<String> formList = WAMLogger.GetFormQueryList();
            JavaScriptSerializer js = new JavaScriptSerializer();
            string output = js.Serialize(formList).Replace('`', '"');
            return output;
        }

        /// <summary>
        /// Updates WAMLogger's search query with the posted filters, then fetches and serialises
        /// the log results for page index.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GetSearchResult(string searchterm, string action, string repository, string formserver, string timetype, int index)
        {
            WAMLogger.UpdateSearchQuery(searchterm, action, repository, formserver, timetype, timetype);
            var result = WAMLogger.GetLoggingResult(index);

            JavaScriptSerializer js = new JavaScriptSerializer();
            string output = js.Serialize(result).Replace('`', '"');
            return output;
        }

        /// <summary>
        /// Forwards the number to WAMLogger.setEntryshownumber; getEntryshownumber returns
        /// WAMLogger's value as text.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void setEntryshownumber(int num)
        {
            WAMLogger.setEntryshownumber(num);
        }

        [WebMethod(EnableSession = true)]
        public string getEntryshownumber()
        {
            return WAMLogger.getEntryshownumber().ToString();
        }

        /// <summary>
        /// Builds page numbers 1 to LogSqliteIndexCount as strings, grouped into rows of
        /// LogSqliteIndexPerRow, and returns them as JSON. With 7 pages and 3 per row the result is
        /// [["1","2","3"],["4","5","6"],["7"]]; a count of 0 gives [].
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GetIndex()
        {
            List<List<string>> IndexList = new List<List<string>>();
            List<string> row = new List<string>();
            for (int i = 1; i <= WAMLogger.LogSqliteIndexCount; i++)
            {
                row.Add(i.ToString());
                // A row is closed whenever i is a multiple of the per-row count, which must not be
                // 0 or the modulo throws.
                if (i % WAMLogger.LogSqliteIndexPerRow == 0)
                {
                    IndexList.Add(row);
                    row = new List<String>();
                }
            } // Add the remaining logs.
            // A partly filled last row is added after the loop.
            if (row.Count > 0)
            {
                IndexList.Add(row);
            }
            JavaScriptSerializer js = new JavaScriptSerializer();
            string output = js.Serialize(IndexList).Replace('`', '"');
            return output;
        }

        /// <summary>
        /// Page count alone, as text.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GetIndexEX()
        {
            return WAMLogger.LogSqliteIndexCount.ToString();
        }

        /// <summary>
        /// Returns WAMLogger's current query string.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string GetDBstring()
        {
            return WAMLogger.dbSearchQuery;
        }

        /// <summary>
        /// Returns the blocked device IDs as a JSON array in configuration order; RemoveBlockList
        /// uses the same positions.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string PopulateBlockListRows()
        {
            WAConfiguration configuration = Configuration.Instance.GetConfiguration();
            List<String> deviceNames = new List<String>();
            foreach (BlockDeviceConfigurationMobile curar in configuration.BlockList)
            {
                deviceNames.Add(curar.DeviceID);

            }

            JavaScriptSerializer js = new JavaScriptSerializer();
            string output = js.Serialize(deviceNames).Replace('`', '"');
            return output;
        }

        /// <summary>
        /// Removes the blocked device at the given position and saves.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void RemoveBlockList(int index)
        {
            var configuration = Configuration.Instance.GetConfiguration();
            configuration.RemoveBlockDevice(index);

            configuration.Save();
        }
        /// <summary>
        /// Adds a blocked device ID and saves.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void AddBlockList(string name)
        {
            var configuration = Configuration.Instance.GetConfiguration();
            configuration.AddBlockDeviceConfiguration(name);
            configuration.Save();
        }
        /// <summary>
        /// Replaces the whole block list: entries are removed from position 0 until none remain,
        /// that is saved, then each posted ID is added and saved again. Because the empty list is
        /// saved first, posted text that fails to deserialise leaves the block list empty.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void UpdateBlockList(string list)
        {
            WAConfiguration configuration = Configuration.Instance.GetConfiguration();
            List<string> s = new List<string>();
            //Removing all blocked devices.
            while (configuration.BlockList.Count() > 0)
            {
                configuration.RemoveBlockDevice(0);
            }
            configuration.Save();

            list = list.Replace('`', '"');
            JavaScriptSerializer jss = new JavaScriptSerializer();
            List<string> deserializedCustomers =
                jss.Deserialize<List<string>>(list);
            foreach (string tr in deserializedCustomers)
            {
                configuration.AddBlockDeviceConfiguration(tr);
            }
            configuration.Save();
        }

        /// <summary>
        /// Returns as JSON the geo field, volume, sign-in and trustee settings of the repository
        /// whose name matches exactly, case included, or an empty string when none matches.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public String GetGeoFieldCheck(string repoName)
        {
            var configuration = Configuration.Instance.GetConfiguration();
            var repos = new List<IRepositoryConfiguration>(configuration.GetRepositories());
            foreach (var repo in repos)
            {
                if (repo.RepositoryName == repoName)
                {
                    GeoField returndata = new GeoField();

                    returndata.GeoFieldId = ((RepositoryConfiguration)repo).GeoFieldId;
                    returndata.GeoFieldName = ((RepositoryConfiguration)repo).GeoFieldName;
                    returndata.EnableGeoField = ((RepositoryConfiguration)repo).EnableGeoField;
                    returndata.DefaultDomain = ((RepositoryConfiguration)repo).DefaultDomain;
                    returndata.VolumeId = ((RepositoryConfiguration)repo).VolumeId;
                    returndata.VolumeName = ((RepositoryConfiguration)repo).VolumeName;
                    returndata.DisableRememberMe = ((RepositoryConfiguration)repo).DisableRememberMe;
                    returndata.AllowObnevioAccounts = ((RepositoryConfiguration)repo).AllowObnevioAccounts;
                    returndata.AllowWindowsAccounts = ((RepositoryConfiguration)repo).AllowWindowsAccounts;
                    // Unlike GetRepolist, TrusteeListType is sent here as a boolean, true meaning
                    // Allow.
                    returndata.TrusteeListType = (((RepositoryConfiguration)repo).TrusteeListType == ListType.Allow) ? true : false;
                    returndata.TrusteeList = new List<String>();
                    var trustees = new List<Trustee>(repo.TrusteeList.GetTrustees());
                    for (int j = 0; j < trustees.Count; j++)
                    {
                        returndata.TrusteeList.Add(trustees[j].TrusteeName);
                    }

                    // use the Javascript serializer
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    // annddd .. serialize our class to a JSON string
                    return js.Serialize(returndata).Replace('`', '"');
                }
            }

            return "";
        }

        /// <summary>
        /// JSON shape for GetGeoFieldCheck; TrusteeListType is true for an Allow list and false for
        /// Deny.
        /// </summary>
        public class GeoField
        {
            public string GeoFieldId { get; set; }
            public string GeoFieldName { get; set; }
            public bool EnableGeoField { get; set; }
            public string DefaultDomain { get; set; }
            public string VolumeId { get; set; }
            public string VolumeName { get; set; }
            public bool DisableRememberMe { get; set; }
            public bool AllowObnevioAccounts { get; set; }
            public bool AllowWindowsAccounts { get; set; }
            public Boolean TrusteeListType { get; set; }
            public List<string> TrusteeList { get; set; }
        }

        /// <summary>
        /// Stores the chosen geo field id and name on the repository with the exactly matching name
        /// and saves; an unknown name returns without any change.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void SaveGeoFieldSelection_Click(string repoName, string GeoFieldId, string GeoFieldName)
        {
            var configuration = Configuration.Instance.GetConfiguration();
            var repo = new List<IRepositoryConfiguration>(configuration.GetRepositories()).FirstOrDefault(r => r.RepositoryName == repoName);
            if (repo == null) return;

            ((RepositoryConfiguration)repo).GeoFieldId = GeoFieldId;
            ((RepositoryConfiguration)repo).GeoFieldName = GeoFieldName;
            Configuration.Instance.GetConfiguration().Save();
        }

        /// <summary>
        /// Verifies a LFDS trustee
        /// </summary>
        /// <param name="userName">User to be verified</param>
        /// <param name="organization">Organization of the user</param>
        /// <returns>An error message, otherwise "true"</returns>
        [WebMethod(EnableSession = true)]
        public string VerifyLFDSTrustee(string userName, string organization)
        {
            // Checks that a user exists in an organization on the directory server named in the
            // license, signing in with the license's service account. Returns "true" when GetUser
            // finds the user and "User not found." otherwise; connection and login errors happen
            // before the try and are thrown to the caller.
            var license = License.GetLicense();
            var lfdsConfigSettings = Configuration.Instance.GetConfiguration().LfdsSettings;

            LMO.Server server = LMO.Server.Connect(license.LFDSServer.ToLower(), lfdsConfigSettings.UseSsl, DMZMode.IsServerInDMZ);
            LMO.SessionTokenParameters tokenParams = new LMO.SessionTokenParameters()
            {
                Username = license.LFDSServiceUserName,
                Password = license.LFDSServiceUserPassword,
                Organization = (String.IsNullOrEmpty(license.LFDSOrganization)) ? "ROOT" : license.LFDSOrganization,
                MakeTokenRenewable = true
            };
            LMO.Database db = server.GetDatabaseByRealmName(license.LFDSRealm);
            db.Login(tokenParams);

            try
            {
                // A lookup that throws is treated the same as a null result.
                if (db.GetUser(userName, organization) != null)
                {
                    return "true";
                }
            }
            catch (Exception)
            {
            }
            return "User not found.";
        }

        /// <summary>
        /// Verifies a Repository trustee.
        /// </summary>
        /// <param name="db">Repository session.</param>
        /// <param name="username">The trustee name to verify.</param>
        /// <param name="type">Indicates if this is a Obnevio or Windows trustee.</param>
        /// <returns>True if the trustee exists, false otherwise.</returns>
        public bool VerifyTrustee(Session db, string username, TrusteeType type)
        {
            // Looks the name up through the given session and checks the kind of trustee: a
            // repository trustee must be a User, a Windows trustee a WindowsUser or WindowsGroup.
            // A failed lookup returns false; only repository-trustee failures are logged.
            bool result = false;

            switch (type)
            {
                case TrusteeType.ObnevioTrustee:
                    try
                    {
                        TrusteeInfo info = Obnevio.RepositoryAccess.Trustee.GetInfo(username, db);
                        if (info.TrusteeType == Obnevio.RepositoryAccess.TrusteeType.User)
                        {
                            result = true;
                        }
                    }
                    catch (Exception e)
                    {
                        AppServerLogger.LogException(e);
                    }
                    break;
                case TrusteeType.WindowsTrustee:
                    try
                    {
                        TrusteeInfo info = Obnevio.RepositoryAccess.Trustee.GetInfo(username, db);
                        if (info.TrusteeType == Obnevio.RepositoryAccess.TrusteeType.WindowsUser
                            || info.TrusteeType == Obnevio.RepositoryAccess.TrusteeType.WindowsGroup)
                        {
                            result = true;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    break;
                default:
                    // Any other TrusteeType value throws NotSupportedException.
                    throw new NotSupportedException("unknown TrusteeType");
            }
            return result;
        }


        /// <summary>
        /// Checks one or more trustee names, separated by commas or semicolons, against the
        /// repository after logging in with the posted credentials or the caller's Windows
        /// identity. Returns "true", "User does not exist.", "User is already in the trustee list."
        /// or a login or validation message.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public string OnAddTrusteeClick(string repoName, string name, string VerifyUserName, string VerifyPwd, string VerifyByWindowsAuth)
        {
            if (String.IsNullOrEmpty(name))
            {
                return "Trustee name cannot be empty.";
            }
            var configuration = Configuration.Instance.GetConfiguration();
            var repo = new List<IRepositoryConfiguration>(configuration.GetRepositories()).FirstOrDefault(r => r.RepositoryName == repoName);
            // The repository is matched by exact name; an unknown one returns before any login.
            if (repo == null) return "Repository does not exist.";

            string[] names = name.Split(new char[] { ',', ';' });

            Server server = null;

            License license = License.GetLicense();
            WindowsImpersonationContext context = null;

            Session db = new Session();
            try
            {
                server = WAMRepository.GetServer(repo.ServerName, repo.UseSSL);
                RepositoryRegistration repCheck = new RepositoryRegistration(server, repo.RepositoryName);

                // Windows authentication is chosen by 1 or true in any letter case; a null
                // VerifyByWindowsAuth throws NullReferenceException, which the catch returns as
                // its message.
                bool windowsAuth = VerifyByWindowsAuth.Equals("1", StringComparison.InvariantCultureIgnoreCase)
                    || VerifyByWindowsAuth.Equals("true", StringComparison.InvariantCultureIgnoreCase);
                if (!windowsAuth)
                {
                    string userName = VerifyUserName;
                    if (userName.Contains('\\'))
                    {
                        string[] temp = userName.Split('\\');
                        if (temp.Length != 2)
                        {
                            throw new Exception(StringTable.GetString("INVALID_USERNAME"));
                        }
                        userName = temp[1];
                        string domain = temp[0];

                        WAMConnectionManager.MakeWindowsConnection(db, repCheck, userName, domain, VerifyPwd);
                    }
                    else
                    {
                        db.LogIn(userName, VerifyPwd, repCheck);
                    }
                }
                else
                {
                    // A direct cast is used, so a non-Windows identity throws
                    // InvalidCastException, which the catch also turns into its message.
                    WindowsIdentity identity = (WindowsIdentity)HttpContext.Current.User.Identity;
                    if (identity.IsAnonymous)
                    {
                        return StringTable.GetString("UNAUTHORIZED");
                    }
                    context = identity.Impersonate();
                    db.LogIn(repCheck);
                }
            }
            catch (Exception e)
            {
                // Login failures return the exception message; finally undoes any impersonation,
                // which therefore ends before the trustee checks below run.
                return e.Message.ToString();
            }
            finally
            {
                if (context != null)
                {
                    context.Undo();
                }
            }

            List<String> guids = new List<string>();

            String result = "User is already in the trustee list.";
            foreach (var differtrustees in names)
            {
                //Split String at '\' and compare
                var trustee = differtrustees.Trim();
                var split = trustee.Split('\\');
                var type = split.Length >= 2 ? TrusteeType.WindowsTrustee : TrusteeType.ObnevioTrustee;


                if (!repo.TrusteeList.IsTrusteeInTheList(trustee, type))
                {
                    if (VerifyTrustee(db, trustee, type))
                    {
                        result = "true";
                    }
                    else
                    {
                        result = "User does not exist.";
                    }
                }
            }

            // Both the configuration and the repository session are saved before logout.
            configuration.Save();
            db.Save();
            db.LogOut();
            return result;
        }

        private static bool IsValidUrl(string urlString)
        {
            if (string.IsNullOrEmpty(urlString))
                return false;

            return Uri.TryCreate((urlString), UriKind.Absolute, out _);
        }
        [WebMethod(EnableSession = true)]
        public string ChangeLfdsServerName(string server, string domain, bool DisableRememberMe)
        {
            if (String.IsNullOrEmpty(server))
            {
                Configuration.Instance.GetConfiguration().LfdsSettings.WebSTS = "";

                if (LfdsConnectionManager.Instance.IsConnected)
                {
                    LfdsConnectionManager.Instance.Disconnect();
                }
                Configuration.Instance.GetConfiguration().Save();
                return "true";
            }
            else if (!String.IsNullOrEmpty(server))
            {
                server = server.Trim();
                if (!IsValidUrl(server))
                {
                    return @"Invalid Url: """ + server + @"""";
                }
                else if (server.StartsWith("http://"))
                {
                    return WebAccessMobileResources.StringTable.GetErrorString("LFDS_ADDRESS_ERROR");
                }
                else if (server.TrimEnd('/').ToUpper().EndsWith("LFDSSTS"))
                {
                    // Keep as is.
                }
                else
                {
                    server = server.TrimEnd('/');
                    server += "/LFDSSTS";
                }
            }

            Configuration.Instance.GetConfiguration().LfdsSettings.WebSTS = server;

            // The database name is taken from the license's realm each time an address is stored.
            Configuration.Instance.GetConfiguration().LfdsSettings.Database = License.GetLicense().LFDSRealm;
            Configuration.Instance.GetConfiguration().Save();

            return "true";
        }

        /// <summary>
        /// Delegates to LfdsConnectionManager.TryConnect with the given URL and SSL flag.
        /// </summary>
        private bool IsLfdsServerReachable(string url, bool useSsl)
        {
            return LfdsConnectionManager.Instance.TryConnect(url, useSsl);
        }

        /// <summary>
        /// Sets up the fixed MDNUSER$ account in the logged-in session's repository: an existing
        /// account gets a new random password and marker description, unless it already has a
        /// description and overwrite is false, which returns "false". The new password goes with
        /// the repository's configuration to MobileNotificationManager.ActivateRepoAccount; the
        /// result is "true" or a standardized error message.
        /// </summary>
        private string VerifyAccountForSubscriberService(Session session, bool overwrite)
        {
            string username = "MDNUSER$";
            UserInfo repAccInfo = new UserInfo();
            string result;

            try
            {
                repAccInfo = (UserInfo)Account.GetInfo(username, session);

                // Any non-empty description, including one written here earlier, keeps the account
                // and its password unchanged when overwrite is false.
                if (!overwrite && !String.IsNullOrEmpty(repAccInfo.Description))
                {
                    result = "false";
                    return result;
                }
                // 20 characters with at least 10 punctuation characters, from GeneratePassword.
                string password = GeneratePassword(20, 10);
                repAccInfo.Password = password;
                repAccInfo.Description = "Should not delete this account";

                Account.Update(repAccInfo.Id, repAccInfo, session);

                RepositoryConfiguration curRepo = Configuration.Instance.GetConfiguration().GetRepository(session.Repository.Name);
                repAccInfo = (UserInfo)Account.GetInfo(username, session);
                // The notification manager gets the password only after Account.Update has
                // succeeded, so it never receives a password the repository did not accept.
                MobileNotificationManager.Instance.ActivateRepoAccount(password, curRepo);

                result = "true";
            }
            catch (ObnevioRepositoryException e)
            {
                // A repository error with code 9012 is the one case that creates the account
                // through CreatePowerAccount; every other repository error becomes its
                // standardized message.
                if (e.ErrorCode == 9012)
                {
                    result = CreatePowerAccount(session);
                }
                else
                {
                    result = ErrorHandler.Standardize(e, WAMLoggingOptions.LogLevel.Critical).Message;
                }
                return result;
            }
            catch (Exception ex)
            {
                result = ErrorHandler.Standardize(ex, WAMLoggingOptions.LogLevel.Critical).Message;
                return result;
            }
            return result;
        }

        /// <summary>
        /// Creates the MDNUSER$ account with Power and WebAccess privileges, a new random password
        /// and the marker description, then hands the password and repository configuration to
        /// MobileNotificationManager. Returns "true" or the standardized error message.
        /// </summary>
        private string CreatePowerAccount(Session session)
        {
            try
            {
                string username = "MDNUSER$";
                var repAccInfo = new UserInfo();
                string password = GeneratePassword(20, 10);
                repAccInfo.Privileges = Privileges.Power | Privileges.WebAccess; //Power || WebAccess
                repAccInfo.Description = "Should not delete this account";
                repAccInfo.Name = username;
                repAccInfo.Password = password;
                repAccInfo.IsDisabled = false;

                // A failed Create jumps to the catch before the password is handed on.
                Account.Create(repAccInfo, false, session);

                RepositoryConfiguration curRepo = Configuration.Instance.GetConfiguration().GetRepository(session.Repository.Name);
                MobileNotificationManager.Instance.ActivateRepoAccount(password, curRepo);

                return "true";
            }
            catch (Exception e)
            {
                return ErrorHandler.Standardize(e, WAMLoggingOptions.LogLevel.Critical).Message;
            }
        }

        /// <summary>
        /// Encodes the text as UTF-8 bytes and returns them in Base64; "ab" gives "YWI=".
        /// </summary>
        public string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// Builds a random password of length characters from digits, letters and the punctuation
        /// set, then turns random letters or digits into punctuation until at least
        /// numberOfNonAlphanumericCharacters punctuation characters are present.
        /// numberOfNonAlphanumericCharacters must not exceed length.
        /// </summary>
        public string GeneratePassword(int length, int numberOfNonAlphanumericCharacters)
        {
            int i;
            int j = 0;
            byte[] data = new byte[length];
            char[] genPassword = new char[length];
            // The set has 25 characters; 10 digits plus 52 letters plus these 25 give the 87
            // values used below.
            char[] punctuations = "!@@$%^^*()_-+=[{]};:>|./?".ToCharArray(); // intentionally not include <> or & or ' or " for feasablity of other usages

            // Generates the password
            var rng = new System.Security.Cryptography.RNGCryptoServiceProvider();
            // One random byte per position from the cryptographic generator.
            rng.GetBytes(data);
            for (i = 0; i < length; ++i)
            {
                // Each byte is reduced modulo 87 and mapped by range: 0 to 9 to a digit, 10 to 35
                // to A to Z, 36 to 61 to a to z, 62 to 86 to a punctuation index. Byte 200 gives
                // 26, the letter Q; byte 150 gives 63, the second punctuation character.
                int curByte = data[i] % 87;
                if (curByte < 10)
                {
                    genPassword[i] = Convert.ToChar(Convert.ToUInt16(48 + curByte)); //0-9
                }
                else if (curByte < 36)
                {
                    genPassword[i] = Convert.ToChar(Convert.ToUInt16(65 + curByte - 10)); //A-Z
                }
                else if (curByte < 62)
                {
                    genPassword[i] = Convert.ToChar(Convert.ToUInt16(97 + curByte - 36)); //a-z
                }
                else
                {
                    genPassword[i] = punctuations[curByte - 62];
                    // j counts the punctuation characters produced in the first pass.
                    j++;
                }
            }

            // Adds punctuation if required to meet the minimum count requirement
            if (j < numberOfNonAlphanumericCharacters)
            {
                // Each pass turns one more letter or digit into punctuation: with 20 characters,
                // 10 required and 3 produced, 7 positions are replaced.
                for (i = 0; i < numberOfNonAlphanumericCharacters - j; i++)
                {
                    int index;

                    // Positions are drawn until one holds a letter or digit, so punctuation
                    // already placed is never overwritten and the count rises by one per pass.
                    do
                    {
                        index = NextRandom(rng, length);
                    } while (!char.IsLetterOrDigit(genPassword[index]));
                    genPassword[index] = punctuations[NextRandom(rng, punctuations.Length)];
                }
            }
            return new string(genPassword);
        }

        /// <summary>
        /// Random integer from 0 to maxExclusive - 1, taken from four random bytes read as an
        /// unsigned 32-bit value; maxExclusive must be positive, since 0 would divide by zero.
        /// </summary>
        private static int NextRandom(System.Security.Cryptography.RandomNumberGenerator rng, int maxExclusive)
        {
            byte[] buffer = new byte[4];
            rng.GetBytes(buffer);
            // For maxExclusive 25 and bytes forming 1000, the result is 1000 % 25 = 0.
            return (int)(BitConverter.ToUInt32(buffer, 0) % (uint)maxExclusive);
        }
    }
}
