namespace Obnevio.WebAccessMobile.Dialogs
{
    using Obnevio.WebAccessMobileConfig.Configurations;
    using Obnevio.RepositoryAccess;
    using Obnevio.WebAccessMobileCommon.Connection;
    using Obnevio.WebAccessMobileCommon.Pages;
    using Obnevio.WebAccessMobileCommon.Util;
    using Obnevio.WebAccessMobileResources;
    using System;
    using System.Security.Principal;
    using System.Web;

    public class VerifyAccountsDialog : DialogPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            string serverName = Request.QueryString["s"];
            string repoName = Request.QueryString["r"];
            string useSSL = Request.QueryString["ssl"];
            // The credentials come in the posted form, not in the address.
            string username = Request.Form["username"];
            string password = Request.Form["password"];
            int auth = Convert.ToInt32(Request.QueryString["auth"]);

            WindowsImpersonationContext imp = null;

            Server server = WAMRepository.GetServer(serverName, useSSL);
            string retval = "";

            Session session = new Session();
            RepositoryRegistration regInfo = new RepositoryRegistration(server, repoName);

            try
            {
                if (auth == 0)
                {
                    if (username.Contains("\\"))
                    {
                        string[] split = username.Split('\\');
                        if (split.Length != 2)
                        {
                            throw new Exception(StringTable.GetString("INVALID_USERNAME"));
                        }
                        username = split[1];
                        string domain = split[0];

                        WAMConnectionManager.MakeWindowsConnection(session, regInfo, username, domain, password);

                        retval = "true";
                    }
                    else
                    {
                        // Log on without excess privileges
                        session.LogIn(username, password, regInfo);
                        retval = "false";
                    }
                }
                else
                {
                    // Retrieve the current identity, since it's WA mode and for easy configuration, they're authenticated
                    //   using windows authentication (and the identity here should be the WindowsIdentity; none counts as anonymous)
                    WindowsIdentity identity = HttpContext.Current.User.Identity as WindowsIdentity;

                    // Check to see if any credentials actually were passed in (to distinguish between purposely
                    //   accessing public volumes vs. forgot to pass in credentials
                    if (identity == null || identity.IsAnonymous)
                    {
                        Context.Items["Send401"] = true;
                        Response.StatusCode = 401;
                        Response.StatusDescription = "Unauthorized";
                        return;
                    }

                    // Impersonate the current user, then log in
                    imp = identity.Impersonate();
                    session.LogIn(regInfo);
                    retval = "true";
                }

                Context.Items["ret"] = retval;
                return;
            }
            catch (Exception ex)
            {
                // We don't have any more specific actions we can perform in case of an exception, just pass along the
                //   error message to the user
                retval += ErrorHandler.Standardize(ex).Message;
                session = null;
            }
            finally
            {
                if (session != null) session.LogOut();
                // Undo impersonation
                if (imp != null) imp.Undo();
            }

            Context.Items["ret"] = retval;
            return;
        }
    }
}
