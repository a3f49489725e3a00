/*
 * Tests document creation through EntryHandler.CreateNewDocument inside a LoggedInSession,
 * checking the reply's DocumentCreated, Name, ID and rowNum entries against folder listings and
 * against GetNewFolderNameSuggestion. Names come from NewName and listings from Names, both
 * imported from MoveCopyDeleteTests, and every document goes to DefaultVolume.
 */
using System;
using System.Linq;
using Obnevio.WebAccessMobile.HttpHandlers;
using Xunit;
using static Obnevio.Tests.Jobs.MoveCopyDeleteTests;

namespace Obnevio.Tests.Jobs
{
    // Beyond folders: a new document and the name suggestion the client asks for first,
    // through the entry handler.
    [Collection("Repository")]
    public class CreateDocumentTests
    {
        private const string Repo = LoggedInSession.RepositoryName;
        private const int DefaultVolume = 1; // Seed.xml: volume DEFAULT

        [Fact]
        public void CreateDocument_UnderATakenName_GetsTheNameSuggestedForIt()
        {
            using (new LoggedInSession())
            {
                var handler = new EntryHandler();
                int folder = (int)handler.CreateNewFolder(Repo, WorkFolder, NewName("Scans"), false)["ID"];
                string name = NewName("Receipt");

                // The first document keeps the name as asked, which the reply's Name confirms.
                var first = handler.CreateNewDocument(Repo, folder, name, true, DefaultVolume, false);
                Assert.True((bool)first["DocumentCreated"]);
                Assert.Equal(name, first["Name"]);

                // The suggestion is asked for once the name is taken, so it must differ from it;
                // the second creation under the same name must then land on exactly this
                // suggestion.
                string suggestion = (string)handler.GetNewFolderNameSuggestion(Repo, folder, name, true)["NewFolderNameSuggestion"];
                Assert.NotEqual(name, suggestion);

                var second = handler.CreateNewDocument(Repo, folder, name, true, DefaultVolume, false);
                Assert.Equal(suggestion, second["Name"]);
                Assert.NotEqual(first["ID"], second["ID"]);
                // The folder then holds just the two names, and Names returns them sorted.
                Assert.Equal(new[] { name, suggestion }.OrderBy(n => n), Names(folder));
                // rowNum is one-based: it equals the suggestion's index in the sorted listing plus
                // one, so if the suggestion sorts second, its index is 1 and rowNum is 2.
                Assert.Equal(Names(folder).IndexOf(suggestion) + 1, Convert.ToInt32(second["rowNum"]));
            }
        }

        [Fact]
        public void NameSuggestion_ForTheNameOfAVersionedDocument_SaysItIsVersioned()
        {
            using (new LoggedInSession())
            {
                var handler = new EntryHandler();
                string name = NewName("Policy");
                int docId = (int)handler.CreateNewDocument(Repo, WorkFolder, name, false, DefaultVolume, false)["ID"];
                Assert.True(handler.PutUnderVersionControl(Repo, docId));

                // Besides a name, the suggestion reply reports whether the taken name belongs to a
                // versioned document.
                var suggestion = handler.GetNewFolderNameSuggestion(Repo, WorkFolder, name, true);

                Assert.True((bool)suggestion["IsUnderVersionControl"]);
            }
        }

        [Fact]
        public void NewVersion_UnderANameTooLongForAnyDocument_IsNotCreated()
        {
            using (new LoggedInSession())
            {
                var handler = new EntryHandler();
                foreach (bool willAddPages in new[] { true, false })
                {
                    // Both willAddPages values are tried with a 300-character name and newVersion
                    // set, and neither may create a document.
                    var reply = handler.CreateNewDocument(Repo, WorkFolder, new string('n', 300), false, DefaultVolume, willAddPages, newVersion: true);

                    Assert.False((bool)reply["DocumentCreated"]);
                }
            }
        }
    }
}
