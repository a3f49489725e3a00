using System;
using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    /// <summary>
    /// Represents a Trustee node in a WALConfig.xml file.
    /// </summary>
    public class Trustee : ConfigNode
    {
        #region Public constructors

        /// <summary>
        /// Constructs a new Trustee wrapper around an 
        /// xml node.
        /// </summary>
        /// <param name="node">A reference to the Trusteenode.</param>
        public Trustee(XPathNavigator node)
            : base(node)
        {
            
        }

        /// <summary>
        /// Construct a default Trustee object.
        /// </summary>
        public Trustee()
        {

        }

        #endregion

        #region Public properties

        /// <summary>
        /// Gets or sets the TrusteeName attribute of the Trustee node.
        /// </summary>
        public string TrusteeName
        {
            get
            {
                return this.GetAttribute("TrusteeName");
            }
            set
            {
                this.SetAttribute("TrusteeName", value);
            }
        }

        /// <summary>
        /// Gets or sets the TrusteeType attribute of the Trustee node.
        /// </summary>
        public TrusteeType TrusteeType
        {
            get
            {
                // There is no default: a missing attribute or a name outside TrusteeType makes
                // Enum.Parse throw. The match is case-sensitive.
                return (TrusteeType)Enum.Parse(typeof(TrusteeType), this.GetAttribute("TrusteeType"));
            }
            set
            {
                // Stored as the member name, so the getter can parse it back.
                this.SetAttribute("TrusteeType", value.ToString());
            }
        }

        #endregion
    }
}
