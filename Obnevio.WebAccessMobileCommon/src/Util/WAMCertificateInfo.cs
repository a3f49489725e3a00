/*
 * Turns signing certificates from three sources into a flat record of display fields: repository
 * certificate records, X.509 certificates and briefcase signatures. It also turns signature
 * verification results into SignatureStatus values with localized messages. GetSignatureStatus
 * calls Verify, which retries once with every session-store certificate added. On a modified or
 * untrusted result it verifies again with fewer flags to choose a more specific message.
 * GetCerificateInfo reads a signature's certificate, falls back to the session certificate store
 * by thumbprint, and feeds the expiry note in the status paths, while the string helpers build
 * HTML-encoded signer lists and the signer-link markup for the signature info dialog.
 */
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileResources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;


namespace Obnevio.WebAccessMobileCommon.Util
{
    public class WAMCertificateInfo
    {
        /// <summary>
        /// Copies fields from a repository certificate record; IssuedOn keeps DateTime.MinValue,
        /// IssuedToName stays null and IsLoaded stays false.
        /// </summary>
        public WAMCertificateInfo(CertificateInfo cert)
        {
            this.ExpiresOn = cert.Expiry;
            this.Thumbprint = cert.Thumbprint;
            this.IssuedByName = cert.Issuer;
            this.IssuedByOrganization = cert.Issuer;
            this.KeySize = cert.KeySize;
            this.ProtocolName = cert.ProtocolName;
            this.IssuedToSubject = cert.Subject;
        }

        /// <summary>
        /// Names become common names via GetCN, while the whole Subject and Issuer strings are kept
        /// in IssuedToSubject and IssuedByOrganization; the certificate must not be null because
        /// every field is read from it.
        /// </summary>
        public WAMCertificateInfo(X509Certificate2 certificate)
        {
            IssuedOn = certificate.NotBefore;
            ExpiresOn = certificate.NotAfter;
            Thumbprint = certificate.Thumbprint;
            IssuedToName = GetCN(certificate.Subject);
            IssuedByName = GetCN(certificate.Issuer);
            // KeySize is the public key length in bits, e.g. 2048 for a 2048-bit RSA key.
            KeySize = certificate.PublicKey.Key.KeySize;
            // ProtocolName keeps only the text after the last '#' of the key's signature
            // algorithm, e.g. 'prefix#rsa-sha1' becomes 'rsa-sha1'.
            ProtocolName = GetLastHashString(certificate.PublicKey.Key.SignatureAlgorithm);
            FriendyName = certificate.FriendlyName;
            IssuedToSubject = certificate.Subject;
            IssuedByOrganization = certificate.Issuer;            
            IsLoaded = true;
        }

        /// <summary>
        /// Only the first certificate of the briefcase signature is read; with a null or empty
        /// collection every property keeps its default, e.g. ExpiresOn is DateTime.MinValue and
        /// IsLoaded is false.
        /// </summary>
        public WAMCertificateInfo(BriefcaseSignature briefcaseSigEl)
        {
            X509Certificate2Collection certs = briefcaseSigEl.Certificates;
            if (certs != null && certs.Count > 0)
            {
                X509Certificate2 cert = certs[0];
                IssuedOn = cert.NotBefore;
                ExpiresOn = cert.NotAfter;
                Thumbprint = cert.Thumbprint;
                IssuedToName = GetCN(cert.Subject);
                IssuedByName = GetCN(cert.Issuer);
                KeySize = 0;
                // Here ProtocolName is the certificate's own signature algorithm name, such as
                // 'sha256RSA', and FriendyName holds the full subject string.
                ProtocolName = cert.SignatureAlgorithm.FriendlyName;
                FriendyName = cert.Subject;
                IssuedToSubject = cert.Subject;
                IssuedByOrganization = cert.Issuer;
                IsLoaded = true;
            }
        }

        public static WAMCertificateInfo GetCerificateInfo(DocumentSignatureInfo sig, WAMRepository repo)
        {
            // The repository's Session is cast to Session, so a session of another type throws
            // InvalidCastException.
            return GetCerificateInfo(sig, (Session)repo.Session);
        }

        public static WAMCertificateInfo GetCerificateInfo(DocumentSignatureInfo sig, Session session)
        {
            X509Certificate2 certificate = null;
            // If reading sig.Certificate throws, the exception is only logged and the thumbprint
            // lookup below is tried instead.
            try
            {
                certificate = sig.Certificate;
            }
            catch(Exception ex)
            {
                AppServerLogger.LogException(ex);
            }

            if (certificate == null)
            {
                LfCertificateStore certStore = new LfCertificateStore(session);
                certificate = certStore.GetCertificate(sig.SigningCertificateThumbprint).Certificate;
            }

            return new WAMCertificateInfo(certificate);
        }

        /// <summary>
        /// Set to true by the X.509 constructor and by the briefcase constructor when the signature
        /// carried at least one certificate.
        /// </summary>
        public bool IsLoaded { get; set; }

        public string Thumbprint { get; set; }

        /// <summary>
        /// Common name taken from the subject by GetCN; the full subject DN is kept in
        /// IssuedToSubject.
        /// </summary>
        public string IssuedToName { get; set; }

        /// <summary>
        /// Issuer common name from the X.509 and briefcase constructors, but the whole Issuer
        /// string from the CertificateInfo constructor.
        /// </summary>
        public string IssuedByName { get; set; }

        public DateTime IssuedOn { get; set; }

        /// <summary>
        /// The status methods compare this with DateTime.Now to add the CERTIFICATE_EXPIRED note;
        /// X509Certificate2.NotAfter is local time, so both sides are local.
        /// </summary>
        public DateTime ExpiresOn { get; set; }

        public string ProtocolName { get; set; }

        /// <summary>
        /// Friendly name from the certificate for X.509 input, or the subject string for briefcase
        /// input.
        /// </summary>
        public string FriendyName { get; set; }

        /// <summary>
        /// Key length in bits; the untrusted-certificate and briefcase status paths add the expiry
        /// note only when it is above 0.
        /// </summary>
        public int KeySize { get; set; }

        public string IssuedToOrganization { get; set; }

        public string IssuedToSubject { get; set; }

        public string IssuedByOrganization { get; set; }

        /// <summary>
        /// Lists the subjects of sig.TargetSignatures, newest Timestamp first, joined by ' , ' and
        /// HTML-encoded; e.g. subjects A at 10:00 and B at 11:00 give 'B , A'. A null or empty
        /// array gives an empty string.
        /// </summary>
        public static string GetCounterSignaturesString(DocumentSignatureInfo sig, WAMRepository repo)
        {
            string returnString = "";
            List<string> Subjects = new List<string>();
            DocumentSignatureInfo[] counterSignatures = sig.TargetSignatures;
            if (counterSignatures != null && counterSignatures.Length != 0)
            {
                List<DocumentSignatureInfo> counterSigs = new List<DocumentSignatureInfo>();
                counterSigs.AddRange(counterSignatures);
                // OrderByDescending is a stable sort, so signatures with equal timestamps keep
                // their array order.
                counterSigs = counterSigs.OrderByDescending(sig2 => sig2.Timestamp).ToList();
                for (int i = 0; i < counterSigs.Count; i++)
                {
                    // Subjects come from the repository's signature cache rather than from each
                    // signature's certificate.
                    string subject = repo.SignatureCache.GetCertificateSubject(counterSigs[i]);
                    Subjects.Add(subject);
                }
                returnString = String.Join(" , ", Subjects.ToArray());
            }
            // Encoding runs after the join, so each subject is escaped once and the ' , '
            // separator passes through unchanged.
            return HttpUtility.HtmlEncode(returnString);
        }

        /// <summary>
        /// Same output shape as GetCounterSignaturesString, but reads sig.GetCounterSignatures();
        /// with no counter-signatures the result is an empty string.
        /// </summary>
        public static string GetSignedBySignaturesString(DocumentSignatureInfo sig, WAMRepository repo)
        {
            string returnString = "";
            List<string> Subjects = new List<string>();
            var counterSignatures = sig.GetCounterSignatures();
            if (counterSignatures.Count() > 0)
            {

                List<DocumentSignatureInfo> counterSigs = counterSignatures.OrderByDescending(sig2 => sig2.Timestamp).ToList();
                foreach (DocumentSignatureInfo counterSig in counterSigs)
                {
                    string subject = repo.SignatureCache.GetCertificateSubject(counterSig);
                    Subjects.Add(subject);
                }
                returnString = String.Join(" , ", Subjects.ToArray());
            }
            return HttpUtility.HtmlEncode(returnString);
        }

        /// <summary>
        /// Builds two sibling divs: a hidden one with plain signer names and a visible one with one
        /// OpenSignatureInfoDialog link per entry. Returns an empty string when sigDic or repo is
        /// null or docID is not positive.
        /// </summary>
        public static string GetSignInfoDialogHTML(Dictionary<string, WAMCertificateInfo> sigDic, WAMRepository repo, int docID, string mode)
        {
            if (sigDic == null || repo == null || docID <= 0)
                return "";

            var subjects = new List<string>();
            var sigInfoSpanTag = new List<string>();
            // Fallback for entries whose value is null or has no IssuedToName; it is inserted
            // as-is, while real names are HTML-encoded.
            string unknownSignerTxt = StringTable.GetString("UNKNOWN_SIGNER");
            // Every link carries all keys joined by '_' beside its own key, e.g. keys 12 and 15
            // give '12_15'.
            string sigIds = string.Join("_", sigDic.Keys.ToArray());
            foreach (var item in sigDic)
            {
                var certInfo = item.Value;
                var subject = certInfo == null || string.IsNullOrEmpty(certInfo.IssuedToName) ? unknownSignerTxt : HttpUtility.HtmlEncode(certInfo.IssuedToName);
                // Placeholder order differs from argument order: {3} is the repository name, {1}
                // the document id, {2} this key, {4} the joined keys and {5} the mode. For
                // example, repo 'R', docID 42 and key 12 give
                // OpenSignatureInfoDialog('R',42,12,'12_15','view').
                string sigInfoSpan = string.Format("<a href=\"#\" class=\"ViewWhoSignedSigLink\" onclick=\"javascript:return OpenSignatureInfoDialog('{3}',{1},{2},'{4}','{5}');\">{0}</a> ", subject, docID, item.Key, repo.Name, sigIds, mode);
                sigInfoSpanTag.Add(sigInfoSpan);
                subjects.Add(subject);
            }
            // Both divs list the subjects in the same dictionary order, so plain names and links
            // line up entry for entry; an empty dictionary gives two empty divs.
            return string.Format("<div class=\"ViewSigLinkDisable\" style=\"display:none\"> {0} </div> <div class=\"ViewSigLinkEnable\">{1}</div>", string.Join(" , ", subjects.ToArray()), string.Join(" , ", sigInfoSpanTag.ToArray()));
        }

        /// <summary>
        /// Shorthand that always verifies against the latest version (compareToLatestVersion true).
        /// </summary>
        public static SignatureStatus GetSignatureStatus(DocumentSignatureInfo sig, DocumentManifestCollection manifests, WAMRepository repo, bool ignoreKeyValidity)
        {
            return GetSignatureStatus(sig, manifests, repo, ignoreKeyValidity, true);
        }

        /// <summary>
        /// Any status except UntrustedCertificate is returned at once. On UntrustedCertificate, or
        /// on a ObnevioRepositoryException, it retries once with every certificate in the session
        /// store added to ExtraStore. The retry is not guarded, so its exception reaches the
        /// caller.
        /// </summary>
        private static VerificationStatus Verify(DocumentSignatureInfo sig, SignatureVerificationOptions param, Session session)
        {
            try
            {
                var result = sig.Verify(param);
                if (result != VerificationStatus.UntrustedCertificate)
                {
                    return result;
                }
            }
            catch (ObnevioRepositoryException)
            {
            }
            //if the verify options failed to verify, add all certs found in session store before trying again
            var certificateCollection = new LfCertificateStore(session).GetAllCertificates();
            foreach (LfX509Certificate cert in certificateCollection)
            {
                param.ExtraStore.Add(cert.Certificate);
            }
            return sig.Verify(param);
        }

        /// <summary>
        /// Exceptions become a failed status carrying the exception message and are not rethrown. A
        /// modified or untrusted result triggers extra verifications without VersionBinding, and
        /// their outcome picks the message.
        /// </summary>
        public static SignatureStatus GetSignatureStatus(DocumentSignatureInfo sig, DocumentManifestCollection manifests, WAMRepository repo, bool ignoreKeyValidity, bool compareToLatestVersion)
        {
            SignatureStatus result = new SignatureStatus();
            // VersionBinding is always set; e.g. ignoreKeyValidity true and compareToLatestVersion
            // false give VersionBinding | IgnoreValidity, and both false give VersionBinding
            // alone.
            SignatureVerificationFlags flags = SignatureVerificationFlags.VersionBinding | (ignoreKeyValidity ? SignatureVerificationFlags.IgnoreValidity : 0) | (!compareToLatestVersion ? (SignatureVerificationFlags)0 : SignatureVerificationFlags.LatestVersion);
            SignatureVerificationOptions param = new SignatureVerificationOptions();
            param.VerificationFlags = flags;

            bool isObnevioException = false;
            // -1 stands for no result; it reaches result.Status when verification throws with any
            // error code other than the one mapped below.
            VerificationStatus vs = (VerificationStatus)(-1);
            if (manifests != null)
            {
                // Manifests go only to this first verification; the follow-up verifications build
                // options without them.
                param.DocumentManifests = manifests;
            }

            try
            {
                vs = Verify(sig, param, repo.Session);
            }
            catch (ObnevioRepositoryException lex)
            {
                isObnevioException = true;
                // This one repository error code is reported as SignatureModified with
                // MISSING_SIGNATURES_TARGET; any other repository error keeps vs at -1 and shows
                // the exception message.
                if ((unchecked((int)(0xC00424C8)) == lex.ErrorCode))
                {
                    vs = VerificationStatus.SignatureModified;
                    result.ValidationMessage = StringTable.GetString("MISSING_SIGNATURES_TARGET");
                    result.IsSignatureValid = false;
                    result.IsCertificateVerified = false;
                }
                else
                {
                    result.ValidationMessage = lex.Message;
                    result.IsSignatureValid = false;
                    result.IsCertificateVerified = false;
                }
            }
            catch (Exception ex)
            {
                // Only non-repository exceptions are logged; both kinds set isObnevioException and
                // end in the early return.
                AppServerLogger.LogException(ex);
                isObnevioException = true;
                result.ValidationMessage = ex.Message;
                result.IsSignatureValid = false;
                result.IsCertificateVerified = false;
            }

            // Status is set before the early return, so failures still carry SignatureModified for
            // the mapped code or the -1 value cast to SignatureValidity.
            result.Status = (SignatureValidity)vs;

            if (isObnevioException)
            {
                return result;
            }


            switch (vs)
            {
                case VerificationStatus.Valid:
                    result.IsSignatureValid = true;
                    result.IsCertificateVerified = true;
                    result.ValidationMessage = "";
                    break;
                case VerificationStatus.SignatureModified:
                    // The retry keeps IgnoreValidity and LatestVersion as chosen but drops
                    // VersionBinding and manifests; its outcome selects the message below.
                    SignatureVerificationFlags svf = (ignoreKeyValidity ? SignatureVerificationFlags.IgnoreValidity : 0) | (!compareToLatestVersion ? (SignatureVerificationFlags)0 : SignatureVerificationFlags.LatestVersion);
                    SignatureVerificationOptions svop = new SignatureVerificationOptions();
                    svop.VerificationFlags = svf;
                    var lsvsr = (VerificationStatus)(-1);
                    try
                    {
                        lsvsr = sig.Verify(svop);

                    }
                    catch { };
                    // Records the raw retry result, -1 if it threw.
                    result.StatusNonRecursive = (int)lsvsr;
                    if (lsvsr == VerificationStatus.Valid)
                    {
                        result.ValidationMessage = StringTable.GetString("COUNTERSIGN_INVALID_MESSAGE");
                    }
                    else if (lsvsr == VerificationStatus.SignatureModified)
                    {
                        result.ValidationMessage = StringTable.GetString("DOCUMENT_MODIFIED_MSG");
                    }
                    else if (lsvsr == VerificationStatus.UntrustedCertificate)
                    {
                        result.ValidationMessage = StringTable.GetString("UNTRUSTED_SIGNATURE_MSG");

                        // Fetches the certificate again, possibly through the session store, only
                        // to append the expired note; this branch does not check KeySize.
                        WAMCertificateInfo cert = GetCerificateInfo(sig, repo);
                        if (cert != null && cert.ExpiresOn < DateTime.Now)
                        {
                            result.ValidationMessage += string.Format(" [{0}]", StringTable.GetString("CERTIFICATE_EXPIRED"));
                        }
                    }
                    else
                    {
                        result.ValidationMessage = StringTable.GetString("UNKNOWN_ERROR_MSG");
                    }
                    result.IsSignatureValid = false;
                    result.IsCertificateVerified = false;
                    break;
                case VerificationStatus.UntrustedCertificate:
                    // Flags minus VersionBinding, e.g. VersionBinding | LatestVersion becomes
                    // LatestVersion; these retries also run without manifests and swallow
                    // exceptions, leaving -1.
                    SignatureVerificationFlags count = flags & ~(SignatureVerificationFlags)SignatureVerificationFlags.VersionBinding;
                    var untrustedSignatureTest = (VerificationStatus)(-1);
                    SignatureVerificationOptions svo = new SignatureVerificationOptions();
                    svo.VerificationFlags = count;
                    try
                    {
                        untrustedSignatureTest = sig.Verify(svo);
                    }
                    catch { }
                    // If the signature verifies once version binding is dropped, the untrusted
                    // result is reported with the counter-signature message.
                    if (untrustedSignatureTest == VerificationStatus.Valid)
                    {
                        result.ValidationMessage = StringTable.GetString("COUNTERSIGN_INVALID_MESSAGE");
                    }
                    else
                    {
                        if (!ignoreKeyValidity)
                        {
                            count = flags & ~(SignatureVerificationFlags)SignatureVerificationFlags.IgnoreValidity;
                        }
                        var ignored = (VerificationStatus)(-1);
                        SignatureVerificationOptions svo2 = new SignatureVerificationOptions();
                        svo2.VerificationFlags = count;
                        try
                        {
                            ignored = sig.Verify(svo2);
                        }
                        catch { }
                        // A Valid second attempt selects UNTRUSTED_CERT_CHAIN_MSG; anything else,
                        // including -1 from an exception, selects UNTRUSTED_SIGNATURE_MSG.
                        if (ignored == VerificationStatus.Valid)
                        {
                            result.ValidationMessage = StringTable.GetString("UNTRUSTED_CERT_CHAIN_MSG");
                        }
                        else
                        {
                            result.ValidationMessage = StringTable.GetString("UNTRUSTED_SIGNATURE_MSG");
                        }
                    }
                    result.IsSignatureValid = false;
                    result.IsCertificateVerified = false;

                    WAMCertificateInfo cert2 = GetCerificateInfo(sig, repo);
                    // E.g. a 2048-bit certificate whose ExpiresOn is yesterday gets ' [' plus the
                    // CERTIFICATE_EXPIRED text plus ']' appended.
                    if (cert2 != null && cert2.KeySize > 0 && cert2.ExpiresOn < DateTime.Now)
                    {
                        result.ValidationMessage += string.Format(" [{0}]", StringTable.GetString("CERTIFICATE_EXPIRED"));
                    }

                    break;
                // Any other status returned by Verify is reported as an unknown error.
                default:
                    result.IsSignatureValid = false;
                    result.IsCertificateVerified = false;
                    result.ValidationMessage = StringTable.GetString("UNKNOWN_ERROR_MSG");
                    break;
            }
            return result;
        }

        /// <summary>
        /// Briefcase counterpart of GetSignatureStatus. It verifies with no flags, no manifests and
        /// no session-store retry, and reads certificate details from the signature's first
        /// certificate instead of looking them up.
        /// </summary>
        public static SignatureStatus GetBriefcaseSignatureStatus(BriefcaseSignature sig, WAMRepository repo)
        {
            SignatureStatus result = new SignatureStatus();
            SignatureVerificationFlags flags = SignatureVerificationFlags.None;

            bool isObnevioException = false;
            VerificationStatus vs = (VerificationStatus)(-1);

            try
            {
                vs = sig.Verify(flags);
            }
            catch (ObnevioRepositoryException lex)
            {
                isObnevioException = true;
                // Same error-code mapping as the document path: this code becomes
                // SignatureModified with MISSING_SIGNATURES_TARGET, and other codes keep -1 with
                // the exception message.
                if ((unchecked((int)(0xC00424C8)) == lex.ErrorCode))
                {
                    vs = VerificationStatus.SignatureModified;
                    result.ValidationMessage = StringTable.GetString("MISSING_SIGNATURES_TARGET");
                    result.IsSignatureValid = false;
                    result.IsCertificateVerified = false;
                }
                else
                {
                    result.ValidationMessage = lex.Message;
                    result.IsSignatureValid = false;
                    result.IsCertificateVerified = false;
                }
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
                isObnevioException = true;
                result.ValidationMessage = ex.Message;
                result.IsSignatureValid = false;
                result.IsCertificateVerified = false;
            }

            result.Status = (SignatureValidity)vs;

            if (isObnevioException)
            {
                return result;
            }

            switch (vs)
            {
                case VerificationStatus.Valid:
                    result.IsSignatureValid = true;
                    result.IsCertificateVerified = true;
                    result.ValidationMessage = "";
                    break;
                // No retry here: the message is always DOCUMENT_MODIFIED_MSG, plus the expiry note
                // when KeySize is positive and ExpiresOn is past.
                case VerificationStatus.SignatureModified:
                    result.ValidationMessage = StringTable.GetString("DOCUMENT_MODIFIED_MSG");
                    result.IsSignatureValid = false;
                    result.IsCertificateVerified = false;

                    WAMCertificateInfo test = new WAMCertificateInfo(sig);
                    if (test != null && test.KeySize > 0 && test.ExpiresOn < DateTime.Now)
                    {
                        result.ValidationMessage += string.Format(" [{0}]", StringTable.GetString("CERTIFICATE_EXPIRED"));
                    }
                    break;
                case VerificationStatus.UntrustedCertificate:
                    // Because flags is None, the retry uses IgnoreValidity alone; its exceptions
                    // are swallowed, leaving -1.
                    SignatureVerificationFlags svfFlags2 = flags | SignatureVerificationFlags.IgnoreValidity;
                    VerificationStatus testWithoutVersionBindingFlag = (VerificationStatus)(-1);
                    try
                    {
                        testWithoutVersionBindingFlag = sig.Verify(svfFlags2);
                    }
                    catch
                    {
                    }
                    // A Valid retry selects UNTRUSTED_SIGNATURE_MSG; anything else, including -1,
                    // selects UNTRUSTED_CERT_CHAIN_MSG.
                    if (testWithoutVersionBindingFlag == VerificationStatus.Valid)
                    {
                        result.ValidationMessage = StringTable.GetString("UNTRUSTED_SIGNATURE_MSG");
                    }
                    else
                    {
                        result.ValidationMessage = StringTable.GetString("UNTRUSTED_CERT_CHAIN_MSG");
                    }
                    result.IsSignatureValid = false;
                    result.IsCertificateVerified = false;

                    WAMCertificateInfo certInfo2 = new WAMCertificateInfo(sig);
                    if (certInfo2 != null && certInfo2.KeySize > 0 && certInfo2.ExpiresOn < DateTime.Now)
                    {
                        result.ValidationMessage += string.Format(" [{0}]", StringTable.GetString("CERTIFICATE_EXPIRED"));
                    }
                    break;
                default:
                    result.IsSignatureValid = false;
                    result.IsCertificateVerified = false;
                    result.ValidationMessage = StringTable.GetString("UNKNOWN_ERROR_MSG");
                    break;
            }
            return result;
        }

        /// <summary>
        /// The lazy pattern stops at the first ', ', so 'CN=Signer A, O=Org' gives 'Signer A'. When
        /// CN comes last, 'O=Org, CN=Signer A' fails the first pattern and the end-anchored one
        /// gives 'Signer A'. Input without 'CN=' is returned whole, and null makes Regex.Match
        /// throw ArgumentNullException.
        /// </summary>
        private static string GetCN(string inString)
        {
            Regex ReCN = new Regex(@"CN=(.*?), ");
            string returnString = "";

            Match matchesCN = ReCN.Match(inString);
            if (matchesCN.Success)
            {
                returnString = matchesCN.Groups[1].Value;
            }
            else
            {
                Regex ReCN2 = new Regex(@"CN=(.*?)$");
                Match matchesCN2 = ReCN2.Match(inString);
                if (matchesCN2.Success)
                {
                    returnString = matchesCN2.Groups[1].Value;
                }
                else
                {
                    returnString = inString;
                }
            }
            return returnString;
        }

        /// <summary>
        /// The greedy first group runs to the last '#', so 'a#b#rsa-sha1' gives 'rsa-sha1'. Input
        /// without '#' is returned unchanged, so an empty string stays empty.
        /// </summary>
        private static string GetLastHashString(string inString)
        {
            Regex ReHash = new Regex(@"^(.*)#(.*?)$");
            string returnString = "";

            Match matchesHash = ReHash.Match(inString);
            if (matchesHash.Success)
            {
                returnString = matchesHash.Groups[2].Value;
            }
            else
            {
                returnString = inString;
            }
            return returnString;
        }
    }
}
