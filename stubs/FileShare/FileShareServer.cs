// Stands in for the file-share server (the service at the setting FileShareSettings/FileShareEndpoint
// that keeps files shared by link with recipients outside the repository). The server cannot be had
// here; this replacement runs in the process and keeps, per account, the shared files with their
// recipients, expiry and password, lists them for the account or for one sender, and revokes them
// per recipient. It sends no mail. It is reached only at an address on this machine; any other
// address answers as a server that is not there.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Obnevio.Stubs.FileShare
{
    public enum ShareStatus { Active = 1, Expired = 2, Revoked = 3 }

    public sealed class SharedFile
    {
        public string FileName, MimeType, ApplicationFileData;
        public byte[] Content;
    }

    public sealed class Recipient
    {
        public string Email, ShareToken;
        public bool Revoked;
    }

    /// <summary>One file shared with its recipients (one link token each).</summary>
    public sealed class Share
    {
        public SharedFile File;
        public string SenderEmail, SenderSid, SenderUserName, Password;
        public DateTime Expiration;
        public List<Recipient> Recipients;

        public ShareStatus StatusOf(Recipient recipient) =>
            recipient.Revoked ? ShareStatus.Revoked : Expiration <= DateTime.UtcNow ? ShareStatus.Expired : ShareStatus.Active;
    }

    public sealed class FileShareServer
    {
        private static readonly Dictionary<string, FileShareServer> Servers = new Dictionary<string, FileShareServer>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, List<Share>> m_accounts = new Dictionary<string, List<Share>>();

        /// <summary>The server at the address; only addresses on this machine have one.</summary>
        public static FileShareServer At(string address)
        {
            Uri uri;
            if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || !(uri.IsLoopback || string.Equals(uri.Host, Environment.MachineName, StringComparison.OrdinalIgnoreCase)))
                throw new HttpRequestException("No file-share server answers at '" + address + "'.");
            lock (Servers)
            {
                FileShareServer server;
                if (!Servers.TryGetValue(uri.GetLeftPart(UriPartial.Path), out server))
                    Servers[uri.GetLeftPart(UriPartial.Path)] = server = new FileShareServer();
                return server;
            }
        }

        /// <summary>Shares each file with every recipient for the days given, behind the one password.</summary>
        public void ShareFiles(string accountId, SharedFile[] files, int expirationInDays, string senderEmail, string senderSid, string senderUserName, string[] recipientEmails, string password)
        {
            lock (m_accounts)
            {
                List<Share> shares;
                if (!m_accounts.TryGetValue(accountId ?? "", out shares))
                    m_accounts[accountId ?? ""] = shares = new List<Share>();
                shares.AddRange(files.Select(file => new Share
                {
                    File = file, SenderEmail = senderEmail, SenderSid = senderSid, SenderUserName = senderUserName, Password = password,
                    Expiration = DateTime.UtcNow.AddDays(expirationInDays),
                    Recipients = recipientEmails.Select(email => new Recipient { Email = email, ShareToken = Guid.NewGuid().ToString("N") }).ToList(),
                }));
            }
        }

        /// <summary>The account's shares; with a sender, only the ones that sender made.</summary>
        public List<Share> GetShares(string accountId, string senderSid)
        {
            lock (m_accounts)
            {
                List<Share> shares;
                return m_accounts.TryGetValue(accountId ?? "", out shares) ? shares.Where(s => senderSid == null || s.SenderSid == senderSid).ToList() : new List<Share>();
            }
        }

        /// <summary>Ends the links of the given tokens.</summary>
        public void Revoke(IEnumerable<string> shareTokens)
        {
            lock (m_accounts)
            {
                foreach (Recipient recipient in m_accounts.Values.SelectMany(shares => shares).SelectMany(s => s.Recipients).Where(r => shareTokens.Contains(r.ShareToken)))
                    recipient.Revoked = true;
            }
        }
    }
}
