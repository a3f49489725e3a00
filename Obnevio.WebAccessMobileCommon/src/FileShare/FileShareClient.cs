/*
 * Wraps the file-share server for one repository. Every operation looks up the endpoint again
 * through Server(), which throws when none is configured. Sharing reads each file's bytes from a
 * local path matched to it by position. Listings turn the server's shares into the DataObjects
 * types, and revoking sends only the recipients' share tokens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.FileShare.DataObjects;
using Obnevio.WebAccessMobileConfig;
using Obnevio.Stubs.FileShare;

namespace Obnevio.WebAccessMobileCommon.FileShare
{
    /// <summary>
    /// Client of the file-share server at the configured FileShareEndpoint. The listings are made
    /// for the signed-in user of the repository the client is made for.
    /// </summary>
    public class FileShareClient : IFileShareClient
    {
        private readonly WAMRepository m_repo;

        public FileShareClient(WAMRepository repo)
        {
            m_repo = repo;
        }

        /// <summary>
        /// Where a shared file comes from in the application: the entry id and path, as JSON.
        /// </summary>
        public static string GetApplicationFileData(string entryId, string path)
        {
            // Example: entry "12" at path "\Docs" gives the JSON object
            // {"EntryId":"12","Path":"\\Docs"}.
            return new JavaScriptSerializer().Serialize(new Dictionary<string, string> { { "EntryId", entryId }, { "Path", path } });
        }

        public void ShareFiles(ShareFileProperties[] files, List<string> shareFilePaths, int expirationInDays, string senderEmail, string senderSid, string senderUserName,
            string[] recipientEmails, string password, string emailSubject, string emailBody, string accountId)
        {
            // Paths pair with files by index, so shareFilePaths needs at least as many items as
            // files or the indexer throws. Each file is read whole into memory, and the FileSize
            // of the properties is not sent.
            SharedFile[] shared = files.Select((f, i) => new SharedFile { FileName = f.FileName, MimeType = f.MimeType, ApplicationFileData = f.ApplicationFileData, Content = File.ReadAllBytes(shareFilePaths[i]) }).ToArray();
            Server().ShareFiles(accountId, shared, expirationInDays, senderEmail, senderSid, senderUserName, recipientEmails, password);
        }

        public FileShareInfo[] GetShareListing(string accountId)
        {
            // A null sender filter lists every share of the account.
            return Listing(Server().GetShares(accountId, null));
        }

        public FileShareInfo[] GetShareListingForUser(string accountId)
        {
            // Restricts the listing to shares sent by the SID of the repository's signed-in
            // trustee.
            return Listing(Server().GetShares(accountId, m_repo.TrusteeInfo.Sid.Value));
        }

        public void RevokeShares(ShareRecipient[] recipients)
        {
            Server().Revoke(recipients.Select(r => r.ShareToken).ToArray());
        }

        private static FileShareInfo[] Listing(List<Share> shares)
        {
            return shares.Select(s => new FileShareInfo
            {
                File = new ShareFileProperties { FileName = s.File.FileName, MimeType = s.File.MimeType, FileSize = s.File.Content.LongLength, ApplicationFileData = s.File.ApplicationFileData },
                SenderEmail = s.SenderEmail, SenderUserName = s.SenderUserName, Expiration = s.Expiration,
                Recipients = s.Recipients.Select(r => new ShareRecipient { Email = r.Email, ShareToken = r.ShareToken, Status = (ShareTokenStatus)s.StatusOf(r) }).ToArray(),
            }).ToArray();
        }

        private static FileShareServer Server()
        {
            string endpoint = Configuration.Instance.GetConfiguration().FileShareSettings.FileShareEndpoint;
            if (string.IsNullOrEmpty(endpoint))
            {
                throw new InvalidOperationException("No file-share service is configured (FileShareSettings/FileShareEndpoint).");
            }
            // Re-reading the setting on each call means an endpoint set after this client was made
            // is still used.
            return FileShareServer.At(endpoint);
        }
    }
}
