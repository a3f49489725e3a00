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

        public object this[SystemColumn type] => column(type) ?? DBNull.Value;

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

        public string GetDatumAsString(int row, SystemColumn type) => DatumToString(GetDatum(row, type));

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
}
