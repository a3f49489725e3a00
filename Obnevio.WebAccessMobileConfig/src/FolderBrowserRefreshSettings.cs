using Obnevio.WebAccessMobileConfig.Util;
using System;
using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    /// <summary>
    /// Applies the same rules as DocViewerRefreshSettings to the folder browser refresh node.
    /// </summary>
    public class FolderBrowserRefreshSettings : ConfigNode
    {
        /// <summary>
        /// The default polling interval for automatic refreshing of the folder browser.
        /// </summary>
        public const int DEFAULT_POLLING_INTERVAL = 12000;

        /// <summary>
        /// The default mode for automatic refreshing of the folder browser.
        /// </summary>
        public const string DEFAULT_MODE = "Always";

        /// <summary>
        /// Constructs a new FolderBrowserRefreshSettings wrapper around an 
        /// xml node.
        /// </summary>
        /// <param name="node">A reference to the FolderBrowserRefresh node.</param>
        public FolderBrowserRefreshSettings(XPathNavigator node)
            : base(node)
        {

        }

        /// <summary>
        /// Gets or sets the amount of time between automatic refreshes of the
        /// folder browser.
        /// </summary>
        public int PollingInterval
        {
            get
            {
                try
                {
                    string val = GetAttribute("PollingInterval");

                    int interval;
                    // Anything that is not a positive int reads as 12000. The setter's 3000
                    // minimum is not enforced on read, so a smaller positive value edited into the
                    // file is returned as it is.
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
                    // Clamps on write: zero or less becomes 12000, and 1 to 2999 becomes 3000. For
                    // example, 2500 is saved as "3000".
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
        /// Gets or sets the automatic refresh mode for the folder browser.
        /// </summary>
        public string Mode
        {
            get
            {
                try
                {
                    // Returns the raw attribute text. Only the setter restricts Mode to "Always"
                    // or "OnScan".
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
                    // The match ignores case and the canonical spelling is stored. Null and
                    // unknown strings fall back to "Always".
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
        /// Gets or sets whether automatic refreshing of the folder browser is enabled.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return StringUtil.IsYesTrueOrOne(GetAttribute("Enabled"));
            }
            set
            {
                // Written as "Yes" or "No" and read back through StringUtil.IsYesTrueOrOne.
                SetAttribute("Enabled", value ? "Yes" : "No");
            }
        }
    }
}
