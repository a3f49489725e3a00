using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Obnevio.Tests.Server
{
    // Jobs through HTTP against the served application (Web.config, Global.asax, the handler
    // mappings and Application_Start as ASP.NET runs them under Mono).
    [Collection("Server")]
    public class ServerTests
    {
        private const string Connection = "/HttpHandlers/WAMConnectionHandler.asmx/";
        private readonly ServedApplication m_server;

        public ServerTests(ServedApplication server)
        {
            m_server = server;
        }

        private JObject Call(string method, string args, string cookies = null)
        {
            HttpResponseMessage response = m_server.Send(HttpMethod.Post, Connection + method, "{\"args\":" + args + "}", cookies);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        private static string Cookie(HttpResponseMessage response, string name)
        {
            IEnumerable<string> headers;
            string header = response.Headers.TryGetValues("Set-Cookie", out headers) ? headers.FirstOrDefault(c => c.StartsWith(name + "=")) : null;
            return header == null ? null : header.Split(';')[0];
        }

        [Fact]
        public void Health_AnswersItsRepositoryListSubcheck_HereAWarningCarryingTheLicenceRefusal()
        {
            string refusal = (string)Call("GetRepositoryList", "{}")["Errors"][0]["Message"];
            HttpResponseMessage response = m_server.Send(HttpMethod.Post, Connection + "Health", "{\"args\":{}}");
            JObject health = JObject.Parse(response.Content.ReadAsStringAsync().Result);

            Assert.Equal(429, (int)response.StatusCode);
            Assert.Equal("Warning", (string)health["output"]);
            JToken subcheck = Assert.Single(health["subchecks"]);
            Assert.Equal("GetRepositoryListSubcheck", (string)subcheck["name"]);
            Assert.Equal(1, (int)subcheck["status"]);
            Assert.Contains(refusal, (string)subcheck["output"]);
        }

        [Fact]
        public void GetServerInfo_AnswersTheServiceVersion()
        {
            JObject info = Call("GetServerInfo", "{}");

            Assert.False(string.IsNullOrEmpty((string)info["d"]["WSVersion"]));
        }

        [Fact]
        public void LoginWithDeviceType_IsRefusedForWantOfALicence()
        {
            JObject reply = Call("LoginWithDeviceType", "{\"deviceType\":0,\"repository\":\"Repo1\",\"username\":\"admin\",\"password\":\"adminpass\",\"isAutoLogin\":false,\"uniqueID\":\"dev1\"}");

            Assert.Null(reply["d"]);
            Assert.Equal("LicenseException", (string)reply["Errors"][0]["Type"]);
        }

        [Fact]
        public void LoginWithDeviceType_WithNoCredentials_RefusesTheAnonymousCaller()
        {
            // No user name and password: the caller's Windows identity logs in; Mono gives none,
            // which is refused as anonymous (a bare 401), before the licence is read.
            HttpResponseMessage reply = m_server.Send(HttpMethod.Post, Connection + "LoginWithDeviceType",
                "{\"args\":{\"deviceType\":0,\"repository\":\"Repo1\",\"username\":\"\",\"password\":\"\",\"isAutoLogin\":false,\"uniqueID\":\"dev1\"}}");

            Assert.Equal(HttpStatusCode.Unauthorized, reply.StatusCode);
        }

        [Fact]
        public void Metrics_AnswersInThePrometheusTextFormat()
        {
            HttpResponseMessage response = m_server.Send(HttpMethod.Get, "/metrics");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("process_start_time_seconds", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void RegisteredOperation_IsReportedToTheNextCall()
        {
            // Before log-in: the operation runs in the background, which Mono's ASP.NET queue
            // refuses when served (no host), so BackgroundThreadPoolWrapper hands it to the thread pool.
            HttpResponseMessage registered = m_server.Send(HttpMethod.Post, "/HttpHandlers/TaskHandler.ashx/RegisterPseudoOperation", "{\"args\":{\"repository\":\"Repo1\"}}");
            string token = (string)JObject.Parse(registered.Content.ReadAsStringAsync().Result)["d"]["Token"];

            HttpResponseMessage progress = m_server.Send(HttpMethod.Post, "/HttpHandlers/TaskHandler.ashx/GetProgresses",
                "{\"args\":{\"repository\":\"Repo1\",\"tokenList\":[\"" + token + "\"]}}", Cookie(registered, "ASP.NET_SessionId"));

            Assert.Equal(token, (string)JObject.Parse(progress.Content.ReadAsStringAsync().Result)["d"][0]["Token"]);
        }

        [Fact]
        public void SessionStartedByAReadOnlyHandler_KeepsWhatTheNextCallWritesForTheCallAfter()
        {
            // A read-only handler starts the session; SetLanguage (the configuration service) writes
            // the language into it; the next call, carrying only the session cookie, reads it back
            // (Global hands it on as the Language cookie).
            string session = Cookie(m_server.Send(HttpMethod.Post, Connection + "GetServerInfo", "{\"args\":{}}"), "ASP.NET_SessionId");
            HttpResponseMessage set = m_server.Send(HttpMethod.Post, "/ConfigurationPageService.asmx/SetLanguage", "{\"language\":\"fr-FR\"}", session);
            Assert.Equal(HttpStatusCode.OK, set.StatusCode);

            HttpResponseMessage next = m_server.Send(HttpMethod.Post, Connection + "GetServerInfo", "{\"args\":{}}", session);

            Assert.Equal("Language=fr-FR", Cookie(next, "Language"));
        }
    }
}
