using System;
using System.Configuration;
using System.Configuration.Internal;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.SessionState;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // What a successful log-in leaves behind, reached without the licence check (which stays in
    // force: the log-in methods are not called). A request with an in-process ASP.NET session is
    // the current one; the test opens a repository session on the stand-in itself and stores it,
    // wrapped in a WAMRepository, where WAMConnectionManager's UpdateRepositoryReference stores it
    // ("WAMRepository/<repo>/<session id>" in the session's web storage), and names the
    // repository as the session's logged-in one, as LoginInternal does.
    public sealed class LoggedInSession : IDisposable
    {
        public const string RepositoryName = "Repo1";

        static LoggedInSession()
        {
            // The test process is no web host. Once System.Web starts, Mono reads the settings
            // through its web configuration, which finds neither an application path nor the test
            // assembly's App.config. So the test's output folder stands as the application, and
            // the settings are read from App.config again, as in the other tests.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            RuntimeHelpers.RunClassConstructor(typeof(HttpRuntime).TypeHandle);
            System.Reflection.FieldInfo configSystem = typeof(ConfigurationManager).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                .Single(f => f.FieldType == typeof(IInternalConfigSystem));
            configSystem.SetValue(null, Activator.CreateInstance(
                typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem"), true));
        }

        public LoggedInSession(string user = "admin", string password = "adminpass")
        {
            Response = new HttpResponse(new StringWriter());
            Context = new HttpContext(new HttpRequest("", "http://localhost/HttpHandlers/Test", ""), Response);
            var state = new HttpSessionStateContainer(Guid.NewGuid().ToString("N"), new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false);
            SessionStateUtility.AddHttpSessionStateToContext(Context, state);
            HttpContext.Current = Context;
            SessionId = state.SessionID;

            ConnectionManager = WAMConnectionManager.GetConnectionManager(Context.Session);
            RepositoryRegistration registration = ConnectionManager.GetRepositoryRegistrationByName(RepositoryName);
            Session session = WAMConnectionManager.CreateSession(new LoginCredentials { UserName = user, Password = password, Repository = RepositoryName });
            session.LogIn(user, password, registration);
            WebStorageUtil.GetWebStorage(SessionId).GetPersistedObject<WAMRepository>("WAMRepository/" + RepositoryName + "/" + SessionId).Value =
                new WAMRepository(session, registration, SessionId, null);
            WebAccessMobileSessionInfo info = WebAccessMobileSessionInfo.GetCachedSessionInfo(SessionId, false);
            info.LoggedInRepository = RepositoryName;
            info.Save();
        }

        public HttpContext Context { get; }
        public HttpResponse Response { get; }
        public string SessionId { get; }
        public WAMConnectionManager ConnectionManager { get; }

        /// <summary>The logged-in repository, found the way the handlers find it.</summary>
        public WAMRepository Repository => ConnectionManager.GetLoggedInRepository();

        public void Dispose()
        {
            WebAccessMobileSession.SessionEnded(SessionId, false);
            HttpContext.Current = null;
        }
    }

    // The job tests share the repository stand-in's data and HttpContext.Current: one at a time.
    [CollectionDefinition("Repository", DisableParallelization = true)]
    public class RepositoryCollection { }
}
