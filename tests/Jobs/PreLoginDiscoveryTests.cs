using System.Collections.Generic;
using Obnevio.Catalyst.ServiceDiscoveryClient.LfcDns;
using Obnevio.WebAccessMobile;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobileCommon;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // What a client asks before it logs in. The repository list ends where the licence is
    // read: no licence can be verified here, so the licence's refusal is the answer.
    [Collection("Repository")]
    public class PreLoginDiscoveryTests
    {
        [Fact]
        public void GetRepositoryList_IsRefusedByTheLicence_AndAFormsAccountIsCheckedWithoutIt()
        {
            PostedRequest.Start(null, "HttpHandlers/WAMConnectionHandler.asmx/GetRepositoryList", verb: "POST");
            var handler = new WAMConnectionHandler();

            Assert.Throws<LicenseException>(() => handler.GetRepositoryList());

            // No forms server is configured, so none restricts its accounts; a name is needed.
            Assert.True(handler.IsFormAccountAllowed("admin", "https://forms.example/Forms/"));
            Assert.False(handler.IsFormAccountAllowed("", "https://forms.example/Forms/"));
        }

        [Fact]
        public void GetRepoAndFormsList_ListsTheCloudAccountsResourcesAndTrusteeOfItsSessionKey_AndRefusesNoKey()
        {
            // Cloud discovery: the ticket service's assertion for the session key (the stand-in's
            // account, tests/App.config) names the repository, forms server and trustee; it is kept
            // in the session's web storage, so the request has a session. No key is no session.
            using (var login = new LoggedInSession())
            {
                PostedRequest.Start(login, "HttpHandlers/WAMConnectionHandler.asmx/GetRepoAndFormsList", "accountid=a1", verb: "POST");
                var handler = new WAMConnectionHandler();
                var list = handler.GetRepoAndFormsList("abc");

                Assert.Equal(new[] { "r-repo0001" }, (string[])list["RepositoryList"]);
                Assert.Equal(new[] { "f-form0001" }, (string[])list["FormServers"]);
                Assert.Equal("1", list["TrusteeId"]);
                Assert.Throws<CloudSessionException>(() => handler.GetRepoAndFormsList(""));
            }
        }

        [Fact]
        public void IsFormAccountAllowed_RefusesTheAccountsOnTheFormsServersDenyList()
        {
            PostedRequest.Start(null, "HttpHandlers/WAMConnectionHandler.asmx/IsFormAccountAllowed", verb: "POST");
            var configurationPage = new ConfigurationPageService();
            string url = "https://forms" + System.Guid.NewGuid().ToString("N").Substring(0, 8) + ".example/Forms/";
            // The administrator allows the repository's accounts but denies one of them.
            Assert.Equal("", configurationPage.AddFormServer("", url, false, false, true, false, false, (int)ListType.Deny, new List<string> { "jdoe" }));
            try
            {
                var handler = new WAMConnectionHandler();
                Assert.False(handler.IsFormAccountAllowed("jdoe", url));
                Assert.False(handler.IsFormAccountAllowed("JDoe", url));
                Assert.True(handler.IsFormAccountAllowed("admin", url));
            }
            finally
            {
                configurationPage.changeformList("[]");
            }
        }
    }
}
