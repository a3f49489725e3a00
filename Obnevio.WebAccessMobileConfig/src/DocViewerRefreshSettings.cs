using Obnevio.WebAccessMobileConfig.Util;
using System;
using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    /// <summary>
    /// Document Viewer Refresh Settings represents the corresponding configuration
    /// node in the WALClientConfig.xml file.  This class provides a XPath-free interface
    /// to access the information for Document Viewer Refresh Settings stored in association
    /// with a <see cref="WebAccessMobileConfig.Configurations.IConfiguration"/> object.
    /// </summary>
    public class DocViewerRefreshSettings : ConfigNode
    {
        /// <summary>
        /// The default polling interval for automatic refreshing of the document viewer.
        /// </summary>
        public const int DEFAULT_POLLING_INTERVAL = 12000;

        /// <summary>
        /// The default mode for automatic refreshing of the document viewer.
        /// </summary>
        public const string DEFAULT_MODE = "Always";

        /// <summary>
        /// Wraps the document viewer refresh node. Each accessor falls back to a fixed default
        /// instead of failing on bad attribute text.
        /// </summary>
        public DocViewerRefreshSettings(XPathNavigator node)
            : base(node)
        {
        }

        /// <summary>
        /// Gets or sets the amount of time between automatic refreshes of the
        /// document viewer.
        /// </summary>
        public int PollingInterval
        {
            get
            {
                try
                {
                    string val = GetAttribute("PollingInterval");

                    int interval;
                    // Missing, non-numeric, zero or negative values read as 12000. The setter's
                    // 3000 floor is not applied here, so a hand-edited "1000" reads back as 1000.
                    if (string.IsNullOrEmpty(val) || !int.TryParse(val, out interval) || interval <= 0)
                    {
                        interval = DEFAULT_POLLING_INTERVAL;
                    }

                    return interval;
                }
                catch (Exception)
                {
                    return DEFAULT_POLLING_INTERVAL;
                }
            }
            set
            {
                try
                {
                    int val = value;
                    // Writes are clamped: zero or less stores 12000, 1 to 2999 stores 3000, and
                    // anything larger is stored as given. For example, 500 is saved as "3000".
                    if (val <= 0)
                    {
                        SetAttribute("PollingInterval", DEFAULT_POLLING_INTERVAL.ToString());
                    }
                    else if (val < 3000)
                    {
                        SetAttribute("PollingInterval", "3000");
                    }
                    else
                    {
                        SetAttribute("PollingInterval", val.ToString());
                    }
                }
                catch (Exception)
                {
                    SetAttribute("PollingInterval", DEFAULT_POLLING_INTERVAL.ToString());
                }
            }
        }

        /// <summary>
        /// Gets or sets the automatic refresh mode for the document viewer.
        /// </summary>
        public string Mode
        {
            get
            {
                try
                {
                    // The stored text is returned as it is, so a hand-edited value other than
                    // "Always" or "OnScan" reaches callers unchanged.
                    string returnMode = GetAttribute("Mode");

                    if (string.IsNullOrEmpty(returnMode))
                    {
                        returnMode = DEFAULT_MODE;
                    }

                    return returnMode;
                }
                catch (Exception)
                {
                    return DEFAULT_MODE;
                }
            }
            set
            {
                try
                {
                    // Matching ignores case and stores the canonical spelling. Null or any other
                    // string is saved as "Always".
                    if (string.Equals(value, DEFAULT_MODE, StringComparison.InvariantCultureIgnoreCase))
                    {
                        SetAttribute("Mode", DEFAULT_MODE);
                    }
                    else if (string.Equals(value, "OnScan", StringComparison.InvariantCultureIgnoreCase))
                    {
                        SetAttribute("Mode", "OnScan");
                    }
                    else
                    {
                        SetAttribute("Mode", DEFAULT_MODE);
                    }
                }
                catch (Exception)
                {
                    SetAttribute("Mode", DEFAULT_MODE);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether automatic refreshing of the document viewer is enabled.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return StringUtil.IsYesTrueOrOne(GetAttribute("Enabled"));
            }
            set
            {
                // Stored as "Yes" or "No". The getter reads it back through
                // StringUtil.IsYesTrueOrOne.
                SetAttribute("Enabled", value ? "Yes" : "No");
            }
        }
    }
}
