using System;
using Obnevio.WebAccessMobileCommon.Connection;

namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// A user signed in from a device: the device, the credentials and the repository. Kept in
    /// the global web storage (device to user, session to user, job to user); two ids are equal
    /// when all of their parts are, so a new login finds the sessions of the same user again.
    /// </summary>
    [Serializable]
    public sealed class WAMUserID : IEquatable<WAMUserID>
    {
        public WAMUserID(string deviceId, string userName, string profile, string repository, string password)
            : this(deviceId, userName, profile, repository, password, null)
        {
        }

        public WAMUserID(string deviceId, string userName, string profile, string repository, string password, SsoInfo singleSignOnServer)
        {
            DeviceID = deviceId;
            UserName = userName;
            Profile = profile;
            RepoName = repository;
            Password = password;
            SingleSignOnServer = singleSignOnServer;
        }

        public string DeviceID { get; private set; }

        public string UserName { get; private set; }

        /// <summary>
        /// The authentication profile the user signed in with.
        /// </summary>
        public string Profile { get; private set; }

        public string RepoName { get; private set; }

        public string Password { get; private set; }

        /// <summary>
        /// The directory server the user signed in through; null for a repository account.
        /// </summary>
        public SsoInfo SingleSignOnServer { get; private set; }

        public bool Equals(WAMUserID other)
        {
            return !ReferenceEquals(other, null) &&
                   DeviceID == other.DeviceID &&
                   UserName == other.UserName &&
                   Profile == other.Profile &&
                   RepoName == other.RepoName &&
                   Password == other.Password &&
                   SsoServerName == other.SsoServerName &&
                   SsoDatabaseName == other.SsoDatabaseName;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as WAMUserID);
        }

        public override int GetHashCode()
        {
            int hash = 17;
            foreach (string part in new[] { DeviceID, UserName, Profile, RepoName, Password, SsoServerName, SsoDatabaseName })
            {
                hash = unchecked(hash * 31 + (part == null ? 0 : part.GetHashCode()));
            }
            return hash;
        }

        public static bool operator ==(WAMUserID a, WAMUserID b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(WAMUserID a, WAMUserID b)
        {
            return !(a == b);
        }

        private string SsoServerName => SingleSignOnServer?.ServerName;

        private string SsoDatabaseName => SingleSignOnServer?.DatabaseName;
    }
}
