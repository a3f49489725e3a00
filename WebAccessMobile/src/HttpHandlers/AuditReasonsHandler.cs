/*
 * Returns the audit reasons defined for one audit event type in a named repository. The numeric
 * event type is checked against AuditEventType before any repository work starts. The lookup runs
 * inside a delegate that is passed to WAMConnectionManager.RunActionWithReconnect along with the
 * current HTTP context. The delegate writes its result into a dictionary captured from the method.
 * Reasons are added only when the session's success audit mask includes ViewAuditReason.
 */
using Obnevio.RepositoryAccess.Audit;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobile.Base;
using System.Web.SessionState;
using System;
using Obnevio.WebAccessMobile.Helper;
using Obnevio.WebAccessMobileResources;
using Obnevio.WebAccessMobileCommon.Connection;
using System.Web;
using Obnevio.WebAccessMobileCommon.Util;
using System.Collections.Generic;

namespace Obnevio.WebAccessMobile.HTTPHandlers
{
    public class AuditReasonsHandler
        :
            BaseWAIHttpHandler,
            IReadOnlySessionState,
            IRequiresSessionState
    {
        [WAMWebMethod]
        public SerializableDictionary<string, object> GetAuditReasons(string repository, int auditEventType)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetAuditReasons");

            // Enum.IsDefined rejects any integer that matches no declared AuditEventType member,
            // so an unknown value fails as a bad request.
            if (!Enum.IsDefined(typeof(AuditEventType), auditEventType))
            {
                throw new Exception(StringTable.GetErrorString("EIC_BAD_REQUEST"));
            }

            SerializableDictionary<string, object> retVal = new SerializableDictionary<string, object>();

            WAMRepository repo = GetRepositoryByName(repository);

            // The closure fills retVal, which is declared outside it, so the value returned at the
            // end is whatever the action stored when RunActionWithReconnect invoked it.
            Action action = delegate ()
            {
                try
                {
                    // Without ViewAuditReason in the mask, the "reasons" key is never set and the
                    // caller gets an empty dictionary rather than an error.
                    if (repo.Session.SuccessAuditMask.HasFlag(AuditClasses.ViewAuditReason))
                    {
                        Dictionary<string, string> auditReasons = new Dictionary<string, string>();
                        // Each item pairs a reason id with its event type; only the text has to be
                        // loaded separately, through AuditReason.Refresh.
                        foreach (Tuple<int, AuditEventType> auditReasonInfo in repo.Session.GetAuditReasons())
                        {
                            if ((int)auditReasonInfo.Item2 == auditEventType)
                            {
                                AuditReason auditReason = new AuditReason(auditReasonInfo.Item1, repo.Session);
                                auditReason.Refresh();
                                if (!string.IsNullOrEmpty(auditReason.ReasonText))
                                {
                                    // The reason text is the key and the id string is the value;
                                    // Dictionary.Add throws on a repeated key, so two reasons with
                                    // the same text for one event type make the whole call fail.
                                    auditReasons.Add(auditReason.ReasonText, auditReason.Id.ToString());
                                }
                            }
                        }
                        retVal["reasons"] = auditReasons;
                    }
                }
                catch (Exception e)
                {
                    // Any failure inside the action is rethrown as whatever
                    // ErrorHandler.Standardize returns for it.
                    throw ErrorHandler.Standardize(e);
                }
            };
            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, action);

            return retVal;
        }
    }
}
