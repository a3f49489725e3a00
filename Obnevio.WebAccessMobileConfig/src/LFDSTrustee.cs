using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    /// <summary>
    /// Represents a single LFDS enabled trustee.
    /// </summary>
    public class LfdsTrustee
    {
        /// <summary>
        /// Holds only a trustee name; nothing here checks or normalises it.
        /// </summary>
        public string Name { get; set; }

        public LfdsTrustee() { }        
    }
}
