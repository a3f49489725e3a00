namespace Obnevio.WebAccessMobile.Connection
{
    using Obnevio.WebAccessMobileCommon.Connection;
    using Obnevio.WebAccessMobileCommon.Util;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    /// <summary>
    /// A singleton class that handles logging into and maintaining/disconnecting from
    /// an ACS account across WAM sessions.
    /// </summary>
    public class AcsConnectionManager
    {
        /// <summary>
        /// The single instance of the ACS connection manager.
        /// </summary>
        private static readonly AcsConnectionManager Manager = new AcsConnectionManager();

        /// <summary>
        /// The session keys of all established ACS connections.  The URL is the key of the first
        /// tuple, and the account ID is the key of the second tuple.
        /// </summary>
        private readonly Dictionary<Tuple<string, string>, string> _sessionKeys = new Dictionary<Tuple<string, string>, string>();

        /// <summary>
        /// Prevents instantiation outside of this class.
        /// </summary>
        private AcsConnectionManager()
        {
        }

        /// <summary>
        /// Gets the instance of the ACS connection manager.
        /// </summary>
        public static AcsConnectionManager Instance
        {
            // The one shared instance means session keys outlive any single WAM session and last
            // as long as the process.
            get { return Manager; }
        }

        /// <summary>
        /// Checks whether there's an established connection to the ACS account with the
        /// specified URL and account ID.  If there is, this method simply returns true.
        /// Otherwise the URL and account ID are validated and the connection state is returned.
        /// </summary>
        /// <param name="url">The URL to log in to.</param>
        /// <param name="username">The username to log in with.</param>
        /// <param name="password">The password to log in with.</param>
        /// <param name="accountId">The account ID to log into.</param>
        /// <returns>True if there is an established connection, false otherwise.</returns>
        public bool TryLogIn(string url, string username, string password, string accountId)
        {
            // A cached session returns true before any validation. With no session, a null or
            // empty url or accountId throws ArgumentNullException, and the empty string is
            // included.
            if (IsLoggedIn(url, accountId))
            {
                return true;
            }

            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentNullException("url");
            }

            if (string.IsNullOrEmpty(accountId))
            {
                throw new ArgumentNullException("accountId");
            }

            return IsLoggedIn(url, accountId);
        }

        /// <summary>
        /// Checks whether there's an established connection for the specfied URL and account ID.
        /// </summary>
        /// <param name="url">The URL to log in to.</param>
        /// <param name="accountId">The account ID to log into.</param>
        /// <returns>True if the connection was successful, false otherwise.</returns>
        public bool IsLoggedIn(string url, string accountId)
        {
            Tuple<string, string> key = GetKey(url, accountId);
            return !string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(accountId)
                                              && _sessionKeys.ContainsKey(key)
                                              && !string.IsNullOrEmpty(_sessionKeys[key]);
        }

        /// <summary>
        /// If there's an established connection with this URL and account ID, forget the
        /// session key.  This results in WAM needing to log in via ACS the next time it needs
        /// a session key for this ACS account.
        /// </summary>
        /// <param name="url">The URL to log in to.</param>
        /// <param name="accountId">The account ID to log into.</param>
        public void Disconnect(string url, string accountId)
        {
            if (IsLoggedIn(url, accountId))
            {
                // The value is set to null rather than removed, so the entry stays but IsLoggedIn
                // reports false for it.
                _sessionKeys[GetKey(url, accountId)] = null;
            }
        }

        /// <summary>
        /// Forgets all currently known session keys.
        /// </summary>
        public void DisconnectAll()
        {
            // Unlike Disconnect, this removes the entries themselves.
            _sessionKeys.Clear();
        }

        /// <summary>
        /// Retrieves the list of users in the ACS account with this URL and account ID.
        /// </summary>
        /// <param name="url">The URL to log in to.</param>
        /// <param name="accountId">The account ID to log into.</param>
        /// <returns>The list of users in the ACS account with this URL and account ID.</returns>
        public List<string> GetUserList(string url, string accountId)
        {
            // Returning null rather than an empty list signals that there is no session. Callers
            // must tell this apart from an account with no users.
            if (!IsLoggedIn(url, accountId))
            {
                return null;
            }

            // Host and port come from url, while scheme, path and query are replaced. For
            // accountId "42" the path becomes /ACS/getuserlist/42, with the stored session key as
            // the sessionKey query value.
            UriBuilder user_list_uri = new UriBuilder(url)
            {
                Scheme = "https",
                Path = string.Format("/ACS/getuserlist/{0}", accountId),
                Query = string.Format("sessionKey={0}", _sessionKeys[GetKey(url, accountId)])
            };

            bool shouldLog = false;

            try
            {
                // GetResponse itself throws WebException for error statuses such as 401 or 500.
                // That exception reaches the catch with shouldLog still false and is rethrown
                // unchanged.
                WebRequest m_webRequest = WebRequest.Create(user_list_uri.Uri);
                
                using (HttpWebResponse response = m_webRequest.GetResponse() as HttpWebResponse)
                {
                    if (response == null)
                    {
                        return null;
                    }

                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        // 401 and 403 are kept out of shouldLog, so authorization failures
                        // propagate without being standardized.
                        if (response.StatusCode != HttpStatusCode.Forbidden && response.StatusCode != HttpStatusCode.Unauthorized)
                        {
                            shouldLog = true;
                        }

                        throw new Exception(string.Format("ACS Server error (HTTP {0}: {1}).", response.StatusCode, response.StatusDescription));
                    }

                    Stream receiveStream = response.GetResponseStream();
                    if (receiveStream == null)
                    {
                        return null;
                    }

                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(UserList));
                    UserList ul = serializer.ReadObject(receiveStream) as UserList;
                    // Only user names are kept, and only from this single response. If
                    // deserialization yields no UserList, null is returned.
                    return ul != null ? ul.Items.Select(u => u.Name).ToList() : null;
                }
            }
            catch (Exception e)
            {
                // The exception is standardized only when shouldLog was set. Otherwise the bare
                // throw keeps the original exception and its stack trace.
                if (shouldLog)
                {
                    throw ErrorHandler.Standardize(e);
                }

                throw;
            }
        }

        /// <summary>
        /// Gets a new Tuple{string, string} key to use for the session key dictionary.
        /// </summary>
        /// <param name="url">The URL to log in to.</param>
        /// <param name="accountId">The account ID to log into.</param>
        /// <returns>The constructed tuple.</returns>
        private Tuple<string, string> GetKey(string url, string accountId)
        {
            return new Tuple<string, string>(url, accountId);
        }

        /// <summary>
        /// Represents a user.
        /// </summary>
        [DataContract]
        private class User
        {
            /// <summary>
            /// Gets or sets the customer ID for the user.  Users in ACS are identical if they
            /// have the same customer ID, ID, SID, and name.
            /// </summary>
            [DataMember]
            public string CustomerID
            {
                get;
                set;
            }

            /// <summary>
            /// Gets or sets the ID of the user.  Not guaranteed to be unique across ACS
            /// accounts, but within one is.
            /// </summary>
            [DataMember]
            public int ID
            {
                get;
                set;
            }

            /// <summary>
            /// Gets or sets the SID of the user.
            /// </summary>
            [DataMember]
            public string SID
            {
                get;
                set;
            }

            /// <summary>
            /// Gets or sets the name of the user.
            /// </summary>
            [DataMember]
            public string Name
            {
                get;
                set;
            }

            /// <summary>
            /// Gets or sets a value indicating whether or not the member is read-only.  Read-only members
            /// cannot have their names changed.
            /// </summary>
            [DataMember]
            public bool IsReadOnly
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Represents a list of users.
        /// </summary>
        [DataContract]
        private class UserList
        {
            /// <summary>
            /// No Name is given, so the JSON keys must match these property names exactly, case
            /// included: Items, NextPageLink and Count.
            /// </summary>
            [DataMember]
            public User[] Items { get; set; }

            [DataMember]
            public string NextPageLink { get; set; }

            [DataMember]
            public string Count { get; set; }
        }
    }
}
