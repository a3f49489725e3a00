/*
 * Manages email link options stored as child elements: whether to include a web access link, and
 * the base URL for it. Reading WABaseURL fills an empty value from a registry-based default and
 * writes it back. VerifyWAURL probes a URL over HTTP to see whether a web access site answers
 * there.
 */
using System;
using System.Net;
using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    public class EmailLinkOptions : ConfigNode
    {
        public EmailLinkOptions(XPathNavigator node) : base(node) { }

        private XPathNavigator ChildNode(string name, string defaultValue)
        {
            XPathNavigator node = m_node.Clone();
            if (node.MoveToChild(name, ""))
            {
                return node;
            }
            else
            {
                node.AppendChild(string.Format("<{0}>{1}</{0}>", name, defaultValue));
                if (node.MoveToChild(name, ""))
                {
                    return node;
                }
            }

            return null;
        }

        public bool ShouldIncludeWALink
        {
            get
            {
                // A missing element reads as false and is appended with that value.
                return ChildNode("ShouldIncludeWALink", "false").ValueAsBoolean;
            }
            set
            {
                ChildNode("ShouldIncludeWALink", "false").SetTypedValue(value);
            }
        }

        public string WABaseURL
        {
            get
            {
                string val = ChildNode("WABaseURL", "").Value;
                // An empty stored URL is replaced by GetDefaultWAURL's result and saved through
                // the setter. When no registry key is found, the default is empty and the setter
                // stores "/".
                if (val == "")
                {
                    val = GetDefaultWAURL();
                    WABaseURL = val;
                }

                return val;
            }
            set
            {
                ChildNode("WABaseURL", "").SetTypedValue(value.EndsWith("/") ? value : value + "/");
            }
        }

        public bool VerifyWAURL( string URL )
        {
            try
            {
                if ( !URL.EndsWith( "/" ) )
                {
                    URL += "/";
                }

                Uri testUri = new Uri( new Uri( URL ), "Configuration/Configuration.aspx" );

                HttpWebRequest request = ( HttpWebRequest ) WebRequest.Create( testUri );
                request.UserAgent = "Mozilla/4.0+(compatible;+MSIE+5.01;+Windows+NT+5.0";
                request.Method = WebRequestMethods.Http.Get;

                try
                {
                    HttpWebResponse response = ( HttpWebResponse ) request.GetResponse();
                    if ( response.StatusCode == HttpStatusCode.OK )
                    {
                        // if we are able to connect to WA URL, the WA URL is configured correct. 
                        return true;
                    }
                }
                catch ( WebException ex )
                {
                    HttpWebResponse response = ( HttpWebResponse ) ex.Response;
                    if ( response != null )
                    {
                        // If the server is configured to required Windows Authentication, the response will return an Unauthorized status.
                        // If this case, it should be considered having connected to WA successfully and config WA URL correctly.
                        if ( response.StatusCode == HttpStatusCode.InternalServerError || response.StatusCode == HttpStatusCode.Unauthorized )
                        {
                            return true;
                        }
                    }
                }
                catch
                { }
            }
            catch
            { }
            // Any other status, a missing response or a malformed URL ends here as false.
            return false;
        }

        private string GetDefaultWAURL()
        {
            Microsoft.Win32.RegistryKey waKey1 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey( @"Software\Obnevio\WebAccess" );
            string host = System.Net.Dns.GetHostName();
            if (waKey1 != null)
            {
                return string.Format("http://{0}/Obnevio/", host);
            }

            Microsoft.Win32.RegistryKey waKey8 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey( @"Software\Obnevio\WebAccess8" );

            if ( waKey8 != null )
            {
                return string.Format("http://{0}/Obnevio8/", host);
            }

            return "";
        }
    }
}
