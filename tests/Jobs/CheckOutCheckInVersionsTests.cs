/*
 * Tests of check-out, check-in, undo check-out, check-out comments and version control, each run
 * inside a LoggedInSession and calling EntryHandler and DocumentHandler directly. The private
 * helpers make a fresh document in the shared WorkFolder and read its state back through the
 * handlers: History for the version list, EdocSize for the stored file's byte count, and Owner for
 * the check-out owner or null. Every check-in takes a token from UploadAndImportTests.Upload, so
 * those tests upload first and then pass the token to the check-in call. Tests that need a second
 * user dispose the first session before the second one opens.
 */
using System;
using System.Linq;
using System.Text;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobile.HTTPHandlers;
using Xunit;
using static Obnevio.Tests.Jobs.MoveCopyDeleteTests;

namespace Obnevio.Tests.Jobs
{
    // Beyond lock and unlock: check out, check in (with a file uploaded as the client
    // uploads it), check in as a new version, version control, undo check-out, check-out details
    // and comment, and the version history, through the entry and document handlers.
    [Collection("Repository")]
    public class CheckOutCheckInVersionsTests
    {
        /// <summary>
        /// Every handler call here names this repository, the name LoggedInSession exposes.
        /// </summary>
        private const string Repo = LoggedInSession.RepositoryName;

        /// <summary>
        /// Each call makes a new document in WorkFolder under a unique name from NewName, so runs
        /// and other tests don't collide on the name.
        /// </summary>
        private static int NewDocument() => MoveCopyDeleteTests.NewDocument(WorkFolder, NewName("Contract"));

        /// <summary>
        /// Null for a document not under version control, as the tests assert before
        /// PutUnderVersionControl; otherwise the versions, read by the tests with First() as the
        /// newest.
        /// </summary>
        private static DocumentHandler.VersionInformation[] History(int docId) => new DocumentHandler().GetVersionHistories(Repo, docId);

        /// <summary>
        /// The size comes back as an object in the info dictionary, hence Convert.ToInt64; a new
        /// document reads as 0 here, as the other-user test expects.
        /// </summary>
        private static long EdocSize(int docId) => Convert.ToInt64(new DocumentHandler().GetEdocInfo(Repo, docId)["size"]);

        /// <summary>
        /// Returns null when the check-out details hold no CheckoutOwner key, which is how the
        /// tests tell that no check-out is in force.
        /// </summary>
        private static string Owner(int docId)
        {
            object owner;
            return new EntryHandler().GetCheckOutDetail(Repo, docId).TryGetValue("CheckoutOwner", out owner) ? (string)owner : null;
        }

        /// <summary>
        /// A fresh GUID makes each file's contents differ; the tests compare only its byte count
        /// with EdocSize.
        /// </summary>
        private static byte[] NewFile() => Encoding.UTF8.GetBytes("revised " + Guid.NewGuid());

        [Fact]
        public void CheckOut_ThenCheckInOfAnUpload_IsTheNewestVersionWithItsComment()
        {
            using (var login = new LoggedInSession())
            {
                var handler = new EntryHandler();
                int docId = NewDocument();
                // A fresh document has no history until it is put under version control; the
                // comment given then becomes the first version's comment.
                Assert.Null(History(docId));
                Assert.True(handler.PutUnderVersionControl(Repo, docId, "first draft"));
                var before = History(docId);
                Assert.Equal("first draft", before.First().Comment);

                // The check-out comment shows as VersionComment in the details, and Path holds the
                // seeded name of the work folder.
                Assert.True(handler.CheckoutEntry(Repo, docId, "editing"));
                var detail = handler.GetCheckOutDetail(Repo, docId);
                Assert.Equal("editing", detail["VersionComment"]);
                Assert.Contains((string)Seed.Entry(WorkFolder).Attribute("name"), (string)detail["Path"]);
                Assert.NotNull(Owner(docId));

                byte[] data = NewFile();
                // The upload is tied to docId and yields the token that the check-in consumes.
                string token = UploadAndImportTests.Upload(login, "contract.txt", data, docId);
                Assert.True(handler.CheckinEntry(Repo, docId, "second draft", token));

                var after = History(docId);
                // Check-in adds exactly one version, which carries the check-in comment and a
                // higher version number than the previous newest.
                Assert.Equal(before.Length + 1, after.Length);
                Assert.Equal("second draft", after.First().Comment);
                Assert.True(after.First().VersionNumber > before.First().VersionNumber);
                // The document's file is now the uploaded bytes, and the check-in has ended the
                // check-out.
                Assert.Equal(data.Length, EdocSize(docId));
                Assert.Null(Owner(docId));
            }
        }

        [Fact]
        public void CheckIn_ByAnotherUser_LeavesTheCheckOutAndTheFileAsTheyWere()
        {
            int docId;
            string owner;
            int versions;
            // The first session checks out and records the owner and version count, then ends
            // before the other user logs in.
            using (new LoggedInSession())
            {
                docId = NewDocument();
                var handler = new EntryHandler();
                handler.PutUnderVersionControl(Repo, docId);
                Assert.True(handler.CheckoutEntry(Repo, docId, "mine"));
                owner = Owner(docId);
                versions = History(docId).Length;
            }
            // A second account uploads and tries to check in; the refused call must leave the
            // owner, the history length and the file size unchanged, the size staying 0 as for a
            // new document.
            using (var other = new LoggedInSession("jdoe", "jdoepass"))
            {
                string token = UploadAndImportTests.Upload(other, "other.txt", NewFile(), docId);
                Assert.False(new EntryHandler().CheckinEntry(Repo, docId, "theirs", token));
                Assert.Equal(owner, Owner(docId));
                Assert.Equal(versions, History(docId).Length);
                Assert.Equal(0, EdocSize(docId));
            }
        }

        [Fact]
        public void UndoCheckOut_EndsTheCheckOutWithoutANewVersion()
        {
            using (new LoggedInSession())
            {
                var handler = new EntryHandler();
                int docId = NewDocument();
                handler.PutUnderVersionControl(Repo, docId);
                int versions = History(docId).Length;
                Assert.True(handler.CheckoutEntry(Repo, docId, "abandoned"));

                // Undo takes an array of ids; afterwards no owner remains and no version has been
                // added.
                Assert.True(handler.UndoCheckoutEntry(Repo, new[] { docId }));
                Assert.Null(Owner(docId));
                Assert.Equal(versions, History(docId).Length);
                // A second check-out succeeding shows that the document was really released.
                Assert.True(handler.CheckoutEntry(Repo, docId, "again"));
            }
        }

        [Fact]
        public void UndoCheckOut_OfAFolderAndADocument_StillEndsTheDocumentsCheckOut()
        {
            using (new LoggedInSession())
            {
                var handler = new EntryHandler();
                int docId = NewDocument();
                handler.PutUnderVersionControl(Repo, docId);
                Assert.True(handler.CheckoutEntry(Repo, docId, "abandoned"));

                // The folder id comes first in the list, and the document after it must still be
                // released.
                Assert.True(handler.UndoCheckoutEntry(Repo, new[] { WorkFolder, docId }));
                Assert.Null(Owner(docId));
            }
        }

        [Fact]
        public void CheckInAsNewVersion_PutsALockedDocumentUnderVersionControlWithTheUpload()
        {
            using (var login = new LoggedInSession())
            {
                var handler = new EntryHandler();
                // A copy of the seed's electronic document (not under version control).
                var copy = handler.CopyEntries(Repo, new[] { 8 }, WorkFolder, true);
                // CopyEntries reports the names given at the target, so the copy's id is looked up
                // by full path: the work folder's path, a backslash, then that single name.
                int docId = handler.GetEntryIdFromPath(Repo, handler.GetEntryPath(Repo, WorkFolder) + "\\" + copy.TgtLocNames.Single());
                Assert.Null(History(docId));
                Assert.True(handler.CheckoutEntry(Repo, docId, "replacing"));

                byte[] data = NewFile();
                string token = UploadAndImportTests.Upload(login, "notes.txt", data, docId);
                // Used on a document with no history; afterwards it has one, holds the uploaded
                // bytes and is no longer checked out.
                Assert.True(handler.CheckinEntryasNewVersion(Repo, docId, "replaced", token));

                Assert.NotNull(History(docId));
                Assert.Equal(data.Length, EdocSize(docId));
                Assert.Null(Owner(docId));
            }
        }

        [Fact]
        public void VersionControlOfAFolder_TrackingAllDocuments_VersionsThoseOfItsSubfoldersToo()
        {
            using (new LoggedInSession())
            {
                var handler = new EntryHandler();
                // CreateNewFolder replies with a dictionary whose ID entry is the new folder's id.
                int folder = (int)handler.CreateNewFolder(Repo, WorkFolder, NewName("Tracked"), false)["ID"];
                int sub = (int)handler.CreateNewFolder(Repo, folder, NewName("Sub"), false)["ID"];
                // One document sits directly in the folder and one a level down, in the subfolder.
                int[] docs = { MoveCopyDeleteTests.NewDocument(folder, NewName("Top")), MoveCopyDeleteTests.NewDocument(sub, NewName("Inner")) };

                // Called on the folder with an empty comment; both documents, the subfolder's
                // included, must then have a history.
                handler.PutUnderVersionControl(Repo, folder, "", true, true, false);

                Assert.All(docs, d => Assert.NotNull(History(d)));
            }
        }

        [Fact]
        public void VersionControlOfAFolder_HoldingAShortcut_StillVersionsTheDocumentsAfterIt()
        {
            using (new LoggedInSession())
            {
                var handler = new EntryHandler();
                int folder = (int)handler.CreateNewFolder(Repo, WorkFolder, NewName("Tracked"), false)["ID"];
                // The seed's shortcut (entry 9), copied in first.
                handler.CopyEntries(Repo, new[] { 9 }, folder, true);
                // The document is made after the shortcut has been copied in, and version control
                // of the folder must still reach it.
                int docId = MoveCopyDeleteTests.NewDocument(folder, NewName("Top"));

                handler.PutUnderVersionControl(Repo, folder, "", true, true, false);

                Assert.NotNull(History(docId));
            }
        }

        [Fact]
        public void CheckOut_OfADocumentCheckedOutByAnotherUser_IsRefused()
        {
            int docId;
            string owner;
            using (new LoggedInSession())
            {
                docId = NewDocument();
                new EntryHandler().PutUnderVersionControl(Repo, docId);
                Assert.True(new EntryHandler().CheckoutEntry(Repo, docId, "mine"));
                owner = Owner(docId);
            }
            // Another user's check-out is refused, and both the owner and the original comment
            // stay as they were.
            using (new LoggedInSession("jdoe", "jdoepass"))
            {
                Assert.False(new EntryHandler().CheckoutEntry(Repo, docId, "theirs"));
                Assert.Equal(owner, Owner(docId));
                Assert.Equal("mine", new EntryHandler().GetCheckOutDetail(Repo, docId)["VersionComment"]);
            }
        }

        [Fact]
        public void CheckOutComment_Changed_IsTheOneTheDetailsShow()
        {
            using (new LoggedInSession())
            {
                var handler = new EntryHandler();
                int docId = NewDocument();
                handler.PutUnderVersionControl(Repo, docId);
                Assert.True(handler.CheckoutEntry(Repo, docId, "draft"));

                // Changing the comment during a check-out replaces what GetCheckOutDetail then
                // reports as VersionComment.
                Assert.True(handler.ChangeCheckOutComment(Repo, docId, "review"));

                Assert.Equal("review", handler.GetCheckOutDetail(Repo, docId)["VersionComment"]);
            }
        }
    }
}
