/*
 * Signs a new document through SigningHandler with an RSA signature over its version-0 manifest,
 * with or without a PNG image, then reads that signature's image back through
 * SignatureImageHandler.ProcessRequest. Sign returns the document id and signature id as a pair,
 * which SignatureImage posts as the request's query. One fact checks that a supplied image comes
 * back unchanged, the other that a signature without one still gets a PNG of fixed size.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using Obnevio.WebAccessMobile.HttpHandlers;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // The image of a signature (SignatureImage.aspx), through SignatureImageHandler's
    // ProcessRequest, for a signature the signing handler kept.
    [Collection("Repository")]
    public class SignatureImageTests
    {
        private const string Repo = LoggedInSession.RepositoryName;

        /// <summary>Signs a new document with the image (or none) and gives the document and signature ids.</summary>
        private static Tuple<int, string> Sign(LoggedInSession login, byte[] image)
        {
            var handler = new SigningHandler();
            int id = EditPagesTests.NewDocument(login, "Contract text");
            // The pfx must carry a private key, because GetRSAPrivateKey below signs with it.
            var certificate = new X509Certificate2(Convert.FromBase64String(DigitalSignaturesTests.SignerPfx), "test", X509KeyStorageFlags.Exportable);
            // The handler returns the manifest as base64, so it is decoded and the signature
            // covers the raw manifest bytes.
            byte[] manifest = Convert.FromBase64String(handler.GetManifestByIdVersion(Repo, id, 0));
            // SHA-256 with PKCS#1 padding is the pairing named by the "RSA-SHA256" argument passed
            // to the handler below.
            byte[] signature = certificate.GetRSAPrivateKey().SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // With no image, both the image data and its content type are passed as null, not as
            // empty strings.
            Assert.True(handler.SignDocManifestByIdVersion(Repo, id, 0, Convert.ToBase64String(certificate.RawData), Convert.ToBase64String(signature),
                "Signed", image == null ? null : Convert.ToBase64String(image), image == null ? null : "image/png", false, null, "RSA-SHA256"));
            // The document is new, so the single listed signature is the one just made; more than
            // one fails the test.
            Dictionary<string, object> listed = Assert.Single(handler.GetSignaturesById(Repo, id));
            // Listing values are typed object, so the id is turned into text for the query string.
            return Tuple.Create(id, listed["SignatureID"].ToString());
        }

        private static byte[] SignatureImage(LoggedInSession login, Tuple<int, string> signed)
        {
            HttpContext context = PostedRequest.Start(login, "SignatureImage.aspx",
                "repoName=" + Repo + "&documentId=" + signed.Item1 + "&signatureId=" + signed.Item2);
            new SignatureImageHandler().ProcessRequest(context);
            // The no-image case also answers with image/png.
            Assert.Equal("image/png", context.Response.ContentType);
            return PostedRequest.OutputBytes(context);
        }

        [Fact]
        public void SignatureImage_IsTheImageSignedWith()
        {
            using (var login = new LoggedInSession())
            {
                byte[] png = StampAndAttachmentImageTests.Png(60, 20, g => g.DrawLine(Pens.Blue, 2, 15, 57, 4));

                // Assert.Equal compares the arrays byte by byte, so the handler must return the
                // stored bytes as they were given, not a re-encoded picture.
                Assert.Equal(png, SignatureImage(login, Sign(login, png)));
            }
        }

        [Fact]
        public void SignatureImage_OfASignatureWithoutOneIsTheNoImagePicture()
        {
            using (var login = new LoggedInSession())
            using (var image = new Bitmap(new MemoryStream(SignatureImage(login, Sign(login, null)))))
            {
                Assert.Equal(ImageFormat.Png, image.RawFormat);
                // The picture's 192 by 96 size does not come from the signature, which has no
                // image.
                Assert.Equal(new Size(192, 96), image.Size);
            }
        }
    }
}
