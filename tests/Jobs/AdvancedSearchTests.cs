using System.Collections.Generic;
using System.Linq;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobile.Listings;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // Job 8: advanced search, through CreateSearchHandler as the handler dispatch calls it.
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
                var page = (WAMListing<WAMEntryListing.Row>.Page)new ListingHandler().GetSearchListingPage(Repo, searchId, 0, (int)ListSortingType.Name_Asc);

                // Folders first, then documents, each by name; shortcuts only when the user's settings ask for them.
                IEnumerable<string> expected = new[] { "folder", "document" }.SelectMany(kind => Seed.Entry(1).Descendants(kind)
                    .Select(e => (string)e.Attribute("name")).Where(name => name.StartsWith("Inv", System.StringComparison.OrdinalIgnoreCase)).OrderBy(name => name));
                Assert.Equal(expected, page.Rows.Select(row => (string)row["Name"]));
                Assert.Equal(page.Rows.Count, page.TotalRows);
            }
        }
    }
}
