// Stands in for Obnevio.WebAccess.WebStorage.ConfigurationKeys (shared web library, not shipped): the
// names of web.config appSettings the parts read through it.
namespace Obnevio.WebAccess.WebStorage
{
    public static class ConfigurationKeys
    {
        public const string UploadManagerDeletionPeriodMinutes = "UploadManagerDeletionPeriodMinutes";

        public const string UseCloudFileStorage = "UseCloudFileStorage";
    }
}
