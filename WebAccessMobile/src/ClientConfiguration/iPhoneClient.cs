/*
 * Reads three attributes of the iPhoneClient element as typed read-only properties; each getter
 * casts the stored value, which is the declared DefaultValue when the attribute is absent.
 */
using System.Configuration;

namespace Obnevio.WebAccessMobile.ClientConfiguration
{
    /// <summary>
    /// Web.config section clientGroup/iPhoneClient: settings sent to the mobile client after login.
    /// </summary>
    public class iPhoneClient : ConfigurationSection
    {
        /// <summary>
        /// The empty-string default gives callers "" rather than null when no URL is configured.
        /// </summary>
        [ConfigurationProperty("AppStoreURL", DefaultValue = "")]
        public string AppStoreURL
        {
            get { return (string)this["AppStoreURL"]; }
        }

        [ConfigurationProperty("BlockBp", DefaultValue = false)]
        public bool BlockBp
        {
            get { return (bool)this["BlockBp"]; }
        }

        [ConfigurationProperty("DisableVolume", DefaultValue = false)]
        public bool DisableVolume
        {
            get { return (bool)this["DisableVolume"]; }
        }
    }
}
