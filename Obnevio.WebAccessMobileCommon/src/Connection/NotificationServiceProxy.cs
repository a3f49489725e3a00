using System.Configuration;
using NotificationHost.ServiceInterface;

namespace Obnevio.WebAccessMobileCommon.Connection
{
    /// <summary>
    /// Hands out clients of the notification host at the address in the appSettings key
    /// "NotificationServiceAddress" (a new client for every call).
    /// </summary>
    public class NotificationServiceProxy : INotificationServiceProxyFactory
    {
        public IServiceInterface GetNotificationServiceProxy()
        {
            return new NotificationHostClient(ConfigurationManager.AppSettings["NotificationServiceAddress"]);
        }
    }
}
