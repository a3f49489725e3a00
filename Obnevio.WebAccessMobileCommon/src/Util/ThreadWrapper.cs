/*
 * Runs a caller's delegate on a new named thread that takes the creating thread's culture, and
 * registers that thread with WebStorageModule under a session id and a fresh token before the
 * delegate runs. The thread is unregistered afterwards. Either constructor stores one delegate and
 * calls Initialize, which builds the thread but does not start it, so Start must follow.
 * Registration, the delegate and unregistration each sit in their own try block, so a failure in
 * one is logged and the next still runs.
 */
namespace Obnevio.WebAccessMobileCommon.Util
{
    using Obnevio.WebAccess.WebStorage;
    using Obnevio.WebAccessMobileConfig.Configurations;
    using System;
    using System.Threading;
    using System.Web;

    public class ThreadWrapper
    {
        private ParameterizedThreadStart m_start1;
        private ThreadStart m_start2;
        private string m_name;
        private string m_sessionId;
        private Token m_token;
        private Thread thread;

        public ThreadWrapper(ParameterizedThreadStart start, string name, string sessionId)
        {
            m_name = name;
            m_start1 = start;
            m_sessionId = sessionId;
            Initialize();
        }

        public ThreadWrapper(ThreadStart start, string name, string sessionId)
        {
            m_name = name;
            m_start2 = start;
            m_sessionId = sessionId;
            Initialize();

        }

        private void Initialize()
        {
            // Each wrapper gets its own token, which RunWrapper passes as text when it registers
            // the worker.
            m_token = Token.NewToken();
            thread = new Thread(RunWrapper);
            thread.Name = m_name;
            // The callee may change the thread's culture because there may be multiple users
            // sharing the same appserver instance.
            thread.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            thread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
        }

        private void RunWrapper(Object data)
        {
            try
            {
                // A null session id is turned into an empty string before it is passed on for
                // registration.
                if (m_sessionId == null)
                    m_sessionId = "";
                WebStorageModule.NoteWorkerThreadInit(m_sessionId, m_name, m_token.ToString());
            }
            catch (Exception e)
            {
                AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Generic);
            }

            try
            {
                AppServerLogger.TraceMethod("Thread running: " + m_name, AppServerLogger.MethodProgress.Start, "RunWrapper");

                // Only one of the two delegates is set, depending on which constructor ran. Start
                // supplies no argument, so data reaches m_start1 as null.
                if (m_start1 != null)
                    m_start1.Invoke(data);
                else
                    m_start2.Invoke();

                AppServerLogger.TraceMethod("Thread complete: " + m_name, AppServerLogger.MethodProgress.End, "RunWrapper");
                // The thread is released only after a normal finish; after that, the properties
                // below report defaults and Abort does nothing. If the delegate threw, the
                // reference is kept.
                thread = null;
            }
            catch (Exception e)
            {
                // A failure while logging is swallowed here, so the end-of-thread note below still
                // runs.
                try
                {
                    AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Generic);
                }
                catch (Exception) { }
            }

            try
            {
                // This runs whether or not the delegate threw, because the catch above does not
                // rethrow.
                WebStorageModule.NoteWorkerThreadEnd();
            }
            catch (Exception e)
            {
                AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Generic);
            }
        }


        /// <summary>
        /// Starts the thread.
        /// </summary>
        public void Start()
        {
            // Call this once, before the delegate finishes, because a normal finish sets thread to
            // null.
            thread.Start();
        }

        /// <summary>
        /// Determines whether the thread is alive.
        /// </summary>
        public bool IsAlive
        {
            get { return (thread != null) && thread.IsAlive; }
        }

        /// <summary>
        /// Gets or sets whether the thread runs in the background.
        /// </summary>
        public bool IsBackground
        {
            get { return (thread != null) && thread.IsBackground; }
            set { if (thread != null) thread.IsBackground = value; }
        }

        /// <summary>
        /// Gets or sets the thread priority.
        /// </summary>
        public ThreadPriority Priority
        {
            // Returns Normal when no thread is held.
            get { return thread != null ? thread.Priority : ThreadPriority.Normal; }
            set { if (thread != null) thread.Priority = value; }
        }

        /// <summary>
        /// Aborts the thread.
        /// </summary>
        public void Abort()
        {
            if (thread != null)
            {
                thread.Abort();
            }
        }

    }
}
