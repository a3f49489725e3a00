using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    public class SecuritySettings : ConfigNode
    {
        public SecuritySettings(XPathNavigator node)
            : base(node)
        {

        }        
        /// <summary>
        /// Admin Group name from LDAP server.
        /// </summary>
        public string AdminGroup
        {
            get
            {
                // Passed through as stored, with no trimming or validation here.
                return this.GetAttribute("AdminGroup");
            }
            set
            {
                this.SetAttribute("AdminGroup", value);
            }
        }
        /// <summary>
        /// Allow remote access to WALConfig.xml file for certain Admin Group, which is defined in AdminGroup attribute.
        /// </summary>
        public bool AllowRemoteAccess
        {
            get
            {
                string val = this.GetAttribute("AllowRemoteAccess");
                // Only the exact string "1" enables remote access. A missing attribute, "true" or
                // "yes" reads as false.
                return (val == "1");
            }
            set
            {
                this.SetAttribute("AllowRemoteAccess", (value ? "1" : "0"));
            }
        }
    }
}
