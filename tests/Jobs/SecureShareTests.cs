/*
 * The test shares documents 5 and 8 through SecureShareHandler, lists the shares sent from an
 * address made for this run, and revokes one recipient of the first share. Filtering on that
 * unique sender keeps shares from other runs out of every count.
 */
using System.Linq;
using Obnevio.WebAccessMobile.HTTPHandlers;
using Obnevio.WebAccessMobileCommon.FileShare.DataObjects;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // Documents shared by link through the file-share service at the endpoint in the
    // settings (its stand-in on this machine), listed for the user who sent them, then revoked
    // for one recipient.
    [Collection("Repository")]
    public class SecureShareTests
    {
        private const string Repo = LoggedInSession.RepositoryName;

        [Fact]
        public void SharedDocuments_AreListedForTheSender_AndRevokedPerRecipient()
        {
            using (new LoggedInSession())
            {
                var handler = new SecureShareHandler();
                string[] recipients = { "ann@example.com", "bob@example.com" };
                string sender = "sender" + System.Guid.NewGuid().ToString("N") + "@example.com";
                // Two documents go to two recipients each.
                Assert.True(handler.ShareFiles(Repo, new[] { 5, 8 }, 7, sender, recipients, "s3cret", "Files", "See the files", 0, ""));

                FileShareInfo[] mine = handler.GetShareListing(Repo).Where(s => s.SenderEmail == sender).ToArray();
                // The listed file names follow the seeded names of entries 5 and 8, in that order.
                Assert.Equal(new[] { (string)Seed.Entry(5).Attribute("name"), (string)Seed.Entry(8).Attribute("name") }, mine.Select(s => s.File.FileName));
                Assert.Equal("application/pdf", mine[0].File.MimeType); // pages are shared as a PDF
                Assert.All(mine, s => Assert.Equal(recipients, s.Recipients.Select(r => r.Email)));
                Assert.All(mine.SelectMany(s => s.Recipients), r => Assert.Equal(ShareTokenStatus.ACTIVE, r.Status));

                // This is the second recipient of the first shared file.
                ShareRecipient revoked = mine[0].Recipients[1];
                Assert.True(handler.RevokeShares(Repo, new[] { revoked }));

                var after = handler.GetShareListing(Repo).Where(s => s.SenderEmail == sender).SelectMany(s => s.Recipients).ToArray();
                Assert.Equal(ShareTokenStatus.REVOKED, after.Single(r => r.ShareToken == revoked.ShareToken).Status);
                // Two files with two recipients each make four tokens; one is revoked, which
                // leaves three active.
                Assert.Equal(3, after.Count(r => r.Status == ShareTokenStatus.ACTIVE));
            }
        }
    }
}
