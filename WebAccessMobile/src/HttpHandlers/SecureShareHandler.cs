/*
 * Web methods that share repository documents through FileShareClient, list a user's shares and
 * revoke shares. ShareFiles writes each requested document to a per-session temp file. Documents
 * with an electronic file are copied by ExportFile, and the others are rendered to PDF through
 * MobileExport. It adds up the sizes, optionally reports an audit event per document through
 * CreateShareAuditEvent, and enforces MaxShareSizeBytes on the total. It then hands the file
 * properties and temp paths to FileShareClient.ShareFiles. Each web method falls back to the
 * logged-in repository when none is named, and throws error 9067 when none exists either.
 */
using Obnevio.DocumentServices;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Audit;
using Obnevio.WebAccessMobile.Base;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.FileShare;
using Obnevio.WebAccessMobileCommon.FileShare.DataObjects;
using Obnevio.WebAccessMobileCommon.Util;
using Configuration = Obnevio.WebAccessMobileConfig.Configuration;
using Obnevio.WebAccessMobileResources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.SessionState;
using Obnevio.WebAccessMobile.Helper;
using Obnevio.WebAccessMobile.Operation;
using Obnevio.WebAccessMobile.Exceptions;

namespace Obnevio.WebAccessMobile.HTTPHandlers
{
    public class SecureShareHandler
        :
            BaseWAIHttpHandler,
            IReadOnlySessionState,
            IRequiresSessionState
    {
        /// <summary>
        /// 100 * 1024 * 1024 = 104,857,600 bytes (100 MiB), compared with the summed size of every
        /// document in one ShareFiles call rather than with each file.
        /// </summary>
        public const long MaxShareSizeBytes = 100 * 1024 * 1024;

        /// <summary>
        /// Copies the stream to filePath in 64 KiB chunks and returns the number of bytes written.
        /// The path is registered with TempFileManager before the file is created. If reading or
        /// writing throws, the exception is logged and -1 is returned instead of propagating.
        /// </summary>
        protected long ExportFile(DocumentInfo _doc, ObnevioReadStream stream, string filePath)
        {
            long fileSize = 0;
            TempFileManager.AddPath(filePath);
            using (var output = File.Open(filePath, FileMode.Create))
            {
                var writer = new BinaryWriter(output);
                try
                {
                    byte[] buffer = new byte[1024 * 64];
                    int n;

                    // Read returns 0 at the end of the stream, which ends the loop; a 150,000-byte
                    // file arrives as 65,536 + 65,536 + 18,928 bytes.
                    while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        writer.Write(buffer, 0, n);
                        writer.Flush();
                        fileSize += n;
                    }

                    stream.Close();
                }
                catch (Exception e)
                {
                    AppServerLogger.LogException(e);
                    // ShareFiles turns this -1 into its download-failure exception for the
                    // document.
                    return -1;
                }
                finally
                {
                    stream.Close();
                    writer.Close();
                }
            }

            return fileSize;
        }

        /// <summary>
        /// Reports a SecureShareFile audit event for one document and returns true, but only when
        /// the session's success audit mask includes ViewAuditReason; otherwise it does nothing and
        /// returns false. AuditReasonId is set only if reasonId matches one of the reasons listed
        /// for the user and this event type. If nothing matches, the event is still reported
        /// without it.
        /// </summary>
        protected bool CreateShareAuditEvent(WAMRepository repo, int docId, string extension, int reasonId, string comment)
        {
            if (repo.Session.SuccessAuditMask.HasFlag(AuditClasses.ViewAuditReason))
            {
                AuditEvent auditEvent = new AuditEvent(AuditEventType.SecureShareFile, repo.Session);
                using (AuditReasonReader reasons = Auditing.GetAuditReasons(repo.Session.UserName, AuditEventType.SecureShareFile, repo.Session))
                {
                    foreach (IAuditReason reason in reasons)
                    {
                        if (reason.Id == reasonId)
                        {
                            auditEvent.AuditReasonId = reason.Id;
                            break;
                        }
                    }
                }
                auditEvent.Format = extension;
                auditEvent.EntryId = docId;
                // An empty or null comment leaves the event's Comment untouched.
                if (!string.IsNullOrEmpty(comment))
                {
                    auditEvent.Comment = comment;
                }
                auditEvent.ReportAuditEvent();
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Returns true only after FileShareClient.ShareFiles completes; any failure along the way
        /// is logged and rethrown rather than reported as false.
        /// </summary>
        [WAMWebMethod]
        public bool ShareFiles(
            string repository,
            int[] docIds,
            int expirationInDays,
            string senderEmail, 
            string[] recipientEmails,
            string password,
            string emailSubject,
            string emailBody,
            int reasonId,
            string comment)
        {
            List<ShareFileProperties> shareFiles = new List<ShareFileProperties>();
            List<string> attachments = new List<string>(docIds.Length);

            WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject();

            // A missing repository name falls back to the logged-in repository; if there is none,
            // the 9067 session-timeout error is thrown before any file work.
            if (string.IsNullOrEmpty(repository))
                repository = session.ConnectionManager.GetLoggedInRepositoryName();
            if (string.IsNullOrEmpty(repository))
            {
                ObnevioRepositoryException l = new ObnevioRepositoryException(
                    9067, StringTable.GetString("SESSION_TIMEOUT"));
                throw l;
            }

            var entries = session.ConnectionManager.GetRepositoryByName(repository);

            try
            {
                long totalFileSize = 0;
                bool isPDF;
                foreach (int docId in docIds)
                {
                    long fileSize = 0;
                    isPDF = false;
                    // The temp name joins the session id, repository and document id; for session
                    // "abc", repository "Repo" and document 42 it ends in "abc_Repo_42_share"
                    // under the configured temp directory.
                    string tempFilePath = Configuration.Instance.GetTempDirectoryPath() +
                                   "\\" + HttpContext.Current.Session.SessionID + "_" + repository + "_" + docId.ToString() + "_share";

                    DocumentInfo doc = entries.OpenEntries.GetEntry(docId, OpenOption.UseCached, ShortcutOption.ReturnShortcut) as DocumentInfo;
                    if (doc == null)
                    {
                        throw new Exception(string.Format(StringTable.GetString("EXCEPTION_FILESHARE_DOWNLOAD_FAIL"), docId));
                    }

                    string filename;
                    ObnevioReadStream stream = doc.ReadEdoc(out filename);

                    // A document without an electronic file is exported as a PDF covering its text
                    // page count, and its size is then read from the file MobileExport wrote.
                    if (!doc.IsElectronicDocument)
                    {
                        using (MobileExport mobileExport = new MobileExport(repository, docId, BaseWAIHttpHandler.Session))
                        {
                            int maxGifPageSize = 100;
                            isPDF = true;
                            mobileExport.ExportPage(repository, null, tempFilePath, DocumentPageFormat.Pdf, isPDF, doc.GetStatistics().TextPageCount, maxGifPageSize, null, doc.CurrentVersion);
                        }

                        FileInfo f = new FileInfo(tempFilePath);
                        fileSize = f.Length;
                    }
                    else
                    {
                        fileSize = ExportFile(doc, stream, tempFilePath);
                    }

                    // Only the ExportFile branch can yield -1, and it aborts the whole share for
                    // that document id.
                    if (fileSize < 0)
                    {
                        throw new Exception(string.Format(StringTable.GetString("EXCEPTION_FILESHARE_DOWNLOAD_FAIL"), docId));
                    }
                        
                    totalFileSize += fileSize;

                    // The MIME type becomes application/pdf only when the document has none of its
                    // own and was exported to PDF.
                    shareFiles.Add(new ShareFileProperties()
                    {
                        FileName = doc.Name,
                        MimeType = string.IsNullOrEmpty(doc.MimeType) && isPDF ? "application/pdf" : doc.MimeType,
                        FileSize = fileSize,
                        ApplicationFileData = FileShareClient.GetApplicationFileData(doc.Id.ToString(), doc.Path)
                    });
                    attachments.Add(tempFilePath);

                    // A reasonId of 0 skips auditing. Events are reported per document before the
                    // size check, so they are reported even when the total later exceeds the
                    // limit.
                    if (reasonId != 0)
                    {
                        CreateShareAuditEvent(entries, doc.Id, doc.Extension, reasonId, comment);
                    }
                }

                // The check runs only after every document is exported. Three 40 MiB files total
                // 120 MiB, which exceeds 100, and the message receives 100 and 120, both in whole
                // MiB by integer division.
                if (totalFileSize > MaxShareSizeBytes)
                {
                    throw new Exception(string.Format(StringTable.GetString("EXCEPTION_FILESHARE_SIZE_EXCEED"), 
                        (MaxShareSizeBytes / 1024 / 1024), totalFileSize / 1024 / 1024));
                }
                    
                string emailAddress = string.Empty;
                // When the repository holds a SAML token, the name claim from it is passed to the
                // share service as the user's address; otherwise an empty string is passed.
                if (!string.IsNullOrEmpty(entries.Token))
                {
                    emailAddress = WAMConnectionManager.GetSAMLValueByName("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", entries.Token);
                }

                // If the caller gives no sender address, the one from FileShareSettings in
                // configuration is used.
                if (string.IsNullOrEmpty(senderEmail))
                {
                    senderEmail = Configuration.Instance.GetConfiguration().FileShareSettings.FileShareSenderEmail;
                }
                
                FileShareClient fileShareService = new FileShareClient(entries);
                fileShareService.ShareFiles(
                    shareFiles.ToArray(),
                    attachments,
                    expirationInDays,
                    senderEmail,
                    entries.TrusteeInfo.Sid.Value,
                    emailAddress,
                    recipientEmails,
                    password,
                    emailSubject,
                    emailBody,
                    WAMConnectionManager.GetCloudAccountId());
            }

            catch (Exception e)
            {
                AppServerLogger.LogException(e);
                throw;
            }

            finally
            {
                // Runs on success and failure alike, deleting every path in attachments; a path is
                // added there only after its document's size has been recorded.
                foreach (string file in attachments)
                {
                    File.Delete(file);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the shares listed for the cloud account; any exception, including the
        /// session-timeout error, yields an empty array instead of an error.
        /// </summary>
        [WAMWebMethod]
        public FileShareInfo[] GetShareListing(string repository)
        {
            try
            {
                WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject();

                if (string.IsNullOrEmpty(repository))
                    repository = session.ConnectionManager.GetLoggedInRepositoryName();
                if (string.IsNullOrEmpty(repository))
                {
                    ObnevioRepositoryException l = new ObnevioRepositoryException(
                        9067, StringTable.GetString("SESSION_TIMEOUT"));
                    throw l;
                }

                WAMRepository entries = session.ConnectionManager.GetRepositoryByName(repository);
                FileShareClient fileShareService = new FileShareClient(entries);

                return fileShareService.GetShareListingForUser(WAMConnectionManager.GetCloudAccountId());
            }
            catch
            {
                return new FileShareInfo[0];
            }
        }

        /// <summary>
        /// Revokes the shares of the given recipients and returns true; any error, including the
        /// 9067 session timeout, reaches the caller.
        /// </summary>
        [WAMWebMethod]
        public bool RevokeShares(string repository, ShareRecipient[] Recipients)
        {
            try
            {
                WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject();

                if (string.IsNullOrEmpty(repository))
                    repository = session.ConnectionManager.GetLoggedInRepositoryName();
                if (string.IsNullOrEmpty(repository))
                {
                    ObnevioRepositoryException l = new ObnevioRepositoryException(
                        9067, StringTable.GetString("SESSION_TIMEOUT"));
                    throw l;
                }

                WAMRepository entries = session.ConnectionManager.GetRepositoryByName(repository);
                FileShareClient fileShareService = new FileShareClient(entries);

                fileShareService.RevokeShares(Recipients);

                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
