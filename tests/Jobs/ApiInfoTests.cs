/*
 * Runs APIInfoHandler through a request that PostedRequest builds with no log-in, then parses the
 * JSON reply's "Api" array. The array's first item is a plain string, and each later item
 * describes one web method by ApiName, ParameterList, ReturnType and Description. The first test
 * runs without a documentation file. The second writes one at the install path, runs the handler
 * again and deletes the file in a finally block, so the file does not stay behind for later runs.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Obnevio.WebAccessMobile.HTTPHandlers;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // The API description lists every [WAMWebMethod] with its parameters; no log-in.
    [Collection("Repository")]
    public class ApiInfoTests
    {
        [Fact]
        public void ApiInfo_ListsTheWebMethodsWithTheirParameters()
        {
            var context = PostedRequest.Start(null, "HttpHandlers/APIInfoHandler.ashx");
            new APIInfoHandler().ProcessRequest(context);
            JArray apis = (JArray)JObject.Parse(PostedRequest.Output(context))["Api"];

            // No API documentation file is installed here.
            Assert.Equal("No API Description Available", (string)apis[0]);
            JToken upload = apis.Skip(1).Single(a => (string)a["ApiName"] == "UploadAppLogs");
            // Parameter names come in declaration order.
            Assert.Equal(new[] { "appLogs", "hash" }, upload["ParameterList"].Select(p => (string)p["Name"]));
            // "List`1" is the CLR type name of a generic List<T>: the name plus a backtick and the
            // number of type parameters.
            Assert.Equal("List`1", (string)upload["ReturnType"]);
            // GetImportStatus lacks the attribute, so it is no web method.
            Assert.DoesNotContain(apis.Skip(1), a => (string)a["ApiName"] == "GetImportStatus");
            // A method that has the attribute is listed, as a check that the list is not empty.
            Assert.Contains(apis.Skip(1), a => (string)a["ApiName"] == "GetRepositoryList");
        }

        [Fact]
        public void ApiInfo_TakesTheDescriptionsOfTheInstalledDocumentation()
        {
            // A documentation file as the compiler writes it (a method without parameters, overloads
            // and a member without a summary), where the handler's XmlDocument.Load looks for it.
            string file = new System.Xml.XmlUrlResolver().ResolveUri(null, WebAccessMobileConfig.Configuration.Instance.GetInstallPath() + "/WebAccessMobile.xml").LocalPath;
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Member IDs are "M:" followed by the namespace-qualified type and the method name.
            // Generic parameters appear in braces, as in the UploadAppLogs entry below.
            const string handler = "M:Obnevio.WebAccessMobile.HttpHandlers.WAMConnectionHandler.", logs = "M:Obnevio.WebAccessMobile.HttpHandlers.AppLogHandler.";
            // Two UploadAppLogs members are written. The expected description is the one whose ID
            // lists List{AppLog} and String, the web method's parameters. The #ctor member has no
            // summary at all.
            File.WriteAllText(file, "<doc><members>" +
                "<member name=\"" + handler + "GetRepositoryList\"><summary>Lists the repositories.</summary></member>" +
                "<member name=\"" + logs + "UploadAppLogs(System.Collections.Generic.List{Obnevio.WebAccessMobile.HttpHandlers.AppLog},System.String)\"><summary>Stores the app logs.</summary></member>" +
                "<member name=\"" + logs + "UploadAppLogs(System.Byte[])\"><summary>Stores the app logs as bytes.</summary></member>" +
                "<member name=\"" + handler + "#ctor\"><remarks>No summary.</remarks></member>" +
                "</members></doc>");
            try
            {
                var context = PostedRequest.Start(null, "HttpHandlers/APIInfoHandler.ashx");
                new APIInfoHandler().ProcessRequest(context);
                JArray apis = (JArray)JObject.Parse(PostedRequest.Output(context))["Api"];

                Assert.Equal("Lists the repositories.", (string)apis.Single(a => (string)a["ApiName"] == "GetRepositoryList")["Description"]);
                Assert.Equal("Stores the app logs.", (string)apis.Single(a => (string)a["ApiName"] == "UploadAppLogs")["Description"]);
            }
            finally
            {
                // Without this delete, the first test's expectation of "No API Description
                // Available" would fail on a later run.
                File.Delete(file);
            }
        }
    }
}
