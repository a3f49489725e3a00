/*
 * Accepts a batch of app logs from the client and returns the ids that were stored. The hash is
 * checked once, against the first log's Id and DeviceId joined with a fixed string, and that
 * single check admits the whole batch.
 */
using Obnevio.WebAccessMobile.Base;
using Obnevio.WebAccessMobileCommon.Util;
using System;
using System.Collections.Generic;
using System.Web.SessionState;


namespace Obnevio.WebAccessMobile.HttpHandlers
{
    public class AppLogHandler : BaseWAIHttpHandler, IRequiresSessionState, IReadOnlySessionState
    {
        /// <summary>
        /// This is the value appended to the first log's Id and DeviceId before FromTrustedClient
        /// compares the result with the supplied hash.
        /// </summary>
        private const string SHARED_SECRET = "SHARED_SECRET_PLACEHOLDER";

        [NoRepositoryParam(), WAMWebMethod()]
        public List<int> UploadAppLogs(List<AppLog> appLogs, string hash)
        {
            List<int> idsReceived = new List<int>();
            if (appLogs.Count > 0 && !String.IsNullOrEmpty(hash))
            {
                if (AppLogUtil.FromTrustedClient(appLogs[0].Id + appLogs[0].DeviceId + SHARED_SECRET, hash))
                {
                    foreach (AppLog log in appLogs)
                    {
                        if (AppLogUtil.SaveAppLog(log))
                            idsReceived.Add(log.Id);
                    }
                }
            }
            // The list is empty when no logs arrive, the hash is missing or the check fails.
            // Otherwise it holds only the ids whose save returned true.
            return idsReceived;
        }
    }
}
