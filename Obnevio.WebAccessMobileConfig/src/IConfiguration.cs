using ConfigurationStorage.ConfigurationModel;
using Obnevio.WebAccessMobileCommon.Config.Scanning;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    /// <summary>
    /// A class for accessing and modifying configuration settings for LF Doc View
    /// </summary>
    public abstract class IConfiguration
    {
        /// <summary>
        /// Accesses all the repositories stored in the configuration.
        /// </summary>
        /// <returns>Enumeration of IRepositoryConfiguration objects</returns>
        public abstract IEnumerable<IRepositoryConfiguration> GetRepositories();

        /// <summary>
        /// Access repositories in DynamoDb with the account ID
        /// </summary>
        /// <param name="accountid"></param>
        /// <returns></returns>
        public abstract List<Repository> CloudGetRepositories(string accountid);

        /// <summary>
        /// Access the WAM Logging Options Settings in the configuration.
        /// </summary>
        /// <returns>IWAMLoggingOptions</returns>
        public abstract IWAMLoggingOptions WAMLoggingOptions
        {
            get;
        }

        /// <summary>
        /// Accesss the Mail Server configuation.
        /// </summary>
        public abstract IMailSettings MailSettings { get; }

        /// <summary>
        /// Access the File Upload configuration.
        /// </summary>
        public abstract FileUploadSettings FileUploadSettings { get; }

        /// <summary>
        /// Access the Image Cache configuration.
        /// </summary>
        public abstract ImageCacheSettings ImageCacheSettings { get; }
        
        /// <summary>
        /// Access the Image Cache configuration. With DynamoDB.
        /// </summary>
        public abstract ImageCache CloudImageCacheSettings { get; }

        /// <summary>
        /// Access the Watermark configuration.
        /// </summary>
        public abstract WatermarkSettings WatermarkSettings { get; }
        public abstract Watermark CloudWatermarkSettings { get; }
        /// <summary>
        /// The file path to the cache folder.
        /// </summary>
        public abstract string CachePath { get; }

        /// <summary>
        /// The file path to the temp folder.
        /// </summary>
        public abstract string TempPath { get; }

        /// <summary>
        /// The file path to where lfdocview is installed.
        /// </summary>
        public abstract string InstallPath { get; }

        /// <summary>
        /// Gets the authentication configuration.
        /// </summary>
        public abstract AuthenticationSettings AuthenticationSettings { get; }

        /// <summary>
        /// Settings without documentation are read and written by implementations; this contract
        /// sets no rules for them.
        /// </summary>
        public abstract CookieAuthenticationMode CookieAuthenticationMode { get; set; }
        public abstract bool ShowWindowsAuthenticationOption { get; set; }
      
        /// <summary>
        /// Accesses the security settings for MobileWeb
        /// </summary>
        public abstract SecuritySettings SecuritySettings { get; }

        /// <summary>
        /// Access the DocViewer configuration
        /// </summary>
        public abstract DocViewerSettings DocViewerSettings { get; }

        /// <summary>
        /// Access the DocViewer configuration from DynamoDb
        /// </summary>
        public abstract string CloudDocViewerSettings { get; }

        /// <summary>
        /// Access the Export configuration
        /// </summary>
        public abstract ExportSettings ExportSettings { get; }

        /// <summary>
        /// Access the Export configuration
        /// </summary>
        public abstract int CloudExportSettings { get; }

        /// <summary>
        /// Access the new Image Size config
        /// </summary>
        public abstract ImageSizeSettings ImageSizeSettings { get; }
        /// <summary>
        /// Access the allow fast metadata configuration
        /// </summary>
        public abstract FastMetadataSettings FastMetadataSettings { get; }
        /// <summary>
        /// Access the DocViewer configuration
        /// </summary>
        public abstract DocViewerRefreshSettings DocViewerRefreshSettings { get; }

        /// <summary>
        /// Access the FolderBrowser configuration
        /// </summary>
        public abstract FolderBrowserRefreshSettings FolderBrowserRefreshSettings { get; }
        /// <summary>
        /// Access the LFDS settings for enabling cookies
        /// </summary>
        public abstract LfdsSettings LfdsSettings { get; }

        /// <summary>
        /// Access the LFDS settings from dynamoDB.
        /// </summary>
        public abstract Lfds CloudLfdsSettings { get; }

        /// <summary>
        /// Gets the Linked Access settings.
        /// </summary>
        public abstract AcsSettings AcsSettings { get; }
        /// <summary>
        /// Access the Mobile Service Keys
        /// </summary>
        public abstract MobileServiceKeySettings MobileServiceKeySettings { get; }

        public abstract CustomizedDocumentViewerToolbarSettings CustomizedDocumentViewerToolbarSettings { get; }
        public abstract ICloudImportServicesSettings CloudImportServicesSettings { get; }

        /// <summary>
        /// Implementations supply the list of installed languages; it may be empty.
        /// </summary>
        public abstract string[] InstalledLanguages { get; }

        /// <summary>
        /// Gets the scanning configuration
        /// </summary>
        public abstract ScanningSettings ScanningSettings { get; }

        /// <summary>
        /// Validates the repository against the repositories in the config.
        /// Throws an ArgumentException if invalid
        /// </summary>
        /// <param name="repoName"></param>
        public void ValidateRepository(string repoName)
        {
            // Matches names while ignoring case under the invariant culture, so "Repo" and "REPO"
            // count as the same repository.
            if (!this.GetRepositories().Any((repo) => { return repo.RepositoryName.Equals(repoName, StringComparison.InvariantCultureIgnoreCase); }))
            {
                // Throws whenever no configured repository matches, including when the
                // configuration has no repositories.
                throw new ArgumentException("Invalid repository name");
            }
        }


        /// <summary>
        /// Adds a new configuration for a new repository.
        /// The configuration is not automatically saved.
        /// </summary>
        /// <returns>Returns the new IRepositoryConfiguration that is empty.</returns>
        public abstract IRepositoryConfiguration AddConfiguration();

        /// <summary>
        /// Determines if the WAM configuration xml file was updated.
        /// </summary>
        /// <returns>True if file was updated</returns>
        public abstract bool FileUpdated();

        /// <summary>
        /// Save changes to the configuration to disk.
        /// </summary>
        public virtual void Save()
        {
            // intentionally blank to handle legacy behavior
            // only used SQL based configurations.
        }

        /// <summary>
        /// Trims off empty repositories
        /// </summary>
        public virtual void TrimEmpty()
        {
            // intentionally blank to handle legacy behavior
            // only used SQL based configurations.
        }

        /// <summary>
        /// Returns the path to the help files.
        /// </summary>
        /// <param name="relativePath">The relative path from WAM or Admin direcotry to the url.</param>
        /// <param name="localPathID">The id to be used when local help is enabled.</param>
        /// <param name="onlinePathID">The id to be used when online help is enabled.</param>
        /// <param name="pathToRoot">The path from where this method is called to the root directory where both WAM and Admin exist.</param>
        /// <returns></returns>
        public abstract string GetHelpUrl(string relativePath, string localPathID, string onlinePathID, string pathToRoot);

        /// <summary>
        /// Indicates if local help is to be used instead of the Obnevio Web
        /// </summary>
        public abstract bool UseLocalHelp
        {
            get;
        }

        /// <summary>
        /// Validate CORS Built in Protection
        /// </summary>
        public abstract bool ValidateReferrer
        {
            get;
        }

        /// <summary>
        /// Enable the View State Key for both admin and client
        /// </summary>
        public abstract bool EnableViewStateKey
        {
            get;
        }

        /// <summary>
        /// Looks up a repository in the shared configuration instance, ignoring case under the
        /// invariant culture. It returns the first match. When there is no match, config is null
        /// and the result is false.
        /// </summary>
        public static bool TryRetrieveRepositoryConfiguration(string repository, out IRepositoryConfiguration config)
        {
            config = null;
            // Reads from the global instance, not from this object, which is why the method can be
            // static.
            IConfiguration clientConfig = Configuration.Instance.GetConfiguration();
            foreach (IRepositoryConfiguration repo in clientConfig.GetRepositories())
            {
                if (repo.RepositoryName.Equals(repository, StringComparison.InvariantCultureIgnoreCase))
                {
                    config = repo;
                    return true;
                }
            }
            return false;
        }
    }
}
