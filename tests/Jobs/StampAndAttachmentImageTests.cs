using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Imaging;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // Job 20: the images of stamps and attached files, through the handlers' ProcessRequest as the
    // server hands them a request.
    [Collection("Repository")]
    public class StampAndAttachmentImageTests
    {
        private const string Repo = LoggedInSession.RepositoryName;

        private static HttpContext Post(LoggedInSession login, string page, string json)
        {
            HttpContext context = PostedRequest.Start(login, page, verb: "POST", contentType: "application/json", body: PostedRequest.Json(json));
            return context;
        }

        private static byte[] Preview(LoggedInSession login, string text)
        {
            HttpContext context = PostedRequest.Start(login, "HttpHandlers/CreateStampPreviewHandler.ashx",
                "text=" + HttpUtility.UrlEncode(text) + "&font=DejaVu+Sans&fontSize=20&documentId=5&db=" + Repo);
            new CreateStampPreviewHandler().ProcessRequest(context);
            Assert.Equal("image/bmp", context.Response.ContentType);
            return PostedRequest.OutputBytes(context);
        }

        [Fact]
        public void StampPreview_DrawsTheTextWithItsTokensReplacedForTheUser()
        {
            using (var login = new LoggedInSession())
            {
                byte[] withToken = Preview(login, "Seen by %(UserName)");
                byte[] written = Preview(login, "Seen by " + login.Repository.Session.UserName);

                using (var image = new Bitmap(new MemoryStream(withToken)))
                {
                    Assert.Equal(ImageFormat.Bmp, image.RawFormat);
                }
                Assert.Equal(written, withToken);
            }
        }

        private static HttpContext Attachment(string token)
        {
            HttpContext context = Post(null, "HttpHandlers/GetAttachmentFileHandler.ashx", "{\"args\":{\"repository\":\"" + Repo +
                "\",\"filetoken\":\"" + token + "\",\"filename\":\"receipt.txt\",\"mime\":\"\",\"delete\":\"yes\"}}");
            new GetAttachmentFileHandler().ProcessRequest(context);
            return context;
        }

        [Fact]
        public void AttachmentByToken_IsTheStoredFileOnce_WithoutALogIn()
        {
            byte[] file = Encoding.UTF8.GetBytes("Receipt " + Guid.NewGuid());
            string token = WAMUploadManager.Put(file, "attachment_receipt", "other-session", "text/plain").ToString();

            HttpContext first = Attachment(token);
            Assert.Equal(file, PostedRequest.OutputBytes(first));
            Assert.Equal("text/plain", first.Response.ContentType);

            Assert.Empty(PostedRequest.OutputBytes(Attachment(token)));
        }
    }
}
