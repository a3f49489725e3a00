/*
 * Sets the page's language from the "_LastLanguage" cookie on load: a non-empty value that the
 * license accepts is stored under two session keys and becomes both the culture and the UI culture
 * of the request thread.
 */
using Obnevio.WebAccessMobileCommon;
using System;
using System.Globalization;
using System.Threading;
using System.Web;
using System.Web.UI;

namespace Obnevio.WebAccessMobile
{
    public class JavascriptStrings : Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            HttpCookie lastLangCookie = Request.Cookies["_LastLanguage"];
            SetLangFromCookie(lastLangCookie);
        }

        private void SetLangFromCookie(HttpCookie langCookie)
        {
            if (langCookie != null)
            {
                string lang = langCookie.Value;
                if (!string.IsNullOrEmpty(lang))
                {
                    License license = License.GetLicense();
                    // A value the license rejects leaves the session and the thread culture
                    // unchanged.
                    if (license.HasLanguage(lang))
                    {
                        Session["_LastLanguage"] = lang;
                        // Application_PreRequestHandlerExecute reads this key on later requests to
                        // set the thread culture.
                        Session["SessionLanguage"] = lang;
                        Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(lang);
                    }
                }
            }
        }
    }
}
