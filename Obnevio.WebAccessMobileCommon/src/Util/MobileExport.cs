using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.SessionState;
using Obnevio.DocumentServices;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Audit;
using Obnevio.WebAccessMobileCommon.Connection;

namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// Renders the pages of a document to a file for printing or sharing (one PDF, or the pages in
    /// one file of the page format), with the group watermarks chosen for the print, the tag
    /// watermarks of the document and the demo watermark. A print keeps one exporter per document
    /// in the session from its start (the watermarks) to its end (the audit event); exporters made
    /// meanwhile for the same document use its watermarks.
    /// </summary>
    public class MobileExport : IDisposable
    {
        private readonly int m_documentId;
        private readonly HttpSessionState m_session;
        private readonly List<string> m_watermarks;

        public MobileExport(string repository, int documentId, HttpSessionState session)
        {
            m_documentId = documentId;
            m_session = session;
            MobileExport started = session[Key(repository, documentId)] as MobileExport;
            m_watermarks = started != null ? started.m_watermarks : new List<string>();
        }

        /// <summary>
        /// The exporter of the print of a document in this session, started on first use.
        /// </summary>
        public static MobileExport GetExporterForDocument(string repository, int entryId, HttpSessionState session)
        {
            string key = Key(repository, entryId);
            MobileExport exporter = session[key] as MobileExport;
            if (exporter == null)
            {
                exporter = new MobileExport(repository, entryId, session);
                session[key] = exporter;
            }
            return exporter;
        }

        /// <summary>
        /// Ends the print of a document in this session.
        /// </summary>
        public static void DestoryExporterForDocument(string repository, int entryId, HttpSessionState session)
        {
            session.Remove(Key(repository, entryId));
        }

        /// <summary>
        /// Adds group watermarks (their texts) to the pages rendered for this document.
        /// </summary>
        public void AddWatermarks(string repository, string[] watermarks)
        {
            if (watermarks != null)
            {
                m_watermarks.AddRange(watermarks.Where(text => !string.IsNullOrEmpty(text)));
            }
        }

        public void CreateExportAuditEvent(string repository, int auditReasonId, string auditComment)
        {
            ReportAuditEvent(repository, AuditEventType.ExportEntry, auditReasonId, auditComment);
        }

        public void CreatePrintAuditEvent(string repository, int auditReasonId, string auditComment)
        {
            ReportAuditEvent(repository, AuditEventType.PrintEntry, auditReasonId, auditComment);
        }

        /// <summary>
        /// Renders pages of the document (or of one of its versions, when version is above 0) to
        /// the file: pageRange names page numbers ("1-3,5"); null or empty means every page. With
        /// combineToPdf the pages go into one PDF, otherwise into one file of the page format.
        /// </summary>
        public void ExportPage(string repository, string pageRange, string tempFilePath, DocumentPageFormat format, bool combineToPdf,
            int textPageCount, int compressionQuality, EventHandler<PageExportedEventArgs> pageExported, int version)
        {
            WAMRepository repo = WAMConnectionManager.GetRepositoryHelper(m_session, repository);
            Session session = repo.Session;
            DocumentInfo doc = (DocumentInfo)repo.OpenEntries.GetEntry(m_documentId, OpenOption.UseCached, ShortcutOption.FollowShortcut);
            IDocumentContents contents = version > 0 ? (IDocumentContents)repo.VersionHistoryCache.GetVersion(doc, version) : doc;
            PageSet pages = string.IsNullOrEmpty(pageRange)
                ? new PageSet(new PageRange(1, contents.GetStatistics().PageCount))
                : new PageSet(new PageRange(pageRange));

            DocumentExporter exporter = new DocumentExporter();
            exporter.PageFormat = format;
            exporter.CompressionQuality = compressionQuality;
            exporter.IncludeAnnotations = true;
            WAMWatermarkSpecHelper helper = new WAMWatermarkSpecHelper();
            foreach (string text in m_watermarks)
            {
                WatermarkSpecification watermark = helper.CreateGroupWatermark(text, session);
                watermark.FooterText = WAMSystemTokenReplacer.ReplaceTokensInGroupWatermark(session, watermark.FooterText);
                watermark.HeaderText = WAMSystemTokenReplacer.ReplaceTokensInGroupWatermark(session, watermark.HeaderText);
                exporter.Watermarks.Add(watermark);
            }
            if (session.Repository.GetServer().Features.Contains("Watermark"))
            {
                foreach (var tagWatermark in doc.GetTagWatermarks())
                {
                    exporter.Watermarks.Add(helper.CreateTagWatermark(tagWatermark.TagId, session));
                }
            }
            if (WAMWatermarkSpecHelper.HasDemoLicense(session))
            {
                exporter.Watermarks.Add(WAMWatermarkSpecHelper.CreateDemoWatermark());
            }
            if (pageExported != null)
            {
                exporter.PageExported += pageExported;
            }

            using (FileStream file = File.Create(tempFilePath))
            {
                if (combineToPdf)
                {
                    exporter.ExportPdf(contents, pages, new PdfExportOptions(), file);
                }
                else
                {
                    exporter.ExportPages(contents, pages, file);
                }
            }
        }

        /// <summary>
        /// Holds nothing that needs releasing: the print's state stays in the session until
        /// DestoryExporterForDocument.
        /// </summary>
        public void Dispose()
        {
        }

        private void ReportAuditEvent(string repository, AuditEventType eventType, int auditReasonId, string auditComment)
        {
            WAMRepository repo = WAMConnectionManager.GetRepositoryHelper(m_session, repository);
            if (!repo.Session.SuccessAuditMask.HasFlag(AuditClasses.ExportOrPrintEvent))
            {
                return;
            }
            DocumentInfo doc = (DocumentInfo)repo.OpenEntries.GetEntry(m_documentId, OpenOption.UseCached, ShortcutOption.FollowShortcut);
            AuditEvent auditEvent = new AuditEvent(eventType, repo.Session);
            auditEvent.EntryId = m_documentId;
            auditEvent.AuditReasonId = auditReasonId;
            auditEvent.Comment = auditComment;
            auditEvent.ReportAuditEvent(doc);
        }

        private static string Key(string repository, int documentId)
        {
            return "MobileExport/" + repository + "/" + documentId;
        }
    }
}
