/*
 * Tests page-image tiles by building a posted JSON request with PostedRequest, running
 * ImportandExportHandler.ProcessRequest on it and reading back the bytes it wrote. The Tile helper
 * fixes a 256 by 256 window at scale 100 from the origin, and each test varies only the page,
 * search id, document or version. The tests decode tiles as bitmaps, compare tiles byte for byte,
 * and check the empty PNG reply to an incomplete request. A nested page subclass drives
 * GetTileDataIPhone's asynchronous step and reply through reflection, so a missing entry's error
 * can be matched against the repository's own message.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using Newtonsoft.Json.Linq;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobile.WebAccessMobile;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // Page-image tiles, through ImportandExportHandler.ProcessRequest as the server hands it
    // a posted request, and GetTileDataIPhone.aspx's asynchronous step and reply.
    [Collection("Repository")]
    public class ViewDocumentTileTests
    {
        /// <summary>
        /// With the defaults this asks for page pagenum of entry 5 with an empty searchID and
        /// version 0; searchId is placed into the JSON as is, so it must hold no quote or
        /// backslash.
        /// </summary>
        private static byte[] Tile(LoggedInSession login, int pagenum, string searchId = "", int docId = 5, int version = 0)
        {
            string json = "{\"args\":{\"repository\":\"" + LoggedInSession.RepositoryName + "\",\"id\":" + docId + ",\"pagenum\":" + pagenum + ",\"scale\":100,\"x\":0,\"y\":0," +
                "\"rotation\":0,\"landscapeMode\":0,\"annotation\":0,\"width\":256,\"height\":256,\"searchID\":\"" + searchId + "\",\"time\":0,\"version\":" + version + "}}";
            // Posted as application/json to the handler's own path, the way the server hands the
            // request in.
            HttpContext context = PostedRequest.Start(login, "HttpHandlers/ImportandExportHandler.ashx", verb: "POST",
                contentType: "application/json", body: PostedRequest.Json(json));
            new ImportandExportHandler().ProcessRequest(context);
            // Whatever the handler wrote: image bytes, or nothing when the tile could not be
            // drawn.
            return PostedRequest.OutputBytes(context);
        }

        [Fact]
        public void Tile_OfASeededPageIsAnImageOfTheRequestedSizeAndDiffersByPage()
        {
            using (var login = new LoggedInSession())
            {
                // Same login, document and 256-pixel window for both tiles; only the page number
                // differs.
                byte[] first = Tile(login, 1), second = Tile(login, 2);

                foreach (byte[] tile in new[] { first, second })
                {
                    // Bitmap throws if the bytes are not a decodable image, so this also checks
                    // the format.
                    using (var image = new Bitmap(new MemoryStream(tile)))
                    {
                        Assert.Equal(new Size(256, 256), image.Size);
                        // The text is drawn black at the scale asked for (at 1/100 of it, a pale blur).
                        Assert.Contains(Enumerable.Range(0, 256 * 256), i => image.GetPixel(i % 256, i / 256).GetBrightness() < 0.25f);
                    }
                }
                // Differing bytes show the page number reaches the drawing, rather than every page
                // coming out alike.
                Assert.False(first.SequenceEqual(second));
            }
        }

        [Fact]
        public void Tile_WithASearchsHitsDiffersFromThePlainTile()
        {
            using (var login = new LoggedInSession())
            {
                // Page 1 holds "Invoice"; whichever of the two tiles comes first, the other is not it.
                string searchId = new CreateSearchHandler().CreateQuickSearch(LoggedInSession.RepositoryName, "invoice", true, true, true, false, false, "", "");

                // Same page, window and scale on both sides, so the search hits are the only thing
                // that can make the bytes differ.
                Assert.False(Tile(login, 1, searchId).SequenceEqual(Tile(login, 1)));
            }
        }

        [Fact]
        public void Tile_ThatFailedToBeDrawnIsDrawnWhenAskedAgain()
        {
            using (var login = new LoggedInSession())
            {
                string searchId = new CreateSearchHandler().CreateQuickSearch(LoggedInSession.RepositoryName, "invoice", true, true, true, false, false, "", "");
                // User settings from the repository's settings cache, where the hit colour is
                // changed for the duration of the first request.
                var settings = login.Repository.SettingsCache.GetUserSettings(login.Repository, true);
                // A value that is not a colour, so the tile with search hits cannot be drawn and
                // comes back empty.
                settings["[SETTINGS]ImageSearchHitColor"] = "no colour";
                try
                {
                    Assert.Empty(Tile(login, 1, searchId));
                }
                finally
                {
                    // Restored in finally so a failing assert does not leave the unreadable colour
                    // for later tests in the Repository collection.
                    settings["[SETTINGS]ImageSearchHitColor"] = "";
                }

                // The identical request now yields bytes, so the earlier failure must not have
                // been kept as this tile's answer.
                Assert.NotEmpty(Tile(login, 1, searchId));
            }
        }

        [Fact]
        public void Tile_OfAPage_AfterAnOlderVersionWasViewed_IsOfThatPage()
        {
            using (var login = new LoggedInSession())
            {
                const string Repo = LoggedInSession.RepositoryName;
                var entries = new EntryHandler();
                // Works on a copy of entry 5 in the work folder, so version control and the page
                // move leave the seeded document alone.
                var copy = entries.CopyEntries(Repo, new[] { 5 }, MoveCopyDeleteTests.WorkFolder, true);
                // The copy's id is looked up by path: the work folder's path, a backslash, and the
                // one target name the copy reports.
                int docId = entries.GetEntryIdFromPath(Repo, entries.GetEntryPath(Repo, MoveCopyDeleteTests.WorkFolder) + "\\" + copy.TgtLocNames.Single());
                entries.RenameEntry(Repo, docId, MoveCopyDeleteTests.NewName("Pages"), false);
                // Put under version control before the move, so version 1 holds the pages in their
                // first order.
                entries.PutUnderVersionControl(Repo, docId);
                // Version 1 keeps the pages in their order; now the first page is second.
                new DocumentHandler().MovePagesWithinDocument(Repo, docId, new[] { 2 }, 1);

                // Page 1 of version 1 is the document's original first page.
                byte[] firstOfVersion1 = Tile(login, 1, docId: docId, version: 1);
                // Its neighbouring pages are drawn in the background.
                System.Threading.Thread.Sleep(2000);

                // With the helper's default version 0, page 2 is that same original page, so its
                // tile must equal the version 1 tile byte for byte.
                Assert.Equal(firstOfVersion1, Tile(login, 2, docId: docId));
            }
        }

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

                // The request lacks searchID but is otherwise like the one Tile sends.
                new ImportandExportHandler().ProcessRequest(context);

                // The reply still declares a PNG, although nothing is written to its body.
                Assert.Equal("image/png", context.Response.ContentType);
                Assert.Empty(PostedRequest.OutputBytes(context));
            }
        }
        // The page's asynchronous step and its reply, as the page life cycle runs them with the
        // request (the rest of it needs a web host).
        private sealed class TilePage : GetTileDataIPhone
        {
            /// <summary>
            /// Context first, so the asynchronous step can read the request; that step next, then
            /// pre-render completion, which writes the reply.
            /// </summary>
            public void Serve(HttpContext context)
            {
                typeof(Page).GetMethod("SetContext", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, new object[] { context });
                // Called with the page as sender, empty event arguments and null callback and
                // state.
                typeof(GetTileDataIPhone).GetMethod("BeginAsync", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, new object[] { this, EventArgs.Empty, null, null });
                OnPreRenderComplete(EventArgs.Empty);
            }
        }

        [Fact]
        public void QueryTile_OfAnEntryThatIsNotThereAnswersTheRepositorysError()
        {
            using (var login = new LoggedInSession())
            {
                const int missing = 999;
                // The expected text is the message the repository itself throws for the same
                // unknown id.
                string expected = Assert.Throws<ObnevioRepositoryException>(() => Entry.GetEntryInfo(missing, login.Repository.Session)).Message;
                HttpContext.Current = login.Context;
                var page = new TilePage();
                // The page's parameters come in the query string: repository name, id 999, page 1
                // and scale 100.
                HttpContext context = PostedRequest.Start(login, "WebAccessMobile/GetTileDataIPhone.aspx",
                    "repoName=" + LoggedInSession.RepositoryName + "&id=" + missing + "&pagenum=1&scale=100");

                page.Serve(context);

                Assert.Equal("text/plain", context.Response.ContentType);
                // The error comes back as plain text holding a JSON object whose errMsg is that
                // message.
                Assert.Equal(expected, (string)JObject.Parse(PostedRequest.Output(context))["errMsg"]);
            }
        }
    }
}
