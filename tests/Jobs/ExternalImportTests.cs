/*
 * Drives an external import from both sides. DocumentHandler calls act as the app, and multipart
 * posts to UploadHandler carrying the import token act as the import service. Each test begins an
 * import in folder 3, feeds it, and ends it with FinishExternalImport or CancelExternalImport. The
 * last test shows that after a cancel the token is refused both for posting and for listing.
 * UploadHandler runs inside a request context of its own, so HttpContext.Current is set back to
 * the login's context after each such request.
 */
using System;
using System.Linq;
using System.Text;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobile.HTTPHandlers;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // The app begins an external import into a folder; the import service posts the
    // files with the import token; the app reads the progress and the files it got.
    [Collection("Repository")]
    public class ExternalImportTests
    {
        private const string Repo = LoggedInSession.RepositoryName;

        /// <summary>
        /// Wraps one file in a multipart body and runs it through UploadHandler as a POST, with the
        /// token in the query string. Afterwards HttpContext.Current is set back to the login's
        /// context, so the DocumentHandler calls that follow run in the session. When
        /// ProcessRequest throws, that reset is skipped.
        /// </summary>
        private static void Post(LoggedInSession login, string importToken, string fileName, byte[] data)
        {
            string contentType;
            byte[] body = PostedRequest.Multipart(fileName, data, out contentType);
            new UploadHandler().ProcessRequest(PostedRequest.Start(login, "HttpHandlers/UploadHandler.ashx", "importToken=" + importToken, "POST", contentType, body));
            System.Web.HttpContext.Current = login.Context;
        }

        [Fact]
        public void ExternalImport_FilesPostedWithTheTokenAreTheImportsFiles()
        {
            using (var login = new LoggedInSession())
            {
                var handler = new DocumentHandler();
                string importToken = handler.BeginExternalImport(Repo, 3).ImportToken;
                // The content is the literal prefix plus a fresh GUID, so each posted file differs
                // from any earlier one.
                Post(login, importToken, "scan.pdf", Encoding.ASCII.GetBytes("%PDF-1.4 " + Guid.NewGuid()));

                var progress = handler.GetExternalImportProgress(Repo, importToken);
                // A single post is enough for the import to report itself complete, at 100
                // percent, with one file.
                Assert.True(progress.Complete);
                Assert.Equal(100, progress.TotalPercentage);
                Assert.Equal(1, progress.FileCount);
                // Single() also proves the listing holds exactly the one posted file.
                var file = handler.RetriveExternalImportedFiles(Repo, importToken).Single();
                Assert.Equal("scan.pdf", file.FileName);

                // The import service sends the user back to the app, to the import's folder.
                var back = PostedRequest.Start(login, "HttpHandlers/UploadHandler.ashx", "importToken=" + importToken + "&action=return");
                new UploadHandler().ProcessRequest(back);
                // The return request is answered with a redirect whose query carries the escaped
                // token and folder id 3, the folder passed to BeginExternalImport.
                Assert.Equal("lfmobile://CISUpload/index?token=" + Uri.EscapeDataString(importToken) + "&folderId=3", back.Response.RedirectLocation);
                System.Web.HttpContext.Current = login.Context;

                Assert.True(handler.FinishExternalImport(Repo, importToken));
            }
        }

        // A file of the import whose upload is gone (its time ran out) leaves the others listed.
        [Fact]
        public void ExternalImport_AFileNoLongerUploaded_LeavesTheOthersListed()
        {
            using (var login = new LoggedInSession())
            {
                var handler = new DocumentHandler();
                string importToken = handler.BeginExternalImport(Repo, 3).ImportToken;
                Post(login, importToken, "first.pdf", Encoding.ASCII.GetBytes("%PDF-1.4 " + Guid.NewGuid()));
                Post(login, importToken, "second.pdf", Encoding.ASCII.GetBytes("%PDF-1.4 " + Guid.NewGuid()));
                var first = handler.RetriveExternalImportedFiles(Repo, importToken).Single(f => f.FileName == "first.pdf");
                // Removes the first file's upload through the upload manager, using the file token
                // from the listing; the removal must report success.
                Assert.True(Obnevio.WebAccessMobileCommon.WAMUploadManager.RemoveFile(Obnevio.WebAccessMobileCommon.Util.Token.Parse(first.FileToken)));

                var files = handler.RetriveExternalImportedFiles(Repo, importToken);
                // Nulls are filtered out before comparing, so the listing may hold a null where
                // the removed file was; only second.pdf must remain.
                Assert.Equal(new[] { "second.pdf" }, files.Where(f => f != null).Select(f => f.FileName));
                Assert.True(handler.CancelExternalImport(Repo, importToken));
            }
        }

        [Fact]
        public void ExternalImport_FilesPostedWithAnUnknownTokenAreRefused()
        {
            using (var login = new LoggedInSession())
            {
                var handler = new DocumentHandler();
                string importToken = handler.BeginExternalImport(Repo, 3).ImportToken;
                Assert.True(handler.CancelExternalImport(Repo, importToken));

                // Once the import is cancelled, its token is unknown: both a post with it and a
                // listing of its files throw InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => Post(login, importToken, "late.pdf", new byte[] { 1, 2, 3 }));
                Assert.Throws<InvalidOperationException>(() => handler.RetriveExternalImportedFiles(Repo, importToken));
            }
        }
    }
}
