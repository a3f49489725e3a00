/*
 * Reads and rewrites the web application's WCF client settings for the license manager service,
 * switching between a direct mode and a DMZ mode that authenticates with a local-machine
 * certificate. GetLDSASetting gathers the current state into an LDSASetting: the ServerInDMZ flag,
 * the identity user of the first license endpoint, every certificate in the local machine store,
 * and the thumbprint the certificate behavior points at. SetLDSASetting takes such an object back,
 * deletes the six license endpoints, the behavior and both bindings, rebuilds them for the chosen
 * mode and saves web.config. GetCommonName and GetendpointAddress are helpers for these two paths.
 */
using Obnevio.WebAccessMobileConfig.Util;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Web.Configuration;

#nullable enable
namespace Obnevio.WebAccessMobileCommon.Util
{
    public static class DMZMode
    {
        /// <summary>
        /// Read once when the type is first used, with false passed as the fallback; SetLDSASetting
        /// changes the file, but this static readonly field keeps its startup value for the life of
        /// the process.
        /// </summary>
        public static readonly bool IsServerInDMZ = StringUtil.GetBooleanValue(ConfigurationManager.AppSettings["ServerInDMZ"], false);
        public static LDSASetting GetLDSASetting()
        {
            var config = WebConfigurationManager.OpenWebConfiguration("~");
            var groupWebServices = ServiceModelSectionGroup.GetSectionGroup(config);

            LDSASetting ldsasetting = new LDSASetting();
            ldsasetting.useDMZ = StringUtil.GetBooleanValue(config.AppSettings.Settings["ServerInDMZ"].Value, false);
            // Stays empty unless the thumbprint configured in the behavior matches a certificate
            // present in the store.
            ldsasetting.certifcation = "";
            // Takes the identity of the first endpoint whose name is one of the six license
            // endpoint names that SetLDSASetting writes; if none is present, user keeps its
            // default.
            for (var index = 0; index < groupWebServices.Client.Endpoints.Count; index++)
            {
                if (groupWebServices.Client.Endpoints[index].Name == "AltLicenseManagerService" ||
                    groupWebServices.Client.Endpoints[index].Name == "AltLicenseManagerService2" ||
                    groupWebServices.Client.Endpoints[index].Name == "AltLicenseManagerSTS" ||
                    groupWebServices.Client.Endpoints[index].Name == "LicenseManagerService" ||
                    groupWebServices.Client.Endpoints[index].Name == "LicenseManagerService2" ||
                    groupWebServices.Client.Endpoints[index].Name == "LicenseManagerSTS")
                {
                    ldsasetting.user = groupWebServices.Client.Endpoints[index].Identity.UserPrincipalName.Value;
                    break;
                }
            }
            ldsasetting.certlist = new List<CertificationItem>();
            // The single-argument X509Store constructor opens the personal (My) store of the local
            // machine, the same location SetLDSASetting configures for the client certificate.
            var store = new X509Store(StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            var collection = store.Certificates;
            var found = "";
            if (groupWebServices.Behaviors.EndpointBehaviors.ContainsKey("AltServiceBehavior"))
            {
                // The behavior is read by name, and its client credentials extension by type.
                var element = groupWebServices.Behaviors.EndpointBehaviors["AltServiceBehavior"]?[typeof(ClientCredentialsElement)] as ClientCredentialsElement;
                // Stays empty when the behavior is absent and becomes null when the behavior has
                // no client credentials element; in both cases no store thumbprint matches below.
                found = element?.ClientCertificate.FindValue;
            }
            foreach (var x509Certificate2 in collection)
            {
                // Every certificate in the store is listed with its CN part and thumbprint, not
                // only the configured one.
                ldsasetting.certlist.Add(new CertificationItem() { Certifcation = GetCommonName(x509Certificate2.Subject), Thumbprint = x509Certificate2.Thumbprint });
                if (found == x509Certificate2.Thumbprint)
                    ldsasetting.certifcation = x509Certificate2.Thumbprint;
            }
            store.Close();

            return ldsasetting;
        }
        /// <summary>
        /// Returns the first comma-separated part of an X.500 subject that begins with "CN=",
        /// keeping the prefix: for "CN=host1, O=Org" it gives "CN=host1", and with no CN part it
        /// gives an empty string. A CN value that itself contains a comma is cut at that comma.
        /// </summary>
        private static string GetCommonName(string subject)
        {
            subject += ",";
            string[] sl = subject.Split(',');
            foreach (var i in sl)
            {
                string tmp = i.Trim();
                if (tmp.StartsWith("CN="))
                {
                    return tmp;
                }
            }
            return "";
        }
        /// <summary>
        /// Adds a UPN identity to the address when a user is given; with a null or empty user the
        /// address carries no explicit identity. new Uri throws UriFormatException when the string
        /// is not a valid absolute URI.
        /// </summary>
        private static EndpointAddress GetendpointAddress(string uri, string user)
        {
            if (!string.IsNullOrEmpty(user))
            {
                return new EndpointAddress(new Uri(uri),
                    EndpointIdentity.CreateUpnIdentity(user));
            }
            else
            {
                return new EndpointAddress(new Uri(uri));
            }
        }
        /// <summary>
        /// Old endpoints, the behavior and both bindings are removed before anything is added, so
        /// the adds below never meet an existing name.
        /// </summary>
        public static void SetLDSASetting(LDSASetting ldsasetting)
        {
            var config = WebConfigurationManager.OpenWebConfiguration("~");
            var groupWebServices = ServiceModelSectionGroup.GetSectionGroup(config);

            if (ldsasetting.useDMZ)
            {
                // In DMZ mode the configuration object from WebAccessMobileConfig is saved as
                // well; the ServerInDMZ value in web.config itself is only written by config.Save
                // at the end.
                config.AppSettings.Settings["ServerInDMZ"].Value = "True";
                WebAccessMobileConfig.Configuration.Instance.GetConfiguration().Save();
            }
            else
            {
                config.AppSettings.Settings["ServerInDMZ"].Value = "False";
            }

            // Matches are collected first and removed afterwards, because removing inside the
            // index loop would shift later endpoints down and skip one.
            List<ChannelEndpointElement> removeList = new List<ChannelEndpointElement>();
            for (var index = 0; index < groupWebServices.Client.Endpoints.Count; index++)
            {
                if (groupWebServices.Client.Endpoints[index].Name == "AltLicenseManagerService" ||
                    groupWebServices.Client.Endpoints[index].Name == "AltLicenseManagerService2" ||
                    groupWebServices.Client.Endpoints[index].Name == "AltLicenseManagerSTS" ||
                    groupWebServices.Client.Endpoints[index].Name == "LicenseManagerService" ||
                    groupWebServices.Client.Endpoints[index].Name == "LicenseManagerService2" ||
                    groupWebServices.Client.Endpoints[index].Name == "LicenseManagerSTS")
                {
                    removeList.Add(groupWebServices.Client.Endpoints[index]);
                }
            }
            foreach (var cen in removeList)
            {
                groupWebServices.Client.Endpoints.Remove(cen);
            }
            removeList.Clear();

            groupWebServices.Behaviors.EndpointBehaviors.RemoveAt("AltServiceBehavior");
            if (groupWebServices.Bindings.WS2007HttpBinding.Bindings.ContainsKey("WS2007HttpBinding_ILicenseManager"))
                groupWebServices.Bindings.WS2007HttpBinding.Bindings.RemoveAt("WS2007HttpBinding_ILicenseManager");
            if (groupWebServices.Bindings.WS2007HttpBinding.Bindings.ContainsKey("WS2007HttpBinding_ILFSecurityTokenService"))
                groupWebServices.Bindings.WS2007HttpBinding.Bindings.RemoveAt("WS2007HttpBinding_ILFSecurityTokenService");

            // The certificate behavior is recreated only in DMZ mode; the direct-mode endpoints do
            // not reference it.
            if (ldsasetting.useDMZ)
            {
                var behaviorElement = new EndpointBehaviorElement("AltServiceBehavior");
                var clientCredentialsElement = new ClientCredentialsElement();
                clientCredentialsElement.ClientCertificate.StoreLocation = StoreLocation.LocalMachine;
                clientCredentialsElement.ClientCertificate.X509FindType = X509FindType.FindByThumbprint;
                // FindValue is set only when a certificate with the requested thumbprint exists in
                // the local machine store; otherwise the behavior is written without a thumbprint.
                var store = new X509Store(StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                var enumerator = store.Certificates.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var x509Certificate2 = enumerator.Current;
                    if (x509Certificate2.Thumbprint == ldsasetting.certifcation)
                    {
                        clientCredentialsElement.ClientCertificate.FindValue = x509Certificate2.Thumbprint;
                        break;
                    }
                }
                store.Close();
                behaviorElement.Add(clientCredentialsElement);
                groupWebServices.Behaviors.EndpointBehaviors.Add(behaviorElement);
            }
            // Both bindings use message security and raise the message size and reader quotas to
            // int.MaxValue (2147483647); only DMZ mode switches the message credential to a client
            // certificate.
            if (!groupWebServices.Bindings.WS2007HttpBinding.Bindings.ContainsKey("WS2007HttpBinding_ILicenseManager"))
            {

                var ws2007HttpBindingElement = new WS2007HttpBindingElement();
                ws2007HttpBindingElement.Name = "WS2007HttpBinding_ILicenseManager";
                ws2007HttpBindingElement.MaxReceivedMessageSize = 2147483647L;
                ws2007HttpBindingElement.ReaderQuotas.MaxStringContentLength = int.MaxValue;
                ws2007HttpBindingElement.ReaderQuotas.MaxArrayLength = int.MaxValue;
                ws2007HttpBindingElement.Security.Mode = SecurityMode.Message;
                if (ldsasetting.useDMZ)
                {
                    ws2007HttpBindingElement.Security.Message.ClientCredentialType = MessageCredentialType.Certificate;
                }

                groupWebServices.Bindings.WS2007HttpBinding.Bindings.Add(ws2007HttpBindingElement);
            }

            if (!groupWebServices.Bindings.WS2007HttpBinding.Bindings.ContainsKey("WS2007HttpBinding_ILFSecurityTokenService"))
            {
                var ws2007HttpElement = new WS2007HttpBindingElement();
                ws2007HttpElement.Name = "WS2007HttpBinding_ILFSecurityTokenService";
                ws2007HttpElement.MaxReceivedMessageSize = 2147483647L;
                ws2007HttpElement.ReaderQuotas.MaxStringContentLength = int.MaxValue;
                ws2007HttpElement.ReaderQuotas.MaxArrayLength = int.MaxValue;
                ws2007HttpElement.Security.Mode = SecurityMode.Message;
                if (ldsasetting.useDMZ)
                {
                    ws2007HttpElement.Security.Message.ClientCredentialType = MessageCredentialType.Certificate;
                }
                groupWebServices.Bindings.WS2007HttpBinding.Bindings.Add(ws2007HttpElement);
            }

            // The host name comes from the license and is lowercased; when it is empty no
            // endpoints are added, so the saved file then holds none of the license endpoints.
            var server = License.GetLicense().LFDSServer.ToLower();

            if (ldsasetting.useDMZ && !string.IsNullOrEmpty(server))
            {
                groupWebServices.Client.Endpoints.Add(new ChannelEndpointElement(GetendpointAddress($"http://{server}:5048/LicenseManager/service2",
                    ldsasetting.user), "LicenseManagerService.ILicenseManager")
                {
                    Binding = "ws2007HttpBinding",
                    BindingConfiguration = "WS2007HttpBinding_ILicenseManager",
                    Name = "AltLicenseManagerService",
                    BehaviorConfiguration = "AltServiceBehavior"
                });
                groupWebServices.Client.Endpoints.Add(new ChannelEndpointElement(GetendpointAddress($"http://{server}:5048/LicenseManager/service2",
                    ldsasetting.user), "LicenseManagerService.ILicenseManager2")
                {
                    Binding = "ws2007HttpBinding",
                    BindingConfiguration = "WS2007HttpBinding_ILicenseManager",
                    Name = "AltLicenseManagerService2",
                    BehaviorConfiguration = "AltServiceBehavior"
                });
                groupWebServices.Client.Endpoints.Add(new ChannelEndpointElement(GetendpointAddress($"http://{server}:5048/LicenseManager/sts2",
                    ldsasetting.user), "LicenseManagerSTS.ILFSecurityTokenService")
                {
                    Binding = "ws2007HttpBinding",
                    BindingConfiguration = "WS2007HttpBinding_ILFSecurityTokenService",
                    Name = "AltLicenseManagerSTS",
                    BehaviorConfiguration = "AltServiceBehavior"
                });
            }
            else
            {
                if (!string.IsNullOrEmpty(server))
                {
                    // Direct mode uses the service and sts paths, the plain endpoint names and no
                    // behavior configuration.
                    groupWebServices.Client.Endpoints.Add(new ChannelEndpointElement(
                        GetendpointAddress($"http://{server}:5048/LicenseManager/service", ldsasetting.user),
                        "LicenseManagerService.ILicenseManager")
                    {
                        Binding = "ws2007HttpBinding",
                        BindingConfiguration = "WS2007HttpBinding_ILicenseManager",
                        Name = "LicenseManagerService"
                    });
                    groupWebServices.Client.Endpoints.Add(new ChannelEndpointElement(
                        GetendpointAddress($"http://{server}:5048/LicenseManager/service", ldsasetting.user),
                        "LicenseManagerService.ILicenseManager2")
                    {
                        Binding = "ws2007HttpBinding",
                        BindingConfiguration = "WS2007HttpBinding_ILicenseManager",
                        Name = "LicenseManagerService2"
                    });
                    groupWebServices.Client.Endpoints.Add(new ChannelEndpointElement(
                        GetendpointAddress($"http://{server}:5048/LicenseManager/sts", ldsasetting.user),
                        "LicenseManagerSTS.ILFSecurityTokenService")
                    {
                        Binding = "ws2007HttpBinding",
                        BindingConfiguration = "WS2007HttpBinding_ILFSecurityTokenService",
                        Name = "LicenseManagerSTS"
                    });
                }
            }

            // Writes every web.config change above in a single save, then forces a garbage
            // collection.
            config.Save();
            GC.Collect();
        }

    }
}
