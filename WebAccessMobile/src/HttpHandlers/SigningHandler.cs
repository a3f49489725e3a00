/*
 * Serves web methods that let a signed-in client inspect, sign, countersign, verify and delete
 * digital signatures on repository documents. Each public method follows the same path: it gets
 * the per-request WebAccessMobileSession from the ASP.NET session, resolves the named repository
 * through its connection manager, opens the document entry and works on its signature collection.
 * Any exception is passed through ErrorHandler.Standardize. Signing is a two-step exchange: the
 * client first fetches a Base64 manifest from a GetManifest method, then sends back a certificate,
 * a signature value and an optional image to a SignDoc method. That method stores the signature,
 * registers the certificate in the repository store and posts a SignApplied long-poll message to
 * the session's web storage queue. The verification methods fetch the unsigned document manifest
 * at most once per call and reuse it for every signature they check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Drawing.Printing;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.SessionState;
using Obnevio;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobileConfig.Util;
using Obnevio.WebAccessMobileResources;
using Obnevio.WebAccessMobile.Base;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.UserSettings;
using Obnevio.WebAccessMobileCommon.Search;
using Obnevio.WebAccess.WebStorage;

namespace Obnevio.WebAccessMobile.HttpHandlers
{
    /// <summary>
    /// Handles the document signing requests.
    /// </summary>
    public class SigningHandler : BaseWAIHttpHandler, IReadOnlySessionState, IRequiresSessionState
    {
        #region Sign Message

        /// <summary>
        /// Defines the LongPoll Message of each message that the SignMessage has sent back.
        /// </summary>
        public static class SignMessage
        {
            /// <summary>
            /// Disconnect the LongPoll connection.
            /// </summary>
            public const string SignDisconnect = "SignDisconnect";

            /// <summary>
            /// Keep the LongPoll connection alive.
            /// </summary>
            public const string KeepAlive = "KeepAlive";

            /// <summary>
            /// The signature has been applied and saved.
            /// </summary>
            public const string SignApplied = "SignApplied";

            /// <summary>
            /// The signing process has been cancelled.
            /// </summary>
            public const string SignCancelled = "SignCancelled";

            /// <summary>
            /// The signing process has been aborted.
            /// </summary>
            public const string SignAborted = "SignAborted";

        }

        #endregion


        #region Get Signature Info

        /// <summary>
        /// Result of GetSignatureInfo for one signature. It holds display strings already formatted
        /// in the session locale and the certificate details. It also holds the signature's
        /// countersignature relations in two shapes: lists of CounterSignInfo, and dictionaries
        /// from signature id to signer name that are built from the same certificate lookups.
        /// </summary>
        [Serializable]
        public class SigInfo
        {
            /// <summary>
            /// Filled from the repository signature cache, not from the certificate, so it can be
            /// present even when the certificate fields below are empty.
            /// </summary>
            public string SignedByUser { get; set; }
            /// <summary>
            /// A formatted short-date, long-time string in session-local time, not a DateTime.
            /// </summary>
            public string SignedDateTime { get; set; }
            public string Reason { get; set; }
            public int SignedVersion { get; set; }
            /// <summary>
            /// Signatures returned by GetCounterSignatures for the current signature, newest
            /// timestamp first.
            /// </summary>
            public List<CounterSignInfo> CounterSignedBy { get; set; }
            /// <summary>
            /// Signatures in the current signature's TargetSignatures, newest first.
            /// SignDocManifestByIdVersionWithAllSigs fills that property with the valid signatures
            /// a new signature covers.
            /// </summary>
            public List<CounterSignInfo> CounterSigns { get; set; }
            /// <summary>
            /// Keyed by signature id as decimal text, with the same names as CounterSignedBy. A
            /// missing certificate or an empty issued-to name becomes the localized UNKNOWN_SIGNER
            /// text.
            /// </summary>
            public Dictionary<string, string> CountersignedBy { get; set; }
            /// <summary>
            /// Keyed form of CounterSigns, built the same way as CountersignedBy.
            /// </summary>
            public Dictionary<string, string> Countersigns { get; set; }
            /// <summary>
            /// Relative page URL. It is SignatureImage.aspx with the repository name, document
            /// entry id and signature id in the query, or SigNoImage.aspx when the signature has no
            /// image bytes.
            /// </summary>
            public string SigningImage { get; set; }
            public bool HasImage { get; set; }
            /// <summary>
            /// This and the certificate fields below are empty strings, and KeySize is zero, when
            /// the certificate lookup threw or returned null.
            /// </summary>
            public string IssuedToOrganization { get; set; }
            public string SubjectInformation { get; set; }
            public string IssuedByOrganization { get; set; }
            public string IssuedOn { get; set; }
            public string ExpiresOn { get; set; }
            public string ProtocolName { get; set; }
            public int KeySize { get; set; }
            public string Fingerprint { get; set; }
            /// <summary>
            /// Echoes the requested signature id so the client can match the response to its
            /// request.
            /// </summary>
            public int SignatureID { get; set; }

            /// <summary>
            /// Only the two lists are created here. The two dictionaries stay null until
            /// GetSignatureInfo assigns them.
            /// </summary>
            public SigInfo()
            {
                CounterSignedBy = new List<CounterSignInfo>();
                CounterSigns = new List<CounterSignInfo>();
            }
        }

        /// <summary>
        /// One entry in the countersignature lists of SigInfo. SignatureID lets the client request
        /// details for that entry through GetSignatureInfo.
        /// </summary>
        public class CounterSignInfo
        {
            /// <summary>
            /// The certificate's issued-to name, or the localized UNKNOWN_SIGNER text when there is
            /// none.
            /// </summary>
            public string SignedByUser { get; set; }
            public string SignedDateTime { get; set; }
            public int SignedVersion { get; set; }
            public int SignatureID { get; set; }
        }

        /// <summary>
        /// Builds the detail view for one signature of a document. currentSigId must match one of
        /// the document's signature ids. Otherwise currentSignature stays null, reading its
        /// timestamp throws, and the caller receives the standardized error.
        /// </summary>
        [WAMWebMethod]
        public SigInfo GetSignatureInfo(string repository, int docID, int currentSigId)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetSignatureInfo");
            try
            {
                SigInfo sigInfo = new SigInfo();

                // Every web method here resolves the repository by name through the session's
                // connection manager in this same way.
                WebAccessMobileSession webAccessMobileSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                WAMRepository repo = webAccessMobileSession.ConnectionManager.GetRepositoryByName(repository, false, String.Empty, String.Empty);
                Session session = repo.Session;
                // This locale converts stored timestamps to local time and formats every date
                // string in the result.
                SessionLocale sessionLocale = session.GetSessionLocale();

                // UseCached reuses an entry already opened in this repository, and shortcuts are
                // followed to their target. The cast assumes the id resolves to a document.
                DocumentInfo doc = (DocumentInfo)repo.OpenEntries.GetEntry(docID, OpenOption.UseCached, ShortcutOption.FollowShortcut);
                DocumentSignatureInfoCollection sigInfos = doc.GetSignatures();

                DocumentSignatureInfo currentSignature = null;
                // The scan covers every signature. If two had the same id, the later one in the
                // collection would be kept.
                foreach (DocumentSignatureInfo sig in sigInfos)
                {
                    if (sig.Id == currentSigId)
                    {
                        currentSignature = sig;
                    }
                }

                // As with the countersignature lookups below, a failed lookup leaves wamCert null
                // and the certificate details are then left empty.
                WAMCertificateInfo wamCert = null;
                try
                {
                    wamCert = WAMCertificateInfo.GetCerificateInfo(currentSignature, repo);
                }
                catch
                {
                    // ignore. There will be an exception generated for ImageRenditions and deleted users
                }
                // The signer name comes from the signature cache whether or not wamCert loaded.
                sigInfo.SignedByUser = repo.SignatureCache.GetCertificateSimpleName(currentSignature);
                sigInfo.SignedDateTime = DateTimeUtil.GetShortDateLongTimeString(sessionLocale.ToLocalTime(currentSignature.Timestamp), sessionLocale);
                // A null comment becomes an empty string, so the client never receives null here.
                sigInfo.Reason = currentSignature.Comments ?? "";
                sigInfo.SignedVersion = currentSignature.Version;

                // Countersignatures are ordered newest first by timestamp before both the list and
                // the dictionary are filled.
                IEnumerable<DocumentSignatureInfo> counterSigs = currentSignature.GetCounterSignatures().OrderByDescending(sig2 => sig2.Timestamp);
                // Maps signature id text to certificate info, or to null when the lookup threw.
                // Dictionary.Add throws if two countersignatures share an id, which aborts the
                // whole call.
                Dictionary<string, WAMCertificateInfo> counterSigRepoNameToCertInfo = new Dictionary<string, WAMCertificateInfo>();
                foreach (DocumentSignatureInfo counterSig in counterSigs)
                {
                    WAMCertificateInfo certInfo = null;
                    CounterSignInfo counterSignInfo = new CounterSignInfo();
                    try
                    {
                        certInfo = WAMCertificateInfo.GetCerificateInfo(counterSig, repo);
                    }
                    catch
                    {
                        // ignore. There will be an exception generated for ImageRenditions and deleted users
                    }
                    // The entry is recorded even when certInfo is null, so every countersignature
                    // appears in the dictionary built after the loop.
                    counterSigRepoNameToCertInfo.Add(counterSig.Id.ToString(), certInfo);

                    // Falls back to the localized unknown-signer text when the lookup failed or
                    // the certificate has no issued-to name, such as the image renditions and
                    // deleted users mentioned above.
                    counterSignInfo.SignedByUser = ((certInfo == null || String.IsNullOrEmpty(certInfo.IssuedToName)) ? StringTable.GetString("UNKNOWN_SIGNER") : certInfo.IssuedToName);
                    counterSignInfo.SignatureID = counterSig.Id;
                    counterSignInfo.SignedDateTime = DateTimeUtil.GetShortDateLongTimeString(sessionLocale.ToLocalTime(counterSig.Timestamp), sessionLocale);
                    counterSignInfo.SignedVersion = counterSig.Version;
                    sigInfo.CounterSignedBy.Add(counterSignInfo);
                }
                // Projects the same lookups to id-to-name pairs with the same fallback, giving the
                // client a keyed copy of CounterSignedBy.
                sigInfo.CountersignedBy = counterSigRepoNameToCertInfo.ToDictionary(p => p.Key, p => ((p.Value == null || String.IsNullOrEmpty(p.Value.IssuedToName)) ? StringTable.GetString("UNKNOWN_SIGNER") : p.Value.IssuedToName));

                // Same pass for the opposite relation. TargetSignatures are the signatures this
                // one countersigns, and they fill CounterSigns and Countersigns.
                IEnumerable<DocumentSignatureInfo> counterSigs2 = currentSignature.TargetSignatures.OrderByDescending(sig2 => sig2.Timestamp);
                Dictionary<string, WAMCertificateInfo> counterSigRepoNameToCertInfo2 = new Dictionary<string, WAMCertificateInfo>();
                foreach (DocumentSignatureInfo counterSig in counterSigs2)
                {
                    WAMCertificateInfo certInfo = null;
                    CounterSignInfo counterSignInfo = new CounterSignInfo();
                    try
                    {
                        certInfo = WAMCertificateInfo.GetCerificateInfo(counterSig, repo);
                    }
                    catch
                    {
                        // ignore. There will be an exception generated for ImageRenditions and deleted users
                    }
                    counterSigRepoNameToCertInfo2.Add(counterSig.Id.ToString(), certInfo);

                    counterSignInfo.SignedByUser = ((certInfo == null || String.IsNullOrEmpty(certInfo.IssuedToName)) ? StringTable.GetString("UNKNOWN_SIGNER") : certInfo.IssuedToName);
                    counterSignInfo.SignatureID = counterSig.Id;
                    counterSignInfo.SignedDateTime = DateTimeUtil.GetShortDateLongTimeString(sessionLocale.ToLocalTime(counterSig.Timestamp), sessionLocale);
                    counterSignInfo.SignedVersion = counterSig.Version;
                    sigInfo.CounterSigns.Add(counterSignInfo);
                }
                sigInfo.Countersigns = counterSigRepoNameToCertInfo2.ToDictionary(p => p.Key, p => ((p.Value == null || String.IsNullOrEmpty(p.Value.IssuedToName)) ? StringTable.GetString("UNKNOWN_SIGNER") : p.Value.IssuedToName));

                // The image bytes may be null or empty for a signature made without an image.
                byte[] signatureImage = currentSignature.Image;
                int effHeight = 96;
                int effWidth = 192;

                // Fits the image into a 192 by 96 box; the values set just above match the
                // helper's own defaults.
                GetEffectiveWidthHeight(signatureImage, out effHeight, out effWidth);

                // A null image is encoded as an empty array, because Convert.ToBase64String throws
                // on null.
                string revisedImgBase64 = Convert.ToBase64String(signatureImage ?? new byte[] { });
                // A null image and a zero-length image are both treated as no image.
                if ((signatureImage == null) || (signatureImage.Length == 0))
                {
                    sigInfo.SigningImage = "SigNoImage.aspx";
                    sigInfo.HasImage = false;
                }
                else
                {
                    // The image is not embedded in the response. The client loads it from this
                    // page using the repository name, the document entry id and the signature id.
                    sigInfo.SigningImage = $"SignatureImage.aspx?repoName={repo.Name}&documentId={currentSignature.EntryId}&signatureId={currentSignature.Id}";
                    sigInfo.HasImage = true;
                }

                // The null-conditional reads keep these three fields empty when the certificate
                // lookup failed.
                sigInfo.IssuedToOrganization = wamCert?.IssuedToName ?? "";
                sigInfo.SubjectInformation = wamCert?.IssuedToSubject ?? "";
                sigInfo.IssuedByOrganization = wamCert?.IssuedByName ?? "";
                // Issue and expiry dates, like the protocol name and key size below, are read only
                // when the certificate reports IsLoaded. Otherwise they stay empty or zero.
                sigInfo.IssuedOn = (wamCert != null && wamCert.IsLoaded) ? DateTimeUtil.GetShortDateLongTimeString(wamCert.IssuedOn, sessionLocale) : "";
                sigInfo.ExpiresOn = (wamCert != null && wamCert.IsLoaded) ? DateTimeUtil.GetShortDateLongTimeString(wamCert.ExpiresOn, sessionLocale) : "";
                sigInfo.ProtocolName = (wamCert == null || !wamCert.IsLoaded || String.IsNullOrEmpty(wamCert.ProtocolName)) ? "" : wamCert.ProtocolName;
                sigInfo.KeySize = (wamCert == null || !wamCert.IsLoaded || wamCert.KeySize == 0) ? 0 : wamCert.KeySize;
                // Unlike the fields above, the fingerprint needs only a non-null wamCert, not
                // IsLoaded.
                sigInfo.Fingerprint = String.IsNullOrEmpty(wamCert?.Thumbprint) ? "" : wamCert.Thumbprint;
                sigInfo.SignatureID = currentSignature.Id;

                return sigInfo;
            }
            catch (Exception ex)
            {
                // Every failure, including an unmatched currentSigId, reaches the client through
                // ErrorHandler.Standardize.
                throw ErrorHandler.Standardize(ex);
            }
        }

        /// <summary>
        /// Scales an image to fit a 192 by 96 box, keeping its aspect ratio and never enlarging it.
        /// A wide image (width at least twice the height) over 192 px wide is fitted to width 192,
        /// so 400x100 becomes 192x48. A taller one over 96 px high is fitted to height 96, so
        /// 100x200 becomes 48x96. A smaller image keeps its size, so 150x60 stays 150x60. Null,
        /// empty or undecodable data leave the 192x96 defaults.
        /// </summary>
        private static void GetEffectiveWidthHeight(byte[] imageRawData, out int effHeight, out int effWidth)
        {
            effHeight = 96;
            effWidth = 192;

            try
            {
                if (imageRawData != null && imageRawData.Length > 0)
                {
                    MemoryStream ms = new MemoryStream(imageRawData);
                    System.Drawing.Image tmpImg = System.Drawing.Image.FromStream(ms);

                    // A zero dimension keeps the defaults, which also avoids dividing by zero
                    // below.
                    if (tmpImg.Width > 0 && tmpImg.Height > 0)
                    {
                        if (tmpImg.Width >= 2 * tmpImg.Height && tmpImg.Width > 192)
                        {
                            effWidth = 192;
                            // Integer division truncates the result. For 300x120: 120*192/300 =
                            // 76.8, which becomes 76.
                            effHeight = tmpImg.Height * 192 / tmpImg.Width;
                        }
                        else if (2 * tmpImg.Height >= tmpImg.Width && tmpImg.Height > 96)
                        {
                            effHeight = 96;
                            // For 300x200: 300*96/200 = 144, so the result is 144x96.
                            effWidth = tmpImg.Width * 96 / tmpImg.Height;
                        }
                        else
                        {
                            effWidth = tmpImg.Width;
                            effHeight = tmpImg.Height;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Decode failures are only logged. The outputs keep the defaults set at the top,
                // so a bad image cannot stop the caller.
                AppServerLogger.LogException(ex);
            }
        }
        #endregion

        #region Get Manifest

        /// <summary>
        /// Returns the document manifest, Base64 encoded, with no signature selection. A positive
        /// version picks that entry from the version history, and First throws when no such version
        /// exists. Zero or a negative version means current: the latest version's manifest for a
        /// versioned document, or the document's own manifest otherwise.
        /// </summary>
        [WAMWebMethod]
        public string GetManifestByIdVersion(string repository, int id, int version)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetManifestByIdVersion");
            try
            {
                WebAccessMobileSession webAccessMobileSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                WAMRepository wamRepo = webAccessMobileSession.ConnectionManager.GetRepositoryByName(repository, false, string.Empty, string.Empty);

                byte[] retData = null;
                if (version > 0)
                {
                    // Loaded through Document.GetDocumentInfo rather than the open-entries cache
                    // used in the other branch.
                    IDocumentVersion docVersion = Document.GetDocumentInfo(id, wamRepo.Session).GetVersionHistory().Where(v => v.Version == version).First();
                    retData = docVersion.GetManifest();
                }
                else
                {
                    DocumentInfo doc = (DocumentInfo)wamRepo.OpenEntries.GetEntry(id, OpenOption.UseCached, ShortcutOption.FollowShortcut);
                    
                    // A versioned document without an explicit version uses its latest version.
                    if (doc.IsUnderVersionControl)
                    {
                        retData = doc.GetLatestVersion().GetManifest();
                    }
                    else
                    {
                        retData = doc.GetManifest();
                    }
                }
                string retValue = Convert.ToBase64String(retData);

                return retValue;
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }
        }

        /// <summary>
        /// Used by both SignDoc methods when a versioned document is signed without an explicit
        /// version, so that the new signature is bound to the newest version.
        /// </summary>
        private static int GetLatestVersionNumber(DocumentInfo doc)
        {
            try
            {
                // The latest version number is taken as the highest version in the history, or 0
                // when it is empty. If the history cannot be read, -1 is returned;
                // because that is not above zero, the signature is then created without a version.
                return doc.GetVersionHistory().Select(v => v.Version).DefaultIfEmpty(0).Max();
            }
            catch(Exception ex)
            {
                // Logged and not rethrown, so a failure to read the history does not stop the
                // signing call.
                AppServerLogger.LogException(ex);
                return -1;
            }
        }

        /// <summary>
        /// Returns a Base64 manifest that can include the document's existing valid signatures, so
        /// that a new signature can cover them. A signature is selected when it is valid and within
        /// the requested version; version zero or less takes all signatures. With a
        /// curSigThumbprint, a signature is left out only when it has that thumbprint (compared
        /// case-insensitively) and was also signed by the current user. For example, a user
        /// re-signing with the same certificate does not cover their own earlier signature.
        /// </summary>
        [WAMWebMethod]
        public string GetManifestByIdVersionWithAllSigs(string repository, int id, int version, bool removePreviousSigs, string curSigThumbprint)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetManifestByIdVersionWithAllSigs");
            try
            {
                WebAccessMobileSession webAccessMobileSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                WAMRepository repo = webAccessMobileSession.ConnectionManager.GetRepositoryByName(repository, false, string.Empty, string.Empty);
                Session session = repo.Session;
                
                // Filter signatures/not verified, except for ones with thumbprint and signed by user
                DocumentInfo doc = (DocumentInfo)repo.OpenEntries.GetEntry(id, OpenOption.UseCached, ShortcutOption.FollowShortcut);

                IEnumerable<DocumentSignatureInfo> signatureInfos = doc.GetSignatures();

                DocumentSignatureInfoCollection selectedSignatures = new DocumentSignatureInfoCollection();

                bool isVersioned = doc.IsUnderVersionControl;
                DocumentManifestCollection manifests = null;
                // Compared with each signature's Signer to recognize the current user's own
                // signatures.
                SecurityIdentifier currentUserIdentity = session.UserIdentity;

                foreach (DocumentSignatureInfo curSignature in signatureInfos)
                {
                    // Signatures made for later versions than the requested one are ignored.
                    if ((version <= 0) || (curSignature.Version <= version))
                    {
                        // The unsigned manifest is fetched only on the first signature in range
                        // and then reused for every status check. With no signatures in range it
                        // is never fetched.
                        if (manifests == null)
                        {
                            manifests = new DocumentManifestCollection();
                            // DocumentVersion is the requested version here, while the
                            // verification methods use 0.
                            manifests.Add(new DocumentManifest() { Data = DocumentSignature.GetManifest(doc.Id, null, repo.Session), DocumentVersion = version, EntryId = doc.Id });
                        }

                        // Only signatures whose status reports IsSignatureValid are considered for
                        // the manifest. Invalid ones are silently skipped.
                        SignatureStatus sigStat = WAMCertificateInfo.GetSignatureStatus(curSignature, manifests, repo, false, isVersioned);
                        if (sigStat.IsSignatureValid)
                        {
                            // When no thumbprint is given, every valid signature in range is kept.
                            if (String.IsNullOrEmpty(curSigThumbprint))
                            {
                                selectedSignatures.Add(curSignature);
                            }
                            else if (!String.Equals(curSignature.SigningCertificateThumbprint, curSigThumbprint, StringComparison.InvariantCultureIgnoreCase) ||
                                (!currentUserIdentity.Equals(curSignature.Signer)))
                            {
                                selectedSignatures.Add(curSignature);
                            }
                        }
                    }
                }

                if (selectedSignatures.Count == 0)
                {
                    selectedSignatures = null; // Passing the empty set to GetManifest causes a null reference exception.
                }

                byte[] retData = null;
                if (version > 0)
                {
                    // For a specific version, that history entry's own manifest is returned and
                    // the selected signatures are not passed to it.
                    retData = doc.GetVersionHistory().Where(v => v.Version == version).First().GetManifest();
                }
                else if (doc.IsUnderVersionControl)
                {
                    // A versioned document with no explicit version uses the latest version's
                    // manifest together with the selection.
                    retData = doc.GetLatestVersion().GetManifest(selectedSignatures);
                }
                else
                {
                    retData = doc.GetManifest(selectedSignatures);
                }
                
                return Convert.ToBase64String(retData);
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }
        }
        #endregion

        #region Sign Document
        /// <summary>
        /// Per-signature verification result sent to the client. By default a signature is
        /// ValidButSelfSigned, StatusIgnoreKeyValidity is -1, the preview and message are empty,
        /// and the countersignature count is zero. The verification methods overwrite Status,
        /// ValidationMessage and CounterSignaturesPreview.
        /// </summary>
        public class SignatureValidityClass
        {
            public SignatureValidity Status { get; set; }
            /// <summary>
            /// Every method here leaves or sets this at -1.
            /// </summary>
            public int StatusIgnoreKeyValidity { get; set; }
            /// <summary>
            /// Text built by WAMCertificateInfo.GetCounterSignaturesString for the signature.
            /// </summary>
            public string CounterSignaturesPreview { get; set; }
            public int CounterSignatureCount { get; set; }
            public string ValidationMessage { get; set; }
            public SignatureValidityClass()
            {
                Status = SignatureValidity.ValidButSelfSigned;
                StatusIgnoreKeyValidity = -1;
                CounterSignaturesPreview = "";
                CounterSignatureCount = 0;
                ValidationMessage = "";
            }
        }
        /// <summary>
        /// Map from signature id text to result, with a separate ValidationTime property.
        /// VerifySignaturesBySigListByVersion uses that property where the other verification
        /// methods add a validationTime key.
        /// </summary>
        public class ValidationResult : Dictionary<string, SignatureValidityClass>
        {
            public string ValidationTime { get; set; }
            public ValidationResult() : base()
            {
            }

        }

        /// <summary>
        /// Takes the same parameters and behaves like SignDocManifestByIdVersion. It only adds its
        /// own trace entry before delegating.
        /// </summary>
        [WAMWebMethod]
        public bool SignDocManifestByIdVersionEx(string repository, 
                                                int id, 
                                                int version,
                                                string publicCertData,
                                                string manifestSigData,
                                                string signatureComment,
                                                string signatureImage,
                                                string imageMimeType,
                                                bool removePrevSigs,
                                                string certThumbPrint,
                                                string method)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "SignDocManifestByIdVersionEx");
            try
            {
                return SignDocManifestByIdVersion(repository,
                        id,
                        version,
                        publicCertData,
                        manifestSigData,
                        signatureComment,
                        signatureImage,
                        imageMimeType,
                        removePrevSigs,
                        certThumbPrint,
                        method);
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }
        }

        /// <summary>
        /// Stores a client-produced signature for a document, optionally after removing the
        /// caller's own earlier signatures. Returns true only when the new signature verifies as
        /// ValidAndTrusted. Certificate, signature value and image arrive Base64 encoded, and
        /// malformed text makes Convert.FromBase64String throw a FormatException, which is
        /// standardized. The signature is saved and SignApplied is posted before verification, so
        /// false still means the signature was stored.
        /// </summary>
        [WAMWebMethod]
        public bool SignDocManifestByIdVersion(string repository,
                                                int id,
                                                int version,
                                                string publicCertData,
                                                string manifestSigData,
                                                string signatureComment,
                                                string signatureImage,
                                                string imageMimeType,
                                                bool removePrevSigs,
                                                string certThumbPrint,
                                                string method)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "SignDocManifestByIdVersion");
            try
            {
                // Empty or null strings become null, not empty arrays.
                byte[] rawCertData = (String.IsNullOrEmpty(publicCertData) ? null : Convert.FromBase64String(publicCertData));
                byte[] sigData = String.IsNullOrEmpty(manifestSigData) ? null : Convert.FromBase64String(manifestSigData);
                byte[] signatureImageData = (String.IsNullOrEmpty(signatureImage) ? null : Convert.FromBase64String(signatureImage));

                // Decoding happens before the repository is touched, so bad Base64 fails before
                // any removal.
                WebAccessMobileSession webAccessMobileSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                WAMRepository repo = webAccessMobileSession.ConnectionManager.GetRepositoryByName(repository, false, String.Empty, String.Empty);
                Session session = repo.Session;
                
                DocumentInfo doc = (DocumentInfo)repo.OpenEntries.GetEntry(id, OpenOption.UseCached, ShortcutOption.FollowShortcut);

                // First remove all the prior signatures
                if (removePrevSigs && !String.IsNullOrEmpty(certThumbPrint))
                {
                    // Only signatures that have a thumbprint can match certThumbPrint, so
                    // signatures without one are never removed.
                    IEnumerable<DocumentSignatureInfo> signatureInfos = doc.GetSignatures().Where(s => !String.IsNullOrEmpty(s.SigningCertificateThumbprint));
                    // Signer SIDs are compared as text strings.
                    string session_current_user_identity = session.UserIdentity.ToString();

                    // The collection is walked in reverse order, so later entries are deleted
                    // first.
                    signatureInfos = signatureInfos.Reverse();
                    foreach (DocumentSignatureInfo curSignature in signatureInfos)
                    {
                        // Only signatures for the requested version or earlier are considered; a
                        // version of zero or less takes all of them.
                        if ((version <= 0) || (curSignature.Version <= version))
                        {
                            IEnumerable<DocumentSignatureInfo> cntrSigs = curSignature.GetCounterSignatures();
                            // A signature that has any countersignature is kept, so removal does
                            // not take another signer's countersignature with it.
                            if (cntrSigs.Count() <= 0)
                            {
                                // Both the thumbprint (case-insensitive) and the signer must match
                                // the caller. Only the caller's own signatures made with the same
                                // certificate are removed.
                                if (String.Equals(curSignature.SigningCertificateThumbprint, certThumbPrint, StringComparison.InvariantCultureIgnoreCase) &&
                                    (curSignature.Signer.ToString() == session_current_user_identity))
                                {
                                    curSignature.Delete(   // this method will delete all the detached signatures
                                                    true     // recursively delete its counter signatures
                                                    );
                                    // Each deletion is saved at once, before the next signature is
                                    // checked. A later failure does not undo earlier deletions.
                                    curSignature.Save();
                                }
                            }
                        }
                    }
                }

                VersionHistory history = null;

                // A positive version requires a versioned document. Asking for one on an
                // unversioned document throws, after any removals above have been saved.
                if (version > 0)
                {
                    if (!doc.IsUnderVersionControl)
                        throw new Exception("Document has no versions.");

                    history = doc.GetVersionHistory();
                }
                else if (doc.IsUnderVersionControl)
                {
                    // The signature is bound to the latest version number; for example, a history
                    // with versions 1, 2 and 3 gives 3.
                    history = doc.GetVersionHistory();
                    version = GetLatestVersionNumber(doc);
                }
                
                // A certificate is required. AddCertificateToLFCertStore also rejects null raw
                // data with an ArgumentException.
                X509Certificate2 xcert = new X509Certificate2( rawCertData );

                // truncate user comment to 800 characters
                if (signatureComment != null && signatureComment.Length > 800)
                {
                    // For example, a 1000-character comment keeps its first 800 characters. A null
                    // comment stays null.
                    signatureComment = signatureComment.Substring(0, 800);
                }

                // Pass the public cert data to the repository, if the public cert is not
                // in the repo store, then other users may not be able to sign with the uploaded certificate
                AddCertificateToLFCertStore(repo, rawCertData);

                // Now add the new signature
                DocumentSignatureInfo newSig = null;

                // history is set whenever version is positive here. A positive version either came
                // with a versioned document or was just read from that document's history.
                if (version > 0)
                {
                    // First throws InvalidOperationException when the version is not in the
                    // history. The new signature is then never created, but earlier removals and
                    // the certificate registration have already taken effect.
                    DocumentVersion verObj = (DocumentVersion)( history.Where(v => v.Version == version).First() );
                    newSig = new DocumentSignatureInfo(doc.Id, version, session);
                }
                else
                {
                    // For an unversioned document, the signature is bound to the document rather
                    // than to a version.
                    newSig = new DocumentSignatureInfo(doc.Id, session);
                }

                newSig.Certificate = xcert;
                // The signature bytes the client produced over the manifest it fetched earlier.
                newSig.Value = sigData;

				// A null method defaults to RSA-SHA1. An empty string is stored as given.
				newSig.Method = method == null ? "RSA-SHA1" : method;
                newSig.Image = signatureImageData;
                // The MIME type is stored only when image data is present.
                newSig.ImageMimeType = signatureImageData == null ? "" : imageMimeType;

                newSig.Comments = signatureComment;

                // Persists the signature before verification. Nothing after this point removes it.
                newSig.Save();

                // notify sign host that the document is signed
                var webStorage = WebStorageUtil.GetWebStorage(HttpContext.Current.Session.SessionID);
                // The queue belongs to this ASP.NET session's web storage, looked up by session
                // id. A client long-polling with the same session receives SignApplied under the
                // key SignMessage.
                var longpollMessageQueue = webStorage.GetLongPollMessageQueue();
                longpollMessageQueue.SendMessage(new LongPollMessage()
                {
                    Key = "SignMessage",
                    Message = SignMessage.SignApplied
                });

                // Verify immediately and return whether the new signature is valid and trusted

                bool lVerifySig = false;

                // Stays Unknown if both verification attempts throw.
                VerificationStatus newSigVerifyStatus = VerificationStatus.Unknown;

                // The first attempt sets IgnoreCertificateValidation.
                SignatureVerificationOptions signatureVerificationOptions = new SignatureVerificationOptions()
                {
                    VerificationFlags = SignatureVerificationFlags.IgnoreCertificateValidation
                };

                // A throwing Verify leaves the status Unknown, which triggers the retry below.
                try
                {
                    newSigVerifyStatus = newSig.Verify(signatureVerificationOptions);
                }
                catch (Exception)
                {
                    // we'll try including extraStore next
                }

                // If state is not good, add the repository certificates as an extra store and verify again
                if (newSigVerifyStatus == VerificationStatus.ValidButSelfSigned ||
                    newSigVerifyStatus == VerificationStatus.Unknown)
                {
                    // The retry adds every certificate from the repository store as an extra
                    // store, which chain building can draw on. A throwing retry keeps the earlier
                    // status.
                    LfCertificateStore lfCertStore = new LfCertificateStore(repo.Session);
                    foreach (LfX509Certificate cert in lfCertStore.GetAllCertificates())
                    {
                        signatureVerificationOptions.ExtraStore.Add(cert.Certificate);
                    }
                    try
                    {
                        newSigVerifyStatus = newSig.Verify(signatureVerificationOptions);
                    }
                    catch
                    {
                    }
                }

                // Any other final status, including a second Unknown or ValidButSelfSigned, yields
                // false.
                lVerifySig = (newSigVerifyStatus == VerificationStatus.ValidAndTrusted);
                
                return lVerifySig;
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }
        }

        /// <summary>
        /// Takes the same parameters and behaves like SignDocManifestByIdVersionWithAllSigs. It
        /// only adds its own trace entry before delegating.
        /// </summary>
        [WAMWebMethod]
        public Dictionary<string, object> SignDocManifestByIdVersionWithAllSigsEx(string repository,
                                                        int id,
                                                        int version,
                                                        string publicCertData,
                                                        string manifestSigData,
                                                        string signatureComment,
                                                        string signatureImage,
                                                        string imageMimeType,
                                                        bool removePrevSigs,
                                                        string certThumbPrint,
                                                        string method)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "SignDocManifestByIdVersionWithAllSigsEx");
            try
            {
                return SignDocManifestByIdVersionWithAllSigs(repository,
                    id,
                    version,
                    publicCertData,
                    manifestSigData,
                    signatureComment,
                    signatureImage,
                    imageMimeType,
                    removePrevSigs,
                    certThumbPrint,
                    method);
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }
        }

        /// <summary>
        /// Signs the document and also countersigns. After the same optional removal as
        /// SignDocManifestByIdVersion, every valid signature in range that is not the caller's own
        /// with certThumbPrint becomes a target of the new signature. Returns Error true when any
        /// in-range signature failed validation, Counter true when at least one target was found,
        /// and Result true once the signature is saved. The new signature is not verified here.
        /// </summary>
        [WAMWebMethod]
        public Dictionary<string, object> SignDocManifestByIdVersionWithAllSigs(string repository,
                                                                                int id,
                                                                                int version,
                                                                                string publicCertData,
                                                                                string manifestSigData,
                                                                                string signatureComment,
                                                                                string signatureImage,
                                                                                string imageMimeType,
                                                                                bool removePrevSigs,
                                                                                string certThumbPrint,
                                                                                string method)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "SignDocManifestByIdVersionWithAllSigs");
            try
            {
                Dictionary<string, object> result = new Dictionary<string, object>();

                byte[] rawCertData = (String.IsNullOrEmpty(publicCertData) ? null : Convert.FromBase64String(publicCertData));
                byte[] sigData = String.IsNullOrEmpty(manifestSigData) ? null : Convert.FromBase64String(manifestSigData);
                byte[] signatureImageData = (String.IsNullOrEmpty(signatureImage) ? null : Convert.FromBase64String(signatureImage));

                WebAccessMobileSession webAccessMobileSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                WAMRepository repo = webAccessMobileSession.ConnectionManager.GetRepositoryByName(repository, false, String.Empty, String.Empty);
                Session session = repo.Session;
                DocumentInfo doc = (DocumentInfo)repo.OpenEntries.GetEntry(id, OpenOption.UseCached, ShortcutOption.FollowShortcut);

                // Computed once and used by both the removal loop and the target selection.
                string session_current_user_identity = session.UserIdentity.ToString();

                // First remove all the prior signatures
                if (removePrevSigs && !String.IsNullOrEmpty(certThumbPrint))
                {
                    // The removal follows the same rules as in SignDocManifestByIdVersion: only
                    // the caller's own, uncountersigned signatures in range that use this
                    // thumbprint are removed, later entries first.
                    IEnumerable<DocumentSignatureInfo> signatureInfos = doc.GetSignatures().Where(s => !String.IsNullOrEmpty(s.SigningCertificateThumbprint));

                    signatureInfos = signatureInfos.Reverse();
                    foreach (DocumentSignatureInfo curSignature in signatureInfos)
                    {
                        if ((version <= 0) || (curSignature.Version <= version))
                        {
                            IEnumerable<DocumentSignatureInfo> cntrSigs = curSignature.GetCounterSignatures();
                            if (cntrSigs.Count() <= 0)
                            {
                                if (String.Equals(curSignature.SigningCertificateThumbprint, certThumbPrint, StringComparison.InvariantCultureIgnoreCase) &&
                                    (curSignature.Signer.ToString() == session_current_user_identity))
                                {
                                    curSignature.Delete(   // this method will delete all the detached signatures
                                                    true     // recursively delete its counter signatures
                                                    );
                                    // Saved per signature; deletions stand even if signing fails
                                    // later.
                                    curSignature.Save();
                                }
                            }
                        }
                    }
                }

                // Error and Counter describe the signatures left after removal, because this scan
                // calls GetSignatures again.
                bool foundErrorSig = false;
                bool foundCounterSig = false;
                bool isVersioned = doc.IsUnderVersionControl;
                List<DocumentSignatureInfo> counterSignatures = new List<DocumentSignatureInfo>();

                foreach (DocumentSignatureInfo curSignature in doc.GetSignatures())
                {
                    // Same range rule: signatures for the requested version or earlier, or all of
                    // them when version is zero or less.
                    if ((version <= 0) || (curSignature.Version <= version))
                    {
                        // Manifests are passed as null here, unlike the manifest and verification
                        // methods, which pass a manifest they built.
                        SignatureStatus sigStat = WAMCertificateInfo.GetSignatureStatus(curSignature, null, repo, false, isVersioned);
                        if (sigStat.IsSignatureValid)
                        {
                            // The removal test inverted: a valid signature becomes a target unless
                            // both its thumbprint and its signer belong to the caller.
                            if (!String.Equals(curSignature.SigningCertificateThumbprint, certThumbPrint, StringComparison.InvariantCultureIgnoreCase) ||
                                    (curSignature.Signer.ToString() != session_current_user_identity))
                            {
                                counterSignatures.Add(curSignature);
                                foundCounterSig = true;
                            }
                        }
                        else
                        {
                            // Invalid signatures are never targets; they only raise the Error
                            // flag.
                            foundErrorSig = true;
                        }
                    }
                }

                // Both flags are set before signing, so an exception later means the dictionary is
                // never returned.
                result["Error"] = foundErrorSig;
                result["Counter"] = foundCounterSig;

                VersionHistory history = null;
                // Same version rules as the single-signature path: a positive version requires
                // versioning, and otherwise a versioned document is bound to its latest version.
                if (version > 0)
                {
                    if (!doc.IsUnderVersionControl)
                        throw new Exception("Document has no versions.");

                    history = doc.GetVersionHistory();
                }
                else if (doc.IsUnderVersionControl)
                {
                    history = doc.GetVersionHistory();
                    version = GetLatestVersionNumber(doc);
                }
                
                X509Certificate2 xcert = new X509Certificate2( rawCertData );

                // truncate user comment to 800 characters
                if (signatureComment != null && signatureComment.Length > 800)
                {
                    signatureComment = signatureComment.Substring(0, 800);
                }

                // Pass the public cert data to the repository, if the public cert is not
                // in the repo store, then other users may not be able to sign with the uploaded certificate
                AddCertificateToLFCertStore(repo, rawCertData);

                // Now add the new signature
                DocumentSignatureInfo newSig = null;

                if (version > 0)
                {
                    DocumentVersion verObj = (DocumentVersion)(history.Where(v => v.Version == version).First());
                    // The version object fetched above must exist, or First throws before the
                    // signature is created.
                    newSig = new DocumentSignatureInfo(doc.Id, version, session);
                }
                else
                {
                    newSig = new DocumentSignatureInfo(doc.Id, session);
                }

                // The new signature countersigns the selected signatures. GetSignatureInfo later
                // reads these back as TargetSignatures.
                newSig.TargetSignatures = counterSignatures.ToArray();
				newSig.Method = method == null ? "RSA-SHA1" : method;
                newSig.Image = signatureImageData;
                newSig.ImageMimeType = signatureImageData == null ? "" : imageMimeType;
                newSig.Certificate = xcert;
                newSig.Comments = signatureComment;
                newSig.Value = sigData;

                // The signature is persisted before the long-poll notification, so a client
                // receiving SignApplied can already load it.
                newSig.Save();

                // notify sign host that the document is signed
                var webStorage = WebStorageUtil.GetWebStorage(HttpContext.Current.Session.SessionID);
                var longpollMessageQueue = webStorage.GetLongPollMessageQueue();
                longpollMessageQueue.SendMessage(new LongPollMessage()
                {
                    Key = "SignMessage",
                    Message = SignMessage.SignApplied
                });

                // Result is only ever true. Failures surface as exceptions, not as a false value.
                result["Result"] = true;
                return result;
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }
        }

        #endregion

        #region Verification

        /// <summary>
        /// Collects the distinct signing-certificate thumbprints across all the given documents;
        /// duplicates across signatures or documents collapse in the set. The set uses the default
        /// case-sensitive string comparer, unlike the case-insensitive thumbprint comparisons in
        /// the signing methods. A document that cannot be opened fails the whole call.
        /// </summary>
        [WAMWebMethod]
        public HashSet<string> GetSignatureThumbprintSet(string repository, int[] docIDs)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetSignatureThumbprintSet");
            try
            {
                HashSet<string> resultSet = new HashSet<string>();

                WebAccessMobileSession webAccessMobileSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                WAMRepository repo = webAccessMobileSession.ConnectionManager.GetRepositoryByName(repository, false, String.Empty, String.Empty);

                foreach (int docID in docIDs)
                {
                    DocumentInfo doc = (DocumentInfo)repo.OpenEntries.GetEntry(docID, OpenOption.UseCached, ShortcutOption.FollowShortcut);

                    // Includes signatures of earlier versions, as noted for GetSignatures in
                    // DeleteSignatureById.
                    DocumentSignatureInfoCollection docSigInfos = doc.GetSignatures();
                    
                    foreach (DocumentSignatureInfo curSigInfo in docSigInfos)
                    {
                        resultSet.Add(curSigInfo.SigningCertificateThumbprint);
                    }
                }

                return resultSet;
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }
        }

        /// <summary>
        /// Saves the two signing-dialog choices in the user's settings as Yes or No text. Returns
        /// true whenever no exception occurs.
        /// </summary>
        [WAMWebMethod]
        public bool SetSigningDialogSettingsKeys(string repository,
                                                bool signExistingSigs,
                                                bool removeExistingSigs)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "SetSigningDialogSettingsKeys");
            try
            {
                WebAccessMobileSession webAccessMobileSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                WAMRepository repo = webAccessMobileSession.ConnectionManager.GetRepositoryByName(repository, false, String.Empty, String.Empty);
                // Settings are fetched with refresh set to true, so the writes start from current
                // values.
                WAMUserSettings cache = repo.SettingsCache.GetUserSettings(repo, true);

                cache["[Settings]SignExistingSignatures"] = signExistingSigs ? "Yes" : "No";
                cache["[Settings]RemoveExistingSignatures"] = removeExistingSigs ? "Yes" : "No";
                // Both keys are written into the cache object before a single Update call.
                cache.Update();

                return true;
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }
        }

        /// <summary>
        /// Reads the same two keys back as "1" or "0". The second argument to
        /// StringUtil.GetBooleanValue is the fallback: false for signing existing signatures, true
        /// for removing them.
        /// </summary>
        [WAMWebMethod]
        public Dictionary<string, string> GetSigningDialogSettingsKeys(string repository)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetSigningDialogSettingsKeys");
            try
            {
                WebAccessMobileSession webAccessMobileSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                WAMRepository repo = webAccessMobileSession.ConnectionManager.GetRepositoryByName(repository, false, String.Empty, String.Empty);

                WAMUserSettings cache = repo.SettingsCache.GetUserSettings(repo, true);

                Dictionary<string, string> settings = new Dictionary<string, string>();
                // Values written by SetSigningDialogSettingsKeys are Yes or No, but the client
                // receives 1 or 0.
                settings["[Settings]SignExistingSignatures"] = StringUtil.GetBooleanValue(cache["[Settings]SignExistingSignatures"], false) ? "1" : "0";
                settings["[Settings]RemoveExistingSignatures"] = StringUtil.GetBooleanValue(cache["[Settings]RemoveExistingSignatures"], true) ? "1" : "0";
                return settings;
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }
        }

        /// <summary>
        /// Lists every signature on the document with its validity, image, comment, local
        /// timestamp, ids and signer name. There is one dictionary per signature, in collection
        /// order, and a document without signatures gives an empty array.
        /// </summary>
        [WAMWebMethod]
        public Dictionary<string, object>[] GetSignaturesById(string repository, int id)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetSignaturesById");
            try
            {
                WebAccessMobileSession webAccessMobileSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                WAMRepository repo = webAccessMobileSession.ConnectionManager.GetRepositoryByName(repository, false, String.Empty, String.Empty);
                WAMUserSettings settings = repo.SettingsCache.GetUserSettings(repo, true); // refresh the cache once

                List<Dictionary<string, object>> retResults = new List<Dictionary<string, object>>();

                DocumentInfo doc = (DocumentInfo)repo.OpenEntries.GetEntry(id, OpenOption.UseCached, ShortcutOption.FollowShortcut);

                DocumentSignatureInfoCollection sigInfos = doc.GetSignatures();

                // Controls how GetSignatureStatus compares the signature with the manifest.
                bool isVersioned = true;
                if (!doc.IsUnderVersionControl)
                {
                    isVersioned = false;
                }

                // Built on the first signature only, so the unsigned manifest is fetched once per
                // call.
                DocumentManifestCollection manifests = null;
                SessionLocale locale = repo.Session.GetSessionLocale();

                foreach (DocumentSignatureInfo curSignature in sigInfos)
                {
                    if (manifests == null)
                    {
                        manifests = new DocumentManifestCollection();
                        // DocumentVersion is 0 whether or not the document is versioned.
                        manifests.Add(new DocumentManifest() { Data = DocumentSignature.GetManifest(doc.Id, null, repo.Session), DocumentVersion = 0, EntryId = doc.Id });
                    }

                    Dictionary<string, object> singResult = new Dictionary<string, object>();
                    SignatureStatus sigStat = WAMCertificateInfo.GetSignatureStatus(curSignature, manifests, repo, false, isVersioned);

                    singResult["IsCertificateVerified"] = sigStat.IsCertificateVerified;
                    singResult["IsSignatureValid"] = sigStat.IsSignatureValid;
                    singResult["ValidationMessage"] = sigStat.ValidationMessage;
                    // Image bytes are returned inline as Base64, or as an empty string when
                    // missing.
                    singResult["ImageData"] = Convert.ToBase64String(curSignature.Image ?? new byte[] { });
                    singResult["ImageMimeType"] = curSignature.ImageMimeType;
                    singResult["Comments"] = curSignature.Comments;
                    // A DateTime in session-local time, not a formatted string as in
                    // GetSignatureInfo.
                    singResult["Timestamp"] = locale.ToLocalTime(curSignature.Timestamp);
                    singResult["SignatureID"] = curSignature.Id;
                    // The signer SID as text, matching the form the signing methods compare
                    // against.
                    singResult["SignerSID"] = curSignature.Signer.ToString();
                    // Default name, replaced below only when the certificate gives a non-empty
                    // issued-to name.
                    singResult["SignerName"] = StringTable.GetString("UNKNOWN_SIGNER");

                    try
                    {
                        WAMCertificateInfo certInfo = null;
                        try
                        {
                            // This overload takes the session rather than the repository used in
                            // GetSignatureInfo.
                            certInfo = WAMCertificateInfo.GetCerificateInfo(curSignature, repo.Session);
                        }
                        catch (Exception)
                        {
                            // WAMCertificateInfo.GetCerificateInfo throws exception for ImageRenditions.
                        }

                        if (certInfo != null && !String.IsNullOrEmpty(certInfo.IssuedToName))
                        {
                            // The name is HTML-encoded here, unlike the signer names that
                            // GetSignatureInfo returns.
                            singResult["SignerName"] = HttpUtility.HtmlEncode(certInfo.IssuedToName);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is logged, so one signature's name lookup cannot stop
                        // the list.
                        AppServerLogger.LogException(ex);
                    }

                    retResults.Add(singResult);
                }

                return retResults.ToArray();
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }
        }

        /// <summary>
        /// Deletes the first signature whose id equals sigID and returns true, or returns false
        /// when none matches. Ids of zero or less are filtered out before the search. Delete is
        /// passed false, while the removal loops pass true to delete countersignatures recursively.
        /// </summary>
        [WAMWebMethod]
        public bool DeleteSignatureById(string repository, int docID, int sigID)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "DeleteSignatureById");
            try
            {
                WebAccessMobileSession webAccessMobileSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                WAMRepository wamRepo = webAccessMobileSession.ConnectionManager.GetRepositoryByName(repository, false, String.Empty, String.Empty);
                WAMUserSettings settings = wamRepo.SettingsCache.GetUserSettings(wamRepo, true); // refresh the cache once

                DocumentInfo doc = (DocumentInfo)wamRepo.OpenEntries.GetEntry(docID, OpenOption.UseCached, ShortcutOption.FollowShortcut);

                IEnumerable<DocumentSignatureInfo> signatureInfos = doc.GetSignatures().Where(s => s.Id > 0);
                foreach (DocumentSignatureInfo curSignature in signatureInfos)
                {
                    // When deleting a signature for a versioned document, GetSignatures returns the signatures for all previous versions as
                    // well. If we try to delete a signature made for a previous version, delete fails. So it is important to check to ensure that the signature id is the same.
                    if (curSignature.Id == sigID)
                    {
                        curSignature.Delete(false);
                        // Save commits the delete. Returning at once means only one signature is
                        // touched.
                        curSignature.Save();
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }
        }

        /// <summary>
        /// Deletes several signatures, highest id first, and reports the outcome instead of
        /// throwing on delete errors. It stops at the first failure. A repository exception
        /// supplies exceptionCode and exceptionMsg; any other exception is logged and leaves the
        /// code at 0 and the message empty. hasDeleted shows whether at least one delete succeeded
        /// before that. invalidateCounterSigs is passed straight to Delete.
        /// </summary>
        [WAMWebMethod]
        public Dictionary<string, object> DeleteSignaturesById(string repository, int docID, int[] sigIDs, bool invalidateCounterSigs)
        {
            // Declared outside the try, but it is only reported through the result dictionary.
            bool hasDeleted = false;
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "DeleteSignaturesById");
            try
            {
                WebAccessMobileSession webAccessMobileSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                WAMRepository wamRepo = webAccessMobileSession.ConnectionManager.GetRepositoryByName(repository, false, String.Empty, String.Empty);
                WAMUserSettings settings = wamRepo.SettingsCache.GetUserSettings(wamRepo, true); // refresh the cache once

                Dictionary<string, object> result = new Dictionary<string, object>();
                DocumentInfo doc = (DocumentInfo)wamRepo.OpenEntries.GetEntry(docID, OpenOption.UseCached, ShortcutOption.FollowShortcut);

                bool exceptionOccured = false;
                int exCode = 0;
                string exMsg = "";

                // Ids of zero or less are filtered out, as in DeleteSignatureById.
                IEnumerable<DocumentSignatureInfo> signatureInfos = doc.GetSignatures().Where(s => s.Id > 0);
                Array.Sort(sigIDs); //Client did not sort the sigIDs.  ( 11, 9); (12, 16) etc occurred.
                // Walks the sorted ids in descending order; for example, {11, 9, 16} sorts to {9,
                // 11, 16} and deletes 16, then 11, then 9. Array.Sort reorders the caller's array
                // in place.
                for (int i = sigIDs.Length - 1; i >= 0; i--)
                {
                    int sigID = sigIDs[i];
                    // Every signature with a matching id is deleted; the inner loop does not stop
                    // after the first match.
                    foreach (DocumentSignatureInfo curSignature in signatureInfos)
                    {
                        // When deleting a signature for a versioned document, GetSignatures returns the signatures for all previous versions as
                        // well. If we try to delete a signature made for a previous version, delete fails. So it is important to check to ensure that the signature id is the same.
                        if (curSignature.Id == sigID)
                        {
                            try
                            {
                                curSignature.Delete(invalidateCounterSigs);
                                curSignature.Save();
                            }
                            catch (ObnevioRepositoryException ex)
                            {
                                // Only repository exceptions carry an error code and message back
                                // to the client.
                                exCode = ex.ErrorCode;
                                exMsg = ex.Message;
                                exceptionOccured = true;
                            }
                            catch (Exception ex)
                            {
                                AppServerLogger.LogException(ex);
                                exceptionOccured = true;
                            }

                            // A failure ends both loops, so later ids are not attempted, while
                            // earlier saved deletions remain.
                            if (exceptionOccured)
                                break;

                            // Reached only after a delete and save have both succeeded.
                            hasDeleted |= true;
                        }
                    }

                    if (exceptionOccured)
                        break;
                }

                // Keys are read by the client by name. exceptionOccurred is spelled here with the
                // double r, unlike the local variable.
                result["hasDeleted"] = hasDeleted;
                result["exceptionOccurred"] = exceptionOccured;
                result["exceptionCode"] = exCode;
                result["exceptionMsg"] = exMsg;
                
                return result;
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }
        }

        /// <summary>
        /// Verifies every signature on the document. Returns one SignatureValidityClass per
        /// signature, keyed by id text, plus a validationTime entry with the current time formatted
        /// for the session locale. Numeric id keys cannot collide with that key.
        /// </summary>
        [WAMWebMethod]
        public Dictionary<string, object> VerifySignaturesById(string repository, int docID)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "VerifySignaturesById");
            try
            {
                Dictionary<string, object> results = new Dictionary<string, object>();

                WebAccessMobileSession webAccessMobileSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                WAMRepository repo = webAccessMobileSession.ConnectionManager.GetRepositoryByName(repository, false, String.Empty, String.Empty);
                WAMUserSettings settings = repo.SettingsCache.GetUserSettings(repo, true); // refresh the cache once

                DocumentInfo doc = (DocumentInfo)repo.OpenEntries.GetEntry(docID, OpenOption.UseCached, ShortcutOption.FollowShortcut);

                bool isVersioned = true;
                if (!doc.IsUnderVersionControl)
                {
                    isVersioned = false;
                }

                // Includes signatures of earlier versions for a versioned document.
                DocumentSignatureInfoCollection sigInfos = doc.GetSignatures();

                DocumentManifestCollection manifests = null;
                
                foreach (DocumentSignatureInfo curSignature in sigInfos)
                {
                    if (manifests == null)
                    {
                        manifests = new DocumentManifestCollection();
                        // Fetched once, on the first signature, with DocumentVersion 0.
                        manifests.Add(new DocumentManifest() { Data = DocumentSignature.GetManifest(doc.Id, null, repo.Session), DocumentVersion = 0, EntryId = doc.Id });
                    }

                    Dictionary<string, object> singResult = new Dictionary<string, object>();
                    SignatureValidityClass sigDetail = new SignatureValidityClass();
                    // Passes false and the document's versioned flag, as GetSignaturesById does.
                    SignatureStatus sigStat = WAMCertificateInfo.GetSignatureStatus(curSignature, manifests, repo, false, isVersioned);

                    sigDetail.Status = sigStat.Status;
                    sigDetail.ValidationMessage = sigStat.ValidationMessage;
                    // Preview text for the signature's countersignatures, built by
                    // WAMCertificateInfo.
                    sigDetail.CounterSignaturesPreview = WAMCertificateInfo.GetCounterSignaturesString(curSignature, repo);
                    results[curSignature.Id.ToString()] = sigDetail;
                }

                // Stamped after every signature has been checked.
                results["validationTime"] = DateTimeUtil.GetShortDateTimeString(System.DateTime.Now, repo.Session.GetSessionLocale());
                return results;
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }
        }

        /// <summary>
        /// Verifies only the signatures whose ids appear in sigList. Listed ids that are not on the
        /// document are ignored, and unlisted signatures are skipped. compareToLatestVersion is
        /// passed where the other methods pass the document's versioned flag, so the client chooses
        /// that mode. The time goes into ValidationResult.ValidationTime instead of a dictionary
        /// entry.
        /// </summary>
        [WAMWebMethod]
        public Dictionary<string, SignatureValidityClass> VerifySignaturesBySigListByVersion(string repository, 
                                                                    int docID, 
                                                                    int[] sigList,
                                                                    bool compareToLatestVersion)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "VerifySignaturesBySigListByVersion");
            try
            {
                ValidationResult results = new ValidationResult();
                // List.Contains is a linear search, so each signature costs one scan of sigList.
                List<int> sigs = new List<int>(sigList);

                WebAccessMobileSession webAccessMobileSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                WAMRepository repo = webAccessMobileSession.ConnectionManager.GetRepositoryByName(repository, false, String.Empty, String.Empty);
                WAMUserSettings settings = repo.SettingsCache.GetUserSettings(repo, true); // refresh the cache once
                Session session = repo.Session;

                DocumentInfo doc = (DocumentInfo)repo.OpenEntries.GetEntry(docID, OpenOption.UseCached, ShortcutOption.FollowShortcut);

                DocumentSignatureInfoCollection sigInfos = doc.GetSignatures();

                DocumentManifestCollection manifests = null;
                
                foreach (DocumentSignatureInfo curSignature in sigInfos)
                {
                    Dictionary<string, object> singResult = new Dictionary<string, object>();
                    if (!sigs.Contains(curSignature.Id))
                    {
                        continue;
                    }

                    // Fetched on the first listed signature, so a call that matches no signatures
                    // never builds the manifest.
                    if (manifests == null)
                    {
                        manifests = new DocumentManifestCollection();
                        manifests.Add(new DocumentManifest() { Data = DocumentSignature.GetManifest(doc.Id, null, repo.Session), DocumentVersion = 0, EntryId = doc.Id });
                    }

                    SignatureValidityClass sigDetail = new SignatureValidityClass();
                    SignatureStatus sigStat = WAMCertificateInfo.GetSignatureStatus(curSignature, manifests, repo, false, compareToLatestVersion);
                    sigDetail.Status = sigStat.Status;
                    sigDetail.StatusIgnoreKeyValidity = -1;
                    sigDetail.ValidationMessage = sigStat.ValidationMessage;
                    sigDetail.CounterSignaturesPreview = WAMCertificateInfo.GetCounterSignaturesString(curSignature, repo);
                    results[curSignature.Id.ToString()] = sigDetail;
                }

                // Set after the loop, so the time reflects when checking finished.
                results.ValidationTime = DateTimeUtil.GetShortDateTimeString(System.DateTime.Now, session.GetSessionLocale());

                return results;
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }
        }

        /// <summary>
        /// Works like VerifySignaturesBySigListByVersion, but returns a plain object dictionary
        /// with a validationTime entry and uses the document's versioned flag. It also adds a
        /// verification pass when the request lists as many ids as the document has signatures.
        /// </summary>
        [WAMWebMethod]
        public Dictionary<string, object> VerifySignaturesBySigList(string repository, 
                                                                    int docID, 
                                                                    int[] sigList)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "VerifySignaturesBySigList");
            try
            {
                Dictionary<string, object> results = new Dictionary<string, object>();
                List<int> sigs = new List<int>(sigList);

                WebAccessMobileSession webAccessMobileSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                WAMRepository repo = webAccessMobileSession.ConnectionManager.GetRepositoryByName(repository, false, String.Empty, String.Empty);
                WAMUserSettings settings = repo.SettingsCache.GetUserSettings(repo, true); // refresh the cache once
                Session session = repo.Session;
                SessionLocale sessionLocale = session.GetSessionLocale();

                DocumentInfo doc = (DocumentInfo)repo.OpenEntries.GetEntry(docID, OpenOption.UseCached, ShortcutOption.FollowShortcut);
                DocumentSignatureInfoCollection sigInfos = doc.GetSignatures();

                // VerifyDocumentState is always set; VerifyManifest is added only for a versioned
                // document.
                SignatureVerificationFlags vflag = SignatureVerificationFlags.VerifyDocumentState;

                bool isVersioned = true;
                if (!doc.IsUnderVersionControl)
                {
                    isVersioned = false;
                }
                if (isVersioned)
                {
                    vflag |= SignatureVerificationFlags.VerifyManifest;
                }

                // Only the counts are compared, not the ids: 3 signatures and any 3 ids trigger
                // this pass, while 3 signatures and 2 ids skip it.
                if (sigInfos.Count == sigList.Length)
                {
                    SignatureVerificationOptions verOptions = new SignatureVerificationOptions();
                    verOptions.VerificationFlags = vflag;
                    // Every repository certificate goes into the extra store, as in the retry when
                    // signing.
                    LfCertificateStore lfCertStore = new LfCertificateStore(session);
                    foreach (LfX509Certificate cert in lfCertStore.GetAllCertificates())
                    {
                        verOptions.ExtraStore.Add(cert.Certificate);
                    }

                    foreach (DocumentSignatureInfo curSignatureInfo in sigInfos)
                    {
                        curSignatureInfo.Verify(verOptions);
                    }
                }

                DocumentManifestCollection manifests = null;

                foreach (DocumentSignatureInfo curSignature in sigInfos)
                {
                    Dictionary<string, object> singResult = new Dictionary<string, object>();
                    // Unlisted signatures are skipped before the manifest is built.
                    if (!sigs.Contains(curSignature.Id))
                    {
                        continue;
                    }

                    if (manifests == null)
                    {
                        manifests = new DocumentManifestCollection();
                        manifests.Add(new DocumentManifest() { Data = DocumentSignature.GetManifest(doc.Id, null, repo.Session), DocumentVersion = 0, EntryId = doc.Id });
                    }

                    SignatureValidityClass sigDetail = new SignatureValidityClass();
                    // Passes false and the document's versioned flag, matching
                    // VerifySignaturesById.
                    SignatureStatus sigStat = WAMCertificateInfo.GetSignatureStatus(curSignature, manifests, repo, false, isVersioned);
                    sigDetail.Status = sigStat.Status;
                    sigDetail.StatusIgnoreKeyValidity = -1;
                    sigDetail.ValidationMessage = sigStat.ValidationMessage;
                    sigDetail.CounterSignaturesPreview = WAMCertificateInfo.GetCounterSignaturesString(curSignature, repo);
                    results[curSignature.Id.ToString()] = sigDetail;
                }

                // Same key and format as VerifySignaturesById.
                results["validationTime"] = DateTimeUtil.GetShortDateTimeString(System.DateTime.Now, sessionLocale);

                return results;
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Repository error code that AddCertificateToLFCertStore treats as an already-stored
        /// certificate and ignores.
        /// </summary>
        private const int CertificateAlreadyExistsErrorCode = 9002;

        /// <summary>
        /// Registers the signing certificate in the repository's certificate store under the
        /// current user's identity. A null session or null data throws an ArgumentException before
        /// the store is touched. A repository error with CertificateAlreadyExistsErrorCode is
        /// ignored, so signing again with a registered certificate proceeds. Any other repository
        /// error propagates and aborts the signing call after any removals it has already saved.
        /// </summary>
        private static void AddCertificateToLFCertStore(WAMRepository repo, byte[] publicCertRawData)
        {
            if (repo.Session == null)
            {
                throw new ArgumentException("AddCertificateToLFCertStore session cannot be null");
            }
            if (publicCertRawData == null)
            {
                throw new ArgumentException("AddCertificateToLFCertStore publicCertRawData cannot be null");
            }

            Session session = repo.Session;

            try
            {
                // The store is opened on the repository session, the same store whose certificates
                // the verification methods load as an extra store.
                LfCertificateStore lfcertStore = new LfCertificateStore(session);
                // The certificate is parsed again from the raw bytes rather than reusing the
                // caller's instance.
                X509Certificate2 cert = new X509Certificate2(publicCertRawData);
                lfcertStore.AddCertificate(cert, session.UserIdentity, false);
            }
            catch (ObnevioRepositoryException ex)
            {
                int errorCode = ex.ErrorCode;
                if (errorCode == CertificateAlreadyExistsErrorCode)
                {
                    // if the cert already exists, just ignore. This is harmless.
                }
                else
                {
                    // Other repository errors are rethrown to the signing method, which stops
                    // before the new signature is created.
                    throw ex;
                }
            }
        }
        #endregion
    }
}
