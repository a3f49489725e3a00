using System;
using System.Web;
using System.Web.SessionState;
using Newtonsoft.Json.Linq;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobile.Exceptions;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileResources;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // Job 2 behind the log-in itself (which the licence refuses): whether the session is logged
    // in, switching repository, logging out, a session with no logged-in repository, changing the
    // password, and the connection a second session of the same device and user reuses.
    [Collection("Repository")]
    public class LogInSessionTests
    {
        private const string Repo = LoggedInSession.RepositoryName;

        /// <summary>A folder listing as the client asks for it (no repository named), dispatched by the handler base; the first error of the reply.</summary>
        private static JToken ListingError(HttpContext session)
        {
            var context = PostedRequest.Start(null, "HttpHandlers/ListingHandler.ashx/GetFolderListingPage", verb: "POST", contentType: "application/json",
                body: PostedRequest.Json("{\"args\":{\"folderId\":1,\"pageIndex\":0,\"showFolder\":true,\"showDocument\":true,\"lsort\":0}}"));
            SessionStateUtility.AddHttpSessionStateToContext(context, SessionStateUtility.GetHttpSessionStateFromContext(session));
            new ListingHandler().ProcessRequest(context);
            HttpContext.Current = session;
            return JObject.Parse(PostedRequest.Output(context))["Errors"][0];
        }

        /// <summary>A request with a new ASP.NET session that has logged in to nothing, made the current one.</summary>
        private static HttpContext NewSession()
        {
            var context = new HttpContext(new HttpRequest("", "http://localhost/HttpHandlers/Test", ""), new HttpResponse(new System.IO.StringWriter()));
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer(Guid.NewGuid().ToString("N"), new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            HttpContext.Current = context;
            return context;
        }

        [Fact]
        public void IsLoggedIn_FollowsTheSessionsRepositoryConnection()
        {
            using (var login = new LoggedInSession())
            {
                var handler = new WAMConnectionHandler();
                Assert.True(handler.IsLoggedIn(Repo));

                login.Repository.Session.LogOut(); // the repository ends the connection
                Assert.False(handler.IsLoggedIn(Repo));
            }
        }

        [Fact]
        public void LogOut_EndsTheRepositorySession_AndALaterCallIsAskedToLogInAgain()
        {
            using (var login = new LoggedInSession())
            {
                Session session = login.Repository.Session;

                Assert.True(new WAMConnectionHandler().LogOut(Repo));

                Assert.False(session.IsConnected);
                JToken error = ListingError(login.Context);
                Assert.Equal((int)ErrorSource.AddOn, (int)error["Source"]);
                Assert.Equal(1, (int)error["Code"]);
            }
        }

        [Fact]
        public void SessionWithoutALoggedInRepository_TimesOut()
        {
            HttpContext session = NewSession();
            try
            {
                WAMConnectionManager manager = WAMConnectionManager.GetConnectionManager(session.Session);
                var timeout = Assert.Throws<ObnevioRepositoryException>(() => manager.GetRepositoryByName(manager.GetLoggedInRepositoryName()));
                Assert.Equal(9067, timeout.ErrorCode);
                Assert.Equal(StringTable.GetString("SESSION_TIMEOUT"), timeout.Message);

                JToken error = ListingError(session);
                Assert.Equal((int)ErrorSource.AddOn, (int)error["Source"]);
                Assert.Equal(1, (int)error["Code"]);
            }
            finally
            {
                WebAccessMobileSession.SessionEnded(session.Session.SessionID, false);
            }
        }

        [Fact]
        public void SwitchRepository_IsRefusedByTheLicence_AndTheSessionStaysLoggedIn()
        {
            using (var login = new LoggedInSession())
            {
                Assert.Throws<LicenseException>(() => new WAMConnectionHandler().SwitchRepository(0, Repo, "jdoe", "jdoepass", false, "dev-" + Guid.NewGuid().ToString("N")));

                Assert.True(WAMConnectionManager.IsLoggedIn(login.Repository));
                Assert.Equal("admin", login.Repository.Session.UserName);
            }
        }

        [Fact]
        public void ChangePassword_TheNewPasswordLogsIn_AndTheOldIsRefused()
        {
            using (var login = new LoggedInSession("jdoe", "jdoepass"))
            {
                var handler = new WAMConnectionHandler();
                string server = login.Repository.RepoReg.ServerName, changed = "pw-" + Guid.NewGuid().ToString("N");

                handler.ChangePassword(Repo, "jdoe", "jdoepass", changed);
                try
                {
                    Assert.True(WAMConnectionManager.TestConnection(server, Repo, "jdoe", changed, false));
                    Assert.ThrowsAny<ObnevioRepositoryException>(() => WAMConnectionManager.TestConnection(server, Repo, "jdoe", "jdoepass", false));
                }
                finally
                {
                    handler.ChangePassword(Repo, "jdoe", changed, "jdoepass");
                }
            }
        }
    }
}
