/*
 * Writes an icon file under the base directory's Configuration folder. It then appends a
 * landing-page settings element to the in-memory configuration XML, which it reaches through the
 * non-public Doc field. The handler is called twice, each time with its own sessionless request
 * context: once for the button list and once for one button's icon by id. The finally block
 * removes both the element and the file, so other tests see the configuration unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Newtonsoft.Json.Linq;
using Obnevio.WebAccessMobile.HttpHandlers;
using Settings = Obnevio.WebAccessMobileConfig.Configuration;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // The app's landing page: the buttons set in the settings, and each button's icon
    // (a file next to the settings file); no log-in.
    [Collection("Repository")]
    public class LandingPageTests
    {
        [Fact]
        public void LandingPage_GivesTheConfiguredButtonsAndTheirIcons()
        {
            string iconName = "icon-" + Guid.NewGuid().ToString("N") + ".png";
            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configuration", iconName);
            // Arbitrary bytes; the icon answer must return exactly these.
            byte[] icon = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
            File.WriteAllBytes(iconPath, icon);
            // The settings the administrator writes (only in memory: the file stays as it is).
            var config = Settings.Instance.GetConfiguration();
            var doc = (XmlDocument)typeof(Settings.WAConfiguration).GetField("Doc", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(config);
            XmlElement landing = doc.CreateElement("AppLandingPageSettings");
            // One button whose Path is the bare name of the file written above; its Id, inv, is
            // what the icon request uses to find it.
            landing.InnerXml = "<Enabled>true</Enabled><CustomizedButtons><Button><Id>inv</Id><Label>Invoices</Label><SearchType>Invoices</SearchType><Path>" +
                iconName + "</Path></Button></CustomizedButtons>";
            doc.DocumentElement.AppendChild(landing);
            try
            {
                var context = PostedRequest.Start(null, "HttpHandlers/AppLandingPageHandler.ashx", pathInfo: "/GetButtonStructure");
                new AppLandingPageHandler().ProcessRequest(context);
                // Single() requires exactly one button in the answer's d array.
                JToken button = JObject.Parse(PostedRequest.Output(context))["d"].Single();
                Assert.Equal("inv", (string)button["Id"]);
                Assert.Equal("Invoices", (string)button["Label"]);

                context = PostedRequest.Start(null, "HttpHandlers/AppLandingPageHandler.ashx", "id=inv", pathInfo: "/GetButtonIcon");
                new AppLandingPageHandler().ProcessRequest(context);
                // The icon is answered as raw bytes with an image/png content type, not as JSON.
                Assert.Equal("image/png", context.Response.ContentType);
                Assert.Equal(icon, PostedRequest.OutputBytes(context));
            }
            finally
            {
                doc.DocumentElement.RemoveChild(landing);
                File.Delete(iconPath);
            }
        }
    }
}
