// Stands in for Obnevio.WebAccess.WebStorage.WebStorageModule (shared web library, not shipped), its
// worker-thread notes: a background thread notes the session and operation it works for, so that
// the logger can name them while the thread runs.
using System;

namespace Obnevio.WebAccess.WebStorage
{
    public static class WebStorageModule
    {
        [ThreadStatic]
        private static WorkerThreadInfo t_workerInfo;

        public static void NoteWorkerThreadInit(string sessionId, string operationName, string token)
        {
            t_workerInfo = new WorkerThreadInfo { SessionId = sessionId, OperationName = operationName, Token = token };
        }

        public static void NoteWorkerThreadEnd()
        {
            t_workerInfo = null;
        }

        /// <summary>The note of the current thread, or null outside a noted worker thread.</summary>
        public static WorkerThreadInfo GetCurrentThreadWorkerInfo()
        {
            return t_workerInfo;
        }

        public class WorkerThreadInfo
        {
            public string SessionId { get; set; }

            public string OperationName { get; set; }

            public string Token { get; set; }
        }
    }
}
