using Obnevio.WebAccessMobileConfig.Util;
using Microsoft.Win32;
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    /// <summary>
    /// Cloud Import Services settings in web config
    /// </summary>
    public class CloudImportServicesSettings : ConfigNode, ICloudImportServicesSettings
    {
        /// <summary>
        /// Set when a setting actually changes. RestartCIS restarts the service only while this is
        /// set, then clears it.
        /// </summary>
        bool m_somethingChanged = false;

        /// <summary>
        /// Constructor.
        /// <param name="node">XML navigator</param>
        /// </summary>
        public CloudImportServicesSettings(XPathNavigator node) : base(node) { }


        /// <summary>
        /// Url of Cloud Import Services
        /// Use Source Code Setting by default, if its not set, use setting in Web Access Management console.
        /// </summary>
        public string Url
        {
            get
            {
                string url = GetAttribute("Url");
                if (string.IsNullOrEmpty(url))
                {
                    url = ConfigurationManager.AppSettings["CloudServicesIntegrationUrl"];
                }
                if (string.IsNullOrEmpty(url))
                {
                    return "";
                }
                if (!url.EndsWith("/"))
                {
                    url += "/";
                }
                return url;
            }

            set
            {
                // The new value is normalized only for the comparison with the effective URL. The
                // attribute stores it as given, and the getter adds the slash on read.
                string url = value;
                if (!string.IsNullOrEmpty(url) && !url.EndsWith("/"))
                {
                    url += "/";
                }
                if (Url != url)
                {
                    m_somethingChanged = true;
                }

                SetAttribute("Url", value);
            }
        }

        public string InstallPath
        {
            get
            {
                try
                {
                    // Open the CSI registry key
                    using (RegistryKey csiKey = Registry.LocalMachine.OpenSubKey(@"Software\Obnevio\CloudImportServices"))
                    {
                        // Any failure, including a missing registry key, falls through to the
                        // empty result. CurrentVersion names the subkey that holds InstallPath.
                        string version = csiKey.GetValue("CurrentVersion", "10.0").ToString();
                        using (RegistryKey csiVersionKey1 = csiKey.OpenSubKey(version))
                        {
                            if (csiVersionKey1 != null)
                            {
                                // Get the path
                                string path = csiVersionKey1.GetValue("InstallPath").ToString();
                                // Verify from the path, the version is matched.
                                if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                                {
                                    return path;
                                }
                            }
                        }
                    }
                }
                catch
                { }
                return "";
            }
        }

        /// <summary>
        /// Get value of configuration with given section and node name from Cloud Import Services config file
        /// </summary>
        /// <param name="section">Configuration section name</param>
        /// <param name="nodeName">Configuration node name</param>
        /// <returns>configuration value if successful, or empty</returns>
        private string GetCSIConfigValue(string section, string nodeName)
        {
            // section and nodeName are joined into an XPath expression, so they must be plain
            // element names. A missing install path, file or element, or a load error, gives an
            // empty string.
            string path = InstallPath;
            if (string.IsNullOrEmpty(path))
            {
                return "";
            }

            string configPath = Path.Combine(path, "ServiceConfig.xml");
            if (!File.Exists(configPath))
            {
                return "";
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(configPath);
                XmlNode node = doc.SelectSingleNode("/ConfigurationData/" + section + "/" + nodeName);
                if (node != null && node.FirstChild != null)
                {
                    return node.FirstChild.Value;
                }
            }
            catch (Exception)
            {
            }

            return "";
        }

        /// <summary>
        /// Set value of configuration with given section and node name from Cloud Import Services config file
        /// </summary>
        /// <param name="section">Configuration section name</param>
        /// <param name="nodeName">Configuration node name</param>
        /// <param name="value">Configuration value</param>
        /// <returns>True if successful, otherwise false</returns>
        private bool SetCSIConfigValue(string section, string nodeName, string value)
        {
            if (string.IsNullOrEmpty(InstallPath))
            {
                return false;
            }

            string configPath = Path.Combine(InstallPath, "ServiceConfig.xml");
            if (!File.Exists(configPath))
            {
                return false;
            }

            if (string.IsNullOrEmpty(value))
            {
                value = "";
            }

            // Returns false without writing when the value is unchanged, so no restart is
            // requested. Null and empty are treated alike.
            string oldValue = GetCSIConfigValue(section, nodeName);
            if (string.IsNullOrEmpty(oldValue))
            {
                oldValue = "";
            }

            if (value == oldValue)
            {
                return false;
            }

            // Load Cloud Import Services config
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(configPath);

                // Get configuration section
                XmlNode xmlSection = doc.SelectSingleNode("/ConfigurationData/" + section);
                // If not exist, create it
                if (xmlSection == null)
                {
                    // A new Office365Configuration section is seeded with an AADInstance entry
                    // before the requested node is added.
                    xmlSection = doc.CreateNode(XmlNodeType.Element, section, "");
                    if (section.Equals("Office365Configuration", StringComparison.InvariantCultureIgnoreCase))
                    {
                        xmlSection.InnerXml = "<AADInstance>https://login.microsoftonline.com/{0}{1}</AADInstance>";
                    }

                    // Throws if the file has no ConfigurationData root; the catch turns that into
                    // false.
                    doc.SelectSingleNode("/ConfigurationData").AppendChild(xmlSection);
                }

                if (xmlSection != null)
                {
                    // Remove current node
                    XmlNode xmlChildNode = doc.SelectSingleNode("/ConfigurationData/" + section + "/" + nodeName);
                    if (xmlChildNode != null)
                    {
                        // The node is removed and re-appended, so it moves to the end of its
                        // section. An empty value writes an empty element.
                        xmlSection.RemoveChild(xmlChildNode);
                    }

                    // Create new node
                    XmlElement xmlKey = doc.CreateElement(nodeName);
                    if (!string.IsNullOrEmpty(value))
                    {
                        xmlKey.InnerText = value;
                    }
                    xmlSection.AppendChild(xmlKey);
                    doc.Save(configPath);
                    // Set only after the file has been saved.
                    m_somethingChanged = true;
                    return true;
                }
            }
            catch (Exception)
            { }
            return false;
        }

        /// <summary>
        /// Whether OneDrive integration is enabled
        /// </summary>
        public bool OneDriveEnabled
        {
            get
            {
                return StringUtil.GetBooleanValue(GetCSIConfigValue("Office365Configuration", "Enabled"), false);
            }
            set
            {
                // Stored as "1" or "0". When the service is not installed, the write does nothing
                // and the getter keeps returning false.
                SetCSIConfigValue("Office365Configuration", "Enabled", value ? "1" : "0");
            }
        }

        /// <summary>
        /// OneDrive Client ID
        /// </summary>
        public string OneDriveClientID
        {
            get
            {
                return GetCSIConfigValue("Office365Configuration", "ClientId");
            }
            set
            {
                SetCSIConfigValue("Office365Configuration", "ClientId", value);
            }
        }

        /// <summary>
        /// OneDrive App Key
        /// </summary>
        public string OneDriveAppKey
        {
            get
            {
                return GetCSIConfigValue("Office365Configuration", "AppKey");
            }
            set
            {
                SetCSIConfigValue("Office365Configuration", "AppKey", value);
            }
        }

        /// <summary>
        /// OneDrive redirect URI.
        /// </summary>
        public string OneDriveRedirectURI
        {
            get
            {
                return GetCSIConfigValue("Office365Configuration", "RedirectUri");
            }
            set
            {
                SetCSIConfigValue("Office365Configuration", "RedirectUri", value);
            }
        }

        /// <summary>
        /// Whether Google Drive integration is enabled
        /// </summary>
        public bool GoogleDriveEnabled
        {
            get
            {
                return StringUtil.GetBooleanValue(GetCSIConfigValue("GoogleDriveConfiguration", "Enabled"), false);
            }
            set
            {
                SetCSIConfigValue("GoogleDriveConfiguration", "Enabled", value ? "1" : "0");
            }
        }

        /// <summary>
        /// Google Drive Client ID
        /// </summary>
        public string GoogleDriveClientID
        {
            get
            {
                return GetCSIConfigValue("GoogleDriveConfiguration", "ClientId");
            }
            set
            {
                SetCSIConfigValue("GoogleDriveConfiguration", "ClientId", value);
            }
        }

        /// <summary>
        /// Google Drive App Key
        /// </summary>
        public string GoogleDriveAppKey
        {
            get
            {
                return GetCSIConfigValue("GoogleDriveConfiguration", "AppKey");
            }
            set
            {
                SetCSIConfigValue("GoogleDriveConfiguration", "AppKey", value);
            }
        }

        /// <summary>
        /// Restart Cloud Import Services at given URL
        /// </summary>
        /// <param name="url">URL of CIS</param>
        /// <returns>True if restart succeeded</returns>
        private bool RestartCIS(string url)
        {
            try
            {
                WebRequest request = WebRequest.Create(url + "/Home/RestartWebsite");
                request.Method = "GET";
                request.ContentLength = 0;

                WebResponse response = request.GetResponse();
                HttpWebResponse httpResponse = (HttpWebResponse)response;
                // Non-success status codes normally surface as a WebException from GetResponse;
                // both paths give false.
                if (httpResponse.StatusCode != HttpStatusCode.OK)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            { }
            return false;
        }

        /// <summary>
        /// Restart Cloud Import Services
        /// </summary>
        public void RestartCIS()
        {
            // Skipped when nothing changed or no URL is set. The localhost address is tried only
            // after the configured URL fails.
            if (m_somethingChanged && !string.IsNullOrEmpty(this.Url))
            {
                if (!RestartCIS(this.Url))
                {
                    // If it fails to restart CIS at gived URL, then try localhost.
                    RestartCIS("http://localhost/CloudImportServices");
                }
                // Cleared even when both attempts fail, so a failed restart is not retried until
                // another setting changes.
                m_somethingChanged = false;
            }
        }
    }
}
