// Stands in for the repository client library's metadata types (Obnevio.RepositoryAccess.FieldValueCollection,
// Field, FieldInfo, Template, TemplateInfo, Tag, TagInfo, EntryTag, entry links, geography, rectangles and long
// operations): each reads or changes the in-process RepositoryStore.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Obnevio.RepositoryAccess
{
    /// <summary>Field values of an entry by field name; a multi-valued field holds an object[].</summary>
    public partial class FieldValueCollection : IEnumerable<KeyValuePair<string, object>>
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, List<int>> rows = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);

        public FieldValueCollection() { }

        internal FieldValueCollection(Dictionary<string, List<string>> stored)
        {
            foreach (var f in stored)
                values[f.Key] = f.Value.Count == 1 ? (object)f.Value[0] : f.Value.Cast<object>().ToArray();
        }

        /// <summary>The values as the store keeps them: one string per value.</summary>
        internal IEnumerable<KeyValuePair<string, List<string>>> Values =>
            values.Select(v => new KeyValuePair<string, List<string>>(v.Key, ToStrings(v.Value)));

        static List<string> ToStrings(object value)
        {
            if (value == null) return new List<string>();
            if (value is string s) return new List<string> { s };
            if (value is IEnumerable list) return list.Cast<object>().Where(o => o != null).Select(ToText).ToList();
            return new List<string> { ToText(value) };
        }

        static string ToText(object o) => o is DateTime d ? d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(o, CultureInfo.InvariantCulture);

        /// <summary>Whether a text value fits the field's type.</summary>
        internal static bool Fits(StoreField field, string value)
        {
            switch (field.Type)
            {
                case FieldType.Number: case FieldType.Double: return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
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
            lock (RepositoryStore.Sync) return new FieldInfo(session, session.Store.Fields.FirstOrDefault(f => f.Id == id) ?? throw new ObnevioRepositoryException(9041, "Field " + id + " not found."));
        }

        public static FieldInfo GetInfo(string name, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new FieldInfo(session, session.Store.Field(name) ?? throw new ObnevioRepositoryException(9041, "Field '" + name + "' not found."));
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
        public FieldRights GetEffectiveRights() => (FieldRights)(-1);
        public FieldItemList GetItemList() => new FieldItemList(F.Items);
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
            lock (RepositoryStore.Sync) return new TemplateInfo(session, session.Store.Templates.FirstOrDefault(t => t.Id == id) ?? throw new ObnevioRepositoryException(9040, "Template " + id + " not found."));
        }

        public static TemplateInfo GetInfo(string name, Session session) => GetInfo(name, false, session);

        public static TemplateInfo GetInfo(string name, bool includeHidden, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new TemplateInfo(session, session.Store.Template(name) ?? throw new ObnevioRepositoryException(9040, "Template '" + name + "' not found."));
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
        public int PositionOfField(string name) => T.Fields.FindIndex(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase));
        public int GetFieldGroupId(int index) => 0;
        public int GetFieldGroupId(string name) => 0;
        public bool IsFieldRequiredForTemplate(int index) => false;
        public bool IsFieldRequiredForTemplate(string name) => false;
        public bool HasFormLogicRules() => false;
        public IFormLogicRuleInfo[] GetFormLogicRules() => new IFormLogicRuleInfo[0];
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
            lock (RepositoryStore.Sync) return new TagInfo(session, session.Store.Tags.FirstOrDefault(t => t.Id == id) ?? throw new ObnevioRepositoryException(9043, "Tag " + id + " not found."));
        }

        public static TagInfo GetInfo(string name, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new TagInfo(session, session.Store.Tags.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new ObnevioRepositoryException(9043, "Tag '" + name + "' not found."));
        }

        public static IEnumerable<TagInfo> EnumAll(Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return session.Store.Tags.Select(t => new TagInfo(session, t)).ToList();
        }

        public static IEnumerable<TagInfo> EnumAuthorized(Session session) => EnumAll(session);

        public static TagInfo Create(TagInfo tag, bool isSecure, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                var store = session.Store;
                if (store.Tags.Any(t => string.Equals(t.Name, tag.Name, StringComparison.OrdinalIgnoreCase))) throw new ObnevioRepositoryException(9012, "Tag '" + tag.Name + "' exists already.");
                var t2 = new StoreTag { Id = store.Tags.Select(t => t.Id).DefaultIfEmpty().Max() + 1, Name = tag.Name, Description = tag.Description, IsSecure = isSecure };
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

        /// <summary>A new tag, for Tag.Create.</summary>
        public TagInfo(Session session) : this(session, new StoreTag()) { }
        public TagInfo() : this(null, new StoreTag()) { }

        public Session Session { get; }
        public int Id => T.Id;
        public string Name { get => T.Name; set => T.Name = value; }
        public string Description { get => T.Description; set => T.Description = value; }
        public bool IsSecure => T.IsSecure;
        public string WatermarkText { get; set; } = "";
        public int WatermarkIntensity { get; set; }
        public int WatermarkRotationAngle { get; set; }
        public int WatermarkTextSize { get; set; }
        public WatermarkPosition WatermarkPosition { get; set; }
        public void Save() { }
    }

    public partial class TagInfoReader : IDisposable, IEnumerable<ITagInfo>, IEnumerable<TagInfo>
    {
        readonly List<TagInfo> items;
        internal TagInfoReader(IEnumerable<TagInfo> items) { this.items = items.ToList(); }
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
                Description = type?.Description ?? "";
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

    public partial class EntryLinkCollection : System.Collections.ObjectModel.ReadOnlyCollection<IEntryLinkInfo>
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
        public double PercentComplete => 100;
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
    }
}

namespace Obnevio.RepositoryAccess.Common
{
    /// <summary>A rectangle on a page image, in pixels.</summary>
    public partial class LfRectangle
    {
        public LfRectangle() { }
        public LfRectangle(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }

        public static LfRectangle FromLTRB(int left, int top, int right, int bottom) => new LfRectangle(left, top, right, bottom);

        public int Left { get; set; }
        public int Top { get; set; }
        public int Right { get; set; }
        public int Bottom { get; set; }
        public int X { get => Left; set { Right += value - Left; Left = value; } }
        public int Y { get => Top; set { Bottom += value - Top; Top = value; } }
        public int Width { get => Right - Left; set => Right = Left + value; }
        public int Height { get => Bottom - Top; set => Bottom = Top + value; }

        public bool IntersectsWith(LfRectangle r) => r.Left < Right && Left < r.Right && r.Top < Bottom && Top < r.Bottom;
    }
}
