// Stands in for smaller parts of the repository client library: entry links and link types, lock listings,
// single-entry listings, audit events, classification levels, extended properties, tokens in texts
// (TokenSubstituter), colours, times of day, date formatting, server versions and geometry
// (Obnevio.RepositoryAccess.Spatial). All read or change the in-process RepositoryStore.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Obnevio.RepositoryAccess.Audit;

namespace Obnevio.RepositoryAccess
{
    public static partial class EntryLink
    {
        /// <summary>Links source to target with the link type of that id; returns the new link.</summary>
        public static EntryLinkInfo Create(EntryInfo source, EntryInfo target, int linkTypeId, string comment, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                var store = session.Store;
                if (store.LinkTypes.All(t => t.Id != linkTypeId)) throw new ObnevioRepositoryException(9001, "Link type " + linkTypeId + " does not exist.");
                store.Entry(source.Id); store.Entry(target.Id);
                var link = new StoreLink { Id = store.Links.Select(l => l.Id).DefaultIfEmpty().Max() + 1, SourceId = source.Id, TargetId = target.Id, TypeId = linkTypeId, Comment = comment ?? "" };
                store.Links.Add(link);
                return new EntryLinkInfo(session, link);
            }
        }

        static StoreLink Find(Session session, int id) =>
            session.Store.Links.FirstOrDefault(l => l.Id == id) ?? throw new ObnevioRepositoryException(9001, "Link " + id + " does not exist.");

        /// <summary>The name/value properties kept on a link.</summary>
        public static Dictionary<string, string> GetProperties(int id, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new Dictionary<string, string>(Find(session, id).Properties);
        }

        public static void SetProperties(int id, Dictionary<string, string> toSet, List<string> toRemove, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                var link = Find(session, id);
                if (toSet != null) foreach (var p in toSet) link.Properties[p.Key] = p.Value;
                if (toRemove != null) foreach (var k in toRemove) link.Properties.Remove(k);
            }
        }
    }

    public interface IEntryLinkTypeInfo
    {
        int Id { get; }
        string SourceLabel { get; }
        string TargetLabel { get; }
        string Description { get; }
    }

    public partial class EntryLinkTypeInfo : IEntryLinkTypeInfo
    {
        internal EntryLinkTypeInfo(StoreLinkType t) { Id = t.Id; SourceLabel = t.SourceLabel; TargetLabel = t.TargetLabel; Description = t.Description; }
        public int Id { get; }
        public string SourceLabel { get; }
        public string TargetLabel { get; }
        public string Description { get; }
    }

    public static partial class EntryLinkType
    {
        public static IEnumerable<IEntryLinkTypeInfo> EnumAll(Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return session.Store.LinkTypes.Select(t => (IEntryLinkTypeInfo)new EntryLinkTypeInfo(t)).ToList();
        }

        public static EntryLinkTypeInfo GetInfo(int id, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new EntryLinkTypeInfo(session.Store.LinkTypes.FirstOrDefault(t => t.Id == id) ?? throw new ObnevioRepositoryException(9001, "Link type " + id + " does not exist."));
        }
    }

    public enum PersistentLockColumn { LockId, EntryId, Owner, CreationTime }

    public partial class EntryLockListingSettings
    {
        public object IdentityReference { get; set; }
        public bool PersistentLocksOnly { get; set; }
        public PersistentLockColumn SortColumn { get; set; }
        public SortDirection SortDirection { get; set; }
    }

    public partial class EntryLockListingRow
    {
        public int EntryId { get; internal set; }
        public string LockToken { get; internal set; }
        public string Owner { get; internal set; }
        public DateTime CreationTime { get; internal set; }
    }

    /// <summary>The entries that are locked, numbered from 1.</summary>
    public partial class EntryLockListing
    {
        readonly List<EntryLockListingRow> rows;
        EntryLockListing(List<EntryLockListingRow> rows) { this.rows = rows; }
        public int RowCount => rows.Count;
        public EntryLockListingRow GetRow(int row) => rows[row - 1];

        public static EntryLockListing GetListing(int startRow, EntryLockListingSettings settings, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                var locked = session.Store.Entries.Values.Where(e => session.Store.IsAlive(e) && e.LockedBy != null && (!settings.PersistentLocksOnly || e.Lock == LockType.PersistentLock));
                if (settings.IdentityReference != null)
                {
                    string who = AccountNameCache.Lookup(settings.IdentityReference, session);
                    locked = locked.Where(e => string.Equals(e.LockedBy, who, StringComparison.OrdinalIgnoreCase));
                }
                var rows = locked.Select(e => new EntryLockListingRow { EntryId = e.Id, LockToken = e.Id + "-" + e.LockTime.Ticks, Owner = e.LockedBy, CreationTime = e.LockTime });
                Func<EntryLockListingRow, object> key = settings.SortColumn == PersistentLockColumn.Owner ? r => r.Owner : settings.SortColumn == PersistentLockColumn.CreationTime ? (Func<EntryLockListingRow, object>)(r => r.CreationTime) : r => r.EntryId;
                rows = settings.SortDirection == SortDirection.Descending ? rows.OrderByDescending(key) : rows.OrderBy(key);
                return new EntryLockListing(rows.Skip(Math.Max(0, startRow - 1)).ToList());
            }
        }
    }

    /// <summary>A listing of one entry (row 1), with the columns the settings ask for.</summary>
    public partial class SingleEntryListing : IDisposable
    {
        readonly EntryListingRow row;
        readonly HashSet<string> columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly SessionLocale locale;

        public SingleEntryListing(int entryId, EntryListingSettings settings, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) row = ListingBuilder.Row(session, session.Store.Entry(entryId));
            locale = session.GetSessionLocale();
            foreach (var c in settings?.Columns ?? Enumerable.Empty<ColumnSpecifier>()) columns.Add(c.Column?.ToString() ?? c.FieldName);
        }

        public SingleEntryListing(int entryId, EntryListingSettings settings, ISession session) : this(entryId, settings, (Session)session) { }

        EntryListingRow Row(int r)
        {
            if (r != 1) throw new ArgumentOutOfRangeException(nameof(r), r, "A single-entry listing has row 1 only.");
            return row;
        }

        public object GetDatum(int r, SystemColumn column) => Row(r)[column];
        public object GetDatum(int r, string fieldName) => Row(r)[fieldName];
        public string GetDatumAsString(int r, SystemColumn column) => ToText(GetDatum(r, column));
        public string GetDatumAsString(int r, string fieldName) => ToText(GetDatum(r, fieldName));

        string ToText(object datum)
        {
            if (datum == null || datum is DBNull) return "";
            if (datum is DateTime t) return locale.FormatCustom(locale.ToLocalTime(t), locale.ShortDatePattern + " " + locale.ShortTimePattern);
            return Convert.ToString(datum, locale.Culture);
        }

        /// <summary>Whether the settings asked for the column (a SystemColumn or a field name).</summary>
        public bool IsColumnPresent(object column) => column != null && columns.Contains(column.ToString());

        public void Dispose() { }
    }

    /// <summary>An event the repository records in its audit log.</summary>
    public partial class AuditEvent
    {
        readonly Session session;
        readonly AuditEventType type;

        public AuditEvent(AuditEventType type, Session session) { this.type = type; this.session = session; }

        public int EntryId { get; set; }
        public int AuditReasonId { get; set; }
        public string Comment { get; set; }
        public string Format { get; set; }
        public PageRange PageRange { get; set; }

        public void ReportAuditEvent() => Report(EntryId);

        public void ReportAuditEvent(DocumentInfo document) => Report(document.Id);

        void Report(int entryId)
        {
            session.CheckConnected();
            string line = string.Format(CultureInfo.InvariantCulture, "{0:o} {1} {2} entry={3} reason={4} pages={5} format={6} {7}",
                DateTime.UtcNow, session.UserName, type, entryId, AuditReasonId, PageRange, Format, Comment);
            lock (RepositoryStore.Sync) session.Store.AuditLog.Add(line);
            MethodTracer.Trace("Audit " + line);
        }
    }

    public partial class ClassificationLevelInfo
    {
        public int LevelNumber { get; internal set; }
        public string Name { get; internal set; }
    }

    public partial class ClassificationLevelInfoReader : ObnevioObjectReader<ClassificationLevelInfo>
    {
        internal ClassificationLevelInfoReader(IEnumerable<ClassificationLevelInfo> items) : base(items) { }
    }

    public static partial class ClassificationLevel
    {
        /// <summary>The security classification levels the repository defines (the seed defines none).</summary>
        public static ClassificationLevelInfoReader Enum(Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new ClassificationLevelInfoReader(session.Store.ClassificationLevels.Select(l => new ClassificationLevelInfo { LevelNumber = l.Key, Name = l.Value }));
        }
    }

    public partial class PropStat
    {
        public string Status { get; internal set; }
        public IList<PropValue> Props { get; internal set; }
    }

    public partial class PropResponse
    {
        public string Href { get; internal set; }
        public IList<PropStat> PropStat { get; internal set; }

        /// <summary>The requested properties of each object that has them; kept per "kind/name" in the store.</summary>
        internal static IEnumerable<PropResponse> For(Session session, string kind, IEnumerable<string> names, List<PropValue> requested)
        {
            session.CheckConnected();
            var responses = new List<PropResponse>();
            lock (RepositoryStore.Sync)
                foreach (string name in names)
                {
                    Dictionary<string, string> props;
                    if (!session.Store.ExtendedProperties.TryGetValue(kind + "/" + name, out props)) continue;
                    var found = requested.Where(r => props.ContainsKey(r.Name)).Select(r => new PropValue { Name = r.Name, Namespace = r.Namespace, Value = props[r.Name] }).ToList();
                    responses.Add(new PropResponse
                    {
                        Href = "/+LF/" + kind + "/" + Uri.EscapeDataString(name),
                        PropStat = new List<PropStat> { new PropStat { Status = found.Count > 0 ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found", Props = found } },
                    });
                }
            return responses;
        }
    }

    public static partial class Tag
    {
        public static IEnumerable<PropResponse> GetExtendedProperties(List<PropValue> requested, Session session) =>
            PropResponse.For(session, "tag", EnumAll(session).Select(t => t.Name), requested);
    }

    public static partial class Template
    {
        public static IEnumerable<PropResponse> GetExtendedProperties(List<PropValue> requested, Session session) =>
            PropResponse.For(session, "template", EnumAll(false, session).Select(t => t.Name), requested);
    }

    public static partial class Field
    {
        public static IEnumerable<PropResponse> GetExtendedProperties(List<PropValue> requested, Session session) =>
            PropResponse.For(session, "field", EnumAll(session).Select(f => f.Name), requested);
    }

    internal partial class StoreRepository
    {
        public Dictionary<int, string> ClassificationLevels = new Dictionary<int, string>();
        public Dictionary<string, Dictionary<string, string>> ExtendedProperties = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
    }

    internal partial class StoreLink
    {
        public Dictionary<string, string> Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public interface ITokenSubstitutionContext
    {
        /// <summary>The value of a token this context knows (a field's; where system tokens are registered also
        /// the entry's name, id, path, parent ...), or null.</summary>
        string Lookup(string token, bool entryTokens);
    }

    public partial class TokenDefinition
    {
        internal readonly List<string> Names = new List<string>();
        public object SourceValue { get; set; }
        public TokenSource SourceLocation { get; set; }
        public TokenFormat Format { get; set; }
        public void AddName(string name) => Names.Add(name);
    }

    /// <summary>Replaces %(Token) and $Token$ in a text with the token's value; unknown tokens stay as written.</summary>
    public partial class TokenSubstituter
    {
        readonly Session session;
        readonly Dictionary<string, Func<SessionLocale, string>> tokens = new Dictionary<string, Func<SessionLocale, string>>(StringComparer.OrdinalIgnoreCase);
        bool systemTokens;

        public TokenSubstituter(Session session) { this.session = session; }

        public void RegisterSystemTokens()
        {
            systemTokens = true;
            tokens["UserName"] = l => session.UserName;
            tokens["Date"] = l => l.ToLocalTime(DateTime.UtcNow).ToString(l.ShortDatePattern, l.Culture);
            tokens["Time"] = l => l.ToLocalTime(DateTime.UtcNow).ToString(l.ShortTimePattern, l.Culture);
            tokens["DateTime"] = l => l.ToLocalTime(DateTime.UtcNow).ToString(l.ShortDatePattern + " " + l.ShortTimePattern, l.Culture);
            tokens["Year"] = l => l.ToLocalTime(DateTime.UtcNow).Year.ToString(CultureInfo.InvariantCulture);
            tokens["Month"] = l => l.ToLocalTime(DateTime.UtcNow).Month.ToString("00", CultureInfo.InvariantCulture);
            tokens["Day"] = l => l.ToLocalTime(DateTime.UtcNow).Day.ToString("00", CultureInfo.InvariantCulture);
            tokens["RepositoryName"] = l => session.Repository?.Name;
        }

        public void RegisterToken(TokenDefinition token)
        {
            foreach (string name in token.Names)
                tokens[name] = l => token.Format == TokenFormat.EscapedForHtml ? System.Web.HttpUtility.HtmlEncode(Convert.ToString(token.SourceValue, l.Culture)) : Convert.ToString(token.SourceValue, l.Culture);
        }

        public static ITokenSubstitutionContext GetDefaultContext(EntryInfo entry) => new EntryTokenContext(entry);
        public static ITokenSubstitutionContext GetDefaultContext(FolderInfo folder) => new EntryTokenContext(folder);
        public static ITokenSubstitutionContext GetDefaultContext(DocumentInfo document) => new EntryTokenContext(document);

        static readonly Regex tokenPattern = new Regex(@"%%|%\(([^()]+)\)|\$([A-Za-z][\w ]*)\$");

        public string SubstituteTokens(string text, ITokenSubstitutionContext context, ISessionLocale locale)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var l = locale as SessionLocale ?? session.GetSessionLocale();
            return tokenPattern.Replace(text, m =>
            {
                if (m.Value == "%%") return "%";
                string name = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                Func<SessionLocale, string> value;
                if (tokens.TryGetValue(name, out value)) return value(l) ?? "";
                return context?.Lookup(name, systemTokens) ?? m.Value;
            });
        }

        public string SubstituteTokens(string text, ITokenSubstitutionContext context, SessionLocale locale) => SubstituteTokens(text, context, (ISessionLocale)locale);

        class EntryTokenContext : ITokenSubstitutionContext
        {
            readonly EntryInfo entry;
            public EntryTokenContext(EntryInfo entry) { this.entry = entry; }

            public string Lookup(string token, bool entryTokens)
            {
                if (entryTokens)
                    switch (token.ToLowerInvariant())
                    {
                        case "entryname": case "name": return entry.Name;
                        case "entryid": case "id": return entry.Id.ToString(CultureInfo.InvariantCulture);
                        case "parentname": return entry.GetParentFolder().Name;
                        case "parentid": return entry.ParentId.ToString(CultureInfo.InvariantCulture);
                        case "path": case "fullpath": return entry.Path;
                        case "templatename": return entry.TemplateName;
                    }
                var values = entry.GetFieldValues();
                return values.ContainsField(token) ? Convert.ToString(values[token], CultureInfo.InvariantCulture) : null;
            }
        }
    }

    /// <summary>A colour as red, green and blue (0-255).</summary>
    public partial struct LfColor
    {
        public int R { get; set; }
        public int G { get; set; }
        public int B { get; set; }
        public static LfColor FromRgb(int r, int g, int b) => new LfColor { R = r, G = g, B = b };
        public int ToBgr() => (B << 16) | (G << 8) | R;
    }

}

namespace Obnevio.RepositoryAccess.Common
{
    /// <summary>A time without a date, as a time field holds it.</summary>
    public partial class TimeOfDay
    {
        public TimeOfDay(int hour, int minute, int second) { Time = new TimeSpan(hour, minute, second); }
        public TimeSpan Time { get; }
        public static TimeOfDay Parse(string text)
        {
            var t = DateTime.Parse(text, CultureInfo.InvariantCulture).TimeOfDay;
            return new TimeOfDay(t.Hours, t.Minutes, t.Seconds);
        }
        public override string ToString() => Time.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
    }

}

namespace Obnevio.RepositoryAccess
{
    public static partial class DateTimeUtil
    {
        public static string GetShortDateTimeString(DateTime time, ISessionLocale locale)
        {
            var l = locale as SessionLocale ?? new SessionLocale();
            return l.FormatCustom(l.ToLocalTime(time), l.ShortDatePattern + " " + l.ShortTimePattern);
        }

        public static string GetShortDateTimeString(DateTime time, SessionLocale locale) => GetShortDateTimeString(time, (ISessionLocale)locale);

        public static string GetShortDateLongTimeString(DateTime time, SessionLocale locale) =>
            locale.FormatCustom(locale.ToLocalTime(time), locale.ShortDatePattern + " " + locale.Culture.DateTimeFormat.LongTimePattern);

        /// <summary>A duration as "1d 2h 3m", "2h 3m", "3m 4s" or "4s".</summary>
        public static string GetShortDurationString(TimeSpan span)
        {
            if (span.TotalDays >= 1) return string.Format("{0}d {1}h {2}m", (int)span.TotalDays, span.Hours, span.Minutes);
            if (span.TotalHours >= 1) return string.Format("{0}h {1}m", span.Hours, span.Minutes);
            if (span.TotalMinutes >= 1) return string.Format("{0}m {1}s", span.Minutes, span.Seconds);
            return string.Format("{0}s", span.Seconds);
        }

        public static string GetShortBPDateTimeString(DateTime time, System.Web.SessionState.HttpSessionState session) =>
            GetShortDateTimeString(time, new SessionLocale());
    }

    /// <summary>Replaces the system tokens (user name, date, time ...) in a watermark's header or footer text.</summary>
    public static partial class SystemTokenReplacer
    {
        public static string ReplaceTokensInGroupWatermark(Session session, object text)
        {
            var substituter = new TokenSubstituter(session);
            substituter.RegisterSystemTokens();
            return substituter.SubstituteTokens(Convert.ToString(text), TokenSubstituter.GetDefaultContext(Folder.GetRootFolder(session)), (ISessionLocale)session.GetSessionLocale());
        }
    }

    public static partial class RAHelper
    {
        public static Version GetVersion(Server server) => new Version(server.Version);
    }
}

namespace Obnevio.RepositoryAccess.Spatial
{
    /// <summary>A shape on the map; the stand-in knows points (2D, with M, with Z, with Z and M).</summary>
    public abstract partial class Geometry
    {
        internal GeoPoint Point;
        internal Geometry(GeoPoint point) { Point = point; }
        public GeoPoint P => Point;

        public override string ToString()
        {
            var c = CultureInfo.InvariantCulture;
            if (this is PointZM) return string.Format(c, "POINT ZM ({0} {1} {2} {3})", Point.X, Point.Y, Point.Z, Point.M);
            if (this is PointZ) return string.Format(c, "POINT Z ({0} {1} {2})", Point.X, Point.Y, Point.Z);
            if (this is PointM) return string.Format(c, "POINT M ({0} {1} {2})", Point.X, Point.Y, Point.M);
            return string.Format(c, "POINT ({0} {1})", Point.X, Point.Y);
        }
    }

    public partial class Point2D : Geometry { public Point2D(GeoPoint point) : base(point) { } }
    public partial class PointM : Geometry { public PointM(GeoPoint point) : base(point) { } }
    public partial class PointZ : Geometry { public PointZ(GeoPoint point) : base(point) { } }
    public partial class PointZM : Geometry { public PointZM(GeoPoint point) : base(point) { } }

    /// <summary>Converts points between well-known text and extended well-known binary (as hex text).</summary>
    public static partial class GeoConverter
    {
        const uint ZFlag = 0x80000000, MFlag = 0x40000000, SridFlag = 0x20000000;
        static readonly Regex wkt = new Regex(@"^\s*POINT\s*(ZM|Z|M)?\s*\(\s*([-+0-9.eE]+)\s+([-+0-9.eE]+)(?:\s+([-+0-9.eE]+))?(?:\s+([-+0-9.eE]+))?\s*\)\s*$", RegexOptions.IgnoreCase);

        public static string WktToEwkb(string text, int srid)
        {
            var m = wkt.Match(text ?? "");
            if (!m.Success) throw new FormatException("Only points are supported: " + text);
            string dims = m.Groups[1].Value.ToUpperInvariant();
            var values = Enumerable.Range(2, 4).Where(i => m.Groups[i].Success).Select(i => double.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture)).ToList();
            uint type = 1 | SridFlag | (dims.Contains("Z") ? ZFlag : 0) | (dims.Contains("M") ? MFlag : 0);
            var bytes = new List<byte> { 1 };
            bytes.AddRange(BitConverter.GetBytes(type));
            bytes.AddRange(BitConverter.GetBytes(srid));
            foreach (double v in values) bytes.AddRange(BitConverter.GetBytes(v));
            return string.Concat(bytes.Select(b => b.ToString("X2")));
        }

        /// <summary>Reads one point from the hex text at offset (in bytes) and moves offset past it.</summary>
        public static Geometry DecodeWkb(string hex, ref int offset)
        {
            if (string.IsNullOrEmpty(hex)) return null;
            byte[] b = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            int at = offset + 1;
            uint type = BitConverter.ToUInt32(b, at); at += 4;
            if ((type & SridFlag) != 0) at += 4;
            bool z = (type & ZFlag) != 0, m = (type & MFlag) != 0;
            double x = BitConverter.ToDouble(b, at), y = BitConverter.ToDouble(b, at + 8); at += 16;
            double? zv = null, mv = null;
            if (z) { zv = BitConverter.ToDouble(b, at); at += 8; }
            if (m) { mv = BitConverter.ToDouble(b, at); at += 8; }
            offset = at;
            var p = new GeoPoint(x, y, zv, mv);
            if (z && m) return new PointZM(p);
            if (z) return new PointZ(p);
            if (m) return new PointM(p);
            return new Point2D(p);
        }
    }
}

namespace Obnevio.RepositoryAccess
{
    /// <summary>Error numbers of the repository that callers test for.</summary>
    public enum LfError
    {
        /// <summary>The user name or password is wrong (AccessDeniedException carries it).</summary>
        Userdb_InvalidPassword = 9010,
    }

    /// <summary>
    /// The connection to a directory server that lists repositories. The stand-in has no directory server:
    /// TryConnect fails and the list of its databases is empty.
    /// </summary>
    public partial class LfdsConnectionManager
    {
        public static LfdsConnectionManager Instance { get; } = new LfdsConnectionManager();
        public bool IsConnected { get; private set; }
        public bool TryConnect(string url, bool useSsl) => IsConnected = false;
        public void Disconnect() => IsConnected = false;
        public IEnumerable<Obnevio.LicenseManager.LMO.Database> GetAllDatabases() => new List<Obnevio.LicenseManager.LMO.Database>();
    }

    public interface IFormLogicRuleInfo
    {
        int FieldId { get; }
        bool IsSimple { get; }
        Array ParentFields { get; }
        Data.ILfDataReader GetDataReader(FieldValueCollection fieldData);
        Data.ILfDataReader GetDataReader(FieldValueCollection fieldData, ref int numParamsRequired);
    }

    /// <summary>
    /// A form-logic rule of a template field (its choices depend on other fields), kept by the template
    /// (seeded from Seed.xml): a table whose rows hold the parent fields' values, then a choice.
    /// </summary>
    public partial class FormLogicRuleInfo : IFormLogicRuleInfo
    {
        public int FieldId { get; internal set; }
        public bool IsSimple => true;
        public bool IsValueRequired { get; internal set; }
        public int[] ParentFields { get; internal set; } = new int[0];
        Array IFormLogicRuleInfo.ParentFields => ParentFields;
        internal string[] ParentNames = new string[0];
        internal List<string[]> Rows = new List<string[]>();

        /// <summary>The choices of the rows whose parent values are those the parent fields hold in fieldData.</summary>
        public LfDataReader GetDataReader(FieldValueCollection fieldData) => new LfDataReader(Rows
            .Where(row => ParentNames.Select((name, i) => FieldValueCollection.ToStrings(fieldData[name]).Contains(row[i], StringComparer.OrdinalIgnoreCase)).All(match => match))
            .Select(row => new object[] { row[ParentNames.Length] }).ToList());
        Data.ILfDataReader IFormLogicRuleInfo.GetDataReader(FieldValueCollection fieldData) => GetDataReader(fieldData);
        Data.ILfDataReader IFormLogicRuleInfo.GetDataReader(FieldValueCollection fieldData, ref int numParamsRequired) { numParamsRequired = ParentFields.Length; return GetDataReader(fieldData); }
        public int[] GetRelatedFields(FormLogicRuleRelationship relationship) => ParentFields;
    }
}
