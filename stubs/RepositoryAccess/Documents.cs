// Stands in for the repository client library's documents and pages (Obnevio.RepositoryAccess.DocumentInfo,
// PageInfo, PageSet, PageRange, DocumentStatistics, ObnevioReadStream, the word readers and writers,
// versions and persistent locks). Page images are drawn at run time from the page text (PageRenderer)
// unless a caller wrote an image; electronic files are kept as bytes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Security.Principal;
using Obnevio.RepositoryAccess.Common;

namespace Obnevio.RepositoryAccess
{
    public interface IDocumentContents
    {
        string GetLocalName();
        IEnumerable<PageInfo> GetPageInfos(PageSet pages);
        IDocumentStatistics GetStatistics();
    }

    public interface IDocumentStatistics
    {
        int ImagePageCount { get; }
        int PageCount { get; }
        int TextPageCount { get; }
    }

    public class DocumentStatistics : IDocumentStatistics
    {
        internal DocumentStatistics(IList<StorePage> pages)
        {
            PageCount = pages.Count;
            ImagePageCount = pages.Count;
            TextPageCount = pages.Count(p => p.Text.Length > 0);
        }

        public int ImagePageCount { get; }
        public int PageCount { get; }
        public int TextPageCount { get; }
    }

    public interface IPageInfo
    {
        int ImageDataSize { get; }
        long PageId { get; }
        int PageNumber { get; }
    }

    public partial class DocumentInfo : EntryInfo, IDocumentContents
    {
        internal DocumentInfo(Session session, StoreEntry e) : base(session, e) { }

        /// <summary>A new document; Create puts it into the repository.</summary>
        public DocumentInfo(Session session) : base(session, new StoreEntry { Type = EntryType.Document }) { }

        public void Create(FolderInfo folder, string name, string volumeName, EntryNameOption option)
        {
            lock (RepositoryStore.Sync)
            {
                if (!IsNew) throw new InvalidOperationException("The document exists already.");
                if (!string.IsNullOrEmpty(volumeName) && Store.Volume(volumeName) == null)
                    throw new ObnevioRepositoryException(9001, "Volume '" + volumeName + "' not found.");
                E.Name = Store.NameFor(folder.Id, name, option);
                E.ParentId = folder.Id;
                E.Volume = string.IsNullOrEmpty(volumeName) ? Store.Volumes.First().Name : Store.Volume(volumeName).Name;
                E.Creator = E.Owner = E.Modifier = Session.UserName;
                Store.Add(E);
            }
        }

        public void Create(EntryInfo folder, string name, string volumeName, EntryNameOption option) =>
            Create((FolderInfo)folder, name, volumeName, option);

        public string GetLocalName() => Name;

        // pages
        public int PageCount => Read(() => E.Pages.Count);
        public PageSet AllPages => Read(() => new PageSet(Enumerable.Range(1, E.Pages.Count).ToList()));

        public PageInfo GetPageInfo(int pageNumber) => Read(() =>
        {
            if (pageNumber < 1 || pageNumber > E.Pages.Count) throw new ObnevioRepositoryException(9001, "Page " + pageNumber + " does not exist.");
            return new PageInfo(this, E.Pages[pageNumber - 1]);
        });

        public IEnumerable<IPageInfo> GetPageInfos() => Read(() => E.Pages.Select(p => (IPageInfo)new PageInfo(this, p)).ToList());

        public IEnumerable<PageInfo> GetPageInfos(PageSet pages) => Read(() =>
            pages.Numbers.Where(n => n >= 1 && n <= E.Pages.Count).Select(n => new PageInfo(this, E.Pages[n - 1])).ToList());

        public DocumentStatistics GetStatistics() => Read(() => new DocumentStatistics(E.Pages));
        IDocumentStatistics IDocumentContents.GetStatistics() => GetStatistics();

        /// <summary>Inserts an empty page before the given page number (PageCount + 1 appends).</summary>
        public PageInfo InsertPage(int pageNumber)
        {
            PageInfo info = null;
            Change(() =>
            {
                int index = Math.Max(0, Math.Min(pageNumber - 1, E.Pages.Count));
                var page = Store.NewPage("");
                E.Pages.Insert(index, page);
                info = new PageInfo(this, page);
            });
            return info;
        }

        public void DeletePages(PageSet pages) => Change(() =>
        {
            var remove = pages.Numbers.Where(n => n >= 1 && n <= E.Pages.Count).Select(n => E.Pages[n - 1]).ToList();
            E.Pages.RemoveAll(remove.Contains);
        });

        public void DeletePages(PageRange range) => DeletePages(new PageSet(range));

        public void DeletePages(object pages) => DeletePages(pages as PageSet ?? new PageSet(pages as PageRange ?? new PageRange(Convert.ToString(pages))));

        /// <summary>Moves the pages to another document (or within this one), before page destPageNumber there.</summary>
        public void MovePagesTo(PageSet pages, DocumentInfo target, int destPageNumber)
        {
            Change(() =>
            {
                var moving = pages.Numbers.Where(n => n >= 1 && n <= E.Pages.Count).Select(n => E.Pages[n - 1]).ToList();
                int index = destPageNumber - 1 - (target.Id == Id ? pages.Numbers.Count(n => n < destPageNumber) : 0);
                E.Pages.RemoveAll(moving.Contains);
                index = Math.Max(0, Math.Min(index, target.E.Pages.Count));
                target.E.Pages.InsertRange(index, moving);
                target.E.Modified = DateTime.UtcNow;
            });
        }

        // electronic file
        public bool IsElectronicDocument => E.Edoc != null;
        public long ElecDocumentSize => E.EdocSize;
        public DateTime ElecDocumentLastModifiedUtc => E.Modified;
        public string Extension { get => E.Extension; set => E.Extension = value ?? ""; }
        public string MimeType { get => E.Mime ?? ""; set => E.Mime = value; }
        public string Language { get; set; } = "en";

        public ObnevioReadStream ReadEdoc(out string mimeType)
        {
            byte[] data; string mime;
            lock (RepositoryStore.Sync) { data = E.Edoc; mime = E.Mime; }
            // Without an electronic file the stream is empty (callers read it before they ask IsElectronicDocument).
            mimeType = mime;
            return new ObnevioReadStream(data ?? new byte[0]);
        }

        /// <summary>A stream that becomes the document's electronic file when it is closed.</summary>
        public Stream WriteEdoc(string mimeType, long length)
        {
            CheckWritable();
            return new StoreWriteStream(bytes => Change(() => { E.Edoc = bytes; E.Mime = mimeType; }));
        }

        void CheckWritable()
        {
            if (IsNew) throw new InvalidOperationException("The document has not been created.");
        }

        // check-out, versions
        public bool IsCheckedOut => E.CheckedOutBy != null;
        public SecurityIdentifier CheckedOutBy => Read(() => E.CheckedOutBy == null ? null : new SecurityIdentifier(Store.User(E.CheckedOutBy).Sid));

        /// <summary>The session lock on the document: who holds it (their session) and its kind; null when unlocked.</summary>
        public EntryLock EntryLock => Read(() => E.LockedBy == null ? null : new EntryLock(E.LockSession, E.Lock));

        /// <summary>The latest kept version, or the document as it is now when it has none.</summary>
        public DocumentVersion GetLatestVersion() => Read(() =>
            new DocumentVersion(this, E.Versions.LastOrDefault() ?? Snapshot(0, "")));
        public bool IsUnderVersionControl => E.UnderVersionControl;
        public int CurrentVersion => Read(() => E.Versions.Count == 0 ? 0 : E.Versions.Max(v => v.Number));
        public bool IsPersistentlyLocked => E.LockedBy != null && E.Lock == LockType.PersistentLock;
        public PersistentLock PersistentLock => Read(() => E.LockedBy != null && E.Lock == LockType.PersistentLock ? new PersistentLock(this) : null);

        public void PutUnderVersionControl() => Change(() =>
        {
            if (E.UnderVersionControl) return;
            E.UnderVersionControl = true;
            E.Versions.Add(Snapshot(1, E.Comment));
        });

        internal StoreVersion Snapshot(int number, string comment) => new StoreVersion
        {
            Number = number, Comment = comment ?? "", Creator = Session.UserName, Created = DateTime.UtcNow,
            Pages = E.Pages.Select(p => p.Clone(p.Id)).ToList(), Edoc = E.Edoc, Mime = E.Mime, Extension = E.Extension, Template = E.Template,
            Fields = E.Fields.ToDictionary(f => f.Key, f => new List<string>(f.Value), StringComparer.OrdinalIgnoreCase),
        };

        public void CheckOut() => Change(() =>
        {
            if (E.CheckedOutBy != null) throw new ObnevioRepositoryException(9031, "The document is checked out to " + E.CheckedOutBy + ".");
            if (!E.UnderVersionControl) { E.UnderVersionControl = true; E.Versions.Add(Snapshot(1, "Initial version")); }
            E.CheckedOutBy = Session.UserName;
        });

        public void CheckIn() => CheckIn(CheckInOptions.None);

        /// <summary>
        /// Keeps the document as it is now as a new version (its comment is the document's comment) and ends the
        /// check-out, unless KeepCheckedOut.
        /// </summary>
        public void CheckIn(CheckInOptions options) => Change(() =>
        {
            if (!string.Equals(E.CheckedOutBy, Session.UserName, StringComparison.OrdinalIgnoreCase))
                throw new ObnevioRepositoryException(9032, "The document is not checked out to you.");
            E.Versions.Add(Snapshot(E.Versions.Count == 0 ? 1 : E.Versions.Max(v => v.Number) + 1, E.Comment));
            if (!options.HasFlag(CheckInOptions.KeepCheckedOut)) E.CheckedOutBy = null;
        });

        public void UndoCheckOut() => Change(() =>
        {
            var last = E.Versions.LastOrDefault();
            if (last != null) { E.Pages = last.Pages.Select(p => p.Clone(p.Id)).ToList(); E.Edoc = last.Edoc; E.Mime = last.Mime; }
            E.CheckedOutBy = null;
        });

        /// <summary>Makes the given version the current content (as a new version).</summary>
        public void Revert(int version) => Change(() =>
        {
            var v = E.Versions.FirstOrDefault(x => x.Number == version) ?? throw new ObnevioRepositoryException(9001, "Version " + version + " does not exist.");
            E.Pages = v.Pages.Select(p => p.Clone(p.Id)).ToList(); E.Edoc = v.Edoc; E.Mime = v.Mime; E.Extension = v.Extension; E.Template = v.Template;
            E.Fields = v.Fields.ToDictionary(f => f.Key, f => new List<string>(f.Value), StringComparer.OrdinalIgnoreCase);
            E.Versions.Add(Snapshot(E.Versions.Max(x => x.Number) + 1, "Reverted to version " + version));
        });

        public VersionHistory GetVersionHistory() => Read(() => new VersionHistory(E.Versions.Select(v => new DocumentVersion(this, v))));

        public DocumentDifferenceReport GetVersionDifferences(int version1, int version2) => Read(() =>
        {
            var a = E.Versions.First(v => v.Number == version1);
            var b = E.Versions.First(v => v.Number == version2);
            return DocumentDifferenceReport.Compare(a, b);
        });

        public PersistentLock LockPersistently(string comment, LockExtent extent)
        {
            Change(() => { E.LockedBy = Session.UserName; E.Lock = LockType.PersistentLock; E.LockComment = comment ?? ""; E.LockTime = DateTime.UtcNow; });
            return new PersistentLock(this);
        }

        public void Index() { }

        public DocumentStatistics Statistics => GetStatistics();

        public override void Save()
        {
            CheckWritable();
            base.Save();
        }
    }

    /// <summary>A page of a document. Its image, text and word locations are its parts.</summary>
    public partial class PageInfo : ObnevioObject, IPageInfo
    {
        internal readonly DocumentInfo Document;
        internal readonly StorePage P;
        // The pages it is numbered among: the document's, or those of one of its versions.
        private readonly List<StorePage> numberedAmong;

        internal PageInfo(DocumentInfo document, StorePage page, List<StorePage> numberedAmong = null)
        {
            Document = document;
            Session = document.Session;
            P = page;
            this.numberedAmong = numberedAmong;
        }

        public int EntryId => Document.Id;
        public long PageId => P.Id;
        public int PageNumber => EntryInfo.Read(() => (numberedAmong ?? Document.E.Pages).IndexOf(P) + 1);
        public int Version => 0;
        public int Flags => 0;
        public bool HasImage => true;
        public bool HasText => P.Text.Length > 0;
        public bool HasThumbnail => true;
        public bool HasWordLocations => P.Text.Length > 0 || P.Locations != null;
        public bool IsModified => false;
        public bool IsNew => false;
        public bool IsReadOnly => false;
        public string Language => "en";
        public string ImageETag => P.Id + "-" + (P.Image?.Length ?? P.Text.GetHashCode());
        public int ImageWidth => PageRenderer.SizeOf(P).Width;
        public int ImageHeight => PageRenderer.SizeOf(P).Height;
        public int ImageXResolution => PageRenderer.Dpi;
        public int ImageYResolution => PageRenderer.Dpi;
        public int ImageDepth => 24;
        public int ImageDataSize => PageRenderer.Png(P).Length;
        public int TextDataSize => Encoding.UTF8.GetByteCount(P.Text);
        public int ThumbnailDataSize => ImageDataSize;
        public int LocationsDataSize => PageRenderer.Layout(P.Text).Count * 8;
        public PageRotation ImageRotation => (PageRotation)P.Rotation;
        public int ImageRotationAngle { get => P.Rotation; set => Document.Change(() => P.Rotation = ((value % 360) + 360) % 360); }
        public string ImageFilePath => null;
        public string TextFilePath => null;
        public string LocationFilePath => null;

        /// <summary>The page image (PNG unless a caller wrote another format); the other parts as their bytes.</summary>
        public ObnevioReadStream ReadPagePart(PagePart part, LocationDataFormat format)
        {
            switch (part)
            {
                case PagePart.Location:
                    return new ObnevioReadStream(LocationBytes());
                default:
                    return new ObnevioReadStream(PageRenderer.Png(P));
            }
        }

        public ObnevioReadStream ReadThumbnailPagePart() => new ObnevioReadStream(PageRenderer.Png(P));

        public TextReader ReadTextPagePart() => new StringReader(P.Text);

        public WordsReader ReadTextPagePartAsWords() => new WordsReader(PageRenderer.Layout(P.Text).Select(w => w.Item1));

        public WordLocationsReader ReadLocationsPagePart() => new WordLocationsReader(Rectangles());

        List<LfRectangle> Rectangles()
        {
            if (P.Locations != null)
            {
                var list = new List<LfRectangle>();
                for (int i = 0; i + 8 <= P.Locations.Length; i += 8)
                    list.Add(LfRectangle.FromLTRB(BitConverter.ToInt16(P.Locations, i), BitConverter.ToInt16(P.Locations, i + 2), BitConverter.ToInt16(P.Locations, i + 4), BitConverter.ToInt16(P.Locations, i + 6)));
                return list;
            }
            return PageRenderer.Layout(P.Text).Select(w => LfRectangle.FromLTRB(w.Item2.Left, w.Item2.Top, w.Item2.Right, w.Item2.Bottom)).ToList();
        }

        byte[] LocationBytes()
        {
            var ms = new MemoryStream();
            foreach (var r in Rectangles())
                foreach (int v in new[] { r.Left, r.Top, r.Right, r.Bottom }) ms.Write(BitConverter.GetBytes((short)v), 0, 2);
            return ms.ToArray();
        }

        /// <summary>A stream whose bytes become the page part (image or word locations) when it is closed.</summary>
        public Stream WritePagePart(PagePart part, int length) => new StoreWriteStream(bytes => Document.Change(() =>
        {
            if (part == PagePart.Location) P.Locations = bytes; else P.Image = bytes;
        }));

        public void ClearPagePart(PagePart part) => Document.Change(() =>
        {
            if (part == PagePart.Location) P.Locations = null; else P.Image = null;
        });

        public TextWriter WriteTextPagePart() => new StoreTextWriter(text => WriteTextPagePart(text));

        public void WriteTextPagePart(string text) => Document.Change(() => P.Text = (text ?? "").Replace("\r", ""));

        public WordLocationsWriter WriteLocationsPagePart(int length) => new WordLocationsWriter(bytes => Document.Change(() => P.Locations = bytes));

        public override void Save() => Document.Change(() => { });
    }

    /// <summary>A set of page numbers (1-based).</summary>
    public partial class PageSet
    {
        internal readonly List<int> Numbers;
        public PageSet(List<int> pages) { Numbers = pages.Distinct().OrderBy(n => n).ToList(); }
        public PageSet(int[] pages) : this(pages.ToList()) { }
        public PageSet(PageRange range) : this(range.Numbers) { }
        public override string ToString() => string.Join(",", Numbers);
    }

    /// <summary>Page numbers written as "1-3,5", or from first to last.</summary>
    public partial class PageRange
    {
        internal readonly List<int> Numbers = new List<int>();

        public PageRange(int first, int last)
        {
            for (int n = first; n <= last; n++) Numbers.Add(n);
        }

        public PageRange(string range)
        {
            foreach (string part in (range ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] ends = part.Split('-');
                int first = int.Parse(ends[0].Trim()), last = ends.Length > 1 ? int.Parse(ends[1].Trim()) : first;
                for (int n = first; n <= last; n++) Numbers.Add(n);
            }
        }

        public override string ToString() => string.Join(",", Numbers);
    }

    /// <summary>A read-only stream over stored bytes, with their checksum.</summary>
    public partial class ObnevioReadStream : MemoryStream
    {
        internal ObnevioReadStream(byte[] data) : base(data, false)
        {
            using (var md5 = MD5.Create()) StoredChecksum = ComputedChecksum = BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "");
        }

        public string ComputedChecksum { get; }
        public string StoredChecksum { get; }
    }

    /// <summary>A memory stream that hands its bytes to the store when it is closed.</summary>
    internal class StoreWriteStream : MemoryStream
    {
        readonly Action<byte[]> commit;
        bool done;
        internal StoreWriteStream(Action<byte[]> commit) { this.commit = commit; }

        protected override void Dispose(bool disposing)
        {
            if (!done) { done = true; commit(ToArray()); }
            base.Dispose(disposing);
        }
    }

    internal class StoreTextWriter : StringWriter
    {
        readonly Action<string> commit;
        bool done;
        internal StoreTextWriter(Action<string> commit) { this.commit = commit; }

        protected override void Dispose(bool disposing)
        {
            if (!done) { done = true; commit(ToString()); }
            base.Dispose(disposing);
        }
    }

    /// <summary>A word of the page text.</summary>
    public partial class PageTextWord
    {
        internal PageTextWord(string text) { Text = text; }
        public string Text { get; }
        public override string ToString() => Text;
    }

    /// <summary>Reads the words of a page text in order.</summary>
    public partial class WordsReader : IDisposable
    {
        readonly Queue<string> words;
        internal WordsReader(IEnumerable<string> words) { this.words = new Queue<string>(words); }
        public bool EndOfStream => words.Count == 0;
        public PageTextWord Read() => new PageTextWord(words.Dequeue());
        public void Dispose() { }
    }

    /// <summary>Reads the word rectangles of a page in order (the same order as the words).</summary>
    public partial class WordLocationsReader : IDisposable
    {
        readonly Queue<LfRectangle> rects;
        internal WordLocationsReader(IEnumerable<LfRectangle> rects) { this.rects = new Queue<LfRectangle>(rects); }
        public bool EndOfStream => rects.Count == 0;
        public LfRectangle Read() => rects.Dequeue();
        public void Dispose() { }
    }

    /// <summary>Writes word rectangles of a page; Close stores them.</summary>
    public partial class WordLocationsWriter
    {
        readonly Action<byte[]> commit;
        readonly MemoryStream ms = new MemoryStream();
        internal WordLocationsWriter(Action<byte[]> commit) { this.commit = commit; }

        public void Write(LfRectangle[] rects, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
                foreach (int v in new[] { rects[i].Left, rects[i].Top, rects[i].Right, rects[i].Bottom }) ms.Write(BitConverter.GetBytes((short)v), 0, 2);
        }

        public void Close() => commit(ms.ToArray());
    }

    /// <summary>A lock on a document that lasts until it is deleted.</summary>
    public partial class PersistentLock
    {
        readonly DocumentInfo doc;
        internal PersistentLock(DocumentInfo doc) { this.doc = doc; }
        public string Comment { get => doc.E.LockComment; set => doc.E.LockComment = value; }
        public DateTime CreationTimestamp => doc.E.LockTime;
        public string LockToken => doc.Id + "-" + doc.E.LockTime.Ticks;
        public SecurityIdentifier Owner => EntryInfo.Read(() => doc.E.LockedBy == null ? null : new SecurityIdentifier(doc.Store.User(doc.E.LockedBy).Sid));
        public void Delete() => doc.Unlock();
        public void Refresh(bool reload) { }
        public void Save() { }
    }

    /// <summary>A session lock on an entry.</summary>
    public partial class EntryLock
    {
        internal EntryLock(Session session, LockType type) { Session = session; Type = type; }
        public Session Session { get; }
        public LockType Type { get; }
    }

    [Flags]
    public enum CheckInOptions
    {
        None = 0, CheckInProceed = 1, KeepCheckedOut = 2,
    }

    /// <summary>The versions of a document, oldest first.</summary>
    public partial class VersionHistory : IEnumerable<DocumentVersion>
    {
        readonly List<DocumentVersion> versions;
        internal VersionHistory(IEnumerable<DocumentVersion> versions) { this.versions = versions.ToList(); }
        public int Count => versions.Count;
        public IDocumentVersion this[int index] => versions[index];
        public DocumentVersion Last() => versions.Last();
        public void Reset() { }
        public IEnumerator<DocumentVersion> GetEnumerator() => versions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IDocumentVersion
    {
        string Comment { get; set; }
        void AddLabel(string label, object failOnConflict);
        void ClearLabels();
        void Delete();
        void Delete(string comment);
        byte[] GetManifest();
        void Save();
    }

    /// <summary>One kept version of a document.</summary>
    public partial class DocumentVersion : IDocumentContents, IDocumentVersion
    {
        readonly DocumentInfo doc;
        internal readonly StoreVersion V;
        internal DocumentVersion(DocumentInfo doc, StoreVersion v) { this.doc = doc; V = v; }

        public Session Session => doc.Session;
        public int Version => V.Number;
        public string Comment { get => V.Comment; set => V.Comment = value; }
        public DateTime CreateDate => V.Created;
        public string Creator => V.Creator;
        public object CreatorSid => EntryInfo.Read(() => doc.Store.User(V.Creator)?.Sid);
        public long ElecDocumentSize => V.Edoc?.LongLength ?? 0;
        public string Extension => V.Extension;
        public string MimeType => V.Mime;
        public string TemplateName => V.Template;
        public bool IsExpunged => false;
        public ICollection<string> Labels => V.Labels;
        public ICollection<string> SignerSubjects { get; } = new List<string>();
        public DocumentDifferenceReport ChangeReport => EntryInfo.Read(() =>
        {
            int i = doc.E.Versions.IndexOf(V);
            return i <= 0 ? new DocumentDifferenceReport() : DocumentDifferenceReport.Compare(doc.E.Versions[i - 1], V);
        });

        public string GetLocalName() => doc.Name;
        public PageInfo GetPageInfo(int pageNumber) => new PageInfo(doc, V.Pages[pageNumber - 1], V.Pages);
        public IEnumerable<PageInfo> GetPageInfos() => V.Pages.Select(p => new PageInfo(doc, p, V.Pages)).ToList();
        public IEnumerable<PageInfo> GetPageInfos(PageSet pages) => pages.Numbers.Where(n => n >= 1 && n <= V.Pages.Count).Select(n => new PageInfo(doc, V.Pages[n - 1], V.Pages)).ToList();
        public DocumentStatistics GetStatistics() => new DocumentStatistics(V.Pages);
        IDocumentStatistics IDocumentContents.GetStatistics() => GetStatistics();
        public FieldValueCollection GetFieldValues() => EntryInfo.Read(() => new FieldValueCollection(V.Fields, doc.Store) { TemplateName = V.Template });

        public ObnevioReadStream ReadEdoc(out string mimeType)
        {
            mimeType = V.Mime;
            return new ObnevioReadStream(V.Edoc ?? new byte[0]);
        }

        public void AddLabel(string label, object failOnConflict) { lock (RepositoryStore.Sync) if (!V.Labels.Contains(label)) V.Labels.Add(label); }
        public void RemoveLabel(string label) { lock (RepositoryStore.Sync) V.Labels.Remove(label); }
        public void ClearLabels() { lock (RepositoryStore.Sync) V.Labels.Clear(); }
        public void Delete() => doc.Change(() => doc.E.Versions.Remove(V));
        public void Delete(string comment) => Delete();
        public void Save() { }
    }

    /// <summary>What changed between two versions of a document.</summary>
    public partial class DocumentDifferenceReport
    {
        internal static DocumentDifferenceReport Compare(StoreVersion a, StoreVersion b)
        {
            var r = new DocumentDifferenceReport
            {
                PagesAdded = b.Pages.Count(p => a.Pages.All(x => x.Id != p.Id)),
                PagesDeleted = a.Pages.Count(p => b.Pages.All(x => x.Id != p.Id)),
                TextPageChangedCount = b.Pages.Count(p => a.Pages.Any(x => x.Id == p.Id && x.Text != p.Text)),
                ImagePageChangedCount = b.Pages.Count(p => a.Pages.Any(x => x.Id == p.Id && !ReferenceEquals(x.Image, p.Image))),
                AnnotationAddedCount = b.Pages.Sum(p => p.Annotations.Count(n => a.Pages.Where(x => x.Id == p.Id).SelectMany(x => x.Annotations).All(o => o.Id != n.Id))),
                AnnotationDeletedCount = a.Pages.Sum(p => p.Annotations.Count(o => b.Pages.Where(x => x.Id == p.Id).SelectMany(x => x.Annotations).All(n => n.Id != o.Id))),
                EdocChanged = !ReferenceEquals(a.Edoc, b.Edoc),
                TemplateChanged = a.Template != b.Template,
                FieldAddedCount = b.Fields.Keys.Count(k => !a.Fields.ContainsKey(k)),
                FieldDeletedCount = a.Fields.Keys.Count(k => !b.Fields.ContainsKey(k)),
                FieldChangedCount = b.Fields.Count(f => a.Fields.ContainsKey(f.Key) && !a.Fields[f.Key].SequenceEqual(f.Value)),
            };
            return r;
        }
    }
}
