using System.Web;
using Obnevio.WebAccessMobile.HttpHandlers;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // Job 10: page-image tiles, through ImportandExportHandler.ProcessRequest as the server hands it
    // a posted request. A tile itself cannot be made on Mono: WAMBitmapProcessor.GetData names a
    // WPF pixel format (PresentationCore), so it fails to compile for every tile (README).
    [Collection("Repository")]
    public class ViewDocumentTileTests
    {
        [Fact]
        public void Tile_WithAKeyMissingIsAnEmptyPng()
        {
            using (var login = new LoggedInSession())
            {
                // Every key but searchID.
                string json = "{\"args\":{\"repository\":\"" + LoggedInSession.RepositoryName + "\",\"id\":5,\"pagenum\":1,\"scale\":100,\"x\":0,\"y\":0," +
                    "\"rotation\":0,\"landscapeMode\":0,\"annotation\":0,\"width\":256,\"height\":256,\"time\":0}}";
                HttpContext context = PostedRequest.Start(login, "HttpHandlers/ImportandExportHandler.ashx", verb: "POST",
                    contentType: "application/json", body: PostedRequest.Json(json));

                new ImportandExportHandler().ProcessRequest(context);

                Assert.Equal("image/png", context.Response.ContentType);
                Assert.Empty(PostedRequest.OutputBytes(context));
            }
        }
    }
}
