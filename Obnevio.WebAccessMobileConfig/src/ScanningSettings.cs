using System.Xml.XPath;
using Obnevio.WebAccessMobileConfig.Configurations;

namespace Obnevio.WebAccessMobileCommon.Config.Scanning
{
    /// <summary>
    /// The ScanningSettings element of the settings file. Without the element the configuration
    /// hands out DefaultSettings, which is bound to no element.
    /// </summary>
    public class ScanningSettings : ConfigNode
    {
        public static ScanningSettings DefaultSettings { get; } = new ScanningSettings();

        public ScanningSettings(XPathNavigator current) : base(current) { }

        private ScanningSettings() { }
    }
}
