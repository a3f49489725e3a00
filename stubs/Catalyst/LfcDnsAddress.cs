// Stands in for the service discovery client of the cloud platform
// (Obnevio.Catalyst.ServiceDiscoveryClient.LfcDns, not shipped), which looks up the address of each
// cloud service by name. The stand-in takes each address from the application settings
// "LfcDns.<service>" (Acs, CloudTicket, LfForms, LfRepository) and throws when one is not set.
using System;
using System.Configuration;

namespace Obnevio.Catalyst.ServiceDiscoveryClient.LfcDns
{
    public class LfcDnsAddress
    {
        public string Acs()
        {
            return Lookup("Acs");
        }

        public string CloudTicketEndpoint()
        {
            return Lookup("CloudTicket");
        }

        /// <summary>Host of the forms server that serves <paramref name="formsID"/>.</summary>
        public string LfFormsInstallServer(string formsID)
        {
            return Lookup("LfForms");
        }

        /// <summary>Address of the repository server that serves <paramref name="repoID"/>.</summary>
        public string LfRepositoryApplicationServer(string repoID)
        {
            return Lookup("LfRepository");
        }

        private static string Lookup(string service)
        {
            string address = ConfigurationManager.AppSettings["LfcDns." + service];
            if (string.IsNullOrEmpty(address))
                throw new InvalidOperationException("No address is known for the service " + service + ".");
            return address;
        }
    }
}
