using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using AppServerLogger = Obnevio.WebAccessMobileCommon.Util.AppServerLogger;
using Obnevio.WebAccessMobile.Operation;
using Prometheus;
using System.Web;
using System.Web.Http;
using Obnevio.WebAccessMobileConfig.Util;
using Obnevio.WebAccessMobile.Connection;
using System.IO.Compression;
using Obnevio.WebAccessMobileCommon.UserSettings;
using System.Dynamic;
using System.Web.Security;
using System.Web.UI;
using Obnevio.WebAccess.WebStorage;
using System.Linq;
using Logging = Obnevio.WebAccessMobileConfig.Configurations;

namespace Obnevio.WebAccessMobile
{
    public class Global : HttpApplication
    {
        // Application Events

        // Called once, when Application pool is started or worker process is recycled
        // Session is still null at this stage
        // Initialize application level objects here

        internal static TimerWrapper ExpireSessionsTimer;
        internal static TimerWrapper CleanupExpiredSessionsTimer;
        internal static TimerWrapper PingSessionsTimer;

        // A timer to determine when logs should be deleted
        internal static TimerWrapper DeleteOldLogsTimer;

        // Internal timer for checking for old asyn operation objects
        internal static TimerWrapper CleanupOperationTimer;

        // Internal timer for checking for old inproc asyn operation objects
        internal static TimerWrapper CleanupInprocOperationTimer;

        // Internal timer for checking for old file objects
        internal static TimerWrapper CleanupFilesTimer;

        // Timer for uploading logs.
        internal static TimerWrapper UploadLogsTimer;

        // Timer for delete old logs made by the new logging framework.
        internal static TimerWrapper DeleteOldAppLogsTimer;


        protected void Application_Start(Object sender, EventArgs e)
        {
            // default Prometheus AspNet endpoint is at /metrics
            AspNetMetricServer.RegisterRoutes(GlobalConfiguration.Configuration);

            // set security protocol for .NET 4.0
            System.Net.ServicePointManager.SecurityProtocol |=
                SecurityProtocolType.Tls11 |
                SecurityProtocolType.Tls12;

            AppServerLogger.Log.Starting(); // Log start after logger is started.
            WebAccessMobileCommon.License.SetRequiredVersion(8, 2);

            try
            {
                Logging.IWAMLoggingOptions loggingOptions = ((Logging.IConfiguration)Obnevio.WebAccessMobileConfig.Configuration.Instance.GetConfiguration()).WAMLoggingOptions;
                if (loggingOptions.RepositoryAccessTracingEnabled && !string.IsNullOrEmpty(loggingOptions.RepositoryAccessTracePath))
                {
                    // The tracer is shut down before it is initialized, so a restart never leaves
                    // a second tracer open; the tracer writes to "MobileRA" in the trace folder.
                    MethodTracer.ShutdownMethodTracer();
                    MethodTracer.InitializeMethodTracer(Path.Combine(loggingOptions.RepositoryAccessTracePath, "MobileRA"));
                }
                else
                {
                    MethodTracer.ShutdownMethodTracer();
                }
            }
            catch (Exception ex)
            {
                // A failure in trace setup is only logged, so startup goes on without tracing.
                AppServerLogger.LogException(ex);
            }

            WAMInstanceManager.Initialize();

            // Decide what intervals to have for the various timers
            Random rand = new Random();


            // Each due time adds 0 to 29 random seconds to its base, so timers on several servers
            // or after a recycle do not all fire together; for example, 60 + 17 gives a first run
            // after 77 seconds.
            TimeSpan connectionDueTime = TimeSpan.FromSeconds(60 + (rand.Next() % 30));

            TimeSpan expireSessionsDueTime = TimeSpan.FromSeconds(30 + (rand.Next() % 30));
            TimeSpan expireSessionsTimerPeriod =
                TimeSpan.FromMinutes(WebServerUtil.GetWebConfigInt("ExpireSessionsTimerPeriodMinutes", 5, 1));

            TimeSpan cleanupSessionsTimerPeriod =
                TimeSpan.FromMinutes(WebServerUtil.GetWebConfigInt("CleanupExpiredSessionsTimerPeriodMinutes", 15, 1));

            TimeSpan pingSessionsDueTime = TimeSpan.FromSeconds(90 + (rand.Next() % 30));
            TimeSpan pingSessionsTimerPeriod =
                TimeSpan.FromSeconds(WebServerUtil.GetWebConfigInt("PingSessionsTimerPeriodSeconds", 60, 1));

            // This timer will be used to determine when to run the log deleting *process*
            // In this case, we're running the process every 12 hours.
            TimeSpan deleteOldLogsDueTime = TimeSpan.FromSeconds(120 + (rand.Next() % 30));
            TimeSpan deleteOldLogsTimerPeriod =
                TimeSpan.FromHours(WebServerUtil.GetWebConfigInt("DeleteOldLogsTimerPeriodHours", 12, 1));

            TimeSpan uploadLogsDueTime = TimeSpan.FromSeconds(30 + (rand.Next() % 30));
            TimeSpan uploadLogsTimerPeriod =
                TimeSpan.FromMinutes(WebServerUtil.GetWebConfigInt("UploadLogsTimerPeriodMinutes", 10, 1));

            // Whatever the configured value, these periods are held within the bounds passed here:
            // operation cleanup runs every 1 to 7 days, and file cleanup every 1 to 60 minutes.
            TimeSpan cleanupOperationStatusPeriod = TimeSpan.FromDays(WebServerUtil.GetWebConfigInt("CleanupOperationStatusPeriod", 1, 1, 7));
            TimeSpan cleanupFilesPeriod = TimeSpan.FromMinutes(WebServerUtil.GetWebConfigInt("CleanupFilesPeriodMinutes", 5, 1, 60));

            TimeSpan cleanupOperationStatusDueTime = TimeSpan.FromSeconds(210 + (rand.Next() % 30));
            TimeSpan cleanupInprocOperationStatusDueTime = TimeSpan.FromSeconds(240 + (rand.Next() % 30));
            // The in-process operation cleanup reads the same setting as the operation cleanup, so
            // both always share one period and differ only in due time.
            TimeSpan cleanupInprocOperationStatusPeriod = TimeSpan.FromDays(WebServerUtil.GetWebConfigInt("CleanupOperationStatusPeriod", 1, 1, 7));

            TimeSpan cleanupFilesDueTime = TimeSpan.FromSeconds(30 + (rand.Next() % 30));

            TimeSpan deleteOldAppLogsDueTime = TimeSpan.FromSeconds(120 + (rand.Next() % 30));
            // Application log deletion runs every 5 to 40 days, 30 by default, starting about 2
            // minutes after startup.
            TimeSpan deleteOldAppLogsTimerPeriod =
                                TimeSpan.FromDays(WebServerUtil.GetWebConfigInt("DeleteOldAppLogsTimerPeriodDays", 30, 5, 40));

            // The session timers, and the log upload timer with cloud file storage, run only in
            // persistent storage mode; the timers below always run.
            if (WebStorageUtil.PersistentStorageMode())
            {
                // Timers are static, so a second Application_Start in the same process only
                // reschedules the existing timers rather than creating duplicates.
                if (ExpireSessionsTimer == null) // Timers do not exist
                {
                    ExpireSessionsTimer = new TimerWrapper(ExpireSessionsCallback, null, expireSessionsDueTime, expireSessionsTimerPeriod, "ExpireSessionsTimer");
                }
                else // Just change the intervals
                {
                    ExpireSessionsTimer.Timer.Change(expireSessionsDueTime, expireSessionsTimerPeriod);
                }

                if (CleanupExpiredSessionsTimer == null) // Timers do not exist
                {
                    CleanupExpiredSessionsTimer = new TimerWrapper(CleanupExpiredSessionsCallback, null, connectionDueTime, cleanupSessionsTimerPeriod, "CleanupExpiredSessionsTimer");
                }
                else // Just change the intervals
                {
                    CleanupExpiredSessionsTimer.Timer.Change(connectionDueTime, cleanupSessionsTimerPeriod);
                }


                if (PingSessionsTimer == null) // Timers do not exist
                {
                    PingSessionsTimer = new TimerWrapper(PingSessionsCallback, null, pingSessionsDueTime, pingSessionsTimerPeriod, "PingSessionsTimer");
                }
                else // Just change the intervals
                {
                    PingSessionsTimer.Timer.Change(pingSessionsDueTime, pingSessionsTimerPeriod);
                }
                
                if (StringUtil.GetBooleanValue(ConfigurationManager.AppSettings["UseCloudFileStorage"], false))
                {
                    if (UploadLogsTimer == null)
                    {
                        UploadLogsTimer = new TimerWrapper(UploadLogsCallback, null, uploadLogsDueTime, uploadLogsTimerPeriod, "UploadLogsTimer");
                    }
                    else
                    {
                        UploadLogsTimer.Timer.Change(uploadLogsDueTime, uploadLogsTimerPeriod);
                    }
                }
            }

            if (DeleteOldLogsTimer == null) // Timers do not exist
            {
                DeleteOldLogsTimer = new TimerWrapper(DeleteOldLogsCallback, null, deleteOldLogsDueTime, deleteOldLogsTimerPeriod, "DeleteOldLogsTimer");
            }
            else // Just change the intervals
            {
                DeleteOldLogsTimer.Timer.Change(deleteOldLogsDueTime, deleteOldLogsTimerPeriod);
            }

            if (CleanupOperationTimer == null)
            {
                CleanupOperationTimer = new TimerWrapper(CleanupOperationCallback, null, cleanupOperationStatusDueTime, cleanupOperationStatusPeriod, "CleanupOperationTimer");
            }
            else
            {
                CleanupOperationTimer.Timer.Change(cleanupOperationStatusDueTime, cleanupOperationStatusPeriod);
            }

            if (CleanupInprocOperationTimer == null)
            {
                CleanupInprocOperationTimer = new TimerWrapper(CleanupInprocOperationCallback, null,
                                                        cleanupInprocOperationStatusDueTime, cleanupInprocOperationStatusPeriod, "CleanupInprocOperationTimer");
            }
            else
            {
                CleanupInprocOperationTimer.Timer.Change(cleanupInprocOperationStatusDueTime, cleanupInprocOperationStatusPeriod);
            }

            if (CleanupFilesTimer == null)
            {
                CleanupFilesTimer = new TimerWrapper(CleanupFilesCallback, null, cleanupFilesDueTime, cleanupFilesPeriod, "CleanupFilesTimer");
            }
            else
            {
                CleanupFilesTimer.Timer.Change(cleanupFilesDueTime, cleanupFilesPeriod);
            }

            if (DeleteOldAppLogsTimer == null) // Timers do not exist
            {
                DeleteOldAppLogsTimer = new TimerWrapper(DeleteOldAppLogsCallback, null, deleteOldAppLogsDueTime, deleteOldAppLogsTimerPeriod, "DeleteOldAppLogsTimer");
            }
            else // Just change the intervals
            {
                DeleteOldAppLogsTimer.Timer.Change(deleteOldAppLogsDueTime, deleteOldAppLogsTimerPeriod);
            }
          
            Aspose.Pdf.License licensePdf = new Aspose.Pdf.License();
            // The license is loaded by a plain file name with Embedded set afterwards, so this
            // depends on how the Aspose library resolves that name.
            licensePdf.SetLicense(@"WebAccessMobile.Aspose.Total.lic");
            licensePdf.Embedded = true;

            // Upload state is loaded from SQL after all timers exist, and the log marks the app as
            // started only after that.
            WAMUploadManager.LoadFileFromSql();
            AppServerLogger.Log.Started();
        }

        static void CleanupInprocOperationCallback(object state)
        {
            try
            {
                // Each timer callback catches and logs everything so that one failed run is not
                // thrown on the timer thread and the next period still runs.
                OperationCleaner.CleanupInprocCallback();
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
            }
        }

        static void CleanupOperationCallback(object state)
        {
            try
            {
                OperationCleaner.CleanupOperationCallback();
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
            }
        }

        static void ExpireSessionsCallback(object state)
        {
            try
            {
                WebStorageUtil.ExpireSessions();
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
            }

            try
            {
                // Cached sessions are flushed even when expiring sessions fails, because each step
                // has its own try block.
                WebAccessMobileSessionInfo.FlushCachedSessions();
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
            }
        }

        static void CleanupExpiredSessionsCallback(object state)
        {
            try
            {
                WebStorageUtil.CleanupExpiredSessions();
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
            }
        }

        static void PingSessionsCallback(object state)
        {
            try
            {
                // The storage mode is checked again on every tick, because the timer itself is
                // created only when persistent mode was on at startup.
                if (WebStorageUtil.PersistentStorageMode())
                {
                    WebStorageUtil.UpdateSessionTimeouts();
                }
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
            }
        }

        static void DeleteOldLogsCallback(object state)
        {
            try
            {
                AppServerLogger.DeleteOldLogs();
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
            }
        }

        static void CleanupFilesCallback(object state)
        {
            //no return value to indicate whether client uploaded file referred in convert path is successfully converted or not
            try
            {
                WAMUploadManager.Cleanup();
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
            }

            try
            {
                TempFileManager.Cleanup();
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
            }

            try
            {
                // The repository cache keeps entries 60 minutes by default, or 20 in cloud mode;
                // a configured value cannot go below 10 minutes.
                int repoCacheMaxAgeInt = 60;
                if (OperationMode.Mode == Mode.Cloud)
                {
                    repoCacheMaxAgeInt = 20;
                }

                TimeSpan repoCacheMaxAge = TimeSpan.FromMinutes(WebServerUtil.GetWebConfigInt("RepositoryCacheManagerMaxAgeMinutes", repoCacheMaxAgeInt, 10));
                WAMRepository.TrimCache(repoCacheMaxAge);

            }
            catch (Exception ex)
            {
                // A failure to trim the cache is logged as important, unlike the other cleanup
                // steps.
                AppServerLogger.LogImportantException(ex);
            }

        }

        protected void Session_Start(Object sender, EventArgs e)
        {
            AppServerLogger.LogClientStats();
            // Reading the session info here with the flag set to false registers the new session
            // in the cache; the result itself is not used.
            WebAccessMobileSessionInfo sessionInfo = WebAccessMobileSessionInfo.GetCachedSessionInfo(HttpContext.Current.Session.SessionID, false);
        }

        protected void Application_BeginRequest(Object sender, EventArgs e)
        {
            bool isOldIE = Request.Browser.Browser == "InternetExplorer" || Request.Browser.Browser == "IE";
            // Any user agent containing "edge" is redirected, matched case-insensitively through
            // the lowercasing.
            bool isOldEdge = HttpContext.Current.Request.UserAgent != null && HttpContext.Current.Request.UserAgent.ToLower().Contains("edge"); // For a block to older Edge (v. 25-41), with a nasty rendering bug: 39046
            if (isOldIE || isOldEdge)
            {
                // Rewriting the path serves the unsupported-browser page under the requested URL
                // instead of sending a redirect.
                Context.RewritePath("~/UnsupportedBrowser.html");
            }
        }

        protected void Application_AuthenticateRequest(Object sender, EventArgs e)
        {
        }

        protected void Application_Error(Object sender, EventArgs e)
        {
            // Code that runs when an unhandled error occurs
        }

        protected void Session_End(Object sender, EventArgs e)
        {
            // This event is only raised for in-process session state; other callers can use
            // CleanUpSession directly.
            CleanUpSession(Session.SessionID);
        }

        // Code that runs when a session ends. 
        // Note: The Session_End event is raised only when the sessionstate mode
        // is set to InProc in the Web.config file. If session mode is set to StateServer 
        // or SQLServer, the event is not raised.
        public static void CleanUpSession(string sessionId)
        {
            try
            {
                // Each cleanup step has its own try block, so one failure does not stop the later
                // steps from releasing the session's caches and storage.
                AppServerLogger.TraceMessage("Session_End " + sessionId);
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
            }

            try
            {
                WAMConnectionManager.ClearLoggedinRepositoryCache(sessionId);
                LocalCacheManager.Instance.ClearCache(sessionId);
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
            }

            try
            {
                WebAccessMobileSession.SessionEnded(sessionId, false);
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
            }

            try
            {
                WebStorageUtil.ClearSessionInProcStorage(sessionId);
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
            }
        }

        static void UploadLogsCallback(object state)
        {
            try
            {
                AppServerLogger.UploadLogs();
            }
            catch (FileLoadException)
            {
                // A FileLoadException stops log uploading for good: the timer is disposed and
                // cleared until the next Application_Start creates it again.
                UploadLogsTimer.Dispose();
                UploadLogsTimer = null;
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
            }
        }


        static void DeleteOldAppLogsCallback(object state)
        {
            try
            {
                AppLogUtil.DeleteOldAppLogs();
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
            }
        }

        protected void Application_End(Object sender, EventArgs e)
        {
            // Code that runs on application shutdown
            AppServerLogger.Log.Stopping();
            // Sessions are logged out before the timers are disposed.
            WebAccessMobileSession.LogoutSessions();
            TimerWrapper.DisposeAll();
            AppServerLogger.Log.Stopping();
        }

        /// <summary>
        /// Set's the cultureString for the current thread.
        /// </summary>
        /// <param name="cultureString">A cultureString(Usually attained by the user's HttpContext.Current.Request)</param>
        public static void SetThreadCulture(string cultureString)
        {
            // .NET handles some Chinese Simplified and Chinese Trad variants different than other variants, so handle these cases explicitly
            if (cultureString.Equals("zh-CHS", StringComparison.CurrentCultureIgnoreCase))
            {
                // The neutral Chinese tags "zh-CHS" and "zh-CHT" are mapped to the specific
                // cultures "zh-CN" and "zh-HK".
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("zh-CN");
            }
            else if (cultureString.Equals("zh-CHT", StringComparison.CurrentCultureIgnoreCase))
            {
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("zh-HK");
            }
            else
            {
                try
                {
                    Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(cultureString);
                }
                catch (Exception)
                {
                    // If we're not able to set the culture based on the regional variant,
                    // then try setting it based off of just the first 2 letters.
                    if (cultureString.Length > 2)
                    {
                        // For example, "en-XX" falls back to "en". Tags of two letters or fewer
                        // keep the previous culture, and an exception from this second attempt is
                        // not caught.
                        Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(cultureString.Substring(0, 2));
                    }
                }
            }

            // Formatting follows the UI culture, so dates and numbers match the chosen language.
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture;
        }

        /// <summary>
        /// determines languages to set for current thread.  This event occurs AFTER a
        /// request is sent to the .aspx, etc.
        /// </summary>
        public void Application_PostRequestHandlerExecute(object sender, EventArgs e)
        {
            if (HttpContext.Current.Request.UserAgent != null &&
                HttpContext.Current.Session != null &&
                !HttpContext.Current.Request.UserAgent.Contains("LFMobile"))
            {
                // The cookie is rewritten only when the session language differs from it, which
                // keeps the language for 30 days across sessions. Requests whose user agent
                // contains "LFMobile" are skipped here.
                string sessionLanguage = (string)Session["SessionLanguage"];

                if (!string.IsNullOrEmpty(sessionLanguage))
                {
                    HttpCookie cookie = Request.Cookies.Get("Language");
                    if (cookie == null || cookie.Value != sessionLanguage)
                    {
                        cookie = HttpCookieFactory.GetCookie(Request, "Language", sessionLanguage);
                        cookie.Expires = DateTime.Now.AddDays(30); // Set expiration period for this cookie.
                        Response.SetCookie(cookie);
                    }
                }

                WAMUploadManager.DelayedDelete();
            }
        }

        /// <summary>
        /// determines language to set for current thread.  This is where the first language 
        /// the user prefers (would be listed first in the Accept-Language headers of the request)
        /// is determined.
        /// </summary>
        public void Application_PreRequestHandlerExecute(object sender, EventArgs e)
        {
            // Aspose does not support pt-BR.
            if (System.Globalization.CultureInfo.CurrentCulture.Parent.Name.ToLower().Contains("pt"))
            {
                // Any Portuguese culture becomes pt-BR, before the session or cookie language is
                // applied. A session or cookie language set afterwards replaces it.
                SetThreadCulture("pt-BR");
            }

            if (HttpContext.Current.Request.UserAgent != null &&
                !HttpContext.Current.Request.UserAgent.Contains("LFMobile") &&
                HttpContext.Current.Session != null)
            {
                if (Session["SessionLanguage"] != null)
                {
                    SetThreadCulture((string)Session["SessionLanguage"]);
                    // The session language takes precedence, and the cookie is read only to fill
                    // an empty session language.
                    return;
                }
                HttpCookie myCookie = Request.Cookies.Get("Language");
                if (myCookie != null)
                {
                    string cookieLanguage = myCookie.Value;
                    Session["SessionLanguage"] = cookieLanguage;
                    SetThreadCulture(cookieLanguage);
                }
            }
        }
    }
}
