/*
 * Takes the rectangle of one word on page 1 of document 5 and sends it to GetStartEndPosList as a
 * selection. The test then checks that the returned text range cuts exactly "1001" out of
 * GetPageText. It feeds that range to GetCoveredWordsByStartEnd and checks that it gives back the
 * same single rectangle.
 */
using System.Linq;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Common;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // A selection on a page gives the text range of the words under it
    // (DocumentHandler.GetStartEndPosList), and that range is highlighted on the same words
    // (DocumentHandler.GetCoveredWordsByStartEnd).
    [Collection("Repository")]
    public class TextHighlightTests
    {
        [Fact]
        public void TextHighlight_ASelectionGivesItsWordsRange_AndTheRangeHighlightsThatWord()
        {
            using (var login = new LoggedInSession())
            {
                WAMRepository repo = login.Repository;
                PageInfo page = repo.PageCache.GetPages(repo, 5, OpenOption.UseCached).GetPage(1);
                LfRectangle word = repo.WordLocationCache.GetWordLocations(page)[4].rect; // "1001", after "ACME Supplies Ltd. Invoice"
                var handler = new DocumentHandler();
                var selection = new DocumentHandler.AnnotationRequest { docID = 5, pagenum = 1, left = word.Left, top = word.Top, right = word.Right, bottom = word.Bottom };

                // One selection goes in, so exactly one block must come back.
                BlockAnnotationInfo block = Assert.Single(handler.GetStartEndPosList(LoggedInSession.RepositoryName, new[] { selection }));
                Assert.True(block.hasTextPos);
                // The end position is exclusive: a block from s to s+4 yields the four characters
                // of "1001".
                Assert.Equal("1001", handler.GetPageText(LoggedInSession.RepositoryName, 5, 1).Substring(block.textStartPos, block.textEndPos - block.textStartPos));

                RectangleInfo selected = Assert.Single(block.Rectangles);
                RectangleInfo covered = Assert.Single(handler.GetCoveredWordsByStartEnd(LoggedInSession.RepositoryName, 5, 1, block.textStartPos, block.textEndPos));
                // The four edges are compared as arrays, so a mismatch reports every edge at once.
                Assert.Equal(new[] { selected.Left, selected.Top, selected.Right, selected.Bottom }, new[] { covered.Left, covered.Top, covered.Right, covered.Bottom });
            }
        }
    }
}
