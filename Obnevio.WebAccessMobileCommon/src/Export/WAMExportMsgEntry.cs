/*
 * Runs one MSG export inside a worker task. It marks the export as EXPORTING and checks export
 * rights for the requested ids. It stops as FAILED if the export was canceled. Otherwise it makes
 * sure the Outlook writer has created its file and registers that path as temporary, then sets the
 * download name, extension and MIME type and marks the export EXPORTED. Each state change is saved
 * with SaveState, and any exception ends as FAILED with a standardized message.
 */
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Security;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobileResources;
using System;

namespace Obnevio.WebAccessMobileCommon.Export
{
    /// <summary>
    /// Class to export entries to an MSG file
    /// </summary>
    [Serializable]
    public class WAMExportMsgEntry : WAMExportEntry
    {
        /// <summary>
        /// Intialize a new <see cref="WAMExportMsgEntry"/>
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="token"></param>
        public WAMExportMsgEntry(string sessionId, Token token) : base(sessionId, token) { }

        /// <summary>
        /// Export the entries to an MSG file through the given <see cref="OutlookWriter"/>
        /// </summary>
        /// <param name="arguments"></param>
        /// <param name="outlookWriter"></param>
        public void StartExportFunc(WAMExportEntryArgs arguments, OutlookWriter outlookWriter)
        {
            // The using block disposes the worker task on every exit path, including the early
            // cancel return and the catch.
            using (WAMWorkerTask task = new WAMWorkerTask("WAMExportMsgEntry", m_sessionId, m_token, 30))
            {
                try
                {
                    //1. start export
                    Status.State = WAMExportState.EXPORTING;
                    // EXPORTING is saved before the rights check, so a failure below moves the
                    // stored state from EXPORTING to FAILED.
                    SaveState();

                    Session session = arguments.Session;
                    string[] ids = arguments.Ids;

                    // Check export rights on entries
                    if (!SecurityUtil.CalculateAllowExport(session, ids))
                    {
                        // Caught below, so a missing right ends as FAILED with this text as
                        // FailMsg.
                        throw new Exception(StringTable.GetString("NO_EXPORT_RIGHTS_EXCEPTION"));
                    }

                    // Cancellation is checked only here, after the rights check; this path saves
                    // FAILED without setting FailMsg.
                    if (IsCanceled())
                    {
                        m_status.State = WAMExportState.FAILED;
                        SaveState();
                        return;
                    }
                    task.PingTask();

                    // A writer that already has its file is reused as is; in both cases its
                    // FilePath becomes the export file.
                    if (!outlookWriter.Created)
                    {
                        outlookWriter.CreateMsgFile();
                    }
                    m_filePath = outlookWriter.FilePath;
                    TempFileManager.AddPath(m_filePath);

                    m_name = StringTable.GetString("MSG_FILENAME");
                    m_extension = ".msg";
                    m_mimeType = "application/vnd.ms-outlook";

                    // Completion goes straight to 100, with no in-between progress values.
                    m_status.State = WAMExportState.EXPORTED;
                    m_status.Completion = 100;
                    SaveState();
                }
                catch (Exception e)
                {
                    m_status.State = WAMExportState.FAILED;
                    // Any exception, including the rights error above, is reduced to a
                    // standardized message, with Debug as the logging level.
                    m_status.FailMsg = ErrorHandler.Standardize(e, WAMLoggingOptions.LogLevel.Debug).Message;
                    SaveState();
                }
            }
        }
    }
}
