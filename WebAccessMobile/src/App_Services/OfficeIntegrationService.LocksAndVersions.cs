using Obnevio.DocumentServices;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.UserSettings;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection.Emit;
using System.Web;
using System.Web.Configuration;
using System.Web.Http.Routing;
using System.Web.Script.Serialization;
using System.Web.Services;
using System.Web.UI;
using Web.Util;
using DocumentInfo = Obnevio.RepositoryAccess.DocumentInfo;
using Page = Aspose.Pdf.Page;
using Session = Obnevio.RepositoryAccess.Session;
using Tag = Obnevio.RepositoryAccess.Tag;

namespace Obnevio.WebAccessMobile.App_Services
{
    public partial class OfficeIntegrationService : WebService
    {
        [WebMethod(EnableSession = true)]
        public OPDataResult<OPAuditReason[]> RetrieveAuditReasons(string repositoryName)
        {
            // The OPDebug scope holds the result; each method assigns debug.Result and returns it
            // from inside the using block.
            using (OPDebug debug = new OPDebug(repositoryName))
            {
                try
                {

                    // we need to get the session so that we can get the audit reasons
                    WAMConnectionManager connectionMngr = WAMConnectionManager.GetConnectionManager(Session);
                    // Every call looks up the repository already connected in the ASP.NET session.
                    // forceNew is false and the user name is empty, so no new login is
                    // attempted here.
                    WAMRepository repo = connectionMngr.GetRepositoryByName(
                        repositoryName,
                        forceNew: false,
                        username: "");

                    debug.Result = new OPDataResult<OPAuditReason[]>(OPAuditReason.CreateExportReasons(repo).ToArray());
                }
                catch (Exception ex)
                {
                    // Exceptions are never sent to the client as faults; they are wrapped in the
                    // result object so the add-in always gets a typed reply.
                    debug.Result = new OPDataResult<OPAuditReason[]>(ex);
                }
                return debug.Result as OPDataResult<OPAuditReason[]>;
            }
        }
        [WebMethod(EnableSession = true)]
        public OPDataResult<OPTemplate[]> RetrieveAllTemplates(string repositoryName)
        {
            using (OPDebug debug = new OPDebug(repositoryName))
            {
                try
                {
                    // we need to get the session so that we can get the templates
                    WAMConnectionManager connectionMngr = WAMConnectionManager.GetConnectionManager(Session);
                    Session session = connectionMngr.GetRepositoryByName(
                        repositoryName,
                        forceNew: false,
                        username: "").Session;

                    debug.Result = new OPDataResult<OPTemplate[]>(OPTemplate.RetrieveAllTemplates(session));
                }
                catch (Exception ex)
                {
                    debug.Result = new OPDataResult<OPTemplate[]>(ex);
                }
                return debug.Result as OPDataResult<OPTemplate[]>;
            }
        }
        [WebMethod(EnableSession = true)]
        public OPDataResult<OPField[]> RetrieveAllFields(string repositoryName)
        {
            using (OPDebug debug = new OPDebug(repositoryName))
            {
                try
                {
                    // we need to get the session so that we can get the fields
                    WAMConnectionManager connectionMngr = WAMConnectionManager.GetConnectionManager(Session);
                    Session session = connectionMngr.GetRepositoryByName(
                        repositoryName,
                        forceNew: false,
                        username: "").Session;

                    debug.Result = new OPDataResult<OPField[]>(OPField.RetrieveAllFields(session));
                }
                catch (Exception ex)
                {
                    debug.Result = new OPDataResult<OPField[]>(ex);
                }
                return debug.Result as OPDataResult<OPField[]>;
            }
        }
        [WebMethod(EnableSession = true)]
        public OPDataResult<OPTag[]> RetrieveAllTags(string repositoryName)
        {
            using (OPDebug debug = new OPDebug(repositoryName))
            {
                try
                {
                    // we need to get the repository so that we can get the tags
                    WAMConnectionManager connectionMngr = WAMConnectionManager.GetConnectionManager(Session);
                    WAMRepository repo = connectionMngr.GetRepositoryByName(
                        repositoryName,
                        forceNew: false,
                        username: "");

                    debug.Result = new OPDataResult<OPTag[]>(OPTag.RetrieveAllTags(repo));
                }
                catch (Exception ex)
                {
                    debug.Result = new OPDataResult<OPTag[]>(ex);
                }
                return debug.Result as OPDataResult<OPTag[]>;
            }
        }
        [WebMethod(EnableSession = true)]
        public OPDataResult<OPOutlookFieldMap[]> GetEmailFieldMap(string repositoryName, string[] fieldsNames)
        {
            using (OPDebug debug = new OPDebug(repositoryName))
            {
                try
                {
                    // we need to get the repository so that we can get the user settings
                    WAMConnectionManager connectionMngr = WAMConnectionManager.GetConnectionManager(Session);
                    WAMRepository repo = connectionMngr.GetRepositoryByName(
                        repositoryName,
                        forceNew: false,
                        username: "");

                    // User settings come from the repository's settings cache; the email field map
                    // is built from these settings and the requested field names.
                    WAMUserSettings settings = repo.SettingsCache.GetUserSettings(repo, true);
                    debug.Result = new OPDataResult<OPOutlookFieldMap[]>(OPOutlookFieldMap.GetEmailFieldMap(settings, fieldsNames));
                }
                catch (Exception ex)
                {
                    debug.Result = new OPDataResult<OPOutlookFieldMap[]>(ex);
                }
                return debug.Result as OPDataResult<OPOutlookFieldMap[]>;
            }
        }


        /// <summary>
        /// checks out and locks the document for editing.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public OPResult Lock(string repositoryName, int entryId)
        {
            // The document manager is disposed when the call ends, after the cache changes made
            // within this call.
            using (OPDebug debug = new OPDebug(repositoryName, entryId))
            using (var documentManager = OfficeIntegrationDocumentManager.GetDocumentManager())
            {
                try
                {
                    WAMConnectionManager connectionMngr = WAMConnectionManager.GetConnectionManager(Session);
                    Session session = connectionMngr.GetRepositoryByName(
                        repositoryName,
                        forceNew: false,
                        username: "").Session;

                    // just clear the document out of the cache always.
                    // this ensures that when the document is refreshed, we will always get the latest
                    // copy from the server. the user is requesting a lock, so they surely want to be able
                    // to make changes. if they did not, they would have just requested a view.
                    documentManager.ClearDocument(repositoryName, entryId);
                    DocumentInfo doc = documentManager.GetDocument(session, entryId);
                    try
                    {
                        (doc as EntryInfo).LockWithCheck(LockType.PessimisticOnline, null, null, LockExtent.All);
                    }
                    catch
                    {
                        // The null check matters because the failure may come from a null
                        // document; refreshing a null reference here would throw a different
                        // exception and hide the original one.
                        if (doc != null)
                        {
                            // Discards the in-memory changes the failed lock attempt may have left
                            // on the cached document, so the next caller does not see a
                            // half-applied lock state.
                            doc.Refresh(false);
                        }
                        // Rethrown so the outer catch turns the failure into an error result;
                        // without it the caller would be told the lock succeeded.
                        throw;
                    }

                    // return success
                    debug.Result = new OPResult(true);

                }
                catch (Exception ex)
                {
                    debug.Result = new OPResult(ex);
                }
                return debug.Result;
            }
        }

        /// <summary>
        /// unlocks the current document, if it is locked by the current user. if it is not, or no lock exists,
        /// no unlock is performed.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public OPResult Unlock(string repositoryName, int entryId)
        {
            using (OPDebug debug = new OPDebug(repositoryName))
            using (var documentManager = OfficeIntegrationDocumentManager.GetDocumentManager())
            {
                try
                {
                    WAMConnectionManager connectionMngr = WAMConnectionManager.GetConnectionManager(Session);
                    Session session = connectionMngr.GetRepositoryByName(
                        repositoryName,
                        forceNew: false,
                        username: "").Session;

                    // just clear the document out of the cache always.
                    // this ensures that when the document is refreshed, we will always get the latest
                    // copy from the server. the user is requesting an unlock, so they surely done with
                    // any changes.
                    documentManager.ClearDocument(repositoryName, entryId);

                    // return success
                    debug.Result = new OPResult(true);

                }
                catch (Exception ex)
                {
                    debug.Result = new OPResult(ex);
                }
                return debug.Result;
            }
        }

        /// <summary>
        /// disposes of the internal document (also performs an unlock if applicable).
        /// </summary>
        [WebMethod(EnableSession = true)]
        public OPResult DisposeEntry(string repositoryName, int entryId)
        {
            using (OPDebug debug = new OPDebug(repositoryName, entryId))
            using (var documentManager = OfficeIntegrationDocumentManager.GetDocumentManager())
            {
                try
                {
                    // Only the cached document is cleared; no repository session is opened and no
                    // server-side unlock is done here.
                    documentManager.ClearDocument(repositoryName, entryId);

                    // return success
                    debug.Result = new OPResult(true);

                }
                catch (Exception ex)
                {
                    debug.Result = new OPResult(ex);
                }
                return debug.Result;
            }
        }
        /// <summary>
        /// locks and checks out the document for editing.
        /// a persistent lock is created with provided comments for the document.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public OPPLockDataResult PersistentLock(string repositoryName, int entryId, string comment)
        {
            using (OPDebug debug = new OPDebug(repositoryName))
            using (var documentManager = OfficeIntegrationDocumentManager.GetDocumentManager())
            {
                try
                {
                    WAMConnectionManager connectionMngr = WAMConnectionManager.GetConnectionManager(Session);
                    Session session = connectionMngr.GetRepositoryByName(
                        repositoryName,
                        forceNew: false,
                        username: "").Session;

                    // just clear the document out of the cache always.
                    // this ensures that when the document is refreshed, we will always get the latest
                    // copy from the server. the user is requesting a lock, so they surely want to be able
                    // to make changes. if they did not, they would have just requested a view.
                    documentManager.ClearDocument(repositoryName, entryId);
                    DocumentInfo doc = documentManager.GetDocument(session, entryId);
                    try
                    {
                        // A null comment is sent as an empty string so the persistent lock always
                        // carries a comment value.
                        PersistentLock pLock = doc.LockPersistently(comment ?? String.Empty, LockExtent.All);
                        pLock.Save();

                        // The result is set before the notification is sent; if sending fails, the
                        // outer catch replaces it with an error result.
                        debug.Result = new OPPLockDataResult() { LockDateTime = pLock.CreationTimestamp };

                        // The check-out event is queued only after the lock has been saved, so the
                        // browser session is never told of a check-out that did not persist. A
                        // failure to queue still reaches the catch and reports an error, even
                        // though the lock is already saved.
                        IWebStorageQueue<LongPollMessage> queue = WebStorageUtil.GetWebStorage(HttpContext.Current.Session.SessionID).GetLongPollMessageQueue();
                        LongPollMessage message = new LongPollMessage
                        {
                            Key = "OfficePluginMessage",
                            Message = new OfficePluginEvent()
                            {
                                docIds = new int[] { entryId },
                                eventName = "CheckedOut",
                                repository = repositoryName
                            }
                        };
                        queue.SendMessage(message);
                    }
                    catch
                    {
                        // Unlike Lock, there is no null check here; the refresh restores the
                        // document after a failed persistent lock or a failed notification, then
                        // the error is passed on.
                        doc.Refresh(false);
                        throw;
                    }

                }
                catch (Exception ex)
                {
                    debug.Result = new OPPLockDataResult(ex);
                }
                return debug.Result as OPPLockDataResult;
            }
        }

        [WebMethod(EnableSession = true)]
        public OPDataResult<OPTag> CreateNewTag(string repositoryName, string tagName, string tagDescription)
        {
            using (OPDebug debug = new OPDebug(repositoryName))
            {
                try
                {
                    WAMConnectionManager connectionMngr = WAMConnectionManager.GetConnectionManager(Session);
                    WAMRepository repo = connectionMngr.GetRepositoryByName(
                        repositoryName,
                        forceNew: false,
                        username: "");

                    // The new tag is created through the repository session and its returned info
                    // is what is sent back to the client.
                    TagInfo tagInfo = Tag.Create(new TagInfo { Name = tagName, Description = tagDescription }, false, repo.Session);
                    // Clears the cached list of tags the user may use, so that the newly created
                    // tag appears on the next tag request.
                    repo.ClearAuthorizedTags();

                    debug.Result = new OPDataResult<OPTag>(OPTag.Create(tagInfo));
                }
                catch (Exception ex)
                {
                    debug.Result = new OPDataResult<OPTag>(ex);
                }
                return debug.Result as OPDataResult<OPTag>;
            }
        }
        /// <summary>
        /// removes the persistent lock on the document.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public OPResult PersistentUnlock(string repositoryName, int entryId, bool checkin)
        {
            using (OPDebug debug = new OPDebug(repositoryName))
            using (var documentManager = OfficeIntegrationDocumentManager.GetDocumentManager())
            {
                try
                {
                    WAMConnectionManager connectionMngr = WAMConnectionManager.GetConnectionManager(Session);
                    WAMRepository repo = connectionMngr.GetRepositoryByName(
                        repositoryName,
                        forceNew: false,
                        username: "");
                    Session session = repo.Session;

                    DocumentInfo doc = documentManager.GetDocument(session, entryId);
                    var pLock = doc.PersistentLock;
                    if (pLock != null)
                    {
                        // Delete only marks the lock for removal; the Save call below is what
                        // commits it to the repository.
                        pLock.Delete();
                        pLock.Save();

                        // The check-in event is sent only when a persistent lock existed and was
                        // removed; with no lock, the browser session is not notified but the call
                        // still reports success.
                        IWebStorageQueue<LongPollMessage> queue = WebStorageUtil.GetWebStorage(HttpContext.Current.Session.SessionID).GetLongPollMessageQueue();
                        LongPollMessage message = new LongPollMessage
                        {
                            Key = "OfficePluginMessage",
                            Message = new OfficePluginEvent()
                            {
                                docIds = new int[] { entryId },
                                eventName = "CheckedIn",
                                repository = repositoryName
                            }
                        };
                        queue.SendMessage(message);
                    }

                    // just clear the document out of the cache always.
                    // this ensures that when the document is refreshed, we will always get the latest
                    // copy from the server.
                    documentManager.ClearDocument(repositoryName, entryId);

                    // return success
                    debug.Result = new OPResult(true);

                }
                catch (Exception ex)
                {
                    debug.Result = new OPResult(ex);
                }
                return debug.Result;
            }
        }

        /// <summary>
        /// returns a list of links for the current document.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public OPDataResult<OPEntryLink[]> GetEntryLinks(string repositoryName, int entryId)
        {
            using (OPDebug debug = new OPDebug(repositoryName))
            using (var documentManager = OfficeIntegrationDocumentManager.GetDocumentManager())
            {
                try
                {
                    WAMConnectionManager connectionMngr = WAMConnectionManager.GetConnectionManager(Session);
                    Session session = connectionMngr.GetRepositoryByName(
                        repositoryName,
                        forceNew: false,
                        username: "").Session;

                    DocumentInfo doc = documentManager.GetDocument(session, entryId);
                    debug.Result = new OPDataResult<OPEntryLink[]>(OPEntryLink.GetEntryLinks(doc).ToArray());
                }
                catch (Exception ex)
                {
                    debug.Result = new OPDataResult<OPEntryLink[]>(ex);
                }
                return debug.Result as OPDataResult<OPEntryLink[]>;
            }
        }

        /// <summary>
        /// returns a list of versions for the current document.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public OPDataResult<OPVersionGroup[]> GetGroupedVersions(string repositoryName, int entryId)
        {
            using (OPDebug debug = new OPDebug(repositoryName, entryId))
            {
                try
                {
                    WAMConnectionManager connectionMngr = WAMConnectionManager.GetConnectionManager(Session);
                    Session session = connectionMngr.GetRepositoryByName(
                        repositoryName,
                        forceNew: false,
                        username: "").Session;

                    // note, we always need to return an array even if there are no version histories
                    debug.Result = new OPDataResult<OPVersionGroup[]>(OPVersionGroup.GetVersionList(session, entryId).ToArray());
                }
                catch (Exception ex)
                {
                    debug.Result = new OPDataResult<OPVersionGroup[]>(ex);
                }
                return debug.Result as OPDataResult<OPVersionGroup[]>;
            }
        }
        /// <summary>
        /// dynamically adds a document to a version group (makes it official version)
        /// this also assumes that the entry has already been saved
        /// </summary>
        [WebMethod(EnableSession = true)]
        public OPResult PutUnderVersionGroup(string repositoryName, int entryId, OPNewVersionGroupOptions options)
        {
            using (OPDebug debug = new OPDebug(repositoryName, entryId))
            {
                try
                {
                    WAMConnectionManager connectionMngr = WAMConnectionManager.GetConnectionManager(Session);
                    Session session = connectionMngr.GetRepositoryByName(
                        repositoryName,
                        forceNew: false,
                        username: "").Session;

                    VersionGroup newVersionGroup = new VersionGroup(session);
                    // The entry becomes version 1 of a new version group; options must not be
                    // null, since its Comment is read here.
                    newVersionGroup.SetDocumentVersion(entryId, 1, options.Comment);
                    // Nothing is written to the repository until Save; the group and the version
                    // assignment are committed together.
                    newVersionGroup.Save();

                    debug.Result = new OPResult(true);
                }
                catch (Exception ex)
                {
                    debug.Result = new OPResult(ex);
                }
                return debug.Result as OPResult;
            }
        }
        /// <summary>
        /// checks out the current document
        /// (may not be supported "outside")
        /// </summary>
        [WebMethod(EnableSession = true)]
        public OPResult CheckOut(string repositoryName, int entryId)
        {
            using (OPDebug debug = new OPDebug(repositoryName))
            using (var documentManager = OfficeIntegrationDocumentManager.GetDocumentManager())
            {
                try
                {
                    WAMConnectionManager connectionMngr = WAMConnectionManager.GetConnectionManager(Session);
                    Session session = connectionMngr.GetRepositoryByName(
                        repositoryName,
                        forceNew: false,
                        username: "").Session;

                    DocumentInfo doc = documentManager.GetDocument(session, entryId);
                    // Checking out is skipped when the document is already checked out, so calling
                    // this twice still reports success.
                    if (!doc.IsCheckedOut)
                    {
                        doc.CheckOut();

                        // reset comment on checkout
                        doc.Comment = String.Empty;
                        doc.Save();
                    }

                    // return success
                    debug.Result = new OPResult(true);

                }
                catch (Exception ex)
                {
                    debug.Result = new OPResult(ex);
                }
                return debug.Result;
            }
        }
        /// <summary>
        /// undos a checkout on the current document
        /// </summary>
        [WebMethod(EnableSession = true)]
        public OPResult UndoCheckout(string repositoryName, int entryId)
        {
            using (OPDebug debug = new OPDebug(repositoryName))
            using (var documentManager = OfficeIntegrationDocumentManager.GetDocumentManager())
            {
                try
                {
                    WAMConnectionManager connectionMngr = WAMConnectionManager.GetConnectionManager(Session);
                    Session session = connectionMngr.GetRepositoryByName(
                       repositoryName,
                       forceNew: false,
                       username: "").Session;

                    DocumentInfo doc = documentManager.GetDocument(session, entryId);
                    doc.UndoCheckOut();

                    // return success
                    debug.Result = new OPResult(true);

                }
                catch (Exception ex)
                {
                    debug.Result = new OPResult(ex);
                }
                return debug.Result;
            }
        }

        /// <summary>
        /// reverts the document to the target version.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public OPResult RevertToVersion(string repositoryName, int entryId, int version)
        {
            using (OPDebug debug = new OPDebug(repositoryName))
            using (var documentManager = OfficeIntegrationDocumentManager.GetDocumentManager())
            {
                try
                {
                    WAMConnectionManager connectionMngr = WAMConnectionManager.GetConnectionManager(Session);
                    WAMRepository repo = connectionMngr.GetRepositoryByName(
                        repositoryName,
                        forceNew: false,
                        username: "");
                    Session session = repo.Session;

                    DocumentInfo doc = documentManager.GetDocument(session, entryId);
                    // Reverting creates a new state on the server, so the cached version history
                    // becomes stale at this point.
                    doc.Revert(version);

                    // need to remove the document from the version history cache so that when we get it, we get 
                    // it fresh from the server. Otherwise, the client can't know that there is a new version of
                    // the document to display
                    repo.VersionHistoryCache.ClearDocumentCache(entryId);

                    // return success
                    debug.Result = new OPResult(true);

                }
                catch (Exception ex)
                {
                    debug.Result = new OPResult(ex);
                }
                return debug.Result;
            }
        }


        /// <summary>
        /// puts a document under version control (shadow version). assumes that the document has already been saved.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public OPResult PutUnderVersionControl(string repositoryName, int entryId, OPNewVersionOptions options)
        {
            using (OPDebug debug = new OPDebug(repositoryName))
            using (var documentManager = OfficeIntegrationDocumentManager.GetDocumentManager())
            {
                try
                {
                    WAMConnectionManager connectionMngr = WAMConnectionManager.GetConnectionManager(Session);
                    Session session = connectionMngr.GetRepositoryByName(
                        repositoryName,
                        forceNew: false,
                        username: "").Session;

                    DocumentInfo doc = documentManager.GetDocument(session, entryId);
                    // An empty or null comment leaves the existing comment unchanged; the document
                    // is still saved either way.
                    if (!string.IsNullOrEmpty(options.Comment))
                    {
                        doc.Comment = options.Comment;
                    }
                    // The save happens before the document is put under version control so the new
                    // version includes the comment and content.
                    doc.Save();

                    // put under version control
                    doc.PutUnderVersionControl();

                    // if there is a label, create that
                    if (!string.IsNullOrEmpty(options.Label))
                    {
                        VersionHistory versionHistory = doc.GetVersionHistory();
                        // The last entry of the history is taken as the version just created; this
                        // relies on the history being ordered oldest to newest.
                        DocumentVersion newVersion = versionHistory.Last() as DocumentVersion;
                        // Labels come as one semicolon-separated string. For example, "draft;
                        // final;;" gives "draft" and "final", because empty and blank parts are
                        // skipped after trimming.
                        string[] arrLabel = options.Label.Split(';');
                        foreach (string label in arrLabel)
                        {
                            string l = label.Trim();
                            if (!string.IsNullOrEmpty(l))
                            {
                                // KeepNew lets the label be added even when it conflicts with an
                                // existing label.
                                newVersion.AddLabel(l, LabelConflictStrategy.KeepNew);
                            }
                        }
                        // The labels are applied to the version object and only committed by this
                        // Save.
                        newVersion.Save();
                    }

                    // return success
                    debug.Result = new OPResult(true);

                }
                catch (Exception ex)
                {
                    debug.Result = new OPResult(ex);
                }
                return debug.Result;
            }
        }


        /// <summary>
        /// check in the document. assumes that the document has already been saved.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public OPResult CheckIn(string repositoryName, int entryId, OPNewVersionOptions options)
        {
            using (OPDebug debug = new OPDebug(repositoryName))
            using (var documentManager = OfficeIntegrationDocumentManager.GetDocumentManager())
            {
                try
                {
                    WAMConnectionManager connectionMngr = WAMConnectionManager.GetConnectionManager(Session);
                    WAMRepository repo = connectionMngr.GetRepositoryByName(
                        repositoryName,
                        forceNew: false,
                        username: "");
                    Session session = repo.Session;

                    DocumentInfo doc = documentManager.GetDocument(session, entryId);
                    if (!string.IsNullOrEmpty(options.Comment))
                    {
                        doc.Comment = options.Comment;
                    }
                    // The document is saved before check-in so the checked-in version carries the
                    // comment set above.
                    doc.Save();

                    // check in the document
                    doc.CheckIn();

                    // if there is a label, create that
                    if (!string.IsNullOrEmpty(options.Label))
                    {
                        // Read after CheckIn so that the last version in the history is the one
                        // just checked in.
                        DocumentVersion newVersion = doc.GetVersionHistory().Last() as DocumentVersion;
                        string[] arrLabel = options.Label.Split(';');
                        foreach (string label in arrLabel)
                        {
                            string l = label.Trim();
                            if (!string.IsNullOrEmpty(l))
                            {
                                newVersion.AddLabel(l, LabelConflictStrategy.KeepNew);
                            }
                        }
                        newVersion.Save();
                    }

                    // need to remove the document from the version history cache so that when we get it, we get 
                    // it fresh from the server. Otherwise, the client can't know that there is a new version of
                    // the document to display
                    repo.VersionHistoryCache.ClearDocumentCache(entryId);

                    // return success
                    debug.Result = new OPResult(true);

                }
                catch (Exception ex)
                {
                    debug.Result = new OPResult(ex);
                }
                return debug.Result;
            }
        }

        /// <summary>
        /// changes the version comment on the document (eg version). assumes that the document has already been saved.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public OPResult SetVersionComment(string repositoryName, int entryId, string comment)
        {
            using (OPDebug debug = new OPDebug(repositoryName))
            using (var documentManager = OfficeIntegrationDocumentManager.GetDocumentManager())
            {
                try
                {
                    WAMConnectionManager connectionMngr = WAMConnectionManager.GetConnectionManager(Session);
                    Session session = connectionMngr.GetRepositoryByName(
                        repositoryName,
                        forceNew: false,
                        username: "").Session;

                    DocumentInfo doc = documentManager.GetDocument(session, entryId);
                    // A null or empty comment keeps the current one, but the document is saved in
                    // both cases.
                    if (!string.IsNullOrEmpty(comment))
                    {
                        doc.Comment = comment;
                    }
                    doc.Save();

                    // return success
                    debug.Result = new OPResult(true);

                }
                catch (Exception ex)
                {
                    debug.Result = new OPResult(ex);
                }
                return debug.Result;
            }
        }
        /// <summary>
        /// updates a specific version of the document (ie, set a label or comment)
        /// </summary>
        [WebMethod(EnableSession = true)]
        public OPResult UpdateDocumentVersion(string repositoryName, int entryId, int version, OPVersionDetails details)
        {
            using (OPDebug debug = new OPDebug(repositoryName))
            using (var documentManager = OfficeIntegrationDocumentManager.GetDocumentManager())
            {
                try
                {
                    WAMConnectionManager connectionMngr = WAMConnectionManager.GetConnectionManager(Session);
                    Session session = connectionMngr.GetRepositoryByName(
                        repositoryName,
                        forceNew: false,
                        username: "").Session;

                    DocumentInfo doc = documentManager.GetDocument(session, entryId);
                    // If no version matches, docVer is null and the first use of it throws; the
                    // outer catch reports this as an error.
                    var docVer = doc.GetVersionHistory().Where(v => v.Version == version).FirstOrDefault() as DocumentVersion;
                    // The comment changes only when the client asks for it and sends a non-empty
                    // value, so an empty comment cannot erase an existing one.
                    if (details.SaveComment && !string.IsNullOrEmpty(details.Comment))
                    {
                        docVer.Comment = details.Comment;
                    }
                    // AddedLabels and DeletedLabels must not be null, since both are enumerated
                    // without a check. Labels are added before they are removed, so a label listed
                    // in both lists ends up removed.
                    foreach (string addedLabel in details.AddedLabels)
                    {
                        docVer.AddLabel(addedLabel, LabelConflictStrategy.KeepNew);
                    }
                    foreach (string deletedLabel in details.DeletedLabels)
                    {
                        docVer.RemoveLabel(deletedLabel);
                    }
                    // One Save commits the comment and all label changes together.
                    docVer.Save();

                    // return success
                    debug.Result = new OPResult(true);

                }
                catch (Exception ex)
                {
                    debug.Result = new OPResult(ex);
                }
                return debug.Result;
            }
        }
    }
}
