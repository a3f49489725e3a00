/*
 * Provides the Office integration web methods for document signatures: exporting a version to
 * temporary storage, building signature manifests, creating, deleting, verifying and listing
 * signatures. Each web method resolves the repository session by name from the ASP.NET session's
 * connection manager. It runs its work inside an OPDebug scope and stores either a result or the
 * caught exception in debug.Result, which it returns, so failures come back as result objects.
 * GetManifest and SignDocument share the same two selection rules. One removes the caller's own
 * uncountersigned signatures made with the given certificate thumbprint. The other collects
 * verified signatures by other signers or certificates as countersignature targets. Given the same
 * arguments, both therefore work with the same target set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IdentityModel.Tokens;
using System.Web;
using System.Web.Services;
using System.Web.Configuration;
using System.IO;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using LfPortable.Security.Principal;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Audit;
using Obnevio.DocumentServices;

namespace Obnevio.WebAccessMobile.App_Services
{
    public partial class OfficeIntegrationService : WebService
    {
        #region Private Helper Methods
        /// <summary>
        /// Exports a document version to a temp file stream. Returns the temp file token.
        /// </summary>
        /// <param name="docId">Document ID.</param>
        /// <param name="version">Document version.</param>
        /// <returns></returns>
        private Token ExportDocVerToTemp(OfficeIntegrationDocumentManager documentManager, string repositoryName, int docId, int version, OPAuditReason reason, out string extension, out long size)
        {
            // Every method in this class starts the same way: it looks up the connection manager
            // stored in the ASP.NET session, then finds the repository by name, and all later
            // calls use that repository's session.
            WAMConnectionManager cmgr = WAMConnectionManager.GetConnectionManager(Session);
            WAMRepository repo = cmgr.GetRepositoryByName(repositoryName, false, "", "");
            Obnevio.RepositoryAccess.Session lfsession = repo.Session;

            DocumentInfo docInfo = documentManager.GetDocument(lfsession, docId);
            Token token = null;
            long tempFileSize = 0L;
            // Selects the history entry whose number equals version. FirstOrDefault yields null
            // when no entry matches, so the version must exist or reading Extension on the next
            // line throws.
            DocumentVersion docVersion = (DocumentVersion)docInfo.GetVersionHistory().Where(v => v.Version == version).FirstOrDefault();
            extension = docVersion.Extension;

            // When the version reports an extension, its electronic content is copied byte for
            // byte. Otherwise the else branch renders the version's pages to PDF, and extension is
            // overwritten to "pdf".
            if (!string.IsNullOrEmpty(extension))
            {
                // The content is staged in a local temp file so its length can be measured and the
                // file handed to the upload manager by path.
                string tempFileName = TempFileManager.GetLocalTempFilePath();
                string mimeType;
                using (FileStream fstream = File.OpenWrite(tempFileName))
                using (ObnevioReadStream rStream = docVersion.ReadEdoc(out mimeType))
                    rStream.CopyTo(fstream);
                tempFileSize = new FileInfo(tempFileName).Length;
                // A fresh token keys the stored content. The mime type reported by ReadEdoc
                // travels with it, so the content is later served with the type the repository
                // gave.
                token = Token.NewToken();
                TempContent content = new TempContent()
                {
                    Token = token,
                    mimeType = mimeType
                };
                WAMUploadManager.SetFileContents(content, tempFileName);

                // Auditing happens only when a reason with a positive Id is supplied; a null
                // reason or an Id of 0 exports without an audit event.
                if (reason != null && reason.Id > 0)
                {
                    AuditEvent exportEvent = new AuditEvent(AuditEventType.ExportDocument, lfsession);
                    exportEvent.AuditReasonId = reason.Id;
                    // The audited format is the document's extension, not the version's, so the
                    // two can differ when the versions were stored with different file types.
                    exportEvent.Format = docInfo.Extension;
                    if (reason.Comment != null)
                    {
                        exportEvent.Comment = reason.Comment;
                    }
                    exportEvent.ReportAuditEvent(docInfo);
                }
            }
            else
            {
                // Loads the user's export preferences. Of the values read below, only
                // includeAnnotations and pdfa are applied to the exporter.
                Obnevio.WebAccessMobileCommon.UserSettings.WAMUserSettings userSettings = repo.SettingsCache.GetUserSettings(repo, true);
                bool includeAnnotations = userSettings.ExportImageIncludeAnnotations;
                bool convertPdfAnnotations = userSettings.ExportImageConvertPdfAnnotations;
                bool pdfa = userSettings.ExportImagePdfA;
                bool pdfLossless = userSettings.ExportImagePdfLossless;

                string replaceRedactedTextWith = userSettings.ReplaceRedactedTextWith;
                // Normalizes the redaction replacement to at least two characters: an empty
                // setting becomes "X ", and a single character such as "#" becomes "# ". Longer
                // values are kept as they are.
                if (string.IsNullOrEmpty(replaceRedactedTextWith))
                {
                    replaceRedactedTextWith = "X ";
                }
                else if (replaceRedactedTextWith.Length < 2)
                {
                    replaceRedactedTextWith += " ";
                }

                DocumentExporter docExporter = new DocumentExporter();
                // Options start from Default, and the PdfA flag is OR'd in only when the user's
                // setting asks for it.
                PdfExportOptions docExporterOptions = PdfExportOptions.Default;

                if (pdfa)
                {
                    docExporterOptions |= PdfExportOptions.PdfA;
                }

                docExporter.IncludeAnnotations = includeAnnotations;

                MemoryStream pdfStream = new MemoryStream();
                // Renders every page from 1 through the version's page count into memory; for a
                // 5-page version the range is PageRange(1, 5).
                docExporter.ExportPdf(docVersion, new PageSet(new PageRange(1, docVersion.GetStatistics().PageCount)), docExporterOptions, pdfStream);

                token = Token.NewToken();
                TempContent content = new TempContent()
                {
                    Token = token,
                    mimeType = "application/pdf"
                };
                // ToArray copies all bytes written to the stream, whatever its current Position
                // is, so no rewind is needed before storing the PDF.
                WAMUploadManager.SetFileContents(content, pdfStream.ToArray());

                // The reported size is the rendered PDF's length in bytes. The extension is forced
                // to "pdf" so the caller names the download after the converted format.
                tempFileSize = pdfStream.Length;
                extension = "pdf";

                if (reason != null && reason.Id > 0)
                {
                    AuditEvent exportEvent = new AuditEvent(AuditEventType.ExportDocument, lfsession);
                    exportEvent.AuditReasonId = reason.Id;
                    exportEvent.Format = "pdf";
                    if (reason.Comment != null)
                    {
                        exportEvent.Comment = reason.Comment;
                    }
                    // A page range is recorded in the audit only when the document has pages; a
                    // zero-page document is audited without one.
                    if (docInfo.PageCount > 0)
                    {
                        exportEvent.PageRange = new PageRange(1, docInfo.PageCount);
                    }
                    exportEvent.ReportAuditEvent(docInfo);
                }
            }
            // Both branches set token and tempFileSize, so a caller always receives a token and
            // the size of whatever was stored under it.
            size = tempFileSize;
            return token;
        }

        #endregion

        [WebMethod(EnableSession = true)]
        public OPSecurityResult RetrieveEntrySecurity(string repositoryName, int docId)
        {
            // The OPDebug scope wraps the whole call, and its Result is read back as the return
            // value. The document manager is disposed before the debug scope ends.
            using (OPDebug debug = new OPDebug(repositoryName))
            {
                using (OfficeIntegrationDocumentManager documentManager = OfficeIntegrationDocumentManager.GetDocumentManager())
                {
                    try
                    {
                        WAMConnectionManager cmgr = WAMConnectionManager.GetConnectionManager(Session);
                        WAMRepository repo = cmgr.GetRepositoryByName(repositoryName, false, "", "");
                        // Security details for the entry are built by OPEntrySecurity.Create. Any
                        // exception, including a failed repository lookup, is turned into an error
                        // result by the catch.
                        debug.Result = new OPSecurityResult(OPEntrySecurity.Create(documentManager, repo, docId));
                    }
                    catch (Exception ex)
                    {
                        debug.Result = new OPSecurityResult(ex);
                    }
                    return debug.Result as OPSecurityResult;
                }
            }
        }

        [WebMethod(EnableSession = true)]
        public OPDataResult<OPDocSigArguments> GetManifest(string repositoryName, OPDocSigArguments sigArgs)
        {
            using (OPDebug debug = new OPDebug(repositoryName))
            {
                try
                {
                    WAMConnectionManager cmgr = WAMConnectionManager.GetConnectionManager(Session);
                    WAMRepository repo = cmgr.GetRepositoryByName(repositoryName, false, "", "");
                    Obnevio.RepositoryAccess.Session lfsession = repo.Session;
                    DocumentInfo docInfo = Document.GetDocumentInfo(sigArgs.DocumentId, lfsession);

                    LFSecurityIdentifier currUser = lfsession.LFUserIdentity;

                    // Removal runs only when requested and a thumbprint is given. It deletes the
                    // caller's own signatures that were made with the same certificate and that
                    // have no countersignatures. Only signatures at or below Version are
                    // considered, or all of them when Version is 0 or negative.
                    if (sigArgs.RemoveExisingSignatures && !string.IsNullOrEmpty(sigArgs.CertificateThumbprint))
                    {
                        DocumentSignatureInfoCollection signatures = docInfo.GetSignatures();
                        foreach (DocumentSignatureInfo signature in signatures)
                        {
                            if (sigArgs.Version <= 0 || signature.Version <= sigArgs.Version)
                            {
                                var coSignatures = signature.GetCounterSignatures();
                                // The thumbprint comparison ignores case, so "AB12" and "ab12"
                                // match. Countersigned signatures are kept because other
                                // signatures depend on them.
                                if( coSignatures.Count <= 0 &&
                                   string.Equals(signature.SigningCertificateThumbprint, sigArgs.CertificateThumbprint, StringComparison.InvariantCultureIgnoreCase) &&
                                   signature.Signer == currUser )
                                {
                                    // Each matching signature is deleted with true passed to
                                    // Delete and saved at once. The document itself is saved after
                                    // the loop.
                                    signature.Delete(true);
                                    signature.Save();
                                }
                            }
                        }
                        docInfo.Save();
                    }

                    // The signatures are re-read after any removal, so signatures deleted above
                    // cannot become countersignature targets.
                    DocumentSignatureInfoCollection cosigners = docInfo.GetSignatures();

                    List<DocumentSignatureInfo> otherSignatures = new List<DocumentSignatureInfo>();
                    Obnevio.RepositoryAccess.LfCertificateStore labCertStore = new Obnevio.RepositoryAccess.LfCertificateStore(lfsession);
                    var docID = sigArgs.DocumentId;
                    var version = sigArgs.Version;
                    var certThumbprint = sigArgs.CertificateThumbprint;

                    // With SignExistingSignatures, each in-range signature is verified without the
                    // chain check but with the countersignature check. The check is made against
                    // the latest version when the document is under version control.
                    if (sigArgs.SignExistingSignatures)
                    {
                        bool hasInvalid = false;
                        var flags = SignatureVerificationFlags.BasicVerification;
                        var latestVersion = docInfo.IsUnderVersionControl;
                        if (latestVersion)
                        {
                            flags |= SignatureVerificationFlags.CompareToLatestVersion;
                        }
                        foreach (DocumentSignatureInfo signature in cosigners)
                        {
                            if (version <= 0 || signature.Version <= version)
                            {
                                var result = VerifySignature(labCertStore, signature, latestVersion, false, true);
                                // A failed verification marks hasInvalid. A valid signature
                                // becomes a target unless it was both made with the caller's
                                // certificate and signed by the caller, since the caller does not
                                // countersign their own signature.
                                if (result != OPVerificationStatus.Success)
                                {
                                    hasInvalid = true;
                                }
                                else if (!string.Equals(signature.SigningCertificateThumbprint, certThumbprint, StringComparison.InvariantCultureIgnoreCase) || (signature.Signer != currUser))
                                {
                                    otherSignatures.Add(signature);
                                }

                            }
                        }

                        // NoValidCounterSignatures is set true only when no targets remain and at
                        // least one signature failed to verify. Example: one invalid signature
                        // plus the caller's own valid one gives an empty list with hasInvalid
                        // true, so the flag is true.
                        if (otherSignatures == null || otherSignatures.Count == 0)
                        {
                            sigArgs.NoValidCounterSignatures = hasInvalid;
                        }
                    }

                    // An empty list is replaced by null before the manifest is built, so the
                    // manifest is computed with no target signatures.
                    if (otherSignatures.Count == 0)
                    {
                        otherSignatures = null;
                    }

                    byte[] manifest = null;
                    if (version > 0)
                    {
                        // A positive version builds the manifest for that specific version. First
                        // throws when the version does not exist, and the catch reports that as an
                        // error result.
                        DocumentVersion docVer = (DocumentVersion)docInfo.GetVersionHistory().Where(ver => ver.Version == version).First();
                        manifest = docVer.GetManifest(otherSignatures);
                    }
                    else
                    {
                        manifest = docInfo.GetManifest(otherSignatures);
                    }

                    // The manifest is returned inside the caller's own arguments object, so every
                    // other field is echoed back alongside it.
                    sigArgs.ManifestData = manifest;

                    debug.Result = new OPDataResult<OPDocSigArguments>(sigArgs);
                }
                catch (Exception ex)
                {
                    debug.Result = new OPDataResult<OPDocSigArguments>(ex);
                }
                return debug.Result as OPDataResult<OPDocSigArguments>;
            }
        }

        [WebMethod(EnableSession = true)]
        public OPDataResult<byte[]> GetManifestData(string repositoryName, int entryId)
        {
            using (OPDebug debug = new OPDebug(repositoryName))
            {
                try
                {
                    WAMConnectionManager cmgr = WAMConnectionManager.GetConnectionManager(Session);
                    WAMRepository repo = cmgr.GetRepositoryByName(repositoryName, false, "", "");
                    Obnevio.RepositoryAccess.Session lfsession = repo.Session;
                    DocumentInfo docInfo = Document.GetDocumentInfo(entryId, lfsession);
                    byte[] manifest = null;
                    List<DocumentSignatureInfo> coSignatures = null;
                    // A versioned document with history gets the manifest of its current version;
                    // otherwise the document-level manifest is used. In both cases coSignatures is
                    // null, so no target signatures are included.
                    if (docInfo.IsUnderVersionControl && docInfo.GetVersionHistory().Count > 0)
                    {
                        manifest = DocumentSignature.GetManifest(entryId, docInfo.CurrentVersion, coSignatures, lfsession);
                    }
                    else
                    {
                        manifest = DocumentSignature.GetManifest(entryId, coSignatures, lfsession);
                    }

                    debug.Result = new OPDataResult<byte[]>(manifest);
                }
                catch (Exception ex)
                {
                    debug.Result = new OPDataResult<byte[]>(ex);
                }
                return debug.Result as OPDataResult<byte[]>;
            }
        }

        [WebMethod(EnableSession = true)]
        public OPResult SignDocument(string repositoryName, OPDocSigArguments signature)
        {
            using (OPDebug debug = new OPDebug(repositoryName))
            {
                try
                {
                    WAMConnectionManager cmgr = WAMConnectionManager.GetConnectionManager(Session);
                    WAMRepository repo = cmgr.GetRepositoryByName(repositoryName, false, "", "");
                    Obnevio.RepositoryAccess.Session lfsession = repo.Session;

                    // PublicCertData carries the signer's certificate bytes and SigData the
                    // signature value; both are stored on the new signature.
                    byte[] pkgData = signature.PublicCertData;
                    byte[] signatureData = signature.SigData;
                    byte[] imageData = null;
                    // An empty image array is treated the same as no image, leaving imageData
                    // null.
                    if (signature.SigningImage != null && signature.SigningImage.Length > 0)
                    {
                        imageData = signature.SigningImage;
                    }
                    int version = signature.Version;
                    string comment = signature.Comment;
                    string mimeType = signature.SigningImageMimeType;
                    bool bRemoveExisting = signature.RemoveExisingSignatures;
                    string certThumbprint = signature.CertificateThumbprint;

                    DocumentInfo docInfo = Document.GetDocumentInfo(signature.DocumentId, lfsession);

                    LFSecurityIdentifier currUser = lfsession.LFUserIdentity;

                    // This applies the same removal rule as GetManifest, repeated here so
                    // SignDocument also works when called on its own.
                    if (signature.RemoveExisingSignatures && !string.IsNullOrEmpty(signature.CertificateThumbprint))
                    {
                        //Removing private key signatures signed by current user with the same cert.
                        var docSigs = docInfo.GetSignatures();
                        // Indices are walked from last to first, so if Delete drops an entry from
                        // docSigs, the entries not yet visited keep their positions.
                        for (int i = docSigs.Count - 1; i >= 0; i--)
                        {
                            DocumentSignatureInfo signature0 = docSigs[i];
                            if (signature.Version <= 0 || signature0.Version <= signature.Version)
                            {
                                var coSignatures = signature0.GetCounterSignatures();
                                if (coSignatures.Count <= 0 && string.Equals(signature0.SigningCertificateThumbprint, signature.CertificateThumbprint, StringComparison.InvariantCultureIgnoreCase) && signature0.Signer == currUser)
                                {
                                    // No per-signature Save is called here; docInfo.Save after the
                                    // loop follows the deletions.
                                    signature0.Delete(true);
                                }
                            }
                        }
                        docInfo.Save();
                    }

                    List<DocumentSignatureInfo> otherSignatures = null;
                    // Targets are chosen with the same rule as GetManifest. Only in-range
                    // signatures that verify count, and those made by the caller with this
                    // certificate are excluded.
                    if (signature.SignExistingSignatures)
                    {
                        var docSigs = docInfo.GetSignatures();
                        otherSignatures = new List<DocumentSignatureInfo>();
                        var flags = SignatureVerificationFlags.BasicVerification;
                        var latestVersion = docInfo.IsUnderVersionControl;
                        if (latestVersion)
                        {
                            flags |= SignatureVerificationFlags.CompareToLatestVersion;
                        }
                        Obnevio.RepositoryAccess.LfCertificateStore labCertStore = new Obnevio.RepositoryAccess.LfCertificateStore(lfsession);
                        foreach (DocumentSignatureInfo docSig in docSigs)
                        {
                            if (version <= 0 || docSig.Version <= version)
                            {
                                var result = VerifySignature(labCertStore, docSig, latestVersion, false, true);
                                if (result == OPVerificationStatus.Success)
                                {
                                    if (!string.Equals(docSig.SigningCertificateThumbprint, certThumbprint, StringComparison.InvariantCultureIgnoreCase) || docSig.Signer != currUser)
                                    {
                                        otherSignatures.Add(docSig);
                                    }
                                }

                            }
                        }
                    }

                    // An empty list is turned into null so that TargetSignatures is left unset on
                    // the new signature below.
                    if (otherSignatures == null || otherSignatures.Count == 0)
                    {
                        otherSignatures = null;
                    }

                    string comments = signature.Comment;
                    // Comments longer than 800 characters are cut to their first 800; a
                    // 1,000-character comment keeps characters 0 through 799.
                    if (comments != null && comments.Length > 800)      //800 is the hard code max produced by asmx for comments. exceeding that number, will pass server side validation...
                    {
                        comments = comments.Substring(0, 800);
                    }

                    //sign
                    var tmpCert = AddCertificateToLFCertStore(repo, pkgData);
                    if (tmpCert == null)
                    {
                        tmpCert = new X509Certificate2(pkgData);
                    }
                    // A positive version ties the new signature to that version. First throws for
                    // a missing version, which aborts before anything is saved.
                    if (version > 0)
                    {
                        var docVer = docInfo.GetVersionHistory().Where(ver => ver.Version == version).First();
                        var coSig = new DocumentSignatureInfo(docInfo.Id, version, lfsession);
                        coSig.Image = imageData;
                        coSig.ImageMimeType = mimeType;
                        coSig.Comments = comments;
                        coSig.Value = signatureData;
                        // Every signature created by this method records "RSA-SHA1" as its method
                        // string.
                        coSig.Method = "RSA-SHA1";
                        if (otherSignatures != null)
                        {
                            coSig.TargetSignatures = otherSignatures.ToArray();
                        }
                        coSig.Certificate = tmpCert;
                        coSig.Save();
                    }
                    else
                    {
                        DocumentSignatureInfo coSig = new DocumentSignatureInfo(docInfo.Id, lfsession);
                        coSig.Image = imageData;
                        // Unlike the versioned branch, the mime type is blanked when there is no
                        // image, so a type is never stored without image data here.
                        coSig.ImageMimeType = imageData == null ? "" : mimeType;
                        coSig.Comments = comments;
                        coSig.Value = signatureData;
                        coSig.Method = "RSA-SHA1";
                        if (otherSignatures != null)
                        {
                            coSig.TargetSignatures = otherSignatures.ToArray();
                        }
                        coSig.Certificate = tmpCert;
                        coSig.Save();
                    }

                    debug.Result = new OPResult(true);
                }
                catch (Exception ex)
                {
                    debug.Result = new OPResult(ex);
                }
                return debug.Result;
            }
        }

        [WebMethod(EnableSession = true)]
        public OPResult SignDocumentEx(string repositoryName, OPDocSigArguments signature)
        {
            using (OPDebug debug = new OPDebug(repositoryName))
            {
                try
                {
                    WAMConnectionManager cmgr = WAMConnectionManager.GetConnectionManager(Session);
                    WAMRepository repo = cmgr.GetRepositoryByName(repositoryName, false, "", "");
                    Obnevio.RepositoryAccess.Session lfsession = repo.Session;
                    DocumentInfo docInfo = Document.GetDocumentInfo(signature.DocumentId, lfsession);

                    byte[] pkgData = signature.PublicCertData;
                    byte[] signatureData = signature.SigData;
                    byte[] imageData = null;
                    if (signature.SigningImage != null && signature.SigningImage.Length > 0)
                    {
                        imageData = signature.SigningImage;
                    }
                    string comment = signature.Comment;
                    string mimeType = signature.SigningImageMimeType;

                    // The comment limit matches SignDocument: anything past 800 characters is
                    // dropped.
                    if (comment != null && comment.Length > 800)        //800 is the hard code max produced by asmx for comments. exceeding that number, will pass server side validation...
                    {
                        comment = comment.Substring(0, 800);
                    }

                    // This creates a document-level signature and skips the removal and target
                    // selection done in SignDocument. It sets an empty target array and builds the
                    // certificate straight from the supplied bytes.
                    DocumentSignatureInfo coSig = new DocumentSignatureInfo(docInfo.Id, lfsession);
                    coSig.Image = imageData;
                    coSig.ImageMimeType = imageData == null ? "" : mimeType;
                    coSig.Comments = comment;
                    coSig.Value = signatureData;
                    coSig.Method = "RSA-SHA1";
                    coSig.TargetSignatures = new DocumentSignatureInfo[0];
                    coSig.Certificate = new X509Certificate2(pkgData);
                    coSig.Save();

                    debug.Result = new OPResult(true);
                }
                catch (Exception ex)
                {
                    debug.Result = new OPResult(ex);
                }
                return debug.Result;
            }
        }

        [WebMethod(EnableSession = true)]
        public OPDataResult<OPSigDelete[]> DeleteSignatures(string repositoryName, int entryId, int[] sigIDs, bool invalidateCounterSigs)
        {
            using (OPDebug debug = new OPDebug(repositoryName))
            {
                try
                {
                    WAMConnectionManager cmgr = WAMConnectionManager.GetConnectionManager(Session);
                    WAMRepository repo = cmgr.GetRepositoryByName(repositoryName, false, "", "");
                    Obnevio.RepositoryAccess.Session lfsession = repo.Session;

                    // Results line up with sigIDs by index. An id that matches no signature leaves
                    // a default OPSigDelete with no error fields set.
                    OPSigDelete[] results = new OPSigDelete[sigIDs.Length];

                    DocumentInfo docInfo = Document.GetDocumentInfo(entryId, lfsession);
                    DocumentSignatureInfoCollection signatures = docInfo.GetSignatures();
                    // Ids are processed from last to first, but each result is written at its own
                    // index, so the output order still matches the input.
                    for (int i = sigIDs.Length - 1; i >= 0; i--)
                    {
                        int sigID = sigIDs[i];
                        results[i] = new OPSigDelete();
                        // Each requested id is compared against every signature, so a duplicate id
                        // in sigIDs triggers another delete attempt for the same signature.
                        foreach (DocumentSignatureInfo signature in signatures)
                        {
                            if (signature.Id == sigID)
                            {
                                try
                                {
                                    // invalidateCounterSigs is passed straight to Delete, and each
                                    // deletion is saved before the next id is handled.
                                    signature.Delete(invalidateCounterSigs);
                                    signature.Save();
                                }
                                catch (ObnevioRepositoryException leEx)
                                {
                                    // Error code 9416 is passed over: continue moves on to the
                                    // next signature and leaves this result without error details.
                                    if (leEx.ErrorCode == 9416)
                                        continue;
                                    results[i].ErrorCode = leEx.ErrorCode;
                                    results[i].ErrorMessage = leEx.Message;
                                }
                                catch (Exception ex)
                                {
                                    results[i].ErrorMessage = ex.Message;
                                }
                            }
                        }
                    }

                    debug.Result = new OPDataResult<OPSigDelete[]>(results);
                }
                catch (Exception ex)
                {
                    debug.Result = new OPDataResult<OPSigDelete[]>(ex);
                }
                return debug.Result as OPDataResult<OPSigDelete[]>;
            }
        }

        [WebMethod(EnableSession = true)]
        public OPDataResult<OPSigVerification[]> VerifySignatures(string repositoryName, int docId, int[] sigIDs, bool compareToLatestVersion)
        {
            using (OPDebug debug = new OPDebug(repositoryName))
            {
                try
                {
                    WAMConnectionManager cmgr = WAMConnectionManager.GetConnectionManager(Session);
                    WAMRepository repo = cmgr.GetRepositoryByName(repositoryName, false, "", "");
                    Obnevio.RepositoryAccess.Session lfsession = repo.Session;

                    // Results line up with sigIDs. An id not found on the document leaves a null
                    // slot, and because IndexOf finds the first match, a repeated id fills only
                    // its first slot.
                    OPSigVerification[] results = new OPSigVerification[sigIDs.Length];

                    List<int> sigIDsList = new List<int>(sigIDs);

                    DocumentInfo docInfo = Document.GetDocumentInfo(docId, lfsession);
                    DocumentSignatureInfoCollection signatures = docInfo.GetSignatures();

                    var flags = SignatureVerificationFlags.BasicVerification;
                    // The caller's compareToLatestVersion choice is passed to every
                    // VerifySignature call below.
                    if (compareToLatestVersion)
                    {
                        flags |= SignatureVerificationFlags.CompareToLatestVersion;
                    }
                    Obnevio.RepositoryAccess.LfCertificateStore labCertStore = new Obnevio.RepositoryAccess.LfCertificateStore(lfsession);
                    foreach (DocumentSignatureInfo signature in signatures)
                    {
                        Dictionary<string, object> certLookup = new Dictionary<string, object>();

                        int index = sigIDsList.IndexOf(signature.Id);
                        if (index >= 0)
                        {
                            OPSigVerification result = new OPSigVerification();
                            try
                            {
                                // Verification runs as a cascade that drops one check at a time. A
                                // full check that passes gives Success. If it fails, a check
                                // without the chain decides next, and if that also fails, a check
                                // without the countersignature step decides last.
                                OPVerificationStatus vResult = VerifySignature(labCertStore, signature, compareToLatestVersion, true, true); //all verification - app should look at the certificate.
                                if (vResult == OPVerificationStatus.Success)
                                {
                                    result.Status = OPVerificationStatus.Success;
                                }
                                else
                                {
                                    vResult = VerifySignature(labCertStore, signature, compareToLatestVersion, false, true); //No chain verification but countersignature needs to be verified.
                                    if (vResult == OPVerificationStatus.Success)
                                    {
                                        // If the signature passes once the chain check is dropped
                                        // but countersignatures are still checked, it is reported
                                        // as UntrustedCounterSignature.
                                        result.Status = OPVerificationStatus.UntrustedCounterSignature;
                                    }
                                    else
                                    {
                                        vResult = VerifySignature(labCertStore, signature, compareToLatestVersion, false, false); //No chain verification, no counter signature verification either
                                        if (vResult == OPVerificationStatus.Success)
                                        {
                                            // If it passes only with both the chain and
                                            // countersignature checks dropped, it is reported as
                                            // UnTrustedCertifcateChain. If even that fails, the
                                            // status from the last attempt is returned.
                                            result.Status = OPVerificationStatus.UnTrustedCertifcateChain;
                                        }
                                        else
                                        {
                                            result.Status = vResult;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // An exception leaves the status at its default and records the
                                // message. The verification time is still stamped and the result
                                // is stored.
                                result.ErrorMessage = ex.Message;
                            }
                            // Timestamps are taken in UTC for each signature as its result is
                            // completed, so entries in one response can differ slightly.
                            result.VerificationDateTime = DateTime.UtcNow;
                            results[index] = result;
                        }
                    }

                    debug.Result = new OPDataResult<OPSigVerification[]>(results);
                }
                catch (Exception ex)
                {
                    debug.Result = new OPDataResult<OPSigVerification[]>(ex);
                }
                return debug.Result as OPDataResult<OPSigVerification[]>;
            }
        }

        [WebMethod(EnableSession = true)]
        public OPDataResult<OPDocumentSignature[]> GetSignatures(string repositoryName, int entryId)
        {
            using (OPDebug debug = new OPDebug(repositoryName))
            {
                try
                {
                    WAMConnectionManager cmgr = WAMConnectionManager.GetConnectionManager(Session);
                    WAMRepository repo = cmgr.GetRepositoryByName(repositoryName, false, "", "");
                    Obnevio.RepositoryAccess.Session lfsession = repo.Session;
                    // Building the list of signatures for the entry is handed entirely to
                    // OPDocumentSignature.Create, using the repository session resolved above.
                    debug.Result = new OPDataResult<OPDocumentSignature[]>(OPDocumentSignature.Create(lfsession, entryId));
                }
                catch (Exception ex)
                {
                    debug.Result = new OPDataResult<OPDocumentSignature[]>(ex);
                }
                return debug.Result as OPDataResult<OPDocumentSignature[]>;
            }
        }
    }
}
