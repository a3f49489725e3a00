// Stands in for the repository client library's digital signatures (Obnevio.RepositoryAccess.DocumentSignature,
// DocumentSignatureInfo and its collection, SignatureVerificationOptions and flags, VerificationStatus,
// LfCertificateStore, LfX509Certificate). A document's manifest is a text that names the document's content
// (pages, electronic file, fields) by SHA-256 hashes; a signature is the signer's RSA signature of that manifest,
// kept with the signer's certificate, and verified against the manifest of the document as it is now.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using LfPortable.Security.Principal;

namespace Obnevio.RepositoryAccess
{
    [Flags]
    public enum SignatureVerificationFlags
    {
        None = 0,
        BasicVerification = 1 << 0,
        IgnoreCertificateValidation = 1 << 1,
        IgnoreChainVerify = 1 << 2,
        IgnoreValidity = 1 << 3,
        LatestVersion = 1 << 4,
        CompareToLatestVersion = LatestVersion,
        VerifyAsCaptured = 1 << 5,
        VerifyAsSigned = 1 << 6,
        VerifyCounterSignatures = 1 << 7,
        VerifyDocumentState = 1 << 8,
        VerifyManifest = 1 << 9,
        VersionBinding = 1 << 10,
    }

    /// <summary>Numbered as the status the callers cast it to for the client (0 valid, 1 modified, 2 untrusted, 4 self-signed);
    /// Success, Invalid and CannotTrust are the Office code's names of the first three.</summary>
    public enum VerificationStatus
    {
        Unknown = -1, Valid = 0, SignatureModified = 1, UntrustedCertificate = 2, ValidButSelfSigned = 4, ValidAndTrusted,
        Success = Valid, Invalid = SignatureModified, CannotTrust = UntrustedCertificate,
    }

    public partial class SignatureVerificationOptions
    {
        public SignatureVerificationFlags VerificationFlags { get; set; }
        public DateTime VerificationTime { get; set; } = DateTime.UtcNow;
        /// <summary>Manifests captured earlier (for VerifyAsCaptured): used in place of the document's current one.</summary>
        public DocumentManifestCollection DocumentManifests { get; set; }
        public List<X509Certificate2> ExtraStore { get; set; } = new List<X509Certificate2>();
    }

    internal class StoreSignature
    {
        public int Id;
        public int Version;
        public byte[] Certificate;
        public byte[] Value;
        public string Method;
        public byte[] Image;
        public string ImageMimeType;
        public string Comments;
        public DateTime Timestamp;
        public string Signer;
        public List<int> TargetIds = new List<int>();
    }

    internal partial class StoreEntry
    {
        public List<StoreSignature> Signatures = new List<StoreSignature>();
    }

    /// <summary>A signature of a document (or of one of its versions); a new one is kept by Save.</summary>
    public partial class DocumentSignatureInfo
    {
        internal StoreSignature S;

        internal DocumentSignatureInfo(Session session, int entryId, StoreSignature s) { Session = session; EntryId = entryId; S = s; }

        public DocumentSignatureInfo(int entryId, Session session) : this(entryId, 0, session) { }

        public DocumentSignatureInfo(int entryId, int version, Session session) : this(session, entryId, new StoreSignature { Version = version }) { }

        public Session Session { get; }
        public int EntryId { get; }
        public int Id => S.Id;
        public int Version => S.Version;
        public X509Certificate2 Certificate { get => S.Certificate == null ? null : new X509Certificate2(S.Certificate); set => S.Certificate = value?.RawData; }
        public string SigningCertificateThumbprint => Certificate?.Thumbprint;
        public byte[] Value { get => S.Value; set => S.Value = value; }
        public string Method { get => S.Method; set => S.Method = value; }
        public byte[] Image { get => S.Image; set => S.Image = value; }
        public string ImageMimeType { get => S.ImageMimeType; set => S.ImageMimeType = value; }
        public string Comments { get => S.Comments; set => S.Comments = value; }
        public DateTime Timestamp => S.Timestamp;
        public LFSecurityIdentifier Signer { get { lock (RepositoryStore.Sync) { var u = Session.Store.User(S.Signer); return u == null ? null : new LFIdentityReference(u.Sid); } } }

        /// <summary>The signatures this one countersigns.</summary>
        public DocumentSignatureInfo[] TargetSignatures
        {
            get { lock (RepositoryStore.Sync) return Doc().Signatures.Where(x => S.TargetIds.Contains(x.Id)).Select(x => new DocumentSignatureInfo(Session, EntryId, x)).ToArray(); }
            set { S.TargetIds = (value ?? new DocumentSignatureInfo[0]).Select(t => t.Id).ToList(); }
        }

        StoreEntry Doc() => Session.Store.Entry(EntryId);

        /// <summary>Keeps a new signature with the document.</summary>
        public void Save()
        {
            Session.CheckConnected();
            if (S.Value == null || S.Certificate == null) throw new ObnevioRepositoryException(9110, "A signature needs its value and certificate.");
            lock (RepositoryStore.Sync)
            {
                var doc = Doc();
                if (S.Id == 0)
                {
                    if (S.Version > 0 && doc.Versions.All(v => v.Number != S.Version)) throw new ObnevioRepositoryException(9001, "Version " + S.Version + " does not exist.");
                    S.Id = doc.Signatures.Select(x => x.Id).DefaultIfEmpty().Max() + 1;
                    S.Timestamp = DateTime.UtcNow;
                    S.Signer = Session.UserName;
                    doc.Signatures.Add(S);
                }
            }
        }

        /// <summary>Removes the signature, and with withCounterSignatures those that countersign it.</summary>
        public void Delete(bool withCounterSignatures)
        {
            lock (RepositoryStore.Sync)
            {
                var doc = Doc();
                var remove = new List<StoreSignature> { S };
                if (withCounterSignatures) remove.AddRange(doc.Signatures.Where(x => x.TargetIds.Contains(S.Id)));
                doc.Signatures.RemoveAll(remove.Contains);
            }
        }

        public DocumentSignatureInfoCollection GetCounterSignatures()
        {
            lock (RepositoryStore.Sync)
                return new DocumentSignatureInfoCollection(Doc().Signatures.Where(x => x.TargetIds.Contains(S.Id)).Select(x => new DocumentSignatureInfo(Session, EntryId, x)));
        }

        /// <summary>Checks the signature value against the manifest (the document as it is now, or as captured) and the certificate.</summary>
        public VerificationStatus Verify(SignatureVerificationOptions options)
        {
            options = options ?? new SignatureVerificationOptions();
            byte[] manifest;
            var captured = options.DocumentManifests?.FirstOrDefault(m => m.EntryId == EntryId && m.DocumentVersion == S.Version);
            lock (RepositoryStore.Sync)
            {
                var doc = Doc();
                // LatestVersion: the document's latest version (the document as it is now when it has none).
                int version = options.VerificationFlags.HasFlag(SignatureVerificationFlags.LatestVersion) ? doc.Versions.Select(v => v.Number).DefaultIfEmpty().Max() : S.Version;
                manifest = captured?.Data ?? Manifest.Of(doc, version, doc.Signatures.Where(x => S.TargetIds.Contains(x.Id)));
            }
            var cert = Certificate;
            var rsa = cert.GetRSAPublicKey();
            if (rsa == null) return VerificationStatus.Invalid;
            var hash = (S.Method ?? "").IndexOf("SHA256", StringComparison.OrdinalIgnoreCase) >= 0 ? HashAlgorithmName.SHA256 : HashAlgorithmName.SHA1;
            if (!rsa.VerifyData(manifest, S.Value, hash, RSASignaturePadding.Pkcs1)) return VerificationStatus.SignatureModified;
            // A certificate in the extra store (the callers pass the repository's certificates) is trusted.
            bool selfSigned = cert.SubjectName.RawData.SequenceEqual(cert.IssuerName.RawData);
            bool trusted = options.ExtraStore.Any(c => c.Thumbprint == cert.Thumbprint) || (!selfSigned && ChainBuilds(cert, options));
            // Without certificate validation the trust is only reported (the signing handler's first check).
            if (options.VerificationFlags.HasFlag(SignatureVerificationFlags.IgnoreCertificateValidation))
                return trusted ? VerificationStatus.ValidAndTrusted : selfSigned ? VerificationStatus.ValidButSelfSigned : VerificationStatus.Valid;
            if (!options.VerificationFlags.HasFlag(SignatureVerificationFlags.IgnoreValidity) && (S.Timestamp < cert.NotBefore.ToUniversalTime() || S.Timestamp > cert.NotAfter.ToUniversalTime()))
                return VerificationStatus.Invalid;
            if (options.VerificationFlags.HasFlag(SignatureVerificationFlags.IgnoreChainVerify)) return VerificationStatus.Valid;
            return trusted ? VerificationStatus.Valid : VerificationStatus.UntrustedCertificate;
        }

        static bool ChainBuilds(X509Certificate2 cert, SignatureVerificationOptions options)
        {
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                foreach (var extra in options.ExtraStore) chain.ChainPolicy.ExtraStore.Add(extra);
                return chain.Build(cert);
            }
        }
    }

    public partial class DocumentSignatureInfoCollection : IEnumerable<DocumentSignatureInfo>
    {
        readonly List<DocumentSignatureInfo> items;
        public DocumentSignatureInfoCollection() { items = new List<DocumentSignatureInfo>(); }
        internal DocumentSignatureInfoCollection(IEnumerable<DocumentSignatureInfo> items) { this.items = items.ToList(); }
        public int Count => items.Count;
        public DocumentSignatureInfo this[int index] => items[index];
        public void Add(DocumentSignatureInfo signature) => items.Add(signature);
        public IEnumerator<DocumentSignatureInfo> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The manifest of a document: what a signature signs.</summary>
    internal static class Manifest
    {
        /// <summary>The manifest of the document (version 0: as it is now), with the values of the signatures countersigned.</summary>
        internal static byte[] Of(StoreEntry doc, int version, IEnumerable<StoreSignature> countersigned)
        {
            List<StorePage> pages = doc.Pages; byte[] edoc = doc.Edoc; string template = doc.Template; var fields = doc.Fields;
            if (version > 0)
            {
                var v = doc.Versions.FirstOrDefault(x => x.Number == version) ?? throw new ObnevioRepositoryException(9001, "Version " + version + " does not exist.");
                pages = v.Pages; edoc = v.Edoc; template = v.Template; fields = v.Fields;
            }
            var text = new StringBuilder();
            text.Append("entry:").Append(doc.Id).Append('\n');
            text.Append("version:").Append(version).Append('\n');
            text.Append("template:").Append(template ?? "").Append('\n');
            foreach (var f in fields.OrderBy(f => f.Key, StringComparer.OrdinalIgnoreCase))
                text.Append("field:").Append(f.Key).Append('=').Append(string.Join("|", f.Value)).Append('\n');
            using (var sha = SHA256.Create())
            {
                foreach (var p in pages)
                    text.Append("page:").Append(Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(p.Text)))).Append(':').Append(p.Image == null ? "-" : Hex(sha.ComputeHash(p.Image))).Append('\n');
                if (edoc != null) text.Append("edoc:").Append(Hex(sha.ComputeHash(edoc))).Append('\n');
            }
            foreach (var s in countersigned.OrderBy(s => s.Id))
                text.Append("countersigns:").Append(Convert.ToBase64String(s.Value)).Append('\n');
            return Encoding.UTF8.GetBytes(text.ToString());
        }

        static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "");

        internal static byte[] For(Session session, int entryId, int version, IEnumerable<DocumentSignatureInfo> countersigned)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                var doc = session.Store.Entry(entryId);
                var ids = new HashSet<int>((countersigned ?? Enumerable.Empty<DocumentSignatureInfo>()).Select(s => s.Id));
                return Of(doc, version, doc.Signatures.Where(s => ids.Contains(s.Id)));
            }
        }
    }

    public static partial class DocumentSignature
    {
        public static byte[] GetManifest(int entryId, List<DocumentSignatureInfo> coSignatures, Session session) => Manifest.For(session, entryId, 0, coSignatures);
        public static byte[] GetManifest(int entryId, int version, List<DocumentSignatureInfo> coSignatures, Session session) => Manifest.For(session, entryId, version, coSignatures);
        public static byte[] GetManifest(string entryId, object coSignatures, Session session) => Manifest.For(session, int.Parse(entryId), 0, coSignatures as IEnumerable<DocumentSignatureInfo>);
    }

    public partial class DocumentInfo
    {
        public DocumentSignatureInfoCollection GetSignatures() =>
            Read(() => new DocumentSignatureInfoCollection(E.Signatures.Select(s => new DocumentSignatureInfo(Session, E.Id, s))));

        public byte[] GetManifest() => Manifest.For(Session, Id, 0, null);
        public byte[] GetManifest(List<DocumentSignatureInfo> otherSignatures) => Manifest.For(Session, Id, 0, otherSignatures);
        public byte[] GetManifest(DocumentSignatureInfoCollection selectedSignatures) => Manifest.For(Session, Id, 0, selectedSignatures);
    }

    public partial class DocumentVersion
    {
        public IEnumerable<DocumentSignatureInfo> GetSignatures() =>
            EntryInfo.Read(() => doc.E.Signatures.Where(s => s.Version == V.Number).Select(s => new DocumentSignatureInfo(doc.Session, doc.Id, s)).ToList());

        public byte[] GetManifest() => Manifest.For(doc.Session, doc.Id, V.Number, null);
        public byte[] GetManifest(List<DocumentSignatureInfo> otherSignatures) => Manifest.For(doc.Session, doc.Id, V.Number, otherSignatures);
        public byte[] GetManifest(DocumentSignatureInfoCollection selectedSignatures) => Manifest.For(doc.Session, doc.Id, V.Number, selectedSignatures);
    }

    /// <summary>A certificate kept in the repository's certificate store, with the account that added it.</summary>
    public partial class LfX509Certificate
    {
        internal LfX509Certificate(byte[] raw, string owner) { Certificate = new X509Certificate2(raw); Owner = owner; }
        public X509Certificate2 Certificate { get; }
        public string Owner { get; }
    }

    /// <summary>The repository's store of signing certificates (public parts only).</summary>
    public partial class LfCertificateStore
    {
        readonly Session session;
        public LfCertificateStore(Session session) { this.session = session; }

        public void AddCertificate(X509Certificate2 certificate, SecurityIdentifier owner, bool replace)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                var store = session.Store.Certificates;
                if (store.ContainsKey(certificate.Thumbprint) && !replace) return;
                store[certificate.Thumbprint] = Tuple.Create(certificate.Export(X509ContentType.Cert), owner?.Value);
            }
        }

        public IEnumerable<LfX509Certificate> GetAllCertificates()
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return session.Store.Certificates.Values.Select(c => new LfX509Certificate(c.Item1, c.Item2)).ToList();
        }

        public LfX509Certificate GetCertificate(string thumbprint)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                Tuple<byte[], string> c;
                if (thumbprint == null || !session.Store.Certificates.TryGetValue(thumbprint, out c)) throw new ObnevioRepositoryException(9001, "Certificate " + thumbprint + " is not in the repository's store.");
                return new LfX509Certificate(c.Item1, c.Item2);
            }
        }
    }

    internal partial class StoreRepository
    {
        public Dictionary<string, Tuple<byte[], string>> Certificates = new Dictionary<string, Tuple<byte[], string>>(StringComparer.OrdinalIgnoreCase);
    }
}
