using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    /// <summary>
    /// Wraps one forms server entry; the boolean attributes fall back to a default when missing.
    /// </summary>
    public class FormConfigurationMobile : ConfigNode
    {
        #region Nested Config Node
        public FormConfigurationMobile(XPathNavigator node) : base(node)
        { }
        #endregion

        /// <summary>
        /// Creates an empty Form configuration mobile object.
        /// </summary>
        public FormConfigurationMobile()
        { }
        /// <summary>
        /// Gets or sets the Weblink server URL value in Forms Settings.
        /// </summary>
        public string ServerURL
        {
            get { return GetAttribute("ServerURL"); }
            set { SetAttribute("ServerURL", value); }
        }

        /// <summary>
        /// Gets or sets the Default value in Forms Settings.
        /// </summary>
        public bool Default
        {
            // Boolean.Parse throws if the attribute holds anything other than true or false, in
            // any letter case.
            get { return Boolean.Parse(GetAttribute("Default", "false")); }
            set { SetAttribute("Default", value.ToString().ToLower()); }
        }

        /// <summary>
        /// Gets or sets the Server name value in Forms Settings.
        /// </summary>
        public string ServerName
        {
            get { return GetAttribute("ServerName"); }
            set { SetAttribute("ServerName", value); }
        }
        /// <summary>
        /// Gets or sets the UseSSO value in Forms Settings.
        /// </summary>
        public bool UseSSO
        {
            get { return Boolean.Parse(GetAttribute("UseSSO", "false")); }
            set { SetAttribute("UseSSO", value.ToString().ToLower()); }
        }
        /// <summary>
        /// Gets or sets the LFFORMAUTH value in Forms Settings.
        /// </summary>
        public string LFFORMAUTH
        {
            get { return GetAttribute("LFFORMAUTH"); }
            set { SetAttribute("LFFORMAUTH", value); }
        }
        /// <summary>
        /// Gets or sets the Prefix in Forms Settings.
        /// </summary>
        public string Prefix
        {
            get { return GetAttribute("Prefix"); }
            set { SetAttribute("Prefix", value); }
        }
        /// <summary>
        /// Gets or sets the Allow Obnevio Accounts value in Forms Settings.
        /// </summary>
        public bool AllowObnevioAccounts
        {
            get { return Boolean.Parse(GetAttribute("AllowObnevioAccounts", "true")); }
            // Written as "True" or "False"; Boolean.Parse reads either case back.
            set { SetAttribute("AllowObnevioAccounts", value.ToString()); }
        }
        /// <summary>
        /// Gets or sets the Allow Windows Accounts in Forms Settings.
        /// </summary>
        public bool AllowWindowsAccounts
        {
            get { return Boolean.Parse(GetAttribute("AllowWindowsAccounts", "true")); }
            set { SetAttribute("AllowWindowsAccounts", value.ToString()); }
        }

        /// <summary>
        /// Gets or sets the DisableRemeberMe attribute in Forms Settings.
        /// </summary>
        public bool DisableRememberMe
        {
            get { return Boolean.Parse(GetAttribute("DisableRememberMe", "false")); }
            set { SetAttribute("DisableRememberMe", value.ToString()); }
        }

        /// <summary>
        /// Deletes the node.
        /// </summary>
        public void RemoveForm()
        {
            // Removes this server's element from the document, so this wrapper must not be used
            // afterwards.
            m_node.DeleteSelf();
        }

        #region TrusteeList
        /// <summary>
        /// Gets or sets the allow value in forms Settings.
        /// </summary>

        public bool AllowTrustees
        {
            get { return GetTrusteeListNode().Allow; }
            set { GetTrusteeListNode().Allow = value; }
        }

        /// <summary>
        /// Gets the trustee list.
        /// </summary>
        public IEnumerable<TrusteeListNode.FormsTrustee> TrusteeList {
            get {
                return GetTrusteeListNode().GetTrustees();
            }
            private set {}
        }

        public bool UserAllowed(string username) 
        {
            // Throws on a null username.
            var splitName = username.Split('\\');

            TrusteeType type = splitName.Length < 2 ? TrusteeType.ObnevioTrustee : TrusteeType.WindowsTrustee;

            switch (type)
            {
                case TrusteeType.ObnevioTrustee:
                    if (AllowObnevioAccounts && !AllowTrustees)
                    {
                        // Names are compared case-insensitively through ToLower, and only entries
                        // of the same trustee type match.
                        return TrusteeList.Where(item => item.Name.ToLower() == username.ToLower() && item.TrusteeType == type).Count() <= 0;
                    }
                    else if (!AllowObnevioAccounts && AllowTrustees)
                    {
                        return TrusteeList.Where(item => item.Name.ToLower() == username.ToLower() && item.TrusteeType == type).Count() > 0;
                    }
                    return AllowObnevioAccounts;
                    
                case TrusteeType.WindowsTrustee:
                    if (AllowWindowsAccounts && !AllowTrustees)
                    {
                        return TrusteeList.Where(item => item.Name.ToLower() == username.ToLower() && item.TrusteeType == type).Count() <= 0;
                    }
                    else if (!AllowWindowsAccounts && AllowTrustees)
                    {
                        return TrusteeList.Where(item => item.Name.ToLower() == username.ToLower() && item.TrusteeType == type).Count() > 0;
                    }
                    return AllowWindowsAccounts;

                default:
                    // Should never get here
                    return false;

            }
        }

        /// <summary>
        /// Returns the TrusteeListNode in the FormsSettings for that server
        /// If none exists, a new one is created and returned
        /// </summary>
        /// <returns></returns>
        public TrusteeListNode GetTrusteeListNode()
        {
            // Works on a clone so that moving to the child does not reposition m_node.
            var xNode = m_node.Clone();

            // There is no TrusteeList, create one
            if (!xNode.MoveToChild("TrusteeList", string.Empty))
            {
                xNode.AppendChildElement(string.Empty, "TrusteeList", string.Empty , null);
                xNode.MoveToChild("TrusteeList", string.Empty);
                TrusteeListNode xTrusteeListNode = new TrusteeListNode(xNode);
                //Default to white list
                xTrusteeListNode.Allow = true;
            }

            return new TrusteeListNode(xNode);
        }

        /// <summary>
        /// Removes the trustee with the given name.
        /// </summary>
        public void RemoveTrustee(string name)
        {
            GetTrusteeListNode().RemoveTrustee(name);
        }

        /// <summary>
        /// Removes the trustee at the given position.
        /// </summary>
        public void RemoveTrustee(int index)
        {
            GetTrusteeListNode().RemoveTrustee(index);
        }

        /// <summary>
        /// Returns all the trustees
        /// </summary>
        /// <returns></returns>
        public IEnumerable<TrusteeListNode.FormsTrustee> GetTrustees()
        {
            return GetTrusteeListNode().GetTrustees();
        }

        /// <summary>
        /// Deletes the trustee list node.
        /// </summary>
        public void RemoveTrusteeList()
        {
            // Only the first TrusteeList child is removed.
            XPathNavigator xNode = m_node.Clone();

            // There is a TrusteeList, delete it
            if (xNode.MoveToChild("TrusteeList", ""))
            {
                xNode.DeleteSelf();
				
            }
        }

		#region List Configuration
        public class TrusteeListNode : ConfigNode
        {
            #region Nested node instantiation

            public TrusteeListNode(XPathNavigator navigator) : base(navigator)
            { }
            #endregion

            /// <summary>
            /// Allow list value
            /// </summary>
            public bool Allow
            {
                get
                {
                    bool xPermitUsers;
                    // A missing or unparsable value leaves the output false, so the list then
                    // reads as a deny list.
                    bool.TryParse(GetAttribute("Allow"), out xPermitUsers);
                    return xPermitUsers;
                }
                set
                {
                    SetAttribute("Allow", value.ToString());
                }
            }
            /// <summary>
            /// Create a new trustee and return the instance.
            /// </summary>
            /// <param name="name"></param>
            /// <returns></returns>
            public FormsTrustee AddTrustee(string name)
            {
                XPathNavigator xNode = m_node.Clone();

                // Create Form subnode
                xNode.AppendChildElement(string.Empty, "Trustee", string.Empty, null);
                xNode.MoveToChild("Trustee", string.Empty);

                // Walks to the last sibling, which is the element just appended, so the returned
                // trustee wraps the new node rather than the first one.
                while (xNode.MoveToNext())
                {
                }
                // A name with a backslash is typed as a Windows trustee, the same rule UserAllowed
                // uses.
                TrusteeType xTrusteeType = name.Split(new char[] { '\\' }).Length < 2 ? TrusteeType.ObnevioTrustee : TrusteeType.WindowsTrustee;

                return new FormsTrustee(xNode)
                {
                    Name = name,
                    TrusteeType = xTrusteeType
                };
            }

            /// <summary>
            /// Remove the trustee by the name. This will remove the first trustee that goes by the same name.
            /// </summary>
            /// <param name="name"></param>
            public void RemoveTrustee(string name)
            {
                // The name goes through XmlConvert.EncodeName before being matched against the
                // stored attribute, so names with characters it escapes, such as a backslash, will
                // not match a stored raw name.
                XPathNodeIterator xTrusteeListNodeIterator = m_node.Select(string.Format("./Trustee[@Name=\"{0}\"]", XmlConvert.EncodeName(name)));

                if (xTrusteeListNodeIterator.MoveNext())
                {
                    xTrusteeListNodeIterator.Current.DeleteSelf();
                }
            }
            /// <summary>
            /// Remove the trustee based on its relative position to the other trustees. {Starts at 0}
            /// </summary>
            /// <param name="index"></param>
            public void RemoveTrustee(int index)
            {
                // XPath positions start at 1, so index 0 maps to the first Trustee; an index with
                // no matching node removes nothing.
                XPathNodeIterator xTrusteeListNodeIterator = m_node.Select(string.Format("./Trustee[{0}]", index + 1));

                if (xTrusteeListNodeIterator.MoveNext())
                {
                    xTrusteeListNodeIterator.Current.DeleteSelf();
                }
            }

            /// <summary>
            /// Get all trustees.
            /// </summary>
            /// <returns></returns>
            public IEnumerable<FormsTrustee> GetTrustees()
            {
                // Trustees are yielded lazily, so changes to the list during enumeration affect
                // what is returned.
                XPathNodeIterator xIterator = m_node.SelectChildren("Trustee", "");

                while (xIterator.MoveNext())
                {
                    yield return new FormsTrustee(xIterator.Current.Clone());
                }
            }

            /// <summary>
            /// Represents form trustees.
            /// </summary>
            public class FormsTrustee : ConfigNode
            {
                /// <summary>
                /// The navigator pointed to the trustee node.
                /// </summary>
                /// <param name="navigator"></param>
                public FormsTrustee(XPathNavigator navigator) : base(navigator)
                {
                }

                /// <summary>
                /// The name of the trustee.
                /// </summary>
                public string Name
                {
                    get
                    {
                        return GetAttribute("Name");
                    }
                    set
                    {
                        SetAttribute("Name", value.ToString());
                    }
                }

                /// <summary>
                /// The type of the trustee.
                /// </summary>
                public TrusteeType TrusteeType
                {
                    get
                    {
                        // Enum.Parse throws when the attribute is missing or not a TrusteeType
                        // name.
                        return (TrusteeType)Enum.Parse(typeof(TrusteeType), GetAttribute("TrusteeType"));
                    }
                    set
                    {
                        SetAttribute("TrusteeType", value.ToString());
                    }
                }
            }
        }
        #endregion
        #endregion
    }
}
