/*
 * Exposes web methods for printing an entry. GetPrintInfo reports printable pages, the largest
 * page size, watermarks and audit reasons, and StartPrint applies the chosen watermarks to the
 * session's exporter for the entry. EndPrint records a print or export audit event and removes
 * that exporter, while CancelPrint removes it without auditing. The exporter is looked up in the
 * session by repository and entry id, and EndPrint reports failure when none is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.SessionState;
using Obnevio.WebAccessMobile.Base;
using Obnevio.WebAccessMobile.Helper;
using Obnevio.WebAccessMobile.Connection;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Audit;

namespace Obnevio.WebAccessMobile.HttpHandlers
{
    /// <summary>
    /// Handler to perform entry print and retrieve print-related info
    /// </summary>
    public class PrintHandler : BaseWAIHttpHandler, IReadOnlySessionState, IRequiresSessionState 
    {
        /// <summary>
        /// Get the info needed to determine max page size, as well as watermark list, etc.
        /// </summary>
        /// <param name="repository"></param>
        /// <param name="entryId"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        [WAMWebMethod]
        public SerializableDictionary<string, object> GetPrintInfo(string repository, int entryId, int type = 0)
        {
            AppServerLogger.TraceMethod();
            SerializableDictionary<string, object> retVal = new SerializableDictionary<string, object>();
            WAMRepository repo = GetRepositoryByName(repository);

            // retVal is filled inside the closure run by RunActionWithReconnect; if the entry is
            // missing or is not a document, an empty dictionary is returned.
            var doclove = new Action(() =>
            {
                DocumentInfo doc = repo.OpenEntries.GetEntry(entryId, OpenOption.UseCached, ShortcutOption.ReturnShortcut) as DocumentInfo;

                if (doc != null)
                {
                    List<object> pagesInfo = new List<object>();
                    int maxPageSize = 0;
                    foreach (IPageInfo page in doc.GetPageInfos())
                    {
                        var pageSize = page.ImageDataSize;

                        // Pages with no image data are left out unless type is 1; maxPageSize
                        // covers only included pages and stays 0 if none has data.
                        if (pageSize > 0 || type == 1)
                        {
                            // pages is a flat array of pairs, page id then page number, for
                            // example [101, 1, 102, 2].
                            pagesInfo.Add(page.PageId);
                            pagesInfo.Add(page.PageNumber);

                            if (pageSize > maxPageSize)
                            {
                                maxPageSize = pageSize;
                            }
                        }
                    }

                    retVal["pages"] = pagesInfo.ToArray();
                    retVal["maxPageSize"] = maxPageSize;

                    WatermarkCollection wms = repo.Session.GetWatermarks();
                    if (wms != null)
                    {
                        List<string> wmList = new List<string>(wms.Count);
                        wmList.AddRange(wms);
                        retVal["watermarks"] = wmList.ToArray();
                    }
                    else
                    {
                        // Without a watermark collection an empty array is returned under the same
                        // key.
                        retVal["watermarks"] = new Dictionary<string, string>().ToArray();
                    }

                    var reasons = new Dictionary<string, string>();
                    var exportReasons = new Dictionary<string, string>();
                    // Audit reasons are loaded only when the session's success audit mask includes
                    // Export; otherwise both reason maps are sent empty.
                    if ((repo.Session.SuccessAuditMask & AuditClasses.Export) == AuditClasses.Export)
                    {
                        using (var reader = Auditing.GetAuditReasons(repo.Session.UserName, AuditEventType.Printing, repo.Session))
                        {
                            foreach (IAuditReason reason in reader)
                            {
                                // Keys are reason texts mapped to id strings, so two reasons with
                                // the same text would make Add throw.
                                reasons.Add(reason.ReasonText, reason.Id.ToString());
                            }
                        }

                        // Controlled-printing reasons are kept apart and returned under
                        // exportAuditReasons.
                        using (var reader = Auditing.GetAuditReasons(repo.Session.UserName, AuditEventType.Controlled_Printing, repo.Session))
                        {
                            foreach (IAuditReason reason in reader)
                            {
                                exportReasons.Add(reason.ReasonText, reason.Id.ToString());
                            }
                        }
                    }

                    retVal["reasons"] = reasons;
                    retVal["exportAuditReasons"] = exportReasons;
                }
            });

            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, doclove);

            return retVal;
        }

        /// <summary>
        /// Initiate entry print by adding watermarks
        /// </summary>
        /// <param name="repository"></param>
        /// <param name="entryId"></param>
        /// <param name="watermarks"></param>
        /// <returns></returns>
        [WAMWebMethod]
        public SerializableDictionary<string, object> StartPrint(string repository, int entryId, string[] watermarks)
        {
            AppServerLogger.TraceMethod();
            // Watermarks are added to the exporter that the session holds for this repository and
            // entry.
            MobileExport exporter = MobileExport.GetExporterForDocument(repository, entryId, Session);
            exporter.AddWatermarks(repository, watermarks);
            return new SerializableDictionary<string, object>() { { "success", true } };
        }

        /// <summary>
        /// End entry print by creating audit event and removing the exporter object from the session
        /// </summary>
        /// <param name="repository"></param>
        /// <param name="entryId"></param>
        /// <param name="auditReasonId"></param>
        /// <param name="auditComment"></param>
        /// <returns></returns>
        [WAMWebMethod]
        public SerializableDictionary<string, object> EndPrint(string repository, int entryId, int auditReasonId, string auditComment, bool isExportReason = false)
        {
            AppServerLogger.TraceMethod();

            MobileExport exporter = MobileExport.GetExporterForDocument(repository, entryId, Session);
            
            // A missing exporter, for example after CancelPrint, returns success false without
            // creating any audit event.
            if (exporter == null)
            {
                return new SerializableDictionary<string, object>() { { "success", false } };
            }

            // isExportReason selects an export audit event instead of a print audit event, using
            // the same reason id and comment.
            if (isExportReason)
            {
                exporter.CreateExportAuditEvent(repository, auditReasonId, auditComment);
            }
            else
            {
                exporter.CreatePrintAuditEvent(repository, auditReasonId, auditComment);
            }

            // The exporter is removed only after the audit event is created, so an audit call that
            // throws leaves it in the session.
            MobileExport.DestoryExporterForDocument(repository, entryId, Session);

            return new SerializableDictionary<string, object>() { { "success", true } };
        }

        /// <summary>
        /// Cancel an entry exporter in progress.
        /// </summary>
        /// <param name="repository"></param>
        /// <returns></returns>
        [WAMWebMethod]
        public SerializableDictionary<string, object> CancelPrint(string repository, int entryId)
        {
            AppServerLogger.TraceMethod();
            // Removes the exporter without auditing and reports success whenever the removal call
            // returns.
            MobileExport.DestoryExporterForDocument(repository, entryId, Session);
            SerializableDictionary<string, object> retVales = new SerializableDictionary<string, object>() 
            { 
                { "success", true } 
            };

            return retVales;
        }
    }
}
