/*
 * Relays repository and device-subscription changes to a notification service through proxies
 * handed out by one static factory. A single lazily created instance is exposed through Instance.
 * Each method asks the factory for a proxy and forwards one call, identifying repositories by
 * GUID, sometimes with server and repository names.
 */
using System.Collections.Generic;
using System.Web;
using Obnevio.WebAccessMobileConfig;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileConfig.Configurations;
using WAConfiguration = Obnevio.WebAccessMobileConfig.Configuration.WAConfiguration;

namespace Obnevio.WebAccessMobile.Connection
{
    public class MobileNotificationManager
    {
        /// <summary>
        /// Stays null until Instance is first read.
        /// </summary>
        private static MobileNotificationManager _instance = null;

        private MobileNotificationManager()
        {

        }
        public static MobileNotificationManager Instance
        {
            get
            {
                // The null-coalescing assignment creates the instance on the first read and
                // returns that same object on later reads.
                return _instance ?? (_instance = new MobileNotificationManager());
            }
        }
        /// <summary>
        /// Shared by all instances; a NotificationServiceProxy object acts as the factory that
        /// supplies service proxies.
        /// </summary>
        private static INotificationServiceProxyFactory NotificationServiceProxyFactory = new NotificationServiceProxy();

        public void ConnectAllRepo()
        {
            IEnumerable<IRepositoryConfiguration> listOfRepo = ((IConfiguration)Configuration.Instance.GetConfiguration()).GetRepositories();

            foreach (IRepositoryConfiguration repo in listOfRepo)
            {
                NotificationHost.ServiceInterface.IServiceInterface notificationProxy = NotificationServiceProxyFactory.GetNotificationServiceProxy();
                // GUID is read through a cast to RepositoryConfiguration. A configured repository
                // of any other type throws InvalidCastException and ends the loop, and
                // repositories already registered stay registered.
                notificationProxy.AddRepositoryToSubscriber(repo.ServerName, repo.RepositoryName, ((RepositoryConfiguration)repo).GUID);
            }
        }

        public void ConnectRepo(RepositoryConfiguration repo)
        {
            NotificationHost.ServiceInterface.IServiceInterface notificationProxy = NotificationServiceProxyFactory.GetNotificationServiceProxy();
            notificationProxy.AddRepositoryToSubscriber(repo.ServerName, repo.RepositoryName, repo.GUID);
        }

        public void UpdateRepoList(List<string> repoGuidList)
        {
            NotificationHost.ServiceInterface.IServiceInterface notificationProxy = NotificationServiceProxyFactory.GetNotificationServiceProxy();
            // Sends the whole GUID list to the service in one call.
            notificationProxy.UpdateRepoList(repoGuidList);
        }

        public void DiscconnectRepo(RepositoryConfiguration repo)
        {
            NotificationHost.ServiceInterface.IServiceInterface notificationProxy = NotificationServiceProxyFactory.GetNotificationServiceProxy();
            // Removal sends only the GUID, not the server or repository name.
            notificationProxy.RemoveRepositoryFromSubscriber(repo.GUID);
        }

        public void SubscribeToRepo(string deviceId, string regToken, int platform, string repoName, string guid, string serverName)
        {
            RepositoryConfiguration repo = ((WAConfiguration)Configuration.Instance.GetConfiguration()).GetRepository(repoName);
            
            NotificationHost.ServiceInterface.IServiceInterface notificationProxy = NotificationServiceProxyFactory.GetNotificationServiceProxy();
            // Arguments pass through unchanged; platform stays an integer code.
            notificationProxy.SubscribeToRepo(deviceId, regToken, platform, repoName, guid, serverName);
        }

        public void UnSubscribeFromRepo(string deviceId, string guid)
        {
            NotificationHost.ServiceInterface.IServiceInterface notificationProxy = NotificationServiceProxyFactory.GetNotificationServiceProxy();           
            notificationProxy.UnSubscribeFromRepo(deviceId, guid);
        }

        public bool ActivateRepoAccount(string spPasswd, RepositoryConfiguration repo)
        {
            NotificationHost.ServiceInterface.IServiceInterface notificationProxy = NotificationServiceProxyFactory.GetNotificationServiceProxy();
            notificationProxy.ActivateRepoAccount(spPasswd, repo.GUID, repo.ServerName, repo.RepositoryName);

            // True is returned whenever the service call completes without throwing.
            return true;
        }
    }
}
