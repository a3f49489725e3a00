using System.Linq;
using Newtonsoft.Json.Linq;
using Obnevio.WebAccessMobile.HTTPHandlers;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // Job 33: the API description lists every [WAMWebMethod] with its parameters; no log-in.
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
            Assert.Equal(new[] { "appLogs", "hash" }, upload["ParameterList"].Select(p => (string)p["Name"]));
            Assert.Equal("List`1", (string)upload["ReturnType"]);
            // GetImportStatus lacks the attribute, so it is no web method.
            Assert.DoesNotContain(apis.Skip(1), a => (string)a["ApiName"] == "GetImportStatus");
            Assert.Contains(apis.Skip(1), a => (string)a["ApiName"] == "GetRepositoryList");
        }
    }
}
