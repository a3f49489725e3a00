using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Obnevio.RepositoryAccess;

namespace WebAccessMobileCommon.Util
{
    /// <summary>
    /// The tables that link the signatures of a document: the subject of each signature's
    /// certificate, the signatures each signature countersigns, and the signatures that
    /// countersigned it.
    /// </summary>
    public class SignatureTargetCacheObj
    {
        public Dictionary<int, string> idSubject_Table { get; } = new Dictionary<int, string>();

        /// <summary>
        /// Signature id to the ids of the signatures it countersigns.
        /// </summary>
        public Dictionary<int, List<int>> countersigned_Table { get; } = new Dictionary<int, List<int>>();

        /// <summary>
        /// Signature id to the ids of the signatures that countersigned it.
        /// </summary>
        public Dictionary<int, List<int>> whosigned_Table { get; } = new Dictionary<int, List<int>>();
    }

    /// <summary>
    /// Certificate names of signatures by certificate thumbprint, and the signature tables of
    /// documents by their set of signatures (a new or removed signature gives a new entry).
    /// </summary>
    public class DigitalSignatureCache
    {
        private readonly ConcurrentDictionary<string, string> m_subjects = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, string> m_simpleNames = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, SignatureTargetCacheObj> m_targets = new ConcurrentDictionary<string, SignatureTargetCacheObj>();

        /// <summary>
        /// The subject of the signing certificate; empty when the signature has no certificate.
        /// </summary>
        public string GetCertificateSubject(DocumentSignatureInfo signature)
        {
            return GetName(m_subjects, signature, certificate => certificate.Subject);
        }

        /// <summary>
        /// The simple name (common name) of the signing certificate; empty when the signature has
        /// no certificate.
        /// </summary>
        public string GetCertificateSimpleName(DocumentSignatureInfo signature)
        {
            return GetName(m_simpleNames, signature, certificate => certificate.GetNameInfo(X509NameType.SimpleName, false));
        }

        /// <summary>
        /// The signature tables of a document's signatures.
        /// </summary>
        public SignatureTargetCacheObj GetSignatureTargetCache(DocumentInfo doc, IEnumerable<DocumentSignatureInfo> signatures)
        {
            List<DocumentSignatureInfo> list = signatures.ToList();
            string key = doc.Id + ":" + string.Join(",", list.Select(sig => sig.Id).OrderBy(id => id));
            return m_targets.GetOrAdd(key, k => BuildTargets(list));
        }

        private SignatureTargetCacheObj BuildTargets(List<DocumentSignatureInfo> signatures)
        {
            SignatureTargetCacheObj tables = new SignatureTargetCacheObj();
            foreach (DocumentSignatureInfo signature in signatures)
            {
                tables.idSubject_Table[signature.Id] = GetCertificateSubject(signature);
                List<int> targets = new List<int>();
                foreach (DocumentSignatureInfo target in signature.TargetSignatures ?? Enumerable.Empty<DocumentSignatureInfo>())
                {
                    targets.Add(target.Id);
                    List<int> signers;
                    if (!tables.whosigned_Table.TryGetValue(target.Id, out signers))
                    {
                        tables.whosigned_Table[target.Id] = signers = new List<int>();
                    }
                    signers.Add(signature.Id);
                }
                tables.countersigned_Table[signature.Id] = targets;
            }
            return tables;
        }

        private static string GetName(ConcurrentDictionary<string, string> names, DocumentSignatureInfo signature, System.Func<X509Certificate2, string> read)
        {
            X509Certificate2 certificate = signature.Certificate;
            if (certificate == null)
            {
                return string.Empty;
            }
            return names.GetOrAdd(certificate.Thumbprint ?? string.Empty, thumbprint => read(certificate));
        }
    }
}
