/*
 * Tests call the common library's saved-search and annotation utilities directly, within a
 * logged-in repository session. The saved-search test serialises a definition to XML, saves it,
 * checks that a second save under the same name is refused, finds it in the listing, then reads it
 * back and runs its query as a repository search. The annotation test loads the single annotation
 * on page 1 of document 5, changes its comment through SaveComment, and puts the original comment
 * back in a finally block, so the seeded value holds for later tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Search;
using Obnevio.WebAccessMobileCommon.UserSettings;
using Obnevio.WebAccessMobileCommon.Util;
using WebAccessMobileCommon.Util;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // The saved-search and annotation jobs of the common library (002), behind a log-in.
    [Collection("Repository")]
    public class SavedSearchAndAnnotationJobTests
    {
        [Fact]
        public void SavedSearch_IsListedKeptFromOverwriteAndRunsAsItsQuery()
        {
            // The search is saved for the current user, so logging in as a named user ties it to
            // that account.
            using (var login = new LoggedInSession("jdoe", "jdoepass"))
            {
                WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject();
                // A name unique to this run means the first save cannot meet one left by an
                // earlier run.
                string name = "Invoices " + Guid.NewGuid().ToString("N");
                var definition = new WAMSearchDefinition
                {
                    Name = name, BasicString = "invoice", SearchText = "1", SearchNames = "1", SearchFields = "0", SearchAnnotations = "0",
                    Attributes = new WAMSearchAttribute[0],
                };
                string xml;
                using (var writer = new StringWriter())
                {
                    // The serialised definition is the XML that SaveSearchXML stores and
                    // GetSavedSearchDefinition later returns as an object.
                    new XmlSerializer(typeof(WAMSearchDefinition)).Serialize(writer, definition);
                    xml = writer.ToString();
                }

                // The first save of the new name succeeds.
                Assert.True(WAMSavedSearches.SaveSearchXML(login.Repository, session, name, xml, Guid.NewGuid(), false,
                    ObjectOwnerType.CURRENT_USER, null, "", ObjectOwnerType.CURRENT_USER, null));
                // The same call with the same name but other XML returns false, which shows the
                // saved search is not overwritten.
                Assert.False(WAMSavedSearches.SaveSearchXML(login.Repository, session, name, "<other />", Guid.NewGuid(), false,
                    ObjectOwnerType.CURRENT_USER, null, "", ObjectOwnerType.CURRENT_USER, null));
                Assert.Contains(WAMSavedSearches.GetSavedSearches(login.Context, LoggedInSession.RepositoryName), item => item.Name == name);

                WAMSearchDefinition saved = WAMSavedSearches.GetSavedSearchDefinition(session, LoggedInSession.RepositoryName, name, Guid.Empty, null, null, false);
                // The saved definition is turned back into a query string, which becomes the
                // Command of a plain repository search.
                var search = new Search(login.Repository.Session) { Command = WAMSavedSearches.GetQueryStringFromSearch(session, LoggedInSession.RepositoryName, saved) };
                SearchResultListing found = search.GetResultListing(new SearchListingSettings());
                // Result rows are numbered from 1, hence Range(1, RowCount).
                Assert.Contains("Invoice 1001", Enumerable.Range(1, found.RowCount).Select(row => found.GetDatumAsString(row, SystemColumn.Name)));
            }
        }

        [Fact]
        public void Annotations_AreListedWithTheirPlace_AndASavedCommentIsListedNext()
        {
            using (var login = new LoggedInSession())
            {
                WAMRepository repo = login.Repository;
                WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject();
                var document = (DocumentInfo)repo.OpenEntries.GetEntry(5, OpenOption.UseCached, ShortcutOption.FollowShortcut);
                DocumentPageCache pages = repo.PageCache.GetPages(repo, 5, OpenOption.UseCached);
                PageInfo page = pages.GetPage(1);

                // Single also asserts that page 1 holds exactly one annotation.
                AnnotationInfo note = AnnotationUtil.LoadAnnotations(document, page, pages, repo.Session.UserIdentity, false, repo.Session).Single();
                Assert.Equal((int)AnnotationType.StickyNote, note.Type);
                // The note's vertical position must be the seeded 60.
                Assert.Equal(60, ((StickyNoteAnnotationInfo)note.MoreInfo).Position.Y);
                Assert.True(note.UserCanChange); // the user created it

                // The original comment is kept so the finally block can restore it.
                string original = note.Comment;
                try
                {
                    // A unique suffix shows the comment now read back was written by this run.
                    SaveComment(login, session, note.ID, page.PageId, "Checked on " + Guid.NewGuid().ToString("N"), out List<AnnotationType> updated);
                    // Only the sticky note's type is reported as updated.
                    Assert.Equal(AnnotationType.StickyNote, Assert.Single(updated));
                    AnnotationInfo next = AnnotationUtil.LoadAnnotations(document, page, pages, repo.Session.UserIdentity, false, repo.Session).Single();
                    Assert.StartsWith("Checked on ", next.Comment);
                }
                finally
                {
                    // The restore runs even when an assertion above fails, so the repository keeps
                    // its seeded comment.
                    SaveComment(login, session, note.ID, page.PageId, original, out _);
                }
            }
        }

        /// <summary>
        /// Changes are first registered against the session, repository, document 5 and the page,
        /// then saved for document 5, and finally the pending changes are cleared, so that the next
        /// call starts with none; the document id is fixed at 5.
        /// </summary>
        private static void SaveComment(LoggedInSession login, WebAccessMobileSession session, int annotationId, long pageId, string comment, out List<AnnotationType> updated)
        {
            // The annotation id is passed as a string, and only the Comment property is changed.
            var change = new AnnotationChangeInfo { AnnID = annotationId.ToString(), AnnProperty = "Comment", AnnValue = comment };
            AnnotationUtil.RegisterAnnotationChanges(session, LoggedInSession.RepositoryName, new[] { change }, 5, pageId, true);
            updated = new List<AnnotationType>();
            AnnotationUtil.SaveAnnotationChanges(LoggedInSession.RepositoryName, 5, session, login.Context, ref updated);
            AnnotationUtil.ClearDocumentChanges(login.SessionId, LoggedInSession.RepositoryName, 5);
        }
    }
}
