/*
 * Data contracts for the mobile service key settings: map and geocoding API keys, plus an Esri
 * section that holds a license and a list of named map URLs, all carried through their DataMember
 * properties.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obnevio.WebAccessMobileConfig.DataContract
{
    /// <summary>Base of the plain objects that carry a settings section to and from the configuration page.</summary>
    [DataContract]
    public abstract class BaseDataContract
    {
    }

    /// <summary>
    /// Data contract serialization carries only members marked DataMember, so a property added here
    /// without the attribute is silently left out.
    /// </summary>
    [DataContract]
    public class MobileServiceKeySettingsDataContract : BaseDataContract
    {
        [DataMember]
        public string GoogleAPIKey { get; set; }

        [DataMember]
        public string GoogleAPIKeyIOS { get; set; }

        [DataMember]
        public string GoogleAPIKeyJavascript { get; set; }

        [DataMember]
        public string BingMapsAPIKey { get; set; }

        /// <summary>
        /// A sender that omits this section leaves it null after deserialization, so readers must
        /// check it before use.
        /// </summary>
        [DataMember]
        public EsriSettingsDataContract Esri { get; set; }
    }

    [DataContract]
    public class EsriSettingsDataContract : BaseDataContract
    {
        [DataMember]
        public bool IsEnabled { get; set; }

        [DataMember]
        public string GeoCodingServiceUrl { get; set; }

        [DataMember]
        public EsriLicenseDataContract License { get; set; }

        /// <summary>
        /// Each entry pairs a map name with its URL; after deserialization the list is null when
        /// the sender omitted it.
        /// </summary>
        [DataMember]
        public List<EsriMapSettingDataContract> Maps { get; set; }
    }

    [DataContract]
    public class EsriLicenseDataContract : BaseDataContract
    {
        [DataMember]
        public string ServerUrl { get; set; }

        [DataMember]
        public string ClientId { get; set; }

        [DataMember]
        public string RedirectUrl { get; set; }

        [DataMember]
        public string LicenseKey { get; set; }

        [DataMember]
        public bool UseLicenseKey { get; set; }
    }

    [DataContract]
    public class EsriMapSettingDataContract : BaseDataContract
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Url { get; set; }
    }
}
