// Stands in for the repository client library's connection types (Obnevio.RepositoryAccess.Session, Server,
// RepositoryRegistration, Repository and their collections, and the exceptions a log-in throws). Any server
// name leads to the in-process repositories of RepositoryStore; a repository is found by its name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using LfPortable.Security.Principal;
using Obnevio.SecurityTokenService;

namespace Obnevio.RepositoryAccess
{
    /// <summary>Thrown when the user name or password is wrong, or the user lacks the right for a call.</summary>
    public class AccessDeniedException : ObnevioRepositoryException
    {
        public AccessDeniedException() : base(9013, "Access denied.") { }
        public AccessDeniedException(string message) : base(9013, message) { }
        internal AccessDeniedException(int errorCode, string message) : base(errorCode, message) { }
    }

    /// <summary>Error numbers the repository reports, as the callers test for them.</summary>
    public enum LfErrorEnum
    {
        ENTRYID_NOT_FOUND = 9001,
        ENTRYNAME_ALREADY_EXISTS = 9002,
        ENTRY_ACCESS_DENIED = 9013,
        NAME_TOO_LONG = 9016,
        FAILED_ADD_DOCUMENT_TO_FLDR = 9018,
        VOLUME_LOCKED = 9051,
    }

    /// <summary>An error the repository reports, with its number (9001 not found, 9002 name taken, 9013 access denied, 9067 not connected).</summary>
    public class ObnevioRepositoryException : Exception
    {
        public ObnevioRepositoryException(int errorCode) : this(errorCode, "Repository error " + errorCode + ".") { }
        public ObnevioRepositoryException(int errorCode, string message) : base(message) { ErrorCode = errorCode; }
        public ObnevioRepositoryException(string message, ObnevioRepositoryException inner) : base(message, inner) { ErrorCode = inner?.ErrorCode ?? 0; }
        public int ErrorCode { get; }
    }

    public partial class Server
    {
        public Server(string serverName) : this(serverName, 80, false) { }

        public Server(string serverName, int port, bool useSsl)
        {
            Name = serverName;
            Port = port;
            IsConnectionSecure = useSsl;
        }

        public string Name { get; set; }
        public int Port { get; set; }
        public bool IsConnectionSecure { get; set; }
        public bool IsComplete => true;
        public string Serial => "STANDIN-0001";
        public string Version => "10.4.0.0";
        public int VersionNumber => 1040;
        public List<string> Features { get; } = new List<string> { "Watermark" };

        public static ServerCollection GetAllServers() => new ServerCollection(new[] { new Server(Environment.MachineName) });

        public RepositoryRegistrationCollection GetRepositories() =>
            new RepositoryRegistrationCollection(RepositoryStore.All.Select(r => new RepositoryRegistration(this, r.Name)));

        public void Refresh() { }
    }

    public partial class ServerCollection : IEnumerable<Server>
    {
        readonly List<Server> servers;
        internal ServerCollection(IEnumerable<Server> servers) { this.servers = servers.ToList(); }
        public IEnumerator<Server> GetEnumerator() => servers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class RepositoryRegistration
    {
        public RepositoryRegistration(string serverName, string repositoryName) : this(new Server(serverName), repositoryName) { }

        public RepositoryRegistration(string serverName, string repositoryName, int port, int securePort)
            : this(new Server(serverName, port, false), repositoryName)
        {
            Port = port;
            SecurePort = securePort;
        }

        public RepositoryRegistration(Server server, string repositoryName)
        {
            this.server = server;
            Name = repositoryName;
            ServerName = server?.Name;
        }

        public RepositoryRegistration(Server server, object repositoryName) : this(server, Convert.ToString(repositoryName)) { }

        readonly Server server;
        public string Name { get; set; }
        public string ServerName { get; set; }
        public int Port { get; set; } = 80;
        public int SecurePort { get; set; } = 443;
        public bool UseTls { get; set; }
        public Server GetServer() => server;

        internal StoreRepository Store => RepositoryStore.Get(Name);

        public override string ToString() => Name;
    }

    public partial class RepositoryRegistrationCollection : IEnumerable<RepositoryRegistration>
    {
        readonly List<RepositoryRegistration> items;
        internal RepositoryRegistrationCollection(IEnumerable<RepositoryRegistration> items) { this.items = items.ToList(); }
        public IEnumerator<RepositoryRegistration> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Repository
    {
        readonly RepositoryRegistration registration;
        public Repository(RepositoryRegistration registration) { this.registration = registration; }
        public Repository(Session session) : this(session.Repository) { }
        public object Uuid => registration.Store.Uuid;
        public static IEnumerable<string> GetAllTimeZones(Session session) => TimeZoneInfo.GetSystemTimeZones().Select(z => z.Id).ToList();
    }

    /// <summary>A user's connection to one repository.</summary>
    public partial class Session : ISession, IDisposable
    {
        public Session() { }

        internal StoreRepository Store => Repository?.Store ?? throw new NoConnectionException();
        internal StoreUser User { get; private set; }
        SessionLocale locale = new SessionLocale();

        public RepositoryRegistration Repository { get; set; }
        public string ApplicationName { get; set; }
        public bool AutoReconnect { get; set; }
        public bool KeepAlive { get; set; }
        public bool CanShareLicense { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsSecure { get; set; }
        public Guid Guid { get; } = Guid.NewGuid();
        public string HostName => Repository?.ServerName;
        public bool IsAuthenticated => User != null;
        public bool IsConnected => User != null;
        public int ServerVersionNumber => 1040;
        public int PasswordExpirationWarningDays { get; set; }
        public bool PasswordHasExpired => false;
        public string UserName => User?.Name;
        public SecurityIdentifier UserIdentity => User == null ? null : new SecurityIdentifier(User.Sid);
        public LFSecurityIdentifier LFUserIdentity => User == null ? null : new LFIdentityReference(User.Sid);
        public Privileges Privileges => User != null && User.IsAdmin ? Privileges.All : Privileges.None;
        public FeatureRights FeatureRights => User == null ? FeatureRights.None : User.IsAdmin ? FeatureRights.All : FeatureRights.All & ~FeatureRights.MigrateVersion;
        public AuditClasses SuccessAuditMask { get; set; } = (AuditClasses)(-1);
        public AuditClasses FailureAuditMask { get; set; } = (AuditClasses)(-1);

        internal void CheckConnected()
        {
            if (User == null) throw new NoConnectionException();
        }

        /// <summary>Logs in with the user name and password of one of the repository's users.</summary>
        public void LogIn(string userName, string password, RepositoryRegistration registration)
        {
            var store = registration.Store;
            StoreUser user;
            lock (RepositoryStore.Sync) user = store.User(userName);
            if (user == null || user.IsGroup || user.Password != password)
                throw new AccessDeniedException((int)LfError.Userdb_InvalidPassword, "The user name or password is not valid.");
            Repository = registration;
            User = user;
            PersistentBase.Remember(this);
            MethodTracer.Trace("LogIn " + registration.Name + " " + user.Name);
        }

        /// <summary>Integrated (Windows) log-in: the stand-in knows no Windows accounts, so it refuses.</summary>
        public void LogIn(RepositoryRegistration registration)
        {
            throw new AccessDeniedException("Windows authentication is not available.");
        }

        /// <summary>Log-in with a token from a sign-in service: the stand-in has no such service, so it refuses.</summary>
        public void LogIn(RepositoryRegistration registration, Ticket ticket)
        {
            throw new AccessDeniedException("Token log-in is not available.");
        }

        public object LogOut()
        {
            if (User != null) PersistentBase.Forget(this);
            User = null;
            return null;
        }

        public void Close() => LogOut();

        public void Dispose() => LogOut();

        public void Save() { }

        public void ChangePassword(string oldPassword, string newPassword)
        {
            CheckConnected();
            lock (RepositoryStore.Sync)
            {
                if (User.Password != oldPassword) throw new AccessDeniedException("The old password is not valid.");
                User.Password = newPassword;
            }
        }

        public SessionLocale GetSessionLocale() => locale;

        public bool HasAllPrivileges(Privileges privileges) => (Privileges & privileges) == privileges;
        public bool HasAnyPrivileges(Privileges privileges) => (Privileges & privileges) != 0;
        public bool HasAllFeatureRights(FeatureRights rights) => (FeatureRights & rights) == rights;
        public bool HasAnyFeatureRights(FeatureRights rights) => (FeatureRights & rights) != 0;

        /// <summary>The groups the user belongs to, as security identifiers.</summary>
        public IEnumerable<SecurityIdentifier> GetGroupIdentities()
        {
            CheckConnected();
            lock (RepositoryStore.Sync)
                return Store.Users.Where(g => g.IsGroup && g.Members.Contains(User.Name, StringComparer.OrdinalIgnoreCase)).Select(g => new SecurityIdentifier(g.Sid)).ToList();
        }

        /// <summary>The audit reasons of the repository, each with the event it is for.</summary>
        public List<Tuple<int, Audit.AuditEventType>> GetAuditReasons()
        {
            CheckConnected();
            lock (RepositoryStore.Sync)
                return Enum.GetValues(typeof(Audit.AuditEventType)).Cast<Audit.AuditEventType>()
                    .SelectMany(ev => Store.AuditReasonsFor(ev).Select(r => Tuple.Create(r.Item1, ev))).ToList();
        }

        /// <summary>
        /// Whether the user may see the entry: an entry with security tags is visible only to an administrator
        /// and to users granted each of those tags (themselves or through a group).
        /// </summary>
        internal bool CanSee(StoreEntry e)
        {
            if (User == null) return false;
            if (User.IsAdmin) return true;
            var store = Store;
            var secure = e.Tags.Keys.Where(id => store.Tags.Any(t => t.Id == id && t.IsSecure)).ToList();
            if (secure.Count == 0) return true;
            var granted = new HashSet<int>(new[] { User }.Concat(store.GroupsOf(User)).SelectMany(u => u.TagIds));
            return secure.All(granted.Contains);
        }

        /// <summary>The rights the user holds on an entry: an administrator or the owner holds all, others all but security changes.</summary>
        internal EntryRights RightsOn(StoreEntry e)
        {
            if (User == null) return EntryRights.None;
            if (User.IsAdmin || string.Equals(e.Owner, User.Name, StringComparison.OrdinalIgnoreCase)) return EntryRights.All;
            return EntryRights.All & ~(EntryRights.SetAccess | EntryRights.ChangeOwner | EntryRights.ManageAuditTrail);
        }
    }

    /// <summary>Saves logged-in sessions as bytes and finds them again from those bytes (within this process).</summary>
    public static partial class PersistentBase
    {
        static readonly Dictionary<Guid, Session> live = new Dictionary<Guid, Session>();

        internal static void Remember(Session session) { lock (live) live[session.Guid] = session; }
        internal static void Forget(Session session) { lock (live) live.Remove(session.Guid); }

        public static byte[] Serialize(List<ISession> sessions) =>
            System.Text.Encoding.UTF8.GetBytes(string.Join(",", sessions.OfType<Session>().Select(s => s.Guid.ToString())));

        /// <summary>The sessions the bytes name that are still logged in.</summary>
        public static TM Deserialize<TM>(byte[] serialized) where TM : ICollection<Session>, new()
        {
            var result = new TM();
            foreach (string id in System.Text.Encoding.UTF8.GetString(serialized ?? new byte[0]).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Session s;
                lock (live) if (live.TryGetValue(Guid.Parse(id), out s)) result.Add(s);
            }
            return result;
        }
    }

    /// <summary>Thrown when a call needs a logged-in session and there is none.</summary>
    public partial class NoConnectionException : ObnevioRepositoryException
    {
        public NoConnectionException() : base(9067, "The session is not connected.") { }
    }
}

namespace Obnevio.RepositoryAccess
{
    public partial class Session
    {
        /// <summary>The connection as bytes, from which CreateFromSerializedLFConnection opens another session of the same user.</summary>
        public byte[] GetSerializedConnection(int version)
        {
            CheckConnected();
            return System.Text.Encoding.UTF8.GetBytes(Guid.ToString());
        }

        /// <summary>A new session of the same user on the same repository as the (still logged-in) session the bytes name; null when it is gone.</summary>
        public static object CreateFromSerializedLFConnection(object serialized)
        {
            var source = PersistentBase.Deserialize<List<Session>>(serialized as byte[]).FirstOrDefault();
            if (source == null) return null;
            var clone = new Session { ApplicationName = source.ApplicationName, IsSecure = source.IsSecure, AutoReconnect = source.AutoReconnect, Repository = source.Repository };
            clone.User = source.User;
            PersistentBase.Remember(clone);
            return clone;
        }
    }

    /// <summary>The details a session is opened with (as the authentication service keeps them).</summary>
    public partial class LfConnectionInfo
    {
        public string appname { get; set; }
        public string database { get; set; }
        public string domain { get; set; }
        public string password { get; set; }
        public bool secure { get; set; }
        public string server { get; set; }
        public bool shared { get; set; }
        public string username { get; set; }
        public bool winauth { get; set; }
    }

    /// <summary>Turns connection details into bytes and opens a session from such bytes (logging in with them).</summary>
    public partial class LfConnectionSerializer
    {
        public byte[] SerializeConnection(LfConnectionInfo info)
        {
            var x = new System.Xml.Linq.XElement("connection",
                new System.Xml.Linq.XAttribute("appname", info.appname ?? ""), new System.Xml.Linq.XAttribute("database", info.database ?? ""),
                new System.Xml.Linq.XAttribute("domain", info.domain ?? ""), new System.Xml.Linq.XAttribute("password", info.password ?? ""),
                new System.Xml.Linq.XAttribute("secure", info.secure), new System.Xml.Linq.XAttribute("server", info.server ?? ""),
                new System.Xml.Linq.XAttribute("shared", info.shared), new System.Xml.Linq.XAttribute("username", info.username ?? ""),
                new System.Xml.Linq.XAttribute("winauth", info.winauth));
            return System.Text.Encoding.UTF8.GetBytes(x.ToString());
        }

        public Session GetLFSessionFromSerializedConnection(byte[] serialized)
        {
            var x = System.Xml.Linq.XElement.Parse(System.Text.Encoding.UTF8.GetString(serialized));
            var registration = new RepositoryRegistration((string)x.Attribute("server"), (string)x.Attribute("database")) { UseTls = (bool)x.Attribute("secure") };
            var session = new Session { ApplicationName = (string)x.Attribute("appname"), IsSecure = (bool)x.Attribute("secure"), CanShareLicense = (bool)x.Attribute("shared") };
            if ((bool)x.Attribute("winauth")) session.LogIn(registration);
            else session.LogIn((string)x.Attribute("username"), (string)x.Attribute("password"), registration);
            return session;
        }
    }
}
