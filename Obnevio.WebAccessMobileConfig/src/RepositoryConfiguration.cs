using Obnevio.WebAccessMobileConfig.Util;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using Obnevio.WebAccessMobileResources;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    /// <summary>
    /// Represents a Repository node in a WALConfig.xml file.
    /// </summary>
    public class RepositoryConfiguration : ConfigNode, IRepositoryConfiguration
    {
       
        #region Public constructors

        /// <summary>
        /// Constructs a new RepositoryConfiguration wrapper around an 
        /// xml node.
        /// </summary>
        /// <param name="node">A reference to the Repository node.</param>
        public RepositoryConfiguration(XPathNavigator node)
            : base(node)
        {

        }

        /// <summary>
        /// Construct a default RepositoryConfiguration object.
        /// </summary>
        public RepositoryConfiguration()
        {

        }

        #endregion

        #region Public properties

        /// <summary>
        /// Remember me button is disabled?
        /// </summary>
        public bool DisableRememberMe
        {
            get
            {
                return Boolean.Parse(this.GetAttribute("DisableRememberMe", "false"));
            }
            set
            {
                this.SetAttribute("DisableRememberMe", value.ToString());
            }
        }

        /// <summary>
        /// Is this a demo repository or not?
        /// </summary>
        public bool IsDemoRepository
        {
            get
            {
                return Boolean.Parse(this.GetAttribute("IsDemoRepository", "false"));
            }
            set
            {
                this.SetAttribute("IsDemoRepository", value.ToString());
            }
        }

        /// <summary>
        /// Get or set the GUID of current repository.
        /// </summary>
        public string GUID
        {
            get
            {
                return this.GetAttribute("GUID", "");
            }
            set
            {
                this.SetAttribute("GUID", value.ToString());
            }
        }

        /// <summary>
        /// Is the Geo Field enabled for this repository or not?
        /// </summary>
        public bool EnableGeoField
        {
            get
            {
                return Boolean.Parse(this.GetAttribute("EnableGeoField", "false"));
            }
            set
            {
                this.SetAttribute("EnableGeoField", value.ToString());
            }
        }

        /// <summary>
        /// Get or set the Geo Field ID of current repository.
        /// </summary>
        public string GeoFieldId
        {
            get
            {
                return this.GetAttribute("GeoFieldId", "");
            }
            set
            {
                this.SetAttribute("GeoFieldId", value);
            }
        }

        /// <summary>
        /// Get or set the Geo Field Name of current repository.
        /// </summary>
        public string GeoFieldName
        {
            get
            {
                return this.GetAttribute("GeoFieldName", "");
            }
            set
            {
                this.SetAttribute("GeoFieldName", value);
            }
        }

        /// <summary>
        /// Get or set the Volume ID of current repository.
        /// </summary>
        public string VolumeId
        {
            get
            {
                return this.GetAttribute("VolumeId", "");
            }
            set
            {
                this.SetAttribute("VolumeId", value);
            }
        }

        /// <summary>
        /// Get or set the Volume Name of current repository.
        /// </summary>
        public string VolumeName
        {
            get
            {
                return this.GetAttribute("VolumeName", "");
            }
            set
            {
                this.SetAttribute("VolumeName", value);
            }
        }

        /// <summary>
        /// Change the profile's login type choice: Promt for login, Auto login.
        /// </summary>
        public bool SetProfileAutoLoginType(string profileName, int choice, string userName, string password)
        {
            bool setSucceeded = true;

            userName = XmlConvert.EncodeName(userName);
            password = XmlConvert.EncodeName(password);

            XPathNodeIterator profileIterator = m_node.Select(string.Format("AutoLogon[@ProfileName=\"{0}\"]", XmlConvert.EncodeName(profileName)));

            if (profileIterator.Count != 1)
            {
                return false;
            }
            profileIterator.MoveNext();
            var iteratorCopy = profileIterator.Current.Clone();
            switch ((ProfileLoginTypeChoice)choice)
            {
                case ProfileLoginTypeChoice.PromptForLogin:
                    //clean UserName and Password and PromptForLogin attribute.
                    if (iteratorCopy.MoveToAttribute("UserName", ""))
                    {
                        var parent = iteratorCopy.Clone();
                        iteratorCopy.MoveToParent();
                        parent.DeleteSelf();
                    }

                    if (iteratorCopy.MoveToAttribute("Password", ""))
                    {
                        var parent = iteratorCopy.Clone();
                        iteratorCopy.MoveToParent();
                        parent.DeleteSelf();
                    }

                    if (iteratorCopy.MoveToAttribute("PromptForLogin", ""))
                    {
                        var parent = iteratorCopy.Clone();
                        iteratorCopy.MoveToParent();
                        parent.DeleteSelf();
                    }
                    break;
                case ProfileLoginTypeChoice.AutoLogin:
                    //set UserName Attribute
                    if (iteratorCopy.MoveToAttribute("UserName", ""))
                    {
                        iteratorCopy.SetValue(userName);
                        iteratorCopy.MoveToParent();
                    }
                    else
                    {
                        iteratorCopy.CreateAttribute("", "UserName", "", userName);
                    }

                    //set Password Attribute
                    if (iteratorCopy.MoveToAttribute("Password", ""))
                    {
                        iteratorCopy.SetValue(password);
                        iteratorCopy.MoveToParent();
                    }
                    else
                    {
                        iteratorCopy.CreateAttribute("", "Password", "", password);
                    }

                    //clean PromptForLogin attribute.
                    if (iteratorCopy.MoveToAttribute("PromptForLogin", ""))
                    {
                        var parent = iteratorCopy.Clone();
                        iteratorCopy.MoveToParent();
                        parent.DeleteSelf();
                    }
                    break;
                case ProfileLoginTypeChoice.Disabled:
                    //clean UserName and Password Attribute
                    if (iteratorCopy.MoveToAttribute("UserName", ""))
                    {
                        var parent = iteratorCopy.Clone();
                        iteratorCopy.MoveToParent();
                        parent.DeleteSelf();
                    }

                    if (iteratorCopy.MoveToAttribute("Password", ""))
                    {
                        var parent = iteratorCopy.Clone();
                        iteratorCopy.MoveToParent();
                        parent.DeleteSelf();
                    }

                    //set PromptForLogin attribute to true.
                    if (iteratorCopy.MoveToAttribute("PromptForLogin", ""))
                    {
                        iteratorCopy.SetValue("true");
                        iteratorCopy.MoveToParent();
                    }
                    else
                    {
                        iteratorCopy.CreateAttribute("", "PromptForLogin", "", "true");
                    }
                    break;
                default:
                    setSucceeded = false;
                    break;
            }

            return setSucceeded;
        }

        /// <summary>
        /// Changes Autologon profile name.
        /// </summary>
        /// <param name="oldProfileValue">Old profile name.</param>
        /// <param name="newProfileValue">New profile name.</param>
        public bool ChangeProfileName(string oldProfileValue, string newProfileValue)
        {
            if (string.IsNullOrEmpty(newProfileValue))
            {
                throw new InvalidOperationException(StringTable.GetString("PROFILE_BLANK_PROFILE_NAME_ERROR"));
            }
            if (String.Equals(newProfileValue, "WAAutoLogonProfile"))
            {
                throw new InvalidOperationException(StringTable.GetString("PROFILE_BLANK_PROFILE_NAME_ERROR_TWO"));
            }
            XPathNodeIterator oldProfileIterator = m_node.Clone().Select(string.Format("AutoLogon[@ProfileName=\"{0}\"]", XmlConvert.EncodeName(oldProfileValue)));

            if (oldProfileIterator.Count != 1)
            {
                throw new InvalidOperationException(StringTable.GetString("PROFILE_OLD_PROFILE_NAME_DOES_NOT_EXIST_ERROR"));
            }

            XPathNodeIterator newProfileIterator = m_node.Clone().Select(string.Format("AutoLogon[@ProfileName=\"{0}\"]", XmlConvert.EncodeName(newProfileValue)));
            if (newProfileIterator.Count > 0)
            {
                throw new InvalidOperationException(StringTable.GetString("PROFILE_NEW_PROFILE_NAME_ALREADY_EXIST_ERROR"));
            }

            if (oldProfileIterator.MoveNext())
            {
                XPathNavigator profileNode = oldProfileIterator.Current;

                // profileName
                if (profileNode.MoveToAttribute("ProfileName", ""))
                {
                    profileNode.SetValue(XmlConvert.EncodeName(newProfileValue));
                }

                return true;
            }
            else
            {
                throw new InvalidOperationException(StringTable.GetString("PROFILE_UNABLE_TO_CHANGE_PROFILE_NAME_ERROR"));
            }
        }

        /// <summary>
        /// Add autologon profile.
        /// </summary>
        /// <param name="profileName">Profile name to be added.</param>
        /// <returns>True if add autologon profile successfully, false otherwise.</returns>
        public bool AddProfile(string profileName)
        {
            XPathNodeIterator profileIterator = m_node.Clone().Select(string.Format("AutoLogon[@ProfileName=\"{0}\"]", XmlConvert.EncodeName(profileName)));
            if (profileIterator.Count > 0)
            {
                return false;
            }
            XPathNavigator newProfileXmlNode = m_node.Clone();
            var eachProfileXmlString = string.Format("<AutoLogon ProfileName=\"{0}\" PromptForLogin=\"true\" />", XmlConvert.EncodeName(profileName));
            newProfileXmlNode.AppendChild(eachProfileXmlString);

            return true;
        }

        /// <summary>
        /// Delete autologon profile.
        /// </summary>
        /// <param name="removedProfile">Profile name to be removed.</param>
        /// <returns>True if remove autologon profile successfully, false otherwise.</returns>
        public bool RemoveProfile(string removedProfile)
        {
            XPathNodeIterator removedProfiles = m_node.Select(String.Format("AutoLogon[@ProfileName=\"{0}\"]", XmlConvert.EncodeName(removedProfile)));
            if (removedProfiles.Count == 0)
            {
                return false;
            }

            List<XPathNavigator> nodes = new List<XPathNavigator>();
            while (removedProfiles.MoveNext())
            {
                nodes.Add(removedProfiles.Current.Clone());
            }
            nodes.ForEach(n => n.DeleteSelf());

            return true;
        }

        /// <summary>
        /// Retrieves the profile with the specified name, and returns an IAutoLogon object representing it.
        /// </summary>
        /// <param name="profileName">The profile name to search for.</param>
        /// <returns>An IAutoLogon object if the profile exists, null otherwise.</returns>
        public IAutoLogon GetProfileByName(string profileName)
        {
            if (string.IsNullOrEmpty(profileName))
            {
                return null;
            }
            XPathNodeIterator profiles = m_node.Select(String.Format("AutoLogon[@ProfileName=\"{0}\"]", XmlConvert.EncodeName(profileName)));
            if (profiles.Count == 0)
            {
                profiles = m_node.Select("AutoLogon");
                while (profiles.MoveNext())
                {
                    XPathNavigator profile = profiles.Current.Clone();
                    if (profile.MoveToAttribute("ProfileName", ""))
                    {
                        if (profileName.Equals(profile.Value, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return new AutoLogon(profiles.Current);
                        }
                    }
                }
                return null;
            }
            profiles.MoveNext();
            return new AutoLogon(profiles.Current);
        }

        /// <summary>
        /// Gets or sets the DefaultDomain attribute of the Repository node.
        /// </summary>
        public string DefaultDomain
        {
            get
            {
                return this.GetAttribute("DefaultDomain");
            }
            set
            {
                this.SetAttribute("DefaultDomain", value);
            }
        }

        /// <summary>
        /// Gets or sets the Name attribute of the Repository node.
        /// </summary>
        public string RepositoryName
        {
            get
            {
                return this.GetAttribute("Name");
            }
            set
            {
                this.SetAttribute("Name", value);
            }
        }

        /// <summary>
        /// Gets or sets the Server attribute of the Repository node.
        /// </summary>
        public string ServerName
        {
            get
            {
                return this.GetAttribute("Server");
            }
            set
            {
                this.SetAttribute("Server", value);
            }
        }

        /// <summary>
        /// Gets or sets the Default attribute of the Repository node.
        /// </summary>
        public bool Default
        {
            get
            {
                return Boolean.Parse(this.GetAttribute("Default", "false"));
            }
            set
            {
                this.SetAttribute("Default", value.ToString());
            }
        }

        /// <summary>
        /// Gets or sets the AllowObnevioAccounts attribute of the Repository node.
        /// </summary>
        public bool AllowObnevioAccounts
        {
            get
            {
                return Boolean.Parse(this.GetAttribute("AllowObnevioAccounts", "true"));
            }
            set
            {
                this.SetAttribute("AllowObnevioAccounts", value.ToString());
            }
        }

        /// <summary>
        /// Gets or sets the AllowWindowsAccounts attribute of the Repository node.
        /// </summary>
        public bool AllowWindowsAccounts
        {
            get
            {
                return Boolean.Parse(this.GetAttribute("AllowWindowsAccounts", "true"));
            }
            set
            {
                this.SetAttribute("AllowWindowsAccounts", value.ToString());
            }
        }

        /// <summary>
        /// Gets or sets the TrusteeListType attribute of the Repository node.
        /// </summary>
        public ListType TrusteeListType
        {
            get
            {
                return this.TrusteeList.ListType;
            }
            set
            {
                this.TrusteeList.ListType = value;
            }
        }

        /// <summary>
        /// Gets or sets the UseSSL attribute of the Repository node.
        /// </summary>
        public bool UseSSL
        {
            get
            {
                return Boolean.Parse(this.GetAttribute("UseSSL", "false"));
            }
            set
            {
                this.SetAttribute("UseSSL", value.ToString());
            }
        }

        /// <summary>
        /// Gets or sets the UseSSO attribute of the Repository node.
        /// </summary>
        public bool UseSSO
        {
            get
            {
                return Boolean.Parse(this.GetAttribute("UseSSO", "false"));
            }
            set
            {
                this.SetAttribute("UseSSO", value.ToString());
            }
        }

        /// <summary>
        /// Gets or sets the AllowConnectionSharing attribute of the Repository node.
        /// </summary>
        public bool AllowConnectionSharing
        {
            get
            {
                string val = this.GetAttribute("AllowConnectionSharing", "1");
                return String.Compare(val, "1") == 0 ||
                       String.Compare(val, "true", true) == 0;
            }
            set
            {
                this.SetAttribute("AllowConnectionSharing", value ? "1" : "0");
            }
        }

        /// <summary>
        /// Gets the AutoLogon node of the repository configuration.
        /// </summary>
        public IAutoLogon AutoLogon
        {
            get
            {
                XPathNodeIterator profiles = m_node.Clone().Select(string.Format("AutoLogon[not(@ProfileName) or @ProfileName=\"{0}\"]", XmlConvert.EncodeName("WAAutoLogonProfile")));
                if (profiles.Count == 0)
                {
                    return null;
                }
                else
                {
                    profiles.MoveNext();
                    return new AutoLogon(profiles.Current);
                }
            }
        }

        /// <summary>
        /// Gets all the autologon profiles for the repository configuration.
        /// </summary>
        public ICollection<IAutoLogon> Profiles
        {
            get
            {
                XPathNavigator node = m_node.Clone();
                IList<IAutoLogon> returnProfiles = new List<IAutoLogon>();
                XPathNodeIterator profiles = node.Select(string.Format("AutoLogon[@ProfileName and not(@ProfileName=\"{0}\")]", XmlConvert.EncodeName("WAAutoLogonProfile")));
                while (profiles.MoveNext())
                {
                    returnProfiles.Add(new AutoLogon(profiles.Current.Clone()));
                }
                return returnProfiles;
            }
        }

        /// <summary>
        /// Adds the AutoLogon node to the repository configuration.
        /// </summary>
        /// <returns>The autologon configuration of the repository.</returns>
        public IAutoLogon AddAutoLogon()
        {
            m_node.AppendChildElement(null, "AutoLogon", null, null);
            return this.AutoLogon;
        }

        /// <summary>
        /// Removes the AutoLogon node from the repository configuration.
        /// </summary>
        public void RemoveAutoLogon()
        {
            XPathNodeIterator profiles = m_node.Clone().Select(string.Format("AutoLogon[not(@ProfileName) or @ProfileName=\"{0}\"]", XmlConvert.EncodeName("WAAutoLogonProfile")));
            List<XPathNavigator> nodes = new List<XPathNavigator>();
            while (profiles.MoveNext())
            {
                nodes.Add(profiles.Current.Clone());
            }
            nodes.ForEach(n => n.DeleteSelf());
        }

        /// <summary>
        /// Gets the TrusteeList node of the repository configuration, creating one with deny list type if it does not exist.
        /// </summary>
        public TrusteeList TrusteeList
        {
            get
            {
                XPathNavigator navigator = m_node.Clone();
                if (navigator.MoveToChild("TrusteeList", ""))
                {
                    return new TrusteeList(navigator);
                }
                else
                {
                    return this.AddNewTrusteeList(ListType.Deny);
                }
            }
        }

        /// <summary>
        /// Adds a TrusteeList node to the repository configuration.
        /// </summary>
        /// <param name="type">The type of the TrusteeList.</param>
        /// <returns>A TrusteeList representing the trustee list.</returns>
        public TrusteeList AddNewTrusteeList(ListType type)
        {
            XPathNavigator navigator = m_node.Clone();
            if (!navigator.MoveToChild("TrusteeList", ""))
            {
                navigator.AppendChildElement(null, "TrusteeList", null, null);
                navigator.MoveToChild("TrusteeList", "");
                TrusteeList trusteeList = new TrusteeList(navigator);
                trusteeList.ListType = type;
            }

            navigator = m_node.Clone();
            navigator.MoveToChild("TrusteeList", "");
            return new TrusteeList(navigator);
        }

        /// <summary>
        /// Adds a TrusteeList node with the specified list type to the repository configuration.
        /// </summary>
        /// <param name="type">The list type of the TrusteeList node.</param>
        /// <returns>A TrusteeList object representing the newly-created trustee list.</returns>
        public TrusteeList AddTrusteeList(ListType type)
        {
            m_node.AppendChildElement(null, "TrusteeList", null, null);
            TrusteeList tl = this.TrusteeList;
            tl.ListType = type;
            return tl;
        }

        /// <summary>
        /// Removes the TrusteeList node from the repository configuration.
        /// </summary>
        public void RemoveTrusteeList()
        {
            XPathNavigator navigator = m_node.Clone();
            if (navigator.MoveToChild("TrusteeList", ""))
            {
                navigator.DeleteSelf();
            }
        }
        /// <summary>
        /// Removes the Repository node from WALConfig.xml
        /// </summary>
        public void RemoveRepository()
        {
            m_node.DeleteSelf();
        }
        #endregion
    }
}
