using System;
using System.Collections.Concurrent;
using System.Web;

namespace Obnevio.WebAccessMobileConfig
{
    /// <summary>
    /// The configurations of cloud accounts, one per account, built on first use from the cloud
    /// configuration store. The account is the one the current request names (accountid, or the
    /// older customerid); a request without one reads the account "Default". Creating the cache
    /// reads nothing, so it costs nothing on premises.
    /// </summary>
    public class CloudConfigurationCache
    {
        private readonly ConcurrentDictionary<string, Lazy<Configuration>> m_configurations =
            new ConcurrentDictionary<string, Lazy<Configuration>>(StringComparer.OrdinalIgnoreCase);

        public static CloudConfigurationCache Instance { get; } = new CloudConfigurationCache();

        private CloudConfigurationCache()
        {
        }

        public Configuration GetBaseConfiguration()
        {
            return m_configurations.GetOrAdd(CurrentAccountId(), account => new Lazy<Configuration>(() => new Configuration(account))).Value;
        }

        public Configuration.WAConfiguration GetConfiguration()
        {
            return GetBaseConfiguration().GetConfiguration(CurrentAccountId());
        }

        private static string CurrentAccountId()
        {
            HttpRequest request = HttpContext.Current?.Request;
            string account = request?["accountid"];
            if (string.IsNullOrEmpty(account))
                account = request?["customerid"];
            return string.IsNullOrEmpty(account) ? "Default" : account;
        }
    }
}
