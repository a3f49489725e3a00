// Stands in for the cloud ticket client (the sign-in service of the cloud platform, not shipped and not
// reachable from here): it asks the ticket service at the given endpoint for a session, or for the
// assertion of an existing session. The stand-in signs no one in: a new session (name and password)
// fails as the client reports an unreachable service, CloudSessionException with
// Data["StatusCode"] = 503; an empty session key is no session, refused with status 401. A session
// key is answered with a SAML 2.0 assertion of the account this machine's application settings
// describe: CloudTicket.Roles (resource:right claims, separated by spaces) and CloudTicket.TrusteeId.
using System;
using System.Configuration;
using System.Net;
using System.Xml.Linq;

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
        /// <summary>A ticket for an existing session, known by its session key.</summary>
        public CloudTicket(string sessionKey, Uri cloudTicketEndPoint)
        {
            SessionKey = sessionKey;
        }

        public string SessionKey { get; private set; }

        public static CloudTicket GetTicket(CloudTicketRequestSettings settings)
        {
            throw Unreachable(settings.CustomEndpoint);
        }

        public string GetSamlToken()
        {
            if (string.IsNullOrEmpty(SessionKey))
            {
                throw new CloudSessionException("The ticket service knows no session without a session key.", HttpStatusCode.Unauthorized);
            }
            XNamespace saml = "urn:oasis:names:tc:SAML:2.0:assertion";
            string roles = ConfigurationManager.AppSettings["CloudTicket.Roles"] ?? "";
            return new XElement(saml + "Assertion", new XElement(saml + "AttributeStatement",
                new XElement(saml + "Attribute", new XAttribute("Name", "http://obnevio.com/identity/claims/catalyst/roles"),
                    Array.ConvertAll(roles.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), role => new XElement(saml + "AttributeValue", role))),
                new XElement(saml + "Attribute", new XAttribute("Name", "http://obnevio.com/identity/claims/catalyst/trusteeid"),
                    new XElement(saml + "AttributeValue", ConfigurationManager.AppSettings["CloudTicket.TrusteeId"])))).ToString(SaveOptions.DisableFormatting);
        }

        private static CloudSessionException Unreachable(Uri endpoint)
        {
            return new CloudSessionException("The ticket service at " + endpoint + " cannot be reached.", HttpStatusCode.ServiceUnavailable);
        }
    }
}
