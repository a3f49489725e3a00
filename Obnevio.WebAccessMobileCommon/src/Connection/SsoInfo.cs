/*
 * Holds the server, database, organization and secure flag of a single sign-on connection, and
 * defines three exceptions whose messages are looked up by key in StringTable when they are built.
 * Only ConnectionException carries extra data: a repository name that callers can read or replace
 * after construction.
 */
using Obnevio.WebAccessMobileResources;
using System;

namespace Obnevio.WebAccessMobileCommon.Connection
{
    [Serializable]
    public class SsoInfo
    {
        public string ServerName { get; set; }

        public string DatabaseName { get; set; }

        public string Organization { get; set; }

        public bool isSecure { set; get; }

        /// <summary>
        /// Leaves the three strings null and isSecure false until callers set them.
        /// </summary>
        public SsoInfo()
        {

        }
    }

    public class ConnectionException : Exception
    {
        private string m_reposName;

        /// <summary>
        /// The message comes only from the INVALID_CONNECTION key, so the repository name is kept
        /// in RepositoryName and is not part of Message.
        /// </summary>
        public ConnectionException(string reposName) : base(StringTable.GetString("INVALID_CONNECTION"))
        {
            m_reposName = reposName;
        }

        public string RepositoryName
        {
            get
            {
                return m_reposName;
            }
            set
            {
                m_reposName = value;
            }
        }
    }

    /// <summary>
    /// Exception for denied login attempts
    /// </summary>
    public class UserDeniedException : Exception
    {
        public UserDeniedException()
            : base(StringTable.GetString("USERNAME_DENIED"))
        {
        }
    }

    /// <summary>
    /// Exception for when the user enters the wrong authentication credentials
    /// </summary>
    public class AuthenticationException : Exception
    {
        public AuthenticationException()
            : base(StringTable.GetString("USERNAME_PASSWORD_INCORRECT_MSG"))
        {
        }
    }
}
