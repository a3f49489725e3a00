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
using LfPortable.Security.Principal;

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
                if (!store.Entries.TryGetValue(entryId, out e) || !e.Deleted) throw new ObnevioRepositoryException(9001, "Entry " + entryId + " is not in the recycle bin.");
                // targetPath is the path the entry is to have: its folder's path, a backslash and its name.
                int cut = (targetPath ?? "").LastIndexOf('\\');
                var folder = string.IsNullOrEmpty(targetPath) ? store.TryEntry(e.ParentId) : store.ByPath(targetPath.Substring(0, Math.Max(0, cut)));
                if (folder == null || !folder.IsFolder) throw new ObnevioRepositoryException(9001, "The folder to restore to does not exist.");
                e.Name = store.UniqueName(folder.Id, string.IsNullOrEmpty(targetPath) ? e.Name : targetPath.Substring(cut + 1), e.Id);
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
        public static VolumeInfoReader EnumAll(Session session) => EnumAll(VolumeReaderOptions.ActiveOnly, session);

        public static VolumeInfoReader EnumAll(VolumeReaderOptions options, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new VolumeInfoReader(session.Store.Volumes.Select(v => new VolumeInfo(session, v)));
        }

        /// <summary>The rights the user holds on a volume: an administrator all, others all but administration.</summary>
        public static VolumeSecurity GetAccessControl(int id, Session session)
        {
            var info = GetInfo(id, session);
            return new VolumeSecurity { EffectiveRights = info.GetEffectiveRights() };
        }

        public static VolumeInfo GetInfo(int id, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new VolumeInfo(session, session.Store.Volumes.FirstOrDefault(v => v.Id == id) ?? throw new ObnevioRepositoryException(9001, "Volume " + id + " not found."));
        }

        public static VolumeInfo GetInfo(string name, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new VolumeInfo(session, session.Store.Volume(name) ?? throw new ObnevioRepositoryException(9001, "Volume '" + name + "' not found."));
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
        internal Session Session => session;
        public bool IsReadOnly => false;
        public int SourceVolumeId => 0; // the volume this one copies: none here copies another
        public VolumeType VolumeType => IsLogical ? VolumeType.Logical : VolumeType.None;
        public VolumeRights GetEffectiveRights() => session.Privileges.HasFlag(Privileges.Administrator) ? VolumeRights.All : VolumeRights.All & ~VolumeRights.Restore;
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
        public TrusteeType TrusteeType => U.Kind;
        public SecurityIdentifier Sid => new SecurityIdentifier(U.Sid);
        public string[] Groups { get { lock (RepositoryStore.Sync) return Session.Store.GroupsOf(U).Select(g => g.Name).ToArray(); } }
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
            lock (RepositoryStore.Sync) return new UserInfo(session, session.Store.User(name) ?? throw new ObnevioRepositoryException(9001, "Account '" + name + "' not found."));
        }

        public static AccountInfo GetInfo(SecurityIdentifier sid, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new UserInfo(session, session.Store.Users.FirstOrDefault(u => u.Sid == sid?.Value) ?? throw new ObnevioRepositoryException(9001, "Account " + sid + " not found."));
        }

        public static AccountInfo GetInfo(LFSecurityIdentifier sid, Session session) => GetInfo(new SecurityIdentifier(sid.Value), session);

        /// <summary>The repository's users and groups, from start, count of them (all when count is not positive).</summary>
        public static ObnevioObjectReader<AccountInfo> EnumAll(Session session, object filter, int start, int count, object sort)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
                return new ObnevioObjectReader<AccountInfo>(session.Store.Users.Where(u => u.Kind == TrusteeType.User || u.Kind == TrusteeType.Group).OrderBy(u => u.Name)
                    .Skip(Math.Max(0, start)).Take(count <= 0 ? int.MaxValue : count).Select(u => (AccountInfo)new UserInfo(session, u)));
        }

        public static void Create(UserInfo info, bool isGroup, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                var store = session.Store;
                if (store.User(info.Name) != null) throw new ObnevioRepositoryException(9002, "Account '" + info.Name + "' exists already.");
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
                var u = session.Store.Users.FirstOrDefault(x => x.Id == id) ?? throw new ObnevioRepositoryException(9001, "Account " + id + " not found.");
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
        public TrusteeType TrusteeType => user?.Kind ?? TrusteeType.Windows;
        public SecurityIdentifier ToSecurityIdentifier() => new SecurityIdentifier(sid);

        /// <summary>Whether the identifier is of an account the repository keeps (not Windows or a directory).</summary>
        public static bool IsAccountSid(LFSecurityIdentifier sid) => sid != null && sid.Value.StartsWith(StoreUser.SidPrefix, StringComparison.OrdinalIgnoreCase);
    }

    public partial class TrusteeInfo
    {
        readonly StoreUser user;
        readonly Session session;
        internal TrusteeInfo(Session session, StoreUser user) { this.session = session; this.user = user; }
        public SecurityIdentifier Sid => new SecurityIdentifier(user.Sid);
        public TrusteeType TrusteeType => user.Kind;
        public bool IsLdapUser => user.Kind == TrusteeType.Ldap;
        public bool IsLfdsUser => user.Kind == TrusteeType.Lfds;
        public Privileges Privileges => user.IsAdmin ? Privileges.All : Privileges.None;
        public bool IsConnected => session.IsConnected;
        public bool ReadOnlyAccess => false;
        public string LdapFriendlyName => user.FullName ?? user.Name;
        public string LfdsName => user.Name;
        /// <summary>The security tags the trustee is granted.</summary>
        public IEnumerable<AssignedTag> Tags { get { lock (RepositoryStore.Sync) return user.TagIds.Select(id => session.Store.Tags.FirstOrDefault(t => t.Id == id)).Where(t => t != null).Select(t => new AssignedTag(t)).ToList(); } }
    }

    public static partial class Trustee
    {
        public static TrusteeInfo GetInfo(string name, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new TrusteeInfo(session, session.Store.User(name) ?? throw new ObnevioRepositoryException(9001, "Trustee '" + name + "' not found."));
        }

        public static TrusteeInfo GetInfo(SecurityIdentifier sid, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new TrusteeInfo(session, session.Store.Users.FirstOrDefault(u => u.Sid == sid?.Value) ?? throw new ObnevioRepositoryException(9001, "Trustee " + sid + " not found."));
        }

        /// <summary>The attributes kept for a trustee (any security identifier, also Everyone or a group).</summary>
        public static TrusteeAttributeCollection GetAttributes(SecurityIdentifier sid, Session session) => GetAttributes(sid, "", session);

        /// <summary>The attributes whose names start with the prefix.</summary>
        public static TrusteeAttributeCollection GetAttributes(SecurityIdentifier sid, string prefix, Session session)
        {
            session.CheckConnected();
            return new TrusteeAttributeCollection(session, sid.Value, prefix ?? "");
        }

        /// <summary>The identifiers the user acts with: the user's own and those of the user's groups.</summary>
        public static EffectiveAccessTokenInfo GetEffectiveAccessTokenInfo(SecurityIdentifier sid, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                var user = session.Store.Users.FirstOrDefault(u => u.Sid == sid.Value) ?? throw new ObnevioRepositoryException(9001, "Trustee " + sid + " not found.");
                return new EffectiveAccessTokenInfo(new LFIdentityReference(user.Sid), session.Store.GroupsOf(user).Select(g => (LFSecurityIdentifier)new LFIdentityReference(g.Sid)).ToList());
            }
        }

        /// <summary>The repository accounts linked to an identity: the account itself and its groups.</summary>
        public static IEnumerable<AccountReference> GetLinkedAccounts(LFIdentityReference identity, Session session)
        {
            session.CheckConnected();
            List<StoreUser> linked;
            lock (RepositoryStore.Sync)
            {
                var user = session.Store.Users.FirstOrDefault(u => u.Sid == identity.Value);
                linked = user == null ? new List<StoreUser>() : new[] { user }.Concat(session.Store.GroupsOf(user)).ToList();
            }
            return linked.Select(u => new AccountReference(new SecurityIdentifier(u.Sid), session)).ToList();
        }

        /// <summary>The groups the user belongs to.</summary>
        public static AccountReferenceCollection EnumInheritedGroups(LFSecurityIdentifier identity, Session session)
        {
            session.CheckConnected();
            List<StoreUser> groups;
            lock (RepositoryStore.Sync)
            {
                var user = session.Store.Users.FirstOrDefault(u => u.Sid == identity.Value);
                groups = user == null ? new List<StoreUser>() : session.Store.GroupsOf(user).ToList();
            }
            return new AccountReferenceCollection(groups.Select(g => new AccountReference(new SecurityIdentifier(g.Sid), session)));
        }

        /// <summary>Windows, directory (LDAP) and directory-server accounts known to the repository: the stand-in keeps none.</summary>
        public static ObnevioObjectReader<TrusteeInfo> EnumAllWindowsAccounts(Session session, int start, int count) => External(session, TrusteeType.Windows);
        public static ObnevioObjectReader<TrusteeInfo> EnumSecuredLdapAccounts(Session session, int start, int count) => External(session, TrusteeType.Ldap);
        public static ObnevioObjectReader<TrusteeInfo> EnumSecuredLfdsAccounts(Session session, int start, int count) => External(session, TrusteeType.Lfds);

        static ObnevioObjectReader<TrusteeInfo> External(Session session, TrusteeType type)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
                return new ObnevioObjectReader<TrusteeInfo>(session.Store.Users.Where(u => u.Kind == type).Select(u => new TrusteeInfo(session, u)));
        }
    }

    public partial class AccountReferenceCollection : ObnevioObjectReader<AccountReference>
    {
        internal AccountReferenceCollection(IEnumerable<AccountReference> items) : base(items) { }
    }

    /// <summary>The attributes of a trustee as name/value pairs; changes are kept until Save.</summary>
    public partial class TrusteeAttributeCollection : IEnumerable<KeyValuePair<string, string>>
    {
        readonly Session session;
        readonly string sid;
        readonly Dictionary<string, string> values;
        readonly HashSet<string> removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal TrusteeAttributeCollection(Session session, string sid, string prefix)
        {
            this.session = session;
            this.sid = sid;
            lock (RepositoryStore.Sync)
            {
                Dictionary<string, string> all;
                session.Store.TrusteeAttributes.TryGetValue(sid, out all);
                values = (all ?? new Dictionary<string, string>()).Where(a => a.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(a => a.Key, a => a.Value, StringComparer.OrdinalIgnoreCase);
            }
        }

        public bool IsModified { get; private set; }

        public string this[string name]
        {
            get { string v; return values.TryGetValue(name, out v) ? v : null; }
            set { values[name] = value; removed.Remove(name); IsModified = true; }
        }

        public void Remove(string name)
        {
            if (values.Remove(name)) { removed.Add(name); IsModified = true; }
        }

        public void Save()
        {
            lock (RepositoryStore.Sync)
            {
                Dictionary<string, string> all;
                if (!session.Store.TrusteeAttributes.TryGetValue(sid, out all))
                    session.Store.TrusteeAttributes[sid] = all = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string name in removed) all.Remove(name);
                foreach (var v in values) all[v.Key] = v.Value;
            }
            removed.Clear();
            IsModified = false;
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => values.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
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
            lock (RepositoryStore.Sync) ReasonText = session.Store.AuditReasons.FirstOrDefault(r => r.Item1 == id)?.Item2 ?? throw new ObnevioRepositoryException(9001, "Audit reason " + id + " not found.");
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
        /// <summary>The audit reasons a user may give for an event (a reason kept for no particular event is offered for all).</summary>
        public static AuditReasonReader GetAuditReasons(LFSecurityIdentifier user, AuditEventType eventType, Session session) =>
            GetAuditReasons(AccountNameCache.Lookup(new SecurityIdentifier(user.Value), session), eventType, session);

        public static AuditReasonReader GetAuditReasons(string userName, AuditEventType eventType, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new AuditReasonReader(session.Store.AuditReasonsFor(eventType).Select(r => (IAuditReason)new AuditReason(r.Item1, session)).ToList());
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
                    throw new ObnevioRepositoryException(9002, "User area '" + info.Name + "' exists already.");
                info.A.Id = areas.Select(a => a.Id).DefaultIfEmpty().Max() + 1;
                info.A.Owner = session.UserName;
                areas.Add(info.A);
                return new UserAreaInfo(session, info.A);
            }
        }

        static StoreUserArea Find(Session session, Func<StoreUserArea, bool> match, string what)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
                return session.Store.UserAreas.FirstOrDefault(a => a.Owner == session.UserName && match(a)) ?? throw new ObnevioRepositoryException(9218, "User area " + what + " not found.");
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
            area.A.EntryIds.Contains(entryId) ? new UserAreaEntryInfo(area, entryId) : throw new ObnevioRepositoryException(9001, "Entry " + entryId + " is not in the user area.");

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
        public UserAreaInfo() : this(null, new StoreUserArea()) { }

        public Session Session { get; set; }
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
            var listing = new UserAreaEntryListing { UserArea = this };
            lock (RepositoryStore.Sync)
                ListingBuilder.Fill(listing, Session, A.EntryIds.Select(id => Session.Store.TryEntry(id)).Where(e => e != null && Session.CanSee(e)), settings ?? new EntryListingSettings());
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

        /// <summary>Puts the entry last in the area's order (a list of recent entries keeps the newest last).</summary>
        public void MoveToBottom()
        {
            lock (RepositoryStore.Sync)
            {
                area.A.EntryIds.Remove(EntryId);
                area.A.EntryIds.Add(EntryId);
            }
        }
    }

    /// <summary>The listing of a user area's entries; UserArea is the area it lists.</summary>
    public partial class UserAreaEntryListing : EntryListingBase
    {
        public UserAreaInfo UserArea { get; internal set; }
    }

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
        public Dictionary<string, Dictionary<string, string>> TrusteeAttributes = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public IEnumerable<StoreUser> GroupsOf(StoreUser user) =>
            Users.Where(g => g.IsGroup && g.Members.Contains(user.Name, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>A security tag granted to a trustee.</summary>
    public partial class AssignedTag
    {
        internal AssignedTag(StoreTag tag) { TagId = tag.Id; TagName = tag.Name; IsSecure = tag.IsSecure; }
        public int TagId { get; }
        public string TagName { get; }
        public bool IsSecure { get; }
    }

    /// <summary>Kinds of trustee. The names the callers use for repository users and groups share a value.</summary>
    public enum TrusteeType
    {
        User = 0, LFUser = User, LdapOrLocal = User,
        Group = 1, LFGroup = Group,
        Windows = 2, WindowsUser = Windows,
        WindowsGroup = 3,
        Ldap = 4,
        Lfds = 5,
    }

    public enum VolumeReaderOptions { ActiveOnly, IsMounted, WithoutSourceVolume }

    [Flags]
    public enum VolumeRights
    {
        None = 0,
        Read = 1 << 0, ReadAnnotations = 1 << 1, Write = 1 << 2, WriteDocument = 1 << 3, Create = 1 << 4, CreateEntry = 1 << 5,
        CreateFolder = 1 << 6, ProcessCommand = 1 << 7, Restore = 1 << 8, WorkflowEdit = 1 << 9,
        ENTRY_ACCESS_RIGHTS_ADD_OR_UPDATE_METADATA = 1 << 10, ENTRY_ACCESS_RIGHTS_CREATE = 1 << 11,
        All = (1 << 12) - 1,
    }

    public partial class VolumeSecurity
    {
        public VolumeRights EffectiveRights { get; internal set; }
    }
}

// These namespaces are imported by callers that use nothing from them yet; each needs to exist for the
// using directive to compile.
namespace Obnevio.RepositoryAccess.Undelete { internal static class NamespaceHolder { } }
namespace Obnevio.RepositoryAccess.Pdf { internal static class NamespaceHolder { } }
namespace Obnevio.RepositoryAccess.Paging { internal static class NamespaceHolder { } }
