/*
 * Maps the Esri section of the configuration XML to data contracts and back. EsriSettings wraps
 * the section element, and its Maps list is built once from the same navigator. License wraps a
 * License child that is fetched or created on every access. EsriMapSetting keeps a map's name in
 * an attribute and its URL as element text, while EsriLicenseSetting keeps its fields as
 * attributes. Each DataContract getter builds a new contract from the current XML, and each setter
 * copies a non-null contract into the XML, passing the nested License and Maps contracts down to
 * those wrappers.
 */
using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    /// <summary>
    /// One map entry: Name lives in an attribute and Url in the element's own text.
    /// </summary>
    public class EsriMapSetting : ConfigNode<DataContract.EsriMapSettingDataContract>
    {
        #region Nested node instantiation
        public EsriMapSetting(XPathNavigator navigator) : base(navigator)
        {
        }
        #endregion

        public string Name
        {
            get
            {
                return GetAttribute("Name");
            }
            set
            {
                SetAttribute("Name", value);
            }
        }

        public string Url
        {
            get
            {
                // For an element, XPathNavigator.Value is the concatenated text of all its
                // descendant text nodes, and SetValue replaces the element's children with a
                // single text node.
                return m_node.Value;
            }
            set
            {
                m_node.SetValue(value);
            }
        }

        public override DataContract.EsriMapSettingDataContract DataContract
        {
            get
            {
                return new DataContract.EsriMapSettingDataContract
                {
                    Name = Name,
                    Url = Url
                };
            }

            set
            {
                // A null contract is ignored, which leaves the XML unchanged rather than clearing
                // it.
                if (value != null)
                {
                    Name = value.Name;
                    Url = value.Url;
                }
            }
        }
    }

    public class ListEsriMapSetting : ListConfigNode<EsriMapSetting, System.Collections.Generic.List<DataContract.EsriMapSettingDataContract>, DataContract.EsriMapSettingDataContract>
    {
        /// <summary>
        /// Passes the navigator and the name "Map" to the generic list base, which supplies the
        /// list's DataContract that EsriSettings reads and writes.
        /// </summary>
        public ListEsriMapSetting(XPathNavigator node) : base(node, "Map")
        { }
    }

    public class EsriLicenseSetting : ConfigNode<DataContract.EsriLicenseDataContract>
    {
        public EsriLicenseSetting(XPathNavigator navigator) : base(navigator)
        {
        }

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

        public string ClientId
        {
            get
            {
                return GetAttribute("ClientId");
            }
            set
            {
                SetAttribute("ClientId", value);
            }
        }

        public string ClientSecret
        {
            get
            {
                return GetAttribute("ClientSecret");
            }
            set
            {
                SetAttribute("ClientSecret", value);
            }
        }

        public string RedirectUrl
        {
            get
            {
                return GetAttribute("RedirectUrl");
            }
            set
            {
                SetAttribute("RedirectUrl", value);
            }
        }

        public string LicenseKey
        {
            get
            {
                return GetAttribute("LicenseKey");
            }
            set
            {
                SetAttribute("LicenseKey", value);
            }
        }

        public bool UseLicenseKey
        {
            get
            {
                // A missing UseLicenseKey attribute reads as false.
                return GetBooleanAttribute("UseLicenseKey", false);
            }
            set
            {
                SetAttribute("UseLicenseKey", value);
            }
        }

        /// <summary>
        /// ClientSecret has its own attribute accessors but is not part of this contract in either
        /// direction.
        /// </summary>
        public override DataContract.EsriLicenseDataContract DataContract
        {
            get
            {
                return new DataContract.EsriLicenseDataContract
                {
                    UseLicenseKey = UseLicenseKey,
                    LicenseKey = LicenseKey,
                    ClientId = ClientId,
                    ServerUrl = ServerUrl,
                    RedirectUrl = RedirectUrl,
                };
            }

            set
            {
                if (value != null)
                {
                    UseLicenseKey = value.UseLicenseKey;
                    LicenseKey = value.LicenseKey;
                    ClientId = value.ClientId;
                    ServerUrl = value.ServerUrl;
                    RedirectUrl = value.RedirectUrl;
                }
            }
        }
    }

    public class EsriSettings : ConfigNode<DataContract.EsriSettingsDataContract>
    {
        #region Nested node instantiation
        public EsriSettings(XPathNavigator navigator) : base(navigator)
        {
            // Maps is created once here, so every later read of Maps returns this same list
            // wrapper built on the constructor's navigator.
            Maps = new ListEsriMapSetting(navigator);
        }
        #endregion

        public bool Enabled
        {
            get
            {
                return GetBooleanAttribute("Enabled", false);
            }
            set
            {
                SetAttribute("Enabled", value);
            }
        }

        public string GeoCodingServiceUrl
        {
            get
            {
                // The getter and setter both go through GetOrCreateSingleChildNode, so they
                // address the same GeoCodingServiceUrl child element, whose text is the value.
                return GetOrCreateSingleChildNode("GeoCodingServiceUrl").Value;
            }
            set
            {
                GetOrCreateSingleChildNode("GeoCodingServiceUrl").SetValue(value);
            }
        }

        public ListEsriMapSetting Maps { get; }

        public EsriLicenseSetting License
        {
            get
            {
                // A new EsriLicenseSetting wraps the License child on each read, so no wrapper
                // state is kept between calls and only the XML carries the values.
                return new EsriLicenseSetting(GetOrCreateSingleChildNode("License"));
            }
        }

        public override DataContract.EsriSettingsDataContract DataContract
        {
            get
            {
                return new DataContract.EsriSettingsDataContract
                {
                    IsEnabled = Enabled,
                    GeoCodingServiceUrl = GeoCodingServiceUrl,
                    License = License.DataContract,
                    Maps = Maps.DataContract
                };
            }

            set
            {
                if (value != null)
                {
                    Enabled = value.IsEnabled;
                    GeoCodingServiceUrl = value.GeoCodingServiceUrl;
                    // Nested contracts are handed to the wrappers' own setters, so a null License
                    // is ignored there instead of here.
                    License.DataContract = value.License;
                    Maps.DataContract = value.Maps;
                }
            }
        }
    }
}
