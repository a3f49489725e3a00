/*
 * Renders page thumbnails through GetThumbnailHandler.WriteThumbnailData and decodes the returned
 * PNG bytes with System.Drawing to check format, size and pixels. The call takes the repository,
 * the page number as text, the document id, and an optional width and height box. Page reads a
 * page's image dimensions from the page cache, to compare the result against them. ImportScan
 * gives each scanned TIFF its own document by creating an empty one, uploading the bytes and
 * waiting for the import. One fact instead goes through ProcessRequest with a JSON body that lacks
 * a key. Another reuses one handler instance for a sized call and then an unsized one.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobile.Operation;
using Xunit;
using OpenOption = Obnevio.WebAccessMobileCommon.Util.OpenOption;

namespace Obnevio.Tests.Jobs
{
    // Page thumbnails, through GetThumbnailHandler's rendering as its ProcessRequest calls it.
    [Collection("Repository")]
    public class ThumbnailTests
    {
        private const string Repo = LoggedInSession.RepositoryName;

        private static PageInfo Page(LoggedInSession login, int documentId, int pageNumber) =>
            login.Repository.PageCache.GetPages(login.Repository, documentId, OpenOption.UseCached).GetPage(pageNumber);

        [Fact]
        public void Thumbnail_IsThePageAsPngScaledIntoTheAskedBox()
        {
            using (var login = new LoggedInSession())
            {
                PageInfo page = Page(login, 5, 1);

                byte[] png = new GetThumbnailHandler().WriteThumbnailData(login.Context, Repo, "1", 5, 0, 120, 120);

                using (var image = new Bitmap(new MemoryStream(png)))
                {
                    Assert.Equal(ImageFormat.Png, image.RawFormat);
                    // The longer side fills the 120-pixel box.
                    Assert.Equal(120, Math.Max(image.Width, image.Height));
                    // Both sides are multiplied out to check the aspect ratio without division:
                    // the width may differ from the exact scaled width by at most one pixel. For a
                    // 2550 by 3300 page, height 120 and width 93 give 93*3300 - 120*2550 = 900,
                    // which is inside ±3300.
                    Assert.InRange(image.Width * page.ImageHeight - image.Height * page.ImageWidth, -page.ImageHeight, page.ImageHeight);
                }
            }
        }

        [Fact]
        public void Thumbnail_OfAScannedBlackAndWhiteTiffPageIsThePage()
        {
            using (var login = new LoggedInSession())
            {
                // A 1-bit CCITT group 4 TIFF as scanners write it, with no SamplesPerPixel tag: 16 x 8 pixels, the left half black.
                int docId = ImportScan(login, "SUkqABAAAAAmov///gAgAgwAAAEDAAEAAAAQAAAAAQEDAAEAAAAIAAAAAgEDAAEAAAABAAAAAwEDAAEAAAAEAAAABgEDAAEAAAAAAAAACgEDAAEAAAABAAAAEQEEAAEAAAAIAAAAEgEDAAEAAAABAAAAFgEDAAEAAAAIAAAAFwEEAAEAAAAIAAAAHAEDAAEAAAABAAAAKQEDAAIAAAAAAAEAAAAAAA==");

                // The 8 by 8 box scales the 16 by 8 page by one half.
                byte[] png = new GetThumbnailHandler().WriteThumbnailData(login.Context, Repo, "1", docId, 0, 8, 8);

                using (var image = new Bitmap(new MemoryStream(png)))
                {
                    // 16 by 8 halved is 8 by 4, so the aspect is kept.
                    Assert.Equal(new Size(8, 4), image.Size);
                    // Pixel column 1 lies in the black left half and column 6 in the white right
                    // half.
                    Assert.Equal(Color.Black.ToArgb(), image.GetPixel(1, 2).ToArgb());
                    Assert.Equal(Color.White.ToArgb(), image.GetPixel(6, 2).ToArgb());
                }
            }
        }

        [Fact]
        public void Thumbnail_OfPageTwoOfATwoPageScanIsPageTwo()
        {
            using (var login = new LoggedInSession())
            {
                // Two 1-bit group 4 pages of 16 x 8 pixels without SamplesPerPixel: page 1 black on the left, page 2 on the right.
                int docId = ImportScan(login, "SUkqABAAAAAzF//wAQAQAAkAAAEDAAEAAAAQAAAAAQEDAAEAAAAIAAAAAgEDAAEAAAABAAAAAwEDAAEAAAAEAAAABgEDAAEAAAABAAAAEQEEAAEAAAAIAAAAFgEDAAEAAAAIAAAAFwEEAAEAAAAHAAAAHAEDAAEAAAABAAAAoAAAAAAAAAAAAAAAAAAAAAAASUkqABAAAAAmov///gAgAgkAAAEDAAEAAAAQAAAAAQEDAAEAAAAIAAAAAgEDAAEAAAABAAAAAwEDAAEAAAAEAAAABgEDAAEAAAABAAAAEQEEAAEAAACYAAAAFgEDAAEAAAAIAAAAFwEEAAEAAAAIAAAAHAEDAAEAAAABAAAAAAAAAAAAAAAAAAAAAAAAAAAA");

                // The two-page TIFF must import as two pages before page 2 can be asked for.
                Assert.Equal(2, new DocumentHandler().GetAllPagesInfo(Repo, docId).Count);
                // Page "2" is requested, so its pattern, the mirror of page 1's, must show.
                using (var image = new Bitmap(new MemoryStream(new GetThumbnailHandler().WriteThumbnailData(login.Context, Repo, "2", docId, 0, 8, 8))))
                {
                    Assert.Equal(Color.White.ToArgb(), image.GetPixel(1, 2).ToArgb());
                    Assert.Equal(Color.Black.ToArgb(), image.GetPixel(6, 2).ToArgb());
                }
            }
        }

        private static int ImportScan(LoggedInSession login, string base64Tiff)
        {
            var handler = new DocumentHandler();
            // A fresh Guid's first six hex digits keep each run's document name distinct.
            int docId = handler.CreateEmptyDocument(Repo, "Scan " + Guid.NewGuid().ToString("N").Substring(0, 6), 4, "DEFAULT", false, true).DocumentId;
            // The upload returns a token, which the import below names to find the uploaded file.
            string token = UploadAndImportTests.Upload(login, "scan.tif", Convert.FromBase64String(base64Tiff), docId);
            // Text generation is off, so the import only brings in the page images.
            var status = UploadAndImportTests.WaitFor(handler.SaveDocumentAsync(Repo, new ImportEdocParameters { DocumentId = docId, TempFileToken = token, GenerateTexts = false }));
            // The import's error text is the assertion message, so a failed import shows why.
            Assert.True(string.IsNullOrEmpty(status.Error), status.Error);
            return docId;
        }

        [Fact]
        public void Thumbnail_WithAKeyMissingIsAnEmptyPng()
        {
            using (var login = new LoggedInSession())
            {
                // Every key but pageNum.
                System.Web.HttpContext context = PostedRequest.Start(login, "HttpHandlers/GetThumbnailHandler.ashx", verb: "POST", contentType: "application/json",
                    body: PostedRequest.Json("{\"args\":{\"repository\":\"" + Repo + "\",\"docID\":5,\"w\":120,\"h\":120}}"));

                // The body lacks pageNum, so the handler has no page to render.
                new GetThumbnailHandler().ProcessRequest(context);

                Assert.Equal("image/png", context.Response.ContentType);
                // A missing key still yields the PNG content type, but with no bytes written.
                Assert.Empty(PostedRequest.OutputBytes(context));
            }
        }

        [Fact]
        public void Thumbnail_WithoutASizeIsThePageImageItself()
        {
            using (var login = new LoggedInSession())
            {
                PageInfo page = Page(login, 5, 1);
                var handler = new GetThumbnailHandler();
                // A sized call on the same instance first, so the unsized call below shows that an
                // earlier box is not carried over.
                handler.WriteThumbnailData(login.Context, Repo, "1", 5, 0, 120, 120); // the handler is reused (IsReusable)

                // With no box given, the thumbnail is the page image at full size.
                byte[] png = handler.WriteThumbnailData(login.Context, Repo, "1", 5, 0);

                using (var image = new Bitmap(new MemoryStream(png)))
                {
                    Assert.Equal(new Size(page.ImageWidth, page.ImageHeight), image.Size);
                }
            }
        }

        [Fact]
        public void Thumbnail_OfATurnedPageIsTurned()
        {
            using (var login = new LoggedInSession())
            {
                var handler = new GetThumbnailHandler();
                // A new document keeps the rotation from touching pages that other tests read.
                int id = EditPagesTests.NewDocument(login, "A page to turn");
                Size before;
                using (var image = new Bitmap(new MemoryStream(handler.WriteThumbnailData(login.Context, Repo, "1", id, 0, 120, 120))))
                {
                    before = image.Size;
                }

                // Page 1 is turned by 90 degrees.
                new DocumentHandler().RotatePage(Repo, id, 1, 90);

                using (var image = new Bitmap(new MemoryStream(handler.WriteThumbnailData(login.Context, Repo, "1", id, 0, 120, 120))))
                {
                    // A square page would look the same turned, so it must not be square for the
                    // check to mean anything.
                    Assert.NotEqual(before.Width, before.Height);
                    // A 90-degree turn swaps width and height within the same 120 box.
                    Assert.Equal(new Size(before.Height, before.Width), image.Size);
                }
            }
        }
    }
}
