// Stands in for Obnevio.WebAccess.WebStorage.AWSClient and its settings (shared web library, not
// shipped): an S3 client of the served AWSSDK.S3 package, set up from web.config appSettings
// "AWSRegion", "AWSServiceURL" (an S3-compatible endpoint), "AWSAccessKey" and "AWSSecretKey".
// Without keys the SDK's own credential search applies.
using System.Configuration;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;

namespace Obnevio.WebAccess.WebStorage
{
    public class AWSClientSettings
    {
        public string Region { get; set; }

        public string ServiceURL { get; set; }

        public string AccessKey { get; set; }

        public string SecretKey { get; set; }

        public static AWSClientSettings FromAppSettings()
        {
            var settings = ConfigurationManager.AppSettings;
            return new AWSClientSettings
            {
                Region = settings["AWSRegion"],
                ServiceURL = settings["AWSServiceURL"],
                AccessKey = settings["AWSAccessKey"],
                SecretKey = settings["AWSSecretKey"],
            };
        }
    }

    public static class AWSClient
    {
        public static AmazonS3Client GetAmazonS3Client(AWSClientSettings settings)
        {
            var config = new AmazonS3Config();
            if (!string.IsNullOrEmpty(settings.ServiceURL))
            {
                config.ServiceURL = settings.ServiceURL;
                config.ForcePathStyle = true;
            }
            else if (!string.IsNullOrEmpty(settings.Region))
            {
                config.RegionEndpoint = RegionEndpoint.GetBySystemName(settings.Region);
            }

            if (!string.IsNullOrEmpty(settings.AccessKey))
                return new AmazonS3Client(new BasicAWSCredentials(settings.AccessKey, settings.SecretKey), config);
            return new AmazonS3Client(config);
        }
    }
}
