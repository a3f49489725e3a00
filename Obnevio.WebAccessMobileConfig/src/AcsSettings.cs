using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    /// <summary>
    /// The Acs element of the settings file: the address of the account service (attribute
    /// ServerUrl) and its TrusteeList (attribute Allow, Trustee children with a Name), kept like the
    /// LFDS organization lists. With Allow true (also the value of a new list) every trustee is
    /// enabled; with Allow false the listed trustees are not.
    /// </summary>
    public class AcsSettings : ConfigNode
    {
        public AcsSettings(XPathNavigator navigator) : base(navigator) { }

        public string ServerUrl
        {
            get
            {
                return GetAttribute("ServerUrl");
            }
            set
            {
                SetAttribute("ServerUrl", value);
            }
        }

        public bool AllowTrustees
        {
            get
            {
                return Trustees.AllowTrustees;
            }
            set
            {
                Trustees.AllowTrustees = value;
            }
        }

        public IEnumerable<LfdsTrustee> GetTrustees()
        {
            return Trustees.GetTrusteeListNode().GetTrustees();
        }

        /// <summary>Names match exactly, as the sign-in check compares them.</summary>
        public bool IsTrusteeEnabled(string trusteeName)
        {
            return AllowTrustees || !GetTrustees().Any(t => string.Equals(t.Name, trusteeName, StringComparison.Ordinal));
        }

        // The TrusteeList child is kept as an LFDS organization keeps its own.
        private LfdsSettings.OrganizationNode Trustees
        {
            get { return new LfdsSettings.OrganizationNode(m_node); }
        }
    }
}
