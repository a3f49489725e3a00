// Stands in for the repository client library's metadata types (Obnevio.RepositoryAccess.FieldValueCollection,
// Field, FieldInfo, Template, TemplateInfo, Tag, TagInfo, EntryTag, entry links, geography, rectangles and long
// operations): each reads or changes the in-process RepositoryStore.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Collections.ObjectModel;
using System.Security.Principal;

namespace Obnevio.RepositoryAccess
{
    /// <summary>Field values of an entry by field name; a multi-valued field holds an object[].</summary>
    public partial class FieldValueCollection : IEnumerable<KeyValuePair<string, object>>
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, List<int>> rows = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);

        public FieldValueCollection() { }

        /// <summary>The stored values typed by their fields (see Typed); a field with several values holds an object[].</summary>
        internal FieldValueCollection(Dictionary<string, List<string>> stored, StoreRepository store)
        {
            foreach (var f in stored)
            {
                var def = store.Field(f.Key);
                values[f.Key] = f.Value.Count == 1 && !(def?.IsMultiValue ?? false) ? Typed(def, f.Value[0]) : f.Value.Select(v => Typed(def, v)).ToArray();
            }
        }

        /// <summary>A stored value as the field's type: decimal (Number, Double), long, int, ushort (Short), DateTime, TimeOfDay, else text.</summary>
        internal static object Typed(StoreField field, string value)
        {
            var c = CultureInfo.InvariantCulture;
            if (field == null || value == null) return value;
            switch (field.Type)
            {
                case FieldType.Number: return decimal.TryParse(value, NumberStyles.Float, c, out decimal d) ? (object)d : value;
                case FieldType.Long: case FieldType.LongInteger: return long.TryParse(value, NumberStyles.Integer, c, out long l) ? (object)l : value;
                case FieldType.Integer: return int.TryParse(value, NumberStyles.Integer, c, out int i) ? (object)i : value;
                case FieldType.Short: return ushort.TryParse(value, NumberStyles.Integer, c, out ushort u) ? (object)u : value;
                case FieldType.Date: case FieldType.DateTime: case FieldType.Datetime: return DateTime.TryParse(value, c, DateTimeStyles.None, out DateTime t) ? (object)t : value;
                case FieldType.Time: case FieldType.TimeOnly: return TimeSpan.TryParse(value, c, out TimeSpan ts) ? (object)new Common.TimeOfDay(ts.Hours, ts.Minutes, ts.Seconds) : value;
                default: return value;
            }
        }

        /// <summary>The values as the store keeps them: one string per value.</summary>
        internal IEnumerable<KeyValuePair<string, List<string>>> Values =>
            values.Select(v => new KeyValuePair<string, List<string>>(v.Key, ToStrings(v.Value)));

        internal static List<string> ToStrings(object value)
        {
            if (value == null) return new List<string>();
            if (value is string s) return new List<string> { s };
            if (value is IEnumerable list) return list.Cast<object>().Where(o => o != null).Select(ToText).ToList();
            return new List<string> { ToText(value) };
        }

        static string ToText(object o) => o is DateTime d ? d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)
            : o is Common.TimeOfDay t ? t.ToString() : Convert.ToString(o, CultureInfo.InvariantCulture);

        /// <summary>Whether a text value fits the field's type.</summary>
        internal static bool Fits(StoreField field, string value)
        {
            switch (field.Type)
            {
                case FieldType.Number: return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
                case FieldType.Integer: case FieldType.Short: return int.TryParse(value, out _);
                case FieldType.Long: case FieldType.LongInteger: return long.TryParse(value, out _);
                case FieldType.Date: case FieldType.DateTime: case FieldType.Datetime: return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
                case FieldType.List: return field.Items.Count == 0 || field.Items.Contains(value);
                case FieldType.String: return field.Length == 0 || value.Length <= field.Length;
                default: return true;
            }
        }

        public object this[string name]
        {
            get { object v; return values.TryGetValue(name, out v) ? v : null; }
            set { values[name] = value; }
        }

        public int Count => values.Count;
        public IEnumerable<string> FieldNames => values.Keys.ToList();
        public string TemplateName { get; set; }
        public bool ContainsField(string name) => values.ContainsKey(name);
        public void Remove(string name) { values.Remove(name); rows.Remove(name); }
        public bool TryGetValue(string name, out object value) => values.TryGetValue(name, out value);

        public List<int> GetFieldRowNumbers(string name)
        {
            List<int> r;
            if (rows.TryGetValue(name, out r)) return r;
            return Enumerable.Range(1, ToStrings(this[name]).Count).ToList();
        }

        public void SetFieldRowNumbers(string name, List<int> rowNumbers) => rows[name] = rowNumbers;

        public FieldType? GetFieldType(string name, Session session)
        {
            lock (RepositoryStore.Sync) return session.Store.Field(name)?.Type;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => values.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class BadFieldValue
    {
        public string FieldName { get; set; }
        public string ObjectName { get => FieldName; set => FieldName = value; }
        public int ErrorCode { get; set; } = 9042;
        public string Message => "The value of field '" + FieldName + "' does not fit the field.";
    }

    /// <summary>Field definitions of the repository.</summary>
    public static partial class Field
    {
        public static FieldInfo GetInfo(int id, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new FieldInfo(session, session.Store.Fields.FirstOrDefault(f => f.Id == id) ?? throw new ObnevioRepositoryException(9001, "Field " + id + " not found."));
        }

        public static FieldInfo GetInfo(string name, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new FieldInfo(session, session.Store.Field(name) ?? throw new ObnevioRepositoryException(9001, "Field '" + name + "' not found."));
        }

        public static FieldInfoReader EnumAll(Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new FieldInfoReader(session.Store.Fields.Select(f => new FieldInfo(session, f)));
        }
    }

    public partial class FieldInfo
    {
        internal readonly StoreField F;
        internal FieldInfo(Session session, StoreField field) { Session = session; F = field; }

        public Session Session { get; }
        public int Id => F.Id;
        public string Name => F.Name;
        public FieldType FieldType => F.Type;
        public int Length => F.Length;
        public bool IsMultiValue => F.IsMultiValue;
        public bool IsRequired => F.IsRequired;
        public object DefaultValue => F.Default;
        public bool IsConnected => Session.IsConnected;
        public bool IsIndexed => true;
        public string Constraint => "";
        public string ConstraintError => "";
        public string Currency => "";
        public string FormatPattern => "";
        public FieldFormat Format => F.Type == FieldType.Date ? FieldFormat.ShortDate : F.Type == FieldType.DateTime || F.Type == FieldType.Datetime ? FieldFormat.ShortDateTime
            : F.Type == FieldType.Time || F.Type == FieldType.TimeOnly ? FieldFormat.ShortTime : F.Type == FieldType.Number || F.Type == FieldType.Double ? FieldFormat.GeneralNumeric : FieldFormat.None;
        public FieldRights GetEffectiveRights() => (FieldRights)(-1);
        public FieldItemList GetItemList() => new FieldItemList(F.Items);
    }

    /// <summary>How a field's value is shown.</summary>
    public enum FieldFormat
    {
        None, Custom, ShortDate, LongDate, ShortDateTime, LongDateTime, ShortTime, LongTime, GeneralNumeric, Currency, Percent, Scientific,
    }

    /// <summary>The choices of a list field.</summary>
    public partial class FieldItemList : List<string>
    {
        internal FieldItemList(IEnumerable<string> items) : base(items) { }
    }

    /// <summary>The id, name and type of a field definition.</summary>
    public partial class BasicFieldDefinition
    {
        public BasicFieldDefinition(FieldInfo field) { Id = field.Id; Name = field.Name; FieldType = field.FieldType; }
        public int Id { get; }
        public string Name { get; }
        public FieldType FieldType { get; }
    }

    public partial class FieldInfoReader : IDisposable, IEnumerable<FieldInfo>
    {
        readonly List<FieldInfo> items;
        int position = -1;
        internal FieldInfoReader(IEnumerable<FieldInfo> items) { this.items = items.ToList(); }
        public bool Read() => ++position < items.Count;
        public FieldInfo Item => items[position];
        public IEnumerator<FieldInfo> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    /// <summary>Templates of the repository.</summary>
    public static partial class Template
    {
        public static TemplateInfo GetInfo(int id, Session session) => GetInfo(id, false, session);

        public static TemplateInfo GetInfo(int id, bool includeHidden, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new TemplateInfo(session, session.Store.Templates.FirstOrDefault(t => t.Id == id) ?? throw new ObnevioRepositoryException(9001, "Template " + id + " not found."));
        }

        public static TemplateInfo GetInfo(string name, Session session) => GetInfo(name, false, session);

        public static TemplateInfo GetInfo(string name, bool includeHidden, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new TemplateInfo(session, session.Store.Template(name) ?? throw new ObnevioRepositoryException(9001, "Template '" + name + "' not found."));
        }

        public static IEnumerable<TemplateInfo> EnumAll(bool includeHidden, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return session.Store.Templates.Select(t => new TemplateInfo(session, t)).ToList();
        }
    }

    public partial class TemplateInfo
    {
        internal readonly StoreTemplate T;
        internal TemplateInfo(Session session, StoreTemplate template) { Session = session; T = template; }

        public Session Session { get; }
        public int Id => T.Id;
        public string Name => T.Name;
        public string Description => T.Description;
        public bool IsConnected => Session.IsConnected;
        public LfColor? Color
        {
            get
            {
                if (string.IsNullOrEmpty(T.Color)) return null;
                int rgb = int.Parse(T.Color.TrimStart('#'), NumberStyles.HexNumber);
                return LfColor.FromRgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
            }
        }
        public int FieldCount => T.Fields.Count;
        public IEnumerable<FieldInfo> Fields { get { lock (RepositoryStore.Sync) return T.Fields.Select(f => new FieldInfo(Session, Session.Store.Field(f))).ToList(); } }
        public bool ContainsField(string name) => T.Fields.Contains(name, StringComparer.OrdinalIgnoreCase);
        /// <summary>The 1-based position of the field in the template; 0 when the template lacks it (callers take "above 0" as "in the template").</summary>
        public int PositionOfField(string name) => T.Fields.FindIndex(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase)) + 1;
        public int GetFieldGroupId(int index) => 0;
        public int GetFieldGroupId(string name) => 0;
        public bool IsFieldRequiredForTemplate(int index) => false;
        public bool IsFieldRequiredForTemplate(string name) => false;
        public bool HasFormLogicRules() => T.Rules.Count > 0;
        /// <summary>The template's rules, an array of FormLogicRuleInfo (as the callers cast it).</summary>
        public IFormLogicRuleInfo[] GetFormLogicRules() => T.Rules.ToArray();
        public TemplateRights GetEffectiveRights() => (TemplateRights)(-1);
        public void RemoveField(string name) { lock (RepositoryStore.Sync) T.Fields.RemoveAll(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase)); }
        public void Save() { }
    }

    /// <summary>Tags of the repository.</summary>
    public static partial class Tag
    {
        public static TagInfo GetInfo(int id, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new TagInfo(session, session.Store.Tags.FirstOrDefault(t => t.Id == id) ?? throw new ObnevioRepositoryException(9001, "Tag " + id + " not found."));
        }

        public static TagInfo GetInfo(string name, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new TagInfo(session, session.Store.Tags.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new ObnevioRepositoryException(9001, "Tag '" + name + "' not found."));
        }

        public static ObnevioObjectReader<TagInfo> EnumAll(Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new ObnevioObjectReader<TagInfo>(session.Store.Tags.Select(t => new TagInfo(session, t)));
        }

        /// <summary>The tags the user may assign: every tag that is not secure, and the secure ones granted to the user or the user's groups.</summary>
        public static ObnevioObjectReader<TagInfo> EnumAuthorized(Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                var store = session.Store;
                var granted = new HashSet<int>(new[] { session.User }.Concat(store.GroupsOf(session.User)).SelectMany(u => u.TagIds));
                return new ObnevioObjectReader<TagInfo>(store.Tags.Where(t => !t.IsSecure || granted.Contains(t.Id) || session.User.IsAdmin).Select(t => new TagInfo(session, t)));
            }
        }

        /// <summary>Creates a tag like the given one; with uniqueName a taken name gets a number ("Name (2)"), else it is refused.</summary>
        public static TagInfo Create(TagInfo tag, bool uniqueName, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                var store = session.Store;
                string name = tag.Name;
                for (int i = 2; store.Tags.Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)); i++)
                {
                    if (!uniqueName) throw new ObnevioRepositoryException(9002, "Tag '" + tag.Name + "' exists already.");
                    name = tag.Name + " (" + i + ")";
                }
                var t2 = tag.T.Copy();
                t2.Id = store.Tags.Select(t => t.Id).DefaultIfEmpty().Max() + 1;
                t2.Name = name;
                store.Tags.Add(t2);
                return new TagInfo(session, t2);
            }
        }

        public static void Delete(int id, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                session.Store.Tags.RemoveAll(t => t.Id == id);
                foreach (var e in session.Store.Entries.Values) e.Tags.Remove(id);
            }
        }
    }

    public interface ITagInfo
    {
        int Id { get; }
        string Name { get; }
    }

    public partial class TagInfo : ITagInfo
    {
        internal StoreTag T;
        internal TagInfo(Session session, StoreTag tag) { Session = session; T = tag; }

        /// <summary>A new tag; Save creates it in the session's repository.</summary>
        public TagInfo() : this(null, new StoreTag()) { }
        public TagInfo(Session session) : this(session, new StoreTag()) { }

        public Session Session { get; set; }
        public int Id => T.Id;
        public string Name { get => T.Name; set => T.Name = value; }
        public string Description { get => T.Description; set => T.Description = value; }
        public bool IsSecure { get => T.IsSecure; set => T.IsSecure = value; }
        public string WatermarkText { get => T.WatermarkText; set => T.WatermarkText = value; }
        public int WatermarkIntensity { get => T.WatermarkIntensity; set => T.WatermarkIntensity = value; }
        public int WatermarkRotationAngle { get => T.WatermarkRotationAngle; set => T.WatermarkRotationAngle = value; }
        public int WatermarkTextSize { get => T.WatermarkTextSize; set => T.WatermarkTextSize = value; }
        public WatermarkPosition WatermarkPosition { get => T.WatermarkPosition; set => T.WatermarkPosition = value; }

        /// <summary>Creates the tag if it is new (the name must be free), else keeps the changes made to it.</summary>
        public void Save()
        {
            Session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                var store = Session.Store;
                if (store.Tags.Any(t => t != T && string.Equals(t.Name, T.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new ObnevioRepositoryException(9002, "Tag '" + T.Name + "' exists already.");
                if (!store.Tags.Contains(T))
                {
                    T.Id = store.Tags.Select(t => t.Id).DefaultIfEmpty().Max() + 1;
                    store.Tags.Add(T);
                }
            }
        }

        public TagEntrySecurity GetAccessControl()
        {
            lock (RepositoryStore.Sync) return new TagEntrySecurity(T.Rules);
        }

        public void SetAccessControl(TagEntrySecurity security)
        {
            lock (RepositoryStore.Sync) T.Rules = security.Rules.ToList();
        }
    }

    /// <summary>Who may see or assign a tag: allow and deny rules per trustee.</summary>
    public partial class TagEntrySecurity
    {
        internal readonly List<TagEntryAccessRule> Rules;
        public TagEntrySecurity() { Rules = new List<TagEntryAccessRule>(); }
        internal TagEntrySecurity(IEnumerable<TagEntryAccessRule> rules) { Rules = rules.ToList(); }
        public IEnumerable<TagEntryAccessRule> GetAccessRules() => Rules.ToList();
        public void AddAccessRule(TagEntryAccessRule rule) => Rules.Add(rule);
    }

    public enum AuthorizationRuleType { Allow, Deny }

    public partial class TagEntryAccessRule
    {
        public TagEntryAccessRule() { }
        public TagEntryAccessRule(IdentityReference identity, int featureRights, AuthorizationRuleType type)
        {
            IdentityReference = identity; FeatureRights = featureRights; AccessControlType = type;
        }

        public IdentityReference IdentityReference { get; set; }
        public int FeatureRights { get; set; }
        public AuthorizationRuleType AccessControlType { get; set; }
    }

    /// <summary>The watermark of a tag assigned to a document.</summary>
    public partial class TagWatermark
    {
        internal TagWatermark(StoreTag t)
        {
            TagId = t.Id; WatermarkText = t.WatermarkText; WatermarkRotation = t.WatermarkRotationAngle; WatermarkPosition = t.WatermarkPosition;
            WatermarkTextSize = t.WatermarkTextSize; WatermarkIntensity = t.WatermarkIntensity;
        }

        public int TagId { get; }
        public string WatermarkText { get; }
        public int WatermarkRotation { get; }
        public WatermarkPosition WatermarkPosition { get; }
        public int WatermarkTextSize { get; }
        public int WatermarkIntensity { get; }
    }

    public partial class TagWatermarkCollection : IEnumerable<TagWatermark>
    {
        readonly List<TagWatermark> items;
        internal TagWatermarkCollection(IEnumerable<TagWatermark> items) { this.items = items.ToList(); }
        public int Count => items.Count;
        public IEnumerator<TagWatermark> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class DocumentInfo
    {
        /// <summary>The watermarks of the tags assigned to the document that have watermark text.</summary>
        public TagWatermarkCollection GetTagWatermarks() => Read(() =>
            new TagWatermarkCollection(E.Tags.Keys.Select(id => Store.Tags.FirstOrDefault(t => t.Id == id)).Where(t => t != null && !string.IsNullOrEmpty(t.WatermarkText)).Select(t => new TagWatermark(t))));
    }

    /// <summary>A watermark to draw on exported pages.</summary>
    public partial class WatermarkSpecification
    {
        public string Text { get; set; }
        public string HeaderText { get; set; }
        public string FooterText { get; set; }
        public int Angle { get; set; }
        public WatermarkPosition Position { get; set; }
        public int Span { get; set; }
        public int HeaderScale { get; set; }
        public int FooterScale { get; set; }
    }

    internal partial class StoreTag
    {
        public string WatermarkText = "";
        public int WatermarkIntensity;
        public int WatermarkRotationAngle;
        public int WatermarkTextSize;
        public WatermarkPosition WatermarkPosition;
        public List<TagEntryAccessRule> Rules = new List<TagEntryAccessRule>();

        public StoreTag Copy()
        {
            var c = (StoreTag)MemberwiseClone();
            c.Rules = Rules.ToList();
            return c;
        }
    }

    public partial class TagInfoReader : IDisposable, IEnumerable<ITagInfo>, IEnumerable<TagInfo>
    {
        readonly List<TagInfo> items;
        internal TagInfoReader(IEnumerable<TagInfo> items) { this.items = items.ToList(); }
        public IEnumerator<TagInfo> GetEnumerator() => items.GetEnumerator();
        public void Close() { }
        IEnumerator<ITagInfo> IEnumerable<ITagInfo>.GetEnumerator() => items.Cast<ITagInfo>().GetEnumerator();
        IEnumerator<TagInfo> IEnumerable<TagInfo>.GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        public void Dispose() { }
    }

    public partial class Session
    {
        public TagInfoReader EnumAuthorizedTags() => new TagInfoReader(Tag.EnumAuthorized(this));
    }

    public interface IEntryTag
    {
        int TagId { get; }
        string Comment { get; }
    }

    /// <summary>A tag assigned to an entry, with the comment given when it was assigned.</summary>
    public partial class EntryTag : IEntryTag
    {
        internal EntryTag(StoreTag tag, string comment) { TagId = tag.Id; Name = tag.Name; Description = tag.Description; IsSecure = tag.IsSecure; Comment = comment; }
        public int TagId { get; }
        public string Name { get; }
        public string Description { get; }
        public bool IsSecure { get; }
        public string Comment { get; }
    }

    public partial class EntryTagCollection : IEnumerable<IEntryTag>
    {
        readonly List<EntryTag> tags;
        internal EntryTagCollection(IEnumerable<EntryTag> tags) { this.tags = tags.ToList(); }
        public int Count => tags.Count;
        public IEnumerator<IEntryTag> GetEnumerator() => tags.Cast<IEntryTag>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IEntryLinkInfo
    {
        int Id { get; }
        int SourceId { get; }
        int TargetId { get; }
        int EntryLinkTypeId { get; }
    }

    /// <summary>A link between two entries.</summary>
    public partial class EntryLinkInfo : IEntryLinkInfo
    {
        internal EntryLinkInfo(Session session, StoreLink link)
        {
            lock (RepositoryStore.Sync)
            {
                var store = session.Store;
                Id = link.Id; SourceId = link.SourceId; TargetId = link.TargetId; EntryLinkTypeId = link.TypeId; Comment = link.Comment;
                SourcePath = store.TryEntry(link.SourceId) is StoreEntry s ? store.PathOf(s) : "";
                TargetPath = store.TryEntry(link.TargetId) is StoreEntry t ? store.PathOf(t) : "";
                var type = store.LinkTypes.FirstOrDefault(l => l.Id == link.TypeId);
                Description = link.Comment;
                SourceLabel = type?.SourceLabel ?? "";
                TargetLabel = type?.TargetLabel ?? "";
            }
        }

        public int Id { get; }
        public int SourceId { get; }
        public int TargetId { get; }
        public int EntryLinkTypeId { get; }
        public string SourcePath { get; }
        public string TargetPath { get; }
        public string Description { get; }
        public string SourceLabel { get; }
        public string TargetLabel { get; }
        public string Comment { get; }
    }

    /// <summary>The links of an entry.</summary>
    public partial class EntryLinkCollection : ReadOnlyCollection<IEntryLinkInfo>
    {
        internal EntryLinkCollection(Session session, List<StoreLink> links) : base(links.Select(l => (IEntryLinkInfo)new EntryLinkInfo(session, l)).ToList()) { }
    }

    /// <summary>The geographic shape of an entry (extended well-known binary as hex text) and its description.</summary>
    public partial class EntryGeography
    {
        public string GeoObject { get; set; }
        public string Text { get; set; }
    }

    public partial class GeoPoint
    {
        public GeoPoint(double x, double y, double? z, double? m) { X = x; Y = y; Z = z; M = m; }
        public double X { get; }
        public double Y { get; }
        public double? Z { get; }
        public double? M { get; }
    }

    /// <summary>An asynchronous repository operation; the in-process repository finishes each one at once.</summary>
    public partial class LongOperation
    {
        internal static LongOperation Done() => new LongOperation();
        public int ErrorCode => 0;
        public bool IsCompleted => true;
        public bool IsOpen => false;
        public int PercentComplete => 100;
        public void Cancel() { }
        public void Close() { }
        public void Refresh() { }
        public LongOperationError[] GetSubErrors() => new LongOperationError[0];
    }

    public static class RightsExtensions
    {
        public static bool HasAll(this EntryRights rights, EntryRights wanted) => (rights & wanted) == wanted;
        public static bool HasAll(this FieldRights rights, FieldRights wanted) => (rights & wanted) == wanted;
        public static bool HasAll(this TemplateRights rights, TemplateRights wanted) => (rights & wanted) == wanted;
        public static bool HasAll(this VolumeRights rights, VolumeRights wanted) => (rights & wanted) == wanted;
    }
}

namespace Obnevio.RepositoryAccess.Common
{
    /// <summary>A rectangle on a page image, in pixels.</summary>
    public partial class LfRectangle
    {
        public LfRectangle() { }
        /// <summary>The rectangle at (x, y) of the given size; <see cref="FromLTRB"/> takes its edges.</summary>
        public LfRectangle(int x, int y, int width, int height) { Left = x; Top = y; Right = x + width; Bottom = y + height; }

        public static LfRectangle FromLTRB(int left, int top, int right, int bottom) => new LfRectangle { Left = left, Top = top, Right = right, Bottom = bottom };

        public int Left { get; set; }
        public int Top { get; set; }
        public int Right { get; set; }
        public int Bottom { get; set; }
        public int X { get => Left; set { Right += value - Left; Left = value; } }
        public int Y { get => Top; set { Bottom += value - Top; Top = value; } }
        public int Width { get => Right - Left; set => Right = Left + value; }
        public int Height { get => Bottom - Top; set => Bottom = Top + value; }

        public bool IntersectsWith(LfRectangle r) => r.Left < Right && Left < r.Right && r.Top < Bottom && Top < r.Bottom;

        /// <summary>Whether the other rectangle lies wholly inside this one.</summary>
        public bool Contains(LfRectangle r) => Left <= r.Left && r.Right <= Right && Top <= r.Top && r.Bottom <= Bottom;

        /// <summary>Rectangles with the same edges are equal.</summary>
        public override bool Equals(object obj) => obj is LfRectangle r && r.Left == Left && r.Top == Top && r.Right == Right && r.Bottom == Bottom;
        public override int GetHashCode() => ((Left * 31 + Top) * 31 + Right) * 31 + Bottom;
    }
}
