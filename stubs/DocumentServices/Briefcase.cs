// Stands in for the briefcase export and import of the document services library (not shipped), in
// the namespace their callers import (Obnevio.RepositoryAccess). A briefcase here is a ZIP archive
// (briefcase.xml, page images and texts, electronic documents) after an 8-byte mark and a flag;
// with a password the archive is encrypted with AES (key from the password by PBKDF2).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Obnevio.RepositoryAccess
{
    public enum BriefcaseSourceOptions { SourceIgnoreFolders, SourceRecurseFolders }

    public enum BriefcaseRequestType { DataRequested, SeekRequested, PositionRequested, Wait, PasswordRequested, MatchTemplates, Finished }

    public enum BriefcaseTemplateMatchStrategy { NoMatch, MapTemplate, CreateNew }

    public enum BriefcaseFieldMatchStrategy { NoMatch, MatchOnNameAndType, AssignValue }

    /// <summary>What the importer needs next from its caller.</summary>
    public class BriefcaseRequest
    {
        internal BriefcaseRequest(BriefcaseRequestType type)
        {
            RequestType = type;
        }

        public BriefcaseRequestType RequestType { get; }

        /// <summary>Bytes wanted by DataRequested.</summary>
        public int DataRequested { get; internal set; }

        public long SeekOffset { get; internal set; }

        public SeekOrigin SeekOrigin { get; internal set; }

        public IList<BriefcaseTemplateInfo> MatchTemplates { get; internal set; } = new List<BriefcaseTemplateInfo>();

        public IEnumerable<BriefcaseFieldInfo> MatchFields { get; internal set; } = new List<BriefcaseFieldInfo>();
    }

    /// <summary>A template of the briefcase and the repository template it goes to.</summary>
    public class BriefcaseTemplateInfo
    {
        private readonly Session m_session;

        internal BriefcaseTemplateInfo(Session session, string name)
        {
            m_session = session;
            Name = SourceName = name;
            MatchTemplate = Template.EnumAll(false, session).FirstOrDefault(t => t.Name == name);
            MatchStrategy = MatchTemplate != null ? BriefcaseTemplateMatchStrategy.MapTemplate : BriefcaseTemplateMatchStrategy.CreateNew;
        }

        /// <summary>The template's name in the briefcase, whatever Name the caller sets.</summary>
        internal string SourceName { get; }

        internal List<string> FieldNames { get; } = new List<string>();

        public string Name { get; set; }

        public TemplateInfo MatchTemplate { get; set; }

        public BriefcaseTemplateMatchStrategy MatchStrategy { get; set; }

        /// <summary>The repository's templates.</summary>
        public ReadOnlyCollection<TemplateInfo> GetValidMatches() => Template.EnumAll(false, m_session).ToList().AsReadOnly();
    }

    /// <summary>A field of the briefcase and the repository field its values go to.</summary>
    public class BriefcaseFieldInfo
    {
        internal BriefcaseFieldInfo(Session session, string name, FieldType type)
        {
            Name = name;
            Type = type;
            List<FieldInfo> sameType = Field.EnumAll(session).Where(f => f.FieldType == type).OrderBy(f => f.Name, StringComparer.Ordinal).ToList();
            ValidMatches = sameType.Select(f => f.Id).ToList();
            MatchField = sameType.FirstOrDefault(f => f.Name == name);
            MatchStrategy = MatchField != null ? BriefcaseFieldMatchStrategy.MatchOnNameAndType : BriefcaseFieldMatchStrategy.AssignValue;
        }

        public string Name { get; set; }

        internal FieldType Type { get; }

        /// <summary>Ids of the repository fields of the same type, ordered by name.</summary>
        public IList<int> ValidMatches { get; }

        public FieldInfo MatchField { get; set; }

        public BriefcaseFieldMatchStrategy MatchStrategy { get; set; }
    }

    /// <summary>The outcome of an import: ErrorCode 0 when every entry came in, else the messages.</summary>
    public class BriefcaseImportStatus
    {
        public int ErrorCode => ErrorStrings.Count == 0 ? 0 : 1;

        public List<string> ErrorStrings { get; } = new List<string>();
    }

    /// <summary>
    /// A signature over briefcase content: RSA with SHA-256 by the first certificate's key. Trust in
    /// the certificate is not judged here, only that the content is what was signed.
    /// </summary>
    public class BriefcaseSignature
    {
        private readonly byte[] m_content;
        private readonly byte[] m_signature;

        public BriefcaseSignature(X509Certificate2Collection certificates, byte[] content, byte[] signature)
        {
            Certificates = certificates;
            m_content = content;
            m_signature = signature;
        }

        public X509Certificate2Collection Certificates { get; }

        /// <summary>Valid when the signature matches the content, SignatureModified when not, Invalid without a certificate key.</summary>
        public VerificationStatus Verify(SignatureVerificationFlags flags)
        {
            using (RSA key = Certificates != null && Certificates.Count > 0 ? Certificates[0].GetRSAPublicKey() : null)
            {
                if (key == null || m_signature == null)
                {
                    return VerificationStatus.Invalid;
                }
                return key.VerifyData(m_content, m_signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    ? VerificationStatus.Valid : VerificationStatus.SignatureModified;
            }
        }
    }

    internal static class BriefcaseFile
    {
        private static readonly byte[] Mark = { (byte)'B', (byte)'R', (byte)'F', (byte)'C', (byte)'A', (byte)'S', (byte)'E', 1 };

        internal static void Write(byte[] archive, string password, Stream output)
        {
            output.Write(Mark, 0, Mark.Length);
            output.WriteByte(password == null ? (byte)0 : (byte)1);
            if (password == null)
            {
                output.Write(archive, 0, archive.Length);
                return;
            }
            byte[] salt = new byte[16];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
            output.Write(salt, 0, salt.Length);
            using (Aes aes = Key(password, salt))
            {
                output.Write(aes.IV, 0, aes.IV.Length);
                using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    crypto.Write(archive, 0, archive.Length);
                    crypto.FlushFinalBlock();
                }
            }
        }

        internal static bool IsEncrypted(byte[] data)
        {
            if (data.Length <= Mark.Length || !data.Take(Mark.Length).SequenceEqual(Mark))
            {
                throw new InvalidDataException("The file is not a briefcase.");
            }
            return data[Mark.Length] == 1;
        }

        /// <summary>The archive; null when the password does not open it.</summary>
        internal static byte[] Archive(byte[] data, string password)
        {
            int start = Mark.Length + 1;
            if (!IsEncrypted(data))
            {
                return data.Skip(start).ToArray();
            }
            byte[] salt = data.Skip(start).Take(16).ToArray();
            using (Aes aes = Key(password ?? "", salt))
            {
                aes.IV = data.Skip(start + 16).Take(16).ToArray();
                try
                {
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        return decryptor.TransformFinalBlock(data, start + 32, data.Length - start - 32);
                    }
                }
                catch (CryptographicException)
                {
                    return null;
                }
            }
        }

        private static Aes Key(string password, byte[] salt)
        {
            Aes aes = Aes.Create();
            using (var derive = new Rfc2898DeriveBytes(password, salt, 10000))
            {
                aes.Key = derive.GetBytes(32);
            }
            return aes;
        }
    }

    /// <summary>Packs entries (documents, and folders with their contents) into a briefcase file.</summary>
    public class BriefcaseExporter
    {
        private readonly Session m_session;
        private readonly List<Tuple<EntryInfo, bool>> m_sources = new List<Tuple<EntryInfo, bool>>();
        private readonly CancellationTokenSource m_cancel = new CancellationTokenSource();
        private string m_password;
        private Task m_export;

        public BriefcaseExporter(Session session)
        {
            m_session = session;
        }

        public string BriefcaseName { get; set; }

        public int AuditReasonId { get; set; }

        public bool ExcludeAnnotations { get; set; }

        public bool ExcludeElectronicDocuments { get; set; }

        public bool ExcludeImages { get; set; }

        public bool ExcludeRecordsManagementData { get; set; }

        public bool ExcludeShortcuts { get; set; }

        public bool ExcludeText { get; set; }

        public bool IncludeVersionHistory { get; set; }

        public bool PrepareForClientSignature { get; set; }

        /// <summary>Keep the folders of the entries; otherwise every document goes to the top of the briefcase.</summary>
        public bool PreserveFolderStructure { get; set; }

        public bool RedactDocuments { get; set; }

        public void AddPassword(string password)
        {
            m_password = password;
        }

        public void AddEntry(EntryInfo entry)
        {
            m_sources.Add(Tuple.Create(entry, false));
        }

        public void AddEntry(FolderInfo folder, BriefcaseSourceOptions options)
        {
            m_sources.Add(Tuple.Create((EntryInfo)folder, options == BriefcaseSourceOptions.SourceRecurseFolders));
        }

        public IAsyncResult BeginExport(string outputFile, AsyncCallback callback, object state)
        {
            m_export = Task.Run(() => Export(outputFile), m_cancel.Token);
            if (callback != null)
            {
                m_export.ContinueWith(t => callback(t));
            }
            return m_export;
        }

        /// <summary>Waits for the export; its failure is thrown here.</summary>
        public void EndExport(IAsyncResult status)
        {
            ((Task)status).GetAwaiter().GetResult();
        }

        /// <summary>The finished operation, once the export has ended; null before.</summary>
        public LongOperation GetLongOperation() => m_export != null && m_export.IsCompleted ? LongOperation.Done() : null;

        public void CancelExport()
        {
            m_cancel.Cancel();
        }

        public void Close()
        {
            m_cancel.Dispose();
        }

        private void Export(string outputFile)
        {
            var root = new XElement("briefcase", new XAttribute("name", BriefcaseName ?? ""));
            var templates = new XElement("templates");
            root.Add(templates);
            using (var archive = new MemoryStream())
            {
                using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, true))
                {
                    foreach (var source in m_sources)
                    {
                        Add(zip, root, templates, source.Item1, "", source.Item2);
                    }
                    using (Stream manifest = zip.CreateEntry("briefcase.xml").Open())
                    {
                        root.Save(manifest);
                    }
                }
                using (FileStream file = File.Create(outputFile))
                {
                    BriefcaseFile.Write(archive.ToArray(), m_password, file);
                }
            }
        }

        private void Add(ZipArchive zip, XElement root, XElement templates, EntryInfo entry, string path, bool recurse)
        {
            m_cancel.Token.ThrowIfCancellationRequested();
            string here = PreserveFolderStructure ? (path.Length == 0 ? entry.Name : path + "\\" + entry.Name) : "";
            if (entry is FolderInfo folder)
            {
                if (PreserveFolderStructure)
                {
                    root.Add(new XElement("folder", new XAttribute("path", here)));
                }
                List<int> children;
                lock (RepositoryStore.Sync) children = m_session.Store.Children(folder.Id).Select(c => c.Id).ToList();
                foreach (int id in children)
                {
                    EntryInfo child = Entry.GetEntryInfo(id, m_session);
                    if (child is DocumentInfo || recurse)
                    {
                        Add(zip, root, templates, child, here, recurse);
                    }
                }
                return;
            }
            var document = entry as DocumentInfo;
            if (document == null || (ExcludeShortcuts && entry is ShortcutInfo))
            {
                return;
            }
            var element = new XElement("document", new XAttribute("name", entry.Name), new XAttribute("folder", path),
                new XAttribute("template", entry.TemplateName), new XAttribute("volume", entry.VolumeName ?? ""));
            if (entry.TemplateName.Length > 0 && !templates.Elements().Any(t => (string)t.Attribute("name") == entry.TemplateName))
            {
                TemplateInfo template = Template.GetInfo(entry.TemplateName, m_session);
                templates.Add(new XElement("template", new XAttribute("name", template.Name),
                    template.Fields.Select(f => new XElement("field", new XAttribute("name", f.Name), new XAttribute("type", f.FieldType)))));
            }
            foreach (var value in entry.GetFieldValues().Values)
            {
                element.Add(new XElement("field", new XAttribute("name", value.Key), new XAttribute("type", Field.GetInfo(value.Key, m_session).FieldType),
                    value.Value.Select(v => new XElement("value", v))));
            }
            string prefix = "entries/" + entry.Id + "/";
            foreach (PageInfo page in document.GetPageInfos(document.AllPages))
            {
                var pageElement = new XElement("page");
                if (!ExcludeImages)
                {
                    using (ObnevioReadStream image = page.ReadPagePart(PagePart.Image, LocationDataFormat.Obnevio))
                    {
                        pageElement.Add(new XAttribute("image", Store(zip, prefix + page.PageNumber + ".img", image.ToArray())));
                    }
                }
                if (!ExcludeText)
                {
                    using (TextReader text = page.ReadTextPagePart())
                    {
                        pageElement.Add(new XAttribute("text", Store(zip, prefix + page.PageNumber + ".txt", System.Text.Encoding.UTF8.GetBytes(text.ReadToEnd()))));
                    }
                }
                element.Add(pageElement);
            }
            if (!ExcludeElectronicDocuments && document.IsElectronicDocument)
            {
                string mime;
                using (ObnevioReadStream edoc = document.ReadEdoc(out mime))
                {
                    element.Add(new XElement("edoc", new XAttribute("file", Store(zip, prefix + "edoc", edoc.ToArray())),
                        new XAttribute("mime", mime ?? ""), new XAttribute("extension", document.Extension)));
                }
            }
            root.Add(element);
        }

        private static string Store(ZipArchive zip, string name, byte[] data)
        {
            using (Stream stream = zip.CreateEntry(name).Open())
            {
                stream.Write(data, 0, data.Length);
            }
            return name;
        }
    }

    /// <summary>
    /// Unpacks a briefcase into a folder. The caller hands the file over as the requests ask
    /// (DataRequested until a short read), gives the password if one is asked for, settles the
    /// template and field matches, and gets Finished.
    /// </summary>
    public class BriefcaseImporter
    {
        private const int Chunk = 65536;
        private readonly FolderInfo m_folder;
        private readonly VolumeInfo m_volume;
        private readonly MemoryStream m_data = new MemoryStream();
        private BriefcaseRequest m_pending;
        private XDocument m_manifest;
        private ZipArchive m_zip;
        private volatile bool m_cancel;

        public BriefcaseImporter(FolderInfo destinationFolder, VolumeInfo destinationVolume, Session session)
        {
            m_folder = destinationFolder;
            m_volume = destinationVolume;
            Session = session;
        }

        public Session Session { get; }

        public string Password { get; set; }

        /// <summary>Merge: folders of the same name are filled; CreateNew: new folders get unique names.</summary>
        public FolderConflictStrategy OnFolderConflict { get; set; }

        public BriefcaseImportStatus LongOperation { get; } = new BriefcaseImportStatus();

        public BriefcaseRequest Import() => Pending(new BriefcaseRequest(BriefcaseRequestType.DataRequested) { DataRequested = Chunk });

        public BriefcaseRequest WriteData(byte[] buffer, int count)
        {
            m_data.Write(buffer, 0, count);
            return count < Chunk ? Open() : Import();
        }

        public BriefcaseRequest FinishedPassword() => Open();

        public BriefcaseRequest FinishedSeek() => m_pending;

        public BriefcaseRequest FinishedWait() => m_pending;

        public BriefcaseRequest TellPosition(long position) => m_pending;

        public BriefcaseRequest FinishedMatchingTemplates()
        {
            var request = m_pending;
            foreach (XElement element in m_manifest.Root.Elements())
            {
                if (m_cancel) break;
                try
                {
                    if (element.Name == "folder")
                    {
                        FolderAt((string)element.Attribute("path"));
                    }
                    else if (element.Name == "document")
                    {
                        ImportDocument(element, request);
                    }
                }
                catch (Exception e)
                {
                    LongOperation.ErrorStrings.Add((string)element.Attribute("name") + ": " + e.Message);
                }
            }
            return Pending(new BriefcaseRequest(BriefcaseRequestType.Finished));
        }

        public void CancelImport()
        {
            m_cancel = true;
        }

        public void Close()
        {
            m_zip?.Dispose();
            m_data.Dispose();
        }

        private BriefcaseRequest Pending(BriefcaseRequest request)
        {
            m_pending = request;
            return request;
        }

        /// <summary>Opens the archive (asking for the password when it does not open) and offers its templates and fields.</summary>
        private BriefcaseRequest Open()
        {
            byte[] archive = BriefcaseFile.Archive(m_data.ToArray(), Password);
            if (archive == null)
            {
                return Pending(new BriefcaseRequest(BriefcaseRequestType.PasswordRequested));
            }
            m_zip = new ZipArchive(new MemoryStream(archive), ZipArchiveMode.Read);
            using (Stream manifest = m_zip.GetEntry("briefcase.xml").Open())
            {
                m_manifest = XDocument.Load(manifest);
            }
            var templates = new List<BriefcaseTemplateInfo>();
            var fields = new List<BriefcaseFieldInfo>();
            foreach (XElement t in m_manifest.Root.Element("templates").Elements("template"))
            {
                var template = new BriefcaseTemplateInfo(Session, (string)t.Attribute("name"));
                foreach (XElement f in t.Elements("field"))
                {
                    template.FieldNames.Add((string)f.Attribute("name"));
                    if (!fields.Any(x => x.Name == (string)f.Attribute("name")))
                    {
                        fields.Add(new BriefcaseFieldInfo(Session, (string)f.Attribute("name"), (FieldType)Enum.Parse(typeof(FieldType), (string)f.Attribute("type"))));
                    }
                }
                templates.Add(template);
            }
            var request = new BriefcaseRequest(BriefcaseRequestType.MatchTemplates) { MatchTemplates = templates, MatchFields = fields };
            Pending(request);
            return templates.Count == 0 ? FinishedMatchingTemplates() : request;
        }

        private FolderInfo FolderAt(string path)
        {
            FolderInfo folder = m_folder;
            foreach (string name in (path ?? "").Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var existing = Entry.TryGetEntryInfo(folder, name, Session) as FolderInfo;
                if (existing != null && OnFolderConflict == FolderConflictStrategy.Merge)
                {
                    folder = existing;
                    continue;
                }
                var created = new FolderInfo(Session);
                created.Create(folder, name, m_volume?.Name, EntryNameOption.AutoRename);
                folder = created;
            }
            return folder;
        }

        private void ImportDocument(XElement element, BriefcaseRequest request)
        {
            var document = new DocumentInfo(Session);
            document.Create(FolderAt((string)element.Attribute("folder")), (string)element.Attribute("name"), m_volume?.Name, EntryNameOption.AutoRename);
            BriefcaseTemplateInfo template = request.MatchTemplates.FirstOrDefault(t => t.SourceName == (string)element.Attribute("template"));
            if (template != null && template.MatchStrategy == BriefcaseTemplateMatchStrategy.CreateNew && template.MatchTemplate == null)
            {
                template.MatchTemplate = CreateTemplate(template, request.MatchFields);
            }
            if (template != null && template.MatchStrategy != BriefcaseTemplateMatchStrategy.NoMatch && template.MatchTemplate != null)
            {
                document.SetTemplate(template.MatchTemplate.Name);
            }
            var values = new FieldValueCollection();
            foreach (XElement f in element.Elements("field"))
            {
                string target = TargetField(request.MatchFields.FirstOrDefault(x => x.Name == (string)f.Attribute("name") || x.MatchField?.Name == (string)f.Attribute("name")));
                if (target != null)
                {
                    values[target] = f.Elements("value").Select(v => v.Value).ToList();
                }
            }
            if (values.Count > 0)
            {
                document.SetFieldValues(values);
            }
            foreach (XElement p in element.Elements("page"))
            {
                PageInfo page = document.InsertPage(document.PageCount + 1);
                if (p.Attribute("image") != null)
                {
                    byte[] image = Read((string)p.Attribute("image"));
                    using (Stream part = page.WritePagePart(PagePart.Image, image.Length)) part.Write(image, 0, image.Length);
                }
                if (p.Attribute("text") != null)
                {
                    page.WriteTextPagePart(System.Text.Encoding.UTF8.GetString(Read((string)p.Attribute("text"))));
                }
            }
            XElement edoc = element.Element("edoc");
            if (edoc != null)
            {
                byte[] data = Read((string)edoc.Attribute("file"));
                using (Stream stream = document.WriteEdoc((string)edoc.Attribute("mime"), data.Length)) stream.Write(data, 0, data.Length);
                document.Extension = (string)edoc.Attribute("extension");
            }
            document.Save();
        }

        /// <summary>The repository field that takes the values; AssignValue makes the field when it is missing.</summary>
        private string TargetField(BriefcaseFieldInfo field)
        {
            if (field == null || field.MatchStrategy == BriefcaseFieldMatchStrategy.NoMatch)
            {
                return null;
            }
            if (field.MatchField != null)
            {
                return field.MatchField.Name;
            }
            lock (RepositoryStore.Sync)
            {
                StoreRepository store = Session.Store;
                if (store.Field(field.Name) == null)
                {
                    store.Fields.Add(new StoreField { Id = store.Fields.Select(f => f.Id).DefaultIfEmpty(0).Max() + 1, Name = field.Name, Type = field.Type });
                }
            }
            return field.Name;
        }

        private TemplateInfo CreateTemplate(BriefcaseTemplateInfo template, IEnumerable<BriefcaseFieldInfo> fields)
        {
            List<string> names = template.FieldNames.Select(n => TargetField(fields.FirstOrDefault(f => f.Name == n))).Where(n => n != null).ToList();
            lock (RepositoryStore.Sync)
            {
                StoreRepository store = Session.Store;
                if (store.Template(template.Name) == null)
                {
                    store.Templates.Add(new StoreTemplate { Id = store.Templates.Select(t => t.Id).DefaultIfEmpty(0).Max() + 1, Name = template.Name, Fields = names });
                }
            }
            return Template.GetInfo(template.Name, Session);
        }

        private byte[] Read(string name)
        {
            using (Stream stream = m_zip.GetEntry(name).Open())
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
