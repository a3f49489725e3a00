/*
 * Exposes application-scoped settings as typed read-only properties; each getter reads its value
 * by property name, and the DefaultSettingValue text, converted to the property type, applies when
 * Web.config gives none.
 */
using System.Configuration;

namespace Obnevio.WebAccessMobile.Properties
{
    /// <summary>
    /// Application settings, read from applicationSettings/Obnevio.WebAccessMobile.Properties.Settings
    /// in Web.config.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single shared instance so that concurrent requests can read it
        /// through Default without their own locking.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string LFOCRServiceAddress
        {
            get { return (string)this["LFOCRServiceAddress"]; }
        }

        /// <summary>
        /// The default of 3600000 milliseconds is 3600 seconds, which is one hour.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("3600000")]
        public int timeToKeepExpiredJobsInMilliSeconds
        {
            get { return (int)this["timeToKeepExpiredJobsInMilliSeconds"]; }
        }

        /// <summary>
        /// The landscape defaults are 1024 wide by 768 high; the portrait pair below swaps them to
        /// 768 wide by 1024 high.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("1024")]
        public int IpadLandscapeTileWidth
        {
            get { return (int)this["IpadLandscapeTileWidth"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("768")]
        public int IpadLandscapeTileHeight
        {
            get { return (int)this["IpadLandscapeTileHeight"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("768")]
        public int IpadPortraitTileWidth
        {
            get { return (int)this["IpadPortraitTileWidth"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("1024")]
        public int IpadPortraitTileHeight
        {
            get { return (int)this["IpadPortraitTileHeight"]; }
        }

        /// <summary>
        /// The default text False is converted to the bool false.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool EnableHacks
        {
            get { return (bool)this["EnableHacks"]; }
        }
    }
}
