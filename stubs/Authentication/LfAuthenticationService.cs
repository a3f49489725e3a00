// Stands in for the authentication service contract (LfAuthenticationLib) and its client. The
// service that keeps sign-ins behind authentication codes cannot be had here: the client answers
// as a service that nobody runs at its address would, with EndpointNotFoundException on every call.
using System.ServiceModel;

namespace LfAuthenticationLib
{
    /// <summary>Keeps serialized repository connections and SAML tokens behind authentication codes.</summary>
    public interface ILfAuthenticationService
    {
        LfAuthenticationResponse StoreConnection(byte[] serializedConnection, string profile);
        LfAuthenticationResponse GetConnection(string authenticationCode, string profile);
        LfAuthenticationResponse GetSamlToken(string authenticationCode, string profile, out bool renewal);
        void RemoveConnection(string authenticationCode, string profile);
    }

    /// <summary>The service's answer: the code a connection is kept under, and the connection itself.</summary>
    public class LfAuthenticationResponse
    {
        public string AuthenticationCode { get; set; }
        public byte[] ConnectionStream { get; set; }
    }

    /// <summary>Client for the authentication service at an address; no service answers there.</summary>
    public sealed class LfAuthenticationServiceClient : ILfAuthenticationService
    {
        private readonly string _address;

        public LfAuthenticationServiceClient(string address)
        {
            _address = address;
        }

        public LfAuthenticationResponse StoreConnection(byte[] serializedConnection, string profile)
        {
            throw NotFound();
        }

        public LfAuthenticationResponse GetConnection(string authenticationCode, string profile)
        {
            throw NotFound();
        }

        public LfAuthenticationResponse GetSamlToken(string authenticationCode, string profile, out bool renewal)
        {
            throw NotFound();
        }

        public void RemoveConnection(string authenticationCode, string profile)
        {
            throw NotFound();
        }

        private EndpointNotFoundException NotFound()
        {
            return new EndpointNotFoundException("No authentication service answers at '" + _address + "'.");
        }
    }
}
