using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobileResources;
using Xunit;

namespace Obnevio.Tests.Jobs
{
    // Job 22: digital signatures, through SigningHandler as the handler dispatch calls it. The
    // test plays the client: it signs the manifest the handler gives with a key of its own.
    [Collection("Repository")]
    public class DigitalSignaturesTests
    {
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

        [Fact]
        public void Signature_OfTheManifestIsListedValid_UntilTheDocumentChanges()
        {
            using (var login = new LoggedInSession())
            {
                var handler = new SigningHandler();
                int id = EditPagesTests.NewDocument(login, "Contract text");
                var certificate = new X509Certificate2(Convert.FromBase64String(SignerPfx), "test", X509KeyStorageFlags.Exportable);
                RSA key = certificate.GetRSAPrivateKey();
                string comment = "Approved " + Guid.NewGuid().ToString("N");

                byte[] manifest = Convert.FromBase64String(handler.GetManifestByIdVersion(Repo, id, 0));
                byte[] signature = key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                Assert.True(handler.SignDocManifestByIdVersion(Repo, id, 0, Convert.ToBase64String(certificate.RawData), Convert.ToBase64String(signature),
                    comment, null, null, false, null, "RSA-SHA256"));

                Dictionary<string, object> listed = Assert.Single(handler.GetSignaturesById(Repo, id));
                Assert.Equal(comment, listed["Comments"]);
                Assert.Equal("Signing Tester", listed["SignerName"]);
                Assert.Equal(true, listed["IsSignatureValid"]);
                string signatureId = listed["SignatureID"].ToString();
                Assert.Equal("", ((SigningHandler.SignatureValidityClass)handler.VerifySignaturesById(Repo, id)[signatureId]).ValidationMessage);

                ((DocumentInfo)Entry.GetEntryInfo(id, login.Repository.Session)).GetPageInfo(1).WriteTextPagePart("Contract text, changed");
                listed = Assert.Single(handler.GetSignaturesById(Repo, id));
                Assert.Equal(false, listed["IsSignatureValid"]);
                Assert.Equal(StringTable.GetString("DOCUMENT_MODIFIED_MSG"), listed["ValidationMessage"]);
                Assert.Equal(listed["ValidationMessage"], ((SigningHandler.SignatureValidityClass)handler.VerifySignaturesById(Repo, id)[signatureId]).ValidationMessage);
            }
        }
    }
}
