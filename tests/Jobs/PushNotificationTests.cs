/*
 * Tests check that WAMConnectionHandler records a device's subscription to a repository's
 * notifications with the notification host, that it removes the subscription again, and that a
 * browser's user agent leads to no subscription. Subscriptions reads the host's kept state through
 * non-public members found by reflection, so each assertion checks what the host holds rather than
 * what the handler replies. Each test makes a new device id, so subscriptions left by other runs
 * never match.
 */
using System.Collections;
using System.Configuration;
using System.Linq;
using System.Reflection;
using NotificationHost.ServiceInterface;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobile.Model;
using Obnevio.WebAccessMobileConfig.Configurations;
using Xunit;
using Settings = Obnevio.WebAccessMobileConfig.Configuration;

namespace Obnevio.Tests.Jobs
{
    // The mobile app subscribes a device to a repository's push notifications, and
    // unsubscribes it; the notification host (at the address in the settings) keeps them.
    [Collection("Repository")]
    public class PushNotificationTests
    {
        /// <summary>The (device id, repository GUID, platform) subscriptions the host keeps.</summary>
        private static (string Device, string Guid, int Platform)[] Subscriptions()
        {
            // At is called as a static method with a null target, while the fields are read on
            // instances, so the flags cover both kinds of member.
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            var hostType = typeof(IServiceInterface).Assembly.GetType("NotificationHost.ServiceInterface.HostState");
            // The host state is fetched for the same configured address the handler sends to.
            object host = hostType.GetMethod("At", flags).Invoke(null, new object[] { ConfigurationManager.AppSettings["NotificationServiceAddress"] });
            return ((IEnumerable)hostType.GetField("RepositorySubscriptions", flags).GetValue(host)).Cast<object>()
                .Select(s => ((string)s.GetType().GetField("DeviceId", flags).GetValue(s), (string)s.GetType().GetField("RepositoryGuid", flags).GetValue(s),
                    (int)s.GetType().GetField("Platform", flags).GetValue(s))).ToArray();
        }

        private static string Subscribe(string userAgent, string device)
        {
            // No log-in is given; the user agent is the only input that differs between the two
            // tests.
            PostedRequest.Start(null, "HttpHandlers/WAMConnectionHandler.asmx/SubscribeRepoNotification", verb: "POST", userAgent: userAgent);
            // The registration id is derived from the device id, for example "reg-dev-…" for
            // "dev-…".
            return new WAMConnectionHandler().SubscribeRepoNotification("reg-" + device, LoggedInSession.RepositoryName, device, "S-1-5-21-1");
        }

        [Fact]
        public void RepoNotifications_ADeviceIsSubscribedUntilItUnsubscribes()
        {
            string device = "dev-" + System.Guid.NewGuid().ToString("N");
            // The host keys subscriptions by the repository's configured GUID, not by its name, so
            // the expected entry uses the GUID.
            string guid = ((RepositoryConfiguration)Settings.Instance.GetConfiguration().GetRepository(LoggedInSession.RepositoryName)).GUID;

            Subscribe("LFMobileTouch", device);
            // The "LFMobileTouch" user agent is recorded with the iOS platform value.
            Assert.Contains((device, guid, (int)PlatformType.iOS), Subscriptions());

            // Unsubscribing takes only the device id.
            new WAMConnectionHandler().UnsubscribeRepoNotification(device);
            Assert.DoesNotContain(Subscriptions(), s => s.Device == device);
        }

        [Fact]
        public void RepoNotifications_OnlyTheMobileAppsSubscribe()
        {
            string device = "dev-" + System.Guid.NewGuid().ToString("N");

            // The handler's reply is not checked here; only the host's state is.
            Subscribe("Mozilla/5.0", device);

            Assert.DoesNotContain(Subscriptions(), s => s.Device == device);
        }
    }
}
