// Stands in for the data model of the cloud configuration store (ConfigurationStorage.ConfigurationModel,
// not shipped): one account's settings as the store keeps them, every value as text ("True"/"False"
// for flags), with the members the configuration part reads and writes.
using System.Collections.Generic;
using System.Reflection;

namespace ConfigurationStorage.ConfigurationModel
{
    public class ConfigurationDataModel
    {
        public string AccountID { get; set; }
        public string DisableExports { get; set; }
        public string IPadTileSizeFactor { get; set; }
        public string DefaultMessage { get; set; }
        public string AppendLink { get; set; }
        public string KeepAwakeForLongOp { get; set; }
        public string EncryptEdoc { get; set; }
        public string EnforcePasscode { get; set; }
        public List<string> OCRLanguages { get; set; }
        public string DocViewerSettings_Force8BitTiles { get; set; }
        public int ExportSettingsPageLimit { get; set; }
        public Watermark WatermarkSettings { get; set; }
        public ImageCache ImageCache { get; set; }
        public IdleTimeoutOptions IdleTimeoutOptions { get; set; }
        public EmailLinkOptions EmailLinkOptions { get; set; }
        public Lfds Lfds { get; set; }
        public List<Repository> RepositoryList { get; set; } = new List<Repository>();

        /// <summary>
        /// Lays the global document over this one: every setting the global document holds
        /// replaces this account's value; the account id and the repositories stay the account's.
        /// </summary>
        public void LoadGlobalConfig(ConfigurationDataModel globalConfigDoc)
        {
            foreach (PropertyInfo property in typeof(ConfigurationDataModel).GetProperties())
            {
                if (property.Name == nameof(AccountID) || property.Name == nameof(RepositoryList))
                    continue;
                object value = property.GetValue(globalConfigDoc);
                if (value != null && !(value is int && (int)value == 0))
                    property.SetValue(this, value);
            }
        }
    }

    public class Repository
    {
        public string Name { get; set; }
        public string Server { get; set; }
        public string Default { get; set; }
        public string UseSSL { get; set; }
        public string UseSSO { get; set; }
        public string DefaultDomain { get; set; }
        public string DisableRememberMe { get; set; }
        public string EnableGeoField { get; set; }
        public string GeoFieldId { get; set; }
        public string GeoFieldName { get; set; }
        public string VolumeId { get; set; }
        public string VolumeName { get; set; }
        public string AllowObnevioAccounts { get; set; }
        public string AllowWindowsAccounts { get; set; }
        public string TrusteeListType { get; set; }
        public List<RepositoryTrustee> TrusteeList { get; set; } = new List<RepositoryTrustee>();
    }

    public class RepositoryTrustee
    {
        public string TrusteeName { get; set; }
        public string TrusteeType { get; set; }
    }

    public class FormServer
    {
        public string ServerURL { get; set; }
        public string ServerName { get; set; }
        public string Default { get; set; }
        public string UseSSO { get; set; }
    }

    public class Watermark
    {
        public string WatermarkText { get; set; }
        public string EnabledInDocView { get; set; }
    }

    public class ImageCache
    {
        public string MaxCacheSize { get; set; }
        public string UserCacheLimit { get; set; }
        public string ImageExpiration { get; set; }
    }

    public class IdleTimeoutOptions
    {
        public string HasIdleTimeout { get; set; }
        public string IdleTimeout { get; set; }
    }

    public class EmailLinkOptions
    {
        public string ShouldIncludeWALink { get; set; }
        public string WABaseURL { get; set; }
    }

    /// <summary>The directory server settings of an account; the configuration part reads none of them.</summary>
    public class Lfds
    {
    }
}
