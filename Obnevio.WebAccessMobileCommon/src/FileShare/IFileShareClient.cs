/*
 * Contract for sharing files with recipients, listing shares by account or for a user, and
 * revoking shares.
 */
using Obnevio.WebAccessMobileCommon.FileShare.DataObjects;
using System.Collections.Generic;

namespace Obnevio.WebAccessMobileCommon.FileShare
{
    public interface IFileShareClient
    {
        /// <summary>
        /// Takes file properties and their paths as separate collections, an expiry in days, and
        /// the sender and recipient details.
        /// </summary>
        void ShareFiles(ShareFileProperties[] files, List<string> shareFilePaths, int expirationInDays, string senderEmail, string senderSid, string senderUserName, 
            string[] recipientEmails, string password, string emailSubject, string emailBody, string accountId);
        FileShareInfo[] GetShareListing(string accountId);
        FileShareInfo[] GetShareListingForUser(string accountId);
        void RevokeShares(ShareRecipient[] recipients);
    }
}
