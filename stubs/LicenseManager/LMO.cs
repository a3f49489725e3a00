// Stands in for the directory server client library (Obnevio.LicenseManager.LMO). The directory
// server cannot be had here, so this client answers as one that cannot reach it: Connect gives a
// client object for the named host, and every call that would need the server throws LMOException.
// No directory sign-in, token or lookup ever succeeds through it.
using System;
using System.Collections.Generic;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>Failure reported by the directory server client.</summary>
    public class LMOException : Exception
    {
        public LMOException(string message) : base(message) { }
    }

    /// <summary>A directory server, named by host.</summary>
    public sealed class Server
    {
        private Server(string name, bool useSsl)
        {
            Name = name;
            UseSsl = useSsl;
        }

        internal string Name { get; }
        internal bool UseSsl { get; }

        public static Server Connect(string serverName, bool useSsl, bool isServerInDMZ)
        {
            return new Server(serverName, useSsl);
        }

        public Database GetDatabaseByRealmName(string realmName)
        {
            throw Unreachable();
        }

        internal LMOException Unreachable()
        {
            return new LMOException("The directory server '" + Name + "' (" + (UseSsl ? "https" : "http") + ") cannot be reached.");
        }
    }

    /// <summary>A directory database (realm) on a server.</summary>
    public sealed class Database
    {
        private readonly Server _server;

        private Database(Server server, string name)
        {
            _server = server;
            Name = name;
        }

        public string Name { get; }

        /// <summary>The token of the last successful login; none happens here, so it stays null.</summary>
        public SessionToken SessionToken { get; private set; }

        public void Login(SessionTokenParameters parameters)
        {
            throw _server.Unreachable();
        }

        public void LoginWindows()
        {
            throw _server.Unreachable();
        }

        public IEnumerable<Container> GetAllContainers()
        {
            throw _server.Unreachable();
        }

        public User GetUser(string userName, string organization)
        {
            throw _server.Unreachable();
        }

        internal Server Server => _server;
    }

    /// <summary>An organization container of a directory database.</summary>
    public sealed class Container
    {
        public int ID { get; set; }
        public int ParentID { get; set; }
        public string Name { get; set; }
        public string Namespace { get; set; }
    }

    /// <summary>A directory user.</summary>
    public sealed class User
    {
        public string Name { get; set; }
    }

    /// <summary>What a login to a directory database takes.</summary>
    public sealed class SessionTokenParameters
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Organization { get; set; }
        public bool MakeTokenRenewable { get; set; }
    }

    /// <summary>A security token issued by the directory server.</summary>
    public sealed class SessionToken
    {
        internal SessionToken(string serializedToken)
        {
            SerializedToken = serializedToken;
        }

        public string SerializedToken { get; }
    }

    /// <summary>Token requests to the directory server.</summary>
    public static class SessionTokenFactory
    {
        public static string GetSecurityToken(Server server, string email)
        {
            throw server.Unreachable();
        }

        public static string GetSessionToken(Server server, string samlToken)
        {
            throw server.Unreachable();
        }

        public static SessionToken RenewAssertion(Database database, string assertion, object options = null)
        {
            throw database.Server.Unreachable();
        }
    }
}
