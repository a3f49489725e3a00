/*
 * Drives library services behind a real log-in, with each test standing on its own: user settings
 * written in one session and read in the next, the open-entry cache with and without following a
 * shortcut, the upload manager's token store and its expiry cleanup, the mobile export of a
 * multi-page document to PDF, and the background worker wrapper. Sessions are disposed through
 * using blocks. The temporary file is deleted in a finally block, and the settings value is a
 * fresh GUID, so a rerun cannot pass on a value left by an earlier run.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Obnevio.DocumentServices;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.UserSettings;
using Obnevio.WebAccessMobileCommon.Util;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // Jobs of the common library (002) that run behind a log-in, through its own code.
    [Collection("Repository")]
    public class CommonJobTests
    {
        [Fact]
        public void UserSettings_SavedInOneSessionAreReadInTheNextOfTheSameUser()
        {
            // A new value on each run, so the second session's read can only match what this run
            // wrote.
            string value = Guid.NewGuid().ToString("N");
            using (var first = new LoggedInSession("jdoe", "jdoepass"))
            {
                WAMUserSettings settings = first.ConnectionManager.GetLoggedInUserSettings(WebAccessMobileSession.GetSessionObject());
                settings.SetUserAttribute("[Settings]HarnessValue", value);
                // Update stores the attribute; the second session reads it after this session is
                // disposed.
                settings.Update();
            }
            // This session opens only after the first has been disposed by its using block.
            using (var next = new LoggedInSession("jdoe", "jdoepass"))
            {
                WAMUserSettings settings = next.ConnectionManager.GetLoggedInUserSettings(WebAccessMobileSession.GetSessionObject());
                Assert.Equal(value, settings.GetUserAttribute("[Settings]HarnessValue"));
            }
        }

        [Fact]
        public void OpenEntries_FollowAShortcutToItsTarget()
        {
            using (var login = new LoggedInSession())
            {
                WAMRepository repo = login.Repository;
                // Entry 9 of the seed is a shortcut, and ReturnShortcut gives the shortcut entry
                // itself.
                EntryInfo shortcut = repo.OpenEntries.GetEntry(9, OpenOption.UseCached, ShortcutOption.ReturnShortcut);
                // FollowShortcut gives the entry it points to, which the asserts check by id and
                // by type.
                EntryInfo target = repo.OpenEntries.GetEntry(9, OpenOption.UseCached, ShortcutOption.FollowShortcut);

                Assert.Equal(EntryType.Shortcut, shortcut.EntryType);
                Assert.Equal(((ShortcutInfo)shortcut).TargetId, target.Id);
                Assert.NotEqual(EntryType.Shortcut, target.EntryType);
            }
        }

        [Fact]
        public void UploadManager_PutGetByTokenText_AndCleanupDropsExpiredUploads()
        {
            using (var login = new LoggedInSession())
            {
                byte[] data = Encoding.UTF8.GetBytes("uploaded " + Guid.NewGuid());
                // Put returns a token; only its text is kept, and it is parsed back below.
                string tokenText = WAMUploadManager.Put(data, "scan.txt", login.SessionId, "text/plain").ToString();

                Token token = Token.Parse(tokenText); // the client sends the token's text back
                string mimeType;
                // GetBytes returns the stored bytes and, through the out parameter, the MIME type
                // given to Put.
                Assert.Equal(data, WAMUploadManager.GetBytes(token, out mimeType));
                Assert.Equal("text/plain", mimeType);
                Assert.Equal("scan.txt", WAMUploadManager.GetFileName(token));

                // A Cleanup right after Put must keep the new upload.
                WAMUploadManager.Cleanup();
                Assert.NotNull(WAMUploadManager.GetFileName(token)); // not expired yet

                // A negative extension of two hours moves the upload's timer back, so the next
                // Cleanup drops it and GetBytes then returns null.
                WAMUploadManager.ExtendFileTimer(token, TimeSpan.FromHours(-2));
                WAMUploadManager.Cleanup();
                Assert.Null(WAMUploadManager.GetBytes(token, out mimeType));
            }
        }

        [Fact]
        public void MobileExport_RendersTheDocumentsPagesToOnePdf()
        {
            using (var login = new LoggedInSession())
            {
                // Entry 5 of the seed is a document, and its page count is what the PDF must
                // match.
                var document = (DocumentInfo)login.Repository.OpenEntries.GetEntry(5, OpenOption.UseCached, ShortcutOption.FollowShortcut);
                int pageCount = document.GetStatistics().PageCount;
                // GetTempFileName creates an empty file; the export writes into it, and the
                // finally block deletes it whether or not the asserts pass.
                string path = Path.GetTempFileName();
                try
                {
                    // The using block disposes the export before PdfReader opens the file.
                    using (var export = new MobileExport(LoggedInSession.RepositoryName, 5, login.Context.Session))
                    {
                        // The format argument is PNG, yet the file checked next must be a PDF with
                        // one page per document page.
                        export.ExportPage(LoggedInSession.RepositoryName, null, path, DocumentPageFormat.PNG, true, 0, 80, null, 0);
                    }
                    // More than one page is required, so the test shows the pages going into one
                    // file rather than a single page.
                    Assert.True(pageCount > 1);
                    // Import mode opens the file only to read it, and its PageCount is compared
                    // with the document's.
                    Assert.Equal(pageCount, PdfReader.Open(path, PdfDocumentOpenMode.Import).PageCount);
                }
                finally
                {
                    File.Delete(path);
                }
            }
        }

        [Fact]
        public void BackgroundWork_OnceFinished_StaysFinishedAndCanBeJoined()
        {
            // The worker's body returns at once; the name and the two nulls are passed as they
            // stand.
            var work = new BackgroundThreadPoolWrapper(token => { }, "HarnessWork", null, null);
            work.Start();
            // SpinUntil polls for up to ten seconds and returns false on timeout, which fails the
            // test.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => !work.IsAlive, 10000));

            // IsAlive stays false once the work has finished.
            Assert.False(work.IsAlive);
            // Join runs on a task, so a Join that never returns fails after ten seconds instead of
            // hanging the run.
            Assert.True(System.Threading.Tasks.Task.Run(() => work.Join()).Wait(10000));
        }
    }
}
