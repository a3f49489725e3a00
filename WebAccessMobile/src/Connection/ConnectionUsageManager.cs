using System.Collections.Generic;

namespace Obnevio.WebAccessMobile.Connection
{
    /// <summary>
    /// The answers given when a device is associated with a repository or forms server connection.
    /// They are returned to the client through the login results.
    /// </summary>
    public class ConnectionUsageManager
    {
        /// <summary>
        /// Result of associating a device with a repository connection.
        /// </summary>
        public class DeviceConnectionResponse
        {
            public bool AssociatedDeviceWithConnection { get; set; }

            /// <summary>
            /// True when the connection is still needed by asynchronous jobs of a previous user.
            /// </summary>
            public bool IsAConnectionNeededForAsyncJobs { get; set; }

            /// <summary>
            /// The id of the job that still needs the connection, when known.
            /// </summary>
            public int? ConnectionNeededForAsyncJobsID { get; set; }
        }

        /// <summary>
        /// Result of a forms server login for a device: the account details and the cookies that
        /// the client keeps.
        /// </summary>
        public class DeviceFormConnectionResponse
        {
            public bool AssociatedDeviceWithConnection { get; set; }
            public string AuthCookie { get; set; }
            public string GroupAuthCookie { get; set; }
            public string SessionCookie { get; set; }
            public List<FormServerCookieEntry> Cookies { get; set; }
            public string Version { get; set; }
            public string Displayname { get; set; }
            public string Email { get; set; }
            public string FullName { get; set; }
            public string Sid { get; set; }
        }

        /// <summary>
        /// One cookie of the forms server, by name and value.
        /// </summary>
        public class FormServerCookieEntry
        {
            public FormServerCookieEntry(string key, string value)
            {
                this.Key = key;
                this.Value = value;
            }

            public string Key { get; private set; }
            public string Value { get; private set; }
        }
    }
}
