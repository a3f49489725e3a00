// Stands in for the notification host (NotificationHost.ServiceInterface): the service that pushes
// repository and forms events to mobile devices. The host cannot be had here; this replacement runs
// in the process and records what it is asked: the repositories it watches for this server and the
// device subscriptions, each kept until it is removed. It sends no push message. A client reaches
// the host only at an address on this machine; any other address answers as a host that is not there.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;

namespace NotificationHost.ServiceInterface
{
    /// <summary>What the application server asks of the notification host.</summary>
    public interface IServiceInterface
    {
        void AddRepositoryToSubscriber(string serverName, string repositoryName, string repositoryGuid);
        void RemoveRepositoryFromSubscriber(string repositoryGuid);
        void UpdateRepoList(List<string> repoGuidList);
        void ActivateRepoAccount(string servicePassword, string repositoryGuid, string serverName, string repositoryName);
        void SubscribeToRepo(string deviceId, string regToken, int platform, string repoName, string repositoryGuid, string serverName);
        void UnSubscribeFromRepo(string deviceId, string repositoryGuid);
        void SubscribeToForms(string serial, string deviceId, string regToken, string pushToken, string hubAddress, string hubName, int platform, string formSid);
        void UnSubscribeFromForms(string deviceId);
    }

    /// <summary>Client of the notification host at an address on this machine.</summary>
    public sealed class NotificationHostClient : IServiceInterface
    {
        private readonly HostState _host;

        public NotificationHostClient(string address)
        {
            _host = HostState.At(address);
        }

        public void AddRepositoryToSubscriber(string serverName, string repositoryName, string repositoryGuid)
        {
            lock (_host)
            {
                HostState.Repository repo;
                if (!_host.Repositories.TryGetValue(repositoryGuid, out repo))
                    _host.Repositories[repositoryGuid] = repo = new HostState.Repository();
                repo.ServerName = serverName;
                repo.RepositoryName = repositoryName;
            }
        }

        public void RemoveRepositoryFromSubscriber(string repositoryGuid)
        {
            lock (_host)
            {
                _host.Repositories.Remove(repositoryGuid);
                _host.RepositorySubscriptions.RemoveAll(s => s.RepositoryGuid == repositoryGuid);
            }
        }

        /// <summary>Keeps watching only the repositories in the list.</summary>
        public void UpdateRepoList(List<string> repoGuidList)
        {
            lock (_host)
            {
                foreach (string guid in _host.Repositories.Keys.Where(g => !repoGuidList.Contains(g)).ToList())
                    RemoveRepositoryFromSubscriber(guid);
            }
        }

        public void ActivateRepoAccount(string servicePassword, string repositoryGuid, string serverName, string repositoryName)
        {
            lock (_host)
            {
                AddRepositoryToSubscriber(serverName, repositoryName, repositoryGuid);
                _host.Repositories[repositoryGuid].AccountActivated = true;
            }
        }

        public void SubscribeToRepo(string deviceId, string regToken, int platform, string repoName, string repositoryGuid, string serverName)
        {
            lock (_host)
            {
                UnSubscribeFromRepo(deviceId, repositoryGuid);
                _host.RepositorySubscriptions.Add(new HostState.RepositorySubscription
                {
                    DeviceId = deviceId, RegistrationToken = regToken, Platform = platform,
                    RepositoryName = repoName, RepositoryGuid = repositoryGuid, ServerName = serverName
                });
            }
        }

        public void UnSubscribeFromRepo(string deviceId, string repositoryGuid)
        {
            lock (_host)
            {
                _host.RepositorySubscriptions.RemoveAll(s => s.DeviceId == deviceId && s.RepositoryGuid == repositoryGuid);
            }
        }

        public void SubscribeToForms(string serial, string deviceId, string regToken, string pushToken, string hubAddress, string hubName, int platform, string formSid)
        {
            lock (_host)
            {
                _host.FormsSubscriptions[deviceId] = new HostState.FormsSubscription
                {
                    Serial = serial, RegistrationToken = regToken, PushToken = pushToken,
                    HubAddress = hubAddress, HubName = hubName, Platform = platform, FormSid = formSid
                };
            }
        }

        public void UnSubscribeFromForms(string deviceId)
        {
            lock (_host)
            {
                _host.FormsSubscriptions.Remove(deviceId);
            }
        }
    }

    /// <summary>What the host at one address keeps.</summary>
    internal sealed class HostState
    {
        private static readonly Dictionary<string, HostState> Hosts = new Dictionary<string, HostState>(StringComparer.OrdinalIgnoreCase);

        internal readonly Dictionary<string, Repository> Repositories = new Dictionary<string, Repository>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<RepositorySubscription> RepositorySubscriptions = new List<RepositorySubscription>();
        internal readonly Dictionary<string, FormsSubscription> FormsSubscriptions = new Dictionary<string, FormsSubscription>();

        /// <summary>The host at the address; only addresses on this machine have one.</summary>
        internal static HostState At(string address)
        {
            Uri uri;
            if (string.IsNullOrEmpty(address) || !Uri.TryCreate(address, UriKind.Absolute, out uri) || !IsThisMachine(uri.Host))
                throw new EndpointNotFoundException("No notification host answers at '" + address + "'.");
            string key = uri.GetLeftPart(UriPartial.Path);
            lock (Hosts)
            {
                HostState host;
                if (!Hosts.TryGetValue(key, out host))
                    Hosts[key] = host = new HostState();
                return host;
            }
        }

        private static bool IsThisMachine(string host)
        {
            IPAddress ip;
            if (IPAddress.TryParse(host, out ip))
                return IPAddress.IsLoopback(ip);
            return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        internal sealed class Repository
        {
            internal string ServerName;
            internal string RepositoryName;
            internal bool AccountActivated;
        }

        internal sealed class RepositorySubscription
        {
            internal string DeviceId, RegistrationToken, RepositoryName, RepositoryGuid, ServerName;
            internal int Platform;
        }

        internal sealed class FormsSubscription
        {
            internal string Serial, RegistrationToken, PushToken, HubAddress, HubName, FormSid;
            internal int Platform;
        }
    }
}
