/*
 * Declares a factory that supplies an authentication service proxy.
 */
namespace Obnevio.WebAccessMobileCommon.Connection
{
    public interface IConnectionServiceProxyFactory
    {
        LfAuthenticationLib.ILfAuthenticationService GetConnectionServiceProxy();
    }
}
