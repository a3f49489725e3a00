using System.Web;

namespace Obnevio.WebAccessMobileCommon.Connection
{
    /// <summary>
    /// What a login request carries: who signs in, to which repository or forms server and how
    /// (repository account, Windows account, directory server or cloud account), and the request
    /// and response the login cookies go through. The login code fills in the rest as it goes.
    /// </summary>
    public class LoginCredentials
    {
        public LoginCredentials()
        {
        }

        /// <summary>
        /// A copy of other credentials (the same directory server object is shared).
        /// </summary>
        public LoginCredentials(LoginCredentials other)
        {
            AcsAccountId = other.AcsAccountId;
            AppName = other.AppName;
            Domain = other.Domain;
            FormServer = other.FormServer;
            IsAutoLogin = other.IsAutoLogin;
            IsSecure = other.IsSecure;
            IsWinAuth = other.IsWinAuth;
            Password = other.Password;
            Profile = other.Profile;
            RememberMe = other.RememberMe;
            Repository = other.Repository;
            Request = other.Request;
            Response = other.Response;
            SamlToken = other.SamlToken;
            Server = other.Server;
            SessionKey = other.SessionKey;
            SharedLicense = other.SharedLicense;
            SingleSignOnServer = other.SingleSignOnServer;
            UserName = other.UserName;
        }

        public string UserName { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
        public bool IsWinAuth { get; set; }

        /// <summary>
        /// The repository to sign in to, and the server that holds it.
        /// </summary>
        public string Repository { get; set; }
        public string Server { get; set; }
        public bool IsSecure { get; set; }
        public string FormServer { get; set; }

        /// <summary>
        /// The authentication profile asked for.
        /// </summary>
        public string Profile { get; set; }
        public bool IsAutoLogin { get; set; }
        public bool RememberMe { get; set; }

        /// <summary>
        /// The directory server of a single sign-on login; null for other logins.
        /// </summary>
        public SsoInfo SingleSignOnServer { get; set; }
        public string SamlToken { get; set; }

        /// <summary>
        /// The cloud account and the session key of a cloud login.
        /// </summary>
        public string AcsAccountId { get; set; }
        public string SessionKey { get; set; }

        /// <summary>
        /// The application name the repository connection is opened under, and whether it uses a
        /// shared licence.
        /// </summary>
        public string AppName { get; set; }
        public bool SharedLicense { get; set; }

        public HttpRequest Request { get; set; }
        public HttpResponse Response { get; set; }
    }
}
