/*
 * Tests advanced search through CreateSearchHandler and ListingHandler, entry-rights checks
 * against permission strings, and pre-configured searches read from the in-memory configuration.
 * Each test runs inside a LoggedInSession using block. The xUnit collection attribute keeps these
 * tests from running in parallel with others in the same collection. The pre-configured search
 * test adds to the shared configuration and removes its addition in a finally block.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobile.Listings;
using Obnevio.WebAccessMobileResources;
using Xunit;
using Settings = Obnevio.WebAccessMobileConfig.Configuration;

namespace Obnevio.Tests.Jobs
{
    // Advanced search, through CreateSearchHandler as the handler dispatch calls it.
    [Collection("Repository")]
    public class AdvancedSearchTests
    {
        private const string Repo = LoggedInSession.RepositoryName;

        [Fact]
        public void AdvancedSearch_ListsTheDocumentsItsQueryMatches()
        {
            using (var login = new LoggedInSession())
            {
                string searchId = new CreateSearchHandler().CreateAdvancedSearch(Repo, "{LF:Name=\"inv*\"}");
                // The listing is read as page 0, sorted by name ascending. It is cast to the
                // concrete Page type to reach Rows and TotalRows.
                var page = (WAMListing<WAMEntryListing.Row>.Page)new ListingHandler().GetSearchListingPage(Repo, searchId, 0, (int)ListSortingType.Name_Asc);

                // Folders first, then documents, each by name; shortcuts only when the user's settings ask for them.
                IEnumerable<string> expected = new[] { "folder", "document" }.SelectMany(kind => Seed.Entry(1).Descendants(kind)
                    .Select(e => (string)e.Attribute("name")).Where(name => name.StartsWith("Inv", System.StringComparison.OrdinalIgnoreCase)).OrderBy(name => name));
                Assert.Equal(expected, page.Rows.Select(row => (string)row["Name"]));
                // This only holds when every hit fits on the first page.
                Assert.Equal(page.Rows.Count, page.TotalRows);
            }
        }

        [Fact]
        public void AdvancedSearch_ByTemplate_MarksItsHitsAsTemplateHits()
        {
            using (new LoggedInSession())
            {
                // The template id is looked up by name in the seed data, so the query follows
                // whatever id the seed assigns.
                string searchId = new CreateSearchHandler().CreateAdvancedSearch(Repo, "{LF:templateid=" + Seed.TemplateId("Invoice") + "}");
                var page = (WAMListing<WAMEntryListing.Row>.Page)new ListingHandler().GetSearchListingPage(Repo, searchId, 0, (int)ListSortingType.Name_Asc);

                Assert.NotEmpty(page.Rows);
                // Every row's FirstHit must end with the localized TEMPLATE string from the string
                // table.
                Assert.All(page.Rows, row => Assert.EndsWith(StringTable.GetString("TEMPLATE"), (string)row["FirstHit"]));
            }
        }

        [Fact]
        public void EntryRights_AreCheckedByTheTokensOfThePermissionString()
        {
            using (var login = new LoggedInSession("jdoe", "jdoepass"))
            {
                var entry = Obnevio.RepositoryAccess.Entry.GetEntryInfo(6, login.Repository.Session);
                Assert.True(WAMEntryListing.HasNecessaryEntryRights(entry, "BrsRea"));
                // Both strings must pass for jdoe on entry 6. The second has dashes in place of
                // all but its first token.
                Assert.True(WAMEntryListing.HasNecessaryEntryRights(entry, "Brs---"));
            }
        }

        [Fact]
        public void PreConfiguredSearch_IsTheOneSetForTheRepositoryAndType()
        {
            using (new LoggedInSession())
            {
                // The settings the administrator writes (only in memory: the file stays as it is).
                var config = Settings.Instance.GetConfiguration();
                // This records whether the section existed before the test. The finally block then
                // deletes either just the added search or the whole section.
                bool hadLandingPage = config.GetChildNodeRelativeToRoot("AppLandingPageSettings", false) != null;
                XPathNavigator landing = config.GetChildNodeRelativeToRoot("AppLandingPageSettings");
                landing.AppendChild("<PreConfiguredSearch Repo=\"" + Repo + "\" Type=\"Finance\" Template=\"Invoice\" ShowMap=\"true\">" +
                    "<Field Name=\"Department\" Value=\"Finance\" /></PreConfiguredSearch>");
                try
                {
                    var handler = new CreateSearchHandler();
                    var search = handler.GetPreConfiguredSearch(Repo, "Finance");
                    Assert.Equal("Invoice", search.Template.TemplateName);
                    var field = Assert.Single(search.Template.Fields);
                    Assert.Equal(new[] { "Department", "Finance" }, new[] { field.FieldName, field.FieldValue });
                    Assert.True(search.ShowMap);
                    // A type with no configured search still returns a search object, but its
                    // Template is null.
                    Assert.Null(handler.GetPreConfiguredSearch(Repo, "Sales").Template);
                }
                finally
                {
                    (hadLandingPage ? landing.SelectSingleNode("PreConfiguredSearch[@Type='Finance']") : landing).DeleteSelf();
                }
            }
        }
    }
}
