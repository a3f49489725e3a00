/*
 * Exports seeded documents into a briefcase and imports it into a new folder, all as background
 * tasks tracked by token. Poll reads a task's status from TaskHandler until it reaches 100,
 * reaches one of the given stop values, or reports an error. ExportAndUpload follows the chain
 * export task → filetoken in ExtraInfo → GetBriefcaseHandler download → raw upload to
 * ImportBriefCase → import task token. SetBriefCaseProperty then names the target folder and
 * password. If the import stops at 50, SetMetadataProperty answers its template question. Each
 * test that imports deletes and purges its folder. The "Repository" collection keeps these tests
 * from running in parallel with the others that share it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobile.HTTPHandlers;
using Obnevio.WebAccessMobile.Listings;
using Obnevio.WebAccessMobile.Operation;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // A document is exported into a briefcase (a task; the file is downloaded by its
    // token) and the briefcase imported into another folder (a task that may stop to ask how
    // its templates are matched).
    [Collection("Repository")]
    public class BriefcaseTests
    {
        private const string Repo = LoggedInSession.RepositoryName;

        /// <summary>The task's status once it ends or stops to ask the client.</summary>
        private static TaskHandler.WAMAsyncOpStatusForClient Poll(string token, params int[] stops)
        {
            // After 150 rounds of 100 ms (about 15 s plus the calls) the last status is returned
            // unfinished, and the caller's assertions report it.
            TaskHandler.WAMAsyncOpStatusForClient status = null;
            for (int i = 0; i < 150; i++)
            {
                System.Threading.Thread.Sleep(100);
                // One token in gives one status, so Single holds.
                status = new TaskHandler().GetProgresses(Repo, new[] { token }).Single();
                // A value in stops, such as 50 where the import waits for template answers, also
                // ends the wait, so the caller can respond.
                if (status.Progress >= 100 || stops.Contains(status.Progress) || !string.IsNullOrEmpty(status.Error)) break;
            }
            return status;
        }

        /// <summary>
        /// Creates the folder under entry 4, named "Briefcase " plus six hex characters of a GUID
        /// so names do not collide. The reply's "ID" is the new folder.
        /// </summary>
        private static int NewFolder() =>
            (int)new EntryHandler().CreateNewFolder(Repo, 4, "Briefcase " + Guid.NewGuid().ToString("N").Substring(0, 6), false)["ID"];

        /// <summary>Exports the briefcase, downloads it by its token and uploads it for import; gives the import task.</summary>
        private static string ExportAndUpload(LoggedInSession login, ExportBriefCaseParameters export)
        {
            var exported = Poll(new DocumentHandler().ExportBriefCase(Repo, export));
            Assert.True(string.IsNullOrEmpty(exported.Error), exported.Error);
            // The finished export's ExtraInfo is JSON that carries the token for downloading the
            // file.
            string fileToken = (string)JObject.Parse(exported.ExtraInfo)["filetoken"];

            var download = PostedRequest.Start(login, "HttpHandlers/GetBriefcaseHandler.ashx", verb: "POST", contentType: "application/json",
                body: PostedRequest.Json("{\"args\":{\"repository\":\"" + Repo + "\",\"filetoken\":\"" + fileToken + "\"}}"));
            new GetBriefcaseHandler().ProcessRequest(download);
            // The response body is the briefcase file itself.
            byte[] briefcase = PostedRequest.OutputBytes(download);
            Assert.NotEmpty(briefcase);

            // The downloaded bytes go back unchanged as an octet-stream upload to the
            // ImportBriefCase path.
            var upload = PostedRequest.Start(login, "HttpHandlers/DocumentHandler.ashx/ImportBriefCase", verb: "POST", contentType: "application/octet-stream", body: briefcase);
            new DocumentHandler().ProcessRequest(upload);
            string reply = PostedRequest.Output(upload);
            // The JSON reply's "d" holds the import task token. The assertion prints the whole
            // reply if it is missing.
            string importTask = (string)JObject.Parse(reply)["d"];
            Assert.True(importTask != null, reply);
            // Sets the current context back to the login's, so the handler calls that follow are
            // not made under the upload request.
            System.Web.HttpContext.Current = login.Context;
            return importTask;
        }

        /// <summary>
        /// Reads the first listing page, sorted by name, and gives each row's Name.
        /// </summary>
        private static List<string> Names(int folder) =>
            ((System.Collections.IEnumerable)new ListingHandler().GetFolderListingPage(Repo, folder, 0, true, true, ListSortingType.Name_Asc)["rows"])
                .Cast<IDictionary<string, object>>().Select(r => (string)r["Name"]).ToList();

        [Fact]
        public void Briefcase_WithAPassword_IsImportedOnlyWithThatPassword()
        {
            using (var login = new LoggedInSession())
            {
                var handler = new DocumentHandler();
                // Entry 7 is exported under the password "s3cret", so the import must ask for it.
                string importTask = ExportAndUpload(login, new ExportBriefCaseParameters { Ids = new List<int> { 7 }, Name = "bc", ApplyPassword = true, PasswordString = "s3cret" });
                int folder = NewFolder();
                Func<TaskHandler.WAMAsyncOpStatusForClient> status = () => new TaskHandler().GetProgresses(Repo, new[] { importTask }).Single();
                Func<string, bool> extra = key => (bool)JObject.Parse(status().ExtraInfo)[key];
                // As long as Poll waits (a first run on a cold, busy machine can take more than 5 s).
                Func<Func<bool>, bool> eventually = condition => Enumerable.Range(0, 300).Any(i => { System.Threading.Thread.Sleep(50); return condition(); });

                // The first attempt gives no password, and the task is expected to raise
                // RequirePassword in ExtraInfo.
                handler.SetBriefCaseProperty(Repo, importTask, new CreateBriefCaseParameters { Volume = "DEFAULT", ParentId = folder });
                Assert.True(eventually(() => extra("RequirePassword")), status().Error);

                // A wrong password must raise PasswordFailure and import nothing, which the empty
                // folder confirms.
                handler.SetBriefCaseProperty(Repo, importTask, new CreateBriefCaseParameters { Volume = "DEFAULT", ParentId = folder, Password = "wrong" });
                Assert.True(eventually(() => extra("PasswordFailure")), status().Error);
                Assert.Empty(Names(folder));

                handler.SetBriefCaseProperty(Repo, importTask, new CreateBriefCaseParameters { Volume = "DEFAULT", ParentId = folder, Password = "s3cret" });
                // The stop at 50 catches the template question. If it never comes, Poll waits for
                // 100.
                var imported = Poll(importTask, 50);
                if (imported.Progress == 50)
                {
                    // Answers with the proposed matching, unchanged.
                    handler.SetMetadataProperty(Repo, importTask, JsonConvert.DeserializeObject<BriefcaseTemplateConfigureInfoList>(JObject.Parse(imported.ExtraInfo)["Metadata"].ToString()));
                    imported = Poll(importTask);
                }
                Assert.True(string.IsNullOrEmpty(imported.Error), imported.Error);
                // The folder holds exactly one entry, named as seeded entry 7.
                Assert.Equal(new[] { (string)Seed.Entry(7).Attribute("name") }, Names(folder));

                // Deleting moves the folder to the recycle bin; purging removes it for good.
                Assert.True(new EntryHandler().DeleteEntry(Repo, folder, 0, ""));
                new EntryHandler().PurgeEntriesFromRecycleBin(Repo, new List<int> { folder });
            }
        }

        [Fact]
        public void Briefcase_DownloadedAgainIsAnEmptyReply()
        {
            using (var login = new LoggedInSession())
            {
                var exported = Poll(new DocumentHandler().ExportBriefCase(Repo, new ExportBriefCaseParameters { Ids = new List<int> { 5 }, Name = "bc" }));
                Assert.True(string.IsNullOrEmpty(exported.Error), exported.Error);
                // The same request body serves both downloads, so the second differs from the
                // first only in coming later.
                string body = "{\"args\":{\"repository\":\"" + Repo + "\",\"filetoken\":\"" + (string)JObject.Parse(exported.ExtraInfo)["filetoken"] + "\"}}";

                var first = PostedRequest.Start(login, "HttpHandlers/GetBriefcaseHandler.ashx", verb: "POST", contentType: "application/json", body: PostedRequest.Json(body));
                new GetBriefcaseHandler().ProcessRequest(first);
                Assert.NotEmpty(PostedRequest.OutputBytes(first));

                // The first download took the file away.
                var again = PostedRequest.Start(login, "HttpHandlers/GetBriefcaseHandler.ashx", verb: "POST", contentType: "application/json", body: PostedRequest.Json(body));
                new GetBriefcaseHandler().ProcessRequest(again);
                // An empty body, with no error thrown, is the expected answer to the second
                // request.
                Assert.Empty(PostedRequest.OutputBytes(again));
            }
        }

        [Fact]
        public void Briefcase_ADocumentExportedIsImportedWithItsPages()
        {
            using (var login = new LoggedInSession())
            {
                var handler = new DocumentHandler();
                string importTask = ExportAndUpload(login, new ExportBriefCaseParameters { Ids = new List<int> { 5 }, Name = "bc" });
                int folder = NewFolder();

                handler.SetBriefCaseProperty(Repo, importTask, new CreateBriefCaseParameters { Volume = "DEFAULT", ParentId = folder });
                // The import may stop at 50 to ask about templates; otherwise Poll returns at 100
                // or on an error.
                var imported = Poll(importTask, 50);
                if (imported.Progress == 50)
                {
                    // It asks how the briefcase's templates are matched: as it proposes.
                    var metadata = JsonConvert.DeserializeObject<BriefcaseTemplateConfigureInfoList>(JObject.Parse(imported.ExtraInfo)["Metadata"].ToString());
                    handler.SetMetadataProperty(Repo, importTask, metadata);
                    imported = Poll(importTask);
                }
                Assert.True(string.IsNullOrEmpty(imported.Error), imported.Error);
                // Progress 100 shows the task ran to its end, not just that it reported no error.
                Assert.Equal(100, imported.Progress);

                var rows = ((System.Collections.IEnumerable)new ListingHandler().GetFolderListingPage(Repo, folder, 0, true, true, ListSortingType.Name_Asc)["rows"])
                    .Cast<IDictionary<string, object>>().ToList();
                // Finds the imported copy by seeded entry 5's name. Its "ID" can come back boxed
                // as any integer type, hence Convert.ToInt32.
                var document = rows.Single(r => (string)r["Name"] == (string)Seed.Entry(5).Attribute("name"));
                // The copy must have as many pages as the seed gives entry 5.
                Assert.Equal(Seed.Pages(5).Length, new DocumentHandler().GetAllPagesInfo(Repo, Convert.ToInt32(document["ID"])).Count);

                // The copy goes, so that the other tests find the seed's documents only.
                Assert.True(new EntryHandler().DeleteEntry(Repo, folder, 0, ""));
                new EntryHandler().PurgeEntriesFromRecycleBin(Repo, new List<int> { folder });
            }
        }
    }
}
