/*
 * Tests the connection handler and connection manager on sessions that LoggedInSession sets up
 * without calling the log-in itself. Each test acts through WAMConnectionHandler,
 * WAMConnectionManager or a posted handler request. It then checks what was left behind: the
 * repository session, an error reply, a cookie or the device log. RememberLogin writes the global
 * device and session entries that a later Login call looks up. HttpContext.Current is shared
 * across the collection, so any test that opens a second session with NewSession ends that session
 * in finally and points Current back at the first request.
 */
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
    // Behind the log-in itself (which the licence refuses): whether the session is logged
    // in, switching repository, logging out, a session with no logged-in repository, changing the
    // password, the connection a log-in of the same device and user reuses, the sharing key, and
    // the device's details.
    [Collection("Repository")]
    public class LogInSessionTests
    {
        /// <summary>
        /// Every call names this repository, so it has to be the one LoggedInSession logged into;
        /// any other name finds no connection for the session.
        /// </summary>
        private const string Repo = LoggedInSession.RepositoryName;

        /// <summary>A folder listing as the client asks for it (no repository named), dispatched by the handler base; the first error of the reply.</summary>
        private static JToken ListingError(HttpContext session)
        {
            // The body names no repository, so the handler has to fall back to the session's
            // logged-in repository, and the reply reflects the state of the session passed in.
            var context = PostedRequest.Start(null, "HttpHandlers/ListingHandler.ashx/GetFolderListingPage", verb: "POST", contentType: "application/json",
                body: PostedRequest.Json("{\"args\":{\"folderId\":1,\"pageIndex\":0,\"showFolder\":true,\"showDocument\":true,\"lsort\":0}}"));
            // Puts the given session's state on the posted request, so the handler works on that
            // session's log-in and not on whatever state the posted request starts with.
            SessionStateUtility.AddHttpSessionStateToContext(context, SessionStateUtility.GetHttpSessionStateFromContext(session));
            new ListingHandler().ProcessRequest(context);
            // The posted request may have become the current one, so the session's request is made
            // current again and the test's later calls act on it.
            HttpContext.Current = session;
            // Parses the text written to the request's output; callers check only the Source and
            // Code of the first error.
            return JObject.Parse(PostedRequest.Output(context))["Errors"][0];
        }

        /// <summary>What a log-in leaves for the device's user (WAMConnectionManager.Login, once logged in): the device's and the session's user.</summary>
        private static void RememberLogin(LoggedInSession login, string device, string user, string password, string repository = Repo)
        {
            // The "<global>" web storage is shared by all sessions, unlike the per-session storage
            // that LoggedInSession opens under its session id.
            IStateServer global = WebStorageUtil.GetWebStorage("<global>");
            // The password is stored in the ID, and a later Login from the same device must give
            // the same one; Login_OfTheSameDeviceAndUserInAnotherSession shows a different
            // password going on to the licence check.
            var id = new WAMUserID(device, user, WAMConnectionManager.GetAuthenticationProfile(null, null), repository, password);
            // Keyed by device, so a later log-in from this device finds this user.
            global.GetDictionary<WAMUserID>("DeviceToLoggedInUser", true)[device] = id;
            // Keyed by the first session's id, which ties the same user to the session that
            // already holds a connection.
            global.GetDictionary<WAMUserID>("SessionToUser", true)[login.SessionId] = id;
        }

        /// <summary>The repository log-in of the handlers (after the licence check of GetCredentials), from the request's session.</summary>
        private static bool Login(HttpContext context, string device, string password) =>
            WAMConnectionManager.Login(new LoginCredentials { UserName = "admin", Password = password, Repository = Repo }, device, 0, context.Request, context.Response);

        /// <summary>A request with a new ASP.NET session that has logged in to nothing, made the current one.</summary>
        private static HttpContext NewSession()
        {
            // A fresh request with the same URL as LoggedInSession's, but nothing is stored for it
            // in web storage.
            var context = new HttpContext(new HttpRequest("", "http://localhost/HttpHandlers/Test", ""), new HttpResponse(new System.IO.StringWriter()));
            // A new random session id, in-process state and a 20-minute timeout. No repository is
            // named as logged in, so the manager finds none.
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer(Guid.NewGuid().ToString("N"), new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            // Made current so that code reading HttpContext.Current acts on this session; callers
            // must end it and restore Current themselves.
            HttpContext.Current = context;
            return context;
        }

        /// <summary>
        /// The handler's answer follows the live connection: ending the repository session
        /// directly, without the handler's log-out, turns IsLoggedIn false.
        /// </summary>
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

        /// <summary>
        /// After LogOut, a listing request gets the same error Source and Code 1 as a session that
        /// never logged in (see SessionWithoutALoggedInRepository_TimesOut).
        /// </summary>
        [Fact]
        public void LogOut_EndsTheRepositorySession_AndALaterCallIsAskedToLogInAgain()
        {
            using (var login = new LoggedInSession())
            {
                // Captured before logging out, because login.Repository may no longer lead to this
                // object afterwards.
                Session session = login.Repository.Session;

                Assert.True(new WAMConnectionHandler().LogOut(Repo));

                Assert.False(session.IsConnected);
                JToken error = ListingError(login.Context);
                Assert.Equal((int)ErrorSource.AddOn, (int)error["Source"]);
                Assert.Equal(1, (int)error["Code"]);
            }
        }

        [Fact]
        public void LogOutFromRepository_AsTheClientSendsIt_EndsTheRepositorySession()
        {
            using (var login = new LoggedInSession())
            {
                Session session = login.Repository.Session;

                // Posted the way the client sends it: a JSON body carrying repoName; the result
                // comes back under "d".
                JObject reply = PostedRequest.Call(login, new WAMConnectionHandler(), "HttpHandlers/WAMConnectionHandler.asmx/LogOutFromRepository", "{\"repoName\":\"" + Repo + "\"}");

                // The whole reply goes into the message, so a failure shows the error it held.
                Assert.True((bool)reply["d"], reply.ToString());
                Assert.False(session.IsConnected);
            }
        }

        [Fact]
        public void SessionWithoutALoggedInRepository_TimesOut()
        {
            HttpContext session = NewSession();
            try
            {
                // The manager is taken from a session that never logged in, so the name it reports
                // leads to no repository.
                WAMConnectionManager manager = WAMConnectionManager.GetConnectionManager(session.Session);
                var timeout = Assert.Throws<ObnevioRepositoryException>(() => manager.GetRepositoryByName(manager.GetLoggedInRepositoryName()));
                // The expected code and the SESSION_TIMEOUT text from the string table are the
                // values the manager is expected to put on the exception.
                Assert.Equal(9067, timeout.ErrorCode);
                Assert.Equal(StringTable.GetString("SESSION_TIMEOUT"), timeout.Message);

                JToken error = ListingError(session);
                Assert.Equal((int)ErrorSource.AddOn, (int)error["Source"]);
                Assert.Equal(1, (int)error["Code"]);
            }
            finally
            {
                // The session is ended in finally, so its state does not reach the next test in
                // the collection even when an assertion fails.
                WebAccessMobileSession.SessionEnded(session.Session.SessionID, false);
            }
        }

        [Fact]
        public void SwitchRepository_IsRefusedByTheLicence_AndTheSessionStaysLoggedIn()
        {
            using (var login = new LoggedInSession())
            {
                // A switch to another user on a new device goes through the licence check and is
                // refused.
                Assert.Throws<LicenseException>(() => new WAMConnectionHandler().SwitchRepository(0, Repo, "jdoe", "jdoepass", false, "dev-" + Guid.NewGuid().ToString("N")));

                // The refusal must leave the original connection, still logged in as admin.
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
                // A unique new password, so the old one can never match it by chance.
                string server = login.Repository.RepoReg.ServerName, changed = "pw-" + Guid.NewGuid().ToString("N");

                handler.ChangePassword(Repo, "jdoe", "jdoepass", changed);
                try
                {
                    // TestConnection returns true for the new password, while the old one must
                    // throw.
                    Assert.True(WAMConnectionManager.TestConnection(server, Repo, "jdoe", changed, false));
                    Assert.ThrowsAny<ObnevioRepositoryException>(() => WAMConnectionManager.TestConnection(server, Repo, "jdoe", "jdoepass", false));
                }
                finally
                {
                    // The old password is set back in finally, because the change persists in the
                    // shared repository data and later tests log in with "jdoepass".
                    handler.ChangePassword(Repo, "jdoe", changed, "jdoepass");
                }
            }
        }

        [Fact]
        public void Login_AgainInTheSameSession_KeepsTheSessionsConnection()
        {
            string device = "dev-" + Guid.NewGuid().ToString("N");
            using (var login = new LoggedInSession())
            {
                // The device is remembered with the session's own user and password, so Login
                // finds a matching log-in for this same session.
                RememberLogin(login, device, "admin", "adminpass");
                Session session = login.Repository.Session;

                Assert.True(Login(login.Context, device, "adminpass"));
                // Same object: the log-in kept the session's connection rather than opening a new
                // one.
                Assert.Same(session, login.Repository.Session);
            }
        }

        [Fact]
        public void Login_OfTheSameDeviceAndUserInAnotherSession_ClonesTheConnection_AnotherPasswordGoesToTheLicence()
        {
            string device = "dev-" + Guid.NewGuid().ToString("N");
            using (var first = new LoggedInSession())
            {
                RememberLogin(first, device, "admin", "adminpass");
                HttpContext second = NewSession();
                try
                {
                    // A wrong password does not match the remembered log-in, so the call goes on
                    // to the licence check and is refused.
                    Assert.Throws<LicenseException>(() => Login(second, device, "another"));

                    // The matching password is accepted without the licence check, giving the
                    // second session a connection of its own.
                    Assert.True(Login(second, device, "adminpass"));
                    WAMRepository cloned = WAMConnectionManager.GetConnectionManager(second.Session).GetLoggedInRepository();
                    Assert.Equal("admin", cloned.Session.UserName);
                    // A separate session object, while the first session stays connected.
                    Assert.NotSame(first.Repository.Session, cloned.Session);
                    Assert.True(first.Repository.Session.IsConnected);
                    // Login was called with 0 as its third argument, so the cookie holds "dev-…,0"
                    // once URL-decoded.
                    Assert.Equal(device + ",0", HttpUtility.UrlDecode(second.Response.Cookies["LastDevice"].Value));
                }
                finally
                {
                    WebAccessMobileSession.SessionEnded(second.Session.SessionID, false);
                    // NewSession replaced HttpContext.Current, so it is pointed back at the first
                    // session before that session is disposed.
                    HttpContext.Current = first.Context;
                }
            }
        }

        [Fact]
        public void Login_OfTheDevicesUserToAnotherRepository_EndsTheDevicesEarlierSession_BeforeTheLicenceRefuses()
        {
            string device = "dev-" + Guid.NewGuid().ToString("N");
            using (var first = new LoggedInSession())
            {
                // The device's user is remembered as logged in to "Archive", not to the repository
                // the new log-in asks for.
                RememberLogin(first, device, "admin", "adminpass", "Archive"); // the device's user, logged in to another repository
                Session earlier = first.Repository.Session;
                HttpContext second = NewSession();
                try
                {
                    Assert.Throws<LicenseException>(() => Login(second, device, "adminpass"));

                    // The earlier session is ended even though the log-in fails, so ending it
                    // comes before the licence check.
                    Assert.False(earlier.IsConnected);
                }
                finally
                {
                    WebAccessMobileSession.SessionEnded(second.Session.SessionID, false);
                    HttpContext.Current = first.Context;
                }
            }
        }

        [Fact]
        public void MakeAvailableForSharing_GivesTheKeyTheSessionKeepsForTheRepository()
        {
            // Declared outside both using blocks, so the two keys are compared after both sessions
            // have ended.
            string key, other;
            using (var login = new LoggedInSession())
            {
                var handler = new WAMConnectionHandler();
                key = handler.MakeAvailableForSharing(Repo);
                Assert.False(string.IsNullOrEmpty(key));
                // A second call in the same session returns the same key.
                Assert.Equal(key, handler.MakeAvailableForSharing(Repo));
            }
            using (new LoggedInSession())
            {
                other = new WAMConnectionHandler().MakeAvailableForSharing(Repo);
            }
            Assert.False(string.IsNullOrEmpty(other));
            // A different session gets a different key.
            Assert.NotEqual(key, other);
        }

        [Fact]
        public void SendDeviceInfo_RecordsTheDevice()
        {
            // Eight hex characters of a new Guid keep the device id unique in the shared device
            // log.
            string device = "dev-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var login = new LoggedInSession())
            {
                // the device cookie as the log-in sets it
                login.Context.Request.Cookies.Add(new HttpCookie("LastDevice", HttpUtility.UrlEncode(device + ",1")));

                // The arguments are the name, the OS version and the app version; the device id
                // and type come from the cookie.
                Assert.True(new WAMConnectionHandler().SendDeviceInfo("Field tablet", "14.2", "10.4.1"));

                // the device log, where WAMLogger keeps it
                string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Obnevio\Mobile\TraceLog.sqlite");
                using (var db = new System.Data.SQLite.SQLiteConnection("Data Source=" + path + ";"))
                {
                    db.Open();
                    var query = new System.Data.SQLite.SQLiteCommand("select devicename, devicetype, osversion, appversion from Devices where deviceid=@id", db);
                    // The device id is bound as a parameter, not pasted into the query text.
                    query.Parameters.AddWithValue("@id", device);
                    using (var row = query.ExecuteReader())
                    {
                        Assert.True(row.Read());
                        // The type "1" comes from the cookie's "device,1"; the other three values
                        // are the ones passed to SendDeviceInfo.
                        Assert.Equal(new[] { "Field tablet", "1", "14.2", "10.4.1" }, new[] { row.GetString(0), row.GetString(1), row.GetString(2), row.GetString(3) });
                    }
                }
            }
        }
    }
}
