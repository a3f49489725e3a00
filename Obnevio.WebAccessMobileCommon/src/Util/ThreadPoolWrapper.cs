using System;
using System.Threading;
using Obnevio.WebAccess.WebStorage;
using System.Globalization;
using Obnevio.WebAccessMobileConfig.Configurations;

namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// starts a task w/ specified data on a thread from the ThreadPool
    /// </summary>
    public class ThreadPoolWrapper
    {
        // this delegate is the actual work
        WaitCallback m_start;

        // keep track of the name that was given to this to make debugging easier
        string m_name;

        // keep track of the session this is running under
        string m_sessionId;

        // keep track of the token (each thread gets a token)
        Token m_token;

        // store the original culture for this thread
        CultureInfo m_currentCulture;

        // store the original UI culture for this thread
        CultureInfo m_currentUICulture;

        /// <summary>
        /// start an thread with the given name and session identifier
        /// </summary>
        public ThreadPoolWrapper(WaitCallback start, string name, Token token, string sessionId)
        {
            // Same setup as the background wrapper, but work goes to the plain ThreadPool, so
            // there is no completion event, cancellation or join.
            m_name = name;
            // A null token is replaced so the storage registration and traces always show a token.
            m_token = token ?? Token.NewToken();
            m_start = start;
            m_sessionId = sessionId;

            // Captures the caller's culture now, while still on the calling thread.
            Initialize();
        }

        /// <summary>
        /// store off any configuration
        /// </summary>
        void Initialize()
        {
            // store the value of the culture for the current thread so we can restore it
            m_currentCulture = Thread.CurrentThread.CurrentCulture;
            
            // store the value of the culture for the current thread so we can restore it
            m_currentUICulture = Thread.CurrentThread.CurrentUICulture;
        }

        /// <summary>
        /// delegate to be called by the thread pool, it will set up storage for SQLite and
        /// call our given method
        /// </summary>
        /// <param name="data"></param>
        void RunWrapper(object data)
        {
            // Setup errors are logged and the work still runs.
            try
            {
                // For background thread, sessionId can be null to indicate that this task will
                // never do SQLite lookup
                if (m_sessionId == null)
                {
                    // An empty string stands for a null session so the storage call never gets
                    // null.
                    m_sessionId = "";
                }
                 //so that storage requests (SQLite) are sane on this designated thread
                WebStorageModule.NoteWorkerThreadInit(m_sessionId, m_name, m_token.ToString());

                // set the culture to what it was initally set to from the web context
                Thread.CurrentThread.CurrentCulture = m_currentCulture;

                // set the UI culture for the current thread to what it was from the web context
                Thread.CurrentThread.CurrentUICulture = m_currentUICulture;

            }
            catch (Exception e)
            {
                AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical);
            }

            // Exceptions from the work are caught and logged here so they never escape onto the
            // pool thread.
            try
            {
                AppServerLogger.TraceMethod("Thread running: " + m_name + " (" + m_token.ToString() + ")", AppServerLogger.MethodProgress.Start);
                
                // call our function with our data
                m_start(data);
                
                AppServerLogger.TraceMethod("Thread complete: " + m_name + " (" + m_token.ToString() + ")", AppServerLogger.MethodProgress.End);
            }
            catch (Exception e)
            {
                try
                {
                    AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical);
                }
                catch (Exception)
                {
                    // failure to log shouldn't cause another exception
                }
            }

            // Cleanup always runs after the work, so a reused pool thread does not keep this
            // task's storage registration.
            try
            {
                // do any cleanup (close down the SQLite handle)
                WebStorageModule.NoteWorkerThreadEnd();
            }
            catch (Exception e)
            {
                AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical);
            }

            
        }

        /// <summary>
        /// starts the background thread to handle the conversion
        /// </summary>
        public void Start()
        {
            // The callback receives null as its data.
            Start(null);
        }

        /// <summary>
        /// starts the background thread to handle the conversion
        /// </summary>
        public void Start(object data)
        {
            // start
            ThreadPool.QueueUserWorkItem(RunWrapper, data);
        }

    }
}
