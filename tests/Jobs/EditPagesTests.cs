/*
 * Builds throwaway documents with text pages through the repository session, then changes their
 * pages through DocumentHandler and reads the result back from the repository by id, not from the
 * handler's answers alone. Every check rereads the document, so each one sees the state left by
 * the handler call just before it. The steps in the first test build on one another and only hold
 * in the order written. NewDocument is internal and static so that ImageImportTests can make its
 * documents the same way.
 */
using System.Collections.Generic;
using System.Linq;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Audit;
using Obnevio.WebAccessMobile.HttpHandlers;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // Edit a document's pages (move, rotate, delete), through DocumentHandler as the
    // handler dispatch calls it, on a document of its own in the seed's empty folder.
    [Collection("Repository")]
    public class EditPagesTests
    {
        private const string Repo = LoggedInSession.RepositoryName;

        /// <summary>
        /// The GUID in the name and AutoRename keep repeated runs in the shared folder from
        /// colliding. Each text is inserted at PageCount + 1, so it becomes the new last page and
        /// page n holds pageTexts[n-1]. The returned id is all the callers keep.
        /// </summary>
        internal static int NewDocument(LoggedInSession login, params string[] pageTexts)
        {
            var document = new DocumentInfo(login.Repository.Session);
            document.Create(Folder.GetFolderInfo(4, login.Repository.Session), "Pages " + System.Guid.NewGuid().ToString("N"), null, EntryNameOption.AutoRename);
            foreach (string text in pageTexts)
            {
                document.InsertPage(document.PageCount + 1).WriteTextPagePart(text);
            }
            return document.Id;
        }

        private static DocumentInfo Document(LoggedInSession login, int id) => (DocumentInfo)Entry.GetEntryInfo(id, login.Repository.Session);

        /// <summary>
        /// Yields the text part of every page in AllPages order, so a move shows up as a reordered
        /// sequence of strings.
        /// </summary>
        private static IEnumerable<string> Texts(LoggedInSession login, int id) =>
            Document(login, id).GetPageInfos(Document(login, id).AllPages).Select(page => page.ReadTextPagePart().ReadToEnd());

        [Fact]
        public void EditPages_MoveRotateAndDeleteChangeTheDocument()
        {
            using (var login = new LoggedInSession())
            {
                var handler = new DocumentHandler();
                string[] texts = { "first", "second", "third", "fourth" };
                int id = NewDocument(login, texts);

                // The first page goes before the fourth.
                Assert.Equal(true, handler.MovePagesWithinDocument(Repo, id, new[] { 1 }, 4)["Success"]);
                // Moving page 1 to before position 4 gives second, third, first, fourth: the page
                // lands just ahead of the old fourth page, in slot 3, not in slot 4.
                Assert.Equal(new[] { texts[1], texts[2], texts[0], texts[3] }, Texts(login, id));

                // Each turn starts from the angle the one before left.
                handler.RotatePage(Repo, id, 3, 90);
                // A turn of 90 and then 180 on the same page adds up to 270. The handler's
                // Rotation answer and the stored ImageRotationAngle must both show it.
                Assert.Equal(270, handler.RotatePage(Repo, id, 3, 180)["Rotation"]);
                Assert.Equal(270, Document(login, id).GetPageInfo(3).ImageRotationAngle);

                // Without a reason the reasons for deleting pages come back and nothing is deleted;
                // with one of them the pages go.
                var asked = handler.DeletePages(Repo, id, new[] { 1, 2 }, 0, "");
                Assert.Equal(false, asked["Success"]);
                Assert.Equal(4, Document(login, id).PageCount);
                // The refusal's Reasons list is the source of a valid ReasonID, and the first one
                // is reused for the real deletion.
                int reason = (int)((List<Dictionary<string, object>>)asked["Reasons"]).First()["ReasonID"];
                Assert.Equal(true, handler.DeletePages(Repo, id, new[] { 1, 2 }, reason, "")["Success"]);
                // Deleting the current pages 1 and 2 (second and third) leaves first and fourth.
                // The rotated page, which was page 3, is now page 1 and still holds 270.
                Assert.Equal(new[] { texts[0], texts[3] }, Texts(login, id));
                Assert.Equal(270, Document(login, id).GetPageInfo(1).ImageRotationAngle);
            }
        }

        [Fact]
        public void EditPages_LeaveADocumentLockedOrUnlockedAsTheyFoundIt()
        {
            using (var login = new LoggedInSession())
            {
                var handler = new DocumentHandler();
                // Two documents that differ only in whether they are locked before any edit, so
                // the same rotate and delete steps can be compared across both starting states.
                int unlocked = NewDocument(login, "a", "b"), locked = NewDocument(login, "a", "b");
                Assert.True(new EntryHandler().LockEntry(Repo, locked));
                // Takes a page-deletion reason straight from the session's audit reasons, so
                // neither DeletePages call comes back asking for one.
                int reason = login.Repository.Session.GetAuditReasons().First(r => r.Item2 == AuditEventType.DeleteDocumentPages).Item1;

                foreach (int id in new[] { unlocked, locked })
                {
                    handler.RotatePage(Repo, id, 1, 90);
                    handler.DeletePages(Repo, id, new[] { 2 }, reason, "");
                }

                // A lock the handler takes for an edit must not outlive it, while the lock set at
                // the start must survive both edits.
                Assert.False(Document(login, unlocked).IsLocked);
                Assert.True(Document(login, locked).IsLocked);
            }
        }
    }
}
