// Stands in for the repository server itself: the in-process store that every stand-in type of
// Obnevio.RepositoryAccess reads and changes. It keeps the repositories in memory, seeded at first use
// from Seed.xml (embedded in this assembly). This is the one entry point to the data: other stand-ins
// (document export/import) should reach pages and documents through the public members of the
// RepositoryAccess types (DocumentInfo, PageInfo, ...), which come here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Obnevio.RepositoryAccess
{
    internal static class RepositoryStore
    {
        /// <summary>Every read and change of the store holds this lock.</summary>
        internal static readonly object Sync = new object();

        static Dictionary<string, StoreRepository> repositories;

        internal static IEnumerable<StoreRepository> All
        {
            get { lock (Sync) { Load(); return repositories.Values.ToList(); } }
        }

        /// <summary>The repository of that name (case-insensitive), whatever server name the caller gave.</summary>
        internal static StoreRepository Get(string name)
        {
            lock (Sync)
            {
                Load();
                StoreRepository repo;
                if (name == null || !repositories.TryGetValue(name, out repo))
                    throw new ObnevioRepositoryException(9001, "The repository '" + name + "' does not exist.");
                return repo;
            }
        }

        static void Load()
        {
            if (repositories != null) return;
            var all = new Dictionary<string, StoreRepository>(StringComparer.OrdinalIgnoreCase);
            using (Stream s = typeof(RepositoryStore).Assembly.GetManifestResourceStream("Obnevio.RepositoryAccess.Seed.xml"))
            {
                foreach (XElement r in XDocument.Load(s).Root.Elements("repository"))
                {
                    var repo = StoreRepository.FromSeed(r);
                    all[repo.Name] = repo;
                }
            }
            repositories = all;
        }
    }

    internal partial class StoreUser
    {
        public int Id;
        public string Name;
        public string FullName;
        public string Password;
        public bool IsAdmin;
        public bool IsGroup;
        public List<string> Members = new List<string>();
        /// <summary>The security tags the trustee is granted.</summary>
        public List<int> TagIds = new List<int>();
        public const string SidPrefix = "S-1-5-21-1000-";
        /// <summary>The group Everyone has the well-known SID (S-1-1-0) that callers ask for it by.</summary>
        public string Sid => IsGroup && Name == "Everyone" ? "S-1-1-0" : SidPrefix + Id;
        public TrusteeType Kind => IsGroup ? TrusteeType.Group : TrusteeType.User;
    }

    internal class StoreField
    {
        public int Id;
        public string Name;
        public FieldType Type;
        public int Length;
        public List<string> Items = new List<string>();
        public bool IsMultiValue;
        public bool IsRequired;
        public string Default;
    }

    internal class StoreTemplate
    {
        public int Id;
        public string Name;
        public string Description;
        public string Color;
        public List<string> Fields = new List<string>();
        public List<FormLogicRuleInfo> Rules = new List<FormLogicRuleInfo>();
    }

    internal partial class StoreTag
    {
        public int Id;
        public string Name;
        public string Description;
        public bool IsSecure;
    }

    internal class StoreVolume
    {
        public int Id;
        public string Name;
        public bool IsLogical;
    }

    internal class StoreLinkType
    {
        public int Id;
        public string SourceLabel;
        public string TargetLabel;
        public string Description;
    }

    internal partial class StoreLink
    {
        public int Id;
        public int SourceId;
        public int TargetId;
        public int TypeId;
        public string Comment;
    }

    internal class StorePage
    {
        public long Id;
        public string Text = "";
        /// <summary>An image written by a caller (PNG, TIFF, JPEG ...); null means the page image is drawn from the text.</summary>
        public byte[] Image;
        public byte[] Locations;
        public int Rotation;
        public List<StoreAnnotation> Annotations = new List<StoreAnnotation>();
        /// <summary>The image drawn from Text (kept until the text changes).</summary>
        public byte[] DrawnPng;
        public string DrawnFor;

        public StorePage Clone(long id) => new StorePage { Id = id, Text = Text, Image = Image, Locations = Locations, Rotation = Rotation, Annotations = Annotations.ToList() };
    }

    internal partial class StoreAnnotation
    {
        public int Id;
        public AnnotationType Type;
        public Rectangle Bounds;
        public string Text;
        public string Owner;
        public DateTime Created;
    }

    /// <summary>One version of a document kept under version control.</summary>
    internal class StoreVersion
    {
        public int Number;
        public string Comment;
        public string Creator;
        public DateTime Created;
        public List<string> Labels = new List<string>();
        public List<StorePage> Pages;
        public byte[] Edoc;
        public string Mime;
        public string Extension;
        public string Template;
        public Dictionary<string, List<string>> Fields;
    }

    internal partial class StoreEntry
    {
        public int Id;
        public string Name;
        public int ParentId;
        public EntryType Type;
        public Guid Uuid = Guid.NewGuid();
        public DateTime Created = DateTime.UtcNow;
        public DateTime Modified = DateTime.UtcNow;
        public string Creator = "admin";
        public string Owner = "admin";
        public string Modifier = "admin";
        public string Comment = "";
        public string Template;
        public string Volume;
        public Dictionary<string, List<string>> Fields = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<int, string> Tags = new Dictionary<int, string>();
        public List<StorePage> Pages = new List<StorePage>();
        public byte[] Edoc;
        public string Mime;
        public string Extension = "";
        public int TargetId;
        public string LockedBy;
        public LockType Lock;
        public string LockComment = "";
        public Session LockSession;
        public DateTime LockTime;
        public string CheckedOutBy;
        public bool UnderVersionControl;
        public List<StoreVersion> Versions = new List<StoreVersion>();
        public bool Deleted;
        public DateTime DeletedTime;
        public string DeletedBy;
        public string DeletedPath;
        public string GeoObject;
        public string GeoText;
        public int ClassificationLevel;
        public bool AutoVersionChildren;

        public bool IsFolder => Type == EntryType.Folder || Type == EntryType.RecordSeries;
        public long EdocSize => Edoc == null ? 0 : Edoc.LongLength;
    }

    internal partial class StoreRepository
    {
        public string Name;
        public Guid Uuid = Guid.NewGuid();
        public List<StoreUser> Users = new List<StoreUser>();
        public Dictionary<int, StoreEntry> Entries = new Dictionary<int, StoreEntry>();
        public List<StoreVolume> Volumes = new List<StoreVolume>();
        public List<StoreField> Fields = new List<StoreField>();
        public List<StoreTemplate> Templates = new List<StoreTemplate>();
        public List<StoreTag> Tags = new List<StoreTag>();
        public List<StoreLinkType> LinkTypes = new List<StoreLinkType>();
        public List<StoreLink> Links = new List<StoreLink>();
        public List<Tuple<int, string>> AuditReasons = new List<Tuple<int, string>>();
        /// <summary>The events each audit reason is offered for (every event when the list is empty).</summary>
        public Dictionary<int, List<Audit.AuditEventType>> AuditReasonEvents = new Dictionary<int, List<Audit.AuditEventType>>();

        public IEnumerable<Tuple<int, string>> AuditReasonsFor(Audit.AuditEventType ev) =>
            AuditReasons.Where(r => !AuditReasonEvents.TryGetValue(r.Item1, out var evs) || evs.Count == 0 || evs.Contains(ev));
        public List<Tuple<int, string>> AnnotationReasons = new List<Tuple<int, string>>();
        public List<string> AuditLog = new List<string>();
        int nextId = 1;
        long nextPageId = 1;

        public int NewId() => nextId++;
        public long NewPageId() => nextPageId++;

        public const int RootId = 1;

        public StoreEntry Entry(int id) => TryEntry(id) ?? throw new ObnevioRepositoryException(9001, "Entry " + id + " not found.");

        public StoreEntry TryEntry(int id)
        {
            StoreEntry e;
            return Entries.TryGetValue(id, out e) && IsAlive(e) ? e : null;
        }

        /// <summary>Whether the entry is neither in the recycle bin nor inside a folder that is.</summary>
        public bool IsAlive(StoreEntry e)
        {
            for (var cur = e; cur != null; cur = cur.Id == RootId ? null : Entries.TryGetValue(cur.ParentId, out var parent) ? parent : null)
                if (cur.Deleted) return false;
            return true;
        }

        public IEnumerable<StoreEntry> Children(int folderId) =>
            Entries.Values.Where(e => !e.Deleted && e.ParentId == folderId && e.Id != RootId);

        public StoreEntry Child(int folderId, string name) =>
            Children(folderId).FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>The full path, "\" for the root and "\Folder\Name" below it.</summary>
        public string PathOf(StoreEntry e)
        {
            var parts = new List<string>();
            for (var cur = e; cur != null && cur.Id != RootId; cur = Entries.ContainsKey(cur.ParentId) ? Entries[cur.ParentId] : null)
                parts.Insert(0, cur.Name);
            return "\\" + string.Join("\\", parts);
        }

        public StoreEntry ByPath(string path)
        {
            var cur = Entry(RootId);
            foreach (string part in (path ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!cur.IsFolder) return null;
                cur = Child(cur.Id, part);
                if (cur == null) return null;
            }
            return cur;
        }

        public bool IsAncestor(int ancestorId, int id)
        {
            for (var cur = TryEntry(id); cur != null && cur.Id != RootId; cur = TryEntry(cur.ParentId))
                if (cur.ParentId == ancestorId || cur.Id == ancestorId) return true;
            return ancestorId == RootId;
        }

        /// <summary>A name that no sibling holds yet: "Name", then "Name (2)", "Name (3)" ...</summary>
        public string UniqueName(int folderId, string name, int exceptId = 0)
        {
            string candidate = name;
            for (int i = 2; Children(folderId).Any(c => c.Id != exceptId && string.Equals(c.Name, candidate, StringComparison.OrdinalIgnoreCase)); i++)
                candidate = name + " (" + i + ")";
            return candidate;
        }

        /// <summary>The name an entry gets in a folder, by the caller's option: unchanged, made unique, or refused when taken.</summary>
        public string NameFor(int folderId, string name, EntryNameOption option, int exceptId = 0)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(new[] { '\\', '/', '*', '?', '"', '<', '>', '|', ':' }) >= 0)
                throw new ObnevioRepositoryException(9017, "The entry name '" + name + "' is not valid.");
            if (name.Length > 255) throw new ObnevioRepositoryException((int)LfErrorEnum.NAME_TOO_LONG, "The entry name is too long.");
            bool taken = Children(folderId).Any(c => c.Id != exceptId && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            if (!taken) return name;
            if (option.ToString().IndexOf("Rename", StringComparison.OrdinalIgnoreCase) >= 0 || option.ToString().IndexOf("Unique", StringComparison.OrdinalIgnoreCase) >= 0)
                return UniqueName(folderId, name, exceptId);
            throw new ObnevioRepositoryException(9002, "An entry named '" + name + "' already exists in the folder.");
        }

        public StoreEntry Add(StoreEntry e)
        {
            if (e.Id == 0) e.Id = NewId();
            Entries[e.Id] = e;
            if (e.Id >= nextId) nextId = e.Id + 1;
            return e;
        }

        public StorePage NewPage(string text)
        {
            return new StorePage { Id = NewPageId(), Text = text ?? "" };
        }

        public StoreUser User(string name) => Users.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));

        public StoreField Field(string name) => Fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

        public StoreTemplate Template(string name) => Templates.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

        public StoreVolume Volume(string name) => Volumes.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Deep copy of an entry (and, for a folder, of what it holds) into a folder.</summary>
        public StoreEntry CopyEntry(StoreEntry source, int targetFolderId, string name)
        {
            var copy = new StoreEntry
            {
                Name = name, ParentId = targetFolderId, Type = source.Type, Creator = source.Creator, Owner = source.Owner,
                Comment = source.Comment, Template = source.Template, Volume = source.Volume, Edoc = source.Edoc, Mime = source.Mime,
                Extension = source.Extension, TargetId = source.TargetId, GeoObject = source.GeoObject, GeoText = source.GeoText, ClassificationLevel = source.ClassificationLevel,
            };
            foreach (var f in source.Fields) copy.Fields[f.Key] = new List<string>(f.Value);
            foreach (var t in source.Tags) copy.Tags[t.Key] = t.Value;
            foreach (var p in source.Pages) copy.Pages.Add(p.Clone(NewPageId()));
            Add(copy);
            if (source.IsFolder)
                foreach (var child in Children(source.Id).ToList())
                    if (child.Id != copy.Id) CopyEntry(child, copy.Id, child.Name);
            return copy;
        }

        internal static StoreRepository FromSeed(XElement r)
        {
            var repo = new StoreRepository { Name = (string)r.Attribute("name") };
            if (r.Attribute("uuid") != null) repo.Uuid = Guid.Parse((string)r.Attribute("uuid"));
            foreach (var u in r.Elements("user"))
                repo.Users.Add(new StoreUser { Id = (int)u.Attribute("id"), Name = (string)u.Attribute("name"), Password = (string)u.Attribute("password"), IsAdmin = (bool?)u.Attribute("admin") ?? false, FullName = (string)u.Attribute("fullName"),
                    TagIds = ((string)u.Attribute("tags") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList() });
            foreach (var g in r.Elements("group"))
                repo.Users.Add(new StoreUser { Id = (int)g.Attribute("id"), Name = (string)g.Attribute("name"), IsGroup = true, Members = ((string)g.Attribute("members") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList() });
            foreach (var v in r.Elements("volume"))
                repo.Volumes.Add(new StoreVolume { Id = (int)v.Attribute("id"), Name = (string)v.Attribute("name"), IsLogical = (bool?)v.Attribute("logical") ?? true });
            foreach (var f in r.Elements("field"))
                repo.Fields.Add(new StoreField
                {
                    Id = (int)f.Attribute("id"), Name = (string)f.Attribute("name"), Length = (int?)f.Attribute("length") ?? 0,
                    Type = (FieldType)Enum.Parse(typeof(FieldType), (string)f.Attribute("type")),
                    Items = ((string)f.Attribute("items") ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
                });
            foreach (var t in r.Elements("template"))
                repo.Templates.Add(new StoreTemplate { Id = (int)t.Attribute("id"), Name = (string)t.Attribute("name"), Description = (string)t.Attribute("description"), Color = (string)t.Attribute("color"), Fields = ((string)t.Attribute("fields") ?? "").Split('|').ToList() });
            foreach (var x in r.Elements("formLogic"))
            {
                string[] parents = ((string)x.Attribute("parents")).Split('|');
                repo.Template((string)x.Attribute("template")).Rules.Add(new FormLogicRuleInfo
                {
                    FieldId = repo.Field((string)x.Attribute("field")).Id, IsValueRequired = (bool?)x.Attribute("required") ?? false,
                    ParentNames = parents, ParentFields = parents.Select(p => repo.Field(p).Id).ToArray(), Rows = x.Elements("row").Select(row => row.Value.Split('|')).ToList(),
                });
            }
            foreach (var t in r.Elements("tag"))
                repo.Tags.Add(new StoreTag { Id = (int)t.Attribute("id"), Name = (string)t.Attribute("name"), Description = (string)t.Attribute("description"), IsSecure = (bool?)t.Attribute("secure") ?? false });
            foreach (var l in r.Elements("linkType"))
                repo.LinkTypes.Add(new StoreLinkType { Id = (int)l.Attribute("id"), SourceLabel = (string)l.Attribute("source"), TargetLabel = (string)l.Attribute("target"), Description = (string)l.Attribute("description") });
            foreach (var a in r.Elements("auditReason"))
            {
                repo.AuditReasons.Add(Tuple.Create((int)a.Attribute("id"), (string)a.Attribute("text")));
                repo.AuditReasonEvents[(int)a.Attribute("id")] = ((string)a.Attribute("events") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(ev => (Audit.AuditEventType)Enum.Parse(typeof(Audit.AuditEventType), ev.Trim())).ToList();
            }
            foreach (var a in r.Elements("annotationReason"))
                repo.AnnotationReasons.Add(Tuple.Create((int)a.Attribute("id"), (string)a.Attribute("text")));
            foreach (var st in r.Elements("stamp"))
                repo.Stamps.Add(new StoreStamp { Id = (int)st.Attribute("id"), Name = (string)st.Attribute("name"), IsPublic = (bool?)st.Attribute("public") ?? false, Owner = (string)st.Attribute("owner") });
            foreach (var o in r.Elements("option")) repo.Options[(string)o.Attribute("name")] = (string)o.Attribute("value");
            foreach (var e in r.Elements("folder")) repo.SeedEntry(e, RootId);
            return repo;
        }

        void SeedEntry(XElement x, int parentId)
        {
            var e = new StoreEntry
            {
                Id = (int)x.Attribute("id"), Name = (string)x.Attribute("name") ?? "", ParentId = parentId,
                Owner = (string)x.Attribute("owner") ?? "admin", Template = (string)x.Attribute("template"),
                Volume = (string)x.Attribute("volume") ?? (x.Name == "folder" ? TryEntry(parentId)?.Volume : null), Extension = (string)x.Attribute("extension") ?? "", Mime = (string)x.Attribute("mime"),
                TargetId = (int?)x.Attribute("target") ?? 0,
            };
            e.Creator = e.Modifier = e.Owner;
            e.Type = x.Name == "folder" ? EntryType.Folder : x.Name == "shortcut" ? EntryType.Shortcut : EntryType.Document;
            if (x.Attribute("edoc") != null) e.Edoc = System.Text.Encoding.UTF8.GetBytes((string)x.Attribute("edoc"));
            foreach (var f in x.Elements("field")) e.Fields[(string)f.Attribute("name")] = new List<string> { f.Value };
            foreach (string tag in ((string)x.Attribute("tags") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = Tags.First(tt => tt.Name == tag);
                e.Tags[t.Id] = "";
            }
            foreach (var p in x.Elements("page")) e.Pages.Add(NewPage(p.Value.Replace("\r", "")));
            foreach (var n in x.Elements("note"))
                e.Pages[(int)n.Attribute("page") - 1].Annotations.Add(new StoreAnnotation
                {
                    Id = (int)n.Attribute("id"), Type = AnnotationType.StickyNote, Text = (string)n.Attribute("text"), Owner = e.Owner,
                    Created = DateTime.UtcNow, Bounds = new Rectangle((int)n.Attribute("x"), (int)n.Attribute("y"), 200, 100),
                });
            // An attached file holds its text; a bitmap annotation its image (base64).
            foreach (var a in x.Elements().Where(c => c.Name == "attachment" || c.Name == "bitmap"))
                e.Pages[(int)a.Attribute("page") - 1].Annotations.Add(new StoreAnnotation
                {
                    Id = (int)a.Attribute("id"), Type = a.Name == "bitmap" ? AnnotationType.Bitmap : AnnotationType.Attachment, Text = (string)a.Attribute("name"), Mime = (string)a.Attribute("mime"), Owner = e.Owner,
                    Created = DateTime.UtcNow, Data = a.Name == "bitmap" ? Convert.FromBase64String(a.Value) : System.Text.Encoding.UTF8.GetBytes(a.Value),
                });
            Add(e);
            foreach (var child in x.Elements().Where(c => c.Name == "folder" || c.Name == "document" || c.Name == "shortcut"))
                SeedEntry(child, e.Id);
        }
    }

    /// <summary>Page images drawn from the page text, and the word positions on them (the same layout for both).</summary>
    internal static class PageRenderer
    {
        internal const int Width = 850, Height = 1100, Margin = 50, CharWidth = 11, LineHeight = 22, Dpi = 100;

        /// <summary>Each word of the text with its rectangle on the page image, in reading order.</summary>
        internal static List<Tuple<string, Rectangle>> Layout(string text)
        {
            var words = new List<Tuple<string, Rectangle>>();
            int maxChars = (Width - 2 * Margin) / CharWidth, lineNo = 0;
            foreach (string line in (text ?? "").Split('\n'))
            {
                int col = 0;
                foreach (string word in line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (col > 0 && col + word.Length > maxChars) { lineNo++; col = 0; }
                    words.Add(Tuple.Create(word, new Rectangle(Margin + col * CharWidth, Margin + lineNo * LineHeight, word.Length * CharWidth, LineHeight - 4)));
                    col += word.Length + 1;
                }
                lineNo++;
            }
            return words;
        }

        /// <summary>The page image as PNG: the stored image if a caller wrote one, else the text drawn on a white page.</summary>
        internal static byte[] Png(StorePage page)
        {
            if (page.Image != null) return page.Image;
            lock (page)
            {
                if (page.DrawnPng != null && page.DrawnFor == page.Text) return page.DrawnPng;
                page.DrawnPng = Draw(page.Text);
                page.DrawnFor = page.Text;
                return page.DrawnPng;
            }
        }

        static byte[] Draw(string text)
        {
            using (var bmp = new Bitmap(Width, Height))
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font(FontFamily.GenericMonospace, 13f, GraphicsUnit.Pixel))
            {
                bmp.SetResolution(Dpi, Dpi);
                g.Clear(Color.White);
                foreach (var w in Layout(text))
                    g.DrawString(w.Item1, font, Brushes.Black, w.Item2.Location);
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    return ms.ToArray();
                }
            }
        }

        internal static Size SizeOf(StorePage page)
        {
            if (page.Image == null) return new Size(Width, Height);
            try
            {
                using (var ms = new MemoryStream(page.Image))
                using (var img = Image.FromStream(ms)) return img.Size;
            }
            catch (ArgumentException) { return new Size(Width, Height); }
        }
    }
}
