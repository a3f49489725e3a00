/*
 * Exposes one script-callable web method that records a user's answer to a yes/no/cancel dialog in
 * the settings of the user logged in on the current session, storing a code under a key built from
 * the attribute key.
 */
using System;
using System.Web;
using System.Web.Services;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileCommon.UserSettings;

namespace Obnevio.WebAccessMobile
{
    [WebService(Namespace = "http://vendor.example/webservices/webaccessmobile/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class UserSettingsService : System.Web.Services.WebService
    {
        [WebMethod(EnableSession = true)]
        public bool YesNoCancelDialog_Callback(string repoName, string confirmType, string userAttributeKey)
        {
            try
            {
                // For example, userAttributeKey "X" gives the key "[HIDDENDIALOGS]X".
                string key = string.Format("[{0}]{1}", "HIDDENDIALOGS", userAttributeKey);
                WebAccessMobileSession wamsession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                WAMUserSettings userSettings = wamsession.ConnectionManager.GetLoggedInUserSettings(wamsession);
                // Only the two listed confirm types store "1"; every other value, including null,
                // stores "6".
                userSettings[key] = (confirmType == "CONFIRM_WARN_VERSION_NO_SAVE" || confirmType == "CONFIRM_NO_LOCATIONS_FOR_RANGE") ? "1" : "6";
                // Update is called after the value is set so the change is saved, not just held on
                // the settings object.
                userSettings.Update();
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the lookups or the update is rethrown through
                // ErrorHandler.Standardize, so the method never returns false.
                throw ErrorHandler.Standardize(ex);
            }
        }
    }
}
