/*
 * Runs each image import path until it stops and checks what it leaves behind: the page count, the
 * lock and the upload file. The SaveImageAsync tests start a task and wait on it with
 * UploadAndImportTests.WaitFor, whose status carries the error and the progress. The page test
 * calls Page_Load through a subclass whose context is set by reflection. Two tests go past the
 * licence by reaching internal types through reflection. ImportHelper.ImportToLF stores one page
 * from files, and UImportJobData tracks per-device import jobs for a document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Newtonsoft.Json.Linq;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobile.ImportAppendImage;
using Obnevio.WebAccessMobile.Operation;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileImaging.Common;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // The image import: an uploaded scan is made a page of a document by a task
    // (DocumentHandler.SaveImageAsync) or by the ImportAppendImage.aspx page. Both read the
    // licence before the page is processed (ImportImageOperation :433, ImportAppendImage.aspx
    // :178), and it refuses here: what runs before it is the document's lock and, for the task, the
    // read of the upload.
    [Collection("Repository")]
    public class ImageImportTests
    {
        private const string Repo = LoggedInSession.RepositoryName;

        /// <summary>
        /// Draws a 400 by 120 image with black text through StampAndAttachmentImageTests.Png; the
        /// font is disposed once the drawing is done.
        /// </summary>
        private static byte[] Scan() => StampAndAttachmentImageTests.Png(400, 120, g =>
        {
            using (var font = new Font(FontFamily.GenericSansSerif, 32))
            {
                g.DrawString("INVOICE 42", font, Brushes.Black, 10, 30);
            }
        });

        /// <summary>
        /// Creates an empty document in folder 4 with a six-character random name and returns only
        /// its id.
        /// </summary>
        private static int NewDocument(DocumentHandler handler) =>
            handler.CreateEmptyDocument(Repo, "Scan " + Guid.NewGuid().ToString("N").Substring(0, 6), 4, "DEFAULT", false, true).DocumentId;

        /// <summary>
        /// Reads the licence refusal's message from a direct License.GetLicense call, so the tests
        /// compare against whatever text the refusal carries in this environment rather than a
        /// fixed string.
        /// </summary>
        private static string LicenceRefusal() => Assert.ThrowsAny<Exception>(() => License.GetLicense()).Message;

        [Fact]
        public void SavedImage_EndsInTheLicenceRefusal_WithTheDocumentUnlockedAndTheUploadKept()
        {
            using (var login = new LoggedInSession())
            {
                var handler = new DocumentHandler();
                int docId = NewDocument(handler);
                byte[] scan = Scan();
                // The upload is tied to the new document's id. The locked-document test passes 0
                // here instead.
                string upload = UploadAndImportTests.Upload(login, "scan.png", scan, docId);

                // The image options are set as a client would send them, and the run still stores
                // no page.
                string task = handler.SaveImageAsync(Repo, new ImportImageParameters
                {
                    DocumentId = docId, TempFileTokens = { upload }, Text = 1, Color = ColorConversion.Grayscale, CropType = CropType.FLAT
                });
                var status = UploadAndImportTests.WaitFor(task);

                // The task reports the refusal as its error instead of throwing. The document
                // stays empty and unlocked afterwards.
                Assert.Equal(LicenceRefusal(), status.Error);
                Assert.Equal(0, Convert.ToInt32(handler.GetDocumentInfo(Repo, docId)["numPages"]));
                Assert.False(UploadAndImportTests.Locked(docId));
                // The upload stays for ResumeSaveImageAsync, which starts the task again from it.
                Assert.Equal(scan, System.IO.File.ReadAllBytes(WAMUploadManager.GetFilePath(Token.Parse(upload))));
            }
        }

        [Fact]
        public void SavedImage_WhoseUploadIsGone_EndsWithTheTokenNamedAsMissing()
        {
            using (var login = new LoggedInSession())
            {
                var handler = new DocumentHandler();
                int docId = NewDocument(handler);
                string upload = UploadAndImportTests.Upload(login, "scan.png", Scan(), docId);
                WAMUploadManager.RemoveFile(Token.Parse(upload)); // as when it expires

                // Only the document and the removed upload are passed; no image options are needed
                // to reach the missing-token error.
                var status = UploadAndImportTests.WaitFor(handler.SaveImageAsync(Repo, new ImportImageParameters { DocumentId = docId, TempFileTokens = { upload } }));

                // No page is tried, so the licence is not read.
                Assert.Equal("Can not found token " + upload + "/n", status.Error);
                // Progress still reaches 100 with nothing imported, so a caller polling the task
                // sees it as finished.
                Assert.Equal(100, status.Progress);
                Assert.Equal(0, Convert.ToInt32(handler.GetDocumentInfo(Repo, docId)["numPages"]));
                Assert.False(UploadAndImportTests.Locked(docId));
            }
        }

        [Fact]
        public void SavedImage_IntoADocumentAnotherUserLocked_IsRefusedAndLeavesTheDocumentAsItWas()
        {
            // Two sessions. The second user locks the document, and then the current context is
            // switched back so the import runs as the other login.
            using (var owner = new LoggedInSession("jdoe", "jdoepass"))
            using (var login = new LoggedInSession())
            {
                var handler = new DocumentHandler();
                int docId = NewDocument(handler);
                HttpContext.Current = owner.Context;
                Assert.True(new EntryHandler().LockEntry(Repo, docId, true));
                HttpContext.Current = login.Context;
                // This upload passes 0 where the other tests pass the document id.
                string upload = UploadAndImportTests.Upload(login, "scan.png", Scan(), 0);

                var status = UploadAndImportTests.WaitFor(handler.SaveImageAsync(Repo, new ImportImageParameters { DocumentId = docId, TempFileTokens = { upload } }));

                // The error is the string table's entry-locked message, and the other user's lock
                // survives the attempt.
                Assert.Equal(Obnevio.WebAccessMobileResources.StringTable.GetErrorString("LFCR_E_ENTRY_LOCKED"), status.Error);
                Assert.True(UploadAndImportTests.Locked(docId));
                Assert.Equal(0, Convert.ToInt32(handler.GetDocumentInfo(Repo, docId)["numPages"]));
            }
        }

        [Fact]
        public void ResumeOfAnImportNothingWasStoredFor_AnswersNoTask()
        {
            using (new LoggedInSession())
            {
                // An id that nothing was stored for makes ResumeSaveImageAsync return null rather
                // than a task id.
                Assert.Null(new DocumentHandler().ResumeSaveImageAsync(Repo, Guid.NewGuid().ToString()));
            }
        }

        // The page's load step, as its markup wires it (AutoEventWireup), with the control the
        // markup declares (the rest of the page life cycle needs a web host).
        private sealed class ImportAppendImagePage : WebAccessMobile.WebAccessMobile.ImportAppendImage
        {
            /// <summary>
            /// Creates the literal the markup would declare, attaches the request through Page's
            /// non-public SetContext, and calls Page_Load directly. The answer is whatever
            /// Page_Load writes into the literal.
            /// </summary>
            public string Load(HttpContext context)
            {
                myLiteralControl = new Literal();
                typeof(Page).GetMethod("SetContext", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(this, new object[] { context });

                Page_Load(this, EventArgs.Empty);
                return myLiteralControl.Text;
            }
        }

        [Fact]
        public void AppendedImage_IsAnsweredWithTheLicenceRefusal_AfterTheDocumentIsLocked()
        {
            using (var login = new LoggedInSession())
            {
                int docId = NewDocument(new DocumentHandler());
                string contentType;
                byte[] body = PostedRequest.Multipart("scan.png", Scan(), out contentType);
                // The query carries the repository, the document and the image options, and the
                // scan travels as the multipart body.
                HttpContext context = PostedRequest.Start(login, "WebAccessMobile/ImportAppendImage.aspx",
                    "repository=" + Repo + "&docId=" + docId + "&color=2&crop=1&text=1&imOrientation=UP&pagenum=1", "POST", contentType, body);

                JObject answer = JObject.Parse(new ImportAppendImagePage().Load(context));

                // The page answers with JSON whose first error message is the licence refusal.
                Assert.Equal(LicenceRefusal(), (string)answer["Errors"][0]["Message"]);
                // Switches back to the login's context for the repository checks that follow.
                HttpContext.Current = login.Context;
                // Unlike the task, the page leaves the document locked after the refusal, and
                // still without pages.
                Assert.True(UploadAndImportTests.Locked(docId));
                Assert.Equal(0, Convert.ToInt32(new DocumentHandler().GetDocumentInfo(Repo, docId)["numPages"]));
            }
        }

        [Fact]
        public void OcrResult_WhoseLocationFileEndsInAPartRecord_KeepsOnlyTheFilesRectangles()
        {
            // Past the licence, a processed page goes into its document through ImportHelper
            // (PageUploader, ImportImageOperation): the image, the UTF-16 text and the word
            // locations, copied eight bytes at a time.
            using (var login = new LoggedInSession())
            {
                // A fresh document made with no page texts in the shared folder, opened as a
                // DocumentInfo.
                var document = (Obnevio.RepositoryAccess.DocumentInfo)Obnevio.RepositoryAccess.Entry.GetEntryInfo(EditPagesTests.NewDocument(login), login.Repository.Session);
                string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                System.IO.Directory.CreateDirectory(dir);
                string image = System.IO.Path.Combine(dir, "page.png"), text = System.IO.Path.Combine(dir, "page.txt"), locations = System.IO.Path.Combine(dir, "page.loc");
                System.IO.File.WriteAllBytes(image, Scan());
                // The text is written in UTF-16 (Encoding.Unicode) so that the stored page text
                // reads back as INVOICE.
                System.IO.File.WriteAllText(text, "INVOICE", System.Text.Encoding.Unicode);
                // One rectangle (10, 30, 150, 70) and four bytes more.
                var bytes = new List<byte>();
                // Six 16-bit values make 12 bytes: eight for the rectangle and four left over,
                // which is not a whole eight-byte record.
                foreach (short v in new short[] { 10, 30, 150, 70, 1, 2 }) bytes.AddRange(BitConverter.GetBytes(v));
                System.IO.File.WriteAllBytes(locations, bytes.ToArray());

                // ImportHelper is looked up by its full type name, and ImportToLF is invoked as a
                // static method with the import entry and the target document.
                typeof(ImportEntry).Assembly.GetType("Obnevio.WebAccessMobile.ImportAppendImage.ImportHelper").GetMethod("ImportToLF")
                    .Invoke(null, new object[] { new ImportEntry(image, text, locations), document });

                var rectangles = new List<Obnevio.RepositoryAccess.Common.LfRectangle>();
                using (var reader = document.GetPageInfo(1).ReadLocationsPagePart())
                {
                    while (!reader.EndOfStream) rectangles.Add(reader.Read());
                }
                Assert.Equal("INVOICE", document.GetPageInfo(1).ReadTextPagePart().ReadToEnd());
                // Twelve bytes at eight per record give one whole record. The trailing four bytes
                // produce no second rectangle, and the rectangle that is kept ends at Right 150.
                Assert.Single(rectangles);
                Assert.Equal(150, rectangles[0].Right);
                System.IO.Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void AllInputOfADocument_ScannedFromTwoDevices_CompletesBothImportJobs()
        {
            // The import jobs behind ImportAppendImage.aspx (NewDocumentPageImporter's job data):
            // each device's pages of a document make one job, and the end of the input
            // (EntryHandler: AllInputForJobRecieved) is set on every job of that document.
            var assembly = typeof(ImportJobID).Assembly;
            // The true argument lets Activator use UImportJobData's non-public constructor.
            object data = Activator.CreateInstance(assembly.GetType("Obnevio.WebAccessMobile.ImportAppendImage.UImportJobData"), true);
            Type type = data.GetType();
            // Both jobs share the repository and document id 42 and differ only by device, so they
            // are two jobs of one document.
            var jobs = new[] { "phone", "tablet" }.Select(device => new ImportJobID(new ImportEntryCacheID(device, Repo), 42, null)).ToArray();
            foreach (var job in jobs)
            {
                // Each job gets an empty entry group, and then its entry 0 is marked Done for both
                // image processing and upload. UpdateEntryStatus is overloaded, so each overload
                // is picked by its parameter types.
                type.GetMethod("AddEntryGroup").Invoke(data, new object[] { job, 42, new List<ImportEntry>(), null, null, 1, new ImportAppendArgs(), 0 });
                type.GetMethod("UpdateEntryStatus", new[] { job.GetType(), typeof(int), typeof(ImportEntryGroupState.ImageProcessingState) })
                    .Invoke(data, new object[] { job, 0, ImportEntryGroupState.ImageProcessingState.Done });
                type.GetMethod("UpdateEntryStatus", new[] { job.GetType(), typeof(int), typeof(ImportEntryGroupState.UploadState) })
                    .Invoke(data, new object[] { job, 0, ImportEntryGroupState.UploadState.Done });
            }

            // The end of input is sent with the first device's cache id only. The loop below shows
            // that it reaches the second device's job as well.
            type.GetMethod("SetAllInputRecieved").Invoke(data, new object[] { jobs[0].ImportEntryCacheID, 42 });

            foreach (var job in jobs)
            {
                var status = (ImportJobStatus)type.GetMethod("GetImportJobStatus").Invoke(data, new object[] { job });
                Assert.True(status.DocumentCreationComplete);
            }
        }
    }
}
