/*
 * Exercises the listing, search, document, metadata, entry, task and annotation handlers, each
 * test inside a LoggedInSession and checking the replies against what Seed reports of the seeded
 * repository. Most calls go straight to handler methods, while metadata updates are sent as a
 * posted JSON body through PostedRequest.Call and read back with GetEntryMetadata. Listing replies
 * are dictionaries whose rows entry holds one dictionary per row, which Names and Row unpack.
 * Tests that change the tree work in WorkFolder under GUID-based names from NewName, so they don't
 * clash with the seed or with each other.
 */
using System.Collections.Generic;
using System.Linq;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobile.HTTPHandlers;
using Obnevio.WebAccessMobile.Helper;
using Obnevio.WebAccessMobile.Listings;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // The handler methods of the jobs behind a log-in, called directly
    // as the handler base calls them, with the logged-in session of LoggedInSession.
    [Collection("Repository")]
    public class HandlerJobTests
    {
        private const string Repo = LoggedInSession.RepositoryName;

        /// <summary>
        /// Takes the rows entry of a listing reply, casts each row to a dictionary and keeps its
        /// Name, in listing order.
        /// </summary>
        private static List<string> Names(IDictionary<string, object> page) =>
            ((System.Collections.IEnumerable)page["rows"]).Cast<IDictionary<string, object>>().Select(r => (string)r["Name"]).ToList();

        [Fact]
        public void Browse_FolderListingPageListsWhatTheFolderHolds()
        {
            using (new LoggedInSession())
            {
                var handler = new ListingHandler();
                // Folder 2 listed with folders and other entries both included and sorted by name
                // ascending; its rows must be Seed's children of entry 2, in sorted order.
                var page = handler.GetFolderListingPage(Repo, 2, 0, true, true, ListSortingType.Name_Asc);

                Assert.Equal(Seed.Children(2).OrderBy(n => n), Names(page));
                Assert.Equal((string)Seed.Entry(2).Attribute("name"), page["FolderName"]);

                // The root (its parent is itself), and its folders or its other entries alone.
                List<string> all = Names(handler.GetFolderListingPage(Repo, 1, 0, true, true, ListSortingType.Name_Asc));
                // The flag pairs true/false and false/true give the folders alone and the other
                // entries alone.
                List<string> folders = Names(handler.GetFolderListingPage(Repo, 1, 0, true, false, ListSortingType.Name_Asc));
                List<string> others = Names(handler.GetFolderListingPage(Repo, 1, 0, false, true, ListSortingType.Name_Asc));
                // Each listed folder must be one of the seed's root folders, the seed's shortcut
                // must be among the other entries, and the two partial lists together must equal
                // the full listing, so no entry goes missing or shows up in both.
                Assert.Subset(new HashSet<string>(folders), new HashSet<string>(Seed.Entry(1).Elements("folder").Select(f => (string)f.Attribute("name"))));
                Assert.Contains((string)Seed.Entry(1).Element("shortcut").Attribute("name"), others);
                Assert.Equal(all.OrderBy(n => n), folders.Concat(others).OrderBy(n => n));
            }
        }

        [Fact]
        public void QuickSearch_FindsTheDocumentsWhoseTextHoldsTheWord()
        {
            using (new LoggedInSession())
            {
                // The search is created first, and its id then drives the run and the listing, in
                // that order.
                string searchId = new CreateSearchHandler().CreateQuickSearch(Repo, "Northwind", true, true, true, false, false, "", "");
                var run = new RunSearchHandler().RunSearch(Repo, searchId);
                var page = new ListingHandler().GetSearchListingPage(Repo, searchId, 0, null);

                // The listing is checked only once the run reports a finished status, and it must
                // name exactly the documents Seed says hold the word.
                Assert.Equal("SEARCH_STATUS_FINISHED", run["Status"]);
                Assert.Equal(Seed.DocumentsHolding("Northwind"), Names(page));
            }
        }

        [Fact]
        public void ViewDocument_InfoPagesAndPageTextAreTheDocuments()
        {
            using (new LoggedInSession())
            {
                var handler = new DocumentHandler();
                // Seed.Pages gives entry 5's page texts, one per page, so its length is the page
                // count.
                string[] pages = Seed.Pages(5);

                var info = handler.GetDocumentInfo(Repo, 5);
                Assert.Equal((string)Seed.Entry(5).Attribute("name"), info["name"]);
                Assert.Equal(pages.Length, info["numPages"]);
                Assert.Equal(pages.Length, handler.GetAllPagesInfo(Repo, 5).Count);
                // GetPageText takes one-based page numbers: page 2 is pages[1].
                Assert.Equal(pages[1], handler.GetPageText(Repo, 5, 2));
            }
        }

        [Fact]
        public void Metadata_AFieldValueSavedIsReadBack()
        {
            using (var login = new LoggedInSession())
            {
                var handler = new MetadataHandler();
                // A fresh value on each run, so the read-back can't match a value left by an
                // earlier run.
                string value = "INV-" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
                int fieldId = Seed.FieldId("Invoice Number");

                // Sent as the client posts it: entry 6, one field change and autoUnlock set; the
                // reply's d member is the boolean result, and the whole reply is the failure
                // message.
                var reply = PostedRequest.Call(login, handler, "HttpHandlers/MetadataHandler.ashx/UpdateMetadata",
                    "{\"entryID\":6,\"metadataChanges\":{\"fieldChanges\":[{\"fieldId\":" + fieldId + ",\"value\":\"" + value + "\"}]},\"autoUnlock\":true}");
                Assert.True((bool)reply["d"], reply.ToString());
                // Field values come back as string arrays, so the single value is compared as a
                // one-element array.
                var fields = (IDictionary<string, object>)handler.GetEntryMetadata(Repo, 6, (int)MetadataHandler.MetadataFlags.FETCH_FIELDS, true)["Fields"];
                var field = ((IEnumerable<IDictionary<string, object>>)fields["TemplateFields"]).Single(f => (string)f["FieldName"] == "Invoice Number");
                Assert.Equal(new[] { value }, (string[])field["Value"]);
                // The type as the field definitions name it.
                Assert.Equal(handler.GetFieldDefinitions(Repo, new[] { fieldId }).Single()["Type"], field["FieldType"]);
            }
        }

        [Fact]
        public void Metadata_ATimeFieldSavedWithoutTokensIsSaved()
        {
            using (var login = new LoggedInSession())
            {
                // The value holds a time of day only, with no date part.
                var reply = UpdateMetadata(login, 6, "\"fieldChanges\":[{\"fieldId\":" + Seed.FieldId("Received At") + ",\"value\":\"10:30:00\"}]");

                Assert.True((bool)reply["d"], reply.ToString());
            }
        }

        /// <summary>
        /// Wraps the given members in the metadataChanges object of the posted body, so callers
        /// pass only its inner members; autoUnlock is true on every call.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject UpdateMetadata(LoggedInSession login, int entryId, string changes) =>
            PostedRequest.Call(login, new MetadataHandler(), "HttpHandlers/MetadataHandler.ashx/UpdateMetadata",
                "{\"entryID\":" + entryId + ",\"metadataChanges\":{" + changes + "},\"autoUnlock\":true}");

        /// <summary>
        /// Reads just the fields part of an entry's metadata.
        /// </summary>
        private static IDictionary<string, object> Fields(int entryId) =>
            (IDictionary<string, object>)new MetadataHandler().GetEntryMetadata(Repo, entryId, (int)MetadataHandler.MetadataFlags.FETCH_FIELDS, false)["Fields"];

        [Fact]
        public void Metadata_ATemplateRemovedIsGoneWithTheFieldsNotChanged()
        {
            using (var login = new LoggedInSession())
            {
                // Entry 8 first gets the Memo template with one field set, so there is a template
                // to remove.
                UpdateMetadata(login, 8, "\"templateID\":" + Seed.TemplateId("Memo") + ",\"fieldChanges\":[{\"fieldId\":" + Seed.FieldId("Author") + ",\"value\":\"Me\"}]");
                Assert.Equal("Memo", Fields(8)["TemplateName"]);

                // removeTemplate with an empty fieldChanges list: afterwards the template name
                // reads as empty and both the template and the supplemental fields are empty.
                var reply = UpdateMetadata(login, 8, "\"removeTemplate\":true,\"fieldChanges\":[]");
                Assert.True((bool)reply["d"], reply.ToString());
                var fields = Fields(8);
                Assert.Equal("", fields["TemplateName"]);
                Assert.Empty((System.Collections.IEnumerable)fields["TemplateFields"]);
                Assert.Empty((System.Collections.IEnumerable)fields["SupplementalFields"]);
            }
        }

        [Fact]
        public void Metadata_AValueThatDoesNotFitItsFieldIsRefusedWithItsMessage()
        {
            using (var login = new LoggedInSession())
            {
                // The reply carries an Errors array whose first message names the field in quotes,
                // and the stored Amount value must not have become abc.
                var reply = UpdateMetadata(login, 6, "\"fieldChanges\":[{\"fieldId\":" + Seed.FieldId("Amount") + ",\"value\":\"abc\"}]");

                Assert.Contains("'Amount'", (string)reply["Errors"][0]["Message"]);
                var amount = ((IEnumerable<IDictionary<string, object>>)Fields(6)["TemplateFields"]).Single(f => (string)f["FieldName"] == "Amount");
                Assert.NotEqual(new[] { "abc" }, (string[])amount["Value"]);
            }
        }

        [Fact]
        public void Metadata_ATagsOnlySaveIsReadBack()
        {
            using (var login = new LoggedInSession())
            {
                // No "fieldChanges": the tags alone are saved.
                var reply = UpdateMetadata(login, 6, "\"tagChanges\":[{\"tagId\":1,\"notes\":\"checked\"}]");
                Assert.True((bool)reply["d"], reply.ToString());
                // Only tags are fetched; exactly one must come back, with the id and notes just
                // saved.
                var tag = ((IEnumerable<IDictionary<string, object>>)new MetadataHandler().GetEntryMetadata(Repo, 6, (int)MetadataHandler.MetadataFlags.FETCH_TAGS, false)["Tags"]).Single();
                Assert.Equal(1, tag["ID"]);
                Assert.Equal("checked", tag["Notes"]);
            }
        }

        [Fact]
        public void Metadata_ALinkAddedWithADescriptionIsReadBackWithIt()
        {
            using (var login = new LoggedInSession())
            {
                string description = "order " + System.Guid.NewGuid().ToString("N").Substring(0, 8);

                // A link from entry 6 to entry 5 with 6 as the source, and a description unique to
                // this run.
                var reply = UpdateMetadata(login, 6, "\"linkChanges\":[{\"type\":2,\"linkTypeID\":1,\"targetId\":5,\"isSource\":true,\"description\":\"" + description + "\"}]");
                Assert.True((bool)reply["d"], reply.ToString());
                var links = (IEnumerable<IDictionary<string, object>>)new MetadataHandler().GetEntryMetadata(Repo, 6, (int)MetadataHandler.MetadataFlags.FETCH_LINKS, false)["Links"];
                // Only the presence of the description among entry 6's links is checked.
                Assert.Contains(description, links.Select(l => l["Description"]));
            }
        }

        [Fact]
        public void Metadata_AGeoPointIsReadBackWithItsZAndM()
        {
            using (new LoggedInSession())
            {
                var handler = new MetadataHandler();
                // The arguments are X 1.5, Y 2.5, Z 3.5, M 4.5 and a text, in that order.
                handler.SetEntryGeometryPropertyAsGeoPoint(Repo, 6, 1.5, 2.5, 3.5, 4.5, "here");

                var properties = (IDictionary<string, object>)handler.GetEntryMetadata(Repo, 6, (int)MetadataHandler.MetadataFlags.FETCH_PROPERTIES, false)["Properties"];
                // The geometry's P holds the point; its coordinates are nullable doubles, hence
                // the double?[] expected array.
                var point = ((Obnevio.RepositoryAccess.Spatial.Geometry)properties["Geometry"]).P;
                Assert.Equal(new double?[] { 1.5, 2.5, 3.5, 4.5 }, new[] { point.X, point.Y, point.Z, point.M });
            }
        }

        [Fact]
        public void Metadata_OfAFolder_WithEveryPartAsked_HasNoSignatures()
        {
            using (new LoggedInSession())
            {
                // For folder 2 the reply must have no DigitalSignatures key yet still hold Fields.
                var metadata = new MetadataHandler().GetEntryMetadata(Repo, 2, 127, false);

                Assert.False(metadata.ContainsKey("DigitalSignatures"));
                Assert.NotNull(metadata["Fields"]);
            }
        }

        [Fact]
        public void FormLogic_TheChoicesFollowTheParentFieldsValue()
        {
            using (new LoggedInSession())
            {
                var handler = new MetadataHandler();
                string department = Seed.FieldId("Department").ToString();
                // A client-side change of the Author field, given as a name and value pair.
                var byAuthor = new Dictionary<string, object> { { "name", "Author" }, { "value", "John Doe" } };

                // The document's own Author, then the one the client changed it to.
                Assert.Equal(Seed.FormLogicChoices("Memo", (string)Seed.Entry(7).Elements("field").Single(f => (string)f.Attribute("name") == "Author")),
                    (string[])handler.GetFormLogicValues(Repo, 7, 2, new List<Dictionary<string, object>>())[department]);
                // With that change passed in, the Department choices follow the changed value
                // rather than the stored one.
                Assert.Equal(Seed.FormLogicChoices("Memo", "John Doe"), (string[])handler.GetFormLogicValues(Repo, 7, 2, new List<Dictionary<string, object>> { byAuthor })[department]);
            }
        }

        /// <summary>
        /// Entry info for a single id; Single fails unless exactly one row comes back.
        /// </summary>
        private static IDictionary<string, object> Row(int entryId) =>
            ((System.Collections.IEnumerable)new ListingHandler().GetEntryInfo(Repo, new[] { entryId })["rows"]).Cast<IDictionary<string, object>>().Single();

        [Fact]
        public void Lock_TheEntryStaysLockedUntilUnlocked()
        {
            using (new LoggedInSession())
            {
                var handler = new EntryHandler();
                // An unlocked row has no Locked key at all, rather than a false value.
                Assert.False(Row(6).ContainsKey("Locked"));

                // Locking sets Locked to true in the row, and unlocking removes the key again.
                Assert.True(handler.LockEntry(Repo, 6, true));
                Assert.True((bool)Row(6)["Locked"]);

                Assert.True(handler.UnlockEntry(Repo, 6));
                Assert.False(Row(6).ContainsKey("Locked"));
            }
        }

        // Folder 4 is empty in the seed; the tests that change entries do it there.
        private const int WorkFolder = 4;

        /// <summary>
        /// Six hex characters of a GUID make each name unique per call.
        /// </summary>
        private static string NewName(string prefix) => prefix + " " + System.Guid.NewGuid().ToString("N").Substring(0, 6);

        /// <summary>A new folder in the work folder, made by the handler.</summary>
        private static int NewFolder(EntryHandler handler, string name) => (int)handler.CreateNewFolder(Repo, WorkFolder, name, false)["ID"];

        /// <summary>
        /// Every entry name in the work folder, folders and others, sorted by name.
        /// </summary>
        private static List<string> WorkFolderNames() => Names(new ListingHandler().GetFolderListingPage(Repo, WorkFolder, 0, true, true, ListSortingType.Name_Asc));

        [Fact]
        public void CreateFolder_TwiceUnderOneNameGivesTheSecondAFreeName()
        {
            using (new LoggedInSession())
            {
                var handler = new EntryHandler();
                string name = NewName("Reports");

                // Both calls pass the same name and true last; the second gets a different name
                // and id, and both names are listed.
                var first = handler.CreateNewFolder(Repo, WorkFolder, name, true);
                var second = handler.CreateNewFolder(Repo, WorkFolder, name, true);

                Assert.Equal(name, first["Name"]);
                Assert.NotEqual(name, second["Name"]);
                Assert.NotEqual(first["ID"], second["ID"]);
                Assert.Contains(name, WorkFolderNames());
                Assert.Contains((string)second["Name"], WorkFolderNames());
            }
        }

        [Fact]
        public void Rename_IsSeenByTheNextListing()
        {
            using (new LoggedInSession())
            {
                var handler = new EntryHandler();
                string name = NewName("Draft"), newName = NewName("Final");
                int id = NewFolder(handler, name);

                // RenameEntry returns the name it gave, which must be the one asked for.
                Assert.Equal(newName, handler.RenameEntry(Repo, id, newName, false));
                Assert.Contains(newName, WorkFolderNames());
                Assert.DoesNotContain(name, WorkFolderNames());
            }
        }

        [Fact]
        public void Delete_MovesTheEntryToTheRecycleBin_AndRestoreBringsItBack()
        {
            using (new LoggedInSession())
            {
                var handler = new EntryHandler();
                string name = NewName("Old");
                int id = NewFolder(handler, name);
                // After the delete the folder is gone from the listing and found in the recycle
                // bin by its id.
                Assert.True(handler.DeleteEntry(Repo, id, 0, ""));
                Assert.DoesNotContain(name, WorkFolderNames());
                // The bin is read with 0 and 50 and the entry picked by its id, so other deleted
                // entries in the bin don't matter.
                var bin = (IEnumerable<ListingHandler.RecycleBinEntry>)new ListingHandler().GetRecycleBinFolderListing(Repo, 0, 50)["Data"];
                var deleted = bin.Single(e => e.EntryId == id);
                Assert.Equal(name, deleted.Name);

                // Restoring uses the bin entry's object type and old parent path with the original
                // name, so the folder comes back in the work folder.
                var item = new EntryHandler.ItemToRestore { EntryId = id, ObjectType = deleted.objectType, TargetParentPath = deleted.OldParentPath, TargetName = name };
                handler.RestoreEntriesFromRecycleBin(Repo, new List<EntryHandler.ItemToRestore> { item }, true);
                Assert.Contains(name, WorkFolderNames());
            }
        }

        [Fact]
        public void Tasks_AnAsyncDeleteIsPolledToItsEnd()
        {
            using (new LoggedInSession())
            {
                var handler = new EntryHandler();
                string name = NewName("Temp");
                // The async delete returns a token at once, and progress is polled by that token.
                string token = handler.DeleteEntryAsync(Repo, NewFolder(handler, name), 0, "");
                TaskHandler.WAMAsyncOpStatusForClient status = null;
                // Polls every 100 ms for up to 100 tries, about ten seconds, stopping once
                // progress reaches 100; if it never does, the asserts below fail.
                for (int i = 0; i < 100 && (status == null || status.Progress < 100); i++)
                {
                    System.Threading.Thread.Sleep(100);
                    status = new TaskHandler().GetProgresses(Repo, new[] { token }).Single();
                }

                Assert.Equal(token, status.Token);
                Assert.Equal(100, status.Progress);
                // Error is passed as the failure message so that a failed task shows it.
                Assert.True(string.IsNullOrEmpty(status.Error), status.Error);
                Assert.DoesNotContain(name, WorkFolderNames());
            }
        }

        [Fact]
        public void Annotations_EachPageListsItsOwnNotes()
        {
            using (new LoggedInSession())
            {
                var handler = new AnnotationHandler();
                // Seed.NotesByPage gives entry 5's note count per page, with index 0 for page 1.
                int[] notesByPage = Seed.NotesByPage(5);

                for (int page = 1; page <= notesByPage.Length; page++)
                {
                    // Page numbers are one-based, so page p is compared with notesByPage[p - 1];
                    // page 1 with index 0, for example.
                    Assert.Equal(notesByPage[page - 1], handler.GetAnnotations(Repo, 5, 0, page).Annotations.Length);
                }
            }
        }
    }
}
