// Stands in for the repository client library's entries (Obnevio.RepositoryAccess.ObnevioObject, EntryInfo,
// FolderInfo, DocumentInfo, ShortcutInfo and the static helpers Entry, Folder, Document, EntryPath): each
// object reads and changes one entry of the in-process RepositoryStore through its session.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace Obnevio.RepositoryAccess
{
    /// <summary>Something the repository stores for a session (an entry or a page).</summary>
    public abstract partial class ObnevioObject : IDisposable
    {
        public Session Session { get; protected set; }

        internal StoreRepository Store => Session.Store;

        /// <summary>Writes the object's pending changes to the repository.</summary>
        public virtual void Save() { }

        public virtual void Dispose() { }
    }

    public partial class EntryInfo : ObnevioObject
    {
        internal StoreEntry E;
        /// <summary>Set for a new entry that Create has not put into the repository yet.</summary>
        internal bool IsNew => E.Id == 0;

        internal EntryInfo(Session session, StoreEntry entry)
        {
            Session = session;
            E = entry;
        }

        /// <summary>The right object for an entry of the store: FolderInfo, DocumentInfo or ShortcutInfo.</summary>
        internal static EntryInfo Wrap(Session session, StoreEntry e)
        {
            if (e.IsFolder) return new FolderInfo(session, e);
            if (e.Type == EntryType.Shortcut) return new ShortcutInfo(session, e);
            return new DocumentInfo(session, e);
        }

        internal static T Read<T>(Func<T> read)
        {
            lock (RepositoryStore.Sync) return read();
        }

        internal void Change(Action change, [System.Runtime.CompilerServices.CallerMemberName] string call = null)
        {
            MethodTracer.Trace(call + " entry " + E.Id + " by " + Session.UserName);
            lock (RepositoryStore.Sync)
            {
                CheckNotLockedByOther();
                change();
                E.Modified = DateTime.UtcNow;
                E.Modifier = Session.UserName ?? E.Modifier;
            }
        }

        void CheckNotLockedByOther()
        {
            if (E.LockedBy != null && !string.Equals(E.LockedBy, Session.UserName, StringComparison.OrdinalIgnoreCase))
                throw new ObnevioRepositoryException(9030, "The entry is locked by " + E.LockedBy + ".");
        }

        public int Id => E.Id;
        /// <summary>The name; a new name for an existing entry takes effect on Save (it must be free in the folder).</summary>
        public string Name
        {
            get => pendingName ?? E.Name;
            set { if (IsNew) E.Name = value; else pendingName = value; }
        }
        string pendingName;
        public string Path => Read(() => Store.PathOf(E));
        public EntryType EntryType => E.Type;
        public DateTime CreationTime => E.Created;
        public DateTime LastModifiedTime => E.Modified;
        public string Creator => E.Creator;
        public string Owner => E.Owner;
        public SecurityIdentifier OwnerSid => Read(() => { var u = Store.User(E.Owner); return u == null ? null : new SecurityIdentifier(u.Sid); });
        public string Comment { get => E.Comment; set => E.Comment = value; }
        public string ETag => E.Modified.Ticks.ToString();
        public Guid Uuid => E.Uuid;
        public bool IsConnected => Session != null && Session.IsConnected;
        public bool IsIndexed => true;
        public bool IsLocked => E.LockedBy != null;
        public string TemplateName => E.Template ?? "";
        public string VolumeName { get => E.Volume; set => E.Volume = value; }
        public int ClassificationLevel { get => E.ClassificationLevel; set => E.ClassificationLevel = value; }
        public int ParentId => E.ParentId;

        public EntryRights GetEffectiveRights() => Session.RightsOn(E);

        /// <summary>The folder that holds the entry; the root's parent is the root itself (its parent id is its own).</summary>
        public FolderInfo GetParentFolder() => Read(() => new FolderInfo(Session, Store.Entry(E.ParentId)));

        public void Refresh(bool reload) { }
        public void Refresh() { }

        public override void Save()
        {
            if (IsNew) throw new InvalidOperationException("The entry has not been created.");
            if (pendingName != null && pendingName != E.Name) Rename(pendingName, EntryNameOption.None);
            else Change(() => { });
            pendingName = null;
        }

        /// <summary>Copies the entry to that path (its folder and the copy's name, as EntryPath.Make gives); returns the copy's id.</summary>
        public int CopyTo(string path, EntryNameOption option)
        {
            lock (RepositoryStore.Sync)
            {
                string folderPath = path.Substring(0, Math.Max(0, path.TrimEnd('\\').LastIndexOf('\\')));
                var target = Store.ByPath(folderPath);
                if (target == null || !target.IsFolder) throw new ObnevioRepositoryException(9001, "Folder '" + folderPath + "' not found.");
                return CopyInto(target, path.TrimEnd('\\').Substring(folderPath.Length).TrimStart('\\'), option);
            }
        }

        public int CopyTo(FolderInfo folder, EntryNameOption option)
        {
            lock (RepositoryStore.Sync) return CopyInto(folder.E, E.Name, option);
        }

        int CopyInto(StoreEntry folder, string name, EntryNameOption option)
        {
            if (E.IsFolder && (folder.Id == E.Id || Store.IsAncestor(E.Id, folder.Id) && folder.Id != StoreRepository.RootId))
                throw new ObnevioRepositoryException(9018, "A folder cannot be copied into itself.");
            return Store.CopyEntry(E, folder.Id, Store.NameFor(folder.Id, name, option)).Id;
        }

        public LongOperation CopyToAsync(string folderPath, EntryNameOption option, out int newId)
        {
            newId = CopyTo(folderPath, option);
            return LongOperation.Done();
        }

        public void MoveTo(FolderInfo folder, EntryNameOption option) => MoveTo(folder, E.Name, option);

        public void MoveTo(FolderInfo folder, string newName, EntryNameOption option)
        {
            Change(() =>
            {
                if (E.Id == StoreRepository.RootId) throw new ObnevioRepositoryException(9018, "The root folder cannot be moved.");
                if (E.IsFolder && (folder.Id == E.Id || IsBelow(folder.Id, E.Id)))
                    throw new ObnevioRepositoryException(9018, "A folder cannot be moved into itself.");
                E.Name = Store.NameFor(folder.Id, newName, option, E.Id);
                E.ParentId = folder.Id;
            });
        }

        bool IsBelow(int id, int ancestorId)
        {
            for (var cur = Store.TryEntry(id); cur != null && cur.Id != StoreRepository.RootId; cur = Store.TryEntry(cur.ParentId))
                if (cur.ParentId == ancestorId) return true;
            return false;
        }

        /// <summary>Renames the entry in its folder (the name must be free there).</summary>
        internal void Rename(string newName, EntryNameOption option)
        {
            Change(() => E.Name = Store.NameFor(E.ParentId, newName, option, E.Id));
        }

        /// <summary>Moves the entry (and what a folder holds) to the recycle bin.</summary>
        public void Delete()
        {
            Change(() =>
            {
                if (E.Id == StoreRepository.RootId) throw new ObnevioRepositoryException(9018, "The root folder cannot be deleted.");
                E.DeletedPath = Store.PathOf(E);
                E.Deleted = true;
                E.DeletedTime = DateTime.UtcNow;
                E.DeletedBy = Session.UserName;
            });
        }

        // locks: a lock is held by the user until that user unlocks it
        public void Lock(LockType type)
        {
            Change(() => { E.LockedBy = Session.UserName; E.LockSession = Session; E.Lock = type; E.LockTime = DateTime.UtcNow; });
        }

        public void Lock(LockType type, object timeout, object comment, LockExtent extent) => Lock(type);
        public void LockWithCheck(LockType type) => Lock(type);
        public void LockWithCheck(LockType type, LockExtent extent) => Lock(type);
        public void LockWithCheck(LockType type, object timeout, object comment, LockExtent extent) => Lock(type);

        public void Unlock()
        {
            Change(() => { E.LockedBy = null; });
        }

        // metadata
        public void SetTemplate(string name)
        {
            Change(() =>
            {
                if (!string.IsNullOrEmpty(name) && Store.Template(name) == null) throw new ObnevioRepositoryException(9001, "Template '" + name + "' not found.");
                E.Template = string.IsNullOrEmpty(name) ? null : Store.Template(name).Name;
            });
        }

        public void RemoveTemplate() => Change(() => E.Template = null);

        public FieldValueCollection GetFieldValues() => Read(() => new FieldValueCollection(E.Fields, Store) { TemplateName = E.Template });

        /// <summary>The entry's field values become these: a field left out of them is cleared. Values that do not fit their
        /// fields are refused (nothing is stored) and kept for GetBadFieldValues.</summary>
        public void SetFieldValues(FieldValueCollection values)
        {
            Change(() =>
            {
                foreach (var f in values.Values)
                    if (Store.Field(f.Key) == null) throw new ObnevioRepositoryException(9001, "Field '" + f.Key + "' not found.");
                refused = values.Values.Where(f => f.Value.Any(v => !string.IsNullOrEmpty(v) && !FieldValueCollection.Fits(Store.Field(f.Key), v))).ToList();
                if (refused.Count > 0) throw new ObnevioRepositoryException(9042, "Field values do not fit their fields.");
                E.Fields.Clear();
                foreach (var f in values.Values.Where(f => f.Value.Any(v => !string.IsNullOrEmpty(v))))
                    E.Fields[Store.Field(f.Key).Name] = new List<string>(f.Value);
            });
        }
        List<KeyValuePair<string, List<string>>> refused = new List<KeyValuePair<string, List<string>>>();

        /// <summary>Values that do not fit their field's type: stored ones and those the last SetFieldValues refused.</summary>
        public ReadOnlyCollection<BadFieldValue> GetBadFieldValues() => Read(() =>
            E.Fields.Concat(refused).Where(f => Store.Field(f.Key) != null && f.Value.Any(v => !FieldValueCollection.Fits(Store.Field(f.Key), v)))
                .Select(f => new BadFieldValue { FieldName = f.Key }).ToList().AsReadOnly());

        public EntryTagCollection GetAssignedTags() => Read(() => new EntryTagCollection(E.Tags.Select(t => new EntryTag(Store.Tags.First(x => x.Id == t.Key), t.Value))));

        public void AssignTag(TagInfo tag, string comment) => Change(() => E.Tags[tag.Id] = comment ?? "");

        public void UnassignTag(int tagId) => Change(() => E.Tags.Remove(tagId));

        public EntryLinkCollection GetEntryLinks() => Read(() => new EntryLinkCollection(Session, Store.Links.Where(l => l.SourceId == E.Id || l.TargetId == E.Id).ToList()));

        public void RemoveLinkTo(int targetId, int linkTypeId) =>
            Change(() => Store.Links.RemoveAll(l => l.SourceId == E.Id && l.TargetId == targetId && l.TypeId == linkTypeId));

        public void SetGeographyData(EntryGeography geography) => Change(() => { E.GeoObject = geography?.GeoObject; E.GeoText = geography?.Text; });

        public override string ToString() => Name;
    }

    public partial class FolderInfo : EntryInfo
    {
        internal FolderInfo(Session session, StoreEntry e) : base(session, e) { }

        /// <summary>A new folder; Create puts it into the repository.</summary>
        public FolderInfo(Session session) : base(session, new StoreEntry { Type = EntryType.Folder }) { }

        public bool AutoVersionChildren { get => E.AutoVersionChildren; set => E.AutoVersionChildren = value; }
        public bool IsRecordFolder => E.Type == EntryType.RecordSeries;

        public void Create(FolderInfo parentFolder, string name, EntryNameOption option) => Create(parentFolder, name, null, option);

        public void Create(FolderInfo parentFolder, string name, string volumeName, EntryNameOption option)
        {
            lock (RepositoryStore.Sync)
            {
                if (!IsNew) throw new InvalidOperationException("The folder exists already.");
                E.Name = Store.NameFor(parentFolder.Id, name, option);
                E.ParentId = parentFolder.Id;
                E.Volume = string.IsNullOrEmpty(volumeName) ? parentFolder.VolumeName : volumeName;
                E.Creator = E.Owner = E.Modifier = Session.UserName;
                Store.Add(E);
            }
        }

        public string GetNameSuggestionForChild(string name) => Read(() => Store.UniqueName(Id, name));

        public FolderListing OpenFolderListing(EntryListingSettings settings) => OpenFolderListing(settings, 100);

        /// <summary>The entries this folder holds, filtered, sorted and with the columns the settings ask for.</summary>
        public FolderListing OpenFolderListing(EntryListingSettings settings, int pageSize)
        {
            var listing = new FolderListing(this);
            lock (RepositoryStore.Sync)
                ListingBuilder.Fill(listing, Session, Store.Children(Id).Where(Session.CanSee), settings ?? new EntryListingSettings());
            return listing;
        }
    }

    public partial class ShortcutInfo : EntryInfo
    {
        internal ShortcutInfo(Session session, StoreEntry e) : base(session, e) { }

        public int TargetId => E.TargetId;
        public EntryType TargetType => Read(() => Store.TryEntry(E.TargetId)?.Type ?? EntryType.Document);

        public LongOperation CopyToAsync(string folderPath, EntryNameOption option, out int newShortcutId)
        {
            newShortcutId = CopyTo(folderPath, option);
            return LongOperation.Done();
        }
    }

    /// <summary>Finds entries by id or path, and deletes them.</summary>
    public static partial class Entry
    {
        public static EntryInfo GetEntryInfo(int id, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return EntryInfo.Wrap(session, Visible(session, session.Store.Entry(id)));
        }

        /// <summary>The entry if the user may see it; else access denied (9013).</summary>
        internal static StoreEntry Visible(Session session, StoreEntry e) =>
            session.CanSee(e) ? e : throw new AccessDeniedException("Access to entry " + e.Id + " is denied.");

        public static EntryInfo GetEntryInfo(string path, Session session) =>
            TryGetEntryInfo(path, session) ?? throw new ObnevioRepositoryException(9001, "Entry '" + path + "' not found.");

        public static EntryInfo GetEntryInfo(FolderInfo folder, string name, Session session) =>
            TryGetEntryInfo(folder, name, session) ?? throw new ObnevioRepositoryException(9001, "Entry '" + name + "' not found.");

        public static EntryInfo TryGetEntryInfo(string path, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                var e = session.Store.ByPath(path);
                return e == null ? null : EntryInfo.Wrap(session, Visible(session, e));
            }
        }

        public static EntryInfo TryGetEntryInfo(FolderInfo folder, string name, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                var e = session.Store.Child(folder.Id, name);
                return e == null ? null : EntryInfo.Wrap(session, Visible(session, e));
            }
        }

        public static EntryInfo GetShortcutTarget(int shortcutId, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                var s = session.Store.Entry(shortcutId);
                return EntryInfo.Wrap(session, Visible(session, s.Type == EntryType.Shortcut ? session.Store.Entry(s.TargetId) : s));
            }
        }

        public static void Delete(int id, Session session) => GetEntryInfo(id, session).Delete();

        public static LongOperation DeleteAsync(int id, Session session)
        {
            Delete(id, session);
            return LongOperation.Done();
        }

        public static void Unlock(int id, object lockToken, Session session) => GetEntryInfo(id, session).Unlock();
        public static void Unlock(string id, object lockToken, Session session) => Unlock(int.Parse(id), lockToken, session);

        /// <summary>A token for editing the document in an online office suite: the stand-in has no such host (error 9001).</summary>
        public static string GetWopiAccessToken(int documentId, int version, int access, Session session, out int daysLeft)
        {
            daysLeft = 0;
            throw new ObnevioRepositoryException(9001, "No online editing host is available.");
        }

        public static EntryGeography GetGeographyData(int id, Session session)
        {
            var e = GetEntryInfo(id, session).E;
            // The repository gives the shape after its SRID (4 bytes), which the callers skip; the stored EWKB holds it at byte 5.
            return new EntryGeography { GeoObject = string.IsNullOrEmpty(e.GeoObject) ? e.GeoObject : e.GeoObject.Substring(10, 8) + e.GeoObject, Text = e.GeoText };
        }

        public static EntryGeography GetGeographyData(string path, Session session) => GetGeographyData(GetEntryInfo(path, session).Id, session);
    }

    public static partial class Folder
    {
        public static FolderInfo GetRootFolder(Session session) => GetFolderInfo(StoreRepository.RootId, session);

        public static FolderInfo GetFolderInfo(int id, Session session) =>
            Entry.GetEntryInfo(id, session) as FolderInfo ?? throw new ObnevioRepositoryException(9014, "Entry " + id + " is not a folder.");

        public static FolderInfo GetFolderInfo(string path, Session session) =>
            Entry.GetEntryInfo(path, session) as FolderInfo ?? throw new ObnevioRepositoryException(9014, "'" + path + "' is not a folder.");

        public static FolderInfo GetFolderInfo(FolderInfo parent, string name, Session session) =>
            Entry.GetEntryInfo(parent, name, session) as FolderInfo ?? throw new ObnevioRepositoryException(9014, "'" + name + "' is not a folder.");

        /// <summary>Creates a folder; returns its full path.</summary>
        public static string Create(FolderInfo parent, string name, EntryNameOption option, Session session)
        {
            var folder = new FolderInfo(session);
            folder.Create(parent, name, option);
            return folder.Path;
        }
    }

    public static partial class Document
    {
        public static DocumentInfo GetDocumentInfo(int id, Session session) =>
            Entry.GetEntryInfo(id, session) as DocumentInfo ?? throw new ObnevioRepositoryException(9015, "Entry " + id + " is not a document.");
    }

    public static partial class EntryPath
    {
        /// <summary>The path of an entry named name in the folder at folderPath.</summary>
        public static string Make(string folderPath, string name) => (folderPath ?? "").TrimEnd('\\') + "\\" + name;

        /// <summary>The path with one leading backslash, backslashes only, no doubled or trailing separators ("\\" for the root).</summary>
        public static string Normalize(string path) =>
            "\\" + string.Join("\\", (path ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries));
    }
}
