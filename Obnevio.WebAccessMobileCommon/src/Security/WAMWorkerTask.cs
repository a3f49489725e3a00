using System;
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobileCommon.Util;

namespace Obnevio.WebAccessMobileCommon.Security
{
    /// <summary>
    /// A background job run for a session (an export, for example). While the job works it calls
    /// PingTask, which keeps the session's storage from expiring; the pings reach the storage at
    /// most once per interval. The start and the end of the job are traced.
    /// </summary>
    public sealed class WAMWorkerTask : IDisposable
    {
        private readonly string m_name;
        private readonly string m_sessionId;
        private readonly Token m_token;
        private readonly TimeSpan m_interval;
        private DateTime m_lastPing = DateTime.MinValue;

        public WAMWorkerTask(string name, string sessionId, Token token, int pingIntervalSeconds)
        {
            m_name = name;
            m_sessionId = sessionId;
            m_token = token;
            m_interval = TimeSpan.FromSeconds(pingIntervalSeconds);
            AppServerLogger.TraceMessage("Task started: " + m_name + " (" + m_token + ")");
            PingTask();
        }

        /// <summary>
        /// Tells that the job is still working, so the session stays alive.
        /// </summary>
        public void PingTask()
        {
            DateTime now = DateTime.UtcNow;
            if (now - m_lastPing >= m_interval)
            {
                m_lastPing = now;
                WebStorageUtil.PingSession(m_sessionId);
            }
        }

        public void Dispose()
        {
            AppServerLogger.TraceMessage("Task ended: " + m_name + " (" + m_token + ")");
        }
    }
}
