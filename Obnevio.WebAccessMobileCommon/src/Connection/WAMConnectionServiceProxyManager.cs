using System.Configuration;
using LfAuthenticationLib;

namespace Obnevio.WebAccessMobileCommon.Connection
{
    /// <summary>
    /// Hands out clients of the authentication service at the address in the appSettings key
    /// "AuthenticationServiceAddress" (a new client for every call).
    /// </summary>
    public class WAMConnectionServiceProxyManager : IConnectionServiceProxyFactory
    {
        public ILfAuthenticationService GetConnectionServiceProxy()
        {
            return new LfAuthenticationServiceClient(ConfigurationManager.AppSettings["AuthenticationServiceAddress"]);
        }
    }
}
