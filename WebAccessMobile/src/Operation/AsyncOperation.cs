/*
 * Base machinery for long-running repository operations that run on a background thread and are
 * tracked by a GUID token. The constructor registers each operation in a process-wide in-memory
 * dictionary. When session state uses the custom DynamoDBSessionStateStore provider and the caller
 * asks for it, the operation is also stored in a global "WebOperation" web-storage dictionary, and
 * GetOperation checks memory first and then that dictionary. Start and StartAsync record the
 * repository, call PreStart under a lock, and hand RunInternal to a BackgroundThreadPoolWrapper,
 * which calls the subclass's Run. Serializable status snapshots live per session under
 * "WebStartedOperation". Flags in "CanceledTasks" and "PausedTasks" are acted on through
 * CheckIsCanceledAndCleanUp and CheckIsPausedAndCleanUp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using System.Web.Configuration;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobileCommon.Util;
using System.Collections.Concurrent;
using System.Web.Routing;
using Obnevio.WebAccessMobileCommon.Connection;
using System.Runtime.ExceptionServices;
using System.Xml.Serialization;
using System.Web.Script.Serialization;

namespace Obnevio.WebAccessMobile.Operation
{
    /// <summary>
    /// Serializable holder for one LongOperation, used as the item type of
    /// WAMAsyncOpStatusForStorage.LongOps. It starts out empty.
    /// </summary>
    [Serializable]
    public class LongOpContainer
    {
        public LongOperation LongOp;

        public LongOpContainer()
        {
            LongOp = null;
        }
    }

    /// <summary>
    /// Carries only the operation token. Subclasses such as CreateDocumentStatus add the
    /// operation-specific fields.
    /// </summary>
    public abstract class WAMAsynchronousOperationStatus
    {
        public string Token { get; private set; }

        public WAMAsynchronousOperationStatus(string token)
        {
            Token = token;
        }
    }

    /// <summary>
    /// Serializable status snapshot kept per session under "WebStartedOperation" and keyed by
    /// Token. ExtraInfo carries operation-specific detail as a string.
    /// </summary>
    [Serializable]
    public class WAMAsyncOpStatusForStorage
    {
        /// <summary>
        /// The setter is private, so the token is fixed once the snapshot is constructed.
        /// </summary>
        public string Token { get; private set; }
        public string ExtraInfo;
        /// <summary>
        /// Used by the constructor: a snapshot created at 10:00 UTC gets an ExpireTime of 10:00 UTC
        /// on the following day.
        /// </summary>
        private const int TIME_TO_EXPIRE_DAYS = 1;
        public string OperationType { get; set; }
        public int Progress { get; set; }
        public DateTime ExpireTime { get; set; }
        public string Error { get; set; }

        public List<LongOpContainer> LongOps { get; set; }

        public Obnevio.WebAccessMobileCommon.Util.Token filetoken { get; set; }

        public WAMAsyncOpStatusForStorage(string token)
        {
            Token = token;
            //When setting the time stamp, use UTC time zone so DynamoDB's ttl can be used.
            ExpireTime = DateTime.UtcNow.AddDays(TIME_TO_EXPIRE_DAYS);
        }
    }
    [Serializable]
    public abstract class WAMAsynchronousOperation : IOperationProgress
    {
        /* 
         * All these should be re-initialized when deserializing.
         */
        protected string SessionID;
        /// <summary>
        /// Not serialized, so a copy of the operation restored from storage has a null thread:
        /// IsRunning reports false and WaitUntilFinished skips the join.
        /// </summary>
        [NonSerialized]
        BackgroundThreadPoolWrapper m_bg_thread;
        protected string m_repoName;
        protected string m_device;

        /// <summary>
        /// Filled by Start and StartAsync from the session's connection manager, looked up by
        /// repository name.
        /// </summary>
        protected WAMRepository m_repo;

        /// <summary>
        /// Static, so it is shared by every operation in the process and keyed by Token. Entries
        /// are added by the constructor and removed by Cancel and CancelAsync. Finish removes only
        /// the global-storage entry.
        /// </summary>
        private static ConcurrentDictionary<string, WAMAsynchronousOperation> _startedOperations = new ConcurrentDictionary<string, WAMAsynchronousOperation>();

        public abstract WAMAsyncOpStatusForStorage StatusForStorage { get; }

        public abstract int GetProgress();

        /// <summary>
        /// Reads HttpContext.Current.Session, so it must run on a request thread that has a
        /// session.
        /// </summary>
        protected WAMAsynchronousOperation(bool shouldInsertOpToDynamoDB = false)
            : this(HttpContext.Current.Session, shouldInsertOpToDynamoDB)
        {
        }

        /// <summary>
        /// The Token must be set before InsertOperation and AddInprocStartedOperation run, because
        /// both use it as the key. Global storage is used only when all three conditions hold:
        /// custom mode, the DynamoDBSessionStateStore provider, and the flag. The in-process
        /// registration always happens.
        /// </summary>
        protected WAMAsynchronousOperation(HttpSessionState session, bool shouldInsertOpToDynamoDB)
        {
            var sessionStateSectionGroup = ((SessionStateSection)WebConfigurationManager.GetSection("system.web/sessionState"));
            //Only insert the operation if the provider is DynamoDBSessionStateStore.
            lock (this)
            {
                this.Token = System.Guid.NewGuid().ToString();
            }

            var provider = sessionStateSectionGroup.CustomProvider;
            if (sessionStateSectionGroup.Mode == SessionStateMode.Custom && provider == "DynamoDBSessionStateStore" && shouldInsertOpToDynamoDB)
            {
                InsertOperation(this);
            }
            AddInprocStartedOperation(this);
            SessionID = session.SessionID; //necessary to remove the session after the operation has been continued.
        }

        /// <summary>
        /// Reads the sessionState configuration section again on every access.
        /// </summary>
        protected SessionStateSection Config
        {
            get
            {
                var section = (SessionStateSection)WebConfigurationManager.GetSection("system.web/sessionState");
                return section;
            }
        }

        /// <summary>
        /// A double kept separately from the abstract int GetProgress, which subclasses implement
        /// on their own.
        /// </summary>
        protected double Progress { get; set; }

        #region InprocStartedOperations
        //gets an enumerator that iterates through each KeyValuePair (token, op) of the Dictionary
        public static IEnumerator<KeyValuePair<string, WAMAsynchronousOperation>> GetInprocStartedOpEnumerator()
        {
            // A ConcurrentDictionary enumerator can be used while other threads add or remove
            // entries, but it is not a fixed snapshot.
            return _startedOperations.GetEnumerator();
        }

        public static bool GetInprocStartedOperation(string token, out WAMAsynchronousOperation op)
        {
            return _startedOperations.TryGetValue(token, out op);
        }

        public static bool DeleteInprocStartedOperaton(string token, out WAMAsynchronousOperation op)
        {
            return _startedOperations.TryRemove(token, out op);
        }

        /// <summary>
        /// Fills the given dictionary, or a new one if null, with the tokens found in memory.
        /// Tokens not found are skipped. Dictionary.Add throws if ops already holds a token or
        /// tokenList repeats one.
        /// </summary>
        public static Dictionary<string, WAMAsynchronousOperation> GetInprocStartedOps(ICollection<string> tokenList, Dictionary<string, WAMAsynchronousOperation> ops)
        {
            if (ops == null)
                ops = new Dictionary<string, WAMAsynchronousOperation>();
            foreach (string token in tokenList)
            {
                WAMAsynchronousOperation inprocOp = null;
                if (_startedOperations.TryGetValue(token, out inprocOp))
                    ops.Add(token, inprocOp);
            }
            return ops;
        }
        #endregion

        /// <summary>
        /// Removes this operation's status snapshot from its own session's "WebStartedOperation"
        /// dictionary.
        /// </summary>
        public void DeleteStartedOpStatus(string token)
        {
            IDictionary<string, WAMAsyncOpStatusForStorage> startedOps = WebStorageUtil.GetWebStorage(SessionID).GetDictionary<WAMAsyncOpStatusForStorage>("WebStartedOperation", true);
            startedOps.Remove(token);
        }

        public virtual void SetProperties(string repository, ImportParameters args)
        { 
        }

        /// <summary>
        /// Static form of DeleteStartedOpStatus for callers that hold only a session id. It removes
        /// each listed token in turn.
        /// </summary>
        public static void DeleteStartedOpsStatuses(ICollection<string> tokenList, string sessionID)
        {
            IDictionary<string, WAMAsyncOpStatusForStorage> startedOps = WebStorageUtil.GetWebStorage(sessionID).GetDictionary<WAMAsyncOpStatusForStorage>("WebStartedOperation", true);
            foreach (string token in tokenList)
            {
                startedOps.Remove(token);
            }
        }

        protected static void AddInprocStartedOperation(WAMAsynchronousOperation op)
        {
            _startedOperations[op.Token] = op;
        }

        /// <summary>
        /// Adds the snapshot or replaces the existing one, so the entry under op.Token always ends
        /// up holding a freshly read StatusForStorage.
        /// </summary>
        protected void AddStartedOpStatus(WAMAsynchronousOperation op)
        {
            IDictionary<string, WAMAsyncOpStatusForStorage> startedOps = WebStorageUtil.GetWebStorage(SessionID).GetDictionary<WAMAsyncOpStatusForStorage>("WebStartedOperation", true);
            if (!startedOps.ContainsKey(op.Token))
            {
                startedOps.Add(op.Token, op.StatusForStorage);
            }
            else
            {
                startedOps[op.Token] = op.StatusForStorage;
            }
        }

        public string Token { get; protected set; }

        /// <summary>
        /// Checks the in-process dictionary first and then the global "WebOperation" storage.
        /// Returns null if the token is in neither.
        /// </summary>
        public static WAMAsynchronousOperation GetOperation(string token)
        {
            WAMAsynchronousOperation inprocOp = null;
            if (WAMAsynchronousOperation.GetInprocStartedOperation(token, out inprocOp))
            {
                return inprocOp;
            }

            IDictionary<string, WAMAsynchronousOperation> globalDictionary = WebStorageUtil.GetWebStorage("<global>").GetDictionary<WAMAsynchronousOperation>("WebOperation", true);
            if (globalDictionary.ContainsKey(token))
            {
                return globalDictionary[token];
            }
            return null;
        }

        public static WAMAsynchronousOperation GetOperation(HttpContext context)
        {
            // Takes the token from the request value named "o".
            return GetOperation(context.Request["o"]);
        }

        /// <summary>
        /// Assigning through the indexer overwrites any earlier entry with the same token.
        /// </summary>
        public static void InsertOperation(WAMAsynchronousOperation op)
        {
            IDictionary<string, WAMAsynchronousOperation> globalDictionary = WebStorageUtil.GetWebStorage("<global>").GetDictionary<WAMAsynchronousOperation>("WebOperation", true);
            globalDictionary[op.Token] = op;
        }

        protected static void RemoveOperation(WAMAsynchronousOperation op)
        {
            IDictionary<string, WAMAsynchronousOperation> globalDictionary = WebStorageUtil.GetWebStorage("<global>").GetDictionary<WAMAsynchronousOperation>("WebOperation", true);
            globalDictionary.Remove(op.Token);
        }

        /// <summary>
        /// Set by RunInternal when Run throws, and cleared by WaitUntilFinished when it rethrows
        /// the error.
        /// </summary>
        public Exception LastError { get; private set; }
        /*********************************
        * Synchronous Operations (used to replace processing of Page_Load in old WebAccess
        ********/

        /// <summary>
        /// Starts operation normally (foreground)
        /// Does NOT return control until operation is completed
        /// </summary>
        /// <param name="repoName"></param>
        public virtual void Start(string repoName)
        {
            // The lock is held while PreStart runs and the worker is launched. Finish also locks
            // this object, so a worker that finishes quickly waits until Start has released the
            // lock.
            Monitor.Enter(this);
            m_repoName = repoName;
            // Depends on HttpContext.Current, so Start must be called on the request thread.
            var session = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
            m_repo = session.ConnectionManager.GetRepositoryByName(repoName);

            try
            {
                PreStart(repoName);

                // RunInternal, not Run, is the work item, so exceptions are caught and recorded
                // instead of escaping the worker.
                m_bg_thread = new BackgroundThreadPoolWrapper(RunInternal, "AsynchronousOperation", null, session.SessionID);
                m_bg_thread.Start();
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Calls Run and catches every exception. The error is logged and stored in LastError.
        /// Outside InProc mode, if the operation was not cancelled, the session status is rewritten
        /// after the failure. The exception is not rethrown, so callers see it only through
        /// LastError or WaitUntilFinished.
        /// </summary>
        void RunInternal(CancellationToken token)
        {
            try
            {
                Run(token);
            }
            catch (Exception e)
            {
                AppServerLogger.LogException(e);
                LastError = e;
                if (Config.Mode != SessionStateMode.InProc)
                {
                    if (!this.IsCancelled)
                    {
                        UpdateOpStatus();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the last error's message, or null when no error is recorded.
        /// </summary>
        protected string GetErrorString()
        {
            if (LastError != null)
            {
                return LastError.Message;
            }

            return null;
        }

        /*****************************
        * ASynchronous Operations (run in BACKGROUND)
        ********/

        public bool IsAsync { get; set; }

        /// <summary>
        /// starts the operation on a background thread
        /// (returns control to session)
        /// </summary>
        /// <param name="repoName"></param>
        public virtual void StartAsync(string repoName)
        {
            // The status is stored before the lock is taken and before the fields below are set.
            // At that point StatusForStorage is read while IsAsync is still false and m_repoName
            // and m_repo are not yet set.
            var sessionStateSection = ((SessionStateSection)WebConfigurationManager.GetSection("system.web/sessionState"));

            //When the session provider is DynamoDBSessionStateStore, AddStartedOpStatus will add the startOps token to DynamoDB.
            var provider = sessionStateSection.CustomProvider;
            if (sessionStateSection.Mode == SessionStateMode.Custom && provider == "DynamoDBSessionStateStore")
            {
                AddStartedOpStatus(this);
            }

            Monitor.Enter(this);
            // IsAsync being true makes CheckIsCanceledAndCleanUp call CancelAsync rather than
            // Cancel.
            IsAsync = true;
            m_repoName = repoName;
            WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
            m_repo = session.ConnectionManager.GetRepositoryByName(repoName);

            try
            {

                PreStart(repoName);

                m_bg_thread = new BackgroundThreadPoolWrapper(RunInternal, "AsynchronousOperation", null, session.SessionID);
                // Uses the wrapper's StartAsync instead of the Start used by the foreground path.
                m_bg_thread.StartAsync();
            }
             finally
            {
                Monitor.Exit(this);
            }
        }

        /*****************************
        ***** COMPOSABLE PROPERTIES (all operations at least do this)****
        ********/

        public bool IsRunning
        {
            get
            {
                // False before any start, after the worker ends, and for copies restored from
                // storage, which have no thread.
                return ((m_bg_thread != null) && (m_bg_thread.IsAlive));
            }
        }

        public bool IsFinished { get; private set; }

        /// <summary>
        /// Under the lock, only the first call that finds the operation neither finished nor
        /// cancelled takes effect. It removes the global "WebOperation" entry regardless of the
        /// session provider. The in-process entry and the session status are left in place.
        /// </summary>
        protected virtual void Finish()
        {
            Monitor.Enter(this);
            try
            {
                if (!IsFinished && !IsCancelled)
                {
                    IsFinished = true;
                    // We don't need the status to be viewable anymore
                    RemoveOperation(this);
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }


        public bool IsCancelled { get; private set; }

        /// <summary>
        /// stop synchronous operation (e.g., operation called from same system thread)
        /// </summary>
        public virtual void Cancel()
        {
            // Only the first call takes effect, and only if the operation has not finished. The
            // global entry is removed only under the DynamoDBSessionStateStore provider. The
            // in-process entry is always removed, and the worker is cancelled only while it is
            // alive.
            if (!IsFinished && !IsCancelled)
            {
                this.IsCancelled = true;

                var sessionStateSection = ((SessionStateSection)WebConfigurationManager.GetSection("system.web/sessionState"));
                var provider = sessionStateSection.CustomProvider;
                if (sessionStateSection.Mode == SessionStateMode.Custom && provider == "DynamoDBSessionStateStore")
                {
                    // We don't need the status to be viewable anymore
                    RemoveOperation(this);
                }

                WAMAsynchronousOperation op = null;
                WAMAsynchronousOperation.DeleteInprocStartedOperaton(Token, out op);

                if (IsRunning)
                {
                    m_bg_thread.Cancel();
                }
            }
        }

        public virtual void Pause()
        {
            // Only sets the flag, and nothing in this class clears it. Run implementations have to
            // check IsPaused themselves.
            if (!IsFinished && !IsCancelled)
            {
                IsPaused = true;
            }
        }

        public bool IsPaused { get; private set; }

        /// <summary>
        /// cancel ASYNCHRONOUS operation (any op using StartAsync())
        /// </summary>
        public virtual void CancelAsync()
        {
            // Unlike Cancel, this removes the session status when not in InProc mode and leaves
            // the global entry alone. A KeyNotFoundException from that removal is logged and the
            // cancellation goes on. m_bg_thread is used without a null check, so StartAsync must
            // already have run.
            if (!IsFinished && !IsCancelled)
            {
                this.IsCancelled = true;

                WAMAsynchronousOperation op = null;
                WAMAsynchronousOperation.DeleteInprocStartedOperaton(Token, out op);

                if (Config.Mode != SessionStateMode.InProc)
                {
                    try
                    {
                        DeleteStartedOpStatus(this.Token);
                    }
                    catch (System.Collections.Generic.KeyNotFoundException e)
                    {
                        AppServerLogger.LogException(e);
                    }
                }

                m_bg_thread.CancelAsync();
            }
        }

        /// <summary>
        /// do not return control to session until background operation is finished
        /// </summary>
        public void WaitUntilFinished()
        {
            // If the operation was never started, this returns at once and only checks LastError.
            if (m_bg_thread != null)
            {
                m_bg_thread.Join();
            }
            if (LastError != null)
            {
                // LastError is cleared before throwing, so a second call does not throw the same
                // error again.
                Exception e = LastError;
                LastError = null;
                throw e;
            }
        }

        /// <summary>
        /// A token key in the session's "CanceledTasks" dictionary marks this operation for
        /// cancellation. The flag is removed first and then the operation cancels itself in the
        /// mode it was started with. Every exception, including one thrown by the cancel itself, is
        /// swallowed, so the caller cannot tell whether it succeeded.
        /// </summary>
        protected void CheckIsCanceledAndCleanUp()
        {
            var CToken = WebStorageUtil.GetWebStorage(this.SessionID).GetDictionary<DateTime>("CanceledTasks", true);
            try
            {
                if (CToken.ContainsKey(this.Token))
                {
                    try 
                    {
                        // A failed removal is ignored and the cancellation still goes ahead.
                        CToken.Remove(this.Token); 
                    }
                    catch(Exception){}

                    if (this.IsAsync)
                    {
                        this.CancelAsync();
                    }
                    else
                    {
                        this.Cancel();
                    }
                }
            }
            catch(Exception){}
        }

        /// <summary>
        /// Same pattern as CheckIsCanceledAndCleanUp, for the "PausedTasks" dictionary: the flag is
        /// removed, Pause is called, and all exceptions are swallowed.
        /// </summary>
        protected void CheckIsPausedAndCleanUp()
        {
            var PauseToken = WebStorageUtil.GetWebStorage(this.SessionID).GetDictionary<DateTime>("PausedTasks", true);
            try
            {
                if (PauseToken.ContainsKey(this.Token))
                {
                    try
                    {
                        PauseToken.Remove(this.Token);
                    }
                    catch (Exception) { }

                    this.Pause();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Overwrites or adds this operation's snapshot in the session dictionary through the
        /// indexer.
        /// </summary>
        protected virtual void UpdateOpStatus()
        {
            IDictionary<string, WAMAsyncOpStatusForStorage> startedOps = WebStorageUtil.GetWebStorage(SessionID).GetDictionary<WAMAsyncOpStatusForStorage>("WebStartedOperation", true);
            startedOps[Token] = StatusForStorage;
        }

        /// <summary>
        /// RunInternal never calls this overload. Only the one-argument Run is invoked by this
        /// class.
        /// </summary>
        protected virtual void Run(CancellationToken cToken, HttpSessionState session)
        {
        }

        /// <summary>
        /// The work a subclass overrides. It runs on the background thread through RunInternal and
        /// receives the wrapper's cancellation token.
        /// </summary>
        protected virtual void Run(CancellationToken cToken)
        {
        }

        /// <summary>
        /// Runs on the calling thread while the lock is held, after m_repo is set and before the
        /// worker is created.
        /// </summary>
        protected virtual void PreStart(string repoName)
        {
        }
    }
}
