// Stands in for the repository client library's read-only database access (Obnevio.RepositoryAccess.LfConnection,
// LfCommand, LfDataReader and Obnevio.RepositoryAccess.Data.ILfDataReader): SELECT queries over the tables of the
// in-process RepositoryStore that the callers read (lf.pset: templates, lf.prop_def: fields,
// lf.prop_access_rights: the user's rights on fields). It understands "SELECT columns|count(*) FROM table".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Obnevio.RepositoryAccess.Data;

namespace Obnevio.RepositoryAccess.Data
{
    public interface ILfDataReader : IDisposable
    {
        bool HasRows { get; }
        bool Read();
        bool IsDBNull(int column);
        string GetString(int column);
    }
}

namespace Obnevio.RepositoryAccess
{
    public partial class LfConnection : IDisposable
    {
        internal readonly Session Session;
        internal bool IsOpen;
        public LfConnection(Session session) { Session = session; }
        public void Open() { Session.CheckConnected(); IsOpen = true; }
        public void Close() => IsOpen = false;
        public void Dispose() => Close();
    }

    public partial class LfCommand : IDisposable
    {
        static readonly Regex select = new Regex(@"^\s*select\s+(?<cols>.+?)\s+from\s+(?<table>[\w.]+)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        readonly string text;
        readonly LfConnection connection;

        public LfCommand(string text, LfConnection connection) { this.text = text; this.connection = connection; }

        public LfDataReader ExecuteReader()
        {
            if (!connection.IsOpen) throw new InvalidOperationException("The connection is not open.");
            var m = select.Match(text);
            if (!m.Success) throw new ObnevioRepositoryException(9100, "Only SELECT columns FROM table is supported: " + text);
            var table = Table(connection.Session, m.Groups["table"].Value.ToLowerInvariant());
            string cols = m.Groups["cols"].Value.Trim();
            if (Regex.IsMatch(cols, @"^count\s*\(\s*\*\s*\)$", RegexOptions.IgnoreCase))
                return new LfDataReader(new List<object[]> { new object[] { table.Count } });
            var names = cols.Split(',').Select(c => c.Trim().ToLowerInvariant()).ToList();
            return new LfDataReader(table.Select(row => names.Select(n =>
            {
                object v;
                if (!row.TryGetValue(n, out v)) throw new ObnevioRepositoryException(9100, "Unknown column " + n + ".");
                return v;
            }).ToArray()).ToList());
        }

        static List<Dictionary<string, object>> Table(Session session, string name)
        {
            lock (RepositoryStore.Sync)
            {
                var store = session.Store;
                switch (name)
                {
                    case "lf.pset":
                        return store.Templates.Select(t => new Dictionary<string, object> { { "pset_id", t.Id }, { "pset_name", t.Name }, { "pset_color", (object)t.Color ?? DBNull.Value }, { "pset_desc", (object)t.Description ?? DBNull.Value } }).ToList();
                    case "lf.prop_def":
                        return store.Fields.Select(f => new Dictionary<string, object> { { "prop_id", f.Id }, { "prop_name", f.Name }, { "prop_type", f.Type.ToString() }, { "prop_size", f.Length } }).ToList();
                    case "lf.prop_access_rights":
                        // every user may read, fill in and edit every field
                        return store.Fields.Select(f => new Dictionary<string, object> { { "prop_id", f.Id }, { "read_prop", 1 }, { "create_prop", 1 }, { "edit_prop", 1 } }).ToList();
                    default:
                        throw new ObnevioRepositoryException(9100, "Unknown table " + name + ".");
                }
            }
        }

        public void Dispose() { }
    }

    public partial class LfDataReader : ILfDataReader
    {
        readonly List<object[]> rows;
        int position = -1;
        internal LfDataReader(List<object[]> rows) { this.rows = rows; }

        public bool HasRows => rows.Count > 0;
        public long FieldCount => rows.Count == 0 ? 0 : rows[0].Length;
        public bool Read() => ++position < rows.Count;
        public object this[int column] => rows[position][column];
        public bool IsDBNull(int column) => this[column] == null || this[column] is DBNull;
        public int GetInt32(int column) => Convert.ToInt32(this[column], CultureInfo.InvariantCulture);
        public string GetString(int column) => Convert.ToString(this[column], CultureInfo.InvariantCulture);
        public void Close() { }
        public void Dispose() { }
    }
}
