/*
 * Runs the stamp, annotation-bitmap and attachment handlers in process and checks their replies.
 * Each test builds an HttpContext, calls ProcessRequest (or the page's load step) and reads back
 * the response bytes and content type. Helpers such as Preview, CommonStamp and Attachment each
 * wrap one handler, so most tests compare the output of two requests rather than fixed images. For
 * example, a stamp text holding a token must render byte for byte like the same text with the
 * value already written in. Each test opens a LoggedInSession and relies on seeded entries 5 and
 * 7. The Repository collection keeps xUnit from running these tests in parallel with others in
 * that collection.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.UI;
using Newtonsoft.Json.Linq;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobile.WebAccessMobile;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Imaging;
using Obnevio.WebAccessMobileCommon.Util;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // The images of stamps and attached files, through the handlers' ProcessRequest as the
    // server hands them a request.
    [Collection("Repository")]
    public class StampAndAttachmentImageTests
    {
        /// <summary>
        /// Every request names the repository that LoggedInSession opens, through the repository,
        /// db, r or repoName fields.
        /// </summary>
        private const string Repo = LoggedInSession.RepositoryName;

        /// <summary>
        /// Builds a POST whose body is the given JSON, the form from which the stamp and attachment
        /// handlers read their args object; the caller still has to run the handler on the returned
        /// context.
        /// </summary>
        private static HttpContext Post(LoggedInSession login, string page, string json)
        {
            HttpContext context = PostedRequest.Start(login, page, verb: "POST", contentType: "application/json", body: PostedRequest.Json(json));
            return context;
        }

        /// <summary>
        /// Sends a stamp preview request for document 5 with a fixed font and size 20, so two calls
        /// differ only in text and in the box string. The box string is appended verbatim and so
        /// must begin with "&amp;". The content type is asserted as BMP before the raw bytes are
        /// returned for comparison.
        /// </summary>
        private static byte[] Preview(LoggedInSession login, string text, string box = "")
        {
            HttpContext context = PostedRequest.Start(login, "HttpHandlers/CreateStampPreviewHandler.ashx",
                "text=" + HttpUtility.UrlEncode(text) + "&font=DejaVu+Sans&fontSize=20&documentId=5&db=" + Repo + box);
            new CreateStampPreviewHandler().ProcessRequest(context);
            Assert.Equal("image/bmp", context.Response.ContentType);
            return PostedRequest.OutputBytes(context);
        }

        [Fact]
        public void StampPreview_DrawsTheTextWithItsTokensReplacedForTheUser()
        {
            using (var login = new LoggedInSession())
            {
                // The token text and the literal user name are rendered separately, so equal bytes
                // prove the substitution without knowing any pixel values.
                byte[] withToken = Preview(login, "Seen by %(UserName)");
                byte[] written = Preview(login, "Seen by " + login.Repository.Session.UserName);

                using (var image = new Bitmap(new MemoryStream(withToken)))
                {
                    Assert.Equal(ImageFormat.Bmp, image.RawFormat);
                }
                Assert.Equal(written, withToken);
            }
        }

        [Fact]
        public void StampPreview_DrawsTheEntryTokensOfTheDocument()
        {
            using (var login = new LoggedInSession())
            {
                System.Xml.Linq.XElement document = Seed.Entry(5);
                // The expected text is built from the seeded entry's name and its parent's name
                // and id. The id 5 is written literally because Preview always sends documentId=5.
                string written = "Doc " + (string)document.Attribute("name") + " (5) in " + (string)document.Parent.Attribute("name") + " (" + (string)document.Parent.Attribute("id") + ")";

                Assert.Equal(Preview(login, written), Preview(login, "Doc %(Name) (%(Id)) in %(ParentName) (%(ParentId))"));
            }
        }

        [Fact]
        public void StampPreview_WithoutAFontSize_IsDrawnInTheDefaultSize()
        {
            using (var login = new LoggedInSession())
            {
                // This request leaves fontSize out and the next one sends 12, so equal bytes pin
                // the handler's default size at 12.
                HttpContext context = PostedRequest.Start(login, "HttpHandlers/CreateStampPreviewHandler.ashx", "text=RECEIVED&font=DejaVu+Sans&documentId=5&db=" + Repo);
                new CreateStampPreviewHandler().ProcessRequest(context);
                byte[] unsized = PostedRequest.OutputBytes(context);
                context = PostedRequest.Start(login, "HttpHandlers/CreateStampPreviewHandler.ashx", "text=RECEIVED&font=DejaVu+Sans&fontSize=12&documentId=5&db=" + Repo);
                new CreateStampPreviewHandler().ProcessRequest(context);

                // Checked first because two empty outputs would also compare equal.
                Assert.NotEmpty(unsized);
                Assert.Equal(PostedRequest.OutputBytes(context), unsized);
            }
        }

        [Fact]
        public void StampPreview_LargerThanItsBoxIsCutToTheBox()
        {
            using (var login = new LoggedInSession())
            using (var whole = new Bitmap(new MemoryStream(Preview(login, "RECEIVED"))))
            using (var cut = new Bitmap(new MemoryStream(Preview(login, "RECEIVED", "&previewWidth=40&previewHeight=10"))))
            {
                // Guards the premise: unless the uncut preview is larger than 40 by 10, the second
                // assertion would show no cutting.
                Assert.True(whole.Width > 40 && whole.Height > 10);
                Assert.Equal(new Size(40, 10), cut.Size);
            }
        }

        [Fact]
        public void StampPreview_PaddingAndBorderBeyondTheLimitAreDrawnAtTheLimit()
        {
            using (var login = new LoggedInSession())
            using (var limit = new Bitmap(new MemoryStream(Preview(login, "RECEIVED", "&paddingX=300&paddingY=300&borderSize=300"))))
            using (var beyond = new Bitmap(new MemoryStream(Preview(login, "RECEIVED", "&paddingX=1000&paddingY=1000&borderSize=1000"))))
            {
                // Only the sizes are compared. If both requests are held to 300, they give equal
                // sizes; drawing 1000 as asked would make the second image larger.
                Assert.Equal(limit.Size, beyond.Size);
            }
        }

        /// <summary>The common stamp's image as the client asks for it.</summary>
        private static HttpContext CommonStamp(LoggedInSession login, string id, int colour)
        {
            // The args JSON is built by concatenation, with id inserted inside quotes and colour
            // as a bare number, so id must not contain a quote. Rotation, AnnotationId and Version
            // are sent empty, and the document is always 5.
            HttpContext context = Post(login, "HttpHandlers/StampImageHandler.ashx", "{\"args\":{\"repository\":\"" + Repo + "\",\"Id\":\"" + id +
                "\",\"IsCommon\":true,\"Color\":" + colour + ",\"Rotation\":\"\",\"DocumentId\":\"5\",\"AnnotationId\":\"\",\"Version\":\"\"}}");
            new StampImageHandler().ProcessRequest(context);
            return context;
        }

        [Fact]
        public void CommonStamp_IsItsImageDrawnInTheRequestedColour()
        {
            using (var login = new LoggedInSession())
            {
                HttpContext context = CommonStamp(login, "1", 16711680);

                Assert.Equal("image/png", context.Response.ContentType);
                using (var stamp = new Bitmap(new MemoryStream(PostedRequest.OutputBytes(context))))
                {
                    var colours = new System.Collections.Generic.HashSet<int>();
                    // Every distinct ARGB value is collected, so the check does not depend on
                    // where the stamp's strokes fall.
                    for (int y = 0; y < stamp.Height; y++)
                        for (int x = 0; x < stamp.Width; x++)
                            colours.Add(stamp.GetPixel(x, y).ToArgb());
                    // The colour's low byte is its red: 0xFF0000 draws the black of the stamp in blue.
                    Assert.Contains(Color.Blue.ToArgb(), colours);
                    // The absence of black shows the recolouring replaced the stamp's own black
                    // instead of drawing beside it.
                    Assert.DoesNotContain(Color.Black.ToArgb(), colours);
                }
            }
        }

        [Fact]
        public void CommonStamp_InTheListOfAllStampsIsAThumbnail()
        {
            using (var login = new LoggedInSession())
            {
                // The same args as CommonStamp with colour 0, plus lv and all set to "1", which
                // turn the reply into the listing's thumbnail.
                HttpContext context = Post(login, "HttpHandlers/StampImageHandler.ashx", "{\"args\":{\"repository\":\"" + Repo +
                    "\",\"Id\":\"1\",\"IsCommon\":true,\"Color\":0,\"Rotation\":\"\",\"DocumentId\":\"5\",\"AnnotationId\":\"\",\"Version\":\"\",\"lv\":\"1\",\"all\":\"1\"}}");
                new StampImageHandler().ProcessRequest(context);

                // The thumbnail comes back as BMP, while the full stamp is PNG.
                Assert.Equal("image/bmp", context.Response.ContentType);
                using (var whole = new Bitmap(new MemoryStream(PostedRequest.OutputBytes(CommonStamp(login, "1", 0)))))
                using (var stamp = new Bitmap(new MemoryStream(PostedRequest.OutputBytes(context))))
                {
                    // The stamp is larger than the list's cells; its longer side is cut to 30.
                    Assert.True(whole.Width > 30 || whole.Height > 30);
                    // Only the longer side is pinned at 30; the shorter side is not checked.
                    Assert.Equal(30, Math.Max(stamp.Width, stamp.Height));
                }
            }
        }

        [Fact]
        public void Stamp_ThatIsNotThereIsAnEmptyReply()
        {
            using (var login = new LoggedInSession())
            {
                // Id 999 is not a seeded stamp; the handler answers with no bytes at all.
                Assert.Empty(PostedRequest.OutputBytes(CommonStamp(login, "999", 0)));
            }
        }

        [Fact]
        public void RecentStamp_AsTheClientSendsItIsListedFirst()
        {
            using (var login = new LoggedInSession())
            {
                // The stamp id carries a "C:" prefix before the number 2. The reply's "d" field
                // holds the method's boolean result in the ASP.NET AJAX JSON wrapper.
                JObject reply = PostedRequest.Call(login, new AnnotationHandler(), "HttpHandlers/AnnotationHandler.ashx/UpdateRecentStamps", "{\"repoName\":\"" + Repo + "\",\"id\":\"C:2\",\"color\":255}");

                Assert.True((bool)reply["d"], reply.ToString());
                // The listing is read through a fresh handler, so the order seen here comes from
                // stored state.
                Assert.Equal(2, new AnnotationHandler().GetStampListing(Repo).RecentStamps.First().StampID);
            }
        }

        [Fact]
        public void RecentStamp_KeepsTheColourTheListingGaveTheClient()
        {
            using (var login = new LoggedInSession())
            {
                // 0x0080FF: red 255, green 128, blue 0, as the listing packs it.
                JObject reply = PostedRequest.Call(login, new AnnotationHandler(), "HttpHandlers/AnnotationHandler.ashx/UpdateRecentStamps", "{\"repoName\":\"" + Repo + "\",\"id\":\"C:2\",\"color\":33023}");

                Assert.True((bool)reply["d"], reply.ToString());
                // The packed value must come back unchanged; any reordering of its bytes on the
                // way in or out would fail this.
                Assert.Equal(33023, new AnnotationHandler().GetStampListing(Repo).RecentStamps.First().Color);
            }
        }

        /// <summary>A white PNG of the size with what the test draws on it.</summary>
        internal static byte[] Png(int width, int height, Action<Graphics> draw)
        {
            // Clears to white before the callback draws, so untouched pixels have a known colour
            // that tests can check against. The Graphics is disposed before Save, so the drawing
            // is complete in the bitmap before it is encoded.
            using (var image = new Bitmap(width, height))
            using (var png = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(image))
                {
                    g.Clear(Color.White);
                    draw(g);
                }
                image.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        // The page's load step, as Page.ProcessRequest runs it with the request (the rest of the
        // page life cycle needs a web host).
        private sealed class BitmapAnnotationPage : BitmapAnnotation
        {
            public void Load(HttpContext context)
            {
                // Page.SetContext is non-public, so reflection hands the page the test's context,
                // as ProcessRequest would. The page's Request and Response then refer to that
                // context when OnLoad runs.
                typeof(Page).GetMethod("SetContext", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, new object[] { context });
                OnLoad(EventArgs.Empty);
            }
        }

        [Fact]
        public void BitmapAnnotation_IsTheAnnotationsImageAsPng()
        {
            using (var login = new LoggedInSession())
            using (var seeded = new Bitmap(new MemoryStream(Convert.FromBase64String(Seed.Entry(7).Element("bitmap").Value))))
            {
                // HttpContext.Current is set to the session's context before the page is created.
                // The request itself reaches the page only through Load.
                HttpContext.Current = login.Context;
                var page = new BitmapAnnotationPage();
                // The query names the repository, document 7, and the page and id taken from the
                // seeded bitmap element.
                HttpContext context = PostedRequest.Start(login, "WebAccessMobile/BitmapAnnotation.aspx",
                    "r=" + Repo + "&d=7&p=" + (string)Seed.Entry(7).Element("bitmap").Attribute("page") + "&i=" + (string)Seed.Entry(7).Element("bitmap").Attribute("id"));

                page.Load(context);

                Assert.Equal("image/png", context.Response.ContentType);
                using (var image = new Bitmap(new MemoryStream(PostedRequest.OutputBytes(context))))
                {
                    Assert.Equal(ImageFormat.Png, image.RawFormat);
                    Assert.Equal(seeded.Size, image.Size);
                    // With the sizes already equal, only the top row is compared pixel by pixel.
                    for (int x = 0; x < seeded.Width; x++)
                    {
                        Assert.Equal(seeded.GetPixel(x, 0).ToArgb(), image.GetPixel(x, 0).ToArgb());
                    }
                }
            }
        }

        [Fact]
        public void BitmapAnnotationByToken_IsTheStoredImageTurnedAsAsked()
        {
            using (var login = new LoggedInSession())
            {
                // A 60 by 20 white image with a black band 10 pixels wide down its left edge.
                byte[] png = Png(60, 20, g => g.FillRectangle(Brushes.Black, 0, 0, 10, 20));
                // Put stores the PNG under the session id and returns a token. The page is then
                // asked by token and rotation alone, with no repository or document.
                string token = WAMUploadManager.Put(png, "annotation_bitmap", login.SessionId, "image/png").ToString();
                HttpContext.Current = login.Context;
                var page = new BitmapAnnotationPage();
                HttpContext context = PostedRequest.Start(login, "WebAccessMobile/BitmapAnnotation.aspx", "token=" + HttpUtility.UrlEncode(token) + "&ro=90");

                page.Load(context);

                Assert.Equal("image/png", context.Response.ContentType);
                using (var turned = new Bitmap(new MemoryStream(PostedRequest.OutputBytes(context))))
                {
                    // A turn of 90 swaps the sides: 60 by 20 becomes 20 by 60.
                    Assert.Equal(new Size(20, 60), turned.Size);
                    // The black band on the left is at the top once turned a quarter clockwise.
                    Assert.Equal(Color.Black.ToArgb(), turned.GetPixel(10, 5).ToArgb());
                    // Near the bottom the pixel stays white. A quarter turn anticlockwise would
                    // have moved the band there, so this tells the direction.
                    Assert.Equal(Color.White.ToArgb(), turned.GetPixel(10, 55).ToArgb());
                }
            }
        }

        // Document 7 holds a file attached to its first page.
        private static readonly System.Xml.Linq.XElement Attached = Seed.Entry(7).Element("attachment");

        /// <summary>
        /// Posts the given args after the repository field and runs the attachment handler. login
        /// defaults to null, so a request by token can be made with no session passed.
        /// </summary>
        private static HttpContext Attachment(string args, LoggedInSession login = null)
        {
            HttpContext context = Post(login, "HttpHandlers/GetAttachmentFileHandler.ashx", "{\"args\":{\"repository\":\"" + Repo + "\"," + args + "}}");
            new GetAttachmentFileHandler().ProcessRequest(context);
            return context;
        }

        /// <summary>
        /// Looks up, through the session's page cache, the id of the page in document 7 that the
        /// seeded attachment sits on. The handlers take this id as a string.
        /// </summary>
        private static string PageId(LoggedInSession login) =>
            login.Repository.PageCache.GetPages(login.Repository, 7, OpenOption.UseCached).GetPage((int)Attached.Attribute("page")).PageId.ToString();

        [Fact]
        public void Annotations_OfTheMemoAreListedAsTheirOwnKinds()
        {
            using (new LoggedInSession())
            {
                // The dictionary is keyed by annotation id, so a repeated id would make
                // ToDictionary throw. Both the attachment and the bitmap are expected on the
                // attachment's page.
                var listed = new AnnotationHandler().GetAnnotations(Repo, 7, 0, (int)Attached.Attribute("page")).Annotations.ToDictionary(a => a.ID, a => a.Type);

                Assert.Equal((int)Obnevio.RepositoryAccess.AnnotationType.Attachment, listed[(int)Attached.Attribute("id")]);
                Assert.Equal((int)Obnevio.RepositoryAccess.AnnotationType.Bitmap, listed[(int)Seed.Entry(7).Element("bitmap").Attribute("id")]);
            }
        }

        [Fact]
        public void AttachmentByToken_IsTheAttachedFileOnce_WithoutALogIn()
        {
            string token;
            using (var login = new LoggedInSession())
            {
                // The token is obtained inside a session, and that session is disposed before the
                // token is used.
                token = (string)new AnnotationHandler().GetAttachmentFileToken(Repo, 7, PageId(login), (int)Attached.Attribute("id"))["Token"];
            }
            // mime is sent empty, so the content type asserted below comes from the stored
            // attachment. delete is "yes", and the second request shows its effect.
            string byToken = "\"filetoken\":\"" + token + "\",\"filename\":\"" + (string)Attached.Attribute("name") + "\",\"mime\":\"\",\"delete\":\"yes\"";

            HttpContext first = Attachment(byToken);
            // The attachment's bytes are compared as UTF-8 text against the seeded element's
            // value.
            Assert.Equal(Attached.Value, Encoding.UTF8.GetString(PostedRequest.OutputBytes(first)));
            Assert.Equal((string)Attached.Attribute("mime"), first.Response.ContentType);

            // The identical request now yields nothing; the first request used up the token.
            Assert.Empty(PostedRequest.OutputBytes(Attachment(byToken)));
        }

        [Fact]
        public void AttachmentToken_DeletedAsTheClientSendsIt_GivesTheFileNoMore()
        {
            using (var login = new LoggedInSession())
            {
                string token = (string)new AnnotationHandler().GetAttachmentFileToken(Repo, 7, PageId(login), (int)Attached.Attribute("id"))["Token"];

                JObject reply = PostedRequest.Call(login, new AnnotationHandler(), "HttpHandlers/AnnotationHandler.ashx/DeleteAttachmentFileByToken", "{\"token\":\"" + token + "\"}");

                Assert.True((bool)reply["d"], reply.ToString());
                // delete is "no" here, so the empty reply comes from the earlier delete call and
                // not from this request.
                Assert.Empty(PostedRequest.OutputBytes(Attachment("\"filetoken\":\"" + token + "\",\"filename\":\"a.txt\",\"mime\":\"\",\"delete\":\"no\"")));
            }
        }

        [Fact]
        public void AttachmentById_IsTheAttachedFileWithItsName()
        {
            using (var login = new LoggedInSession())
            {
                // With filetoken empty, the file is named by document, page id and annotation id,
                // and this time the login is passed.
                HttpContext context = Attachment("\"filetoken\":\"\",\"documentId\":\"7\",\"strPageId\":\"" + PageId(login) +
                    "\",\"annotationId\":\"" + (string)Attached.Attribute("id") + "\"", login);

                Assert.Equal(Attached.Value, Encoding.UTF8.GetString(PostedRequest.OutputBytes(context)));
                Assert.Equal((string)Attached.Attribute("mime"), context.Response.ContentType);
                // The header holds only the quoted filename, with no inline or attachment type
                // before it.
                Assert.Equal("filename=\"" + (string)Attached.Attribute("name") + "\"", context.Response.Headers["Content-Disposition"]);
            }
        }
    }
}
