/*
 * Tests drive printing and export through PrintHandler and the export pages under a log-in, and
 * read the expected page lists, sizes and audit reasons from Seed. Serve builds an export page,
 * binds it to a new request that carries the log-in's session, runs the page's non-public
 * MakeStream by reflection, and returns the bytes the page wrote. The print test serves the same
 * query before StartPrint, while printing, and after EndPrint, which shows the watermark applies
 * only between those two calls. The file test compares the bytes sent, the content type and the
 * Content-Disposition header with the document's own electronic file.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using Obnevio.DocumentServices;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobile.WebAccessMobile;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // Print and export, through PrintHandler as the handler dispatch calls it and the
    // export pages' own work as their asynchronous step runs it.
    [Collection("Repository")]
    public class PrintAndExportTests
    {
        private const string Repo = LoggedInSession.RepositoryName;

        // A page served with the request, as Page.ProcessRequest hands it over (the rest of the
        // page life cycle needs a web host).
        private static byte[] Serve<TPage>(LoggedInSession login, string query, out HttpContext context) where TPage : GetExportFileEdoc, new()
        {
            // Start below then replaces HttpContext.Current with the page's own request, so these
            // two steps must stay in this order.
            HttpContext.Current = login.Context; // a page is made with a plain request at hand
            var page = new TPage();
            // The repository always comes first in the query: "id=8" is sent as "repository=" +
            // Repo + "&id=8".
            context = PostedRequest.Start(login, "WebAccessMobile/" + typeof(TPage).Name + ".aspx", "repository=" + Repo + "&" + query);
            // SetContext is non-public on Page, so it is reached by reflection; it ties the page's
            // Response to the request, whose written bytes PostedRequest keeps.
            typeof(Page).GetMethod("SetContext", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { context });
            // MakeStream is looked up on GetExportFileEdoc, so the lookup works for any page type
            // derived from it, and it is given the repository name.
            typeof(GetExportFileEdoc).GetMethod("MakeStream", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { Repo });
            return PostedRequest.OutputBytes(context);
        }

        [Fact]
        public void Print_CarriesTheWatermarksItWasStartedWith_UntilItEnds()
        {
            using (var login = new LoggedInSession())
            {
                var handler = new PrintHandler();
                var document = (DocumentInfo)Entry.GetEntryInfo(5, login.Repository.Session);
                // The export type is sent as the integer value of ExportType.TIFF.
                string query = "docId=5&type=" + (int)ExportType.TIFF + "&pageId=2"; // one page of two

                var info = handler.GetPrintInfo(Repo, 5);
                // The pages come back as one flat array that alternates page id and page number,
                // so the expected value pairs them up with SelectMany.
                var pages = (object[])info["pages"];
                Assert.Equal(document.GetPageInfos().SelectMany(p => new object[] { p.PageId, p.PageNumber }), pages);
                // maxPageSize is the largest image data size of any page of the document.
                Assert.Equal(document.GetPageInfos().Max(p => p.ImageDataSize), info["maxPageSize"]);
                // A reason that names no events is kept for all of them.
                var printReasons = Seed.Entry(1).Parent.Elements("auditReason").Where(r => ((string)r.Attribute("events") ?? "Printing").Split(',').Contains("Printing"));
                Assert.Equal(printReasons.ToDictionary(r => (string)r.Attribute("text"), r => (string)r.Attribute("id")), (Dictionary<string, string>)info["reasons"]);

                // Served before StartPrint, this output is the unwatermarked baseline for the
                // later comparisons.
                byte[] plain = Serve<GetExportFilePrint>(login, query, out _);
                handler.StartPrint(Repo, 5, new[] { "PRINTED COPY" });
                byte[] watermarked = Serve<GetExportFilePrint>(login, query, out HttpContext context);
                Assert.Equal("image/tiff", context.Response.ContentType);
                Assert.Equal(new byte[] { 0x49, 0x49, 0x2A, 0 }, watermarked.Take(4)); // a TIFF, as declared
                Assert.NotEqual(plain, watermarked);

                // EndPrint is given the id of the first reason that applies to printing and an
                // empty comment, and must reply with success true.
                Assert.Equal(true, handler.EndPrint(Repo, 5, int.Parse(printReasons.First().Attribute("id").Value), "")["success"]);
                // Once EndPrint has run, the same query yields the baseline bytes again, so the
                // watermark lasts only as long as the print.
                Assert.Equal(plain, Serve<GetExportFilePrint>(login, query, out _));
            }
        }

        [Fact]
        public void ElectronicFile_IsSentWithItsNameAndType()
        {
            using (var login = new LoggedInSession())
            {
                var document = (DocumentInfo)Entry.GetEntryInfo(8, login.Repository.Session);

                byte[] sent = Serve<GetExportFileEdoc>(login, "id=8", out HttpContext context);

                string mimeType;
                // ReadEdoc returns the stream and sets the MIME type; ElecDocumentSize bytes are
                // read from the stream and compared with what the page sent.
                Assert.Equal(new System.IO.BinaryReader(document.ReadEdoc(out mimeType)).ReadBytes((int)document.ElecDocumentSize), sent);
                Assert.Equal(mimeType, context.Response.ContentType);
                // The attachment name is the document's name and extension joined by a dot, inside
                // quotes.
                Assert.Equal("attachment;filename=\"" + document.Name + "." + document.Extension + "\"", context.Response.Headers["Content-Disposition"]);
            }
        }
    }
}
