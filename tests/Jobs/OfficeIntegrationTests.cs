using System.Linq;
using Obnevio.WebAccessMobile.App_Services;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // Job 29: the Office plug-in's service, on the session a log-in made.
    [Collection("Repository")]
    public class OfficeIntegrationTests
    {
        private const string Repo = LoggedInSession.RepositoryName;

        [Fact]
        public void OfficeService_EntryListingAndSettingsOfTheLoggedInUser()
        {
            using (new LoggedInSession())
            {
                var service = new OfficeIntegrationService();

                var entry = service.GetEntryById(Repo, 5);
                Assert.True(entry.Success, entry.Error?.ToString());
                Assert.Equal((string)Seed.Entry(5).Attribute("name"), entry.ResultEntry.Name);

                var listing = service.RetrieveEntryListing(Repo, 2, new string[0]);
                Assert.True(listing.Success, listing.Error?.ToString());
                Assert.Equal(Seed.Children(2).OrderBy(n => n), listing.Results.Select(r => r.DisplayName));

                // A setting saved through the service is what the settings call reads next.
                bool autoname = !service.GetSettings(Repo).AutonameImportFiles;
                Assert.True(service.SaveSetting(Repo, "[Settings]AutonameImportFiles", autoname ? "true" : "false").Success);
                Assert.Equal(autoname, service.GetSettings(Repo).AutonameImportFiles);
            }
        }

        [Fact]
        public void OfficeService_MarksElectronicDocuments_InListingsAndSecurity()
        {
            using (new LoggedInSession())
            {
                var service = new OfficeIntegrationService();

                var listing = service.RetrieveEntryListing(Repo, 3, new string[0]);
                Assert.True(listing.Success, listing.Error?.Message);
                foreach (var row in listing.Results)
                {
                    bool electronic = Seed.Entry(row.Id).Attribute("edoc") != null;
                    Assert.Equal(electronic, row.Flags.HasFlag(OfficeIntegrationService.OPEntryFlags.IsElectDocument));
                }
                int edoc = listing.Results.Single(r => Seed.Entry(r.Id).Attribute("edoc") != null).Id;

                var security = service.RetrieveEntrySecurity(Repo, edoc);
                Assert.True(security.Success, security.Error?.Message);
                Assert.True(security.Security.Flags.HasFlag(OfficeIntegrationService.OPEntrySecurityFlags.IsElectDocument));
            }
        }
    }
}
