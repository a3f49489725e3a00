/*
 * Tests OfficeIntegrationService on a session set up by LoggedInSession: entry lookup, listings,
 * settings, electronic-document flags, text and PDF import, metadata and signatures. Expected
 * values come either from Seed (entry names, folder children, the "edoc" attribute) or from
 * reading the document back on the session with Document.GetDocumentInfo. Service results carry
 * Success and Error. The tests check Success first and pass Error as the assertion message, so a
 * failure shows the service's own error.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobile.App_Services;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;
using static Obnevio.WebAccessMobile.App_Services.OfficeIntegrationService;

namespace Obnevio.Tests.Jobs
{
    // The Office plug-in's service, on the session a log-in made.
    [Collection("Repository")]
    public class OfficeIntegrationTests
    {
        private const string Repo = LoggedInSession.RepositoryName;

        [Fact]
        public void OfficeService_EntryListingAndSettingsOfTheLoggedInUser()
        {
            using (new LoggedInSession())
            {
                var service = new OfficeIntegrationService();

                // Entry 5's name must match the seed data.
                var entry = service.GetEntryById(Repo, 5);
                Assert.True(entry.Success, entry.Error?.ToString());
                Assert.Equal((string)Seed.Entry(5).Attribute("name"), entry.ResultEntry.Name);

                var listing = service.RetrieveEntryListing(Repo, 2, new string[0]);
                Assert.True(listing.Success, listing.Error?.ToString());
                // The seed's children of folder 2, sorted, must equal the listing's display names
                // in the order the listing gives them.
                Assert.Equal(Seed.Children(2).OrderBy(n => n), listing.Results.Select(r => r.DisplayName));

                // A setting saved through the service is what the settings call reads next.
                bool autoname = !service.GetSettings(Repo).AutonameImportFiles;
                // The setting is sent as the string "true" or "false" under a "[Settings]" key.
                // Flipping the current value makes a change visible whatever the starting state.
                Assert.True(service.SaveSetting(Repo, "[Settings]AutonameImportFiles", autoname ? "true" : "false").Success);
                Assert.Equal(autoname, service.GetSettings(Repo).AutonameImportFiles);
            }
        }

        [Fact]
        public void OfficeService_MarksElectronicDocuments_InListingsAndSecurity()
        {
            using (new LoggedInSession())
            {
                var service = new OfficeIntegrationService();

                // Folder 3 is expected to hold both electronic and ordinary documents.
                var listing = service.RetrieveEntryListing(Repo, 3, new string[0]);
                Assert.True(listing.Success, listing.Error?.Message);
                foreach (var row in listing.Results)
                {
                    bool electronic = Seed.Entry(row.Id).Attribute("edoc") != null;
                    // Each row carries the electronic flag exactly when the seed entry has an
                    // "edoc" attribute.
                    Assert.Equal(electronic, row.Flags.HasFlag(OfficeIntegrationService.OPEntryFlags.IsElectDocument));
                }
                // Single requires exactly one electronic document in folder 3.
                int edoc = listing.Results.Single(r => Seed.Entry(r.Id).Attribute("edoc") != null).Id;

                var security = service.RetrieveEntrySecurity(Repo, edoc);
                Assert.True(security.Success, security.Error?.Message);
                Assert.True(security.Security.Flags.HasFlag(OfficeIntegrationService.OPEntrySecurityFlags.IsElectDocument));
            }
        }

        /// <summary>
        /// Returns each page's text in page order.
        /// </summary>
        private static string[] Texts(LoggedInSession login, int id)
        {
            // Reads the document fresh on the session, so the result reflects the latest import.
            var document = Document.GetDocumentInfo(id, login.Repository.Session);
            return document.GetPageInfos(document.AllPages).Select(page => page.ReadTextPagePart().ReadToEnd()).ToArray();
        }

        [Fact]
        public void OfficeService_ImportsClientText_ThenAPdfAsTheOptionsSay()
        {
            using (var login = new LoggedInSession())
            {
                var service = new OfficeIntegrationService();
                // A document that starts with two pages of text.
                int id = EditPagesTests.NewDocument(login, "old 1", "old 2");

                // A one-block upload: the text becomes the document's text, the pages after it go.
                byte[] text = Encoding.Unicode.GetBytes("client text");
                // UTF-16 bytes with their byte count, e.g. "client text" is 11 characters and 22
                // bytes.
                var extraction = service.TextExtraction(Repo, id, new OPTextExtractionData { TextData = text, TextLength = text.Length, HasText = true });
                Assert.True(extraction.Success, extraction.Error?.Message);
                // Only one text is left, so the pages after the first were removed.
                Assert.Equal(new[] { "client text" }, Texts(login, id));

                var builder = new PdfDocumentBuilder();
                // A single A4 page with one line of Helvetica text, so the imported text is known
                // exactly.
                builder.AddPage(PageSize.A4).AddText("PDF text", 12, new PdfPoint(25, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
                byte[] pdf = builder.Build();
                // Pages as images without ImportPDFEdoc keep no electronic document.
                Assert.True(service.ImportPDFDocument(Repo, id, new OPPDFImportData { PDFData = pdf, PDFLength = pdf.Length, ImportPDFPages = true }).Success);
                // This import asked for pages without ImportPDFEdoc, so the document is still not
                // electronic.
                Assert.False(Document.GetDocumentInfo(id, login.Repository.Session).IsElectronicDocument);
                var import = service.ImportPDFDocument(Repo, id, new OPPDFImportData { PDFData = pdf, PDFLength = pdf.Length, ImportText = true, ImportPDFEdoc = true });
                Assert.True(import.Success, import.Error?.Message);
                // The PDF's text replaces the client text.
                Assert.Equal(new[] { "PDF text" }, Texts(login, id));
                var document = Document.GetDocumentInfo(id, login.Repository.Session);
                // Importing as an electronic document gives the document the PDF's extension.
                Assert.Equal("pdf", document.Extension);
                Assert.True(document.IsElectronicDocument);
            }
        }

        [Fact]
        public void OfficeService_ImportsAnUploadThatIsNoImageAsText()
        {
            using (var login = new LoggedInSession())
            {
                var service = new OfficeIntegrationService();
                int id = EditPagesTests.NewDocument(login);

                byte[] data = Encoding.UTF8.GetBytes("plain text");
                // The bytes are plain UTF-8 text with FileType 0, and the service stores them as
                // the document's text.
                var import = service.ImportDocument(Repo, id, new OPDocImportData { Data = data, DataLength = data.Length, FileType = 0 });
                Assert.True(import.Success, import.Error?.Message);
                Assert.Equal(new[] { "plain text" }, Texts(login, id));
            }
        }

        [Fact]
        public void OfficeService_MetadataSavedIsReadBack_SignedAndVerified_AndListedAsADocument()
        {
            using (var login = new LoggedInSession())
            {
                var service = new OfficeIntegrationService();
                int id = EditPagesTests.NewDocument(login, "invoice");
                // Builds the metadata with only the invoice number varying, so the second save
                // changes exactly one field.
                OPMetadataValue Metadata(string number) => new OPMetadataValue
                {
                    TemplateName = "Invoice",
                    FieldValues = new[]
                    {
                        new OPFieldValue { FieldName = "Invoice Number", FieldValue = new object[] { number } },
                        new OPFieldValue { FieldName = "Amount", FieldValue = new object[] { "99.5" } },
                    },
                    TagValues = new[] { new OPTagValue("Urgent", "call back") },
                };
                Assert.True(service.SetEntryMetadata(Repo, id, Metadata("X-1")).Success);

                OPMetadataValue read = service.GetEntryMetadata(Repo, id).ResultMetadata;
                Assert.Equal("Invoice", read.TemplateName);
                // Each field holds a single value, read back by field name in a fixed order.
                Assert.Equal(new[] { "X-1", "99.5" }, new[] { "Invoice Number", "Amount" }.Select(n => read.FieldValues.Single(f => f.FieldName == n).FieldValue.Single()));
                Assert.Equal("call back", read.TagValues.Single(t => t.TagName == "Urgent").Comment);

                // The client signs the manifest the service gives; a later change makes the signature invalid.
                var certificate = DigitalSignaturesTests.Certificate(DigitalSignaturesTests.SignerPfx);
                // The manifest comes from the service, so the signature covers whatever the
                // service puts in it.
                byte[] manifest = service.GetManifest(Repo, new OPDocSigArguments { DocumentId = id }).Result.ManifestData;
                // Signs with the test certificate's RSA private key, using SHA-1 and PKCS#1 v1.5
                // padding.
                byte[] value = certificate.GetRSAPrivateKey().SignData(manifest, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
                // The raw certificate bytes go with the signature for verification.
                Assert.True(service.SignDocument(Repo, new OPDocSigArguments { DocumentId = id, PublicCertData = certificate.RawData, SigData = value }).Success);
                // The document is expected to carry exactly this one signature.
                int[] signatures = { service.GetSignatures(Repo, id).Result.Single().SignatureId };
                Assert.Equal(OPVerificationStatus.Success, service.VerifySignatures(Repo, id, signatures, false).Result.Single().Status);
                service.SetEntryMetadata(Repo, id, Metadata("X-2"));
                // After the invoice number changes, the same signature no longer verifies, so the
                // manifest covers the metadata.
                Assert.Equal(OPVerificationStatus.InvalidSignature, service.VerifySignatures(Repo, id, signatures, false).Result.Single().Status);

                var document = Document.GetDocumentInfo(id, login.Repository.Session);
                // Searches by the document's exact name, which must return exactly one row.
                OPEntryListing row = service.RetrieveSearchListing(Repo, "{LF:Name=\"" + document.Name + "\"}", new string[0]).Results.Single();
                Assert.Equal(document.Path, row.Path);
                // OPEntryFlags.None is zero, so the expected value is IsDocument alone: no
                // electronic flag and nothing else.
                Assert.Equal(OPEntryFlags.None | OPEntryFlags.IsDocument, row.Flags);
            }
        }
    }
}
