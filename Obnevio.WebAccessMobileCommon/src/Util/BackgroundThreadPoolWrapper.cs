using System;
using System.Web.Hosting;
using System.Threading;
using System.Globalization;
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobileConfig.Configurations;

namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// hosts a thread to perform instructed work until finished
    /// </summary>
    public class BackgroundThreadPoolWrapper
    {
        // this exists to be App Domain recycle aware
        CancellationTokenSource cTokenSource = new CancellationTokenSource();

        // this exists so that we can join
        AutoResetEvent arEvent = new AutoResetEvent(false);

        // this delegate is the actual work
        System.Action<CancellationToken>  m_start;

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
        public BackgroundThreadPoolWrapper(Action<CancellationToken> start, string name, Token token, string sessionId)
        {
            // The constructor runs on the calling thread, so the culture captured by Initialize is
            // the caller's (typically the request thread's), not the pool thread's.
            m_name = name;
            // A null token is replaced here so the trace lines and storage registration always
            // have a token string to show.
            m_token = token ?? Token.NewToken();
            m_start = start;
            m_sessionId = sessionId;

            // Must run in the constructor rather than in RunWrapper, because by then the code is
            // on a pool thread whose culture is unrelated to the caller's.
            Initialize();
        }
  
        /// <summary>
        /// store off any configuration
        /// </summary>
        void Initialize()
        {
            // store the value of the culture for the current thread so we can restore it
            this.m_currentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;

            // store the value of the culture for the current thread so we can restore it
            this.m_currentUICulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
        }
        
        /// <summary>
        /// delegate to be called by the thread pool, it will set up storage for SQLite and
        /// call our given method
        /// </summary>
        /// <param name="cToken"></param>
        void RunWrapper(CancellationToken cToken)
        {
            // Setup failures are logged but do not stop the work from running; the delegate then
            // runs with whatever storage and culture the pool thread already had.
            try
            {
                // For background thread, sessionId can be null to indicate that this task will
                // never do SQLite lookup
                if (m_sessionId == null)
                {
                    // Null becomes an empty string so NoteWorkerThreadInit always receives a
                    // non-null session identifier.
                    m_sessionId = "";
                }
                // so that storage requests (SQLite) are sane on this designated thread
                WebStorageModule.NoteWorkerThreadInit(m_sessionId, m_name, m_token.ToString());

                // set the culture to what it was initally set to from the web context
                System.Threading.Thread.CurrentThread.CurrentCulture = m_currentCulture;

                // set the UI culture for the current thread to what it was from the web context
                System.Threading.Thread.CurrentThread.CurrentUICulture = m_currentUICulture;

            }
            catch (Exception e)
            {
                AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical);
            }
            
            // Each phase has its own try block so a failure in the work never skips the storage
            // cleanup below.
            try
            {
                AppServerLogger.TraceMethod("Thread running: " + m_name + " (" + m_token.ToString() + ")", AppServerLogger.MethodProgress.Start);
                
                // call our function with our data
                m_start(cToken);
                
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

            // Runs after the work even when it threw, so the per-thread storage registration does
            // not linger on a reused pool thread.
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
        /// expose if we're running anymore
        /// </summary>
        public bool IsAlive 
        {
            get 
            { 
                try
                {
                    // A zero timeout only polls the event. It reports finished once the work has
                    // signalled, or after Cancel. After Join or Cancel disposes the event, the
                    // wait throws and the catch reports false.
                    if (arEvent.WaitOne(0))
                    {
                        // the successful wait consumed the signal, so put it back for later callers
                        arEvent.Set();
                        return false;
                    }
                    return true;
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
                    // Any failure to read the event, including one already disposed, is treated as
                    // not running.
                    return false;
                }
            }
        }

        /// <summary>
        /// starts the background thread to handle the conversion
        /// </summary>
        public void Start()
        {
            // queue the background task in App domain aware pool
            QueueWork(_ =>
            {
                try
                {
                    // The token argument from the host is ignored; cancellation comes only from
                    // this wrapper's own source, via Cancel or CancelAsync.
                    RunWrapper(cTokenSource.Token);
                }
                catch (Exception e)
                {
                    // this shouldn't happen
                    AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical);
                }
                finally
                {
                    try
                    {
                        // Set in finally so Join and IsAlive see completion even if RunWrapper
                        // throws.
                        arEvent.Set();
                    }
                    catch (Exception)
                    {
                        // signaling shouldn't fail
                    }
                }
            });
        }

        /// <summary>
        /// queues the work in ASP.NET's App domain aware pool; where the host has none (Mono's
        /// System.Web under fastcgi-mono-server4 refuses with InvalidOperationException), in the
        /// thread pool
        /// </summary>
        static void QueueWork(Action<CancellationToken> work)
        {
            try
            {
                HostingEnvironment.QueueBackgroundWorkItem(work);
            }
            catch (InvalidOperationException)
            {
                ThreadPool.QueueUserWorkItem(_ => work(CancellationToken.None));
            }
        }

        /// <summary>
        /// wait until the wrapper is complete
        /// </summary>
        public void Join()
        {
            try
            {
                // Blocks with no timeout; returns only once Start's worker, or Cancel, sets the
                // event.
                arEvent.WaitOne();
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
            finally
            {
                try
                {
                    // After Join the wrapper's source and event are disposed, so it cannot be
                    // started, cancelled or joined again.
                    cTokenSource.Dispose();
                    arEvent.Dispose();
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
            }
        }

        /// <summary>
        /// starts the background thread to handle the conversion
        /// </summary>
        public void StartAsync()
        {
            // queue the background task in App domain aware pool
            QueueWork(_ =>
            {
                try
                {
                    // Unlike Start, this variant disposes the token source itself when it
                    // finishes, so it is meant for callers that do not Join.
                    RunWrapper(cTokenSource.Token);
                }
                catch (Exception e)
                {
                    try
                    {
                        // this shouldn't happen
                        AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical);
                    }
                    catch (Exception)
                    {
                        // failure to log shouldn't cause another exception
                    }
                }
                finally
                {
                    try
                    {
                        arEvent.Set();
                        // Disposed only after Set, so waiters are released even if disposal
                        // throws.
                        cTokenSource.Dispose();
                    }
                    catch (Exception)
                    {
                        // signaling shouldn't fail
                    }
                }
            });
        }

        /// <summary>
        /// ask the thread to cancel and signal completion to any waiters
        /// </summary>
        public void Cancel()
        {
            try
            {
                // Cancel is signalled before Set so a waiter released by Set already sees the
                // token as cancelled.
                cTokenSource.Cancel();
                // Releases Join without waiting for the work to notice cancellation; the work may
                // still be running after this returns.
                arEvent.Set();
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
            finally
            {
                try
                {
                    // Disposal here can race with a worker still using the token or setting the
                    // event; the worker's own catch blocks swallow those failures.
                    cTokenSource.Dispose();
                    arEvent.Dispose();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// ask the thread to cancel (but no waiting)
        /// </summary>
        public void CancelAsync()
        {
            try
            {
                // Only requests cancellation; the event stays unsignalled until the work finishes.
                cTokenSource.Cancel();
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
            finally
            {
                try
                {
                    cTokenSource.Dispose();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
