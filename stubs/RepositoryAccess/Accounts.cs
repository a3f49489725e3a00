// Stands in for the repository client library's recycle bin, volumes, accounts, trustees, audit reasons, user
// areas and method tracer (Obnevio.RepositoryAccess.RecycleBin, Volume, Account, Trustee, Auditing, UserArea,
// MethodTracer and their info classes), all over the in-process RepositoryStore.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Obnevio.RepositoryAccess.Audit;

namespace Obnevio.RepositoryAccess
{
    /// <summary>Deleted entries: listing, restore and purge.</summary>
    public static partial class RecycleBin
    {
        public static RecycleBinListing GetListing(RecycleBinColumn sortColumn, SortDirection direction, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                var store = session.Store;
                var rows = store.Entries.Values.Where(e => e.Deleted && (store.TryEntry(e.ParentId) != null || e.ParentId == StoreRepository.RootId))
                    .Select(e => new RecycleBinListingRow(session, e)).ToList();
                Func<RecycleBinListingRow, object> key;
                switch (sortColumn)
                {
                    case RecycleBinColumn.Name: key = r => r.Name; break;
                    case RecycleBinColumn.Path: key = r => r.ParentPath; break;
                    case RecycleBinColumn.EntryType: key = r => r.EntryType; break;
                    default: key = r => r.DeletedTimeUtc; break;
                }
                rows = (direction == SortDirection.Descending ? rows.OrderByDescending(key) : rows.OrderBy(key)).ToList();
                return new RecycleBinListing(rows);
            }
        }

        /// <summary>Puts a deleted entry back, into the folder at targetPath or (when empty) where it was.</summary>
        public static void RestoreEntry(int entryId, string targetPath, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                var store = session.Store;
                StoreEntry e;
                if (!store.Entries.TryGetValue(entryId, out e) || !e.Deleted) throw new ObnevioRepositoryException(9013, "Entry " + entryId + " is not in the recycle bin.");
                var folder = string.IsNullOrEmpty(targetPath) ? store.TryEntry(e.ParentId) : store.ByPath(targetPath);
                if (folder == null || !folder.IsFolder) throw new ObnevioRepositoryException(9013, "The folder to restore to does not exist.");
                e.Name = store.UniqueName(folder.Id, e.Name, e.Id);
                e.ParentId = folder.Id;
                e.Deleted = false;
            }
        }

        /// <summary>Removes a deleted entry (and what a folder held) for good.</summary>
        public static bool PurgeEntry(int entryId, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                var store = session.Store;
                StoreEntry e;
                if (!store.Entries.TryGetValue(entryId, out e) || !e.Deleted) return false;
                var doomed = store.Entries.Values.Where(x => x.Id == entryId || IsInside(store, x, entryId)).Select(x => x.Id).ToList();
                foreach (int id in doomed) store.Entries.Remove(id);
                store.Links.RemoveAll(l => doomed.Contains(l.SourceId) || doomed.Contains(l.TargetId));
                return true;
            }
        }

        static bool IsInside(StoreRepository store, StoreEntry e, int folderId)
        {
            for (StoreEntry cur = e; cur != null && cur.Id != StoreRepository.RootId;)
            {
                if (cur.ParentId == folderId) return true;
                store.Entries.TryGetValue(cur.ParentId, out cur);
            }
            return false;
        }
    }

    public enum RecycleBinObjectType { Entry, Page, ElectronicFile }

    public enum PageRestoreOption { All, Image, Text }

    public partial class RecycleBinListingRow
    {
        readonly Session session;
        internal RecycleBinListingRow(Session session, StoreEntry e)
        {
            this.session = session;
            EntryId = e.Id; Name = e.Name; EntryType = e.Type; EntryUuid = e.Uuid; Extension = e.Extension; PageCount = e.Pages.Count;
            CreatedTime = e.Created; DeletedTimeUtc = e.DeletedTime; DeletedBy = e.DeletedBy;
            string path = e.DeletedPath ?? "\\" + e.Name;
            ParentPath = path.Substring(0, Math.Max(1, path.LastIndexOf('\\')));
        }

        public int EntryId { get; }
        public long FileId => EntryId;
        public string Name { get; }
        public EntryType EntryType { get; }
        public Guid EntryUuid { get; }
        public string Extension { get; }
        public int PageCount { get; }
        public string ParentPath { get; }
        public string DeletedBy { get; }
        public DateTime CreatedTime { get; }
        public DateTime DeletedTimeUtc { get; }
        public DateTime DeletedTime => DeletedTimeUtc.ToLocalTime();
        public RecycleBinObjectType ObjectType => RecycleBinObjectType.Entry;

        public static RecycleBinListingRow ConstructRow(int entryId, long fileId, RecycleBinObjectType objectType, Session session)
        {
            lock (RepositoryStore.Sync) return new RecycleBinListingRow(session, session.Store.Entries[entryId]);
        }

        public bool Purge() => RecycleBin.PurgeEntry(EntryId, session);

        public void RestorePage(string targetPath, PageRestoreOption option) => RecycleBin.RestoreEntry(EntryId, targetPath, session);
    }

    public partial class RecycleBinListing : IEnumerable<RecycleBinListingRow>
    {
        readonly List<RecycleBinListingRow> rows;
        internal RecycleBinListing(List<RecycleBinListingRow> rows) { this.rows = rows; }
        public int RowCount => rows.Count;

        /// <summary>The rows from start (numbered from 1), count of them.</summary>
        public RecycleBinListingRow[] GetRowsData(int start, int count) => rows.Skip(Math.Max(0, start - 1)).Take(count).ToArray();

        public IEnumerator<RecycleBinListingRow> GetEnumerator() => rows.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static partial class Volume
    {
        public static VolumeInfoReader EnumAll(Session session) => EnumAll(true, session);

        public static VolumeInfoReader EnumAll(VolumeReaderOptions options, Session session) => EnumAll(options == VolumeReaderOptions.IsMounted, session);

        public static VolumeInfoReader EnumAll(bool mountedOnly, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new VolumeInfoReader(session.Store.Volumes.Select(v => new VolumeInfo(session, v)));
        }

        public static VolumeInfo GetInfo(int id, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new VolumeInfo(session, session.Store.Volumes.FirstOrDefault(v => v.Id == id) ?? throw new ObnevioRepositoryException(9050, "Volume " + id + " not found."));
        }

        public static VolumeInfo GetInfo(string name, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new VolumeInfo(session, session.Store.Volume(name) ?? throw new ObnevioRepositoryException(9050, "Volume '" + name + "' not found."));
        }
    }

    public partial class VolumeInfo
    {
        readonly Session session;
        internal VolumeInfo(Session session, StoreVolume v) { this.session = session; Id = v.Id; Name = v.Name; IsLogical = v.IsLogical; }
        public int Id { get; }
        public string Name { get; }
        public bool IsLogical { get; }
        public bool IsLocked => false;
        public bool IsReadOnly => false;
        public int SourceVolumeId => Id;
        public VolumeType VolumeType => IsLogical ? VolumeType.Logical : VolumeType.None;
        public VolumeRights GetEffectiveRights() => (VolumeRights)(-1);
    }

    /// <summary>The volumes of a repository (also usable as ObnevioObjectReader&lt;VolumeInfo&gt;).</summary>
    public partial class VolumeInfoReader : ObnevioObjectReader<VolumeInfo>
    {
        internal VolumeInfoReader(IEnumerable<VolumeInfo> items) : base(items) { }
    }

    /// <summary>A user or group of the repository.</summary>
    public partial class AccountInfo
    {
        internal StoreUser U;
        internal Session Session;
        internal AccountInfo(Session session, StoreUser user) { Session = session; U = user; }
        public AccountInfo() { U = new StoreUser(); }

        public int Id => U.Id;
        public string Name { get => U.Name; set => U.Name = value; }
        public bool ReadonlyAccess { get; set; }
        public TrusteeType TrusteeType => U.IsGroup ? TrusteeType.Group : TrusteeType.User;
        public SecurityIdentifier Sid => new SecurityIdentifier(U.Sid);
        public IEnumerable<string> Groups { get { lock (RepositoryStore.Sync) return Session.Store.Users.Where(g => g.IsGroup && g.Members.Contains(U.Name, StringComparer.OrdinalIgnoreCase)).Select(g => g.Name).ToList(); } }
        public TrusteeInfo GetTrusteeInfo() => new TrusteeInfo(Session, U);
    }

    public partial class UserInfo : AccountInfo
    {
        internal UserInfo(Session session, StoreUser user) : base(session, user) { }
        public UserInfo() { }
        public string Password { get => null; set => U.Password = value; }
        public string Description { get => U.FullName; set => U.FullName = value; }
        public bool IsDisabled { get; set; }
        public Privileges Privileges { get => U.IsAdmin ? Privileges.All : Privileges.None; set => U.IsAdmin = value.HasFlag(Privileges.Administrator); }
    }

    public static partial class Account
    {
        public static AccountInfo GetInfo(string name, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new UserInfo(session, session.Store.User(name) ?? throw new ObnevioRepositoryException(9020, "Account '" + name + "' not found."));
        }

        public static AccountInfo GetInfo(SecurityIdentifier sid, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new UserInfo(session, session.Store.Users.FirstOrDefault(u => u.Sid == sid?.Value) ?? throw new ObnevioRepositoryException(9020, "Account " + sid + " not found."));
        }

        public static IEnumerable<AccountInfo> EnumAll(Session session, object filter, int start, int count, object sort)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return session.Store.Users.Skip(Math.Max(0, start)).Take(count <= 0 ? int.MaxValue : count).Select(u => (AccountInfo)new UserInfo(session, u)).ToList();
        }

        public static void Create(UserInfo info, bool isGroup, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                var store = session.Store;
                if (store.User(info.Name) != null) throw new ObnevioRepositoryException(9012, "Account '" + info.Name + "' exists already.");
                info.U.Id = store.Users.Max(u => u.Id) + 1;
                info.U.IsGroup = isGroup;
                store.Users.Add(info.U);
            }
        }

        public static void Update(int id, UserInfo info, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                var u = session.Store.Users.FirstOrDefault(x => x.Id == id) ?? throw new ObnevioRepositoryException(9020, "Account " + id + " not found.");
                u.Name = info.U.Name ?? u.Name; u.FullName = info.U.FullName ?? u.FullName; u.IsAdmin = info.U.IsAdmin;
                if (info.U.Password != null) u.Password = info.U.Password;
            }
        }
    }

    public static partial class AccountNameCache
    {
        /// <summary>The account name of a security identifier, or the identifier itself when no account has it.</summary>
        public static string Lookup(object sid, Session session)
        {
            string value = (sid as SecurityIdentifier)?.Value ?? Convert.ToString(sid);
            lock (RepositoryStore.Sync) return session.Store.Users.FirstOrDefault(u => u.Sid == value)?.Name ?? value;
        }
    }

    public partial class AccountReference
    {
        readonly StoreUser user;
        readonly string sid;
        public AccountReference(SecurityIdentifier sid, Session session) : this((object)sid, session) { }

        public AccountReference(object sid, Session session)
        {
            this.sid = (sid as SecurityIdentifier)?.Value ?? Convert.ToString(sid);
            lock (RepositoryStore.Sync) user = session.Store.Users.FirstOrDefault(u => u.Sid == this.sid);
        }

        public string AccountName => user?.Name ?? sid;
        public bool IsUser => user != null && !user.IsGroup;
        public TrusteeType TrusteeType => user != null && user.IsGroup ? TrusteeType.Group : TrusteeType.User;
        public SecurityIdentifier ToSecurityIdentifier() => new SecurityIdentifier(sid);
    }

    public partial class TrusteeInfo
    {
        readonly StoreUser user;
        readonly Session session;
        internal TrusteeInfo(Session session, StoreUser user) { this.session = session; this.user = user; }
        public SecurityIdentifier Sid => new SecurityIdentifier(user.Sid);
        public TrusteeType TrusteeType => user.IsGroup ? TrusteeType.Group : TrusteeType.User;
        public Privileges Privileges => user.IsAdmin ? Privileges.All : Privileges.None;
        public bool IsConnected => session.IsConnected;
        public bool ReadOnlyAccess => false;
        public string LdapFriendlyName => user.FullName ?? user.Name;
        public string LfdsName => user.Name;
        public IEnumerable<string> Tags { get { lock (RepositoryStore.Sync) return session.Store.Tags.Select(t => t.Name).ToList(); } }
    }

    public static partial class Trustee
    {
        public static TrusteeInfo GetInfo(string name, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new TrusteeInfo(session, session.Store.User(name) ?? throw new ObnevioRepositoryException(9020, "Trustee '" + name + "' not found."));
        }

        public static TrusteeInfo GetInfo(SecurityIdentifier sid, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new TrusteeInfo(session, session.Store.Users.FirstOrDefault(u => u.Sid == sid?.Value) ?? throw new ObnevioRepositoryException(9020, "Trustee " + sid + " not found."));
        }

        /// <summary>The attributes kept for a trustee (name/value pairs a caller stored).</summary>
        public static IDictionary<string, string> GetAttributes(SecurityIdentifier sid, Session session) => GetAttributes(sid, "", session);

        /// <summary>The attributes whose names start with the prefix.</summary>
        public static IDictionary<string, string> GetAttributes(SecurityIdentifier sid, string prefix, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                var user = session.Store.Users.FirstOrDefault(u => u.Sid == sid?.Value) ?? throw new ObnevioRepositoryException(9020, "Trustee " + sid + " not found.");
                return user.Attributes.Where(a => a.Key.StartsWith(prefix ?? "", StringComparison.OrdinalIgnoreCase)).ToDictionary(a => a.Key, a => a.Value);
            }
        }
    }

    public interface IAuditReason
    {
        int Id { get; }
        string ReasonText { get; }
    }

    public partial class AuditReason : IAuditReason
    {
        public AuditReason(int id, Session session)
        {
            Id = id;
            lock (RepositoryStore.Sync) ReasonText = session.Store.AuditReasons.FirstOrDefault(r => r.Item1 == id)?.Item2 ?? throw new ObnevioRepositoryException(9080, "Audit reason " + id + " not found.");
        }

        public int Id { get; }
        public string ReasonText { get; }
        public void Refresh() { }
        public void Refresh(bool isSynchronous) { }
    }

    public partial class AuditReasonReader : IDisposable, IEnumerable<IAuditReason>
    {
        readonly List<IAuditReason> items;
        internal AuditReasonReader(IEnumerable<IAuditReason> items) { this.items = items.ToList(); }
        public IEnumerator<IAuditReason> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public static partial class Auditing
    {
        /// <summary>The audit reasons a user may give for an event (the stand-in offers every reason for every event).</summary>
        public static AuditReasonReader GetAuditReasons(LfPortable.Security.Principal.LFSecurityIdentifier user, AuditEventType eventType, Session session) => GetAuditReasons(session.UserName, eventType, session);

        public static AuditReasonReader GetAuditReasons(string userName, AuditEventType eventType, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new AuditReasonReader(session.Store.AuditReasons.Select(r => (IAuditReason)new AuditReason(r.Item1, session)));
        }
    }

    /// <summary>Writes a line for each traced repository call to a file in the folder given at start; off until started.</summary>
    public static partial class MethodTracer
    {
        static StreamWriter writer;
        static readonly object sync = new object();

        public static void InitializeMethodTracer(string folder)
        {
            lock (sync)
            {
                ShutdownMethodTracer();
                string dir = folder.Replace('\\', Path.DirectorySeparatorChar);
                Directory.CreateDirectory(dir);
                writer = new StreamWriter(Path.Combine(dir, "RepositoryAccess-" + DateTime.UtcNow.ToString("yyyyMMdd") + ".log"), true) { AutoFlush = true };
            }
        }

        public static void ShutdownMethodTracer()
        {
            lock (sync)
            {
                writer?.Dispose();
                writer = null;
            }
        }

        internal static void Trace(string call)
        {
            lock (sync) writer?.WriteLine(DateTime.UtcNow.ToString("o") + " " + call);
        }
    }

    /// <summary>Named sets of entries a user keeps (libraries, recent folders).</summary>
    public partial class UserArea
    {
        public static UserAreaInfo Create(UserAreaInfo info, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                var areas = session.Store.UserAreas;
                if (areas.Any(a => a.Owner == session.UserName && string.Equals(a.Name, info.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new ObnevioRepositoryException(9012, "User area '" + info.Name + "' exists already.");
                info.A.Id = areas.Select(a => a.Id).DefaultIfEmpty().Max() + 1;
                info.A.Owner = session.UserName;
                areas.Add(info.A);
                return info;
            }
        }

        static StoreUserArea Find(Session session, Func<StoreUserArea, bool> match, string what)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
                return session.Store.UserAreas.FirstOrDefault(a => a.Owner == session.UserName && match(a)) ?? throw new ObnevioRepositoryException(9090, "User area " + what + " not found.");
        }

        public static UserAreaInfo GetInfo(string name, Session session) => new UserAreaInfo(session, Find(session, a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase), "'" + name + "'"));

        public static UserAreaInfo GetInfo(int id, Session session) => new UserAreaInfo(session, Find(session, a => a.Id == id, id.ToString()));

        public static UserAreaInfoReader EnumAll(Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new UserAreaInfoReader(session.Store.UserAreas.Where(a => a.Owner == session.UserName).Select(a => new UserAreaInfo(session, a)));
        }

        public static void Delete(int id, Session session)
        {
            var area = Find(session, a => a.Id == id, id.ToString());
            lock (RepositoryStore.Sync) session.Store.UserAreas.Remove(area);
        }

        public static UserAreaEntryInfo GetUserAreaEntryInfo(UserAreaInfo area, int entryId, Session session) =>
            area.A.EntryIds.Contains(entryId) ? new UserAreaEntryInfo(area, entryId) : throw new ObnevioRepositoryException(9090, "Entry " + entryId + " is not in the user area.");

        public static UserAreaEntryInfo CreateUserAreaEntryInfo(UserAreaInfo area, int entryId, Session session)
        {
            area.AddEntry(Entry.GetEntryInfo(entryId, session));
            return new UserAreaEntryInfo(area, entryId);
        }
    }

    public partial class UserAreaInfo
    {
        internal readonly StoreUserArea A;
        internal UserAreaInfo(Session session, StoreUserArea area) { Session = session; A = area; }
        public UserAreaInfo(Session session) : this(session, new StoreUserArea()) { }

        public Session Session { get; }
        public int Id => A.Id;
        public string Name { get => A.Name; set => A.Name = value; }
        public void AddEntry(EntryInfo entry) { lock (RepositoryStore.Sync) if (!A.EntryIds.Contains(entry.Id)) A.EntryIds.Add(entry.Id); }
        public void RemoveEntry(EntryInfo entry) => RemoveEntry(entry.Id);
        public void RemoveEntry(int entryId) { lock (RepositoryStore.Sync) A.EntryIds.Remove(entryId); }
        public void Save() { }

        public UserAreaEntryListing GetEntryListing(EntryListingSettings settings) => GetEntryListing(settings, 100);

        /// <summary>The entries of the area that still exist, as a listing.</summary>
        public UserAreaEntryListing GetEntryListing(EntryListingSettings settings, int pageSize)
        {
            var listing = new UserAreaEntryListing();
            lock (RepositoryStore.Sync)
                ListingBuilder.Fill(listing, Session, A.EntryIds.Select(id => Session.Store.TryEntry(id)).Where(e => e != null), settings ?? new EntryListingSettings());
            return listing;
        }
    }

    public partial class UserAreaEntryInfo
    {
        readonly UserAreaInfo area;
        internal UserAreaEntryInfo(UserAreaInfo area, int entryId) { this.area = area; EntryId = entryId; }
        public int EntryId { get; }
        public void Delete() => area.RemoveEntry(EntryId);
        public void Save() { }
    }

    public partial class UserAreaEntryListing : EntryListingBase { }

    public partial class UserAreaInfoReader : ObnevioObjectReader<UserAreaInfo>
    {
        internal UserAreaInfoReader(IEnumerable<UserAreaInfo> items) : base(items) { }
    }

    internal class StoreUserArea
    {
        public int Id;
        public string Name;
        public string Owner;
        public List<int> EntryIds = new List<int>();
    }

    internal partial class StoreRepository
    {
        public List<StoreUserArea> UserAreas = new List<StoreUserArea>();
    }
}

// These namespaces are imported by callers that use nothing from them yet; each needs to exist for the
// using directive to compile.
namespace Obnevio.RepositoryAccess.Undelete { internal static class NamespaceHolder { } }
namespace Obnevio.RepositoryAccess.Pdf { internal static class NamespaceHolder { } }
namespace Obnevio.RepositoryAccess.Paging { internal static class NamespaceHolder { } }
