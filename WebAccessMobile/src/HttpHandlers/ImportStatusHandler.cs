/*
 * Reports the progress of page-import jobs for the calling device. Each lookup builds an
 * ImportEntryCacheID from the device id of the current HTTP request and the repository name, then
 * asks the NewDocumentPageImporter singleton for status. GetImportJobStatus narrows this to one
 * document through a job id that also carries the session. GetImportJobStatuses returns every job
 * for the device and repository. Both read HttpContext.Current, so they only work while a request
 * is being handled.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.SessionState;
using Obnevio.WebAccessMobile.Base;
using Obnevio.WebAccessMobile.ImportAppendImage;
using Obnevio.WebAccessMobile.Helper;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileCommon.Connection;
using System.ServiceModel;

namespace Obnevio.WebAccessMobile.HttpHandlers
{
    public class ImportStatusHandler : BaseWAIHttpHandler, IRequiresSessionState
    {
        public SerializableDictionary<string, object> GetImportStatus(string repository, int lfDocID)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetImportStatus");
            ImportJobID importID = GetImportJobID(lfDocID, repository);
            ImportJobStatus importJobStatus = NewDocumentPageImporter.Instance.GetImportJobStatus(importID);

            // When no status is found for the job, the caller gets null rather than an empty
            // dictionary.
            if (importJobStatus != null)
            {
                return importJobStatus.ToSerializableDictionary;
            }

            return null;
        }

        [WAMWebMethod]
        public SerializableDictionary<string, SerializableDictionary<string, object>> GetImportJobStatuses(string repository)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetImportJobStatuses");

            string sid = WAMConnectionManager.GetDeviceId(HttpContext.Current.Request);
            ImportEntryCacheID cacheID = new ImportEntryCacheID(sid, repository);
            Dictionary<int, ImportJobStatus> importJobStatuses = NewDocumentPageImporter.Instance.GetImportJobStatuses(cacheID, sid);
            SerializableDictionary<string, SerializableDictionary<string, object>> returnJobStatuses
                = new SerializableDictionary<string, SerializableDictionary<string, object>>();

            // Integer document ids become string keys, so document 42 is returned under "42".
            foreach (int key in importJobStatuses.Keys)
            {
                returnJobStatuses.Add(key.ToString(), importJobStatuses[key].ToSerializableDictionary);
            }

            return returnJobStatuses;
        }

        public bool Clear(string repository, int lfDocID)
        {
            return true;
        }

        /// <summary>
        /// The token is the document id; combined with device, repository and session, it
        /// identifies one import job.
        /// </summary>
        private ImportJobID GetImportJobID(int token, string repo)
        {
            ImportEntryCacheID cacheID
                = new ImportEntryCacheID(WAMConnectionManager.GetDeviceId(HttpContext.Current.Request), repo);
            
            return new ImportJobID(cacheID, token, HttpContext.Current.Session);
        }
    }
}
