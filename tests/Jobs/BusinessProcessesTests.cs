/*
 * Checks the business-process handler against the process definitions in an XML resource embedded
 * in the assembly that holds Session. Each test makes a new Invoice-template document, asks the
 * handler which processes it lists and which it may start, and compares that with what the XML
 * implies. Retired processes are told apart by their flags attribute, through BpHelper.IsRetired.
 * The second test adds a favorite and removes it again in a finally block, so later tests see the
 * favorites as they were.
 */
using System.Linq;
using System.Xml.Linq;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobile.Util;
using Obnevio.WebAccessMobileResources;
using Obnevio.WebAccessMobileCommon.Util;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // Business processes, through BusinessProcessHandler as the handler dispatch calls it.
    // What is expected is read from the processes the workflow server stand-in defines.
    [Collection("Repository")]
    public class BusinessProcessesTests
    {
        /// <summary>
        /// Every handler call names this repository, and Processes picks the XML repository element
        /// whose name attribute equals it.
        /// </summary>
        private const string Repo = LoggedInSession.RepositoryName;
        /// <summary>
        /// An empty array, passed in each handler call's slot after the entry ids.
        /// </summary>
        private static readonly int[] NoPages = new int[0];

        private static XElement[] Processes()
        {
            // The resource is read afresh on each call, and the using disposes the stream once
            // XDocument.Load has read it.
            using (var stream = typeof(Session).Assembly.GetManifestResourceStream("Obnevio.Workflow.BusinessProcesses.xml"))
            {
                // Single throws if no repository element carries Repo's name, or if several do, so
                // a mismatch fails here rather than giving an empty list.
                return XDocument.Load(stream).Root.Elements("repository").Single(r => (string)r.Attribute("name") == Repo).Elements("process").ToArray();
            }
        }

        /// <summary>
        /// The flags attribute is cast to int and then to BpFlags; a process with no flags
        /// attribute makes the int cast throw.
        /// </summary>
        private static bool Retired(XElement process) => BpHelper.IsRetired((BpFlags)(int)process.Attribute("flags"));

        /// <summary>A new document with the template, in the seed's empty folder.</summary>
        private static DocumentInfo NewDocument(LoggedInSession login, string template)
        {
            // EditPagesTests.NewDocument returns an entry id, and the entry is reopened as a
            // DocumentInfo so its template can be set.
            var document = (DocumentInfo)Entry.GetEntryInfo(EditPagesTests.NewDocument(login, "text"), login.Repository.Session);
            document.SetTemplate(template);
            // It is saved before returning, so handler calls that go by the id see the Invoice
            // template.
            document.Save();
            return document;
        }

        [Fact]
        public void Processes_ThatAdmitTheEntryStartOnIt_AndItsRunIsListed()
        {
            using (var login = new LoggedInSession())
            {
                var handler = new BusinessProcessHandler();
                DocumentInfo document = NewDocument(login, "Invoice");

                // With false as the last argument the retired favorite stays out of the list, as
                // the second test shows.
                var listed = handler.GetStartableProcesses(Repo, new[] { document.Id }, NoPages, 0, "", false);
                XElement[] current = Processes().Where(p => !Retired(p)).ToArray();
                // Every non-retired process is listed in name order, whether or not it admits this
                // document.
                Assert.Equal(current.Select(p => (string)p.Attribute("name")).OrderBy(n => n), listed.Select(p => p.Name));
                // A process admits the document when one of its EntryFilter elements has Documents
                // among its space-separated entryTypes and either names the Invoice template or
                // has no template attribute, which reads as null and becomes Invoice through ??.
                var admitting = current.Where(p => p.Descendants("EntryFilter").Any(f => ((string)f.Attribute("entryTypes")).Split(' ').Contains("Documents")
                    && ((string)f.Attribute("template") ?? "Invoice") == "Invoice")).Select(p => (int)p.Attribute("id"));
                // Only the admitting processes come back with CanStart set.
                Assert.Equal(admitting.OrderBy(id => id), listed.Where(p => p.CanStart).Select(p => p.Id).OrderBy(id => id));

                // First throws if no process admits the document, so the definitions must hold at
                // least one such process.
                int processId = admitting.First();
                // A successful start returns null.
                Assert.Null(handler.StartProcess(Repo, processId, new[] { document.Id }, NoPages, 0, ""));
                // The document shows exactly one run, named after the document and not yet
                // complete.
                var run = Assert.Single(handler.GetBusinessProcessesByEntry(Repo, document.Id));
                Assert.Equal(document.Name, run.Name);
                Assert.False(run.IsComplete);
            }
        }

        [Fact]
        public void RetiredProcess_IsListedOnlyAsAFavorite_AndNeverStartable()
        {
            using (var login = new LoggedInSession("jdoe", "jdoepass"))
            {
                var handler = new BusinessProcessHandler();
                // First throws unless the definitions hold a retired process.
                XElement retired = Processes().First(Retired);
                int retiredId = (int)retired.Attribute("id");
                int[] entry = { NewDocument(login, "Invoice").Id };

                // Before it is made a favorite, the retired process is missing even from the list
                // that takes favorites.
                Assert.DoesNotContain(handler.GetStartableProcesses(Repo, entry, NoPages, 0, "", true), p => p.Id == retiredId);
                handler.AddFavoriteProcess(Repo, retiredId);
                try
                {
                    // Being a favorite does not put it into the list built with false.
                    Assert.DoesNotContain(handler.GetStartableProcesses(Repo, entry, NoPages, 0, "", false), p => p.Id == retiredId);
                    var favorite = Assert.Single(handler.GetStartableProcesses(Repo, entry, NoPages, 0, "", true), p => p.Id == retiredId);
                    // Its listed name is the XML name followed by a space and the localized
                    // RETIRED string.
                    Assert.Equal((string)retired.Attribute("name") + " " + StringTable.GetString("RETIRED"), favorite.Name);
                    Assert.True(favorite.IsFavorite);
                    Assert.False(favorite.CanStart);
                }
                finally
                {
                    // This runs even when an assertion fails, so the favorite never outlasts the
                    // test.
                    handler.RemoveFavoriteProcess(Repo, retiredId);
                }
            }
        }
    }
}
