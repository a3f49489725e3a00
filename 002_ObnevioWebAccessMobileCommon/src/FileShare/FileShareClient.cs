using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.FileShare.DataObjects;
using Obnevio.WebAccessMobileConfig;

namespace Obnevio.WebAccessMobileCommon.FileShare
{
    /// <summary>
    /// Client of the file-share service at the configured FileShareEndpoint, in JSON over HTTP:
    /// POST shares (the share as the form field "share", then the files), GET shares?accountId=
    /// (with senderSid= for the shares of one sender) and POST shares/revoke (the recipients).
    /// The listings are made for the signed-in user of the repository the client is made for.
    /// </summary>
    public class FileShareClient : IFileShareClient
    {
        private readonly WAMRepository m_repo;
        private readonly JavaScriptSerializer m_json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public FileShareClient(WAMRepository repo)
        {
            m_repo = repo;
        }

        /// <summary>
        /// Where a shared file comes from in the application: the entry id and path, as JSON.
        /// </summary>
        public static string GetApplicationFileData(string entryId, string path)
        {
            return new JavaScriptSerializer().Serialize(new Dictionary<string, string> { { "EntryId", entryId }, { "Path", path } });
        }

        public void ShareFiles(ShareFileProperties[] files, List<string> shareFilePaths, int expirationInDays, string senderEmail, string senderSid, string senderUserName,
            string[] recipientEmails, string password, string emailSubject, string emailBody, string accountId)
        {
            var share = new Dictionary<string, object>
            {
                { "Files", files }, { "ExpirationInDays", expirationInDays }, { "SenderEmail", senderEmail }, { "SenderSid", senderSid },
                { "SenderUserName", senderUserName }, { "RecipientEmails", recipientEmails }, { "Password", password },
                { "EmailSubject", emailSubject }, { "EmailBody", emailBody }, { "AccountId", accountId },
            };
            using (MultipartFormDataContent content = new MultipartFormDataContent())
            {
                content.Add(new StringContent(m_json.Serialize(share), Encoding.UTF8, "application/json"), "share");
                for (int i = 0; i < shareFilePaths.Count; i++)
                {
                    content.Add(new ByteArrayContent(File.ReadAllBytes(shareFilePaths[i])), "file" + i, files[i].FileName);
                }
                Send(HttpMethod.Post, "shares", content);
            }
        }

        public FileShareInfo[] GetShareListing(string accountId)
        {
            return m_json.Deserialize<FileShareInfo[]>(Send(HttpMethod.Get, "shares?accountId=" + Uri.EscapeDataString(accountId ?? ""), null));
        }

        public FileShareInfo[] GetShareListingForUser(string accountId)
        {
            string query = "shares?accountId=" + Uri.EscapeDataString(accountId ?? "") + "&senderSid=" + Uri.EscapeDataString(m_repo.TrusteeInfo.Sid.Value);
            return m_json.Deserialize<FileShareInfo[]>(Send(HttpMethod.Get, query, null));
        }

        public void RevokeShares(ShareRecipient[] recipients)
        {
            Send(HttpMethod.Post, "shares/revoke", new StringContent(m_json.Serialize(recipients), Encoding.UTF8, "application/json"));
        }

        // The request runs off the request thread, so waiting for it cannot deadlock on the
        // ASP.NET synchronization context. A failed request throws.
        private static string Send(HttpMethod method, string path, HttpContent content)
        {
            string endpoint = Configuration.Instance.GetConfiguration().FileShareSettings.FileShareEndpoint;
            if (string.IsNullOrEmpty(endpoint))
            {
                throw new InvalidOperationException("No file-share service is configured (FileShareSettings/FileShareEndpoint).");
            }
            return Task.Run(async () =>
            {
                using (HttpClient client = new HttpClient())
                using (HttpRequestMessage request = new HttpRequestMessage(method, endpoint.TrimEnd('/') + "/" + path) { Content = content })
                using (HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }).GetAwaiter().GetResult();
        }
    }
}
