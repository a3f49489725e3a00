using Obnevio.WebAccessMobileConfig;

namespace Obnevio.WebAccessMobileCommon.Util.Cloud
{
    /// <summary>
    /// Reads the feature switches of an account from its configuration: file sharing from the
    /// file share settings, Office 365 from the Office 365 section of the cloud import services.
    /// </summary>
    public static class FeatureFlagsManager
    {
        public static IFeatureFlags GetFeatureFlags(string accountId)
        {
            var configuration = Configuration.Instance.GetConfiguration(accountId);
            return new FeatureFlags
            {
                EnableFileShare = configuration.FileShareSettings.Enabled,
                EnableOffice365 = configuration.CloudImportServicesSettings.OneDriveEnabled,
            };
        }

        private sealed class FeatureFlags : IFeatureFlags
        {
            public bool EnableOffice365 { get; set; }
            public bool EnableFileShare { get; set; }
        }
    }
}
