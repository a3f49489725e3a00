using System;
using System.Web;
using Obnevio.WebAccessMobile;
using Obnevio.WebAccessMobile.Dialogs;
using Obnevio.WebAccessMobileCommon;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // The About dialog shows the licensed organization and version, and the script
    // strings page takes the client's last language when the licence has it. No licence can be
    // verified here.
    [Collection("Repository")]
    public class AboutAndJavascriptStringsTests
    {
        private sealed class AboutPage : About
        {
            public string Organization => RegisteredOrganization;
            public string ShownVersion => Version;
        }

        // A page is made the way the server makes it: with the current request at hand.
        private static HttpRequest Start(string page)
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(LoggedInSession).TypeHandle);
            var request = new HttpRequest("", "http://localhost/" + page, "");
            HttpContext.Current = new HttpContext(request, new HttpResponse(new System.IO.StringWriter()));
            return request;
        }

        [Fact]
        public void About_ShowsAnUnregisteredVersion_AndALastLanguageGoesToTheLicence()
        {
            Start("Dialogs/About.aspx");
            var about = new AboutPage();
            Assert.Equal("UNREGISTERED VERSION", about.Organization);
            Assert.Throws<LicenseException>(() => about.ShownVersion);

            Start("JavascriptStrings.aspx");
            new JavascriptStrings().ProcessRequest(HttpContext.Current); // no language asked for: the licence is not read

            Start("JavascriptStrings.aspx").Cookies.Add(new HttpCookie("_LastLanguage", "fr-FR"));
            var failure = Assert.ThrowsAny<Exception>(() => new JavascriptStrings().ProcessRequest(HttpContext.Current));
            Assert.IsType<LicenseException>(failure.GetBaseException());
        }
    }
}
