/*
 * Tests drive searches through the create, run and listing handlers, called the way the dispatch
 * calls them. The first test runs a search that matches every name, checks it finished under its
 * own id, reads page 0 of its listing sorted both ways for folders and for documents, and then
 * cancels it. The second quick-searches a word taken from document 6's seeded pages and checks
 * that the hit summary shows the word in bold inside the HTML-encoded line.
 */
using System;
using System.Linq;
using System.Web;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobile.Listings;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // Search results (run, page in another order, cancel), through the handlers as the
    // dispatch calls them.
    [Collection("Repository")]
    public class SearchResultsTests
    {
        private const string Repo = LoggedInSession.RepositoryName;

        /// <summary>
        /// Only page 0 is read; the sort is passed as its integer value, and the rows are kept only
        /// for the asked kind, folders or documents.
        /// </summary>
        private static string[] Names(ListingHandler handler, string searchId, ListSortingType sort, bool folders) =>
            ((WAMListing<WAMEntryListing.Row>.Page)handler.GetSearchListingPage(Repo, searchId, 0, (int)sort)).Rows
                .Where(row => row.IsFolder == folders).Select(row => (string)row["Name"]).ToArray();

        [Fact]
        public void SearchResults_ArePagedInTheAskedOrder_AndCancelDropsTheListing()
        {
            using (var login = new LoggedInSession())
            {
                // The wildcard name matches every entry, so both folders and documents appear in
                // the results.
                string searchId = new CreateSearchHandler().CreateAdvancedSearch(Repo, "{LF:Name=\"*\"}");
                var run = new RunSearchHandler().RunSearch(Repo, searchId);
                Assert.Equal("SEARCH_STATUS_FINISHED", run["Status"]);
                Assert.Equal(searchId, run["SearchCacheId"]);

                var listing = new ListingHandler();
                foreach (bool folders in new[] { true, false })
                {
                    string[] ascending = Names(listing, searchId, ListSortingType.Name_Asc, folders);
                    // More than one row is needed for the order checks to mean anything.
                    Assert.True(ascending.Length > 1);
                    // Ascending order is case-insensitive ordinal; for example "apple" sorts
                    // before "Banana".
                    Assert.Equal(ascending.OrderBy(n => n, StringComparer.OrdinalIgnoreCase), ascending);
                    // The descending listing must be the exact reverse of the ascending one,
                    // checked for each kind on its own.
                    Assert.Equal(ascending.AsEnumerable().Reverse(), Names(listing, searchId, ListSortingType.Name_Desc, folders));
                }

                Assert.True(new CreateSearchHandler().CancelSearch(Repo, searchId));
                // After cancelling, the session no longer holds a listing for the search id.
                Assert.Null(WAMSearchListing.GetListingForSearch(searchId, login.Context.Session));
            }
        }

        [Fact]
        public void SearchSummary_HighlightsTheWordInTheLineItWasFoundIn()
        {
            using (new LoggedInSession())
            {
                const string word = "Laptop";
                // Single requires that exactly one line of the document's pages holds the word.
                string line = Seed.Pages(6).SelectMany(page => page.Split('\n')).Single(l => l.Contains(word));
                string searchId = new CreateSearchHandler().CreateQuickSearch(Repo, word, true, false, false, false, false, "", "");

                var page0 = (WAMListing<WAMEntryListing.Row>.Page)new ListingHandler().GetSearchListingPageHTML(Repo, searchId, 0, false, null);

                string summary = (string)Assert.Single(page0.Rows)["FirstHit"];
                // The line is HTML-encoded first and only then is the word wrapped in bold, so the
                // bold tags themselves are not encoded; the summary must end with that line in a
                // div.
                Assert.EndsWith("<div>" + HttpUtility.HtmlEncode(line).Replace(word, "<b>" + word + "</b>") + "</div></body></html>", summary);
            }
        }
    }
}
