using System.IO;
using System.Linq;
using Obnevio.WebAccessMobileConfig;
using Obnevio.WebAccessMobileConfig.Configurations;
using Xunit;

namespace Obnevio.Tests.Configuration
{
    // Configuration.Instance reads the application's settings file (a copy, named in App.config).
    // Every job reads its settings this way; log-in reads the repository and the logging options.
    public class ConfigurationTests
    {
        private static WebAccessMobileConfig.Configuration.WAConfiguration Settings
        {
            get { return WebAccessMobileConfig.Configuration.Instance.GetConfiguration(); }
        }

        [Fact]
        public void GetConfiguration_LoadsTheSettingsFileAndItsRepository()
        {
            IRepositoryConfiguration repository = Settings.GetRepositories().Single();

            Assert.Equal("Repo1", repository.RepositoryName);
            Assert.Equal("localhost", repository.ServerName);
            Assert.True(repository.Default);
            // A set GUID spares the first log-in from writing the file.
            Assert.False(string.IsNullOrEmpty(((RepositoryConfiguration)repository).GUID));
            Assert.Equal("eng", Settings.OCRLanguages);
        }

        [Fact]
        public void SettingsTheFileLacks_FallBackToTheCodesDefaults()
        {
            // No EncryptEdoc, AppendLink, ValidateReferrer or IdleTimeoutOptions in the file.
            Assert.True(Settings.EncryptEdoc);
            Assert.True(Settings.AppendLink);
            Assert.True(Settings.ValidateReferrer);
            Assert.Equal(20, Settings.IdleTimeoutOptions.IdleTimeout);
        }

        [Fact]
        public void GetTempDirectoryPath_CreatesTheFilesTempDirectory()
        {
            string path = WebAccessMobileConfig.Configuration.Instance.GetTempDirectoryPath();

            Assert.Equal(".run/temp", path);
            Assert.True(Directory.Exists(path));
        }

        [Fact]
        public void GetRepository_FindsTheRepositoryByNameIgnoringCase()
        {
            Assert.Equal("Repo1", Settings.GetRepository("REPO1").RepositoryName);
            Assert.Null(Settings.GetRepository("Repo2"));

            IRepositoryConfiguration found;
            Assert.True(IConfiguration.TryRetrieveRepositoryConfiguration("repo1", out found));
            Assert.False(IConfiguration.TryRetrieveRepositoryConfiguration("Repo2", out found));
        }

        [Fact]
        public void UserAllowed_FollowsTheRepositorysTrusteeList()
        {
            var settings = Settings; // UserAllowed reads the loaded configuration; it loads none.
            // No trustee list: an empty deny list, so every repository account may sign in.
            Assert.True(WebAccessMobileConfig.Configuration.Instance.UserAllowed("Repo1", "jdoe"));
            Assert.False(WebAccessMobileConfig.Configuration.Instance.UserAllowed("Repo2", "jdoe"));

            TrusteeList list = settings.GetRepository("Repo1").TrusteeList;
            list.AddTrustee("jdoe", TrusteeType.ObnevioTrustee);
            try
            {
                Assert.False(WebAccessMobileConfig.Configuration.Instance.UserAllowed("Repo1", "jdoe"));
                Assert.True(WebAccessMobileConfig.Configuration.Instance.UserAllowed("Repo1", "admin"));
            }
            finally
            {
                list.RemoveTrustee("jdoe");
            }
        }
    }
}
