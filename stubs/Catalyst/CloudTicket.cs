// Stands in for the cloud ticket client (the sign-in service of the cloud platform, not shipped and not
// reachable from here): it asks the ticket service at the given endpoint for a session. The stand-in has
// no ticket service to ask, so every request fails as the client reports an unreachable service:
// CloudSessionException with Data["StatusCode"] = 503.
using System;
using System.Net;

namespace Obnevio.Catalyst.ServiceDiscoveryClient.LfcDns
{
    public class CloudTicketRequestSettings
    {
        public string AccountId { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string ClientAddress { get; set; }
        public Uri CustomEndpoint { get; set; }
    }

    public class CloudSessionException : Exception
    {
        public CloudSessionException(string message, HttpStatusCode statusCode) : base(message)
        {
            Data["StatusCode"] = (int)statusCode;
        }
    }

    public class CloudTicket
    {
        private readonly Uri m_endpoint;

        /// <summary>A ticket for an existing session, known by its session key.</summary>
        public CloudTicket(string sessionKey, Uri cloudTicketEndPoint)
        {
            SessionKey = sessionKey;
            m_endpoint = cloudTicketEndPoint;
        }

        public string SessionKey { get; private set; }

        public static CloudTicket GetTicket(CloudTicketRequestSettings settings)
        {
            throw Unreachable(settings.CustomEndpoint);
        }

        public string GetSamlToken()
        {
            throw Unreachable(m_endpoint);
        }

        private static CloudSessionException Unreachable(Uri endpoint)
        {
            return new CloudSessionException("The ticket service at " + endpoint + " cannot be reached.", HttpStatusCode.ServiceUnavailable);
        }
    }
}
