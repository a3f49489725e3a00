// Stands in for the repository client library's entry listings (Obnevio.RepositoryAccess.EntryListingBase,
// EntryListingRow, FolderListing): rows of entries with one datum per requested column, rows numbered from 1.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.RepositoryAccess
{
    /// <summary>One row of a listing: the datum of a column, or of a template field by its name (DBNull when there is none).</summary>
    public class EntryListingRow
    {
        readonly Func<SystemColumn, object> column;
        readonly Func<string, object> field;

        internal EntryListingRow(int entryId, Func<SystemColumn, object> column, Func<string, object> field)
        {
            EntryId = entryId;
            this.column = column;
            this.field = field;
        }

        internal int EntryId { get; }

        /// <summary>The datum of a system column; null when the entry has none.</summary>
        public object this[SystemColumn type] => column(type);

        /// <summary>The value of a template field, typed by the field's type; DBNull when the entry has none.</summary>
        public object this[string fieldName] => field(fieldName) ?? DBNull.Value;
    }

    /// <summary>A listing of entries. Rows are numbered from 1 to RowCount.</summary>
    public abstract class EntryListingBase : IDisposable, IEnumerable<EntryListingRow>
    {
        internal List<EntryListingRow> Rows = new List<EntryListingRow>();

        /// <summary>Formats dates for GetDatumAsString; set by whoever opens the listing.</summary>
        internal SessionLocale Locale = new SessionLocale();

        public int RowCount => Rows.Count;

        EntryListingRow Row(int row)
        {
            if (row < 1 || row > Rows.Count) throw new ArgumentOutOfRangeException(nameof(row), row, "Listing rows are numbered from 1 to " + Rows.Count);
            return Rows[row - 1];
        }

        public object GetDatum(int row, SystemColumn type) => Row(row)[type];

        public object GetDatum(int row, string fieldName) => Row(row)[fieldName];

        public string GetDatumAsString(int row, SystemColumn type) =>
            type == SystemColumn.EntryType && GetDatum(row, type) is EntryType kind ? EntryTypeText(kind, Row(row)) : DatumToString(GetDatum(row, type));

        /// <summary>The display name of an entry kind as listings report it ("Electronic Document" for a document that is only an electronic file).</summary>
        static string EntryTypeText(EntryType kind, EntryListingRow row)
        {
            switch (kind)
            {
                case EntryType.Folder: return "Folder";
                case EntryType.Shortcut: return "Shortcut";
                case EntryType.RecordSeries: return "Record Series";
                default: return row[SystemColumn.DocumentType] as string ?? "Document";
            }
        }

        public string GetDatumAsString(int row, string fieldName) => DatumToString(GetDatum(row, fieldName));

        internal string DatumToString(object datum)
        {
            if (datum == null || datum is DBNull) return "";
            if (datum is DateTime time) return Locale.FormatCustom(Locale.ToLocalTime(time), Locale.ShortDatePattern + " " + Locale.ShortTimePattern);
            if (datum is IEnumerable<string> list) return string.Join(", ", list);
            return Convert.ToString(datum, Locale.Culture);
        }

        /// <summary>The number of the first row from startRow on whose entry name is the given name (case-insensitive), or 0.</summary>
        public int GetRowNumberForName(string name, int startRow)
        {
            for (int row = Math.Max(startRow, 1); row <= Rows.Count; row++)
            {
                if (string.Equals(Rows[row - 1][SystemColumn.Name] as string, name, StringComparison.OrdinalIgnoreCase)) return row;
            }
            return 0;
        }

        /// <summary>Fetches the given rows from the repository; the in-process listing holds all its rows already.</summary>
        public void GetRowsData(int startRow, int pageSize) { }

        public void ClearCache() { }

        public void Close() => Rows = new List<EntryListingRow>();

        public void Dispose() => Close();

        public IEnumerator<EntryListingRow> GetEnumerator() => Rows.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The listing of the entries a folder holds.</summary>
    public class FolderListing : EntryListingBase
    {
        internal FolderListing(FolderInfo folder)
        {
            Folder = folder;
        }

        public FolderInfo Folder { get; }
    }

    /// <summary>A column of a listing: a system column or a template field by name.</summary>
    public partial class ColumnSpecifier
    {
        public ColumnSpecifier(SystemColumn column) { Column = column; }
        public ColumnSpecifier(string fieldName) { FieldName = fieldName; }
        public SystemColumn? Column { get; }
        public string FieldName { get; }
        public object ColumnType => (object)Column ?? FieldName;
    }

    /// <summary>Columns and sort order of a listing.</summary>
    public partial class EntryListingBaseSettings
    {
        internal readonly List<ColumnSpecifier> columns = new List<ColumnSpecifier>();
        public IEnumerable<ColumnSpecifier> Columns => columns;
        public ColumnSpecifier SortColumn { get; set; } = new ColumnSpecifier(SystemColumn.Name);
        public SortDirection SortDirection { get; set; } = SortDirection.Ascending;
        public bool GroupByEntryType { get; set; } = true;
        public EntryListingBaseSettings AddColumn(SystemColumn column) => AddColumn(new ColumnSpecifier(column));
        public EntryListingBaseSettings AddColumn(string fieldName) => AddColumn(new ColumnSpecifier(fieldName));
        public EntryListingBaseSettings AddColumn(ColumnSpecifier column) { columns.Add(column); return this; }
        public void SetSortColumn(SystemColumn column) => SortColumn = new ColumnSpecifier(column);
    }

    /// <summary>Settings of a folder listing: which entries (EntryFilter) and whether shortcuts are listed.</summary>
    public partial class EntryListingSettings : EntryListingBaseSettings
    {
        public EntryTypeFilter EntryFilter { get; set; } = EntryTypeFilter.All;
        public bool IncludeShortcuts { get; set; } = true;
    }

    /// <summary>Which kinds of entries a listing holds.</summary>
    public enum EntryTypeFilter
    {
        All, Any = All, LFAllEntryTypes = All, Documents, Folders,
    }

    /// <summary>Builds listing rows from entries of the store: filter, sort (folders first when grouped), and column data.</summary>
    internal static class ListingBuilder
    {
        internal static void Fill(EntryListingBase listing, Session session, IEnumerable<StoreEntry> entries, EntryListingBaseSettings settings)
        {
            var list = entries.ToList();
            if (settings is EntryListingSettings els)
            {
                if (els.EntryFilter == EntryTypeFilter.Documents) list = list.Where(e => e.Type == EntryType.Document || e.Type == EntryType.Shortcut && Target(session, e)?.IsFolder == false).ToList();
                if (els.EntryFilter == EntryTypeFilter.Folders) list = list.Where(e => e.IsFolder || e.Type == EntryType.Shortcut && Target(session, e)?.IsFolder == true).ToList();
                if (!els.IncludeShortcuts) list = list.Where(e => e.Type != EntryType.Shortcut).ToList();
            }
            listing.Locale = session.GetSessionLocale();
            Func<StoreEntry, object> key = e => settings.SortColumn?.Column != null ? Datum(session, e, settings.SortColumn.Column.Value) : FieldDatum(session, e, settings.SortColumn?.FieldName);
            var comparer = Comparer<object>.Create(CompareData);
            IOrderedEnumerable<StoreEntry> sorted = settings.GroupByEntryType ? list.OrderBy(e => e.IsFolder ? 0 : 1) : list.OrderBy(e => 0);
            sorted = settings.SortDirection == SortDirection.Descending ? sorted.ThenByDescending(key, comparer) : sorted.ThenBy(key, comparer);
            listing.Rows = sorted.ThenBy(e => e.Id).Select(e => Row(session, e)).ToList();
        }

        static int CompareData(object a, object b)
        {
            if (a is DBNull || a == null) return b is DBNull || b == null ? 0 : -1;
            if (b is DBNull || b == null) return 1;
            if (a is string sa && b is string sb) return string.Compare(sa, sb, StringComparison.CurrentCultureIgnoreCase);
            if (a is IComparable ca && a.GetType() == b.GetType()) return ca.CompareTo(b);
            return string.Compare(Convert.ToString(a), Convert.ToString(b), StringComparison.CurrentCultureIgnoreCase);
        }

        static StoreEntry Target(Session session, StoreEntry e) => session.Store.TryEntry(e.TargetId);

        internal static EntryListingRow Row(Session session, StoreEntry e) =>
            new EntryListingRow(e.Id, c => { lock (RepositoryStore.Sync) return Datum(session, e, c); }, f => { lock (RepositoryStore.Sync) return FieldDatum(session, e, f); });

        internal static object FieldDatum(Session session, StoreEntry e, string field)
        {
            List<string> values;
            if (field == null || !e.Fields.TryGetValue(field, out values) || values.Count == 0) return DBNull.Value;
            var def = session.Store.Field(field);
            return values.Count == 1 ? FieldValueCollection.Typed(def, values[0]) : string.Join(", ", values);
        }

        /// <summary>The datum of a system column for an entry. Names that differ only in case are one column.</summary>
        internal static object Datum(Session session, StoreEntry e, SystemColumn column)
        {
            var store = session.Store;
            var target = e.Type == EntryType.Shortcut ? store.TryEntry(e.TargetId) : null;
            switch (column.ToString().ToLowerInvariant())
            {
                case "entryid": case "id": case "rownumber": return e.Id;
                case "name": case "entryname": case "title": return e.Name;
                case "entrytype": case "type": return e.Type;
                case "parentid": return e.ParentId;
                // As the Office listings read them: the entry's own kind, and the path of its folder.
                case "parenttype": return e.Type;
                case "parent": case "fullpath": return store.PathOf(store.TryEntry(e.ParentId));
                case "path": case "realpath": return store.PathOf(e);
                case "targettype": case "entrytargettype": return target?.Type;
                case "linktoid": case "entrytargetid": case "shortcutid": return e.Type == EntryType.Shortcut ? (object)e.TargetId : DBNull.Value;
                case "creationtime": case "creationdate": case "creationtimeutc": return e.Created;
                case "lastmodifiedtime": case "lastmodifieddate": case "lastmodifiedtimeutc": case "modificationtime": case "modifiedtime": case "datetimemodified": return e.Modified;
                case "creator": case "creatorname": case "createdby": case "creatoralias": return e.Creator;
                case "lastmodifier": case "lastmodifiername": case "modifier": case "modifiername": case "lastmodifieralias": return e.Modifier;
                case "ownername": return e.Owner;
                case "ownersid": return store.User(e.Owner) is var owner && owner != null ? new System.Security.Principal.SecurityIdentifier(owner.Sid) : null;
                case "ownerid": return store.User(e.Owner)?.Sid;
                case "description": return e.Comment;
                case "template": case "templatename": return e.Template;
                case "templateid": case "entrytemplateid": return store.Template(e.Template ?? "")?.Id ?? 0;
                case "templatecolor": return e.Template == null ? null : (object)new TemplateInfo(session, store.Template(e.Template)).Color;
                case "volumename": return e.Volume;
                case "volumeid": return store.Volume(e.Volume ?? "")?.Id;
                case "pagecount": case "numberofpages": return e.Pages.Count;
                case "hasimage": return e.Pages.Count > 0;
                case "hastext": return e.Pages.Any(p => p.Text.Length > 0);
                case "electronicdocument": return e.Edoc != null;
                case "electronicsize": case "filesize": case "size": case "totaldocumentsize": case "diskspaceused": return e.EdocSize + e.Pages.Sum(p => (long)p.Text.Length);
                case "extension": case "documenttypename": case "filetype": return e.Type == EntryType.Document ? e.Extension : null;
                case "mimetype": case "electronicdocumenttype": return e.Mime;
                case "documenttype": return e.Type != EntryType.Document ? null : e.Edoc != null && e.Pages.Count == 0 ? "Electronic Document" : "Document";
                case "hassignatures": return e.Signatures.Count > 0;
                case "hasattachments": return e.Pages.Any(p => p.Annotations.Any(a => a.Type == AnnotationType.Attachment));
                case "isfrozen": case "isclosed": case "iscutoff": case "isvital": case "isdisposition": return false;
                case "isrecordseries": return e.Type == EntryType.RecordSeries;
                case "isnotindexable": case "cannotdelete": case "httplinks": case "posixuser": case "posixgroup": return false;
                case "isindexed": case "islatestversion": case "iscurrent": return true;
                case "hashchildfolders": case "haschildfolders": return e.IsFolder && store.Children(e.Id).Any(c => c.IsFolder);
                case "iscontainer": case "isfolder": return e.IsFolder;
                case "isdocument": return e.Type == EntryType.Document;
                case "isshortcut": case "islink": return e.Type == EntryType.Shortcut;
                case "isversioned": case "versioncontrolled": case "versioncontrolenabled": return e.UnderVersionControl;
                case "versionnumber": case "majorversion": return e.Versions.Count == 0 ? null : (object)e.Versions.Max(v => v.Number);
                case "checkedout": return e.CheckedOutBy != null;
                case "checkedoutto": case "checkoutuser": return e.CheckedOutBy == null ? null : store.User(e.CheckedOutBy)?.Sid;
                case "trusteename": return e.CheckedOutBy;
                case "extensionofname": return e.Type == EntryType.Document ? e.Extension : null;
                case "islocked": return e.LockedBy != null;
                case "lockowner": case "plockowner": return e.LockedBy;
                case "lock": case "entrytemplocktype": return e.LockedBy == null ? LockType.None : e.Lock;
                case "locktimeutc": return e.LockedBy == null ? null : e.LockTime;
                case "lockedreason": return e.LockedBy == null ? null : e.LockComment;
                case "tags": case "commadelimitedtags": return string.Join(", ", e.Tags.Keys.Select(id => store.Tags.FirstOrDefault(t => t.Id == id)?.Name).Where(n => n != null));
                case "accesscontrol": case "effectiveuserrights": case "permissionsrawvalue": return session.RightsOn(e);
                case "ocrstate": return e.Pages.Count == 0 ? OcrState.None : e.Pages.All(p => p.Text.Length > 0) ? OcrState.All : e.Pages.Any(p => p.Text.Length > 0) ? OcrState.Some : OcrState.None;
                case "classificationlevel": return e.ClassificationLevel;
                case "flags": case "entryflags": return e.Edoc != null ? 0x10 : 0; // 0x10: has an electronic file
                case "uniqueid": return e.Uuid.ToString();
                case "autoversionchildren": return e.AutoVersionChildren;
                case "entryrecyclestatus": return e.Deleted ? 2 : 0; // 2: in the recycle bin, as listing rows read it
                case "edoclastpage": case "edoccreationdate": case "elecdoclastmodifiedutc": return e.Edoc == null ? null : e.Modified;
                default: return null;
            }
        }
    }
}

namespace Obnevio.RepositoryAccess
{
    /// <summary>Reads the objects of a repository-wide enumeration (volumes, accounts, ...).</summary>
    public partial class ObnevioObjectReader<T> : IEnumerable<T>, IDisposable
    {
        readonly List<T> items;
        internal ObnevioObjectReader(IEnumerable<T> items) { this.items = items.ToList(); }
        public T[] ToArray() => items.ToArray();
        public void Close() { }
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }
}
