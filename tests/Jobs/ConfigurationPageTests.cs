using System.Linq;
using Newtonsoft.Json.Linq;
using Obnevio.WebAccessMobile;
using Obnevio.WebAccessMobileConfig.Configurations;
using Xunit;
using Settings = Obnevio.WebAccessMobileConfig.Configuration;

namespace Obnevio.Tests.Jobs
{
    // Job 30: the configuration page's service, on the tests' copy of the settings file (the
    // setters save it).
    [Collection("Repository")]
    public class ConfigurationPageTests
    {
        [Fact]
        public void ConfigurationService_ListsTheRepositories_AndASettingIsSavedAndReadBack()
        {
            var service = new ConfigurationPageService();
            var repositories = JArray.Parse(service.GetRepolist());
            var configured = (RepositoryConfiguration)Settings.Instance.GetConfiguration().GetRepositories().Single();
            Assert.Equal(configured.RepositoryName, (string)repositories.Single()["RepositoryName"]);
            Assert.Equal(configured.GUID, (string)repositories.Single()["GUID"]);

            bool was = service.GetEncryptEdoc() == "true";
            try
            {
                service.SetEncryptEdoc(!was); // saved, and read from the file again
                Assert.Equal((!was).ToString().ToLower(), service.GetEncryptEdoc());
            }
            finally
            {
                service.SetEncryptEdoc(was);
            }
        }
    }
}
