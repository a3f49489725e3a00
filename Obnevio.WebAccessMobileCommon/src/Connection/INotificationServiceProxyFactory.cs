/*
 * Declares a factory that supplies a notification service proxy.
 */
using NotificationHost.ServiceInterface;

namespace Obnevio.WebAccessMobileCommon.Connection
{
    public interface INotificationServiceProxyFactory
    {
        IServiceInterface GetNotificationServiceProxy();
    }
}
