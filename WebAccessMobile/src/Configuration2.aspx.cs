/*
 * Code-behind for an administrative configuration page that decides who may see it and supplies
 * values for the page to render. Page_Load first picks left/right layout strings from the string
 * table's text direction, then gates access: anonymous callers get a 401, and non-local callers
 * pass only when the security settings allow remote access and they hold the configured admin
 * role. The properties supply version text, the licensed organization and a base path for client
 * resources. PATH_TO_WA_BASE builds that path either from a same-server referrer, which it also
 * stores in Session, or as a relative chain of "..". Both ICallbackEventHandler methods throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Web.UI.HtmlControls;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Security.Principal;
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobile.Connection;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Pages;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobileResources;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using Obnevio.RepositoryAccess;

namespace Obnevio.WebAccessMobile
{
    /// <summary>
    /// Summary description for Configuration.
    /// </summary>
    public class Configuration2 : ExpiringPage, ICallbackEventHandler
    {
        #region Fields

        protected System.Web.UI.WebControls.Literal Literal1;

        protected string CallbackFunc;

        protected bool OddRow;
        protected string HDirection;
        protected string HDirectionCapital;
        protected string OppositeHDirection;
        public string SideClass;
        protected List<IRepositoryConfiguration> VerifyList;
        protected bool[] ShowStates;


        protected System.Web.UI.HtmlControls.HtmlGenericControl DivIOSWarn;
        protected System.Web.UI.HtmlControls.HtmlGenericControl Div1;
        protected System.Web.UI.HtmlControls.HtmlTableRow Div_OCRLanguages;
        protected System.Web.UI.HtmlControls.HtmlTableRow Div_HelpSelf;
        protected System.Web.UI.WebControls.Literal Serial;

        private const string DummyPassword = "        ";

        private string m_raVersion;

        protected string JsSuffix = ".js";
        protected string DojoFile = "dojo.js";
        protected string DjConfig = "";

        #endregion

        #region Configuration Object Initialization
        /// <summary>
        /// Each page instance captures these shared singletons from their Instance properties when
        /// it is constructed; only _configuration is read in this class.
        /// </summary>
        readonly Obnevio.WebAccessMobileConfig.Configuration _configuration = Obnevio.WebAccessMobileConfig.Configuration.Instance;
        readonly Obnevio.WebAccessMobileConfig.CloudConfigurationCache configurationcache = Obnevio.WebAccessMobileConfig.CloudConfigurationCache.Instance;
        readonly LfdsConnectionManager _lfdsConnectionManager = LfdsConnectionManager.Instance;
        readonly AcsConnectionManager _acsConnectionManager = AcsConnectionManager.Instance;
        #endregion // Configuration Object Initialization


        #region Public properties

        public string Version
        {
            get
            {
                Assembly a = Assembly.GetExecutingAssembly();
                string version = FileVersionInfo.GetVersionInfo(a.Location).FileVersion;

                // Beta is checked before Demo, so a license flagged as both gets only the " Beta"
                // suffix appended to the file version.
                License lic = License.GetLicense();
                if (lic.IsBeta)
                {
                    version += " Beta";
                }
                else if (lic.IsDemo)
                {
                    version += " Demo";
                }

                return version;
            }
        }

        public string PATH_TO_WA_BASE
        {
            get
            {
                // The && chain short-circuits, so UrlReferrer is checked for null before
                // IsSameServer reads it, and a referrer from another host falls through to the
                // relative-path branch.
                if (!string.IsNullOrEmpty(Request.QueryString["is"]) && Request.UrlReferrer != null && IsSameServer(Request.UrlReferrer))
                {
                    // Get incomplete client path from the referrer. 
                    // If Configuration2.aspx was not loaded via embedded studio (i.e. if it wasn't loaded via the is=0 querystring) then this service path calculation will not work.                    
                    Uri referrerUri = Request.UrlReferrer;
                    var incompletePagePath = referrerUri.AbsolutePath.Split("/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    var incompleteDirectoryPath = new List<string>();
                    for (int i = 0; i < incompletePagePath.Length; i++)
                    {
                        var pathItem = incompletePagePath[i];
                        // The loop stops at the first segment that contains ".aspx" or ".htm", or
                        // that equals "Dialogs" in any letter case; the extension tests are
                        // case-sensitive.
                        if (pathItem.Contains(".aspx") || pathItem.Contains(".htm") || String.Equals(pathItem, "Dialogs", StringComparison.InvariantCultureIgnoreCase))
                            break;
                        incompleteDirectoryPath.Add(pathItem);
                    }
                    string completeClientPath = referrerUri.Scheme + "://" + referrerUri.Authority + "/" + string.Join("/", incompleteDirectoryPath.ToArray());
                    // Every read that takes this branch overwrites the session's StaticBaseUrl
                    // with the newly computed absolute URL.
                    Session["StaticBaseUrl"] = completeClientPath;
                    return completeClientPath;
                }
                else
                {
                    // Get number of directories needed to get from Configuration page path to client page path.
                    string configPath = Server.MapPath("./").Replace(Server.MapPath("~/"), "");
                    // The mapped directory of this page minus the application root leaves a path
                    // such as "admin\" (with a backslash separator), which splits into one segment
                    // and yields "..". A page in the application root leaves nothing, so the
                    // property returns an empty string.
                    int numSubDirs = configPath.Split(Path.DirectorySeparatorChar.ToString().ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Length;

                    // Calculate the relative path by taking the number of subdirectories we need to go from config->client path and building "../" as many times as we need to traverse.
                    List<string> temp = new List<string>(numSubDirs);
                    for (int i = 0; i < numSubDirs; i++)
                    {
                        temp.Add("..");
                    }
                    return string.Join("/", temp.ToArray());
                }
            }
        }

        private bool IsSameServer(Uri uri)
        {
            // Only absolute http or https URIs can match, and host and port are compared with the
            // current request URL ignoring case.
            return uri.IsAbsoluteUri
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                && Uri.Compare(uri, Request.Url, UriComponents.HostAndPort, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        public string RegisteredOrganization
        {
            get
            {
                try
                {
                    // The catch below logs any failure from reading the license and shows a fixed
                    // placeholder organization instead of failing the page.
                    return License.GetLicense().RegisteredOrganization;
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogException(ex);
                    return "UNREGISTERED VERSION";
                }
            }
        }

        public string FileVersion
        {
            get
            {
                Assembly a = Assembly.GetExecutingAssembly();
                string version = FileVersionInfo.GetVersionInfo(a.Location).FileVersion;

                License lic = License.GetLicense();
                if (lic.IsBeta)
                {
                    version += " Beta";
                }
                else if (lic.IsDemo)
                {
                    version += " Demo";
                }

                return version;
            }
        }

        protected string RAVersion
        {
            get
            {
                // The value is computed once per page instance; a failed lookup stores an empty
                // string, which is non-null, so it is not retried.
                if (m_raVersion == null)
                {
                    // get the WA RepositoryAccess version
                    try
                    {
                        // The version reported is the file version of the assembly that defines
                        // the Session type, not of this page's assembly.
                        Assembly a = Assembly.GetAssembly(typeof(Session));
                        m_raVersion = FileVersionInfo.GetVersionInfo(a.Location).FileVersion;
                    }
                    catch (Exception) { m_raVersion = ""; }
                }

                return m_raVersion;
            }
        }

        public string GetHelpLink(string relativePath)
        {
            string langTag = Thread.CurrentThread.CurrentUICulture.IetfLanguageTag;
            // Only these two culture tags are mapped to their zh-CHS and zh-CHT forms; every other
            // tag goes into the link as it is.
            if (langTag == "zh-CN") { langTag = "zh-CHS"; }
            else if (langTag == "zh-HK") { langTag = "zh-CHT"; }
            // The help link joins a fixed base, the language tag and the admin path from the
            // string table; relativePath is appended with no separator added.
            string helpLink = "//www.obnevio.com/support/webhelp/obneviomobile/10.0/" + langTag + "/" + StringTable.GetString("_HELP_ADMIN_URL");
            return helpLink + relativePath;
        }
        #endregion

        protected void Page_Load(object sender, System.EventArgs e)
        {
            // An "rtl" direction swaps every side value, so "east" and "right" replace "west" and
            // "left"; any other value gives the left-to-right set.
            if (StringTable.GetString("_DIRECTION") == "rtl")
            {
                HDirection = "right";
                HDirectionCapital = "Right";
                OppositeHDirection = "left";
                SideClass = "east";
            }
            else
            {
                HDirection = "left";
                HDirectionCapital = "Left";
                OppositeHDirection = "right";
                SideClass = "west";
            }

            // The `as` cast gives null rather than throwing when the user identity is not a
            // WindowsIdentity.
            WindowsIdentity iden = HttpContext.Current.User.Identity as WindowsIdentity;
            // Anonymous callers (and, on Mono, callers with no Windows identity) get a bare 401
            // with no body, and the page work stops here.
            if (iden == null || iden.IsAnonymous)
            {
                // getting anonymous windows identity should only be happening from cross-site
                // scripting.  A simple 401 response is all we need as a response.
                Context.Items["Send401"] = true;
                Response.StatusCode = 401;
                Response.StatusDescription = "Unauthorized";
                return;
            }

            // Determine if they have access
            if (!Request.IsLocal)
            {
                // Local requests skip this whole block, so they need neither remote access nor
                // admin membership.
                SecuritySettings settings;
                // In cloud mode with Azure blob web storage the settings come from
                // GetConfiguration with an empty string argument; every other mode uses the
                // parameterless overload.
                if (OperationMode.Mode == Mode.Cloud && WebStorageUtil.GetWebStorageMode() == WebStorageMode.AsureBlobStorage)
                {
                    settings = _configuration.GetConfiguration("").SecuritySettings;
                }
                else
                {
                    settings = _configuration.GetConfiguration().SecuritySettings;
                }

                // Missing security settings are treated the same as remote access being turned
                // off.
                if (settings == null || !settings.AllowRemoteAccess)
                {
                    Response.Write(StringTable.GetString("CONFIGURATION_LOCAL_ACCESS_ONLY_ERROR"));
                    Response.End();
                    return;
                }
                else
                {
                    // A direct cast is used here because the identity was already confirmed to be
                    // a non-null WindowsIdentity above.
                    iden = (WindowsIdentity)HttpContext.Current.User.Identity;

                    // need to handle the degenerate case where the AdminGroup prm is invalid or missing
                    if (iden.IsAnonymous)
                    {
                        Context.Items["Send401"] = true;
                        Response.StatusCode = 401;
                        Response.StatusDescription = "Unauthorized";
                        return;
                    }

                    var prin = new WindowsPrincipal(iden);

                    // When no admin group is configured, membership in the built-in Windows
                    // Administrators role is required instead.
                    string adminGroup = settings.AdminGroup;
                    if (string.IsNullOrEmpty(adminGroup))
                    {
                        if (!prin.IsInRole(WindowsBuiltInRole.Administrator))
                        {
                            Response.Write(StringTable.GetString("ACCESS_IS_DENIED"));
                            Response.End();
                            return;
                        }
                    }
                    else if (!prin.IsInRole(adminGroup))
                    {
                        Response.Write(StringTable.GetString("ACCESS_IS_DENIED"));
                        Response.End();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// The page declares ICallbackEventHandler, but any client callback routed to it ends in
        /// this exception.
        /// </summary>
        public void RaiseCallbackEvent(string eventArgument)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Always throws, so no callback result string is ever produced.
        /// </summary>
        public string GetCallbackResult()
        {
            throw new NotSupportedException();
        }
    }
}
