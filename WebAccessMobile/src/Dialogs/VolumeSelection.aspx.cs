namespace Obnevio.WebAccessMobile.Dialogs
{
    using Obnevio.WebAccessMobileConfig.Configurations;
    using Obnevio.RepositoryAccess;
    using Obnevio.WebAccessMobileCommon.Connection;
    using Obnevio.WebAccessMobileCommon.Pages;
    using Obnevio.WebAccessMobileCommon.Util;
    using Obnevio.WebAccessMobileResources;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Security.Principal;
    using System.Text;
    using System.Web;
    using System.Web.Script.Serialization;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;

    public class VolumeSelection : DialogPage
    {
        protected HtmlHead Head1;
        protected HtmlForm form1;
        protected Label AuthErrorLabel;
        protected Panel volumeSelection;

        protected string SelectionId = "VolumeSelectId";
        protected string SelectionName = "VolumeSelectName";

        protected void PrepareForClose()
        {
            this.ObjectValueToSet = "{success: true, info: null}";
            this.Closed = true;
        }

        /// <summary>
        /// Called when the page is first loaded.  Used to build the list of volumes
        /// the user can select from.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            this.OKFunc = "OKClick";
            this.CancelFunc = "CancelClick";
            this.ShowButtons = true;
            this.ShowCancel = true;
            this.AllowScrollbar = true;
            base.OnLoad(e);

            if (!Page.IsPostBack)
            {
                BuildTable();
            }
        }

        /// <summary>
        /// This method returns a dictionary from Volume Id to Volume Name that contains all Volumes
        /// the given logged-in user has access to in the repository.
        /// </summary>
        /// <returns>Dictionary containing all Volumes the given logged-in user has access to in the repository.</returns>
        private Dictionary<int, string> GetVolumes(string serverName, string repoName, string wa, string username, string passw, string useSSL)
        {
            Dictionary<int, string> volumeList = new Dictionary<int, string>();
            Server server = WAMRepository.GetServer(serverName, useSSL);
            RepositoryRegistration regInfo = new RepositoryRegistration(server, repoName);
            Session session = new Session();
            WindowsImpersonationContext imp = null;

            try
            {
                bool waMode = (wa != null && (wa == "1" || wa == "true"));

                if (!waMode)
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

                        WAMConnectionManager.MakeWindowsConnection(session, regInfo, username, domain, passw);
                    }
                    else
                    {
                        session.LogIn(username, passw, regInfo);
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
                        regInfo = null;
                        return volumeList;
                    }

                    // Impersonate the current user, then retrieve back the volume
                    imp = identity.Impersonate();
                    session.LogIn(regInfo);
                }

                // At this point, the user should be successfully logged in

                // Retrieve all volumes from the server
                ObnevioObjectReader<VolumeInfo> volList = Volume.EnumAll(session);

                foreach (VolumeInfo volume in volList)
                {
                    // Doesn't include aliases
                    if (volume.SourceVolumeId == 0)
                    {
                        volumeList[volume.Id] = volume.Name;
                    }
                }

                session.LogOut();
                session = null;
                return volumeList;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                switch ((LfError)ErrorHandler.ConvertToLfError(ex.ErrorCode))
                {
                    case LfError.Userdb_InvalidPassword:
                        AuthErrorLabel.Text = StringTable.GetString("USERNAME_PASSWORD_INCORRECT_MSG");
                        break;
                    default:
                        AuthErrorLabel.Text = ErrorHandler.Standardize(ex).Message;
                        break;
                }

                this.ObjectValueToSet = "{success: false, info: null}";
                session = null;
                return volumeList;
            }
            catch (Exception ex)
            {
                // We don't have any more specific actions we can perform in case of an exception, just pass along the
                //   error message to the user
                AuthErrorLabel.Text = ex.Message;
                this.ObjectValueToSet = "{success: false, info: null}";
                session = null;
                return volumeList;
            }
            finally
            {
                if (session != null) session.LogOut();
                // Undo impersonation
                if (imp != null) imp.Undo();
            }
        }
        
        protected void BuildTable()
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            int[] volumeIds = (int[])js.Deserialize(Request.QueryString["volid"], typeof(int[]));
            string serverName = Request.QueryString["s"];
            string repoName = Request.QueryString["r"];
            string useSSL = Request.QueryString["ssl"];
            string wa = Request.QueryString["wa"];
            // The credentials come in the posted form, not in the address.
            string username = Request.Form["u"];
            string password = Request.Form["p"];
            string defaultVolume = Request.QueryString["de"];
            
            // Retrieve all volumes from the server
            Dictionary<int, string> volumeList = GetVolumes(serverName, repoName, wa, username, password, useSSL);

            // Don't continue processing if there was an error retrieving volumes
            if (volumeList == null)
            {
                return;
            }

            StringBuilder radioButtonBuilder = new StringBuilder();

            int totalVolumeCount = volumeList.Count;

            bool checkness = false;
            
            // Add a selection radiobutton for every volume
            foreach (KeyValuePair<int, string> volume in volumeList)
            {
                // Add every volume
                string radioButtonId = SelectionId + "_" + volume.Key;
                string hiddenInputId = SelectionName + "_" + volume.Key;

                if ((string.IsNullOrEmpty(defaultVolume) || volume.Value == defaultVolume) && !checkness)
                {
                    radioButtonBuilder.AppendFormat("<input type=\"radio\" name=\"{0}\" id=\"{1}\" value=\"{2}\" checked/>", SelectionId, radioButtonId, volume.Key);
                    checkness = true;
                }
                else
                {
                    radioButtonBuilder.AppendFormat("<input type=\"radio\" name=\"{0}\" id=\"{1}\" value=\"{2}\" />", SelectionId, radioButtonId, volume.Key);
                }

                radioButtonBuilder.AppendFormat("<label for=\"{0}\">{1}</label><br />", radioButtonId, Server.HtmlEncode(volume.Value));
                radioButtonBuilder.AppendFormat("<input type=\"hidden\" id=\"{0}\" value=\"{1}\" />", hiddenInputId, Server.HtmlEncode(volume.Value));
            }
            LiteralControl c = new LiteralControl(radioButtonBuilder.ToString());
            volumeSelection.Controls.Add(c);
        }
    }
}
