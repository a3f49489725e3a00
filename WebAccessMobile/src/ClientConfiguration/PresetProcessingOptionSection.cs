using System.Configuration;

namespace Obnevio.WebAccessMobile.ClientConfiguration
{
    /// <summary>
    /// Web.config section clientGroup/presetProcessingOption: the image processing preset sent to
    /// the mobile client after login. ColorConversion holds a ColorConversion value as a number.
    /// </summary>
    public class PresetProcessingOptionSection : ConfigurationSection
    {
        [ConfigurationProperty("DisableSelection", DefaultValue = false)]
        public bool DisableSelection
        {
            get { return (bool)this["DisableSelection"]; }
        }

        [ConfigurationProperty("AutoCrop", DefaultValue = false)]
        public bool AutoCrop
        {
            get { return (bool)this["AutoCrop"]; }
        }

        [ConfigurationProperty("ColorConversion", DefaultValue = 0)]
        public int ColorConversion
        {
            get { return (int)this["ColorConversion"]; }
        }

        [ConfigurationProperty("Compression", DefaultValue = 0)]
        public int Compression
        {
            get { return (int)this["Compression"]; }
        }

        [ConfigurationProperty("Language", DefaultValue = "ENGLISH")]
        public string Language
        {
            get { return (string)this["Language"]; }
        }
    }
}
