/*
 * Uploads files to UploadHandler, which answers with tokens, and saves them into documents in one
 * of two ways. One is an asynchronous task polled through WaitFor; the other is an import context
 * that the test drives step by step. Upload reads the token from the handler's JSON reply.
 * SaveDocumentAsync or SaveImageAsync turns that token into a task token, and WaitFor polls
 * TaskHandler until progress reaches 100, an error appears or the polls run out. Other tests call
 * WAMUploadManager directly to check replacing and appending file contents, multipart parsing and
 * the upload record in the log. After each in-process request, HttpContext.Current is set back to
 * the session's context before further handler calls.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobile.HTTPHandlers;
using Obnevio.WebAccessMobile.Operation;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Util;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // A file is uploaded (a token for it comes back), then saved into a document as its
    // electronic file by a task whose progress the client polls.
    [Collection("Repository")]
    public class UploadAndImportTests
    {
        private const string Repo = LoggedInSession.RepositoryName;

        /// <summary>Uploads the file as the client does; gives the token the handler answers with.</summary>
        internal static string Upload(LoggedInSession login, string fileName, byte[] data, int docId)
        {
            string contentType;
            // Multipart builds the body and gives back the content type carrying its boundary,
            // which must match the body.
            byte[] body = PostedRequest.Multipart(fileName, data, out contentType);
            var context = PostedRequest.Start(login, "HttpHandlers/UploadHandler.ashx", "repository=" + Repo + "&docId=" + docId, "POST", contentType, body);
            new UploadHandler().ProcessRequest(context);
            // Single requires exactly one file entry in the reply for the one file sent.
            JToken file = JObject.Parse(PostedRequest.Output(context))["d"].Single();
            Assert.Equal(fileName, (string)file["FileName"]);
            // Restores HttpContext.Current to the session's context, so calls made after the
            // handler run against the session.
            HttpContextOf(login);
            return (string)file["Token"];
        }

        private static void HttpContextOf(LoggedInSession login) => System.Web.HttpContext.Current = login.Context;

        /// <summary>
        /// Asks the listing for the one entry. Only the presence of the Locked key in its row is
        /// checked, not the key's value.
        /// </summary>
        internal static bool Locked(int entryId) =>
            ((System.Collections.IEnumerable)new ListingHandler().GetEntryInfo(Repo, new[] { entryId })["rows"])
                .Cast<System.Collections.Generic.IDictionary<string, object>>().Single().ContainsKey("Locked");

        internal static TaskHandler.WAMAsyncOpStatusForClient WaitFor(string token)
        {
            TaskHandler.WAMAsyncOpStatusForClient status = null;
            // Stops once progress reaches 100, an error is reported, or 100 polls have run, about
            // ten seconds of sleeps. status is null before the first poll, which the null checks
            // allow for. The loop can return a status still below 100 when the polls run out, and
            // the callers' asserts then fail.
            for (int i = 0; i < 100 && (status == null || status.Progress < 100) && string.IsNullOrEmpty(status?.Error); i++)
            {
                System.Threading.Thread.Sleep(100);
                // Single expects exactly one status back for the one token asked for.
                status = new TaskHandler().GetProgresses(Repo, new[] { token }).Single();
            }
            return status;
        }

        [Fact]
        public void UploadedFile_IsSavedIntoADocumentByATask()
        {
            using (var login = new LoggedInSession())
            {
                // A Guid in the text makes each run's file different.
                byte[] data = Encoding.UTF8.GetBytes(@"{\rtf1 Memo uploaded " + Guid.NewGuid() + "}");
                var handler = new DocumentHandler();
                // A six-character random suffix keeps document names distinct across runs.
                int docId = handler.CreateEmptyDocument(Repo, "Upload " + Guid.NewGuid().ToString("N").Substring(0, 6), 4, "DEFAULT", false, true).DocumentId;
                // The upload for a document locks it until the save is done.
                string token = Upload(login, "memo.rtf", data, docId);
                Assert.True(Locked(docId));

                string task = handler.SaveDocumentAsync(Repo, new ImportEdocParameters { DocumentId = docId, TempFileToken = token, GenerateTexts = false });
                var status = WaitFor(task);

                Assert.True(string.IsNullOrEmpty(status.Error), status.Error);
                Assert.Equal(100, status.Progress);
                // The stored size must equal the uploaded byte count. It comes back as an object
                // and is converted to long for the comparison.
                Assert.Equal((long)data.Length, Convert.ToInt64(handler.GetEdocInfo(Repo, docId)["size"]));
                // The lock taken by the upload is gone once the task has finished.
                Assert.False(Locked(docId));
            }
        }

        [Fact]
        public void UploadedImage_ThatCannotBeReadAsPages_FailsTheTask()
        {
            using (var login = new LoggedInSession())
            {
                var handler = new DocumentHandler();
                int docId = handler.CreateEmptyDocument(Repo, "Scan " + Guid.NewGuid().ToString("N").Substring(0, 6), 4, "DEFAULT", false, true).DocumentId;
                // Plain text under a .png name: Upload still asserts a normal reply, so only the
                // save task can fail on it.
                string token = Upload(login, "scan.png", Encoding.UTF8.GetBytes("no image"), docId);

                var status = WaitFor(handler.SaveDocumentAsync(Repo, new ImportEdocParameters { DocumentId = docId, TempFileToken = token, GenerateTexts = false }));

                // Only the error is checked; progress is not asserted here.
                Assert.False(string.IsNullOrEmpty(status.Error));
            }
        }

        [Fact]
        public void Upload_OfTwoFilesUnderOneFieldName_StoresEach()
        {
            using (var login = new LoggedInSession())
            {
                // A hand-written body with boundary "two" and two parts under the same field name
                // "file"; this upload sends no docId.
                string body = "--two\r\nContent-Disposition: form-data; name=\"file\"; filename=\"a.txt\"\r\n\r\nfirst\r\n" +
                    "--two\r\nContent-Disposition: form-data; name=\"file\"; filename=\"b.txt\"\r\n\r\nsecond\r\n--two--\r\n";
                var context = PostedRequest.Start(login, "HttpHandlers/UploadHandler.ashx", "repository=" + Repo, "POST", "multipart/form-data; boundary=two", Encoding.UTF8.GetBytes(body));
                new UploadHandler().ProcessRequest(context);
                JToken[] files = JObject.Parse(PostedRequest.Output(context))["d"].ToArray();
                HttpContextOf(login);

                // The reply lists the files in the order their parts appear in the body.
                Assert.Equal(new[] { "a.txt", "b.txt" }, files.Select(f => (string)f["FileName"]));
                // Each token's stored file is read from disk, showing that the two parts were
                // stored separately rather than merged or overwritten.
                Assert.Equal(new[] { "first", "second" },
                    files.Select(f => System.IO.File.ReadAllText(WAMUploadManager.GetFilePath(Token.Parse((string)f["Token"])))));
            }
        }

        // Contents set again for a token replace its file; an append to the file keeps it.
        [Fact]
        public void StoredContents_SetAgainForAToken_ReplaceItsFile()
        {
            using (var login = new LoggedInSession())
            {
                // A new token with no file yet; the loop sets its contents twice, each time from a
                // separate temporary file.
                var content = new WAMUploadManager.UploadFileEntryInfo { Token = Token.NewToken(), mimeType = "text/plain" };
                foreach (string text in new[] { "first", "second" })
                {
                    string path = TempFileManager.GetLocalTempFilePath();
                    System.IO.File.WriteAllText(path, text);
                    WAMUploadManager.SetFileContents(content, path);
                }
                Assert.Equal("second", System.IO.File.ReadAllText(WAMUploadManager.GetLocalFile(content)));

                // A null token starts a new file and returns its token; writing with that token
                // again appends, giving "abcd".
                Token appended = WAMUploadManager.WriteFile(null, Encoding.ASCII.GetBytes("ab"));
                WAMUploadManager.WriteFile(appended, Encoding.ASCII.GetBytes("cd"));
                Assert.Equal("abcd", System.IO.File.ReadAllText(WAMUploadManager.GetFilePath(appended)));
            }
        }

        // An upload is recorded in the log database, from which a restart loads it again.
        [Fact]
        public void Upload_IsRecordedForARestart()
        {
            using (var login = new LoggedInSession())
            {
                // Put is given a null session id, yet the record must show the session's id, so
                // that value is taken from the current context.
                Token token = WAMUploadManager.Put(new System.IO.MemoryStream(Encoding.ASCII.GetBytes("kept")), "kept.txt", null, "text/plain");
                // Single fails if the log holds no record, or more than one, for this token.
                var record = WAMLogger.GetUploadList().Single(f => token.Equals(f.Token));
                Assert.Equal("kept.txt", record.fileName);
                Assert.Equal(login.Context.Session.SessionID, record.sessionId);
            }
        }

        /// <summary>An import context as the client drives it: properties, the electronic file (raw body), save.</summary>
        private static CreateDocumentStatus SaveThroughImportContext(LoggedInSession login, CreateDocumentParameters props, string extension, byte[] data, CreateEdocParameters edoc = null)
        {
            var handler = new DocumentHandler();
            // The context token from this call ties the later steps together: properties, optional
            // edoc settings, the posted file and the save.
            string token = handler.CreateImportContext(Repo).Token;
            handler.SetDocumentProperties(Repo, token, props);
            if (edoc != null)
            {
                handler.SetEdocProperties(Repo, token, edoc);
            }
            // The file goes as the raw POST body, with the context token in o and, when given, the
            // extension in e; a null extension leaves e out.
            var attach = PostedRequest.Start(login, "HttpHandlers/DocumentHandler.ashx/AttachElectronicFile", "repository=" + Repo + "&o=" + token + (extension == null ? "" : "&e=" + extension),
                "POST", "application/octet-stream", data);
            // A new DocumentHandler takes the file while the earlier one performs the save, so the
            // context is found by its token and not through handler instance state.
            new DocumentHandler().ProcessRequest(attach);
            HttpContextOf(login);
            return handler.SaveDocument(Repo, token);
        }

        [Fact]
        public void ImportContext_MakesTheDocumentInTheVolumeItsFolderTakesFromItsParent()
        {
            using (var login = new LoggedInSession())
            {
                // Creates a new folder under entry 4; its id is read from the result's "ID" field.
                int folder = (int)new EntryHandler().CreateNewFolder(Repo, 4, "Context " + Guid.NewGuid().ToString("N").Substring(0, 6), false)["ID"];
                // The volume is passed as "ignored". The saved volume is expected to match the one
                // seeded on entry 1, and VolumeFailure to stay false.
                var saved = SaveThroughImportContext(login, new CreateDocumentParameters { Name = "Ctx doc", ParentId = folder, Volume = "ignored" },
                    "txt", Encoding.UTF8.GetBytes("Made through an import context"));

                Assert.False(saved.VolumeFailure);
                Assert.Equal((string)Seed.Entry(1).Attribute("volume"), saved.Volume);
                Assert.Equal(folder, saved.ParentFolderId);
                var document = (Obnevio.RepositoryAccess.DocumentInfo)Obnevio.RepositoryAccess.Entry.GetEntryInfo(saved.DocumentId, login.Repository.Session);
                Assert.Equal(1, document.PageCount);
                // The plain text file becomes a single page whose text part, trimmed, is the
                // file's text.
                Assert.Equal("Made through an import context", document.GetPageInfo(1).ReadTextPagePart().ReadToEnd().Trim());
            }
        }

        // A PDF becomes pages with their text, and is kept as the electronic document.
        [Fact]
        public void ImportContext_KeepsAnImportedPdfAsTheElectronicDocument()
        {
            using (var login = new LoggedInSession())
            {
                var builder = new PdfDocumentBuilder();
                // PdfPig writes a one-page A4 PDF with one line of Helvetica text at 25,700,
                // giving the import real text to extract.
                builder.AddPage(PageSize.A4).AddText("PDF page", 12, new PdfPoint(25, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
                byte[] pdf = builder.Build();

                int id = SaveThroughImportContext(login, new CreateDocumentParameters { Name = "Ctx pdf " + Guid.NewGuid().ToString("N").Substring(0, 6), ParentId = 4, Volume = "DEFAULT" }, "pdf", pdf).DocumentId;

                var document = (Obnevio.RepositoryAccess.DocumentInfo)Obnevio.RepositoryAccess.Entry.GetEntryInfo(id, login.Repository.Session);
                Assert.Equal("PDF page", document.GetPageInfo(1).ReadTextPagePart().ReadToEnd().Trim());
                Assert.Equal("pdf", document.Extension);
                // The whole PDF is kept as the electronic file: its size equals the built byte
                // count, and the extension stays pdf.
                Assert.Equal((long)pdf.Length, Convert.ToInt64(new DocumentHandler().GetEdocInfo(Repo, id)["size"]));
            }
        }

        // A file sent without its extension is kept as the electronic document.
        [Fact]
        public void ImportContext_KeepsAFileSentWithoutAnExtension()
        {
            using (var login = new LoggedInSession())
            {
                byte[] data = Encoding.UTF8.GetBytes("Sent without an extension " + Guid.NewGuid());
                // No extension is sent and image and text generation are both off, so the save has
                // only the raw file to keep.
                var saved = SaveThroughImportContext(login, new CreateDocumentParameters { Name = "Ctx plain " + Guid.NewGuid().ToString("N").Substring(0, 6), ParentId = 4, Volume = "DEFAULT" },
                    null, data, new CreateEdocParameters { GenerateImages = false, GenerateTexts = false });

                Assert.NotEqual(0, saved.DocumentId);
                Assert.Equal((long)data.Length, Convert.ToInt64(new DocumentHandler().GetEdocInfo(Repo, saved.DocumentId)["size"]));
            }
        }

        // A new version that cannot be imported (a wrong PDF password) leaves the versioned document.
        [Fact]
        public void ImportContext_NewVersionWithAWrongPdfPassword_KeepsTheVersionedDocument()
        {
            using (var login = new LoggedInSession())
            {
                var entries = new EntryHandler();
                string name = MoveCopyDeleteTests.NewName("Contract");
                // The document is created in the shared work folder and then put under version
                // control, so a save with NewVersion and the same name targets it.
                int docId = (int)entries.CreateNewDocument(Repo, MoveCopyDeleteTests.WorkFolder, name, false, 1, false)["ID"];
                Assert.True(entries.PutUnderVersionControl(Repo, docId));
                byte[] pdf;
                // PdfSharp writes an empty one-page PDF protected by the user password "right",
                // and the import is then given "wrong".
                using (var document = new PdfSharp.Pdf.PdfDocument())
                using (var stream = new System.IO.MemoryStream())
                {
                    document.AddPage();
                    document.SecuritySettings.UserPassword = "right";
                    document.Save(stream);
                    pdf = stream.ToArray();
                }

                // The save must throw. Afterwards the name is still listed in the folder and the
                // document is unlocked, so the failed version left the original in place.
                Assert.ThrowsAny<Exception>(() => SaveThroughImportContext(login, new CreateDocumentParameters { Name = name, ParentId = MoveCopyDeleteTests.WorkFolder, Volume = "DEFAULT", NewVersion = true },
                    "pdf", pdf, new CreateEdocParameters { GenerateImages = true, GenerateTexts = true, PdfPassword = "wrong" }));
                // Reset here because the throw may have skipped the helper's own reset.
                HttpContextOf(login);

                Assert.Contains(name, MoveCopyDeleteTests.Names(MoveCopyDeleteTests.WorkFolder));
                Assert.False(Locked(docId));
            }
        }

        [Fact]
        public void UploadedImage_SavedAsPages_IsRefusedByTheLicenceOnTheTask()
        {
            using (var login = new LoggedInSession())
            {
                byte[] png;
                // A blank 40 by 30 image encoded as a valid PNG, so a failure cannot come from
                // unreadable data.
                using (var bitmap = new System.Drawing.Bitmap(40, 30))
                using (var stream = new System.IO.MemoryStream())
                {
                    bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    png = stream.ToArray();
                }
                var handler = new DocumentHandler();
                int docId = handler.CreateEmptyDocument(Repo, "Scan " + Guid.NewGuid().ToString("N").Substring(0, 6), 4, "DEFAULT", false, true).DocumentId;
                string token = Upload(login, "scan.png", png, docId);

                // TempFileTokens = { token } adds to the collection the parameters object already
                // holds, rather than assigning a new one.
                string task = handler.SaveImageAsync(Repo, new ImportImageParameters { DocumentId = docId, TempFileTokens = { token } });
                var status = WaitFor(task);

                // The image import reads the licence on its task; no licence can be verified here.
                var refusal = Assert.Throws<Obnevio.WebAccessMobileCommon.LicenseException>(() => Obnevio.WebAccessMobileCommon.License.GetLicense());
                // The task's error text must equal the message that GetLicense throws in this
                // environment.
                Assert.Equal(refusal.Message, status.Error);
                // The refused import added no pages and left the document unlocked.
                Assert.Empty(handler.GetAllPagesInfo(Repo, docId));
                Assert.False(Locked(docId));
            }
        }
    }
}
