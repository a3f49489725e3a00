/*
 * Tests EntryHandler's move, copy and multi-delete on the repository that LoggedInSession logs
 * into. Each test works inside new, uniquely named folders under WorkFolder, so tests and repeated
 * runs do not see each other's entries. Results are checked through ListingHandler: the name
 * listing of the folders involved and, for deletes, the recycle bin. The asynchronous move returns
 * a token that is polled to the end through UploadAndImportTests.WaitFor before anything is
 * checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobile.HTTPHandlers;
using Obnevio.WebAccessMobile.Listings;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // Beyond rename: move (polled as a task), copy, delete several entries with a delete
    // reason, through the entry handler; the listings show what each left behind.
    [Collection("Repository")]
    public class MoveCopyDeleteTests
    {
        private const string Repo = LoggedInSession.RepositoryName;
        /// <summary>
        /// Every folder these tests create goes under this folder id.
        /// </summary>
        internal const int WorkFolder = 4;

        /// <summary>
        /// Six hex characters of a new Guid after the prefix, e.g. "From 3fa9c2", keep names from
        /// clashing across tests and runs.
        /// </summary>
        internal static string NewName(string prefix) => prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 6);

        /// <summary>
        /// CreateNewFolder returns an object whose "ID" entry holds the new folder's id.
        /// </summary>
        private static int NewFolder(int parent, string name) => (int)new EntryHandler().CreateNewFolder(Repo, parent, name, false)["ID"];

        /// <summary>A new document without pages, made as the upload job makes one.</summary>
        internal static int NewDocument(int parent, string name) =>
            new DocumentHandler().CreateEmptyDocument(Repo, name, parent, "DEFAULT", false, true).DocumentId;

        /// <summary>The names the folder's listing shows, by name.</summary>
        internal static List<string> Names(int folderId) =>
            ((System.Collections.IEnumerable)new ListingHandler().GetFolderListingPage(Repo, folderId, 0, true, true, ListSortingType.Name_Asc)["rows"])
                .Cast<IDictionary<string, object>>().Select(r => (string)r["Name"]).ToList();

        [Fact]
        public void MoveAsync_PolledToItsEnd_ListsTheDocumentInItsNewFolderOnly()
        {
            using (new LoggedInSession())
            {
                int from = NewFolder(WorkFolder, NewName("From")), to = NewFolder(WorkFolder, NewName("To"));
                string name = NewName("Letter");
                NewDocument(from, name);

                // The document's id is looked up from a path made of the source folder's path, a
                // backslash and the name. The call returns a token instead of finishing the move.
                string token = new EntryHandler().MoveEntriesAsync(Repo, new[] { new EntryHandler().GetEntryIdFromPath(Repo, new EntryHandler().GetEntryPath(Repo, from) + "\\" + name) }, to, false);
                // Waits on the token until the move reports its end.
                var status = UploadAndImportTests.WaitFor(token);

                Assert.True(string.IsNullOrEmpty(status.Error), status.Error);
                // Progress 100 marks a finished move.
                Assert.Equal(100, status.Progress);
                Assert.Contains(name, Names(to));
                Assert.DoesNotContain(name, Names(from));
            }
        }

        [Fact]
        public void Move_OfAFolderIntoItsOwnSubfolder_FailsAndLeavesItInPlace()
        {
            using (new LoggedInSession())
            {
                string name = NewName("Parent");
                int parent = NewFolder(WorkFolder, name);
                int child = NewFolder(parent, NewName("Child"));

                // Moving a folder into its own child must fail for that folder alone.
                var status = new EntryHandler().MoveEntries(Repo, new[] { parent }, child, true);

                // FailedEntryIDs names just the parent.
                Assert.Equal(new[] { parent }, status.FailedEntryIDs);
                Assert.Contains(name, Names(WorkFolder));
                // The parent still holds only its child, so nothing moved inside it either.
                Assert.Single(Names(parent));
            }
        }

        [Fact]
        public void Copy_IntoAFolderHoldingTheName_GivesTheCopyAFreeName()
        {
            using (new LoggedInSession())
            {
                var handler = new EntryHandler();
                int folder = NewFolder(WorkFolder, NewName("Copies"));
                string name = NewName("Report");
                int original = NewDocument(folder, name);

                // With auto-rename on, copying into the original's own folder has to choose a free
                // name.
                var status = handler.CopyEntries(Repo, new[] { original }, folder, true);

                string copyName = status.TgtLocNames.Single();
                Assert.NotEqual(name, copyName);
                Assert.Equal(new[] { name, copyName }.OrderBy(n => n), Names(folder));
                int copy = status.TgtLocIDs.Single();
                Assert.NotEqual(original, copy);
                Assert.Equal(copyName, handler.GetEntryPath(Repo, copy).Split('\\').Last());
                // SmallestRowNum is the copy's 1-based row in the name-sorted listing: if the copy
                // sorts second, IndexOf gives 1 and the row is 2.
                Assert.Equal(Names(folder).IndexOf(copyName) + 1, status.SmallestRowNum);
            }
        }

        [Fact]
        public void Copy_WithoutAutoRename_OntoATakenName_FailsAndAddsNothing()
        {
            using (new LoggedInSession())
            {
                int folder = NewFolder(WorkFolder, NewName("Clash"));
                int original = NewDocument(folder, NewName("Order"));
                var before = Names(folder);

                // With auto-rename off, the taken name makes the copy fail.
                var status = new EntryHandler().CopyEntries(Repo, new[] { original }, folder, false);

                Assert.Equal(new[] { original }, status.FailedEntryIDs);
                // A failed copy reports no target names.
                Assert.Empty(status.TgtLocNames);
                Assert.Equal(before, Names(folder));
            }
        }

        /// <summary>
        /// Reads the ReasonID of every delete reason the repository offers.
        /// </summary>
        private static List<int> DeleteReasonIds() =>
            ((IEnumerable<Dictionary<string, object>>)new EntryHandler().GetDeleteReasons(Repo)["Reasons"]).Select(r => (int)r["ReasonID"]).ToList();

        [Fact]
        public void DeleteMulti_WithAnOfferedReason_MovesEveryEntryToTheRecycleBin()
        {
            using (new LoggedInSession())
            {
                int folder = NewFolder(WorkFolder, NewName("Bin"));
                string a = NewName("A"), b = NewName("B");
                int[] ids = { NewDocument(folder, a), NewFolder(folder, b) };
                // Any offered reason will do, so the first one is used.
                int reason = DeleteReasonIds().First();

                // Explicit ids are given, with no page selection; the last two arguments are the
                // reason and its comment.
                Assert.True(new EntryHandler().DeleteMultiEntries(Repo, ids, new int[0], 0, "", reason, "tidy up"));

                Assert.Empty(Names(folder));
                // Reads up to 1000 recycle-bin rows from the start.
                var bin = (IEnumerable<ListingHandler.RecycleBinEntry>)new ListingHandler().GetRecycleBinFolderListing(Repo, 0, 1000)["Data"];
                // The bin also holds other tests' entries, so only rows with these ids are
                // compared, sorted by name.
                Assert.Equal(new[] { a, b }, bin.Where(e => ids.Contains(e.EntryId)).Select(e => e.Name).OrderBy(n => n));
            }
        }

        [Fact]
        public void DeleteMulti_OfASelectedListingPage_DeletesEveryEntryOnIt()
        {
            using (new LoggedInSession())
            {
                int folder = NewFolder(WorkFolder, NewName("Paged"));
                NewDocument(folder, NewName("One"));
                NewFolder(folder, NewName("Two"));

                // No ids are given; instead listing page 0 is selected, along with the folder's id
                // as a string, and no delete reason.
                Assert.True(new EntryHandler().DeleteMultiEntries(Repo, new int[0], new[] { 0 }, 1, folder.ToString(), 0, ""));

                Assert.Empty(Names(folder));
            }
        }

        [Fact]
        public void DeleteMulti_WithAReasonNotOffered_IsRefusedAndDeletesNothing()
        {
            using (new LoggedInSession())
            {
                int folder = NewFolder(WorkFolder, NewName("Keep"));
                int doc = NewDocument(folder, NewName("Kept"));
                // One above the highest offered id cannot be among the offered reasons.
                int notOffered = DeleteReasonIds().Max() + 1;

                // Any exception counts as a refusal.
                Assert.ThrowsAny<Exception>(() => new EntryHandler().DeleteMultiEntries(Repo, new[] { doc }, new int[0], 0, "", notOffered, ""));
                // The refusal must leave the document in place.
                Assert.Single(Names(folder));
            }
        }
    }
}
