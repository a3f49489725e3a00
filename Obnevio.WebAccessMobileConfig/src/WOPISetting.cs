using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    /// <summary>
    /// Represents a WOPI Settings node in WALConfig.xml.
    /// </summary>
    public class WOPISetting : ConfigNode
    {
        /// <summary>
        /// Built once over a null node and shared by every caller of DefaultSettings.
        /// </summary>
        public static WOPISetting DefaultSettings = new WOPISetting();

        private WOPISetting() : base(null) { }

        /// <summary>
        /// Constructs a new WOPISetting wrapper around an 
        /// xml node.
        /// </summary>
        /// <param name="node">A reference to the Setting node.</param>
        public WOPISetting(XPathNavigator node)
            : base(node)
        {

        }

        /// <summary>
        /// Gets or sets if use Wopi service for Office documents.
        /// </summary>
        public bool UseWopiService
        {
            get
            {
                // A missing attribute reads as "0", so the WOPI service is off unless the value is
                // exactly "1".
                var useWopi = GetAttribute("UseWopiService", "0");
                return useWopi == "1" ;
            }
            set
            {
                this.SetAttribute("UseWopiService", value ? "1" : "0");
            }
        }

        /// <summary>
        /// Gets or sets the URL of wopi client.
        /// </summary>
        public string WopiAddress
        {
            get
            {
                return this.GetAttribute("WopiAddress","");
            }
            set
            {
                // Null is stored as an empty string, so the getter returns "" rather than null for
                // a cleared address.
                this.SetAttribute("WopiAddress", value ?? "");
            }
        }

        /// <summary>
        /// Gets or sets the URL of office to view documents.
        /// </summary>
        public string OfficeAddress
        {
            get
            {
                return this.GetAttribute("OfficeAddress", "");
            }
            set
            {
                // Follows the same null-to-empty rule as WopiAddress.
                this.SetAttribute("OfficeAddress", value ?? "");
            }
        }
    }
}
