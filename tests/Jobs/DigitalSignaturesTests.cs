/*
 * Signs test documents through the signing handler the way a client would. The handler gives a
 * base64 manifest, the test signs the decoded bytes with RSA, SHA-256 and PKCS#1 v1.5 padding
 * using the private key of an embedded PKCS#12 certificate, and it sends back the certificate's
 * raw bytes with the signature. The first test checks that the signature is listed and verified as
 * valid, and that both turn invalid once a page's text changes. The other two use versioned
 * documents: a signature made after the first version is deleted lands on version 2, and a second
 * signer countersigns over the manifest that includes the existing signature, leaving both valid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileResources;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // Digital signatures, through SigningHandler as the handler dispatch calls it. The
    // test plays the client: it signs the manifest the handler gives with a key of its own.
    [Collection("Repository")]
    public class DigitalSignaturesTests
    {
        /// <summary>
        /// Every handler call in these tests names the seeded repository.
        /// </summary>
        private const string Repo = LoggedInSession.RepositoryName;

        // A self-signed signing certificate (CN=Signing Tester, RSA, valid for 100 years) with its
        // key, as PKCS#12 with the password "test" (Mono cannot make one at run time).
        internal const string SignerPfx =
            "MIIGCQIBAzCCBc8GCSqGSIb3DQEHAaCCBcAEggW8MIIFuDCCArcGCSqGSIb3DQEHBqCCAqgwggKkAgEAMIICnQYJKoZIhvcNAQcB"
            + "MBwGCiqGSIb3DQEMAQMwDgQIfGTWHiVwLKACAggAgIICcAYA1nmJ1/bHAHmBghxXxukWd+u25skzFkbv58BLgRf1QjKFCdqT4kOD"
            + "rJTCfL+Pq+f0Ht2UU6+AsbFyZ8V+tw8eCXdf6rSJcCE+BopCWI2SUsBMDIevtc6RoScI0KSU7LIXsydqrtRDz5Hnmx7dU7EWJGt4"
            + "hap9T3vjSAQN7y4jPx1SfeQLUSL4u30Y1k+2/ovlJWf3vU7AFZFNuAK0MZgmETihmJA2IJGpl4wprNGKH0fdkXy5sP7vf6xf+qoz"
            + "Tjx1dROstpDL31NFrBxk4WNaj+nHcsK0R2DA74DUBjLkPHxC3rocGDWZpe68CEW+VqjhjXyQjjacC/M9nCVv8iifUbewlsfC/uKU"
            + "jzdc4MgL0tbgopkNmPGrQ6w8opzKdpkTLhQ3AnSAtwYffxZVfA7xO2MNs2iL0sYt0IoizCChXA4MATlE858T2lPd8xNlrF3yLgYj"
            + "lX5STKrJY/AOIkG/1yaXZJOyWdwjKV+GtEH1TU3mtF6jOJo6fN0rJV1g4bxbtatuwxpXBYpKtNOjtLi0b1QM1QwMrPkXrj5ykz5D"
            + "uag4u9hxIUtiNNgVkgajdwaTbrVuhq2uENBaUWgA/hBO7CfYaxalEA6ptu2KDTgJlks2t7JKZBmveR1W9vxWbsdvY0hMVJFmFN61"
            + "SHJ6qiJ7R9R293/NpvDH4n5spr4/XO68/hXyrcn1jajzIxgC4j/eOXk46dUjgP3y6qjhr9UZmFfSk3WUKGAcxXgerrhD5GsloXBD"
            + "KghuwM2fg/rC0a5MdHG0rqWfoY5kOKDTaVurenL/meiVAJu+dQPVL1t7ZRKKuKevKSYE7sRW6zziGDCCAvkGCSqGSIb3DQEHAaCC"
            + "AuoEggLmMIIC4jCCAt4GCyqGSIb3DQEMCgECoIICpjCCAqIwHAYKKoZIhvcNAQwBAzAOBAiSzds/7Ewj7QICCAAEggKAjhFWyj8c"
            + "UNtewtYgumpGbvNj+jWfvopbSAcJrL8n+W4n4wzJN1rdMlE4JgrD3yScYIsb6uDBRD3iccXg/Tn1a7n7pvFSSHq9DyRrUEwwodz+"
            + "gzoDMKTo8Ee1dB9BT9+VWCjNMWshYNBrwRZHPLL9t9TP87UFpd9QPzEkMaeRw6XMESGnftLij00rV1eIhDu4JkXjWBochLNm8rsz"
            + "GITlP0/wdgmu+eh10l/u6JLoPSXoxk3MsMN0dn0g5WWa66is6zDjDUn60rHnXkMP8lIPlgrGSgVUt6BietMs7WEWnc6pefzNcgB/"
            + "mlxC/w6dlnOWLL79Ggj/V3gFMMfsYe8orQ8K4EsDxxSQxX1Z+zpi4r8uU2QWAjUy1XZxfnSuc44HKj0SNu1dLTGC2+h4wipilf1f"
            + "HkXL2bfN0Zx/RNdOwrkIXOa4x9p+ly6vvDuhEh5Dv08llBfDlS2ZXaW/VWw1AzEpSCbZbsYQo7qO0NyIcQlW8JFSptJzZGlpSiHw"
            + "vvLpoSLSKlzwlY7y4OIbfiqOmhfU2pv1x2X2rX2pnF+xPxYQzqoO84HQZm6mSMeYKRUIBPxICeOmDKE84fyCCSMx70EOhrZ5odH9"
            + "Jtx5nv5fM4XhdX7/R+L1bNKDZDWeutDr+4xq0PbR4IfgJhrcTvQuJDXU2TQJardbTQpPmNgLvoU6z16pqhQ59etX2voQ4/8V7Exo"
            + "rb1JFOGJe5mAemInOUuFEayYqEDtwUXcDFnsVBlohasFW7MctuwxDEeGo1pCOayLhUm7S7nWxI2B+dFZb+jhI8ofWHmkMQyFElD1"
            + "vhQSlCUtOPbqF0DgOlmLuZ93plF8xOGrfm5io8m1TrfUWTElMCMGCSqGSIb3DQEJFTEWBBQx5qTVlwfyZvliz6JkeTSxxbZq/TAx"
            + "MCEwCQYFKw4DAhoFAAQUp8Uvw6dOvBvOA9XGkTmA1vsthMwECISgTwSEsMv2AgIIAA==";

        // A second one (CN=Second Signer), made the same way.
        private const string SecondSignerPfx =
            "MIIGCQIBAzCCBc8GCSqGSIb3DQEHAaCCBcAEggW8MIIFuDCCArcGCSqGSIb3DQEHBqCCAqgwggKkAgEAMIICnQYJKoZIhvcNAQcB"
            + "MBwGCiqGSIb3DQEMAQMwDgQIPyhMkqxcG4kCAggAgIICcK/HG6EwxtPL/OXme/2x5f9cldvigdAjX2BJcBpZwOOPs0rzcNZn1rU8"
            + "Uo/7d3n2e5cA+LxV4xJH9UxElFEx1bGEwx+8wAMl5BIz/54K6gJdIkjHUqvwyPdRtwYwDxpYiowabknC6+Eb6DzkT6tiecQGVHlu"
            + "O6Pu7twai6oD1JHAN7Brxy6abWbGIjAEM1oSfBtdbcX7XWY7J7mKhCN0OvBvmyj4Kcdv31iQ9Ozv+Gv5ii37nGB9SmXOP1XPIs/k"
            + "m9uRfSXnp7cG8/T8eaNv/YtqvzIkkK+FigFvK5i9O/ENYTUAdtvynGi5g6aFEGWRBodFEIrYklbNyl5KAqpnklDcsgW33b2MRKRz"
            + "gDEfxutV3Sx3j9/Qv5hJK7VsuoPqSInlJrnfsbZF9hcOZeSj09frsq88fa3l7H8d/1gfjF82CCCNwX5nml5IvAByRtWs2b8vpqpd"
            + "RrdUMdlqZwQ+y+gWw2+pXH3puRr596YUWlvVgrcGCdN/IiPsJztrX9X3lu1Dqcq+5uyGPP/dHgeHunq2+rdieU71QuOm+m3u5/tO"
            + "lXxDPc0ew23OpA94qxfsgGceTolmFHL/Dhd5DC1fPESxVNYJSLMQovtNt+hEcE++37AadMqjfAN3Hqxoh7Gu9Sz3nSUIqlxftmOC"
            + "ywFRewwum9wctOrPZS7EB3Taeucs/z5yt185spu5z6/xBsxaTRIrdwUypyjiUa8wvfQ6+sFS5z3euFSf7bA3Zu2x+k/W+ZPlLsh+"
            + "TK6PD/eaVE4i4xmpNca0+PkQuEbChKF2R4ucvxiLvdR/8Qs/q2y/w+uUGBBg3y9vgG1U4Ge03jQALDCCAvkGCSqGSIb3DQEHAaCC"
            + "AuoEggLmMIIC4jCCAt4GCyqGSIb3DQEMCgECoIICpjCCAqIwHAYKKoZIhvcNAQwBAzAOBAgY1PafSny1YgICCAAEggKA9hWm3VqH"
            + "g8gm4hnAJEQJwmY+6RFobfq8DFuHfuokMuw1jETC/idiWZOgg4pByMcdrHVKvAqZ1bF+X3XXqasEAimUymkbAY2IR6UeLwnWwiX2"
            + "IixyPP8r8jKKTvaQbx4ek34hIeVK8JoaOTyoVqRteB0RgzVzLnJMHd9hW/TWQP5fxpU1lRLxRG4udhxqXi7tKgOo78e8MWxYOgJX"
            + "o3SV8sbANK/h+qC+neqciUNg7cZ5YuMp6h9Td3Cq+kcihc/ykZyT3Fq3avBYNI5FVTU9w0bEoB7V2mKnvMqYtvhRuAdrW1G6U3R7"
            + "Y+bErRuEnlOiBYb6pj6HB/UZJXTHH9yOoGz01qXYr0KrO1neIrg/19uHvtfxmLipajesGVHfiC4jnuWIp7w124TUrf4o/d5JGDTY"
            + "QkVQMugki0p+D41DdpJNw8S2S/GOUXIV3twuxyEA1WFPDMX0N7Nk1Eiuh4w/PEZSYCT76fFoFIIL8b0p/vz1RqhPjIyRIVSg0Zgq"
            + "DN+LjPCuE49X+pD+P4ZHSRfT+lT2Ld2N9DOTpGLmZqLG+mcqtgK7G0AHCq1FOk+I+zp7aLoOCPyZ1A2GfrHKMqmN+88C3VWwSeXt"
            + "6qNPOoMDw9M6/9Vhb0vEUb/F8Dh7P8RB+7MKX5D++sSpcxasGiP//ObXwhnlGN7z02lTlPszqbEvmKNIT2SZeDyJV7IcUFX3DLcR"
            + "k/MdHRVGjeduccGlxpZJBygb6SVY91AwvXop+3TN46PdHI9uYgoUR2HlCiac7M0JdMsLRmBpwup81nrv4OgGOvomg8yLwydqyy51"
            + "I0wdBCpHYhUROodprlYi46tvQxNXXf7plmc9Je87mw3QXjElMCMGCSqGSIb3DQEJFTEWBBT1qS28fUMrlo3b9hyWQCnhrKiw+TAx"
            + "MCEwCQYFKw4DAhoFAAQUNpx5Of6T7aw7Ynoawe/vWUFvtI0ECFF73vsBKVZ4AgIIAA==";

        /// <summary>
        /// Decodes a PKCS#12 string with the password "test". Exportable marks its private key as
        /// exportable, and Sign reaches that key through GetRSAPrivateKey. Each call builds a new
        /// certificate object from the same bytes.
        /// </summary>
        internal static X509Certificate2 Certificate(string pfx) => new X509Certificate2(Convert.FromBase64String(pfx), "test", X509KeyStorageFlags.Exportable);

        /// <summary>What the client sends: the manifest the handler gave, signed with the certificate's key.</summary>
        private static string Sign(X509Certificate2 certificate, string manifest) =>
            Convert.ToBase64String(certificate.GetRSAPrivateKey().SignData(Convert.FromBase64String(manifest), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        [Fact]
        public void Signature_OfTheManifestIsListedValid_UntilTheDocumentChanges()
        {
            using (var login = new LoggedInSession())
            {
                var handler = new SigningHandler();
                // A new one-page text document, so its signature list starts empty.
                int id = EditPagesTests.NewDocument(login, "Contract text");
                // The signer's common name is what the listing must report as SignerName.
                X509Certificate2 certificate = Certificate(SignerPfx);
                // A fresh comment, so the listed comment can only have come from this signing
                // call.
                string comment = "Approved " + Guid.NewGuid().ToString("N");

                // The manifest is base64. Sign decodes it and signs the raw bytes, then
                // base64-encodes the signature.
                string manifest = handler.GetManifestByIdVersion(Repo, id, 0);
                // The certificate goes as base64 of its raw DER bytes, without the private key.
                // The last argument names the same RSA with SHA-256 that Sign uses, and the call
                // must return true.
                Assert.True(handler.SignDocManifestByIdVersion(Repo, id, 0, Convert.ToBase64String(certificate.RawData), Sign(certificate, manifest),
                    comment, null, null, false, null, "RSA-SHA256"));

                // Assert.Single fails unless this new document holds exactly one signature.
                Dictionary<string, object> listed = Assert.Single(handler.GetSignaturesById(Repo, id));
                Assert.Equal(comment, listed["Comments"]);
                Assert.Equal("Signing Tester", listed["SignerName"]);
                Assert.Equal(true, listed["IsSignatureValid"]);
                // The listing's SignatureID is the key under which VerifySignaturesById returns
                // its result.
                string signatureId = listed["SignatureID"].ToString();
                var verified = (SigningHandler.SignatureValidityClass)handler.VerifySignaturesById(Repo, id)[signatureId];
                Assert.Equal(SignatureValidity.Success, verified.Status);
                // A valid signature comes with an empty validation message.
                Assert.Equal("", verified.ValidationMessage);

                ((DocumentInfo)Entry.GetEntryInfo(id, login.Repository.Session)).GetPageInfo(1).WriteTextPagePart("Contract text, changed");
                // Page 1's text was rewritten after signing, so the same signature is now listed
                // as invalid, with the localized document-modified message.
                listed = Assert.Single(handler.GetSignaturesById(Repo, id));
                Assert.Equal(false, listed["IsSignatureValid"]);
                Assert.Equal(StringTable.GetString("DOCUMENT_MODIFIED_MSG"), listed["ValidationMessage"]);
                // Verifying again gives Invalid, with the same message as the listing.
                verified = (SigningHandler.SignatureValidityClass)handler.VerifySignaturesById(Repo, id)[signatureId];
                Assert.Equal(SignatureValidity.Invalid, verified.Status);
                Assert.Equal(listed["ValidationMessage"], verified.ValidationMessage);
            }
        }

        [Fact]
        public void VersionedDocument_WithItsFirstVersionDeleted_IsSignedOnItsLatestVersion()
        {
            using (var login = new LoggedInSession())
            {
                var handler = new SigningHandler();
                int id = EditPagesTests.NewDocument(login, "Versioned contract");
                var document = (DocumentInfo)Entry.GetEntryInfo(id, login.Repository.Session);
                // Version control is turned on, and the check-out and check-in that follow make a
                // second version.
                document.PutUnderVersionControl();
                document.CheckOut();
                document.CheckIn();
                // The first version in the history is deleted, and the assert below expects the
                // signature on version 2.
                document.GetVersionHistory().First().Delete("");
                X509Certificate2 certificate = Certificate(SignerPfx);

                // The result is not checked here; the test looks only at the stored signature.
                handler.SignDocManifestByIdVersion(Repo, id, 0, Convert.ToBase64String(certificate.RawData), Sign(certificate, handler.GetManifestByIdVersion(Repo, id, 0)),
                    "latest", null, null, false, null, "RSA-SHA256");

                // Exactly one signature is stored, and it carries version 2 rather than the
                // deleted first version.
                Assert.Equal(2, Assert.Single(((DocumentInfo)Entry.GetEntryInfo(id, login.Repository.Session)).GetSignatures()).Version);
            }
        }

        [Fact]
        public void VersionedDocument_SignedAndCountersigned_BothValid()
        {
            using (var login = new LoggedInSession())
            {
                var handler = new SigningHandler();
                int id = EditPagesTests.NewDocument(login, "Versioned contract");
                ((DocumentInfo)Entry.GetEntryInfo(id, login.Repository.Session)).PutUnderVersionControl();
                // Two certificates with different keys and common names, so the countersignature
                // can be told apart from the first signature.
                X509Certificate2 first = Certificate(SignerPfx), second = Certificate(SecondSignerPfx);

                // The first signature is made over the plain manifest, as in the first test.
                handler.SignDocManifestByIdVersion(Repo, id, 0, Convert.ToBase64String(first.RawData), Sign(first, handler.GetManifestByIdVersion(Repo, id, 0)),
                    "first", null, null, false, null, "RSA-SHA256");
                // The second signer gets the manifest built with all signatures included, keyed by
                // its thumbprint, and signing that manifest is what the handler reports as a
                // countersignature.
                string manifest = handler.GetManifestByIdVersionWithAllSigs(Repo, id, 0, false, second.Thumbprint);
                // The result is a dictionary whose Counter and Error entries are checked below,
                // and the thumbprint is passed again.
                var signed = handler.SignDocManifestByIdVersionWithAllSigs(Repo, id, 0, Convert.ToBase64String(second.RawData), Sign(second, manifest),
                    "second", null, null, false, second.Thumbprint, "RSA-SHA256");

                Assert.Equal(true, signed["Counter"]);
                Assert.Equal(false, signed["Error"]);
                Dictionary<string, object>[] listed = handler.GetSignaturesById(Repo, id);
                // Both signatures are listed, and both are still valid: the countersignature does
                // not invalidate the first one.
                Assert.Equal(new[] { true, true }, listed.Select(s => (bool)s["IsSignatureValid"]));
                // The first signature is found by its comment; Single throws if none match or
                // several do.
                var info = handler.GetSignatureInfo(Repo, id, (int)listed.Single(s => (string)s["Comments"] == "first")["SignatureID"]);
                // Its info lists the second certificate's common name as its only countersigner.
                Assert.Equal(new[] { "Second Signer" }, info.CountersignedBy.Values);
            }
        }
    }
}
