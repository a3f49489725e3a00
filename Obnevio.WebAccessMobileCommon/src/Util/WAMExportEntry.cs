using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Obnevio.DocumentServices;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Audit;
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobileCommon.UserSettings;
using Obnevio.WebAccessMobileConfig;
using Obnevio.WebAccessMobileConfig.Util;

namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// One export of entries to a file that the client downloads later by the export's token
    /// (see GetExportFile and WAMExportServiceManager). The kinds of export derive from it and
    /// fill in the file; this class keeps the state that the client polls, the audit and
    /// cancellation handshakes with the client, and the watermark and checksum handling they
    /// share.
    /// </summary>
    [Serializable]
    public class WAMExportEntry
    {
        // Session storage: the state of each export by token, the audit reason the client gave
        // for an export (by token), and the tokens of the tasks the client canceled.
        private const string StatusKey = "ExportStatus";
        private const string AuditReasonKey = "ExportAuditReason";
        private const string CanceledTasksKey = "CanceledTasks";

        protected string m_sessionId;
        protected Token m_token;
        protected WAMExportStatus m_status = new WAMExportStatus();
        protected string m_name;
        protected string m_extension;
        protected string m_mimeType;
        protected string m_filePath;
        protected string m_tempFilePath;
        protected int m_numFiles;
        protected int m_currentFileIndex;

        private int m_auditReasonId;

        public WAMExportEntry(string sessionId, Token token)
        {
            m_sessionId = sessionId;
            m_token = token;
            PageLimit = Configuration.Instance.PDFPageLimit;
            WAMWatermarkSpecHelper = new WAMWatermarkSpecHelper();
            WAMExportServiceManager.Instance.Register(this);
        }

        public Token Token => m_token;
        public WAMExportStatus Status => m_status;
        public string Name => m_name;
        public string Extension => m_extension;
        public string MimeType => m_mimeType;
        public string FilePath => m_filePath;

        /// <summary>
        /// The most pages a PDF export holds.
        /// </summary>
        public int PageLimit { get; set; }

        /// <summary>
        /// True for a print, false for an export (they are audited as different events).
        /// </summary>
        public bool Printing { get; set; }

        /// <summary>
        /// The version to export; null for the current document.
        /// </summary>
        public int[] VersionNumbers { get; set; }

        public WAMWatermarkSpecHelper WAMWatermarkSpecHelper { get; private set; }

        /// <summary>
        /// Runs the export; each kind of export has its own.
        /// </summary>
        protected virtual void StartExportFunc(SingleExportEntryArgs arguments)
        {
            throw new NotSupportedException(GetType().Name + " has no single-entry export.");
        }

        /// <summary>
        /// Stores the state, so that the client sees the progress.
        /// </summary>
        public void SaveState()
        {
            WebStorageUtil.GetWebStorage(m_sessionId).GetDictionary<WAMExportStatus>(StatusKey)[m_token.ToString()] = m_status;
        }

        /// <summary>
        /// True once the client canceled the export.
        /// </summary>
        public bool IsCanceled()
        {
            return WebStorageUtil.GetWebStorage(m_sessionId).GetDictionary<DateTime>(CanceledTasksKey, true).ContainsKey(m_token.ToString());
        }

        /// <summary>
        /// True when the event is audited and the user has reasons to choose from for it.
        /// </summary>
        public bool NeedsAuditReason(Session session, AuditClasses auditClass, AuditEventType eventType)
        {
            if (!session.SuccessAuditMask.HasFlag(auditClass))
            {
                return false;
            }
            using (AuditReasonReader reasons = Auditing.GetAuditReasons(session.UserName, eventType, session))
            {
                return reasons.Any();
            }
        }

        /// <summary>
        /// Tells the client that the export waits for an audit reason, and waits until the client
        /// gives one (under the export's token in the session storage) or cancels the export.
        /// </summary>
        public void WaitOnAuditReason(string sessionID)
        {
            m_status.State = WAMExportState.WAITING_FOR_AUDIT_REASON;
            SaveState();
            IDictionary<string, int> reasons = WebStorageUtil.GetWebStorage(sessionID).GetDictionary<int>(AuditReasonKey, true);
            string key = m_token.ToString();
            int reasonId;
            while (!reasons.TryGetValue(key, out reasonId))
            {
                if (IsCanceled())
                {
                    return;
                }
                Thread.Sleep(500);
            }
            reasons.Remove(key);
            m_auditReasonId = reasonId;
            m_status.State = WAMExportState.EXPORTING;
            SaveState();
        }

        /// <summary>
        /// The target of a shortcut; any other entry itself.
        /// </summary>
        public EntryInfo GetReferencedEntry(EntryInfo entryInfo)
        {
            ShortcutInfo shortcut = entryInfo as ShortcutInfo;
            return shortcut == null ? entryInfo : Entry.GetEntryInfo(shortcut.TargetId, entryInfo.Session);
        }

        /// <summary>
        /// The watermark the user chose to put on exports (the user settings OptionalWatermark and
        /// SelectedWatermark), with the tokens of its header and footer replaced.
        /// </summary>
        public bool GetOptionalExportWatermark(WAMUserSettings settings, Session session, out WatermarkSpecification altWatermark)
        {
            altWatermark = null;
            string selected = settings["[Settings]SelectedWatermark"];
            if (!StringUtil.GetBooleanValue(settings["[Settings]OptionalWatermark"], false) || string.IsNullOrEmpty(selected))
            {
                return false;
            }
            altWatermark = WAMWatermarkSpecHelper.CreateGroupWatermark(selected, session);
            altWatermark.FooterText = WAMSystemTokenReplacer.ReplaceTokensInGroupWatermark(session, altWatermark.FooterText);
            altWatermark.HeaderText = WAMSystemTokenReplacer.ReplaceTokensInGroupWatermark(session, altWatermark.HeaderText);
            return true;
        }

        /// <summary>
        /// Reports the export or print of a document (or of one of its versions) to the audit
        /// trail, with the audit reason the client gave and the pages exported.
        /// </summary>
        public void CreateExportAuditEvent(DocumentInfo theDoc, DocumentVersion version, List<int> pages, string watermark)
        {
            AuditEvent auditEvent = new AuditEvent(Printing ? AuditEventType.PrintEntry : AuditEventType.ExportEntry, theDoc.Session);
            auditEvent.EntryId = theDoc.Id;
            auditEvent.AuditReasonId = m_auditReasonId;
            auditEvent.Format = m_extension;
            if (pages != null && pages.Count > 0)
            {
                auditEvent.PageRange = new PageRange(string.Join(",", pages));
            }
            if (!string.IsNullOrEmpty(watermark))
            {
                auditEvent.Comment = watermark;
            }
            auditEvent.ReportAuditEvent(theDoc);
        }

        protected void docExportRef_PageExported(object sender, PageExportedEventArgs e)
        {
            if (e.PageCount > 0)
            {
                m_status.Completion = (int)(100.0 * e.PageIndex / e.PageCount);
                SaveState();
            }
        }

        protected void docExportRef_InvalidChecksum(object sender, ChecksumMismatchEventArgs e)
        {
            MarkInvalidChecksum();
        }

        protected void pdfExporter_ChecksumMismatch(object sender, ChecksumMismatchEventArgs e)
        {
            MarkInvalidChecksum();
        }

        protected void waExportRef_InvalidChecksum(object sender, ChecksumMismatchEventArgs e)
        {
            MarkInvalidChecksum();
        }

        // A page image whose checksum does not match: the export goes on, and the client is told.
        private void MarkInvalidChecksum()
        {
            m_status.hasInvalidChecksum = true;
            m_status.invalidChecksumType |= WAMInvalidChecksumType.IMAGE;
            SaveState();
        }
    }
}
