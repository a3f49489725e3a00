/*
 * Web methods that let a client poll, cancel, pause and delete asynchronous operations identified
 * by tokens, plus register a pseudo operation that yields a new token. Every method that branches
 * on the session state mode reads it from configuration on each call. In InProc mode, operation
 * objects are reached in memory through WAMAsynchronousOperation. In other modes, the per-session
 * web storage dictionaries keyed by token are used instead. There, cancel and pause only record
 * the token with an expiry. Status reads go through GetStartedOpStatus, which refreshes long
 * operations, recomputes progress and rewrites the stored ExtraInfo JSON.
 */
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobile.Base;
using Obnevio.WebAccessMobile.Helper;
using Obnevio.WebAccessMobile.Operation;
using Obnevio.WebAccessMobileCommon.Util;
using static Obnevio.WebAccessMobileConfig.Configurations.WAMLoggingOptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using static Obnevio.WebAccessMobile.Operation.WAMEntryMovementOperation;
using Newtonsoft.Json;
using System.Web.Configuration;
using System.Web.SessionState;

namespace Obnevio.WebAccessMobile.HTTPHandlers
{
    /// <summary>
    /// The session marker interfaces make HttpContext.Current.Session available, and every web
    /// storage lookup below is keyed by its SessionID.
    /// </summary>
    public class TaskHandler : BaseWAIHttpHandler, IReadOnlySessionState, IRequiresSessionState
    {
        /// <summary>
        /// Status shape returned to the client; Token can only be set by a constructor, while the
        /// other four fields are copied from the stored status or left at their defaults.
        /// </summary>
        public class WAMAsyncOpStatusForClient
        {
            public string Token
            {
                get;
                private set;
            }

            public int Progress
            {
                get;
                set;
            }

            public string OperationType
            {
                get;
                set;
            }

            public string Error
            {
                get;
                set;
            }

            public string ExtraInfo
            {
                get;
                set;
            }

            public WAMAsyncOpStatusForClient(string token)
            {
                Token = token;
            }

            /// <summary>
            /// Dereferences statusForStorage directly, so a null argument throws; CancelTask and
            /// PauseTask rely on that throw to turn an unknown token into a null result.
            /// </summary>
            public WAMAsyncOpStatusForClient(WAMAsyncOpStatusForStorage statusForStorage)
            {
                Token = statusForStorage.Token;
                Progress = statusForStorage.Progress;
                OperationType = statusForStorage.OperationType;
                Error = statusForStorage.Error;
                ExtraInfo = statusForStorage.ExtraInfo;
            }
        }

        [WAMWebMethod]
        public List<WAMAsyncOpStatusForClient> GetProgresses(string repository, ICollection<string> tokenList)
        {
            List<WAMAsyncOpStatusForClient> statusList = new List<WAMAsyncOpStatusForClient>();
            var sessionStateConfig =
                (SessionStateSection)System.Web.Configuration.WebConfigurationManager
                .GetSection("system.web/sessionState");
            List<string> nonInProcStartedOpTokenList = new List<string>();

            foreach (string token in tokenList)
            {
                WAMAsynchronousOperation op = null;
                // The mode is the same for every token, so in practice either all tokens go
                // through the in-memory path or all are deferred to the single batch lookup after
                // the loop.
                if (sessionStateConfig.Mode == SessionStateMode.InProc)
                {
                    try
                    {
                        // If the lookup throws or leaves op null, the dereference on the next line
                        // fails; the catch logs at Debug and drops that token instead of failing
                        // the whole poll.
                        WAMAsynchronousOperation.GetInprocStartedOperation(token, out op);
                        WAMAsyncOpStatusForClient statusForClient = new WAMAsyncOpStatusForClient(op.StatusForStorage);
                        statusList.Add(statusForClient);
                    }
                    catch (Exception ex)
                    {
                        AppServerLogger.LogException(ex, LogLevel.Debug);
                    }
                }
                else
                {
                    nonInProcStartedOpTokenList.Add(token);
                }
            }

            if (sessionStateConfig.Mode != SessionStateMode.InProc)
            {
                try
                {
                    // Appends to the same statusList; unlike the in-memory path, any failure here
                    // is standardized and rethrown, so the caller gets no partial list.
                    GetStartedOpsStatuses(nonInProcStartedOpTokenList, statusList);
                }
                catch (Exception ex)
                {
                    throw ErrorHandler.Standardize(ex, LogLevel.Debug);
                }
            }

            return statusList;
        }

        [WAMWebMethod]
        public WAMAsyncOpStatusForClient CancelTask(string repository, string token)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, nameof(CancelTask));

            WAMAsynchronousOperation op = null;
            // The in-memory lookup runs regardless of mode, but its result is only used in the
            // InProc branch further down.
            WAMAsynchronousOperation.GetInprocStartedOperation(token, out op);

            var sessionStateConfig =
                (SessionStateSection)System.Web.Configuration.WebConfigurationManager
                .GetSection("system.web/sessionState");

            // The BriefCaseOperation entry for the token is removed in both modes, before any
            // cancellation is requested.
            IDictionary<string, BriefCaseObject> dict = WebStorageUtil.GetWebStorage(HttpContext.Current.Session.SessionID).GetDictionary<BriefCaseObject>("BriefCaseOperation", true);
            dict.Remove(token);

            if (sessionStateConfig.Mode != SessionStateMode.InProc)
            {
                /**
                 * Instead of directly cancel the operation, we add it in the canceled op list,
                 * it is the downlevel web projects' responsibility to
                 * watch on and cancel the operation for us *
                 */
                IDictionary<string, DateTime> canceledTasks = WebStorageUtil.GetWebStorage(HttpContext.Current.Session.SessionID).GetDictionary<DateTime>("CanceledTasks", true);
                try
                {
                    // An existing entry is left untouched, so repeated cancel calls do not push
                    // its expiry further out.
                    if (!canceledTasks.ContainsKey(token))
                    {
                        try
                        {
                            /*
                             * This entry cannot stay in the dictionary forever,
                             * we want to clear it up if it is becoming too old
                             * In case of some operation does not have a dedicated worker thread,
                             * one or more corresponding entries in downlevel projects will never be cleared
                             *
                             * Possibly its condition should relate to the user's timeout setting in the app
                             * but for now we are just using 1 day as a simple workaround.
                             */
                            canceledTasks[token] = DateTime.UtcNow.AddDays(1);
                        }
                        catch
                        {
                            // To avoid that this WAM task handler thread to be stuck by unforeseeable repository errors
                            // so that application tasks relied on this thread to have a result could be stuck.
                        }
                    }
                    IDictionary<string, WAMAsyncOpStatusForStorage> dictTask = WebStorageUtil.GetWebStorage(HttpContext.Current.Session.SessionID).GetDictionary<WAMAsyncOpStatusForStorage>("WebStartedOperation", true);

                    // If the token is absent from WebStartedOperation, GetStartedOpStatus returns
                    // null, the constructor throws, and the catch below turns that into a null
                    // result.
                    WAMAsyncOpStatusForClient status = new WAMAsyncOpStatusForClient(GetStartedOpStatus(token, dictTask));

                    return status;
                }
                catch
                {
                    WAMAsyncOpStatusForClient status = null;
                    return status;
                }

            }
            else
            {
                if (op != null)
                {
                    op.CancelAsync();
                    return new WAMAsyncOpStatusForClient(op.StatusForStorage);
                }
            }

            return null;
        }

        [WAMWebMethod]
        public WAMAsyncOpStatusForClient PauseTask(string repository, string token)
        {
            // Mirrors CancelTask but records the token in PausedTasks and leaves the
            // BriefCaseOperation entry in place.
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, nameof(PauseTask));

            WAMAsynchronousOperation op = null;
            WAMAsynchronousOperation.GetInprocStartedOperation(token, out op);

            var sessionStateConfig =
                (SessionStateSection)System.Web.Configuration.WebConfigurationManager
                .GetSection("system.web/sessionState");

            if (sessionStateConfig.Mode != SessionStateMode.InProc)
            {
                /**
                 * Instead of directly canceling the operation, we add it into a dictionary
                 */
                IDictionary<string, DateTime> pausedTasks = WebStorageUtil.GetWebStorage(HttpContext.Current.Session.SessionID).GetDictionary<DateTime>("PausedTasks", true);
                try
                {
                    if (!pausedTasks.ContainsKey(token))
                    {
                        try
                        {
                            // Same one-day expiry as a cancel request, and an existing entry
                            // likewise keeps its original expiry.
                            pausedTasks[token] = DateTime.UtcNow.AddDays(1);
                        }
                        catch
                        {
                            // To avoid that this WAM task handler thread to be stuck by unforeseeable repository errors
                            // so that application tasks relied on this thread to have a result could be stuck.
                        }
                    }
                    IDictionary<string, WAMAsyncOpStatusForStorage> dictTask = WebStorageUtil.GetWebStorage(HttpContext.Current.Session.SessionID).GetDictionary<WAMAsyncOpStatusForStorage>("WebStartedOperation", true);

                    WAMAsyncOpStatusForClient status = new WAMAsyncOpStatusForClient(GetStartedOpStatus(token, dictTask));

                    return status;
                }
                catch
                {
                    WAMAsyncOpStatusForClient status = null;
                    return status;
                }

            }
            else
            {
                // When no in-memory operation was found, the method falls through and returns
                // null.
                if (op != null)
                {
                    op.Pause();
                    return new WAMAsyncOpStatusForClient(op.StatusForStorage);
                }
            }

            return null;
        }

        /// <summary>
        /// Accepts a null statusList and creates one; tokens with no stored status are skipped
        /// silently, and the same list instance that was filled is returned.
        /// </summary>
        public static List<WAMAsyncOpStatusForClient> GetStartedOpsStatuses(
            ICollection<string> tokenList, List<WAMAsyncOpStatusForClient> statusList)
        {
            IDictionary<string, WAMAsyncOpStatusForStorage> dict = WebStorageUtil.GetWebStorage(HttpContext.Current.Session.SessionID).GetDictionary<WAMAsyncOpStatusForStorage>("WebStartedOperation", true);

            if (statusList == null)
            {
                statusList = new List<WAMAsyncOpStatusForClient>();
            }
            foreach (string token in tokenList)
            {
                WAMAsyncOpStatusForStorage statusStorage = GetStartedOpStatus(token, dict);

                WAMAsyncOpStatusForClient status = null;
                if (statusStorage != null)
                {
                    status = new WAMAsyncOpStatusForClient(statusStorage);
                }

                if (status != null)
                {
                    statusList.Add(status);
                }
            }

            return statusList;
        }

        /// <summary>
        /// Returns null for an unknown token; otherwise it updates the stored status object in
        /// place. It calls Refresh on open long operations, so each poll has side effects on the
        /// operations and on ExtraInfo.
        /// </summary>
        private static WAMAsyncOpStatusForStorage GetStartedOpStatus(string token, IDictionary<string, WAMAsyncOpStatusForStorage> dict)
        {
            WAMAsyncOpStatusForStorage statusStorage = null;
            if (dict.TryGetValue(token, out statusStorage))
            {
                EntryMovementStatusForStoragExtraInfo entryMovementExtraInfo = statusStorage.ExtraInfo == null ? null : JsonConvert.DeserializeObject<EntryMovementStatusForStoragExtraInfo>(statusStorage.ExtraInfo);
                // Starts true so that when the long-operation block is skipped, the completion
                // check below treats the operation as completed.
                bool isCompleted = true;
                // Progress is recomputed only when long operations exist and ExtraInfo declares a
                // nonzero LongOpsNum; otherwise the stored Progress is returned unchanged.
                if (statusStorage.LongOps != null && statusStorage.LongOps.Count > 0 && entryMovementExtraInfo != null && entryMovementExtraInfo.LongOpsNum != 0)
                {
                    statusStorage.Progress = 0;
                    var failedEntryMessages = new List<ErrorMessage>();
                    // Uninitialized operations are excluded from the divisor, which is floored at
                    // 1. Example: LongOpsNum 4 and UninitLongOp 1 give 3, so three operations at
                    // 50 percent each add Convert.ToInt32(16.67) = 17, for 51.
                    int trackedLongOpsNum = Math.Max(1, entryMovementExtraInfo.LongOpsNum - entryMovementExtraInfo.UninitLongOp);
                    bool anyRefreshed = false;
                    foreach (LongOpContainer lop in statusStorage.LongOps)
                    {
                        Obnevio.RepositoryAccess.LongOperation longOp = lop.LongOp;
                        // Closed operations are not refreshed; they still contribute their last
                        // PercentComplete and IsCompleted values below.
                        if (longOp.IsOpen)
                        {
                            longOp.Refresh();
                            anyRefreshed = true;
                            // Only operations refreshed on this call are checked for errors, so
                            // the failed lists below reflect the current poll alone and replace
                            // whatever earlier polls stored, unless no operation was refreshed.
                            if (longOp.ErrorCode != 0)
                            {
                                // Requires each container to be a LongOpEntryContainer, since the
                                // cast throws otherwise.
                                failedEntryMessages.Add(new ErrorMessage() { EntryId = ((LongOpEntryContainer)lop).EntryId, Message = ErrorHandler.GetErrorObjectMessage(ErrorHandler.GetLongOperationException(lop.LongOp)) });
                            }
                        }
                        // Completion is the AND over every container, open or closed.
                        isCompleted &= longOp.IsCompleted;
                        statusStorage.Progress += Convert.ToInt32(longOp.PercentComplete * (1.0 / trackedLongOpsNum));
                    }
                    // Per-operation rounding or a container count above the divisor can push the
                    // sum past 100. Example: six operations at 100 percent with a divisor of 6 add
                    // 17 each, giving 102, which is clamped to 100.
                    statusStorage.Progress = Math.Min(statusStorage.Progress, 100);
                    if (anyRefreshed)
                    {
                        entryMovementExtraInfo.FailedEntryIDs = failedEntryMessages.Select(m => m.EntryId).ToArray();
                        entryMovementExtraInfo.FailedMessages = failedEntryMessages.Select(m => m.Message).ToArray();
                    }
                    // ExtraInfo is reserialized on every recompute, even when nothing was
                    // refreshed and the failure lists were kept.
                    statusStorage.ExtraInfo = JsonConvert.SerializeObject(entryMovementExtraInfo);
                }

                if (entryMovementExtraInfo != null && entryMovementExtraInfo.LongOpsNum != 0)
                {
                    if (isCompleted)
                    {
                        // Only finishes once every expected operation is accounted for. Example:
                        // LongOpsNum 5 with UninitLongOp 1 needs 4 containers; with only 3, the
                        // computed progress stands even if all are complete.
                        if ((statusStorage.LongOps == null ? 0 : statusStorage.LongOps.Count) + entryMovementExtraInfo.UninitLongOp == entryMovementExtraInfo.LongOpsNum)
                        {
                            if (statusStorage.LongOps != null)
                            {
                                foreach (LongOpContainer longOpContainer in statusStorage.LongOps)
                                {
                                    // Closed operations are skipped by later refreshes, so later
                                    // polls rebuild progress from cached values and land here
                                    // again, forcing 100.
                                    longOpContainer.LongOp.Close();
                                }
                            }
                            statusStorage.Progress = 100;
                        }
                    }
                }
            }

            return statusStorage;
        }

        [WAMWebMethod]
        public void DeleteProgresses(string repository, ICollection<string> tokenList)
        {
            // Removes the in-memory operation and the BriefCaseOperation entry for each token in
            // every mode.
            foreach (string token in tokenList)
            {
                WAMAsynchronousOperation op = null;
                WAMAsynchronousOperation.DeleteInprocStartedOperaton(token, out op);

                IDictionary<string, BriefCaseObject> dict = WebStorageUtil.GetWebStorage(HttpContext.Current.Session.SessionID).GetDictionary<BriefCaseObject>("BriefCaseOperation", true);
                dict.Remove(token);
            }
            var sessionStateConfig =
                (SessionStateSection)System.Web.Configuration.WebConfigurationManager
                .GetSection("system.web/sessionState");
            // Stored statuses exist only outside InProc mode, so only then are they deleted, in
            // one batch for all tokens.
            if (sessionStateConfig.Mode != SessionStateMode.InProc)
            {
                WAMAsynchronousOperation.DeleteStartedOpsStatuses(tokenList, HttpContext.Current.Session.SessionID);
            }
        }

        [WAMWebMethod]
        public SerializableDictionary<string, object> RegisterPseudoOperation(string repository)
        {
            // The operation is started with the repository name, and only its token is handed
            // back, under the "Token" key, so the client can poll it through GetProgresses.
            PseudoOperation op = new PseudoOperation();
            op.StartAsync(repository);

            SerializableDictionary<string, object> retInfo = new SerializableDictionary<string, object>();
            retInfo["Token"] = op.Token;

            return retInfo;
        }
    }
}
