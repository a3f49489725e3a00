/*
 * Creates, lists and removes libraries, and adds and removes starred and recent entries, reading
 * each outcome back through ListingHandler. Seeded entries 5 and 6 are used, with their names
 * taken from the seed so that listings can be compared by name. The starred and recent tests run
 * as a second user and undo each addition before they end.
 */
using System.Collections.Generic;
using System.Linq;
using Obnevio.WebAccessMobile.Helper;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobile.Listings;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // Libraries, starred and recent entries, through ListingHandler and EntryHandler as
    // the handler dispatch calls them.
    [Collection("Repository")]
    public class LibrariesStarredRecentTests
    {
        private const string Repo = LoggedInSession.RepositoryName;
        /// <summary>
        /// An empty page list, passed wherever a handler takes one next to the entry ids.
        /// </summary>
        private static readonly int[] NoPages = new int[0];

        /// <summary>
        /// Maps each library row's name to its ID. ToDictionary throws on a duplicate name, and the
        /// GUID in each test library's name keeps that from happening.
        /// </summary>
        private static Dictionary<string, int> Libraries() =>
            ((IEnumerable<SerializableDictionary<string, object>>)new ListingHandler().GetLibraryList(Repo)["Rows"])
                .ToDictionary(row => (string)row["Name"], row => (int)row["ID"]);

        /// <summary>
        /// Casts the listing answer to its page type and reads the rows' names in the order they
        /// are listed.
        /// </summary>
        private static List<string> Names(SerializableDictionary<string, object> page) =>
            ((WAMListing<WAMEntryListing.Row>.Page)page).Rows.Select(row => (string)row["Name"]).ToList();

        private static string Name(int id) => (string)Seed.Entry(id).Attribute("name");

        [Fact]
        public void Library_HoldsTheEntriesItWasMadeWith_UntilRemoved()
        {
            using (new LoggedInSession())
            {
                var entries = new EntryHandler();
                string name = "Library " + System.Guid.NewGuid().ToString("N");

                // The new library reports two entries, one for each id passed.
                Assert.Equal(2, entries.CreateNewLibrary(Repo, name, new[] { 5, 6 }, NoPages, 0, "", false)["NumberOfEntries"]);
                Dictionary<string, int> libraries = Libraries();
                // The built-in starred and recent areas appear in the same library list as user
                // libraries.
                Assert.Contains("Starred Entries", libraries.Keys);
                Assert.Contains("Recent Items", libraries.Keys);

                var page = new ListingHandler().GetLibraryFolderListingPage(Repo, libraries[name], 0, true, true);
                Assert.Equal(name, page["FolderName"]);
                // The library lists both entries in the order 5 then 6.
                Assert.Equal(new[] { Name(5), Name(6) }, Names(page));

                entries.RemoveLibrary(Repo, libraries[name]);
                Assert.DoesNotContain(name, Libraries().Keys);
            }
        }

        [Fact]
        public void Starred_TheFirstCallMakesTheAreaAndListsNothing()
        {
            using (new LoggedInSession("jdoe", "jdoepass"))
            {
                // No starred area yet, as on a fresh server.
                if (Libraries().TryGetValue("Starred Entries", out int starred)) new EntryHandler().RemoveLibrary(Repo, starred);

                // With any starred library removed first, this is the first starred call for the
                // user, and it must come back empty.
                Assert.Empty(new ListingHandler().GetStarredEntryIds(Repo));
            }
        }

        [Fact]
        public void StarredAndRecent_ListWhatWasAddedUntilRemoved()
        {
            using (new LoggedInSession("jdoe", "jdoepass"))
            {
                var entries = new EntryHandler();
                var listing = new ListingHandler();

                entries.AddEntriesToStarred(Repo, new[] { 6 }, NoPages, 0, "");
                // Starring is checked through both the id list and the starred listing's names.
                Assert.Contains(6, listing.GetStarredEntryIds(Repo));
                Assert.Contains(Name(6), Names(listing.GetStarredListingPage(Repo, 0, true, true)));
                entries.RemoveEntriesFromStarred(Repo, new[] { 6 }, NoPages);
                Assert.DoesNotContain(6, listing.GetStarredEntryIds(Repo));

                entries.AddEntriesToRecent(Repo, new[] { 6 }, NoPages, 0, "");
                Assert.Contains(Name(6), Names(listing.GetRecentListingPage(Repo, 0, true, true)));
                entries.RemoveEntriesFromRecent(Repo, new[] { 6 }, NoPages);
                // Recent items are checked only through the recent listing, by name.
                Assert.DoesNotContain(Name(6), Names(listing.GetRecentListingPage(Repo, 0, true, true)));
            }
        }
    }
}
